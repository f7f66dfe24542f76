/*
 * Describes an external principal by type, id, issuer, display name and email, every string
 * starting empty rather than null.
 */
namespace IntegrationHost.Types
{
    public sealed class ExternalPrincipalInfo
    {
        public string PrincipalType { get; set; } = string.Empty;
        public string PrincipalId { get; set; } = string.Empty;
        public string Issuer { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
    }
}
