/*
 * Formatter values and the inspection summaries that formatter changes refer back to. A template
 * variable formatter names one kind and fills only the fields that kind uses: Length for
 * truncation and padding, Text and Replacement for remove and replace, CustomFormat for a custom
 * date or number format.
 */
using System;

namespace IntegrationHost.Types
{
    public sealed class WorkflowDesignerMcpTemplateVariableFormatter
    {
        public WorkflowDesignerMcpTemplateVariableFormatterKind Kind { get; set; }
        /// <summary>
        /// Length is an int, zero when the kind does not use it.
        /// </summary>
        public int Length { get; set; }
        public string Text { get; set; } = string.Empty;
        public string Replacement { get; set; } = string.Empty;
        public string CustomFormat { get; set; } = string.Empty;
    }

    public sealed class WorkflowDesignerMcpFormatterSlice
    {
        /// <summary>
        /// Nothing here orders Start and End; both default to zero.
        /// </summary>
        public int Start { get; set; }
        public int End { get; set; }
    }

    public sealed class WorkflowDesignerMcpFormatterPropertySummary
    {
        /// <summary>
        /// An OpaqueReference with its Fingerprint identifies the property, and a change refers
        /// back to it through PropertyOpaqueReference and PropertyFingerprint.
        /// </summary>
        public string OpaqueReference { get; set; } = string.Empty;
        public string Fingerprint { get; set; } = string.Empty;
        public WorkflowDesignerMcpFormatterPropertyKind Property { get; set; }
    }

    public sealed class WorkflowDesignerMcpFormatterTargetSummary
    {
        public string OpaqueReference { get; set; } = string.Empty;
        public string Fingerprint { get; set; } = string.Empty;
        /// <summary>
        /// The target, its item and its variable expression each come as a reference with a
        /// Fingerprint, while the activity has a reference only.
        /// </summary>
        public string ActivityOpaqueReference { get; set; } = string.Empty;
        public string ItemOpaqueReference { get; set; } = string.Empty;
        public string ItemFingerprint { get; set; } = string.Empty;
        public WorkflowDesignerMcpFormatterTargetKind Kind { get; set; }
        public string DisplayLabel { get; set; } = string.Empty;
        public string VariableExpressionOpaqueReference { get; set; } = string.Empty;
        public string VariableExpressionFingerprint { get; set; } = string.Empty;
        /// <summary>
        /// Properties starts as an empty array, so it is not null unless set to null.
        /// </summary>
        public WorkflowDesignerMcpFormatterPropertySummary[] Properties { get; set; } = Array.Empty<WorkflowDesignerMcpFormatterPropertySummary>();
    }

    public sealed class WorkflowDesignerMcpLookupTableSummary
    {
        /// <summary>
        /// A change names a lookup table through LookupTableOpaqueReference and
        /// LookupTableFingerprint, the pair this summary supplies.
        /// </summary>
        public string OpaqueReference { get; set; } = string.Empty;
        public string Fingerprint { get; set; } = string.Empty;
        public string DisplayLabel { get; set; } = string.Empty;
    }

    public sealed class WorkflowDesignerMcpFormatterChangeInput
    {
        /// <summary>
        /// SchemaVersion defaults to 1 when the caller omits it.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;
        /// <summary>
        /// The inspection, target, item, property and variable expression each come as a reference
        /// and fingerprint pair matching the summaries above; the activity has a reference only, as
        /// in the target summary.
        /// </summary>
        public string InspectionOpaqueReference { get; set; } = string.Empty;
        public string InspectionFingerprint { get; set; } = string.Empty;
        public string ActivityOpaqueReference { get; set; } = string.Empty;
        public string TargetOpaqueReference { get; set; } = string.Empty;
        public string TargetFingerprint { get; set; } = string.Empty;
        public string ItemOpaqueReference { get; set; } = string.Empty;
        public string ItemFingerprint { get; set; } = string.Empty;
        public string PropertyOpaqueReference { get; set; } = string.Empty;
        public string PropertyFingerprint { get; set; } = string.Empty;
        public string VariableExpressionOpaqueReference { get; set; } = string.Empty;
        public string VariableExpressionFingerprint { get; set; } = string.Empty;
        /// <summary>
        /// Action and Property are enums, so an omitted value arrives as each enum's zero member.
        /// </summary>
        public WorkflowDesignerMcpFormatterAction Action { get; set; }
        public WorkflowDesignerMcpFormatterPropertyKind Property { get; set; }
        /// <summary>
        /// Formatter and Slice have no initializer and are null when omitted, unlike the string
        /// fields, which start empty.
        /// </summary>
        public WorkflowDesignerMcpTemplateVariableFormatter Formatter { get; set; }
        public WorkflowDesignerMcpFormatterSlice Slice { get; set; }
        /// <summary>
        /// These start empty, so a change that does not name a lookup table sends two empty
        /// strings.
        /// </summary>
        public string LookupTableOpaqueReference { get; set; } = string.Empty;
        public string LookupTableFingerprint { get; set; } = string.Empty;
    }
}
