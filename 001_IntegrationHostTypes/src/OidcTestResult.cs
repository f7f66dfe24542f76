/*
 * Carries the outcome of an OIDC sign-in test: success, message, provider, the resolved user and
 * groups, claim types and time.
 */
using System;
using System.Collections.Generic;

namespace IntegrationHost.Types
{
    public sealed class OidcTestResult
    {
        /// <summary>
        /// Kept separate from Succeeded, so a blank result (both false) can be told apart from a
        /// failed test.
        /// </summary>
        public bool HasResult { get; set; }
        public bool Succeeded { get; set; }
        public string Message { get; set; } = string.Empty;
        public string ProviderAuthority { get; set; } = string.Empty;
        public string ClientId { get; set; } = string.Empty;
        public bool IsAdministrator { get; set; }
        /// <summary>
        /// User and Groups start non-null, so an empty result still exposes objects.
        /// </summary>
        public ExternalPrincipalInfo User { get; set; } = new ExternalPrincipalInfo();
        public List<ExternalPrincipalInfo> Groups { get; set; } = new List<ExternalPrincipalInfo>();
        public bool HasGroupOverage { get; set; }
        public string GroupDiagnostics { get; set; } = string.Empty;
        public List<string> TokenClaimTypes { get; set; } = new List<string>();
        /// <summary>
        /// Nullable, so an untested state has no timestamp.
        /// </summary>
        public DateTime? TestedUtc { get; set; }
    }
}
