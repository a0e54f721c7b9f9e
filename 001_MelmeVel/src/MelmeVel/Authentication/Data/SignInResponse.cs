/*
 * Shapes of the account service's game sign-in and sign-up answers, read from JSON, and of the
 * account body that SnailPatcher serializes for its server-list requests.
 */
namespace MelmeVel.Authentication.Data {
    public class SignInResponse {
        public bool Success { get; set; }

        public string Ticket { get; set; }
    }

    public class SignUpResponse {
        public bool Success { get; set; }
    }

    public class SignInRequest {
        public SignInRequest(string accountName, string password) {
            AccountName = accountName;
            Password = password;
        }

        public string AccountName { get; }

        public string Password { get; }
    }
}
