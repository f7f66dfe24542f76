/*
 * What the Certificates page of the host shows: whether certificate management runs, the
 * installation authority, where its revocation list is published, each host role's certificate,
 * the certificates the authority issued, approved outbound trust, readiness findings and the
 * imported organisation certificates. Hashes are lowercase hex SHA-256.
 */
using System;
using System.Collections.Generic;

namespace IntegrationHost.Types
{
    /// <summary>
    /// Every string and list here starts empty, so a fresh status holds no null except Authority
    /// and Revocation, which have no initializer.
    /// </summary>
    public sealed class CertificateManagementStatus
    {
        /// <summary>NotManaged, FailedClosed or Managed.</summary>
        public string State { get; set; } = string.Empty;
        /// <summary>
        /// Problem stays an empty string until it is set.
        /// </summary>
        public string Problem { get; set; } = string.Empty;
        /// <summary>
        /// Authority and Revocation are null until assigned.
        /// </summary>
        public CertificateAuthorityStatus Authority { get; set; }
        public List<string> ServiceIdentities { get; set; } = new List<string>();
        public CertificateRevocationPublicationStatus Revocation { get; set; }
        public List<CertificateRoleStatus> Roles { get; set; } = new List<CertificateRoleStatus>();
        public List<IssuedCertificateStatus> Issued { get; set; } = new List<IssuedCertificateStatus>();
        public List<OutboundApprovalStatus> OutboundApprovals { get; set; } = new List<OutboundApprovalStatus>();
        public List<CertificateReadinessItem> Readiness { get; set; } = new List<CertificateReadinessItem>();
        public List<ImportedCertificateStatus> Imported { get; set; } = new List<ImportedCertificateStatus>();
    }

    public sealed class CertificateAuthorityStatus
    {
        public string Name { get; set; } = string.Empty;
        public string Sha256 { get; set; } = string.Empty;
        /// <summary>
        /// NotAfterUtc is a non-nullable DateTimeOffset, so an unset value reads as
        /// DateTimeOffset.MinValue.
        /// </summary>
        public DateTimeOffset NotAfterUtc { get; set; }
        public string KeyProtection { get; set; } = string.Empty;
        /// <summary>
        /// PublicCopyDirectory is an empty string, not null, when unset.
        /// </summary>
        public string PublicCopyDirectory { get; set; } = string.Empty;
    }

    public sealed class CertificateRevocationPublicationStatus
    {
        /// <summary>SoupHosted or SeparateServer.</summary>
        public string Mode { get; set; } = string.Empty;
        /// <summary>
        /// AdvertisedUrl, Host and Port are kept apart, and HostChosenByAdministrator records only
        /// whether Host came from an administrator.
        /// </summary>
        public string AdvertisedUrl { get; set; } = string.Empty;
        public string Host { get; set; } = string.Empty;
        public bool HostChosenByAdministrator { get; set; }
        public int Port { get; set; }
        /// <summary>
        /// RequiredPorts and ServedPorts are independent lists; nothing in this type keeps them in
        /// step.
        /// </summary>
        public List<int> RequiredPorts { get; set; } = new List<int>();
        public List<int> ServedPorts { get; set; } = new List<int>();
        /// <summary>
        /// CrlNumber is held as a string, not a number, and starts empty.
        /// </summary>
        public string CrlNumber { get; set; } = string.Empty;
        /// <summary>
        /// NextUpdateUtc is nullable, so it can be absent, where the authority's NotAfterUtc always
        /// has a value.
        /// </summary>
        public DateTimeOffset? NextUpdateUtc { get; set; }
        public string Problem { get; set; } = string.Empty;
        /// <summary>
        /// Problem and PublicCopyProblem are two separate messages, each empty when unset.
        /// </summary>
        public string PublicCopyProblem { get; set; } = string.Empty;
    }

    public sealed class CertificateRoleStatus
    {
        public string Role { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;
        public string Subject { get; set; } = string.Empty;
        public string Thumbprint { get; set; } = string.Empty;
        public string Sha256 { get; set; } = string.Empty;
        /// <summary>
        /// NotAfterUtc is nullable here, so a role can be listed without an expiry.
        /// </summary>
        public DateTimeOffset? NotAfterUtc { get; set; }
        public List<string> Names { get; set; } = new List<string>();
        /// <summary>
        /// Problems and Unverified are separate lists and both start empty.
        /// </summary>
        public List<string> Problems { get; set; } = new List<string>();
        public List<string> Unverified { get; set; } = new List<string>();
        public string LastChange { get; set; } = string.Empty;
    }

    public sealed class IssuedCertificateStatus
    {
        public string Sha256 { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public List<string> Names { get; set; } = new List<string>();
        public DateTimeOffset NotAfterUtc { get; set; }
        /// <summary>
        /// RevokedUtc is nullable while NotAfterUtc is not, so only the revocation time can be
        /// missing.
        /// </summary>
        public DateTimeOffset? RevokedUtc { get; set; }
        /// <summary>
        /// InUse is a stored flag; this type does not compute it from the roles.
        /// </summary>
        public bool InUse { get; set; }
    }

    public sealed class OutboundApprovalStatus
    {
        public string Transport { get; set; } = string.Empty;
        public string Host { get; set; } = string.Empty;
        public int Port { get; set; }
        public string Mode { get; set; } = string.Empty;
        /// <summary>
        /// AuthoritySha256 and PinSha256 are lists, so one approval can name several hashes of each
        /// kind beside its single Mode.
        /// </summary>
        public List<string> AuthoritySha256 { get; set; } = new List<string>();
        public List<string> PinSha256 { get; set; } = new List<string>();
        public string Revocation { get; set; } = string.Empty;
        public string ApprovedBy { get; set; } = string.Empty;
        /// <summary>
        /// ApprovedUtc cannot be null and defaults to DateTimeOffset.MinValue.
        /// </summary>
        public DateTimeOffset ApprovedUtc { get; set; }
    }

    public sealed class ImportedCertificateStatus
    {
        public string Thumbprint { get; set; } = string.Empty;
        public string Subject { get; set; } = string.Empty;
        public string Issuer { get; set; } = string.Empty;
        public DateTimeOffset NotAfterUtc { get; set; }
        public bool ServerAuthentication { get; set; }
        /// <summary>
        /// ServerAuthentication and ClientAuthentication are independent flags, so a certificate
        /// can carry both, one or neither.
        /// </summary>
        public bool ClientAuthentication { get; set; }
        public List<string> Names { get; set; } = new List<string>();
        public bool InUse { get; set; }
    }

    /// <summary>A certificate finding for an administrator: Severity is Info, Warning or Action.</summary>
    public sealed class CertificateReadinessItem
    {
        /// <summary>
        /// Severity is a plain string; nothing here restricts it to the three values in the
        /// summary.
        /// </summary>
        public string Severity { get; set; } = string.Empty;
        public string Area { get; set; } = string.Empty;
        /// <summary>
        /// WorkflowId defaults to Guid.Empty when a finding does not set it.
        /// </summary>
        public Guid WorkflowId { get; set; }
        public string Message { get; set; } = string.Empty;
        public string Remediation { get; set; } = string.Empty;
    }

    /// <summary>A certificate the workflow designer offers for a certificate setting.</summary>
    public sealed class WorkflowDesignerCertificateItem
    {
        /// <summary>The thumbprint, or the managed reference form for host managed certificates.</summary>
        public string Thumbprint { get; set; } = string.Empty;
        /// <summary>
        /// IsManagedReference tells whether Thumbprint holds a real thumbprint or the managed
        /// reference form.
        /// </summary>
        public bool IsManagedReference { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public string Subject { get; set; } = string.Empty;
        public string Issuer { get; set; } = string.Empty;
        public string FriendlyName { get; set; } = string.Empty;
        public string StoreLocation { get; set; } = string.Empty;
        public string StoreName { get; set; } = string.Empty;
        /// <summary>
        /// NotBefore and NotAfter are DateTime, not DateTimeOffset as in the status types above.
        /// </summary>
        public DateTime NotBefore { get; set; }
        public DateTime NotAfter { get; set; }
        public bool HasPrivateKey { get; set; }
        /// <summary>
        /// IsExpired is stored alongside NotAfter rather than computed from it, so it reflects
        /// whatever the sender set.
        /// </summary>
        public bool IsExpired { get; set; }
        public bool IsServerAuthenticationCertificate { get; set; }
        public bool IsClientAuthenticationCertificate { get; set; }
    }
}
