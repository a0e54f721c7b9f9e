/*
 * Implements the game handler that JsBridge uses. SignIn stores the account name, password and
 * ticket returned by the account service, and OnLaunch refuses any launch until a sign-in has
 * succeeded; the first launch also starts SnailPatcherProxy on a pool thread, whose window answers
 * account, ticket and server-list requests from these values. PrepareArguments copies the chosen
 * language file into place in the game folder before each launch. Patch reads the local version
 * file, lets PatchingClient check the patch list and, when something newer exists, patches in the
 * background and writes the reached version back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using MelmeVel;
using MelmeVel.Authentication.Data;
using MelmeVel.Games;
using MelmeVel.Handlers.Tera.Data;
using Newtonsoft.Json;

namespace MelmeVel.Handlers.Tera
{
    class SnailPatcher : GameHandler
    {
        private const string VERSION_FILE_NAME = "version_czl";

        private const string LANG_DEFAULT = "RUS";

        /// <summary>
        /// True while a proxy window thread runs, so further launches don't start a second one;
        /// cleared once Run returns or throws.
        /// </summary>
        private bool loopbacked;

        private MessageWindow proxy;

        public string AccountName { get; private set; }

        public string Password { get; private set; }

        public string Ticket { get; private set; }

        /// <summary>
        /// Changed only by SignIn: true after a successful sign-in, false again after a failed one.
        /// The proxy thread reads it for every request.
        /// </summary>
        public bool IsSignedIn { get; private set; }

        #region Authentication Client
        public override string PrepareArguments(Game game, string arg)
        {
            // An unmapped game throws ArgumentException, which JsBridge.LaunchGame reports to the
            // page as a refused launch.
            if (!Globals.CzSettings.Folders.TryGetValue(game.Ident, out string targetFolder))
            {
                throw new ArgumentException(string.Format(a.ac.쐌(), game.Ident));
            }
            string langFileName = GetLangFileName(Globals.CzSettings.GameLanguage, game);
            string sourceLangFile = Path.Combine(targetFolder, string.Format(a.ac.쏈(), langFileName));
            // When the file for the chosen name is missing, a second name is traced and tried in
            // the same folder.
            if (!File.Exists(sourceLangFile))
            {
                Trace.TraceWarning(string.Format(a.ac.쏢(), langFileName, a.ac.쏛()));
                langFileName = a.ac.쏛();
                sourceLangFile = Path.Combine(targetFolder, string.Format(a.ac.쏈(), langFileName));
            }
            // If neither file exists, only a warning is traced and nothing is copied; the launch
            // still goes ahead.
            if (!File.Exists(sourceLangFile))
            {
                Trace.TraceWarning(string.Format(a.ac.쎸(), langFileName));
            }
            else
            {
                string destiLangFile = Path.Combine(targetFolder, string.Format(a.ac.쏽(), a.ac.쏛()));
                string fileName = Path.GetFileName(sourceLangFile);
                Trace.TraceInformation(string.Format(a.ac.쏭(), fileName));
                // Overwrite is on, so each launch replaces the previous copy with the file for the
                // current language setting.
                File.Copy(sourceLangFile, destiLangFile, true);
            }
            arg = arg.Replace(a.ac.쏇(), a.ac.쏛());
            return arg;
        }

        /// <summary>
        /// Order of choice: the entry for the active language, then the first value of LangMap (a
        /// Dictionary keeps no guaranteed order), then a default name; both fallbacks trace a
        /// warning. A null GameLanguage makes TryGetValue throw and fails the launch.
        /// </summary>
        private string GetLangFileName(string active, Game game)
        {
            if (game.LangMap.TryGetValue(active, out string value))
            {
                return value;
            }
            else if (game.LangMap.Values.Count > 0)
            {
                value = game.LangMap.Values.First();
                Trace.TraceWarning(
                    a.ac.쏑() + active + a.ac.쎧() + value + a.ac.쏋()
                );
                return value;
            }
            else
            {
                value = a.ac.쏚();
                Trace.TraceWarning(
                    a.ac.쏑() + active + a.ac.쏰() + value + a.ac.쏋()
                );
                return value;
            }
        }

        public override void OnLaunch(Game game, Process process)
        {
            // The exception leaves the process unstarted; JsBridge.LaunchGame catches it and shows
            // it on the page.
            if (!IsSignedIn)
            {
                throw new InvalidOperationException(a.ac.쏪());
            }
            // Only one proxy runs at a time; launches made while it runs reuse it, and it keeps
            // serving the Game of the launch that started it.
            if (!this.loopbacked)
            {
                this.loopbacked = true;
                Task.Run(() =>
                {
                    try
                    {
                        this.proxy = new SnailPatcherProxy(game, this);
                        this.proxy.Run();
                    }
                    catch (Exception exception)
                    {
                        Trace.TraceError(a.ac.쏩쏲(), exception);
                    }
                    // Cleared whether Run ended normally or by an exception, so the next launch
                    // builds a new proxy.
                    this.loopbacked = false;
                });
            }
        }

        public override void OnExit(Game game, Process process)
        {
        }

        public override bool Patch(Game game)
        {
            // check if patchlist available
            if (string.IsNullOrWhiteSpace(game.PatchList))
            {
                return false;
            }
            // check if game folder mapped
            if (!Globals.CzSettings.Folders.TryGetValue(game.Ident, out string installFolder))
            {
                return false;
            }
            // reads local version
            int localVersion = 0;
            string localVersionFile = Path.Combine(installFolder, a.ac.쎩());
            if (File.Exists(localVersionFile))
            {
                // TryParse writes 0 when the text doesn't parse, so an unreadable file behaves
                // like a missing one and every listed patch above 0 counts as newer.
                int.TryParse(File.ReadAllText(localVersionFile), out localVersion);
            }
            // launches patching client
            var patchingClient = new PatchingClient(game.Ident, game.Name, game.PatchList, installFolder, localVersion);
            // The list is downloaded synchronously on the caller's thread before this returns.
            if (!patchingClient.CheckForPatches())
            {
                return false;
            }
            // Patching continues on a pool thread while PatchGame returns true at once.
            Task.Run(() => RunPatcherInternal(patchingClient, localVersionFile));
            return true;
        }

        private async Task RunPatcherInternal(PatchingClient patchingClient, string localVersionFile)
        {
            // Registered before patching begins, so progress shows from the first archive.
            Globals.CzBridge.Register(patchingClient);
            await patchingClient.Patch();
            // Written even after a failed run: GetVersion then gives the last patch that applied,
            // so the next Patch resumes after it.
            File.WriteAllText(localVersionFile, patchingClient.GetVersion().ToString());
        }

        public override async Task<SignInResponse> SignIn(string login, string accountName, string password)
        {
            // If the request throws, the exception reaches the caller and the earlier sign-in
            // state stays as it was.
            SignInResponse signInResponse = await Globals.CheaterZeroMethods.SignIn(login, accountName, password);
            if (signInResponse.Success)
            {
                IsSignedIn = true;
                AccountName = accountName;
                Password = password;
                Ticket = signInResponse.Ticket;
            }
            else
            {
                // A rejected sign-in clears the earlier account, so the proxy refuses requests
                // until the next success.
                IsSignedIn = false;
                AccountName = null;
                Password = null;
                Ticket = null;
            }
            return signInResponse;
        }

        public async Task<SignUpResponse> SignUp(string uid, string pwd, string dev, string ticket)
        {
            return await Globals.CheaterZeroMethods.SignUp(uid, pwd, dev, ticket);
        }

        /// <summary>
        /// Blocking form, used on the proxy's window thread; posts the account name and password as
        /// JSON and reads the server list from the reply.
        /// </summary>
        public ServerListResponse GetServerList(string proxyUrl, string accountName, string password)
        {
            using (WebClient webClient = new WebClient
            {
                Encoding = Encoding.UTF8
            })
            {
                string value = JsonConvert.SerializeObject(new SignInRequest(accountName, password));
                string serverListJson = webClient.UploadString(proxyUrl, value);
                return JsonConvert.DeserializeObject<ServerListResponse>(serverListJson);
            }
        }

        /// <summary>
        /// The same request as GetServerList, awaited instead of blocking the calling thread.
        /// </summary>
        public async Task<ServerListResponse> GetServerListAsync(string proxyUrl, string accountName, string password)
        {
            using (WebClient webClient = new WebClient {
                Encoding = Encoding.UTF8
            })
            {
                string value = JsonConvert.SerializeObject(new SignInRequest(accountName, password));
                string input = await webClient.UploadStringTaskAsync(proxyUrl, value);
                return JsonConvert.DeserializeObject<ServerListResponse>(input);
            }
        }
        #endregion
    }
}
