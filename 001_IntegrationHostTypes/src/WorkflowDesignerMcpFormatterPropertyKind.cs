/*
 * Lists the formatter properties that can be changed, numbered one to nine.
 */
namespace IntegrationHost.Types
{
    public enum WorkflowDesignerMcpFormatterPropertyKind
    {
        Format = 1,
        Encoding = 2,
        TextFormat = 3,
        Truncation = 4,
        Padding = 5,
        Slice = 6,
        Remove = 7,
        Replace = 8,
        Lookup = 9
    }
}
