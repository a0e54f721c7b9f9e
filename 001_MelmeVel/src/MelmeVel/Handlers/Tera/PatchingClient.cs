/*
 * Brings an install folder up to the newest version on a patch list. CheckForPatches must run
 * first: it downloads the list and keeps only entries newer than the local version, in ascending
 * order. Patch then downloads each archive to a temp file, extracts it and carries out its change
 * lines, advancing version and the Current-of-Max progress after each one. GetVersion reports the
 * last version applied, which SnailPatcher writes back to its version file. Entry paths that
 * resolve outside the install folder or the extraction folder are rejected with an exception.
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
using MelmeVel.Processes;

namespace MelmeVel.Handlers.Tera
{
    /// <summary>
    /// Patching client: the patch list holds "version filename" lines (// comments), archive names
    /// relative to the list's URL; each archive's changes.txt has +path (copy from files/) and
    /// -path (delete) lines, as for the patcher program.
    /// </summary>
    class PatchingClient : AppProcess
    {
        private readonly string patchListUrl;

        private readonly string installFolder;

        /// <summary>
        /// Starts as the local version and becomes each applied patch's number, so after a failure
        /// it holds the last one that applied in full.
        /// </summary>
        private int version;

        /// <summary>
        /// Empty until CheckForPatches fills it; Patch on an empty list sets Max to 0 and marks
        /// itself complete at once.
        /// </summary>
        private List<KeyValuePair<int, string>> patches = new List<KeyValuePair<int, string>>();

        public PatchingClient(string ident, string name, string patchListUrl, string installFolder, int localVersion) : base(name, ident)
        {
            this.patchListUrl = patchListUrl;
            this.installFolder = installFolder;
            version = localVersion;
        }

        public override float GetPercent()
        {
            // Max is 0 before Patch runs or when nothing was found, which gives 0; e.g. 2 of 5
            // patches done gives 100 * 2 / 5 = 40.
            return Max == 0 ? 0f : 100f * Current / Max;
        }

        /// <summary>
        /// Reads the patch list: true when it holds a patch newer than the local version.
        /// </summary>
        public bool CheckForPatches()
        {
            try
            {
                using (WebClient webClient = new WebClient())
                {
                    // Trace: with local version 10, the line "12 p12.zip" becomes (12, "p12.zip"),
                    // while "// note", "9 old.zip", "x y" and a line with no space are dropped.
                    // Only the first space splits, so a file name may contain spaces, and two
                    // lines with the same number are both kept.
                    patches = Regex.Split(webClient.DownloadString(patchListUrl), "\r\n|\r|\n")
                        .Select(line => line.Trim().Split(new[] { ' ' }, 2))
                        .Where(f => f.Length == 2 && !f[0].StartsWith("//") && int.TryParse(f[0], out int v) && v > version)
                        .Select(f => new KeyValuePair<int, string>(int.Parse(f[0]), f[1].Trim()))
                        .OrderBy(p => p.Key).ToList();
                }
            }
            catch (Exception exception)
            {
                // A failed download or an invalid URL counts as no patches, so PatchGame returns
                // false instead of throwing.
                Trace.TraceWarning("Patch list {0}: {1}", patchListUrl, exception.Message);
                return false;
            }
            return patches.Count > 0;
        }

        /// <summary>
        /// Downloads and applies the newer patches, oldest first; stops at the first failure.
        /// </summary>
        public async Task Patch()
        {
            Max = patches.Count;
            try
            {
                foreach (KeyValuePair<int, string> patch in patches)
                {
                    StatusText = patch.Value;
                    string archive = Path.GetTempFileName();
                    try
                    {
                        using (WebClient webClient = new WebClient())
                        {
                            // The archive name is resolved against the list's URL, e.g. a list at
                            // ".../tera/list.txt" and "p12.zip" give ".../tera/p12.zip".
                            await webClient.DownloadFileTaskAsync(new Uri(new Uri(patchListUrl), patch.Value), archive);
                        }
                        Apply(archive);
                    }
                    finally
                    {
                        // The temp archive is deleted whether or not it applied; an exception
                        // still reaches the outer catch.
                        File.Delete(archive);
                    }
                    // Version and count advance only after Apply returns, so a failing patch is
                    // neither recorded nor counted.
                    version = patch.Key;
                    Current++;
                }
                IsComplete = true;
            }
            catch (Exception exception)
            {
                Trace.TraceError("Patch {0} failed: {1}", StatusText, exception);
                // Later patches are skipped; changes already made by this or earlier archives stay
                // on disk, and version keeps the last complete one.
                Cancelled = true;
            }
        }

        public int GetVersion()
        {
            return version;
        }

        private void Apply(string archive)
        {
            // A new GUID-named folder for each archive keeps extractions from meeting each other.
            string tempPath = Path.Combine(Path.GetTempPath(), "patch_" + Guid.NewGuid());
            try
            {
                ZipFile.ExtractToDirectory(archive, tempPath);
                // Blank lines are skipped; a missing changes.txt throws and fails this patch.
                foreach (string line in File.ReadAllLines(Path.Combine(tempPath, "changes.txt")).Select(l => l.Trim()).Where(l => l.Length > 0))
                {
                    // The first character picks the action and the rest is the relative path, e.g.
                    // "+data/a.dat" copies files/data/a.dat over the install folder's data/a.dat.
                    string target = GetPathInside(installFolder, line.Substring(1));
                    if (line[0] == '+')
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.Copy(GetPathInside(Path.Combine(tempPath, "files"), line.Substring(1)), target, true);
                    }
                    else if (line[0] == '-')
                    {
                        // File.Delete does not throw for a file that is already absent.
                        File.Delete(target);
                    }
                    else
                    {
                        // Any other first character fails the whole patch; lines before it have
                        // already taken effect.
                        throw new NotSupportedException(line);
                    }
                }
            }
            finally
            {
                if (Directory.Exists(tempPath))
                {
                    Directory.Delete(tempPath, true);
                }
            }
        }

        private static string GetPathInside(string baseFolder, string relativePath)
        {
            // The trailing separator makes the prefix test exact: with base C:\Games\Tera\, a path
            // in C:\Games\TeraX\ does not pass.
            string basePath = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(basePath, relativePath));
            // Compared without case, as Windows paths are; e.g. "..\..\x.dll" resolves above the
            // base and throws InvalidDataException.
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"Patch entry '{relativePath}' is outside of its folder.");
            }
            return fullPath;
        }
    }
}
