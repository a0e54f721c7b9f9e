/*
 * Async contract: sign in with a username and password, or sign up with an email as well; both
 * calls return a SignInResponse.
 */
using MelmeVel.Authentication.Data;
using System.Threading.Tasks;

namespace MelmeVel.Handlers
{
    public interface ISignInHandler
    {
        Task<SignInResponse> SignIn(string username, string password);
        Task<SignInResponse> SignUp(string username, string password, string email);
    }
}
