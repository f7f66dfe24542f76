/*
 * Serves two GET endpoints that turn a stored workflow design into either a summary or a full
 * write-up. Both endpoints follow the same sequence: check the capability, check the license,
 * capture the designer document, project its pattern JSON, then check the capability again before
 * returning. Access failures pass through unchanged, and any other failure is logged and replaced
 * by one generic error.
 */
using IntegrationHost.Authorization;
using IntegrationHost.Types;
using Microsoft.AspNetCore.Mvc;

namespace IntegrationHost.Server
{
    public sealed class WorkflowDocumentationController : ControllerBase
    {
        [HttpGet("Workflow/{workflowId}/Documentation")]
        public WorkflowDocumentationSummary Get(Guid workflowId)
        {
            // This check sits outside the try block, so a failure here skips the logging and
            // wrapping below.
            RequireDocumentation(workflowId);
            try
            {
                WorkflowHost.Instance.ThrowErrorIfLicenseIsInvalid();
                WorkflowDesignerDocumentResponse document = WorkflowHost.Instance.CaptureWorkflowDesignerDocument(workflowId, "documentation");
                WorkflowDocumentationSummary summary = SafeWorkflowDocumentationProjection.Build(
                    workflowId, document.Revision, Newtonsoft.Json.Linq.JObject.Parse(document.WorkflowPatternJson));
                // Checking again after the projection is built means the result is returned only
                // if the capability still holds at that point.
                RequireDocumentation(workflowId);
                return summary;
            }
            catch (UnauthorizedAccessException)
            {
                // Rethrowing keeps access failures distinct instead of turning them into the
                // generic documentation error.
                throw;
            }
            catch (Exception exception)
            {
                DravaZo.Log.Instance.Error(exception);
                // The caller gets only this fixed message, and the original exception goes to the
                // log alone.
                throw new InvalidOperationException("Workflow documentation could not be generated.");
            }
        }

        [HttpGet("Workflow/{workflowId}/Documentation/Full")]
        public WorkflowDocumentationFull GetFull(Guid workflowId)
        {
            RequireDocumentation(workflowId);
            try
            {
                WorkflowHost.Instance.ThrowErrorIfLicenseIsInvalid();
                WorkflowDesignerDocumentResponse document = WorkflowHost.Instance.CaptureWorkflowDesignerDocument(workflowId, "documentation");
                // This follows the same sequence as Get, but the pattern goes through BuildFull
                // instead of Build.
                WorkflowDocumentationFull full = SafeWorkflowDocumentationProjection.BuildFull(
                    workflowId, document.Revision, Newtonsoft.Json.Linq.JObject.Parse(document.WorkflowPatternJson));
                RequireDocumentation(workflowId);
                return full;
            }
            catch (UnauthorizedAccessException)
            {
                throw;
            }
            catch (Exception exception)
            {
                DravaZo.Log.Instance.Error(exception);
                throw new InvalidOperationException("Workflow documentation could not be generated.");
            }
        }

        /// <summary>
        /// Sends the cookie header, the authentication flag, the CSRF header and the HTTP method
        /// for a Workflow resource. The id is in hyphenated "D" form, and the capability required
        /// is "Workflow.Documentation.View".
        /// </summary>
        private void RequireDocumentation(Guid workflowId)
        {
            AdminSecurityService.RequireCapability(
                Request.Headers.Cookie.ToString(),
                User?.Identity?.IsAuthenticated == true,
                Request.Headers["X-IntegrationHost-CSRF"].ToString(),
                Request.Method,
                PermissionResourceKind.Workflow,
                workflowId.ToString("D"),
                "Workflow.Documentation.View");
        }
    }
}
