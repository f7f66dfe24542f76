/*
 * Defines the limits for named-template requests, validates a request against rules that depend on
 * its action, clones requests and template-set summaries, and fingerprints a valid request.
 * ComputeRequestFingerprint calls IsValidInput first and throws if it fails. It then joins the
 * fields as length-prefixed parts and hashes them with SHA-256 under a "namedreq1_" prefix.
 * Private helpers check reference strings and the UTF-8 size of payloads.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace IntegrationHost.Types {
    public static class WorkflowDesignerMcpNamedTemplateSemantics {
        public const string SemanticCode = "ai.command.template.manage-named";
        public const string SemanticDiffCode = "template.named.changed";
        public const int MaximumSets = 128;
        public const int MaximumPeers = 64;
        /// <summary>
        /// The limit is counted in UTF-8 bytes (256 KiB), not characters, so multi-byte text
        /// reaches it with fewer characters.
        /// </summary>
        public const int MaximumPayloadUtf8Bytes = 262144;
        public const int MaximumNameCharacters = 128;
        /// <summary>
        /// Add must leave the template reference and fingerprint empty, and every other action must
        /// supply them. A name must be non-null, at most 128 characters, free of control characters
        /// and unpadded. Only Add and Rename may have a non-empty name, and Rename requires one.
        /// Only Add and ReplacePayload may carry a payload, and ReplacePayload requires one, so Add
        /// may have an empty name and no payload.
        /// </summary>
        public static bool IsValidInput(WorkflowDesignerMcpNamedTemplateInput input) {
            return input != null
                && input.SchemaVersion == 1
                && Reference(input.InspectionOpaqueReference, 256)
                && Reference(input.InspectionFingerprint, 96)
                && Reference(input.ActivityOpaqueReference, 256)
                && Reference(input.TemplateSetOpaqueReference, 256)
                && Reference(input.TemplateSetFingerprint, 96)
                && Enum.IsDefined(typeof(WorkflowDesignerMcpNamedTemplateAction),
                    input.Action)
                && input.TemplateOpaqueReference != null
                && input.TemplateFingerprint != null
                && (input.Action == WorkflowDesignerMcpNamedTemplateAction.Add
                    ? input.TemplateOpaqueReference.Length == 0
                        && input.TemplateFingerprint.Length == 0
                    : Reference(input.TemplateOpaqueReference, 256)
                        && Reference(input.TemplateFingerprint, 96))
                && input.Name != null
                && input.Name.Length <= MaximumNameCharacters
                && !input.Name.Any(char.IsControl)
                && input.Name == input.Name.Trim()
                && (input.Action == WorkflowDesignerMcpNamedTemplateAction.Add
                    || input.Action == WorkflowDesignerMcpNamedTemplateAction.Rename
                    || input.Name.Length == 0)
                && (input.Action != WorkflowDesignerMcpNamedTemplateAction.Rename
                    || input.Name.Length > 0)
                && ValidPayload(input.Payload)
                && (input.Action == WorkflowDesignerMcpNamedTemplateAction.Add
                    || input.Action ==
                        WorkflowDesignerMcpNamedTemplateAction.ReplacePayload
                    || input.Payload == null)
                && (input.Action !=
                        WorkflowDesignerMcpNamedTemplateAction.ReplacePayload
                    || input.Payload != null);
        }
        /// <summary>
        /// Copies field by field and shares the immutable strings. A null input gives null.
        /// </summary>
        public static WorkflowDesignerMcpNamedTemplateInput Clone(
            WorkflowDesignerMcpNamedTemplateInput input) {
            return input == null ? null : new WorkflowDesignerMcpNamedTemplateInput {
                SchemaVersion = input.SchemaVersion,
                InspectionOpaqueReference = input.InspectionOpaqueReference,
                InspectionFingerprint = input.InspectionFingerprint,
                ActivityOpaqueReference = input.ActivityOpaqueReference,
                TemplateSetOpaqueReference = input.TemplateSetOpaqueReference,
                TemplateSetFingerprint = input.TemplateSetFingerprint,
                TemplateOpaqueReference = input.TemplateOpaqueReference,
                TemplateFingerprint = input.TemplateFingerprint,
                Action = input.Action,
                Name = input.Name,
                Payload = input.Payload
            };
        }
        /// <summary>
        /// A null template list becomes empty, null peers are dropped, and each remaining peer is
        /// copied into a new summary, so the result can hold fewer entries than the source.
        /// </summary>
        public static WorkflowDesignerMcpNamedTemplateSetSummary Clone(
            WorkflowDesignerMcpNamedTemplateSetSummary input) {
            return input == null ? null : new WorkflowDesignerMcpNamedTemplateSetSummary {
                OpaqueReference = input.OpaqueReference,
                Fingerprint = input.Fingerprint,
                ActivityOpaqueReference = input.ActivityOpaqueReference,
                Role = input.Role,
                Templates = (input.Templates
                        ?? Array.Empty<WorkflowDesignerMcpNamedTemplateSummary>())
                    .Where(peer => peer != null)
                    .Select(peer =>
                        new WorkflowDesignerMcpNamedTemplateSummary {
                            OpaqueReference = peer.OpaqueReference,
                            Fingerprint = peer.Fingerprint,
                            Name = peer.Name,
                            IsActive = peer.IsActive,
                            PayloadDisclosed = peer.PayloadDisclosed,
                            Payload = peer.Payload
                        }).ToArray()
            };
        }
        /// <summary>
        /// Throws ArgumentException when the request is invalid, so hashing only sees inputs that
        /// passed IsValidInput.
        /// </summary>
        public static string ComputeRequestFingerprint(
            WorkflowDesignerMcpNamedTemplateInput input) {
            if (!IsValidInput(input)) {
                throw new ArgumentException(
                    "The named template request is invalid.");
            }
            // Each part becomes "length:value" and the parts are joined without separators; a name
            // "ab" contributes "2:ab". The "absent"/"present" marker makes a null payload hash
            // differently from an empty one.
            string canonical = string.Concat(new[] {
                    input.SchemaVersion.ToString(CultureInfo.InvariantCulture),
                    input.InspectionOpaqueReference,
                    input.InspectionFingerprint,
                    input.ActivityOpaqueReference,
                    input.TemplateSetOpaqueReference,
                    input.TemplateSetFingerprint,
                    input.TemplateOpaqueReference,
                    input.TemplateFingerprint,
                    ((int)input.Action).ToString(CultureInfo.InvariantCulture),
                    input.Name,
                    input.Payload == null ? "absent" : "present",
                    input.Payload ?? string.Empty
                }.Select(part => part.Length.ToString(CultureInfo.InvariantCulture)
                    + ":" + part));
            using (SHA256 hash = SHA256.Create()) {
                // The result is "namedreq1_" followed by 64 lowercase hex digits.
                return "namedreq1_" + BitConverter.ToString(hash.ComputeHash(
                        Encoding.UTF8.GetBytes(canonical)))
                    .Replace("-", string.Empty)
                    .ToLowerInvariant();
            }
        }
        /// <summary>
        /// Requires a non-blank value within the maximum length, with no leading or trailing
        /// whitespace and no control characters. Unlike the formatter checks, it does not test the
        /// fingerprint format, only the length.
        /// </summary>
        private static bool Reference(string value, int maximum) {
            return !string.IsNullOrWhiteSpace(value) && value.Length <= maximum
                && value == value.Trim()
                && !value.Any(char.IsControl);
        }
        /// <summary>
        /// A null payload is allowed here; whether it is required is decided in IsValidInput.
        /// </summary>
        private static bool ValidPayload(string payload) {
            if (payload == null) {
                return true;
            }
            try {
                // The throwing encoder makes invalid UTF-16, such as an unpaired surrogate, raise
                // EncoderFallbackException, and the catch below turns that into a rejection.
                return new UTF8Encoding(false, true).GetByteCount(payload)
                    <= MaximumPayloadUtf8Bytes;
            } catch (EncoderFallbackException) {
                return false;
            }
        }
    }
}
