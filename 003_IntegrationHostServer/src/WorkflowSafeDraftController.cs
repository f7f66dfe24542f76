/*
 * Serves per-workflow protected drafts through five routes under Workflow/{id}/SafeDraft: read,
 * open, edit, discard and publish. Each action first runs Authorize outside Execute, which works
 * out the caller's owner key. Execute then runs the operation, maps known exception types to 409,
 * 400, 404 or 500 responses and audits the outcome. Inside each operation, Capture takes the
 * workflow's current designer document, whose revision and pattern JSON go to a fresh
 * WorkflowSafeDraftStore along with the owner key, server id and workflow id.
 */
namespace IntegrationHost.Server
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using IntegrationHost.Authorization;
    using IntegrationHost.Types;
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;

    [ApiController]
    public sealed class WorkflowSafeDraftController : ControllerBase
    {
        [HttpGet("Workflow/{id:guid}/SafeDraft")]
        public ActionResult<WorkflowSafeDraftResponse> Get(Guid id)
        {
            var access = Authorize(id);
            return Execute(id, "WorkflowDraftViewed", () =>
            {
                var capture = Capture(id, access);
                // The draft is looked up for the captured revision. A null result returns 404 from
                // inside the operation, so Execute still audits it as Succeeded.
                var draft = Store().Read(access.OwnerKey, access.ServerId, id, capture.Revision);
                return draft == null
                    ? NotFound(Error("draft.notFound", "No protected draft exists for this workflow."))
                    : Success(id, draft);
            });
        }

        [HttpPost("Workflow/{id:guid}/SafeDraft")]
        public ActionResult<WorkflowSafeDraftResponse> Create(Guid id)
        {
            var access = Authorize(id);
            return Execute(id, "WorkflowDraftOpened", () =>
            {
                var capture = Capture(id, access);
                // The new draft is seeded with the workflow's current pattern JSON and tagged with
                // its revision.
                return Success(id, Store().Open(
                    access.OwnerKey,
                    access.ServerId,
                    id,
                    capture.WorkflowPatternJson,
                    capture.Revision));
            });
        }

        /// <summary>
        /// ASP.NET Core rejects request bodies above this byte limit before the action runs.
        /// </summary>
        [HttpPut("Workflow/{id:guid}/SafeDraft")]
        [RequestSizeLimit(262144L)]
        public ActionResult<WorkflowSafeDraftResponse> Update(
            Guid id,
            [FromBody] WorkflowSafeDraftUpdateRequest request)
        {
            var access = Authorize(id);
            return Execute(id, "WorkflowDraftEdited", () =>
            {
                var capture = Capture(id, access);
                return Success(id, Store().Update(
                    access.OwnerKey,
                    access.ServerId,
                    id,
                    request,
                    capture.Revision));
            });
        }

        /// <summary>
        /// Discarding takes only a small version body, and it also receives the pattern JSON and
        /// revision from a fresh capture.
        /// </summary>
        [HttpDelete("Workflow/{id:guid}/SafeDraft")]
        [RequestSizeLimit(16384)]
        public ActionResult<WorkflowSafeDraftResponse> Reset(
            Guid id,
            [FromBody] WorkflowSafeDraftVersionRequest request)
        {
            var access = Authorize(id);
            return Execute(id, "WorkflowDraftDiscarded", () =>
            {
                var capture = Capture(id, access);
                return Success(id, Store().Reset(
                    access.OwnerKey,
                    access.ServerId,
                    id,
                    request,
                    capture.WorkflowPatternJson,
                    capture.Revision));
            });
        }

        [HttpPost("Workflow/{id:guid}/SafeDraft/Publish")]
        [RequestSizeLimit(16384)]
        public ActionResult<WorkflowSafeDraftResponse> Publish(
            Guid id,
            [FromBody] WorkflowSafeDraftVersionRequest request)
        {
            // Publishing is the only action that also requires Workflow.Publish before any work
            // starts.
            var access = Authorize(id, true);
            return Execute(id, "WorkflowDraftPublished", () =>
            {
                WorkflowHost.Instance.ThrowErrorIfLicenseIsInvalid();
                WorkflowHost.Instance.CheckLicenseInGracePeriod();
                // Store.Publish gets two callbacks. The first recaptures the workflow's current
                // pattern JSON and revision. The second checks the given JSON, writes it against
                // the expected revision and returns the resulting JSON and revision.
                var published = WorkflowHost.Instance.ExecuteProtectedWorkflowDraftPublish(() => Store().Publish(
                    access.OwnerKey,
                    access.ServerId,
                    id,
                    request,
                    () =>
                    {
                        var capture = Capture(id, access);
                        return (capture.WorkflowPatternJson, capture.Revision);
                    },
                    (json, expectedRevision) =>
                    {
                        // The JSON passes the designer preflight, and then its UTF-8 bytes pass a
                        // preflight at the expected revision, before any replace is attempted.
                        WorkflowController.ValidateWorkflowDesignerSavePreflight(json);
                        var bytes = System.Text.Encoding.UTF8.GetBytes(json);
                        WorkflowHost.Instance.PreflightWorkflowPatternRevisioned(id, bytes, expectedRevision);
                        // All three capabilities are checked again right before the replace, not
                        // only when the request began.
                        Require(id, "Workflow.Definition.View");
                        Require(id, "Workflow.Edit");
                        Require(id, "Workflow.Publish");
                        var response = WorkflowHost.Instance.ReplaceWorkflowPatternRevisioned(
                            id,
                            bytes,
                            expectedRevision,
                            "Published protected structural draft");
                        return (response.WorkflowPatternJson, response.Revision);
                    }));
                return Success(id, published);
            });
        }

        private Access Authorize(Guid id, bool publishing = false)
        {
            // The identity returned by the view check is the one used later for the principal
            // boundary and the draft scope.
            var identity = Require(id, "Workflow.Definition.View");
            Require(id, "Workflow.Edit");
            if (publishing)
            {
                Require(id, "Workflow.Publish");
            }

            var relayed = AdminRelayPrincipalFactory.TryGetWorkflowDesignerPrincipalToken(
                User,
                out var relayToken);
            // A relay token that is present but fails the format check ends the request with an
            // exception. Because Authorize runs outside Execute, this failure is not audited.
            if (relayed
                && !ValidRelayToken(relayToken))
            {
                throw new UnauthorizedAccessException("The relayed draft identity is invalid.");
            }

            // A relayed caller is bounded by its token and a local caller by a boundary built from
            // its identity. The two kinds are hashed under different labels.
            var principalBoundary = relayed
                ? relayToken
                : WorkflowDesignerServerDocumentSecurity.BuildPrincipalBoundary(identity);
            return new Access
            {
                Identity = identity,
                IsRelayed = relayed,
                RelayToken = relayToken,
                ServerId = AdminSecurityService.PermissionsServerId,
                OwnerKey = WorkflowSafeDraftStore.HashScope(
                    relayed ? "relay-principal" : "local-principal",
                    principalBoundary)
            };
        }

        private AdminRequestIdentity Require(Guid id, string capability)
        {
            // Each capability check passes the cookie header, the authentication state, the CSRF
            // header value and the HTTP method, scoped to this workflow id in "D" format.
            return AdminSecurityService.RequireCapability(
                Request.Headers.Cookie.ToString(),
                User?.Identity?.IsAuthenticated == true,
                Request.Headers["X-IntegrationHost-CSRF"].ToString(),
                Request.Method,
                PermissionResourceKind.Workflow,
                id.ToString("D"),
                capability);
        }

        /// <summary>
        /// Every call builds a new store over file persistence in the permission-protected
        /// directory.
        /// </summary>
        private static WorkflowSafeDraftStore Store() =>
            new WorkflowSafeDraftStore(new WorkflowSafeDraftFilePersistence(
                AdminSecurityService.PermissionProtectedDirectory));

        private static WorkflowDesignerDocumentResponse Capture(
            Guid id,
            Access access)
        {
            WorkflowHost.Instance.ThrowErrorIfLicenseIsInvalid();
            // The scope id comes from the identity together with the relay token and flag, so the
            // captured document is tied to this caller's draft scope.
            var scopeId = AdminSecurityService.CreateWorkflowDesignerDraftScopeId(
                access.Identity,
                access.RelayToken,
                access.IsRelayed);
            return WorkflowHost.Instance.CaptureWorkflowDesignerDocument(id, scopeId);
        }

        private ActionResult<WorkflowSafeDraftResponse> Success(Guid id, WorkflowSafeDraftResponse result)
        {
            Response.Headers.CacheControl = "no-store";
            // CanPublish is worked out again for every successful response, from the cookie and
            // authentication state only and without the CSRF header, so reads also report whether
            // the caller may publish.
            result.CanPublish = AdminSecurityService.CanCapability(
                Request.Headers.Cookie.ToString(),
                User?.Identity?.IsAuthenticated == true,
                PermissionResourceKind.Workflow,
                id.ToString("D"),
                "Workflow.Publish");
            return Ok(result);
        }

        private ActionResult<WorkflowSafeDraftResponse> Execute(
            Guid id,
            string action,
            Func<ActionResult<WorkflowSafeDraftResponse>> operation)
        {
            // This is set before the operation runs so that error responses are not cached either.
            Response.Headers.CacheControl = "no-store";
            try
            {
                var result = operation();
                Audit(id, action, "Succeeded");
                return result;
            }
            catch (UnauthorizedAccessException)
            {
                // Authorization failures propagate unchanged and unaudited. This clause must stay
                // first, or the final catch-all would turn them into 500 responses.
                throw;
            }
            catch (Exception exception)
                when (exception is WorkflowSafeDraftConflictException
                    || exception is WorkflowDesignerRevisionConflictException
                    || exception is WorkflowDesignerRunningConflictException
                    || exception is WorkflowDesignerDraftScopeConflictException)
            {
                // Conflict types are filtered before the invalid-input types, so an exception
                // matching both lists is answered with 409.
                Audit(id, action, "Failed");
                return Conflict(Error(
                    "draft.conflict",
                    "The workflow or draft changed, or the workflow is running. Reload the draft and stop the workflow before publishing."));
            }
            catch (Exception exception)
                when (exception is InvalidDataException
                    || exception is InvalidOperationException
                    || exception is ArgumentException
                    || exception is OverflowException)
            {
                Audit(id, action, "Failed");
                return BadRequest(Error(
                    "draft.invalid",
                    "The protected draft or requested structural change is invalid."));
            }
            catch (KeyNotFoundException)
            {
                Audit(id, action, "Failed");
                return NotFound(Error("draft.notFound", "The workflow or draft is unavailable."));
            }
            catch (Exception)
            {
                // Any other exception is audited as Failed and answered with a generic 500 body
                // that carries no exception detail.
                Audit(id, action, "Failed");
                return StatusCode(
                    StatusCodes.Status500InternalServerError,
                    Error(
                        "draft.unavailable",
                        "The protected draft operation could not be completed. Reload to check its current state."));
            }
        }

        private void Audit(Guid id, string action, string outcome)
        {
            IntegrationAuditService.RecordWorkflowAction(
                HttpContext,
                action,
                outcome,
                id,
                string.Empty,
                "Protected workflow draft operation.");
        }

        /// <summary>
        /// Error bodies serialize as an object with code and message properties, for example
        /// {"code":"draft.conflict","message":"..."}.
        /// </summary>
        private static object Error(string code, string message) => new { code, message };

        private static bool ValidRelayToken(string token)
        {
            // A valid token is exactly 69 characters long: the five-character "wdp1:" prefix
            // followed by 64 characters. A null token returns false.
            if (token == null
                || token.Length != 69
                || !token.StartsWith("wdp1:", StringComparison.Ordinal))
            {
                return false;
            }

            var hash = token.Substring(5);
            foreach (var character in hash)
            {
                // Only 0-9 and a-f pass, so "wdp1:" followed by 64 "a" characters is accepted,
                // while the same token with one "A" is rejected.
                if (character is < '0' or > '9'
                    && character is < 'a' or > 'f')
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Authorize fills this once, and the operation closures then read it. OwnerKey and
        /// ServerId pick out the caller's drafts in the store.
        /// </summary>
        private sealed class Access
        {
            internal AdminRequestIdentity Identity;
            internal string ServerId;
            internal string OwnerKey;
            internal string RelayToken;
            internal bool IsRelayed;
        }
    }
}
