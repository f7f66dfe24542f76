/*
 * Pairs a read model of admin security settings with the request used to save them. The read model
 * reports only PasswordIsConfigured and never a password. The save request carries AdminPassword
 * together with an UpdatePassword flag, and ResetTrustedClientCertificate in place of the
 * thumbprint and enrollment fields it does not include.
 */
using System;

namespace IntegrationHost.Types
{
    public sealed class AdminSecuritySettings
    {
        public bool PasswordAuthenticationEnabled { get; set; }
        public bool PasswordIsConfigured { get; set; }
        public string AdminUsername { get; set; } = string.Empty;
        public bool ClientCertificateAuthenticationEnabled { get; set; }
        public bool TrustedClientCertificateConfigured { get; set; }
        public string TrustedClientCertificateThumbprint { get; set; } = string.Empty;
        public bool ClientCertificateEnrollmentActive { get; set; }
        /// <summary>
        /// Nullable, so a missing expiry stays distinct from DateTime.MinValue.
        /// </summary>
        public DateTime? ClientCertificateEnrollmentExpiresUtc { get; set; }
        public string ClientCertificateEnrollmentMessage { get; set; } = string.Empty;
        public bool NoAuthenticationEnabled { get; set; }
        public bool LocalAccessWithoutSignInEnabled { get; set; }
        public bool LocalAccessWithoutSignInActive { get; set; }
        public bool SingleSignOnEnabled { get; set; }
        public bool AllowWorkflowEditingByNonAdministrators { get; set; }
        /// <summary>
        /// The only flag here that starts true; all the others start false.
        /// </summary>
        public bool CertificateProviderAvailable { get; set; } = true;
        public bool CertificateChangesRequireRestart { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    public sealed class AdminSecuritySettingsSaveRequest
    {
        public bool PasswordAuthenticationEnabled { get; set; }
        /// <summary>
        /// Sent separately from AdminPassword, so a request can carry a password field without
        /// asking for it to change.
        /// </summary>
        public bool UpdatePassword { get; set; }
        public string AdminUsername { get; set; } = string.Empty;
        public string AdminPassword { get; set; } = string.Empty;
        public bool ClientCertificateAuthenticationEnabled { get; set; }
        /// <summary>
        /// A single flag stands in for the thumbprint, which the request has no field for.
        /// </summary>
        public bool ResetTrustedClientCertificate { get; set; }
        public bool NoAuthenticationEnabled { get; set; }
        public bool LocalAccessWithoutSignInEnabled { get; set; }
        public bool SingleSignOnEnabled { get; set; }
        public bool AllowWorkflowEditingByNonAdministrators { get; set; }
    }
}
