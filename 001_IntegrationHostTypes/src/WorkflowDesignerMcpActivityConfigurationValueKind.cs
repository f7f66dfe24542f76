/*
 * Says how an inspected configuration value is represented, from plain text and numbers to
 * withheld or structured values.
 */
namespace IntegrationHost.Types
{
    public enum WorkflowDesignerMcpActivityConfigurationValueKind
    {
        Text = 1,
        Integer = 2,
        Boolean = 3,
        Enum = 4,
        Withheld = 5,
        TemplateReference = 6,
        CustomParameter = 7,
        StructuredCollection = 8
    }
}
