/*
 * Pairs the OIDC provider settings read model with its save request. The read model exposes only
 * ClientSecretConfigured. The save request carries a ClientSecret with an UpdateClientSecret flag
 * and has no Message or AllowWorkflowEditingByNonAdministrators field. Both classes repeat the
 * same default literals, so changing one default leaves the other unchanged.
 */
using System.Collections.Generic;

namespace IntegrationHost.Types
{
    public sealed class OidcProviderSettings
    {
        public bool Enabled { get; set; }
        public string Authority { get; set; } = string.Empty;
        public string ClientId { get; set; } = string.Empty;
        public bool ClientSecretConfigured { get; set; }
        /// <summary>
        /// Space-separated scope list.
        /// </summary>
        public string Scopes { get; set; } = "openid profile email";
        public string SubjectClaimName { get; set; } = "sub";
        public string NameClaimName { get; set; } = "name";
        public string EmailClaimName { get; set; } = "email";
        public string GroupsClaimName { get; set; } = "groups";
        /// <summary>
        /// Relative path with no leading slash.
        /// </summary>
        public string CallbackPath { get; set; } = "AdminAccess/Oidc/Callback";
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public List<ExternalPrincipalInfo> AdminGrants { get; set; } = new List<ExternalPrincipalInfo>();
        public bool AllowWorkflowEditingByNonAdministrators { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    public sealed class OidcProviderSettingsSaveRequest
    {
        public bool Enabled { get; set; }
        public string Authority { get; set; } = string.Empty;
        public string ClientId { get; set; } = string.Empty;
        /// <summary>
        /// Sent separately from ClientSecret, so a blank secret field does not by itself ask for a
        /// change.
        /// </summary>
        public bool UpdateClientSecret { get; set; }
        public string ClientSecret { get; set; } = string.Empty;
        public string Scopes { get; set; } = "openid profile email";
        public string SubjectClaimName { get; set; } = "sub";
        public string NameClaimName { get; set; } = "name";
        public string EmailClaimName { get; set; } = "email";
        public string GroupsClaimName { get; set; } = "groups";
        public string CallbackPath { get; set; } = "AdminAccess/Oidc/Callback";
        public List<ExternalPrincipalInfo> AdminGrants { get; set; } = new List<ExternalPrincipalInfo>();
    }
}
