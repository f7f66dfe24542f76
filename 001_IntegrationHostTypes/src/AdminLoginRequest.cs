/*
 * Holds a submitted login code plus a remember-me flag.
 */
namespace IntegrationHost.Types
{
    public sealed class AdminLoginRequest
    {
        public string Code { get; set; } = string.Empty;
        public bool RememberMe { get; set; }
    }
}
