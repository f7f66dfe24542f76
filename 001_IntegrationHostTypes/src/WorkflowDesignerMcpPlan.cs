/*
 * Defines the JSON contract for an AI edit plan and its outcome. The input carries a base
 * revision, a binding style and an ordered array of operations. The result reports revisions, a
 * status, created names, changed parts and removed activities. Every operation shares one flat
 * shape, and which fields matter depends on its Op code. The static contract class classifies op
 * codes and whole plans, and its JSON-based Clone and Same helpers work on any of these reference
 * types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace IntegrationHost.Types
{
    public static class WorkflowDesignerMcpPlanContract
    {
        public const string SemanticCode = "ai.command.plan.apply";
        public const string OutcomeSemanticCode = "ai.command.plan.applied_and_stored";
        public const int MaximumOperations = 100;
        /// <summary>
        /// Matches op codes exactly and case-sensitively, so "Remove" or " remove" returns false. A
        /// null op falls to the default branch and also returns false.
        /// </summary>
        public static bool IsOperation(string op)
        {
            switch (op)
            {
                case "add_activity":
                case "set_template":
                case "convert_activity":
                case "move_transformer":
                case "move_activity":
                case "set_enabled":
                case "set_setting":
                case "move_filter":
                case "set_documentation":
                case "bind":
                case "add_transformer":
                case "set_transformer":
                case "add_filter":
                case "set_filter":
                case "remove": return true;
                default: return false;
            }
        }
        /// <summary>
        /// Returns true only when the plan has at least one operation and every one is
        /// move_activity, set_enabled, or a remove whose Kind is empty or "activity" in any letter
        /// case. Op codes compare case-sensitively. For example, [move_activity, remove with Kind
        /// "Activity"] gives true; adding a remove with Kind "filter", a null element or any other
        /// op gives false. A null input, null Operations or an empty array gives false, because the
        /// lifted comparison of a null length with 0 is false.
        /// </summary>
        public static bool IsPrivateStructurePlan(WorkflowDesignerMcpPlanInput input)
            => input?.Operations?.Length > 0 && input.Operations.All(operation =>
                operation?.Op == "move_activity"
                || operation?.Op == "set_enabled"
                || (operation?.Op == "remove" && (string.IsNullOrEmpty(operation.Kind)
                    || string.Equals(operation.Kind, "activity", StringComparison.OrdinalIgnoreCase))));
        /// <summary>
        /// Returns true for any plan with at least one operation and false for a null input, null
        /// Operations or an empty array. It never looks at the op codes.
        /// </summary>
        public static bool MayRunWithoutSharing(WorkflowDesignerMcpPlanInput input)
            => input?.Operations?.Length > 0;
        /// <summary>
        /// Makes a deep copy by serializing to JSON and back with default Newtonsoft settings, so
        /// the copy holds only what that serializer writes. Null returns null, and changing the
        /// copy leaves the source untouched.
        /// </summary>
        public static T Clone<T>(T source) where T : class
            => source == null ? null : JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(source));
        /// <summary>
        /// The same instance or two nulls compare equal, and exactly one null compares unequal.
        /// Otherwise the two JSON texts must match ordinally, including array element order. For
        /// example, two inputs that differ only in BaseRevision, 3 versus 4, serialize differently
        /// and return false.
        /// </summary>
        public static bool Same<T>(T first, T second) where T : class
            => ReferenceEquals(first, second)
                || first != null && second != null
                && string.Equals(JsonConvert.SerializeObject(first), JsonConvert.SerializeObject(second), StringComparison.Ordinal);
    }

    public sealed class WorkflowDesignerMcpPlanInput
    {
        public long BaseRevision { get; set; }
        public WorkflowDesignerMcpBindingStyle BindingStyle { get; set; }
        /// <summary>
        /// Starts as an empty array, but JSON with an explicit null replaces it, so readers still
        /// need the null checks the contract helpers make.
        /// </summary>
        public WorkflowDesignerMcpPlanOperation[] Operations { get; set; } = Array.Empty<WorkflowDesignerMcpPlanOperation>();
    }

    public sealed class WorkflowDesignerMcpPlanOperation
    {
        public string Op { get; set; }
        public string TemporaryName { get; set; }
        public string Activity { get; set; }
        public string Anchor { get; set; }
        public string Target { get; set; }
        public string Kind { get; set; }
        public string How { get; set; }
        public string Setting { get; set; }
        public string Value { get; set; }
        public string SourceActivity { get; set; }
        public string SourceRole { get; set; }
        public string Source { get; set; }
        public string Destination { get; set; }
        public string Host { get; set; }
        public string Comparison { get; set; }
        public string Group { get; set; }
        public string Inside { get; set; }
        public int? Occurrence { get; set; }
        public bool? Critical { get; set; }
        public bool? UseSampleAsDefault { get; set; }
        public bool? AllowMessageStructureToChange { get; set; }
        public WorkflowDesignerMcpPlanValue SourceValue { get; set; }
        public WorkflowDesignerMcpPlanValue OperandValue { get; set; }
        public bool? Negated { get; set; }
        public bool? CaseSensitive { get; set; }
        public WorkflowDesignerMcpTransformerCodeInput Code { get; set; }
        public WorkflowDesignerMcpTemplateVariableFormatter Formatter { get; set; }
        /// <summary>
        /// When null, this property is left out of the JSON rather than written as null, and
        /// deserializing leaves it null again, so Clone and Same treat absent and null alike.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? PreserveUnresolvedBindings { get; set; }
        public string CustomTransformer { get; set; }
        public string CustomParameter { get; set; }
        public WorkflowDesignerMcpPlanFormatter[] RowFormatters { get; set; }
        public WorkflowDesignerMcpPlanFormatter[] OperandFormatters { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? Initialize { get; set; }
    }

    public class WorkflowDesignerMcpPlanValuePart
    {
        public string Kind { get; set; }
        public string Activity { get; set; }
        public string Role { get; set; }
        public string Path { get; set; }
        public string Name { get; set; }
        public string Text { get; set; }
        public WorkflowDesignerMcpTransformerFunction Function { get; set; }
        public WorkflowDesignerMcpTemplateVariableFormatter[] Formatters { get; set; }
    }

    /// <summary>
    /// A value is itself a part, so a single-part value fills the inherited fields directly. Parts
    /// holds instances of the base type, which have no Parts of their own, so nesting stops at one
    /// level.
    /// </summary>
    public sealed class WorkflowDesignerMcpPlanValue : WorkflowDesignerMcpPlanValuePart
    {
        public WorkflowDesignerMcpPlanValuePart[] Parts { get; set; }
    }

    public sealed class WorkflowDesignerMcpPlanFormatter
    {
        public string Property { get; set; }
        public bool Remove { get; set; }
        public WorkflowDesignerMcpTemplateVariableFormatter Formatter { get; set; }
        public WorkflowDesignerMcpFormatterSlice Slice { get; set; }
        public string LookupTable { get; set; }
        /// <summary>
        /// Expression and Occurrence are omitted from the JSON when null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Expression { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? Occurrence { get; set; }
    }

    public sealed class WorkflowDesignerMcpPlanResult
    {
        public long BaseRevision { get; set; }
        public long Revision { get; set; }
        public long PreSessionVersion { get; set; }
        public long PostSessionVersion { get; set; }
        public bool HandEdited { get; set; }
        public string Status { get; set; }
        public int? FailedOperationIndex { get; set; }
        public string TemporaryName { get; set; }
        public string Reason { get; set; }
        /// <summary>
        /// Keys compare ordinally, so names that differ only in case are separate entries. By
        /// default Newtonsoft fills this pre-created dictionary during deserialization, so the
        /// ordinal comparer survives Clone.
        /// </summary>
        public Dictionary<string, string> Created { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);
        public WorkflowDesignerMcpWorkflowSnapshot ChangedParts { get; set; }
        public Guid[] RemovedActivityIds { get; set; } = Array.Empty<Guid>();
        public string AuditStatusCode { get; set; }
        /// <summary>
        /// Left out of the JSON when null, unlike Warnings and RemovedActivityIds, which start as
        /// empty arrays.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public WorkflowDesignerMcpPlanBindingDecision[] BindingDecisions { get; set; }
        public string[] Warnings { get; set; } = Array.Empty<string>();
    }

    public sealed class WorkflowDesignerMcpPlanBindingDecision
    {
        public int OperationIndex { get; set; }
        public string How { get; set; }
        public string Reason { get; set; }
    }
}
