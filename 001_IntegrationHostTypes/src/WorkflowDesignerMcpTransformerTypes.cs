/*
 * Transformer requests and inspection summaries. A value is itself a part: a single-part value
 * fills the inherited fields, a composite lists its parts. Every string of a part starts empty and
 * the validators require unused ones to stay empty; the nullable members of a definition are left
 * null when a request leaves them out.
 */
using System;

namespace IntegrationHost.Types
{
    /// <summary>
    /// A function applied to a value. Kind selects it, and its nullable arguments default to null,
    /// so an unset argument is told apart from zero.
    /// </summary>
    public sealed class WorkflowDesignerMcpTransformerFunction
    {
        public WorkflowDesignerMcpTransformerFunctionKind Kind { get; set; }
        public int? Start { get; set; }
        public int? Minimum { get; set; }
        public int? Maximum { get; set; }
        public int? OffsetCount { get; set; }
        public WorkflowDesignerMcpTransformerDateOffsetUnit? OffsetUnit { get; set; }
    }

    /// <summary>
    /// The fields a single part can fill. Source fields, activities, workflow variables, data
    /// tables and global variables are named by opaque references, with the two kinds of variable
    /// each paired with a fingerprint. SourceMessageRole is nullable so it can be absent; Function
    /// and Formatter start null, while Formatters starts as an empty array.
    /// </summary>
    public class WorkflowDesignerMcpTransformerValuePart
    {
        public WorkflowDesignerMcpTransformerValueKind Kind { get; set; }
        public string SourceFieldOpaqueReference { get; set; } = string.Empty;
        public string SourceActivityOpaqueReference { get; set; } = string.Empty;
        public WorkflowDesignerMcpMappingMessageRole? SourceMessageRole { get; set; }
        public string Path { get; set; } = string.Empty;
        public string WorkflowVariableOpaqueReference { get; set; } = string.Empty;
        public string WorkflowVariableFingerprint { get; set; } = string.Empty;
        public string DataTableOpaqueReference { get; set; } = string.Empty;
        public string GlobalVariableOpaqueReference { get; set; } = string.Empty;
        public string GlobalVariableFingerprint { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
        public WorkflowDesignerMcpTransformerFunction Function { get; set; }
        public WorkflowDesignerMcpTemplateVariableFormatter Formatter { get; set; }
        public WorkflowDesignerMcpTemplateVariableFormatter[] Formatters { get; set; } = Array.Empty<WorkflowDesignerMcpTemplateVariableFormatter>();
    }

    /// <summary>
    /// Parts holds ValuePart items, which have no Parts of their own, so by type a composite nests
    /// only one level deep; a single-part value leaves Parts empty.
    /// </summary>
    public sealed class WorkflowDesignerMcpTransformerValue : WorkflowDesignerMcpTransformerValuePart
    {
        public WorkflowDesignerMcpTransformerValuePart[] Parts { get; set; } = Array.Empty<WorkflowDesignerMcpTransformerValuePart>();
    }

    /// <summary>
    /// Unlike the part types, every member here defaults to null, including the strings and the
    /// three flags, so an omitted member differs from an explicit empty string or false.
    /// </summary>
    public sealed class WorkflowDesignerMcpTransformerDefinition
    {
        public WorkflowDesignerMcpTransformerValue Source { get; set; }
        public string DestinationFieldOpaqueReference { get; set; }
        public string DestinationPath { get; set; }
        public string VariableName { get; set; }
        public string SampleValue { get; set; }
        public bool? UseSampleAsDefault { get; set; }
        public bool? AllowMessageStructureToChange { get; set; }
        public bool? Critical { get; set; }
        public string Comment { get; set; }
        public WorkflowDesignerMcpTransformerCodeInput Code { get; set; }
        public WorkflowDesignerMcpTransformerCustomInput Custom { get; set; }
    }

    /// <summary>
    /// SchemaVersion starts at 1. The inspection, host, row and gap are each named by an opaque
    /// reference with a matching fingerprint, all empty by default. ActivityOpaqueReference stands
    /// alone without a fingerprint, and Definition is null by default.
    /// </summary>
    public sealed class WorkflowDesignerMcpTransformerInput
    {
        public int SchemaVersion { get; set; } = 1;
        public string InspectionOpaqueReference { get; set; } = string.Empty;
        public string InspectionFingerprint { get; set; } = string.Empty;
        public string ActivityOpaqueReference { get; set; } = string.Empty;
        public string HostOpaqueReference { get; set; } = string.Empty;
        public string HostFingerprint { get; set; } = string.Empty;
        public WorkflowDesignerMcpTransformerAction Action { get; set; }
        public WorkflowDesignerMcpTransformerFamily Family { get; set; }
        public string RowOpaqueReference { get; set; } = string.Empty;
        public string RowFingerprint { get; set; } = string.Empty;
        public string GapOpaqueReference { get; set; } = string.Empty;
        public string GapFingerprint { get; set; } = string.Empty;
        public WorkflowDesignerMcpTransformerDefinition Definition { get; set; }
    }

    /// <summary>
    /// A host as an inspection reports it: its own reference and fingerprint, the activity it
    /// belongs to, its role, its available families, and its existing rows and gaps, with each
    /// array empty by default.
    /// </summary>
    public sealed class WorkflowDesignerMcpTransformerHostSummary
    {
        public string OpaqueReference { get; set; } = string.Empty;
        public string Fingerprint { get; set; } = string.Empty;
        public string ActivityOpaqueReference { get; set; } = string.Empty;
        public WorkflowDesignerMcpTransformerHostRole Role { get; set; }
        public WorkflowDesignerMcpTransformerFamily[] AvailableFamilies { get; set; } = Array.Empty<WorkflowDesignerMcpTransformerFamily>();
        public WorkflowDesignerMcpTransformerRowSummary[] Rows { get; set; } = Array.Empty<WorkflowDesignerMcpTransformerRowSummary>();
        public WorkflowDesignerMcpTransformerGapSummary[] Gaps { get; set; } = Array.Empty<WorkflowDesignerMcpTransformerGapSummary>();
    }

    public sealed class WorkflowDesignerMcpTransformerRowSummary
    {
        public string OpaqueReference { get; set; } = string.Empty;
        public string Fingerprint { get; set; } = string.Empty;
        public WorkflowDesignerMcpTransformerFamily Family { get; set; }
        public string DisplayLabel { get; set; } = string.Empty;
        /// <summary>
        /// A flag kept apart from Definition, which starts null and may stay so.
        /// </summary>
        public bool DefinitionDisclosed { get; set; }
        public WorkflowDesignerMcpTransformerDefinition Definition { get; set; }
        public WorkflowDesignerMcpCustomTransformerParameterSummary[] CustomParameters { get; set; } = Array.Empty<WorkflowDesignerMcpCustomTransformerParameterSummary>();
    }

    /// <summary>
    /// A gap is identified only by a reference and a fingerprint, both empty by default.
    /// </summary>
    public sealed class WorkflowDesignerMcpTransformerGapSummary
    {
        public string OpaqueReference { get; set; } = string.Empty;
        public string Fingerprint { get; set; } = string.Empty;
    }
}
