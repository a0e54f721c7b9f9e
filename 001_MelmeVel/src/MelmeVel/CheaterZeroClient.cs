/*
 * Each call turns an anonymous object into JSON, posts it to a path below the service address and
 * reads the JSON reply into the matching response type. Ticket sends nothing and only reads what
 * Globals.CzConf remembers.
 */
using System.Net;
using System.Text;
using System.Threading.Tasks;
using MelmeVel.Authentication;
using MelmeVel.Authentication.Data;
using Newtonsoft.Json;

namespace MelmeVel {
    /// <summary>
    /// Client of the account service whose address is Settings.AccountServiceUrl. The remembered
    /// launcher account is kept in Conf.
    /// </summary>
    public class CheaterZeroClient {
        /// <summary>
        /// True only for a non-empty username; with no Conf loaded both outs are null and the
        /// result is false.
        /// </summary>
        public bool Ticket(out string username, out string password) {
            username = Globals.CzConf?.Username;
            password = Globals.CzConf?.Password;

            return !string.IsNullOrEmpty(username);
        }

        public Task<GeneralSignInResponse> SignIn(string username, string password) {
            return Post<GeneralSignInResponse>("signin", new { username, password });
        }

        public Task<SignInResponse> SignIn(string login, string accountName, string password) {
            return Post<SignInResponse>("game/signin", new { Login = login, AccountName = accountName, Password = password });
        }

        public Task<SignUpResponse> SignUp(string uid, string pwd, string dev, string ticket) {
            return Post<SignUpResponse>("game/signup", new { Uid = uid, Pwd = pwd, Dev = dev, Ticket = ticket });
        }

        private static async Task<T> Post<T>(string path, object request) {
            // Trailing slashes are trimmed so the join has one slash, e.g. a base ending
            // ".../api/" and the path "game/signin" give ".../api/game/signin".
            string url = Globals.CzSettings.AccountServiceUrl.TrimEnd('/') + "/" + path;

            using (var webClient = new WebClient { Encoding = Encoding.UTF8 }) {
                webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                // An HTTP error status comes out of the awaited task as a WebException;
                // SnailPatcher.SignIn lets it propagate.
                string json = await webClient.UploadStringTaskAsync(url, JsonConvert.SerializeObject(request));

                return JsonConvert.DeserializeObject<T>(json);
            }
        }
    }
}
