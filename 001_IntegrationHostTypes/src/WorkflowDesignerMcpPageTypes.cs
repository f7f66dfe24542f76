/*
 * Page-channel request and result bodies whose content the designer page owns; this library only
 * carries them. The broker reads the status of a trace result.
 */
namespace IntegrationHost.Types
{
    public sealed class WorkflowDesignerMcpLoadedWorkflowCommand { }
    public sealed class WorkflowDesignerMcpTracePageInput { }
    public sealed class WorkflowDesignerMcpPrepareForSaveInput { }
    public sealed class WorkflowDesignerMcpPrepareForSaveResult { }
    public sealed class WorkflowDesignerMcpTemplateEditBatchInput { }
    public sealed class WorkflowDesignerMcpFilterManagementInput { }
    public sealed class WorkflowDesignerMcpTemplateFieldBindingInput { }
    public sealed class WorkflowDesignerMcpTemplateVariableFormatterChangeInput { }
    public sealed class WorkflowDesignerMcpTraceActivityResult { }
    public sealed class WorkflowDesignerMcpSafeCodeTraceRequest { }
    public sealed class WorkflowDesignerMcpSafeCodeTraceResult { }
    public sealed class WorkflowDesignerMcpActivityCollectionTargetSummary { }
    public sealed class WorkflowDesignerMcpFilterSetSummary { }

    public sealed class WorkflowDesignerMcpTraceResult
    {
        public WorkflowDesignerMcpTraceStatus Status { get; set; }
    }
}
