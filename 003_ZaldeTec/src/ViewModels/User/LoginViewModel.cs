/*
 * Carries the user name and password sent for a login.
 */
namespace ZaldeTec.ViewModels.User
{
    public sealed class LoginViewModel
    {
        public string UserName { get; set; }

        public string Password { get; set; }
    }
}
