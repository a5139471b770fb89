/*
 * Data shapes for a username and password login and for an auth-token result.
 */
namespace Dorrevio.Net.ViewModels.Authentication
{
    public class AppUserAuthViewModel
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class LoginTicketDataViewModel
    {
        public string AuthToken { get; set; }
    }
}
