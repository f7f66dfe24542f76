/*
 * Carries the sign-in state as plain flags and text, with every string starting empty rather than
 * null.
 */
namespace IntegrationHost.Types
{
    public sealed class AdminAuthState
    {
        public bool IsAuthenticated { get; set; }
        public bool IsRecoverySession { get; set; }
        public bool BootstrapRequired { get; set; }
        public bool PasswordLoginAvailable { get; set; }
        public bool OneTimeCodeLoginAvailable { get; set; }
        public bool RememberMeSupported { get; set; }
        public bool OidcLoginAvailable { get; set; }
        public bool IsAdministrator { get; set; }
        public bool HasWorkflowAccess { get; set; }
        public bool AllowWorkflowEditingByNonAdministrators { get; set; }
        /// <summary>
        /// Free text with no fixed set of values in this type; it starts empty, not null.
        /// </summary>
        public string AuthenticationMode { get; set; } = string.Empty;
        /// <summary>
        /// Starts empty; nothing in this type creates or checks it.
        /// </summary>
        public string CsrfToken { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
    }
}
