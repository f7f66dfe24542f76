/*
 * Defines named template roles, covering receiver and sender messages or database rows, and the
 * add, select, rename, delete and payload-replace actions, both numbered from one.
 */
namespace IntegrationHost.Types
{
    public enum WorkflowDesignerMcpNamedTemplateRole
    {
        ReceiverInputMessage = 1,
        SenderInboundResponseMessage = 2,
        DatabaseReceiverInputRow = 3,
        DatabaseSenderInboundResponseRow = 4
    }

    public enum WorkflowDesignerMcpNamedTemplateAction
    {
        Add = 1,
        Select = 2,
        Rename = 3,
        Delete = 4,
        ReplacePayload = 5
    }
}
