/*
 * Validates formatter targets, lookup tables and formatter change requests, and reduces a valid
 * request to a stable SHA-256 fingerprint. IsValidTargetSummary and IsValidLookupTableSummary
 * check inspected summaries. IsValidInput checks a change request and picks its rules by action
 * and then by property. ComputeRequestFingerprint and CreateConfigurationFieldCodes first run
 * IsValidInput and throw ArgumentException if it fails. The fingerprint path clones the input so
 * that null strings become empty, then writes each field length-prefixed into one canonical string
 * and hashes it. Every member is static and keeps no shared state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace IntegrationHost.Types {
    public static class WorkflowDesignerMcpFormatterSemantics {
        public static bool IsValidTargetSummary(
            WorkflowDesignerMcpFormatterTargetSummary target) {
            // A target fails at once if any reference or fingerprint is malformed, the kind is not
            // a defined enum value, or the label is blank or longer than 96 characters.
            if (target == null
                    || !IsOpaqueReference(target.OpaqueReference)
                    || !IsFingerprint(target.Fingerprint, "fmtargetfp1_")
                    || !IsOpaqueReference(target.ActivityOpaqueReference)
                    || !IsOpaqueReference(target.ItemOpaqueReference)
                    || !IsFingerprint(target.ItemFingerprint, "fmtitemfp1_")
                    || !Enum.IsDefined(
                        typeof(WorkflowDesignerMcpFormatterTargetKind),
                        target.Kind)
                    || string.IsNullOrWhiteSpace(target.DisplayLabel)
                    || target.DisplayLabel.Length > 96) {
                return false;
            }
            // Either field alone counts as present, so a half-filled pair reaches the check below
            // and fails there.
            bool expressionPresent = !string.IsNullOrEmpty(
                        target.VariableExpressionOpaqueReference)
                    || !string.IsNullOrEmpty(
                        target.VariableExpressionFingerprint);
            // Only the two append-source-expression target kinds may carry an expression.
            bool expressionAllowed = target.Kind
                        == WorkflowDesignerMcpFormatterTargetKind
                            .AppendSegmentSourceExpression
                    || target.Kind
                        == WorkflowDesignerMcpFormatterTargetKind
                            .AppendLineSourceExpression;
            // Presence must match permission in both directions: an expression on another kind
            // fails, and so does a missing expression on one of the two append kinds.
            if (expressionPresent != expressionAllowed) {
                return false;
            }
            if (expressionPresent
                    && (!IsOpaqueReference(
                            target.VariableExpressionOpaqueReference)
                        || !IsFingerprint(
                            target.VariableExpressionFingerprint,
                            "fmtexprfp1_"))) {
                return false;
            }
            // A null array is treated as empty, which then fails the Length > 0 test.
            WorkflowDesignerMcpFormatterPropertySummary[] properties =
                target.Properties
                ?? Array.Empty<WorkflowDesignerMcpFormatterPropertySummary>();
            // Requires one to nine properties. Each must be well formed and allowed for this
            // target kind. No two may share a property kind, and no two may share an opaque
            // reference under ordinal comparison.
            return properties.Length > 0
                && properties.Length <= 9
                && properties.All(property => property != null
                    && IsOpaqueReference(property.OpaqueReference)
                    && IsFingerprint(property.Fingerprint, "fmtpropfp1_")
                    && Enum.IsDefined(
                        typeof(WorkflowDesignerMcpFormatterPropertyKind),
                        property.Property)
                    && IsPropertySupportedForTarget(
                        target.Kind,
                        property.Property))
                && properties.Select(property => property.Property)
                    .Distinct()
                    .Count() == properties.Length
                && properties.Select(property => property.OpaqueReference)
                    .Distinct(StringComparer.Ordinal)
                    .Count() == properties.Length;
        }

        /// <summary>
        /// Needs a well-formed reference, a "lookupfp1_" fingerprint, and a non-blank label of at
        /// most 96 characters.
        /// </summary>
        public static bool IsValidLookupTableSummary(
            WorkflowDesignerMcpLookupTableSummary lookup) {
            return lookup != null
                    && IsOpaqueReference(lookup.OpaqueReference)
                    && IsFingerprint(lookup.Fingerprint, "lookupfp1_")
                    && !string.IsNullOrWhiteSpace(lookup.DisplayLabel)
                    && lookup.DisplayLabel.Length <= 96;
        }

        public static WorkflowDesignerMcpFormatterChangeInput Clone(
            WorkflowDesignerMcpFormatterChangeInput source) {
            // A null source yields null rather than an empty input.
            if (source == null) {
                return null;
            }
            // Null strings become empty strings, so a later fingerprint gives the same hash for
            // null and empty fields. The formatter is copied through the template semantics, and a
            // non-null slice is copied into a new instance.
            return new WorkflowDesignerMcpFormatterChangeInput {
                SchemaVersion = source.SchemaVersion,
                InspectionOpaqueReference =
                    source.InspectionOpaqueReference ?? string.Empty,
                InspectionFingerprint =
                    source.InspectionFingerprint ?? string.Empty,
                ActivityOpaqueReference =
                    source.ActivityOpaqueReference ?? string.Empty,
                TargetOpaqueReference = source.TargetOpaqueReference ?? string.Empty,
                TargetFingerprint = source.TargetFingerprint ?? string.Empty,
                ItemOpaqueReference = source.ItemOpaqueReference ?? string.Empty,
                ItemFingerprint = source.ItemFingerprint ?? string.Empty,
                PropertyOpaqueReference = source.PropertyOpaqueReference ?? string.Empty,
                PropertyFingerprint = source.PropertyFingerprint ?? string.Empty,
                VariableExpressionOpaqueReference =
                    source.VariableExpressionOpaqueReference ?? string.Empty,
                VariableExpressionFingerprint =
                    source.VariableExpressionFingerprint ?? string.Empty,
                Action = source.Action,
                Property = source.Property,
                Formatter = WorkflowDesignerMcpTemplateSemantics.Clone(
                    source.Formatter),
                Slice = source.Slice == null
                    ? null
                    : new WorkflowDesignerMcpFormatterSlice {
                        Start = source.Slice.Start,
                        End = source.Slice.End
                    },
                LookupTableOpaqueReference =
                    source.LookupTableOpaqueReference ?? string.Empty,
                LookupTableFingerprint =
                    source.LookupTableFingerprint ?? string.Empty
            };
        }

        public static bool IsValidInput(
            WorkflowDesignerMcpFormatterChangeInput input,
            out string error) {
            // The error stays empty on success and on any path that returns true.
            error = string.Empty;
            // These shared reference, fingerprint and enum checks run before any action-specific
            // rule, and all of them report one common message.
            if (input == null
                    || input.SchemaVersion != 1
                    || !IsOpaqueReference(input.InspectionOpaqueReference)
                    || !IsFingerprint(input.InspectionFingerprint, "inspfp1_")
                    || !IsOpaqueReference(input.ActivityOpaqueReference)
                    || !IsOpaqueReference(input.TargetOpaqueReference)
                    || !IsFingerprint(input.TargetFingerprint, "fmtargetfp1_")
                    || !IsOpaqueReference(input.ItemOpaqueReference)
                    || !IsFingerprint(input.ItemFingerprint, "fmtitemfp1_")
                    || !IsOpaqueReference(input.PropertyOpaqueReference)
                    || !IsFingerprint(input.PropertyFingerprint, "fmtpropfp1_")
                    || !Enum.IsDefined(
                        typeof(WorkflowDesignerMcpFormatterAction),
                        input.Action)
                    || !Enum.IsDefined(
                        typeof(WorkflowDesignerMcpFormatterPropertyKind),
                        input.Property)) {
                error = "The exact formatter inspection authority is invalid.";
                return false;
            }
            // Unlike in a target summary, the expression is optional here; but if either part is
            // given, both parts must be valid.
            bool expressionPresent = !string.IsNullOrEmpty(
                        input.VariableExpressionOpaqueReference)
                    || !string.IsNullOrEmpty(
                        input.VariableExpressionFingerprint);
            if (expressionPresent
                    && (!IsOpaqueReference(
                            input.VariableExpressionOpaqueReference)
                        || !IsFingerprint(
                            input.VariableExpressionFingerprint,
                            "fmtexprfp1_"))) {
                error = "The exact formatter expression authority is invalid.";
                return false;
            }
            // A removal must carry no formatter, slice or lookup fields. It passes regardless of
            // the selected property.
            if (input.Action == WorkflowDesignerMcpFormatterAction.Remove) {
                if (input.Formatter != null || input.Slice != null
                        || !string.IsNullOrEmpty(input.LookupTableOpaqueReference)
                        || !string.IsNullOrEmpty(input.LookupTableFingerprint)) {
                    error = "A formatter removal cannot include a replacement value.";
                    return false;
                }
                return true;
            }
            // Both slice ends must fall within 0..1,000,000 inclusive, and they may not both be
            // zero. For example, Start 0 with End 5 passes, while Start 0 with End 0 is rejected.
            if (input.Property == WorkflowDesignerMcpFormatterPropertyKind.Slice) {
                if (input.Formatter != null || input.Slice == null
                        || input.Slice.Start < 0 || input.Slice.End < 0
                        || input.Slice.Start > 1000000
                        || input.Slice.End > 1000000
                        || (input.Slice.Start == 0 && input.Slice.End == 0)
                        || !string.IsNullOrEmpty(input.LookupTableOpaqueReference)
                        || !string.IsNullOrEmpty(input.LookupTableFingerprint)) {
                    error = "The typed formatter slice is outside the supported bound.";
                    return false;
                }
                return true;
            }
            // A lookup needs a valid lookup-table reference and a "lookupfp1_" fingerprint, and no
            // formatter or slice.
            if (input.Property == WorkflowDesignerMcpFormatterPropertyKind.Lookup) {
                if (input.Formatter != null || input.Slice != null
                        || !IsOpaqueReference(input.LookupTableOpaqueReference)
                        || !IsFingerprint(
                            input.LookupTableFingerprint,
                            "lookupfp1_")) {
                    error = "A lookup formatter requires one opaque inspected lookup-table reference.";
                    return false;
                }
                return true;
            }
            // Any other property takes its value only from Formatter, so slice or lookup fields
            // are rejected.
            if (input.Slice != null
                    || !string.IsNullOrEmpty(input.LookupTableOpaqueReference)
                    || !string.IsNullOrEmpty(input.LookupTableFingerprint)) {
                error = "The selected formatter property contains unrelated value fields.";
                return false;
            }
            WorkflowDesignerMcpTemplateVariableFormatterFamily family;
            string normalized;
            // The formatter must render, and the family it reports must match the selected
            // property.
            if (!WorkflowDesignerMcpTemplateSemantics.TryRenderFormatter(
                        input.Formatter,
                        out family,
                        out normalized,
                        out error)
                    || !PropertyMatchesFamily(input.Property, family)) {
                // Keeps the renderer's own error when it gave one. Otherwise, for instance when
                // rendering succeeded but the family differs, it reports a generic mismatch.
                error = string.IsNullOrEmpty(error)
                    ? "The closed formatter value does not match the selected property."
                    : error;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns 64 lowercase hex characters with no prefix. Equal normalized inputs always give
        /// the same value.
        /// </summary>
        public static string ComputeRequestFingerprint(
            WorkflowDesignerMcpFormatterChangeInput input) {
            string error;
            if (!IsValidInput(input, out error)) {
                throw new ArgumentException(error, nameof(input));
            }
            // Normalizing through Clone means a null field and an empty field hash alike.
            WorkflowDesignerMcpFormatterChangeInput normalized = Clone(input);
            // The fixed leading tag keeps these hashes apart from other canonical strings that
            // might share field values.
            StringBuilder canonical = new StringBuilder(
                "integration-soup.workflow-designer.mcp-formatter-request.v1");
            Append(canonical, normalized.SchemaVersion.ToString(CultureInfo.InvariantCulture));
            Append(canonical, normalized.InspectionOpaqueReference);
            Append(canonical, normalized.InspectionFingerprint);
            Append(canonical, normalized.ActivityOpaqueReference);
            Append(canonical, normalized.TargetOpaqueReference);
            Append(canonical, normalized.TargetFingerprint);
            Append(canonical, normalized.ItemOpaqueReference);
            Append(canonical, normalized.ItemFingerprint);
            Append(canonical, normalized.PropertyOpaqueReference);
            Append(canonical, normalized.PropertyFingerprint);
            Append(
                canonical,
                normalized.VariableExpressionOpaqueReference);
            Append(
                canonical,
                normalized.VariableExpressionFingerprint);
            // Enums are written as their integer values, so the hash depends on enum numbering and
            // not on member names.
            Append(canonical, ((int)normalized.Action).ToString(CultureInfo.InvariantCulture));
            Append(canonical, ((int)normalized.Property).ToString(CultureInfo.InvariantCulture));
            // The formatter is flattened to one string; an absent formatter contributes an empty
            // field.
            Append(canonical, SerializeFormatter(normalized.Formatter));
            // An absent slice writes two empty fields. A present slice writes its numbers, so it
            // always differs from an absent one.
            Append(
                canonical,
                normalized.Slice == null
                    ? string.Empty
                    : normalized.Slice.Start.ToString(CultureInfo.InvariantCulture));
            Append(
                canonical,
                normalized.Slice == null
                    ? string.Empty
                    : normalized.Slice.End.ToString(CultureInfo.InvariantCulture));
            Append(canonical, normalized.LookupTableOpaqueReference);
            Append(canonical, normalized.LookupTableFingerprint);
            // Hashes the UTF-8 bytes of the canonical string. BitConverter's dashed uppercase hex
            // is turned into plain lowercase.
            using (SHA256 hash = SHA256.Create()) {
                return BitConverter.ToString(hash.ComputeHash(
                            Encoding.UTF8.GetBytes(canonical.ToString())))
                    .Replace("-", string.Empty)
                    .ToLowerInvariant();
            }
        }

        /// <summary>
        /// Throws ArgumentException on invalid input, as the fingerprint method does.
        /// </summary>
        public static string[] CreateConfigurationFieldCodes(
            WorkflowDesignerMcpFormatterChangeInput input) {
            string error;
            if (!IsValidInput(input, out error)) {
                throw new ArgumentException(error, nameof(input));
            }
            // Builds a single code from the lowercased enum member name. For example, property
            // TextFormat becomes "formatter.textformat".
            return new[] { "formatter." +
                input.Property.ToString().ToLowerInvariant() };
        }

        /// <summary>
        /// Maps each value-bearing property to the formatter family it accepts.
        /// </summary>
        private static bool PropertyMatchesFamily(
            WorkflowDesignerMcpFormatterPropertyKind property,
            WorkflowDesignerMcpTemplateVariableFormatterFamily family) {
            switch (property) {
                case WorkflowDesignerMcpFormatterPropertyKind.Format:
                    return family
                        == WorkflowDesignerMcpTemplateVariableFormatterFamily
                            .DateAndNumber;
                case WorkflowDesignerMcpFormatterPropertyKind.Encoding:
                    return family
                        == WorkflowDesignerMcpTemplateVariableFormatterFamily
                            .Encoding;
                case WorkflowDesignerMcpFormatterPropertyKind.TextFormat:
                    return family
                        == WorkflowDesignerMcpTemplateVariableFormatterFamily
                            .TextAndName;
                case WorkflowDesignerMcpFormatterPropertyKind.Truncation:
                    return family
                        == WorkflowDesignerMcpTemplateVariableFormatterFamily
                            .Truncation;
                case WorkflowDesignerMcpFormatterPropertyKind.Padding:
                    return family
                        == WorkflowDesignerMcpTemplateVariableFormatterFamily
                            .Padding;
                case WorkflowDesignerMcpFormatterPropertyKind.Remove:
                    return family
                        == WorkflowDesignerMcpTemplateVariableFormatterFamily
                            .Remove;
                case WorkflowDesignerMcpFormatterPropertyKind.Replace:
                    return family
                        == WorkflowDesignerMcpTemplateVariableFormatterFamily
                            .Replace;
                // Any property without a case falls here and is rejected. IsValidInput has already
                // returned for Slice and Lookup before it calls this method.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Slice is refused for target kinds in the range from VariableOperation to
        /// InsertRightSourceExpression inclusive, and every other pairing is allowed. The check
        /// depends on the enum's numeric order, so reordering or inserting members changes which
        /// kinds are inside the range.
        /// </summary>
        private static bool IsPropertySupportedForTarget(
            WorkflowDesignerMcpFormatterTargetKind target,
            WorkflowDesignerMcpFormatterPropertyKind property) {
            return target < WorkflowDesignerMcpFormatterTargetKind.VariableOperation
                || target > WorkflowDesignerMcpFormatterTargetKind.InsertRightSourceExpression
                || property != WorkflowDesignerMcpFormatterPropertyKind.Slice;
        }

        /// <summary>
        /// Joins five fields with the U+001F unit separator: kind number, length, text, replacement
        /// and custom format. Null text fields become empty.
        /// </summary>
        private static string SerializeFormatter(
            WorkflowDesignerMcpTemplateVariableFormatter formatter) {
            return formatter == null
                ? string.Empty
                : string.Join("\u001F",
                    ((int)formatter.Kind).ToString(CultureInfo.InvariantCulture),
                    formatter.Length.ToString(CultureInfo.InvariantCulture),
                    formatter.Text ?? string.Empty,
                    formatter.Replacement ?? string.Empty,
                    formatter.CustomFormat ?? string.Empty);
        }

        /// <summary>
        /// Writes each field as a newline, its length, a colon and the value; for example, "ab"
        /// becomes "\n2:ab". The length prefix keeps ("a","bc") and ("ab","c") distinct. A null
        /// value is written as "0:".
        /// </summary>
        private static void Append(StringBuilder source, string value) {
            source.Append('\n');
            source.Append((value ?? string.Empty).Length.ToString(CultureInfo.InvariantCulture));
            source.Append(':');
            source.Append(value ?? string.Empty);
        }

        /// <summary>
        /// Accepts 1 to 128 characters, each a letter, a digit, an underscore or a hyphen.
        /// char.IsLetterOrDigit also admits non-ASCII letters and digits.
        /// </summary>
        private static bool IsOpaqueReference(string value) {
            return !string.IsNullOrWhiteSpace(value)
                && value.Length <= 128
                && value.All(character =>
                    char.IsLetterOrDigit(character)
                    || character == '_'
                    || character == '-');
        }

        /// <summary>
        /// The value must be the exact prefix followed by exactly 64 lowercase hex digits. With
        /// "lookupfp1_" that is 10 + 64 = 74 characters, and uppercase hex fails.
        /// </summary>
        private static bool IsFingerprint(string value, string prefix) {
            return !string.IsNullOrWhiteSpace(value)
                && value.Length == prefix.Length + 64
                && value.StartsWith(prefix, StringComparison.Ordinal)
                && value.Skip(prefix.Length).All(character =>
                    (character >= '0' && character <= '9')
                    || (character >= 'a' && character <= 'f'));
        }
    }
}
