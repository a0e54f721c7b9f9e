/*
 * Launcher-account sign-in answer, read from JSON; it keeps only a success flag.
 */
namespace MelmeVel.Authentication {
    public class GeneralSignInResponse {
        public bool Success { get; set; }
    }
}
