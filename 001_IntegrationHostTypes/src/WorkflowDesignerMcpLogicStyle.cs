/*
 * Lists whether formatters, transformers or code come first; FormatterFirst is zero, the unset
 * value.
 */
namespace IntegrationHost.Types
{
    // Internal compatibility codes retained separately from the public
    // view-only implementation-target classification.
    public enum WorkflowDesignerMcpLogicStyle
    {
        FormatterFirst = 0,
        TransformerFirst = 1,
        CodeFirst = 2
    }
}
