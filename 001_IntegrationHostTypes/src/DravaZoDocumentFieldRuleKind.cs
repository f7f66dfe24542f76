/*
 * Lists the kinds of rule a document field can be checked or highlighted by.
 */
namespace IntegrationHost.Types
{
    public enum DravaZoDocumentFieldRuleKind
    {
        Required,
        EqualsValue,
        InDataTable,
        InMessage,
        InvalidDate,
        HighlightEqualsValue,
    }
}
