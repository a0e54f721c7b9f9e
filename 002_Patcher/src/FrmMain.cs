/*
 * Updates a local install from a remote patch folder, then optionally launches the target program.
 * The folder URL, version file, patch list file and start command come from the loaded settings.
 * Patch() reads the remote list, keeps entries newer than the local version and no newer than the
 * remote one, downloads each zip to a temp file, applies them oldest first, deletes the temp files
 * and writes the remote version locally. Each PatchFileInfo's FilePath is set during download and
 * read by the apply and cleanup steps, so those steps must run in that order. Background work
 * reports to the form through the UI helpers, which forward calls made off the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Patcher
{
    public partial class FrmMain : Form
    {
        /// <summary>
        /// Set when the program is started with the "auto" argument; it makes the form patch
        /// without user input and launch the target after success or when nothing needs patching.
        /// </summary>
        private bool _autoPatchStart;

        /// <summary>
        /// Only the first argument is checked, and only an exact, case-sensitive "auto" turns on
        /// auto mode.
        /// </summary>
        public FrmMain(string[] args)
        {
            InitializeComponent();

            if (args.Length > 0 && args[0] == "auto")
            {
                _autoPatchStart = true;
            }

            // Settings are read from settings.xml beside the executable, not from the working
            // directory.
            Settings.Default.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.xml"));
        }

        #region Form

        private void FrmMain_Load(object sender, EventArgs e)
        {
            LblStatus.Text = "";
            LblDownloadStatus.Text = "";

            // Auto mode hides both buttons and patches at once; manual mode disables them until
            // CheckVersion decides which one applies.
            if (_autoPatchStart)
            {
                ShowButtons(false, false);

                Patch();
            }
            else
            {
                EnableButtons(false, false);

                CheckVersion();
            }
        }

        private void ShowInfo(string text)
        {
            MessageBox.Show(text, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void ShowError(string text, Exception ex = null)
        {
            MessageBox.Show(text, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }


        private string GetUrl(string fileName)
        {
            string url = Settings.Default.PatchesUrl;

            // Missing / after domain
            if (!url.EndsWith("/"))
            {
                url += "/";
            }

            url += fileName;

            return url;
        }

        #endregion

        #region Version

        /// <summary>
        /// Sets the buttons from the comparison: updates found enables only Patch, up to date
        /// enables only Start, any failure leaves both disabled.
        /// </summary>
        private async void CheckVersion()
        {
            SetProgress(0);
            SetStatus("Checking...");
            EnableButtons(false, false);

            await Task.Delay(1000);

            try
            {
                int localVersion = await GetLocalVersion();
                int remoteVersion = await GetRemoteVersion();

                if (localVersion < remoteVersion)
                {
                    SetStatus("Updates found.");
                    EnableButtons(true, false);
                }
                else
                {
                    SetStatus("No updates found.");
                    EnableButtons(false, true);
                }
            }
            catch (WebException ex)
            {
                SetStatus("Failed to check remote version.");
                EnableButtons(false, false);
                Trace.TraceError($"CheckVersion: {ex}");
            }
            catch (Exception ex)
            {
                SetStatus("Failed to check version.");
                EnableButtons(false, false);
                Trace.TraceError($"CheckVersion: {ex}");
            }
        }

        /// <summary>
        /// Blocks the caller until both versions are read and reports true only when the remote one
        /// is higher; any error is logged and read as "no update needed".
        /// </summary>
        public bool CheckNeedUpdate()
        {
            return Task.Run(async () =>
            {
                try
                {
                    int localVersion = await GetLocalVersion();
                    int remoteVersion = await GetRemoteVersion();

                    return localVersion < remoteVersion;
                }
                catch (Exception ex)
                {
                    Trace.TraceError($"CheckNeedUpdate: {ex}");
                }

                return false;
            }).Result;
        }

        /// <summary>
        /// Returns 0 when the version file is missing, so a fresh install receives every listed
        /// patch up to the remote version; returns -1 when the content is not an integer, which
        /// also compares as older.
        /// </summary>
        private async Task<int> GetLocalVersion()
        {
            return await Task.Run(() =>
            {
                // The setting is a relative path, so it resolves against the current directory,
                // the same folder that patches are written to.
                string versionFile = Settings.Default.PatchesVersionFile;

                if (!File.Exists(versionFile))
                {
                    return 0;
                }

                if (int.TryParse(File.ReadAllText(versionFile), out int version))
                {
                    return version;
                }

                return -1;
            });
        }

        /// <summary>
        /// Builds the URL the same way GetUrl does, so the one version file name serves as both the
        /// local path and the remote file name.
        /// </summary>
        private async Task<int> GetRemoteVersion()
        {
            string url = Settings.Default.PatchesUrl;

            // Missing / after domain
            if (!url.EndsWith("/"))
            {
                url += "/";
            }

            url += Settings.Default.PatchesVersionFile;

            using (WebClient wc = new WebClient())
            {
                // int.Parse throws on text that is not a number, unlike the local read, which
                // falls back to -1.
                return int.Parse(await wc.DownloadStringTaskAsync(url));
            }
        }

        #endregion

        #region Patch

        private async void Patch()
        {
            SetStatus("Checking...");
            // Disabling both buttons here keeps a second click from starting another patch run
            // while this one is in progress.
            EnableButtons(false, false);

            await Task.Delay(1000);

            List<PatchFileInfo> patchList;

            try
            {
                patchList = await GetPatchFileList();
            }
            catch (WebException ex)
            {
                Trace.TraceError($"Patch: {ex}");
                SetStatus("Failed to get patch list'.");
                EnableButtons(false, false);
                return;
            }

            int localVersion;
            int remoteVersion;

            try
            {
                localVersion = await GetLocalVersion();
                remoteVersion = await GetRemoteVersion();
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Patch: {ex}");
                SetStatus("Failed to check version.");
                EnableButtons(false, false);
                return;
            }

            // Selects the range between the two versions. Example: local 2, remote 5 and listed
            // versions 1 to 6 give 3, 4 and 5; version 6 waits until the remote file says 6. The
            // query is lazy and runs again over the same list objects each time, so FilePath
            // values set during download are visible later.
            var patches = patchList.Where(a => a.Version > localVersion && a.Version <= remoteVersion);

            // Patches are applied into the process's current directory, which can differ from the
            // executable's folder.
            string outFolderPath = Directory.GetCurrentDirectory();

            if (!patches.Any())
            {
                SetStatus("No updates found.");
                EnableButtons(false, true);

                if (_autoPatchStart)
                {
                    Start(TimeSpan.FromSeconds(1));
                }

                return;
            }

            if (!await DownloadPatchFiles(patches))
            {
                EnableButtons(false, false);
                return;
            }

            await Task.Delay(1000);

            if (!await ApplyPatches(patches, outFolderPath))
            {
                EnableButtons(false, false);
                return;
            }

            await Task.Delay(1000);

            // Temp zips are deleted only after every patch is applied, since ApplyPatch reads each
            // one from its FilePath.
            RemoveTempPatchFiles(patches);

            await Task.Delay(1000);

            try
            {
                // The local version advances only after all patches are applied; any earlier
                // failure keeps the old version, so the next run selects the same range again.
                UpdateLocalVersion(remoteVersion);
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Patch: {ex}");
                SetStatus("Failed to update local version.");
                EnableButtons(false, false);
                return;
            }

            // ApplyPatches leaves the bar below 100 when the count does not divide 100, so it is
            // set to full here.
            SetProgress(100);
            SetStatus("Update complete.");

            EnableButtons(false, true);

            if (_autoPatchStart)
            {
                Start(TimeSpan.FromSeconds(1));
            }
        }

        private void UpdateLocalVersion(int remoteVersion)
        {
            File.WriteAllText(Settings.Default.PatchesVersionFile, remoteVersion.ToString());
        }

        /// <summary>
        /// Uses one WebClient for all files, so the progress handler is attached once and reports
        /// per file: ProgressPercentage restarts at 0 for each download.
        /// </summary>
        private async Task<bool> DownloadPatchFiles(IEnumerable<PatchFileInfo> patches)
        {
            int count = patches.Count();
            int i = 0;

            using (WebClient wc = new WebClient())
            {
                wc.DownloadProgressChanged += (sender, e) =>
                {
                    SetProgress(e.ProgressPercentage);
                    SetDownloadStatus("{0} KB/{1} KB", e.BytesReceived / 1024, e.TotalBytesToReceive / 1024);
                };

                foreach (PatchFileInfo patch in patches)
                {
                    try
                    {
                        SetStatus("Downloading patches... {0}/{1}: {2}", ++i, count, Path.GetFileName(patch.FileName));

                        string url = GetUrl(patch.FileName);

                        // GetTempFileName creates an empty file. FilePath is set before the
                        // download starts, so a failed download's file is still removed by the
                        // cleanup in the catch block.
                        string tempPath = Path.GetTempFileName();

                        patch.FilePath = tempPath;

                        await wc.DownloadFileTaskAsync(url, tempPath);
                    }
                    catch (WebException ex)
                    {
                        Trace.TraceError($"DownloadPatchFiles: {ex}");
                        // Only patches that got a temp path are cleaned up, because later entries
                        // still have a null FilePath.
                        RemoveTempPatchFiles(patches.Where(a => a.FilePath != null));
                        SetStatus("Failed to download '{0}'.", patch.FileName);
                        SetDownloadStatus("");
                        return false;
                    }
                }

                SetDownloadStatus("");
            }

            return true;
        }

        /// <summary>
        /// Runs the loop on a pool thread, so the status and progress calls here take the
        /// InvokeRequired path in the UI helpers.
        /// </summary>
        private async Task<bool> ApplyPatches(IEnumerable<PatchFileInfo> patches, string outFolderPath)
        {
            return await Task.Run(async () =>
            {
                int count = patches.Count();
                int i = 0;

                // Apply from the oldest patch
                foreach (PatchFileInfo patch in patches.OrderBy(a => a.Version))
                {
                    i++;

                    try
                    {
                        // Integer division happens before the multiply: with 3 patches, 100 / 3 is
                        // 33, so the bar shows 33, 66 and 99; with more than 100 patches it stays
                        // at 0.
                        SetProgress(100 / count * i);
                        SetStatus("Applying patch... {0}/{1}: {2}", i, count, Path.GetFileName(patch.FileName));

                        await ApplyPatch(patch, outFolderPath);
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError($"ApplyPatches: {ex}");
                        // All temp files exist at this point because every download succeeded, so
                        // every FilePath is set.
                        RemoveTempPatchFiles(patches);
                        SetStatus("Failed to apply patch '{0}'.", patch.FileName);
                        return false;
                    }
                }

                return true;
            });
        }

        /// <summary>
        /// Extracts one patch zip into a fresh temp folder, then carries out changes.txt line by
        /// line. The first character of each trimmed line is the command and the rest is a path
        /// relative to the install folder. Example: "+data/a.bin" copies files/data/a.bin from the
        /// zip over the local data/a.bin, and "-old.dll" deletes old.dll. Lines that start with any
        /// other character are skipped.
        /// </summary>
        private async Task ApplyPatch(PatchFileInfo patch, string outFolderPath)
        {
            await Task.Run(() =>
            {
                // Unique temporary directory
                string tempFolder = "PatchyPatch_" + Guid.NewGuid();
                string tempPath = Path.Combine(Path.GetTempPath(), tempFolder);

                // The GUID makes a name clash unlikely; any leftover folder with the same name is
                // removed so extraction starts empty.
                if (Directory.Exists(tempPath))
                {
                    Directory.Delete(tempPath, true);
                }

                Directory.CreateDirectory(tempPath);

                try
                {
                    ZipFile.ExtractToDirectory(patch.FilePath, tempPath);

                    using (StreamReader sr = new StreamReader(Path.Combine(tempPath, "changes.txt")))
                    {
                        string line;

                        while ((line = sr.ReadLine()) != null)
                        {
                            line = line.Trim();

                            if (line.Length == 0)
                            {
                                continue;
                            }

                            char command = line[0];
                            string filePath = line.Substring(1);

                            switch (command)
                            {
                                case '+':
                                    {
                                        // Both source and target paths go through GetPathInside,
                                        // so a path containing ".." that leaves either folder
                                        // throws and fails the whole patch.
                                        string inFilePath = GetPathInside(Path.Combine(tempPath, "files"), filePath);
                                        string outFilePath = GetPathInside(outFolderPath, filePath);

                                        string folder = Path.GetDirectoryName(outFilePath);

                                        // Creates missing subfolders so a patch can add files in
                                        // new directories.
                                        if (!Directory.Exists(folder))
                                        {
                                            Directory.CreateDirectory(folder);
                                        }

                                        File.Copy(inFilePath, outFilePath, true);
                                        break;
                                    }

                                case '-':
                                    {
                                        // File.Delete does not throw when the file is already
                                        // gone, so a repeated removal is harmless.
                                        File.Delete(GetPathInside(outFolderPath, filePath));
                                        break;
                                    }

                                // '*' lines always abort the patch; the exception reaches
                                // ApplyPatches, which reports it and cleans up the temp files.
                                case '*':
                                    throw new NotSupportedException();
                            }
                        }
                    }
                }
                finally
                {
                    // Runs on success and on failure, so the extracted files never stay in the
                    // temp folder.
                    if (Directory.Exists(tempPath))
                    {
                        Directory.Delete(tempPath, true);
                    }
                }
            });
        }

        /// <summary>
        /// Resolves relativePath against baseFolder and throws unless the result lies inside it; an
        /// empty base means the current directory.
        /// </summary>
        private static string GetPathInside(string baseFolder, string relativePath)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);

            // The trailing separator makes the prefix test exact: a base of C:\game\ does not
            // match C:\gamedata\x, which a plain C:\game prefix would.
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }

            string fullPath = Path.GetFullPath(Path.Combine(basePath, relativePath));

            // The comparison ignores case. Example: base C:\game\ with "../x.txt" resolves to
            // C:\x.txt and throws.
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"Patch entry '{relativePath}' is outside of its folder.");
            }

            return fullPath;
        }

        private void RemoveTempPatchFiles(IEnumerable<PatchFileInfo> patches)
        {
            SetStatus("Cleaning up...");

            foreach (PatchFileInfo patch in patches)
            {
                // Expects every FilePath to be set; callers pass only patches that reached
                // download.
                File.Delete(patch.FilePath);
            }
        }

        /// <summary>
        /// Parses the remote list, one "version filename" entry per line, split at the first space.
        /// Example: "3 patches/p3.zip" gives version 3 and file "patches/p3.zip". Lines starting
        /// with "//", lines without a space (including empty ones) and lines whose version is not
        /// an integer are skipped.
        /// </summary>
        private async Task<List<PatchFileInfo>> GetPatchFileList()
        {
            List<PatchFileInfo> result = new List<PatchFileInfo>();

            string url = GetUrl(Settings.Default.PatchesListFile);

            using (WebClient wc = new WebClient())
            {
                string data = await wc.DownloadStringTaskAsync(url);

                // Splits on any of the three line-ending styles so lists saved on any platform
                // parse the same way.
                string[] lines = Regex.Split(data, "\r\n|\r|\n").Select(a => a.Trim()).ToArray();

                foreach (string line in lines)
                {
                    // Skip comments
                    if (line.StartsWith("//"))
                    {
                        continue;
                    }

                    int splitPos = line.IndexOf(' ');

                    if (splitPos == -1)
                    {
                        continue;
                    }

                    string versionStr = line.Substring(0, splitPos).Trim();
                    string fileName = line.Substring(splitPos + 1).Trim();

                    if (int.TryParse(versionStr, out int version))
                    {
                        PatchFileInfo info = new PatchFileInfo(version, fileName);

                        result.Add(info);
                    }
                }
            }

            return result;
        }

        #endregion

        #region Utils

        /// <summary>
        /// Waits for the delay, then launches the configured command with its arguments. The form
        /// closes whether or not the command exists, after an error box in the missing case.
        /// </summary>
        private async void Start(TimeSpan delay)
        {
            if (delay > TimeSpan.Zero)
            {
                await Task.Delay(delay);
            }

            string file = Settings.Default.StartCmd;
            string args = Settings.Default.StartArgs;

            if (File.Exists(file))
            {
                Process.Start(file, args);
            }
            else
            {
                ShowError("Start file not found.");
            }

            Close();
        }

        #endregion

        #region User interface

        /// <summary>
        /// A negative value switches to the marquee style; 0 to 100 shows continuous progress. The
        /// bar keeps its default range, so values above 100 are rejected by the ProgressBar.
        /// </summary>
        private void SetProgress(int value)
        {
            // When called off the UI thread, a repeat of the same call is handed to
            // ControlExtensions.Invoke and this call returns, so controls are only touched in the
            // branch where InvokeRequired is false.
            if (InvokeRequired)
            {
                ControlExtensions.Invoke(this, () => { SetProgress(value); });
                return;
            }

            if (value < 0)
            {
                if (ProgressBar.Style != ProgressBarStyle.Marquee)
                {
                    ProgressBar.Style = ProgressBarStyle.Marquee;
                    ProgressBar.Value = 0;
                }
            }
            else
            {
                if (ProgressBar.Style == ProgressBarStyle.Marquee)
                {
                    ProgressBar.Style = ProgressBarStyle.Continuous;
                }

                ProgressBar.Value = value;
            }
        }

        private void SetStatus(string format, params object[] args)
        {
            // Called from non-UI thread
            if (InvokeRequired)
            {
                ControlExtensions.Invoke(this, () => { SetStatus(format, args); });
                return;
            }

            // Formats only when arguments are given, so plain messages containing braces are shown
            // as written.
            if (args.Length > 0)
            {
                format = string.Format(format, args);
            }

            LblStatus.Text = format;
        }

        private void SetDownloadStatus(string format, params object[] args)
        {
            // Called from non-UI thread
            if (InvokeRequired)
            {
                ControlExtensions.Invoke(this, () => { SetDownloadStatus(format, args); });
                return;
            }

            if (args.Length > 0)
            {
                format = string.Format(format, args);
            }

            LblDownloadStatus.Text = format;
        }

        private void ShowButtons(bool patch, bool start)
        {
            // Called from non-UI thread
            if (InvokeRequired)
            {
                ControlExtensions.Invoke(this, () => { ShowButtons(patch, start); });
                return;
            }

            BtnPatch.Visible = patch;
            BtnStart.Visible = start;
        }

        private void EnableButtons(bool patch, bool start)
        {
            // Called from non-UI thread
            if (InvokeRequired)
            {
                ControlExtensions.Invoke(this, () => { EnableButtons(patch, start); });
                return;
            }

            BtnPatch.Enabled = patch;
            BtnStart.Enabled = start;
        }

        #endregion

        #region Buttons

        private void BtnPatch_Click(object sender, EventArgs e)
        {
            Patch();
        }

        private void BtnStart_Click(object sender, EventArgs e)
        {
            // A zero delay skips the wait, so the manual start launches at once.
            Start(TimeSpan.Zero);
        }

        #endregion
    }
}
