/*
 * Carries onboarding state as independent boolean flags plus instance name, next step and message
 * text. No member computes anything, so every flag starts false and every string starts empty
 * until a caller fills them. Related pairs are separate fields and nothing here ties them
 * together, such as LocalAccessWithoutSignInEnabled and LocalAccessWithoutSignInActive.
 */
namespace IntegrationHost.Types
{
    public sealed class AdminOnboardingState
    {
        public bool IsDesktopEditor { get; set; }
        public bool IsLicenseValid { get; set; }
        public bool IsDevelopmentLicense { get; set; }
        public bool IsStandAlone { get; set; }
        public bool HasConfiguredAuthentication { get; set; }
        public bool PasswordAuthenticationEnabled { get; set; }
        public bool ClientCertificateAuthenticationEnabled { get; set; }
        public bool NoAuthenticationEnabled { get; set; }
        public bool LocalAccessWithoutSignInEnabled { get; set; }
        public bool LocalAccessWithoutSignInActive { get; set; }
        public bool SingleSignOnEnabled { get; set; }
        public bool ClientCertificateGateActive { get; set; }
        public bool SetupCodeRequired { get; set; }
        public bool SetupSessionActive { get; set; }
        public bool PasswordLoginAvailable { get; set; }
        public bool OneTimeCodeLoginAvailable { get; set; }
        public bool RememberMeSupported { get; set; }
        public bool OidcLoginAvailable { get; set; }
        public string InstanceName { get; set; } = string.Empty;
        /// <summary>
        /// Free-form text; this type defines no set of allowed step values.
        /// </summary>
        public string NextStep { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }
}
