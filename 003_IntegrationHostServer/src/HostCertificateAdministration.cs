/*
 * Exposes the host's certificate administration as static operations. Each operation takes the
 * shared HostCertificateContext from HostCertificateService and works on its authority, role
 * selections, imported certificates, activator or outbound trust. Status builds a read-only
 * snapshot of all of these and reports an inactive context instead of failing. Every other
 * operation needs an active context and checks the administrator's input before changing anything.
 * After a change it asks the service to rebuild outbound policy or eligibility, and asks
 * HostCertificateMonitor to refresh. Expected library exceptions are caught and rethrown as
 * CertificateAdministrationException with their message, so callers handle one exception type.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using IntegrationHost.Certificates.Lifecycle;
using IntegrationHost.Certificates.Lifecycle.Authority;
using IntegrationHost.Certificates.Lifecycle.Outbound;
using IntegrationHost.Certificates.Lifecycle.Roles;
using IntegrationHost.Certificates.Trust;
using IntegrationHost.Types;

namespace IntegrationHost.Server
{
    /// <summary>
    /// Certificate and trust administration on the host: the installation's certificate authority, the host's role
    /// certificates, imported organisation certificates, revocation and approved outbound trust.
    /// </summary>
    internal static class HostCertificateAdministration
    {
        /// <summary>
        /// Builds the administrator snapshot without throwing when management is inactive. The
        /// order of the sections matters: the role loop fills the in-use hash set before the
        /// issued-certificate list reads it.
        /// </summary>
        internal static CertificateManagementStatus Status()
        {
            // A null context means management is not running. FailedClosed separates a failed
            // start from a host where management is not active, and InitializationError, when
            // present, replaces the generic explanation.
            HostCertificateContext context = HostCertificateService.Context;
            if (context is null)
                return new CertificateManagementStatus
                {
                    State = HostCertificateService.FailedClosed ? "FailedClosed" : "NotManaged",
                    Problem = HostCertificateService.InitializationError ?? "Certificate management runs only in the standalone Integration Host service on Windows and Linux."
                };

            InstallationCertificateAuthority authority = context.Authority;
            // One timestamp is used for the expiry filter on issued certificates and for the
            // required CRL ports, so the whole snapshot is judged against the same moment.
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // Even when management is active, any StateProblem from the role store is shown as the
            // top-level problem; otherwise the problem is an empty string.
            var status = new CertificateManagementStatus { State = "Managed", Problem = context.Roles.StateProblem ?? string.Empty };
            // The authority certificate is created for this call only and disposed once its
            // subject, hash and expiry have been copied out.
            using (X509Certificate2 root = authority.CreateAuthorityCertificate())
                status.Authority = new CertificateAuthorityStatus
                {
                    Name = root.Subject,
                    Sha256 = Sha256(root.RawData),
                    NotAfterUtc = new DateTimeOffset(root.NotAfter.ToUniversalTime()),
                    KeyProtection = authority.KeyProtection,
                    PublicCopyDirectory = HostCertificateService.PublicTrustDirectory
                };
            status.ServiceIdentities = [.. authority.ServiceIdentities.Select(identity => identity.Name)];
            // The CRL host comes with a flag saying whether an administrator chose it, and the
            // snapshot passes both through unchanged.
            CrlPublicationStatus crlStatus = authority.GetCrlStatus();
            (string crlHost, bool crlHostChosen) = authority.SoupHostedCrlHost;
            // With no distribution point, the advertised URL is empty and the port falls back to
            // 22080, the same default ConfigureRevocationPublication uses for a zero port. A
            // publication problem held by the service takes precedence over the one in the CRL
            // status, so only one problem is shown.
            var revocation = new CertificateRevocationPublicationStatus
            {
                Mode = authority.CrlPublication.ToString(),
                AdvertisedUrl = authority.CrlDistributionPoint?.AbsoluteUri ?? string.Empty,
                Host = crlHost,
                HostChosenByAdministrator = crlHostChosen,
                Port = authority.CrlDistributionPoint?.Port ?? 22080,
                RequiredPorts = [.. authority.SoupHostedCrlPorts(now)],
                ServedPorts = [.. HostCertificateService.ServingCrlPorts],
                CrlNumber = crlStatus.Published?.Number.ToString() ?? string.Empty,
                NextUpdateUtc = crlStatus.Published?.NextUpdateUtc,
                Problem = HostCertificateService.CrlPublicationProblem ?? crlStatus.Problem ?? string.Empty,
                PublicCopyProblem = HostCertificateService.PublicTrustProblem ?? string.Empty
            };
            status.Revocation = revocation;

            // Holds the SHA-256 of each certificate a role loads successfully. Issued records are
            // marked in use by an ordinal match against this set, so both sides must use the same
            // hex form, which is lowercase from Sha256 here.
            HashSet<string> inUse = new(StringComparer.Ordinal);
            // Every defined role gets an entry, including roles whose certificate cannot be
            // loaded.
            foreach (ServerCertificateRole role in Enum.GetValues<ServerCertificateRole>())
            {
                // The selection is read once per role and reused for loading, assessment and the
                // last-change fallback.
                RoleSelection selection = context.Roles.Selection(role);
                var roleStatus = new CertificateRoleStatus
                {
                    Role = role.ToString(),
                    Description = Describe(role),
                    Source = selection.Source.ToString()
                };
                // Details and the assessment are filled in only when a certificate loads. A failed
                // load is silent for a ManagedInstallation selection but recorded as a problem for
                // any other source.
                if (context.Roles.TryLoad(selection, out X509Certificate2? chosen, out string? problem) && chosen is not null)
                {
                    roleStatus.Subject = chosen.Subject;
                    roleStatus.Thumbprint = chosen.Thumbprint;
                    roleStatus.Sha256 = Sha256(chosen.RawData);
                    roleStatus.NotAfterUtc = new DateTimeOffset(chosen.NotAfter.ToUniversalTime());
                    // Only DNS and IP subject alternative names are listed; other name types and
                    // the subject itself are left out.
                    roleStatus.Names = DnsAndIpNames(chosen);
                    // The assessment also receives the imported certificates, because a role can
                    // select one of them by thumbprint.
                    ServerCertificateAssessment assessment = HostCertificateService.AssessRole(authority, context.Imported, selection, chosen);
                    roleStatus.Problems = [.. assessment.Problems];
                    roleStatus.Unverified = [.. assessment.Unverified];
                    // Only certificates that actually loaded are added, so a role that failed to
                    // load marks nothing in use.
                    inUse.Add(roleStatus.Sha256);
                }
                else if (selection.Source != ServerCertificateSource.ManagedInstallation)
                {
                    // The problem text can be null after a failed load, so a generic message takes
                    // its place.
                    roleStatus.Problems.Add(problem ?? "The certificate could not be loaded.");
                }
                // The first journal in History that belongs to this role is shown as "Phase:
                // Detail". When the role has no journal, the selection's own Reason is shown
                // instead.
                ActivationJournal? last = context.Roles.History.FirstOrDefault(journal => journal.Role == role);
                roleStatus.LastChange = last is null ? selection.Reason : $"{last.Phase}: {last.Detail}";
                status.Roles.Add(roleStatus);
            }

            // Expired certificates are dropped unless revoked, so a revocation stays visible after
            // expiry. The most recently issued certificate comes first.
            status.Issued =
                [.. authority.IssuedCertificates
                    .Where(record => record.NotAfterUtc > now || record.RevokedUtc.HasValue)
                    .OrderByDescending(record => record.IssuedUtc)
                    .Select(record => new IssuedCertificateStatus
                    {
                        Sha256 = record.CertificateSha256,
                        SerialNumber = record.SerialNumber,
                        Names = [.. record.Identities],
                        NotAfterUtc = record.NotAfterUtc,
                        RevokedUtc = record.RevokedUtc,
                        InUse = inUse.Contains(record.CertificateSha256)
                    })];

            // Approved authorities are stored as base64 DER, so each is decoded and hashed here to
            // show the same lowercase SHA-256 form that Approve compares. Pins already carry their
            // hash.
            status.OutboundApprovals =
                [.. context.OutboundTrust.Approved.Select(approval => new OutboundApprovalStatus
                {
                    Transport = approval.Transport.ToString(),
                    Host = approval.Host,
                    Port = approval.Port,
                    Mode = approval.Mode.ToString(),
                    AuthoritySha256 = [.. approval.Authorities.Select(der => Sha256(Convert.FromBase64String(der)))],
                    PinSha256 = [.. approval.Pins.Select(pin => pin.Sha256)],
                    Revocation = approval.Revocation.ToString(),
                    ApprovedBy = approval.ApprovedBy,
                    ApprovedUtc = approval.ApprovedUtc
                })];
            // Readiness comes from HostCertificateReadiness.Assess and is not derived from the
            // context read above.
            status.Readiness = HostCertificateReadiness.Assess();
            // Gathers the thumbprints chosen by roles that use the organisation store. They are
            // compared case-insensitively, so the case used by the role selection does not matter.
            HashSet<string> selected = new(
                Enum.GetValues<ServerCertificateRole>()
                    .Select(context.Roles.Selection)
                    .Where(selection => selection.Source == ServerCertificateSource.OrganisationStore)
                    .Select(selection => selection.StoreThumbprint ?? string.Empty),
                StringComparer.OrdinalIgnoreCase);
            // An imported certificate is in use when a host role or any workflow selects it. This
            // is the same pair of checks RemoveImportedCertificate applies before it allows
            // removal.
            status.Imported =
                [.. context.Imported.Certificates.Select(imported => new ImportedCertificateStatus
                {
                    Thumbprint = imported.Thumbprint,
                    Subject = imported.Subject,
                    Issuer = imported.Issuer,
                    NotAfterUtc = imported.NotAfterUtc,
                    ServerAuthentication = imported.ServerAuthentication,
                    ClientAuthentication = imported.ClientAuthentication,
                    Names = [.. imported.Names],
                    InUse = selected.Contains(imported.Thumbprint) || HostCertificateReadiness.WorkflowsSelecting(imported.Thumbprint).Count > 0
                })];
            return status;
        }

        /// <summary>
        /// Returns the authority certificate's DER encoding; RawData is read before the using
        /// declaration disposes the certificate.
        /// </summary>
        internal static byte[] AuthorityCertificate()
        {
            using X509Certificate2 root = RequireContext().Authority.CreateAuthorityCertificate();
            return root.RawData;
        }

        internal static byte[] RecoveryPackage(string password)
        {
            // Only ArgumentException from the export becomes an administration error; other
            // exceptions pass through unchanged.
            try { return RequireContext().Authority.ExportRecoveryPackage(password); }
            catch (ArgumentException rejected) { throw new CertificateAdministrationException(rejected.Message); }
        }

        /// <summary>
        /// Restoring is handled entirely by HostCertificateService, with adoptDifferentAuthority
        /// passed through as given.
        /// </summary>
        internal static string RestoreAuthority(byte[] package, string password, bool adoptDifferentAuthority)
        {
            // Only the four listed exception types are turned into readable errors; any other
            // exception propagates to the caller.
            try { return HostCertificateService.RestoreAuthority(package, password, adoptDifferentAuthority); }
            catch (Exception rejected) when (rejected is ArgumentException or InvalidOperationException or InvalidDataException or CryptographicException)
            {
                throw new CertificateAdministrationException(rejected.Message);
            }
        }

        internal static string ImportOrganisationCertificate(CertificateImportRequest request)
        {
            HostCertificateContext context = RequireContext();
            // A null request or missing field decodes as an empty string, so FormatException here
            // means only malformed base64. An empty upload is passed on to Import.
            byte[] pkcs12;
            try { pkcs12 = Convert.FromBase64String(request?.PfxBase64 ?? string.Empty); }
            catch (FormatException) { throw new CertificateAdministrationException("Upload the organisation certificate as a .pfx or .p12 file."); }
            try
            {
                ImportedCertificateSummary summary = context.Imported.Import(pkcs12, request?.Password ?? string.Empty);
                // Intermediates are synchronised only after Import returns, because a rejected
                // import throws before this line.
                HostCertificateService.SynchronizeIntermediates();
                return $"Imported {summary.Subject} (thumbprint {summary.Thumbprint}, valid until {summary.NotAfterUtc:yyyy-MM-dd}). " +
                       "Select it by this thumbprint for a host role here, or in a workflow's certificate setting. " +
                       "Your organisation renews it; import the renewed certificate before this one expires.";
            }
            catch (CertificateImportException rejected) { throw new CertificateAdministrationException(rejected.Message); }
        }

        internal static string RemoveImportedCertificate(string thumbprint)
        {
            HostCertificateContext context = RequireContext();
            // The thumbprint is reduced to its hex digits and upper-cased, so "ab:cd 12" becomes
            // "ABCD12". This normalised form is used for both the in-use checks and the removal.
            var exact = new string((thumbprint ?? string.Empty).Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
            ServerCertificateRole[] usedHere = [.. Enum.GetValues<ServerCertificateRole>().Where(role =>
            {
                RoleSelection selection = context.Roles.Selection(role);
                // Only organisation-store selections can hold an imported certificate, so managed
                // selections never block removal.
                return selection is not null && selection.Source == ServerCertificateSource.OrganisationStore
                       && string.Equals(selection.StoreThumbprint, exact, StringComparison.OrdinalIgnoreCase);
            })];
            IReadOnlyList<string> usedByWorkflow = HostCertificateReadiness.WorkflowsSelecting(exact);
            // Removal is refused while anything still selects the thumbprint, and the message
            // names every user in one comma-separated list. For example, the listener plus
            // workflow 'Orders' gives the listener's description followed by "workflow 'Orders'".
            if (usedHere.Length > 0 || usedByWorkflow.Count > 0)
                throw new CertificateAdministrationException(
                    "It is still selected by " + string.Join(", ", usedHere.Select(Describe).Concat(
                        usedByWorkflow.Select(name => $"workflow '{name}'"))) + ". Select another certificate there first.");
            bool removed = context.Imported.Remove(exact);
            // Intermediates are resynchronised whether or not a certificate was actually removed.
            HostCertificateService.SynchronizeIntermediates();
            // An unknown thumbprint is not an error; it returns a message instead.
            return removed ? "Removed." : "No imported certificate has that thumbprint.";
        }

        internal static string ConfigureIdentities(CertificateIdentitiesRequest request)
        {
            HostCertificateContext context = RequireContext();
            List<CertificateServiceIdentity> identities = [];
            // Blank entries are skipped and each remaining entry is trimmed before parsing. The
            // first invalid entry aborts the whole save, so a partly valid list is never stored.
            foreach (string raw in request?.Names ?? [])
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                if (!CertificateServiceIdentity.TryParse(raw.Trim(), out CertificateServiceIdentity identity, out string problem))
                    throw new CertificateAdministrationException($"'{raw}' is not a DNS name or IP address: {problem}");
                identities.Add(identity);
            }
            // A list containing only blank names ends up empty here and is rejected.
            if (identities.Count == 0)
                throw new CertificateAdministrationException("At least one name or address is required.");
            // After the identities are stored, outbound policy is rebuilt and the monitor is asked
            // to refresh; the returned message describes this as reissuing managed certificates.
            context.Authority.ConfigureServiceIdentities(identities);
            HostCertificateService.RefreshOutboundPolicy();
            HostCertificateMonitor.RequestRefresh();
            return "Saved. Managed certificates are reissued for these names and confirmed by a live check shortly.";
        }

        internal static string ConfigureRevocationPublication(CertificateRevocationPublicationRequest request)
        {
            InstallationCertificateAuthority authority = RequireContext().Authority;
            try
            {
                // Mode is matched exactly and case-sensitively. A null request gives a null mode
                // and falls to the default branch, so the later request accesses need no null
                // check.
                switch (request?.Mode)
                {
                    case "SoupHosted":
                        // A port of 0 means unset and becomes 22080. A blank host is passed as
                        // null, not as whitespace.
                        authority.ConfigureSoupHostedCrl(request.Port == 0 ? 22080 : request.Port,
                            string.IsNullOrWhiteSpace(request.Host) ? null : request.Host.Trim());
                        break;
                    case "Organisation":
                        // With UriKind.Absolute, relative paths, empty text and a null Url all
                        // fail here before the authority is touched.
                        if (!Uri.TryCreate(request.Url?.Trim(), UriKind.Absolute, out Uri? location))
                            throw new CertificateAdministrationException("Enter the organisation's absolute http:// location for the revocation list.");
                        authority.ConfigureCrlDistributionPoint(location);
                        break;
                    default: throw new CertificateAdministrationException("Choose publication from this host or at an organisation-hosted address.");
                }
            }
            catch (ArgumentException rejected) { throw new CertificateAdministrationException(rejected.Message); }
            // The refresh is requested only after a successful save, because every failure above
            // throws first.
            HostCertificateMonitor.RequestRefresh();
            return "Saved. New certificates name this location; certificates already issued keep the location they were issued with, which stays served until they expire.";
        }

        internal static async Task<string> RevokeAsync(CertificateRevokeRequest request)
        {
            HostCertificateContext context = RequireContext();
            // Confirm must be exactly true, so a null request or a missing or false confirmation
            // stops here before any state changes.
            if (request?.Confirm != true)
                throw new CertificateAdministrationException("Confirm the revocation: it cannot be undone.");
            // An unrecognised or missing reason string becomes Unspecified rather than an error.
            X509RevocationReason reason = request.Reason switch
            {
                "KeyCompromise" => X509RevocationReason.KeyCompromise,
                "Superseded" => X509RevocationReason.Superseded,
                "CessationOfOperation" => X509RevocationReason.CessationOfOperation,
                _ => X509RevocationReason.Unspecified
            };
            // The fingerprint is trimmed and lower-cased to match the lowercase hex used in this
            // class. For example, " AB12 " becomes "ab12".
            try { context.Authority.Revoke((request.Sha256 ?? string.Empty).Trim().ToLowerInvariant(), reason); }
            catch (ArgumentException rejected) { throw new CertificateAdministrationException(rejected.Message); }
            // Policy, eligibility and binding withdrawal all run after the revocation is recorded
            // and before publication. The withdrawal is given no cancellation token.
            HostCertificateService.RefreshOutboundPolicy();
            HostCertificateService.RefreshEligibility();
            await HostHttpSysBindings.WithdrawNowAsync("revoked by an administrator", CancellationToken.None).ConfigureAwait(false);

            string publication;
            try
            {
                // The message is chosen in order: a service-level publication problem first, then
                // a list still missing revocations, else success. A null result falls through to
                // success, because a null count compared with 0 is false.
                CrlPublicationStatus published = await HostCertificateService.EnsureCrlPublicationAsync(DateTimeOffset.UtcNow).ConfigureAwait(false);
                publication = HostCertificateService.CrlPublicationProblem is { } problem
                    ? $"It is NOT yet confirmed published where clients fetch it: {problem} " +
                      "Clients keep accepting it until they obtain a current list."
                    : published?.MissingRevocations.Count > 0
                        ? "The signed list does not include it yet; publication is retried."
                        : "The updated signed list is being served; clients refuse the certificate once they refresh their copy.";
            }
            catch (Exception unpublished) when (unpublished is not OperationCanceledException)
            {
                // Any failure except cancellation goes into the reply instead of being thrown,
                // since the revocation is already recorded at this point.
                publication = $"Publishing the updated list failed ({unpublished.Message}); it is retried. " +
                              "Clients keep accepting the certificate until they obtain a current list.";
            }
            // The monitor refresh runs on every path that reaches here, whichever publication
            // outcome was reported.
            HostCertificateMonitor.RequestRefresh();
            return $"Revoked (this cannot be undone). {publication} A host role using it receives a replacement at the next check. " +
                   "Revocation does not remove trust in this installation's authority: if the authority itself may be compromised, " +
                   "remove its root from every client's trust store.";
        }

        internal static async Task<string> ChangeRoleAsync(CertificateRoleChangeRequest request, CancellationToken cancellation)
        {
            HostCertificateContext context = RequireContext();
            // Enum.TryParse also accepts numeric strings such as "7", so IsDefined is needed to
            // reject values outside the role list. A null request fails TryParse here.
            if (!Enum.TryParse(request?.Role, out ServerCertificateRole role) || !Enum.IsDefined(role))
                throw new CertificateAdministrationException("Choose the Integration Host listener or the default receiver certificate.");

            RoleSelection current = context.Roles.Selection(role);
            // Moving away from the existing default certificate needs explicit confirmation, since
            // clients that relied on it must first accept the new issuer.
            if (current.Source == ServerCertificateSource.IntegrationHostDefault && !request.ConfirmReplacesExistingDefault)
                throw new CertificateAdministrationException(
                    $"The {Describe(role)} uses the existing default certificate. " +
                    "Clients and partners that trusted it must trust the new certificate's issuer before you switch " +
                    "(for a managed certificate, this installation's authority; compare its SHA-256 shown here). Confirm to continue.");

            RoleSelection selection;
            switch (request.Source)
            {
                case "Managed":
                    // A managed certificate is issued at once for the authority's current service
                    // identities, with the usage taken from the role. It is recorded through
                    // AddManaged before activation.
                    ManagedServerCertificate certificate = ManagedServerCertificate.Issue(
                        context.Authority, context.Protector, context.Authority.ServiceIdentities, TimeProvider.System,
                        usage: role.Usage());
                    selection = context.Roles.AddManaged(role, certificate, "Selected by an administrator.");
                    break;
                case "CustomerStore":
                    // The managed client-authentication role cannot use a store certificate, and
                    // this is rejected before the thumbprint is checked.
                    if (role == ServerCertificateRole.HttpClient)
                        throw new CertificateAdministrationException("The managed client-authentication certificate is always issued by this installation. Workflows that need an organisation client certificate select it by its thumbprint, as before.");
                    // Normalisation matches RemoveImportedCertificate: hex digits only, upper
                    // case. Anything other than 40 characters, the length of a SHA-1 thumbprint,
                    // is rejected.
                    string thumbprint = new string((request.Thumbprint ?? string.Empty).Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
                    if (thumbprint.Length != 40)
                        throw new CertificateAdministrationException(OperatingSystem.IsWindows()
                            ? "Enter the certificate's 40-character thumbprint from the Local Computer > Personal store."
                            : "Enter the 40-character thumbprint of an organisation certificate imported below.");
                    // Off Windows, the thumbprint must match an imported certificate exactly in
                    // its normalised form. On Windows, nothing here checks that the certificate
                    // exists.
                    if (!OperatingSystem.IsWindows() && !context.Imported.Certificates.Any(imported => imported.Thumbprint == thumbprint))
                        throw new CertificateAdministrationException("This computer has no machine certificate store: import the organisation certificate (with its private key) first.");
                    // Unlike the managed branch, this selection is only built here and reaches the
                    // role store through the activator.
                    selection = new RoleSelection
                    {
                        Role = role,
                        Source = ServerCertificateSource.OrganisationStore,
                        StoreThumbprint = thumbprint,
                        UpdatedUtc = DateTimeOffset.UtcNow,
                        Reason = "Selected by an administrator."
                    };
                    break;
                default:
                    throw new CertificateAdministrationException("Choose a managed certificate or an organisation certificate.");
            }

            try
            {
                // Eligibility and the monitor are refreshed only after activation succeeds. A
                // CertificateActivationException becomes a readable error, and the journal's phase
                // and detail form the reply.
                ActivationJournal journal = await context.Activator.ActivateAsync(selection, cancellation).ConfigureAwait(false);
                HostCertificateService.RefreshEligibility();
                HostCertificateMonitor.RequestRefresh();
                return $"{journal.Phase}: {journal.Detail}";
            }
            catch (CertificateActivationException rejected) { throw new CertificateAdministrationException(rejected.Message); }
        }

        internal static string Approve(OutboundApprovalRequest request, string approvedBy)
        {
            HostCertificateContext context = RequireContext();
            // Together with TryParse, IsDefined rejects numeric strings outside the transport
            // list, as in ChangeRoleAsync.
            if (request is null || !Enum.TryParse(request.Transport, out TlsTransport transport) || !Enum.IsDefined(transport))
                throw new CertificateAdministrationException("Choose HTTPS, MLLP or SMTP.");
            byte[] der;
            bool selfSigned;
            try
            {
                // The upload is decoded and loaded as a certificate, then der is replaced with its
                // RawData, so the fingerprint and the stored authority both cover the parsed
                // certificate's encoding.
                der = Convert.FromBase64String(request.CertificateBase64 ?? string.Empty);
                using X509Certificate2 given = X509CertificateLoader.LoadCertificate(der);
                der = given.RawData;
                // Self-signed here means the subject and issuer names are byte-for-byte equal and
                // no basic-constraints extension marks the certificate as an authority. A
                // certificate with no such extension passes the All test.
                selfSigned = given.SubjectName.RawData.AsSpan().SequenceEqual(given.IssuerName.RawData)
                             && given.Extensions.OfType<X509BasicConstraintsExtension>().All(constraints => !constraints.CertificateAuthority);
            }
            catch (Exception detail) when (detail is FormatException or CryptographicException)
            {
                throw new CertificateAdministrationException("Upload the certificate as a DER or base64 .cer file.");
            }
            if (request.Kind == "Pin" && !selfSigned)
                throw new CertificateAdministrationException("Only a self-signed server certificate can be pinned on its own. " +
                                                             "For a certificate issued by an authority, approve the authority's root instead.");
            // The entered fingerprint is reduced to lowercase hex digits, so "AB:CD:…" and "abcd…"
            // both compare as the same value. It must then equal the computed hash exactly.
            string actual = Sha256(der);
            string expected = new string((request.ExpectedSha256 ?? string.Empty).Where(Uri.IsHexDigit).ToArray()).ToLowerInvariant();
            if (!string.Equals(actual, expected, StringComparison.Ordinal))
                throw new CertificateAdministrationException(
                    $"The uploaded certificate's SHA-256 is {actual}, which does not match the fingerprint you entered. Confirm the fingerprint with the server's owner.");

            ApprovedEndpointTrust trust;
            // Authority approvals store the uploaded certificate and require a revocation mode
            // other than None. The throw inside the initializer aborts before anything is saved.
            // Only this kind sets AllowPlatformRoots.
            if (request.Kind == "Authority")
                trust = new ApprovedEndpointTrust
                {
                    Transport = transport,
                    Host = request.Host?.Trim() ?? string.Empty,
                    Port = request.Port,
                    Mode = TlsEndpointTrustMode.ApprovedAuthority,
                    AllowPlatformRoots = true,
                    Authorities = [Convert.ToBase64String(der)],
                    Revocation = Enum.TryParse(request.Revocation, out TlsRevocationRequirement requirement)
                        && requirement != TlsRevocationRequirement.None
                        ? requirement
                        : throw new CertificateAdministrationException("Choose how revocation is checked for this authority."),
                    ApprovedBy = approvedBy,
                    ApprovedUtc = DateTimeOffset.UtcNow
                };
            else if (request.Kind == "Pin")
                trust = new ApprovedEndpointTrust
                {
                    Transport = transport,
                    Host = request.Host?.Trim() ?? string.Empty,
                    Port = request.Port,
                    Mode = TlsEndpointTrustMode.ApprovedPin,
                    Pins = [new ApprovedPin { Kind = TlsPinKind.CertificateSha256, Sha256 = actual }],
                    ApprovedBy = approvedBy,
                    ApprovedUtc = DateTimeOffset.UtcNow
                };
            else
                throw new CertificateAdministrationException("Choose whether to approve the server's issuing authority or pin its self-signed certificate.");
            // The approval is stored before enforcement, so an ArgumentException here means
            // nothing was saved.
            try { context.OutboundTrust.Approve(trust); }
            catch (ArgumentException rejected) { throw new CertificateAdministrationException(rejected.Message); }
            // A failure here reports that the approval was saved but is not yet in the running
            // policy.
            RequireEnforced("The approval was saved");
            return "Approved for this exact address and port only.";
        }

        /// <summary>
        /// Rebuilds the running outbound policy. If that fails, it throws using the caller's
        /// prefix, which says what was already stored, followed by the service's problem text.
        /// </summary>
        private static void RequireEnforced(string saved)
        {
            if (!HostCertificateService.RefreshOutboundPolicy())
                throw new CertificateAdministrationException(
                    $"{saved}, but the running policy could not be rebuilt: {HostCertificateService.OutboundPolicyProblem}");
        }

        internal static string RemoveApproval(OutboundApprovalRemoveRequest request)
        {
            HostCertificateContext context = RequireContext();
            // The endpoint is built with TlsEndpoint.TryCreate from the transport, host and port.
            // Any parse failure, including a null request, gives one generic error.
            if (request is null || !Enum.TryParse(request.Transport, out TlsTransport transport)
                || !TlsEndpoint.TryCreate(transport, request.Host, request.Port, out TlsEndpoint endpoint, out _))
                throw new CertificateAdministrationException("Choose the approval to remove.");
            bool removed = context.OutboundTrust.Remove(endpoint);
            // The policy is rebuilt even when nothing was removed, and the prefix says which case
            // applied if the rebuild fails.
            RequireEnforced(removed ? "The approval was removed" : "Nothing was removed");
            return removed
                ? "Removed for new connections. Connections already open are not interrupted. " +
                  "If this root is also trusted by the operating system, remove it there too."
                : "No approval exists for that address.";
        }

        /// <summary>
        /// Every action except Status goes through here, so an inactive host gives the
        /// initialisation error or a generic message instead of a null reference.
        /// </summary>
        private static HostCertificateContext RequireContext()
            => HostCertificateService.Context ?? throw new CertificateAdministrationException(
                HostCertificateService.InitializationError ?? "Certificate management is not active on this host.");

        /// <summary>
        /// Any role other than the two named ones is described as the managed client-authentication
        /// certificate.
        /// </summary>
        private static string Describe(ServerCertificateRole role) => role switch
        {
            ServerCertificateRole.HostListener => "Integration Host listener (this web interface and API)",
            ServerCertificateRole.ReceiverServer => "default receiver certificate (receivers set to use the default certificate, or the managed server certificate)",
            _ => "managed client-authentication certificate (workflow senders that select the managed client certificate; partners must trust this installation's authority)"
        };

        /// <summary>
        /// Collects names from every subject alternative name extension present, DNS names before
        /// IP addresses for each one, with the addresses converted to text.
        /// </summary>
        private static List<string> DnsAndIpNames(X509Certificate2 certificate)
        {
            List<string> names = [];
            foreach (X509Extension extension in certificate.Extensions)
                if (extension is X509SubjectAlternativeNameExtension san)
                {
                    names.AddRange(san.EnumerateDnsNames());
                    names.AddRange(san.EnumerateIPAddresses().Select(address => address.ToString()));
                }
            return names;
        }

        /// <summary>
        /// Produces lowercase hex, so 32 hash bytes become 64 characters. Status, Approve and
        /// RevokeAsync all depend on this lowercase form when they compare fingerprints.
        /// </summary>
        private static string Sha256(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));
    }
}
