/*
 * Data types of the save-dispatch and safe-code ports. The ports have no implementation in this
 * back end yet, so the types carry no members until their implementations name them.
 */
namespace IntegrationHost.Types
{
    public sealed class WorkflowDesignerMcpBrowserPrincipal
    {
    }

    public sealed class WorkflowDesignerMcpSaveDispatchAuthorization
    {
    }

    public sealed class WorkflowDesignerMcpSaveDispatchCoordinatorResult
    {
    }

    public sealed class WorkflowDesignerDocumentSaveResponse
    {
    }

    public sealed class WorkflowDesignerMcpSafeCodeCompilation
    {
    }
}
