/*
 * Each endpoint calls RequireAdministrator before doing anything else, then hands its work to
 * Audited or AuditedAsync as a delegate. AuditedAsync runs the delegate and wraps the returned
 * message in a 200 result. It turns a CertificateAdministrationException into a 400 carrying that
 * message and rethrows any other exception. In both the success and failure cases it records one
 * audit entry, marked Succeeded or Failed, with the endpoint's detail dictionary. Audited is the
 * synchronous form of the same path. Run handles the one read-only download, mapping errors the
 * same way but writing no audit entry.
 */
using IntegrationHost.Authorization;
using IntegrationHost.Types;
using IntegrationHost.Certificates;
using IntegrationHost.Certificates.Lifecycle;

namespace IntegrationHost.Server
{
    [Microsoft.AspNetCore.Mvc.ApiController]
    public sealed class CertificateManagementController : Microsoft.AspNetCore.Mvc.ControllerBase
    {
        [Microsoft.AspNetCore.Mvc.HttpGet("Admin/Certificates")]
        public Microsoft.AspNetCore.Mvc.ActionResult<CertificateManagementStatus> Get()
        {
            RequireAdministrator();
            // no-store keeps caches and browsers from holding certificate status, which changes
            // after every administrative action.
            Response.Headers.CacheControl = "no-store";
            return HostCertificateAdministration.Status();
        }

        [Microsoft.AspNetCore.Mvc.HttpGet("Admin/Certificates/Authority.cer")]
        public Microsoft.AspNetCore.Mvc.IActionResult AuthorityCertificate()
        {
            RequireAdministrator();
            // Run maps a CertificateAdministrationException to a 400 without writing an audit
            // entry, because nothing is changed here.
            return Run(() => File(HostCertificateAdministration.AuthorityCertificate(), "application/pkix-cert", "IntegrationSoupHostAuthority.cer"));
        }

        [Microsoft.AspNetCore.Mvc.HttpPut("Admin/Certificates/Identities")]
        public Microsoft.AspNetCore.Mvc.IActionResult Identities([Microsoft.AspNetCore.Mvc.FromBody] CertificateIdentitiesRequest request)
        {
            RequireAdministrator();
            // Only the number of names is audited; a null request or null Names list records "0".
            return Audited("CertificateIdentitiesSaved", "Saved certificate service identities.", new Dictionary<string, string> { ["Count"] = (request?.Names?.Count ?? 0).ToString() }, () => HostCertificateAdministration.ConfigureIdentities(request));
        }

        [Microsoft.AspNetCore.Mvc.HttpPut("Admin/Certificates/Revocation")]
        public Microsoft.AspNetCore.Mvc.IActionResult Revocation([Microsoft.AspNetCore.Mvc.FromBody] CertificateRevocationPublicationRequest request)
        {
            RequireAdministrator();
            return Audited("CertificateRevocationPublicationSaved", "Saved certificate revocation publication.", new Dictionary<string, string> { ["Mode"] = request?.Mode ?? string.Empty }, () => HostCertificateAdministration.ConfigureRevocationPublication(request));
        }

        [Microsoft.AspNetCore.Mvc.HttpPost("Admin/Certificates/Revoke")]
        public Task<Microsoft.AspNetCore.Mvc.IActionResult> Revoke([Microsoft.AspNetCore.Mvc.FromBody] CertificateRevokeRequest request)
        {
            RequireAdministrator();
            // A missing hash or reason is recorded as an empty string, so the audit details always
            // hold both keys.
            return AuditedAsync("CertificateRevoked", "Revoked a certificate issued by this installation.", new Dictionary<string, string> { ["CertificateSha256"] = request?.Sha256 ?? string.Empty, ["Reason"] = request?.Reason ?? string.Empty }, () => HostCertificateAdministration.RevokeAsync(request));
        }

        [Microsoft.AspNetCore.Mvc.HttpPost("Admin/Certificates/Imported")]
        public Microsoft.AspNetCore.Mvc.IActionResult ImportOrganisationCertificate([Microsoft.AspNetCore.Mvc.FromBody] CertificateImportRequest request)
        {
            RequireAdministrator();
            // The audit details stay empty, so nothing from the import request is written to the
            // audit entry.
            return Audited("CertificateOrganisationImported", "Imported an organisation certificate with its private key.", new Dictionary<string, string>(), () => HostCertificateAdministration.ImportOrganisationCertificate(request));
        }

        [Microsoft.AspNetCore.Mvc.HttpDelete("Admin/Certificates/Imported")]
        public Microsoft.AspNetCore.Mvc.IActionResult RemoveImportedCertificate([Microsoft.AspNetCore.Mvc.FromBody] CertificateImportedRemoveRequest request)
        {
            RequireAdministrator();
            // A null request or thumbprint is passed on as an empty string rather than null,
            // matching what is audited.
            return Audited("CertificateOrganisationRemoved", "Removed an imported organisation certificate.", new Dictionary<string, string> { ["Thumbprint"] = request?.Thumbprint ?? string.Empty }, () => HostCertificateAdministration.RemoveImportedCertificate(request?.Thumbprint ?? string.Empty));
        }

        [Microsoft.AspNetCore.Mvc.HttpPost("Admin/Certificates/Authority/RecoveryPackage")]
        public Microsoft.AspNetCore.Mvc.IActionResult RecoveryPackage([Microsoft.AspNetCore.Mvc.FromBody] CertificateRecoveryPackageRequest request)
        {
            RequireAdministrator();
            // package is filled inside the audited delegate; the delegate returns an empty message
            // only so it fits the Func<string> shape.
            byte[] package = null;
            var result = Audited("CertificateRecoveryPackageExported", "Exported the certificate authority recovery package.", new Dictionary<string, string>(), () => { package = HostCertificateAdministration.RecoveryPackage(request?.Password ?? string.Empty); return string.Empty; });
            Response.Headers.CacheControl = "no-store";
            // If the export threw a CertificateAdministrationException, package stays null and the
            // 400 from Audited is returned instead; on success the Ok result is discarded in
            // favour of the file. no-store above applies to both responses.
            return package != null ? File(package, "application/json", "IntegrationSoupAuthorityRecovery.json") : result;
        }

        [Microsoft.AspNetCore.Mvc.HttpPost("Admin/Certificates/Authority/Restore")]
        public Microsoft.AspNetCore.Mvc.IActionResult RestoreAuthority([Microsoft.AspNetCore.Mvc.FromBody] CertificateAuthorityRestoreRequest request)
        {
            RequireAdministrator();
            return Audited("CertificateAuthorityRestored", "Restored the certificate authority from its recovery package.", new Dictionary<string, string>(), () =>
            {
                // Decoding happens inside the delegate, so a bad upload is audited as a failed
                // restore. Its ErrorType is CertificateAdministrationException, not
                // FormatException.
                byte[] package;
                try
                {
                    package = Convert.FromBase64String(request?.PackageBase64 ?? string.Empty);
                }
                catch (FormatException)
                {
                    // Malformed base64 becomes a 400 with a user-facing message instead of an
                    // unhandled FormatException.
                    throw new CertificateAdministrationException("Upload the recovery package file.");
                }
                // AdoptDifferentAuthority defaults to false when the request or flag is absent.
                return HostCertificateAdministration.RestoreAuthority(package, request?.Password ?? string.Empty, request?.AdoptDifferentAuthority ?? false);
            });
        }

        [Microsoft.AspNetCore.Mvc.HttpPost("Admin/Certificates/Authority/Replace")]
        public Task<Microsoft.AspNetCore.Mvc.IActionResult> ReplaceAuthority([Microsoft.AspNetCore.Mvc.FromBody] CertificateAuthorityReplaceRequest request, CancellationToken cancellation)
        {
            RequireAdministrator();
            return AuditedAsync("CertificateAuthorityReplaced", "Replaced the installation certificate authority.", new Dictionary<string, string>(), async () =>
            {
                // Only an explicit true passes: a null request, null Confirm or false is refused.
                // The refusal is audited as a failed replacement.
                if (request?.Confirm != true)
                {
                    throw new CertificateAdministrationException("Confirm the replacement: every client that trusted the current authority must remove it and trust the new one.");
                }
                try
                {
                    // Replacement goes straight to HostCertificateService with the request's
                    // cancellation token.
                    return await HostCertificateService.ReplaceAuthorityAsync(cancellation);
                }
                catch (InvalidOperationException exception)
                {
                    // An InvalidOperationException is rethrown as an administration error so its
                    // message reaches the caller as a 400. Any other exception type still
                    // propagates.
                    throw new CertificateAdministrationException(exception.Message);
                }
            });
        }

        [Microsoft.AspNetCore.Mvc.HttpPost("Admin/Certificates/Role")]
        public Task<Microsoft.AspNetCore.Mvc.IActionResult> ChangeRole([Microsoft.AspNetCore.Mvc.FromBody] CertificateRoleChangeRequest request, CancellationToken cancellation)
        {
            RequireAdministrator();
            return AuditedAsync("CertificateRoleChanged", "Changed the certificate a host role uses.", new Dictionary<string, string> { ["Role"] = request?.Role ?? string.Empty, ["Source"] = request?.Source ?? string.Empty }, () => HostCertificateAdministration.ChangeRoleAsync(request, cancellation));
        }

        [Microsoft.AspNetCore.Mvc.HttpPost("Admin/Certificates/Outbound")]
        public Microsoft.AspNetCore.Mvc.IActionResult Approve([Microsoft.AspNetCore.Mvc.FromBody] OutboundApprovalRequest request)
        {
            // The returned identity is used only here, to name who approved the trust.
            var identity = RequireAdministrator();
            // A blank display name falls back to the authentication mode, so the approver is never
            // left empty while that mode is set.
            var approver = string.IsNullOrWhiteSpace(identity.DisplayName) ? identity.AuthenticationMode : identity.DisplayName;
            return Audited("CertificateOutboundApproved", "Approved outbound certificate trust for one endpoint.", new Dictionary<string, string> { ["Endpoint"] = $"{request?.Transport}://{request?.Host}:{request?.Port}", ["Kind"] = request?.Kind ?? string.Empty }, () => HostCertificateAdministration.Approve(request, approver));
        }

        [Microsoft.AspNetCore.Mvc.HttpDelete("Admin/Certificates/Outbound")]
        public Microsoft.AspNetCore.Mvc.IActionResult RemoveApproval([Microsoft.AspNetCore.Mvc.FromBody] OutboundApprovalRemoveRequest request)
        {
            RequireAdministrator();
            return Audited("CertificateOutboundRemoved", "Removed outbound certificate trust for one endpoint.", new Dictionary<string, string> { ["Endpoint"] = $"{request?.Transport}://{request?.Host}:{request?.Port}" }, () => HostCertificateAdministration.RemoveApproval(request));
        }

        private Microsoft.AspNetCore.Mvc.IActionResult Run(Func<Microsoft.AspNetCore.Mvc.IActionResult> action)
        {
            try
            {
                return action();
            }
            catch (CertificateAdministrationException exception)
            {
                return BadRequest(new { Message = exception.Message });
            }
        }

        /// <summary>
        /// change runs synchronously inside the lambda and RecordAction is synchronous, so the task
        /// is already complete when GetResult is called.
        /// </summary>
        private Microsoft.AspNetCore.Mvc.IActionResult Audited(string action, string description, Dictionary<string, string> details, Func<string> change)
        {
            return AuditedAsync(action, description, details, () => Task.FromResult(change())).GetAwaiter().GetResult();
        }

        private async Task<Microsoft.AspNetCore.Mvc.IActionResult> AuditedAsync(string action, string description, Dictionary<string, string> details, Func<Task<string>> change)
        {
            // error stays null on success; the catch block sets it so that finally can tell
            // success from failure.
            Exception error = null;
            try
            {
                return Ok(new CertificateActionResult { Message = await change() });
            }
            catch (Exception exception)
            {
                error = exception;
                // Administration errors become a handled 400 but are still audited as Failed;
                // every other exception is rethrown after the finally block audits it.
                if (exception is CertificateAdministrationException)
                {
                    return BadRequest(new { Message = exception.Message });
                }
                throw;
            }
            finally
            {
                if (error != null)
                {
                    // This writes into the caller's dictionary, adding the exception's class name,
                    // e.g. ErrorType = "InvalidOperationException".
                    details["ErrorType"] = error.GetType().Name;
                }
                // Any failure while recording the audit entry is swallowed, so it never replaces
                // the response or the exception already in flight.
                try
                {
                    // Failed actions keep the same description with " (failed)" appended, e.g.
                    // "Revoked a certificate issued by this installation. (failed)".
                    IntegrationAuditService.RecordAction(HttpContext, "Settings", action, error == null ? "Succeeded" : "Failed", "Server", string.Empty, string.Empty, error == null ? description : $"{description} (failed)", details);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Validation uses the raw cookie header, whether the user is authenticated, the
        /// X-IntegrationHost-CSRF header and the HTTP method, and returns the caller's identity.
        /// </summary>
        private AdminRequestIdentity RequireAdministrator() => AdminSecurityService.ValidateAdministratorRequest(Request.Headers.Cookie.ToString(), User?.Identity?.IsAuthenticated == true, Request.Headers["X-IntegrationHost-CSRF"].ToString(), Request.Method);
    }
}
