/*
 * Pairs a session token with the signed-in user's profile.
 */
namespace TelriVex.Windows
{
    internal sealed class AuthResult
    {
        public string Token { get; set; }
        public UserProfile User { get; set; }
    }
}
