/*
 * The requests of the host's Certificates page and the message every certificate action answers
 * with. A missing value arrives as null or zero; the host checks each field before it acts.
 */
using System.Collections.Generic;

namespace IntegrationHost.Types
{
    /// <summary>
    /// Message starts as an empty string rather than null.
    /// </summary>
    public sealed class CertificateActionResult
    {
        public string Message { get; set; } = string.Empty;
    }

    public sealed class CertificateIdentitiesRequest
    {
        /// <summary>
        /// Names has no initializer, so it stays null when not supplied, unlike the lists of the
        /// status types, which start empty.
        /// </summary>
        public List<string> Names { get; set; }
    }

    public sealed class CertificateRevocationPublicationRequest
    {
        /// <summary>SoupHosted or Organisation.</summary>
        public string Mode { get; set; }
        public int Port { get; set; }
        public string Host { get; set; }
        public string Url { get; set; }
    }

    /// <summary>
    /// Sha256 picks the certificate; Reason is one of the four names in its summary.
    /// </summary>
    public sealed class CertificateRevokeRequest
    {
        public string Sha256 { get; set; }
        /// <summary>KeyCompromise, Superseded, CessationOfOperation or Unspecified.</summary>
        public string Reason { get; set; }
        /// <summary>
        /// Confirm is false unless the caller sends true.
        /// </summary>
        public bool Confirm { get; set; }
    }

    public sealed class CertificateImportRequest
    {
        public string PfxBase64 { get; set; }
        public string Password { get; set; }
    }

    public sealed class CertificateImportedRemoveRequest
    {
        public string Thumbprint { get; set; }
    }

    /// <summary>
    /// Only a password is sent; the request carries no certificate data.
    /// </summary>
    public sealed class CertificateRecoveryPackageRequest
    {
        public string Password { get; set; }
    }

    public sealed class CertificateAuthorityRestoreRequest
    {
        public string PackageBase64 { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// AdoptDifferentAuthority is likewise false unless sent as true.
        /// </summary>
        public bool AdoptDifferentAuthority { get; set; }
    }

    /// <summary>
    /// The request carries only Confirm, which is false unless the caller sends true.
    /// </summary>
    public sealed class CertificateAuthorityReplaceRequest
    {
        public bool Confirm { get; set; }
    }

    public sealed class CertificateRoleChangeRequest
    {
        public string Role { get; set; }
        /// <summary>Managed or CustomerStore.</summary>
        public string Source { get; set; }
        public string Thumbprint { get; set; }
        /// <summary>
        /// ConfirmReplacesExistingDefault is false unless sent as true.
        /// </summary>
        public bool ConfirmReplacesExistingDefault { get; set; }
    }

    /// <summary>
    /// Transport, Host and Port are the same three fields that OutboundApprovalRemoveRequest
    /// carries.
    /// </summary>
    public sealed class OutboundApprovalRequest
    {
        public string Transport { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        /// <summary>Authority or Pin.</summary>
        public string Kind { get; set; }
        public string CertificateBase64 { get; set; }
        public string ExpectedSha256 { get; set; }
        public string Revocation { get; set; }
    }

    /// <summary>
    /// Removing an approval needs only the transport, host and port, not the certificate, hash or
    /// kind.
    /// </summary>
    public sealed class OutboundApprovalRemoveRequest
    {
        public string Transport { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
    }
}
