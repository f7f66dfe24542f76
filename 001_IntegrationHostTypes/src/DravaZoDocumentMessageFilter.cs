/*
 * Defines the filters and field rules applied to DravaZo document messages, each given a fresh
 * Guid when constructed. A filter pairs a path and value with string, date and valid comparers and
 * a negation flag; a field rule pairs a path and value with a colour.
 */
using System;

namespace IntegrationHost.Types
{
    public class DravaZoDocumentMessageFilter
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public DravaZoDocumentMessageFilterKind Kind { get; set; }
        public string Path { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public DravaZoDocumentStringFilterComparer StringComparer { get; set; }
        public DravaZoDocumentDateFilterComparer DateComparer { get; set; }
        public DravaZoDocumentValidFilterComparer ValidComparer { get; set; }
        public bool IsNegated { get; set; }
    }

    public class DravaZoDocumentFieldRule
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public DravaZoDocumentFieldRuleKind Kind { get; set; }
        public string Path { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public DravaZoDocumentFieldStateColor Color { get; set; }
    }
}
