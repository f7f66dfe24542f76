/*
 * Checks, deep-copies, compares and serializes to fixed text the typed edit requests and results
 * exchanged with the workflow designer. Each validator is a pure predicate over a request:
 * references must carry the "wd_" shape, fingerprints a prefix plus 64 hex digits, and each value
 * kind may fill only its own slot. IsValidActivityConfigurationFieldUpdateInput runs in a fixed
 * order: envelope checks, then header bindings, then the typed value, then semantic-specific text
 * rules. The Clone overloads turn null strings into empty ones, and the two Canonicalize methods
 * depend on that. No method keeps any state except the read-only reserved-name table.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace IntegrationHost.Types
{
    public static class WorkflowDesignerMcpAuthoringSemantics
    {
        /// <summary>
        /// Built-in variable names that a workflow variable may not take.
        /// IsReferenceableWorkflowVariableName compares against them without regard to case, so
        /// "counter" and "COUNTER" are refused as well.
        /// </summary>
        private static readonly string[] ReservedWorkflowVariableNames = new[]
        {
            "Counter",
            "SetID",
            "MessageID",
            "CurrentDateTime",
            "ReceivedDate",
            "WorkflowError",
            "ServerRole"
        };

        /// <summary>
        /// Builds the field code for a configuration semantic by appending the enum member's name
        /// to the "activityConfiguration." prefix. The IsDefined guard throws for numeric values
        /// that have no member, so the result always ends in a real member name and never in a bare
        /// number.
        /// </summary>
        public static string CreateActivityConfigurationFieldCode(
            WorkflowDesignerMcpActivityConfigurationFieldSemantic semantic)
        {
            if (!Enum.IsDefined(
                    typeof(WorkflowDesignerMcpActivityConfigurationFieldSemantic),
                    semantic))
            {
                throw new ArgumentOutOfRangeException(nameof(semantic));
            }
            // Concatenation calls the enum's ToString. For example, the Url member gives
            // "activityConfiguration.Url". Renaming an enum member changes the code that is
            // produced.
            return "activityConfiguration." + semantic;
        }

        /// <summary>
        /// Returns true only when the whole field-update request is well formed, and on failure
        /// puts a message in error. The checks run in order: envelope and references, FileHeader
        /// bindings, the typed value slot with its byte limit, then the extra DisplayNameIntent or
        /// Url rules. Each stage runs only if the one before it passed.
        /// </summary>
        public static bool IsValidActivityConfigurationFieldUpdateInput(
            WorkflowDesignerMcpActivityConfigurationFieldUpdateInput? input,
            out string error)
        {
            // The out parameter has to be assigned on every path, so it starts empty and is
            // overwritten only when a check fails.
            error = string.Empty;
            var value = input?.NewValue;
            // These are the envelope checks. The schema version must be exactly 1, and the three
            // references must be "wd_" opaque references. The inspection fingerprint must use the
            // "inspfp1_" prefix and the field fingerprint the "acffp1_" prefix. Both enums must be
            // defined. Withheld and TemplateReference kinds are refused outright, so this path
            // cannot set them.
            if (input == null ||
                input.SchemaVersion != 1 ||
                !IsActivityConfigurationOpaqueReference(input.InspectionOpaqueReference) ||
                !IsActivityConfigurationFingerprint(input.InspectionFingerprint, "inspfp1_") ||
                !IsActivityConfigurationOpaqueReference(input.ActivityOpaqueReference) ||
                !IsActivityConfigurationOpaqueReference(input.FieldOpaqueReference) ||
                !IsActivityConfigurationFingerprint(input.FieldFingerprint, "acffp1_") ||
                !Enum.IsDefined(
                    typeof(WorkflowDesignerMcpActivityConfigurationFieldSemantic),
                    input.FieldSemantic) ||
                value == null ||
                !Enum.IsDefined(
                    typeof(WorkflowDesignerMcpActivityConfigurationValueKind),
                    value.Kind) ||
                value.Kind == WorkflowDesignerMcpActivityConfigurationValueKind.Withheld ||
                value.Kind == WorkflowDesignerMcpActivityConfigurationValueKind.TemplateReference)
            {
                error = "The typed activity configuration field update is invalid.";
                return false;
            }

            // A null TextValue is treated as empty for the binding and size checks below. Every
            // typed branch still requires TextValue to be non-null, so a caller must send an empty
            // string rather than null. Cloning the value turns null into empty, so a cloned value
            // passes that part of the check.
            var text = value.TextValue ?? string.Empty;
            // Bindings are checked before the value slot. A FileHeader request with bad ranges
            // therefore gets the binding-specific message, and the typed check does not run.
            if (!IsValidFileHeaderBindings(input.FieldSemantic, value, text))
            {
                error = "FileHeader bindings require bounded, nonoverlapping text ranges and exactly one inspected message-field or workflow-variable authority.";
                return false;
            }

            // Sets the UTF-8 byte limit. CustomParameter values and FileHeader text get 4096
            // bytes, and every other text field gets 16384. For example, a 5000-byte SqlQuery Text
            // value passes this limit, while the same text sent as a FileHeader fails it.
            var maximumBytes = value.Kind == WorkflowDesignerMcpActivityConfigurationValueKind.CustomParameter
                ? 4096
                : input.FieldSemantic == WorkflowDesignerMcpActivityConfigurationFieldSemantic.FileHeader
                    ? 4096
                    : 16384;
            // Each kind may fill only its own slot, and all the other slots must hold their
            // defaults: empty text, 0, false, enum code 0 and no collection mutation. A Boolean
            // value may hold either true or false. An Integer value is stored wider than int, so
            // it must also fall within the int range. Any kind not listed falls to false.
            var isTypedSetterValid = value.Kind switch
            {
                WorkflowDesignerMcpActivityConfigurationValueKind.Text or
                WorkflowDesignerMcpActivityConfigurationValueKind.CustomParameter =>
                    value.TextValue is not null &&
                    Encoding.UTF8.GetByteCount(text) <= maximumBytes &&
                    IsValidActivityConfigurationText(input.FieldSemantic, text) &&
                    value.IntegerValue == 0 &&
                    value.BooleanValue == false &&
                    (int)value.EnumCode == 0 &&
                    value.CollectionMutation is null,
                WorkflowDesignerMcpActivityConfigurationValueKind.Integer =>
                    value.TextValue is not null &&
                    text.Length == 0 &&
                    value.IntegerValue >= int.MinValue &&
                    value.IntegerValue <= int.MaxValue &&
                    value.BooleanValue == false &&
                    (int)value.EnumCode == 0 &&
                    value.CollectionMutation is null,
                WorkflowDesignerMcpActivityConfigurationValueKind.Boolean =>
                    value.TextValue is not null &&
                    text.Length == 0 &&
                    value.IntegerValue == 0 &&
                    (int)value.EnumCode == 0 &&
                    value.CollectionMutation is null,
                WorkflowDesignerMcpActivityConfigurationValueKind.Enum =>
                    value.TextValue is not null &&
                    text.Length == 0 &&
                    value.IntegerValue == 0 &&
                    value.BooleanValue == false &&
                    Enum.IsDefined(
                        typeof(WorkflowDesignerMcpActivityConfigurationEnumCode),
                        value.EnumCode) &&
                    value.CollectionMutation is null,
                WorkflowDesignerMcpActivityConfigurationValueKind.StructuredCollection =>
                    value.TextValue is not null &&
                    text.Length == 0 &&
                    value.IntegerValue == 0 &&
                    value.BooleanValue == false &&
                    (int)value.EnumCode == 0 &&
                    IsValidActivityCollectionMutation(value.CollectionMutation),
                _ => false
            };
            // A DisplayNameIntent must also be trimmed, free of control characters and at most 200
            // characters. An empty name is still accepted here.
            if (isTypedSetterValid &&
                input.FieldSemantic ==
                    WorkflowDesignerMcpActivityConfigurationFieldSemantic.DisplayNameIntent)
            {
                isTypedSetterValid = IsCanonicalActivityDisplayNameIntent(text);
            }
            // A Url must be non-blank and trimmed. Only the character and size rules are applied;
            // the text is not parsed as a URI.
            if (isTypedSetterValid &&
                input.FieldSemantic == WorkflowDesignerMcpActivityConfigurationFieldSemantic.Url)
            {
                isTypedSetterValid = IsCanonicalActivityConfigurationUrl(text);
            }
            // A failure in the typed setter gets a FileHeader-specific hint for header fields and
            // a general message for all others. The returned flag is the same either way.
            if (!isTypedSetterValid)
            {
                error = input.FieldSemantic ==
                    WorkflowDesignerMcpActivityConfigurationFieldSemantic.FileHeader
                    ? "FileHeader must be bounded CSV/Text File Writer header text, at most 4096 UTF-8 bytes, with no control character; use HeaderBindings for new expressions."
                    : "The typed activity configuration value is invalid.";
            }
            return isTypedSetterValid;
        }

        /// <summary>
        /// An opaque reference is non-blank, at most 192 characters and starts with "wd_". After
        /// that it may hold only letters, digits, '_' and '-'. char.IsLetterOrDigit accepts
        /// non-ASCII letters and digits too.
        /// </summary>
        private static bool IsActivityConfigurationOpaqueReference(string value) =>
            !string.IsNullOrWhiteSpace(value) &&
            value.Length <= 192 &&
            value.StartsWith("wd_", StringComparison.Ordinal) &&
            value.All(character =>
                char.IsLetterOrDigit(character) || character == '_' || character == '-');

        /// <summary>
        /// Checks FileHeader header bindings. Each binding marks a range of the header text that is
        /// filled from exactly one source: an inspected message field or a fingerprinted workflow
        /// variable. The ranges must not overlap, must fit inside the text and must not split a
        /// surrogate pair.
        /// </summary>
        private static bool IsValidFileHeaderBindings(
            WorkflowDesignerMcpActivityConfigurationFieldSemantic semantic,
            WorkflowDesignerMcpActivityConfigurationValue value,
            string text)
        {
            // Null and empty binding arrays mean the same thing: no bindings. In that case every
            // semantic and kind passes.
            var bindings = value.HeaderBindings ?? Array.Empty<WorkflowDesignerMcpFileHeaderBinding>();
            if (bindings.Length == 0)
            {
                return true;
            }
            // Bindings are allowed only on a FileHeader field whose value is Text, and at most 64
            // of them.
            if (semantic != WorkflowDesignerMcpActivityConfigurationFieldSemantic.FileHeader ||
                value.Kind != WorkflowDesignerMcpActivityConfigurationValueKind.Text ||
                bindings.Length > 64)
            {
                return false;
            }
            // These hold the start and end of the previous range in start order. The end is
            // exclusive. Both begin at -1, so the first binding cannot fail against them.
            var previousStart = -1;
            var previousEnd = -1;
            // Bindings are sorted by Start, so they may arrive in any order. Null entries sort
            // first with the key -1 and are then refused by the null check.
            foreach (var binding in bindings.OrderBy(item => item?.Start ?? -1))
            {
                // Each range must fit in the text. Equal starts are refused, which includes two
                // zero-length bindings at one offset. A range may begin exactly where the previous
                // one ends. For example, on "ID,Name" (7 characters), ranges (0,2) and (2,5) pass,
                // but (0,3) and (2,5) overlap and fail.
                if (binding == null ||
                    binding.Start < 0 ||
                    binding.Start > text.Length ||
                    binding.Length < 0 ||
                    binding.Length > text.Length - binding.Start ||
                    binding.Start <= previousStart ||
                    binding.Start < previousEnd ||
                    SplitsFileHeaderSurrogatePair(text, binding.Start) ||
                    SplitsFileHeaderSurrogatePair(text, binding.Start + binding.Length))
                {
                    return false;
                }
                // A variable source counts only when both its reference and its "varfp1_"
                // fingerprint are valid. A message source needs only a valid reference.
                var hasMessageSource = IsActivityConfigurationOpaqueReference(
                    binding.SourceFieldOpaqueReference);
                var hasVariableSource =
                    IsActivityConfigurationOpaqueReference(
                        binding.WorkflowVariableOpaqueReference) &&
                    IsActivityConfigurationFingerprint(
                        binding.WorkflowVariableFingerprint,
                        "varfp1_");
                // Exactly one source must be valid, and the fields of the other source must be
                // empty. For example, a valid message reference plus a leftover variable
                // fingerprint fails. A formatter, if present, must render; only whether it
                // succeeds is used.
                if (hasMessageSource == hasVariableSource ||
                    hasMessageSource &&
                        (!string.IsNullOrEmpty(binding.WorkflowVariableOpaqueReference) ||
                        !string.IsNullOrEmpty(binding.WorkflowVariableFingerprint)) ||
                    hasVariableSource &&
                        !string.IsNullOrEmpty(binding.SourceFieldOpaqueReference) ||
                    binding.Formatter is not null &&
                        !WorkflowDesignerMcpTemplateSemantics.TryRenderFormatter(
                            binding.Formatter,
                            out _,
                            out _,
                            out _))
                {
                    return false;
                }
                // The exclusive end is recorded here so the next binding in start order can be
                // tested for overlap.
                previousStart = binding.Start;
                previousEnd = binding.Start + binding.Length;
            }
            return true;
        }

        /// <summary>
        /// Reports whether an offset falls between the two halves of a surrogate pair. For example,
        /// in "a" followed by one emoji (three UTF-16 units), offset 2 splits the pair, while
        /// offsets 0, 1 and 3 do not.
        /// </summary>
        private static bool SplitsFileHeaderSurrogatePair(string text, int offset) =>
            offset > 0 &&
            offset < text.Length &&
            char.IsHighSurrogate(text[offset - 1]) &&
            char.IsLowSurrogate(text[offset]);

        /// <summary>
        /// A fingerprint is the given prefix followed by exactly 64 hex digits, upper or lower
        /// case. With the "inspfp1_" prefix (8 characters), that makes a fixed length of 72.
        /// </summary>
        private static bool IsActivityConfigurationFingerprint(string value, string prefix) =>
            !string.IsNullOrWhiteSpace(value) &&
            value.Length == prefix.Length + 64 &&
            value.StartsWith(prefix, StringComparison.Ordinal) &&
            value.Substring(prefix.Length).All(Uri.IsHexDigit);

        /// <summary>
        /// A mutation is valid when its action is defined and its Name is non-blank, trimmed, at
        /// most 256 characters and free of control characters. NewName must be non-empty for Rename
        /// and empty for every other action. Initialize is allowed only on AddOrUpdate. Target
        /// reference and target fingerprint must both be empty or both be set. A source field needs
        /// a target and excludes a literal. A formatter needs AddOrUpdate plus a source field.
        /// Actions other than AddOrUpdate must carry no literal and no source field.
        /// </summary>
        public static bool IsValidActivityCollectionMutation(
            WorkflowDesignerMcpActivityCollectionMutation? mutation) =>
            mutation is not null &&
            Enum.IsDefined(
                typeof(WorkflowDesignerMcpActivityCollectionMutationAction),
                mutation.Action) &&
            !string.IsNullOrWhiteSpace(mutation.Name) &&
            mutation.Name == mutation.Name.Trim() &&
            mutation.Name.Length <= 256 &&
            !mutation.Name.Any(char.IsControl) &&
            mutation.NewName is not null &&
            mutation.NewName.Length <= 256 &&
            !mutation.NewName.Any(char.IsControl) &&
            mutation.NewName == mutation.NewName.Trim() &&
            (mutation.Action == WorkflowDesignerMcpActivityCollectionMutationAction.Rename
                ? !string.IsNullOrWhiteSpace(mutation.NewName)
                : mutation.NewName.Length == 0) &&
            ((mutation.Initialize is null ||
                mutation.Action ==
                    WorkflowDesignerMcpActivityCollectionMutationAction.AddOrUpdate) &&
                mutation.LiteralValue is not null &&
                mutation.SourceFieldOpaqueReference is not null &&
                mutation.TargetOpaqueReference is not null &&
                mutation.TargetFingerprint is not null &&
                Encoding.UTF8.GetByteCount(mutation.LiteralValue) <= 4096 &&
                !mutation.LiteralValue.Any(char.IsControl) &&
                mutation.SourceFieldOpaqueReference.Length <= 192 &&
                !mutation.SourceFieldOpaqueReference.Any(char.IsControl) &&
                mutation.TargetOpaqueReference.Length <= 192 &&
                !mutation.TargetOpaqueReference.Any(char.IsControl) &&
                mutation.TargetFingerprint.Length <= 128 &&
                !mutation.TargetFingerprint.Any(char.IsControl) &&
                mutation.TargetOpaqueReference.Length == 0 ==
                (mutation.TargetFingerprint.Length == 0) &&
                (mutation.SourceFieldOpaqueReference.Length == 0 ||
                    mutation.TargetOpaqueReference.Length != 0) &&
                (mutation.SourceFieldOpaqueReference.Length == 0 ||
                    mutation.LiteralValue.Length == 0) &&
                (mutation.Formatter is null ||
                    mutation.Action ==
                        WorkflowDesignerMcpActivityCollectionMutationAction.AddOrUpdate &&
                    mutation.SourceFieldOpaqueReference.Length != 0 &&
                    WorkflowDesignerMcpTemplateSemantics.TryRenderFormatter(
                        mutation.Formatter,
                        out _,
                        out _,
                        out _))) &&
            (mutation.Action ==
                    WorkflowDesignerMcpActivityCollectionMutationAction.AddOrUpdate ||
                mutation.LiteralValue.Length == 0 &&
                mutation.SourceFieldOpaqueReference.Length == 0);

        /// <summary>
        /// Lists the MLLP sender field codes in a fixed order. Display name comes first only when
        /// requested. The codes match what GetMllpSenderSettingFieldCode returns for each property.
        /// </summary>
        public static string[] CreateMllpSenderConfigurationFieldCodes(
            bool includeDisplayName = false) =>
            includeDisplayName
                ? ["displayName", "server", "port", "tls", "keepConnectionOpen",
                    "timeoutSeconds", "encoding", "responseMode"]
                : ["server", "port", "tls", "keepConnectionOpen", "timeoutSeconds", "encoding",
                    "responseMode"];

        /// <summary>
        /// Maps each MLLP sender property to its field code. Some codes differ from the property
        /// names: Host becomes "server" and UseTls becomes "tls". Values that are not listed throw
        /// instead of producing a code.
        /// </summary>
        public static string GetMllpSenderSettingFieldCode(
            WorkflowDesignerMcpMllpSenderSettingProperty property) => property switch
            {
                WorkflowDesignerMcpMllpSenderSettingProperty.DisplayName => "displayName",
                WorkflowDesignerMcpMllpSenderSettingProperty.Host => "server",
                WorkflowDesignerMcpMllpSenderSettingProperty.Port => "port",
                WorkflowDesignerMcpMllpSenderSettingProperty.UseTls => "tls",
                WorkflowDesignerMcpMllpSenderSettingProperty.KeepConnectionOpen => "keepConnectionOpen",
                WorkflowDesignerMcpMllpSenderSettingProperty.TimeoutSeconds => "timeoutSeconds",
                WorkflowDesignerMcpMllpSenderSettingProperty.Encoding => "encoding",
                WorkflowDesignerMcpMllpSenderSettingProperty.ResponseMode => "responseMode",
                _ => throw new ArgumentOutOfRangeException(nameof(property))
            };

        /// <summary>
        /// Accepts a single-property MLLP update only if it sets just the slot that belongs to its
        /// property. Every other slot must hold its default: empty or null string, 0, false, Utf8
        /// or Wait.
        /// </summary>
        public static bool IsClosedMllpSenderSettingUpdate(
            WorkflowDesignerMcpMllpSenderSettingUpdate update)
        {
            if (update is null ||
                !Enum.IsDefined(
                    typeof(WorkflowDesignerMcpMllpSenderSettingProperty),
                    update.Property))
            {
                return false;
            }
            // These flags record which slots are untouched. Each case below requires every flag
            // except the one for its own slot.
            var stringIsDefault = string.IsNullOrEmpty(update.StringValue);
            var integerIsDefault = update.IntegerValue == 0;
            var booleanIsDefault = update.BooleanValue == false;
            var encodingIsDefault = update.EncodingValue == WorkflowDesignerMcpMllpEncoding.Utf8;
            var responseModeIsDefault = update.ResponseModeValue ==
                WorkflowDesignerMcpMllpResponseMode.Wait;
            // The property was checked against the enum above, so default is reached only by enum
            // members that have no case here. Such members are refused.
            switch (update.Property)
            {
                // A display name may be cleared. The empty string passes the canonical
                // display-name check, so stringIsDefault is not required here.
                case WorkflowDesignerMcpMllpSenderSettingProperty.DisplayName:
                    return integerIsDefault &&
                        booleanIsDefault &&
                        encodingIsDefault &&
                        responseModeIsDefault &&
                        IsCanonicalActivityDisplayNameIntent(update.StringValue);
                // A host must be present and pass the canonical host rules that DICOM hosts also
                // use.
                case WorkflowDesignerMcpMllpSenderSettingProperty.Host:
                    return stringIsDefault == false &&
                        integerIsDefault &&
                        booleanIsDefault &&
                        encodingIsDefault &&
                        responseModeIsDefault &&
                        IsCanonicalMllpSenderHost(update.StringValue);
                // A port must be from 1 to 65535. Zero is refused, and this is also the only way
                // the integer slot may be non-zero.
                case WorkflowDesignerMcpMllpSenderSettingProperty.Port:
                    return stringIsDefault &&
                        update.IntegerValue >= 1 &&
                        update.IntegerValue <= 65535 &&
                        booleanIsDefault &&
                        encodingIsDefault &&
                        responseModeIsDefault;
                // These two properties carry their value in BooleanValue, so both true and false
                // are accepted.
                case WorkflowDesignerMcpMllpSenderSettingProperty.UseTls:
                case WorkflowDesignerMcpMllpSenderSettingProperty.KeepConnectionOpen:
                    return stringIsDefault &&
                        integerIsDefault &&
                        encodingIsDefault &&
                        responseModeIsDefault;
                // A timeout of zero is allowed. The upper bound is 65536 inclusive.
                case WorkflowDesignerMcpMllpSenderSettingProperty.TimeoutSeconds:
                    return stringIsDefault &&
                        update.IntegerValue >= 0 &&
                        update.IntegerValue <= 65536 &&
                        booleanIsDefault &&
                        encodingIsDefault &&
                        responseModeIsDefault;
                // The encoding slot is free here and may hold any defined member. Utf8 is accepted
                // even though it is also the default.
                case WorkflowDesignerMcpMllpSenderSettingProperty.Encoding:
                    return stringIsDefault &&
                        integerIsDefault &&
                        booleanIsDefault &&
                        responseModeIsDefault &&
                        Enum.IsDefined(
                            typeof(WorkflowDesignerMcpMllpEncoding),
                            update.EncodingValue);
                // Same rule as Encoding, applied to the response-mode slot. Wait is both valid and
                // the default.
                case WorkflowDesignerMcpMllpSenderSettingProperty.ResponseMode:
                    return stringIsDefault &&
                        integerIsDefault &&
                        booleanIsDefault &&
                        encodingIsDefault &&
                        Enum.IsDefined(
                            typeof(WorkflowDesignerMcpMllpResponseMode),
                            update.ResponseModeValue);
                default:
                    return false;
            }
        }

        /// <summary>
        /// A display name may be empty, null (read as empty), or up to 200 UTF-16 characters. It
        /// must have no leading or trailing whitespace and no control characters.
        /// </summary>
        public static bool IsCanonicalActivityDisplayNameIntent(string? value)
        {
            var text = value ?? string.Empty;
            return text.Length <= 200 &&
                text == text.Trim() &&
                text.All(character => !char.IsControl(character));
        }

        /// <summary>
        /// Refuses blank or padded text, anything over 16384 UTF-8 bytes and any control character.
        /// A multi-byte character counts for its full encoded size.
        /// </summary>
        public static bool IsCanonicalActivityConfigurationUrl(string? value)
        {
            var text = value ?? string.Empty;
            return string.IsNullOrWhiteSpace(text) == false &&
                text == text.Trim() &&
                Encoding.UTF8.GetByteCount(text) <= 16384 &&
                text.All(character => !char.IsControl(character));
        }

        /// <summary>
        /// A header literal follows the header-text rules and must not contain "${". This keeps a
        /// new expression from being written as plain text.
        /// </summary>
        public static bool IsCanonicalFileWriterHeaderLiteral(string? value)
        {
            var text = value ?? string.Empty;
            return IsCanonicalFileWriterHeaderText(text) &&
                text.IndexOf("${", StringComparison.Ordinal) < 0;
        }

        /// <summary>
        /// Header text may be empty. It is limited to 4096 UTF-8 bytes with no control characters,
        /// so tabs and line breaks are refused.
        /// </summary>
        public static bool IsCanonicalFileWriterHeaderText(string? value)
        {
            var text = value ?? string.Empty;
            return Encoding.UTF8.GetByteCount(text) <= 4096 &&
                text.All(character => !char.IsControl(character));
        }

        /// <summary>
        /// Lists the timer receiver field codes in a fixed order.
        /// </summary>
        public static string[] CreateTimerReceiverConfigurationFieldCodes() => new[]
        {
            "intervalSeconds",
            "stopAfterProcessing",
            "iterations",
            "filterIfAnyActivityIsFiltered"
        };

        /// <summary>
        /// Lists the DICOM sender field codes in a fixed order.
        /// </summary>
        public static string[] CreateDicomSenderConfigurationFieldCodes() => new[]
        {
            "remoteHost",
            "remotePort",
            "remoteAeTitle",
            "ourAeTitle",
            "messageType"
        };

        /// <summary>
        /// The database sender exposes only its connection reference field code.
        /// </summary>
        public static string[] CreateDatabaseSenderConnectionReferenceFieldCodes() => new[]
        {
            "connectionReference"
        };

        /// <summary>
        /// Adds "template.whole" after "messageType" only when the template is being replaced.
        /// </summary>
        public static string[] CreateMessageTypeConfigurationFieldCodes(
            bool includeTemplateReplacement = false) =>
            includeTemplateReplacement
                ? new[] { "messageType", "template.whole" }
                : new[] { "messageType" };

        /// <summary>
        /// Accepts a host only in one canonical spelling: an IPv4 or IPv6 address exactly as
        /// IPAddress formats it, or a lowercase ASCII DNS name. Bracketed, scoped, padded and
        /// expression-bearing forms are refused.
        /// </summary>
        public static bool IsCanonicalMllpSenderHost(string? host)
        {
            // The first checks refuse blank or untrimmed hosts, hosts over 255 characters, "${"
            // expressions, '%' (used for IPv6 zone indexes) and any whitespace or control
            // character.
            if (string.IsNullOrWhiteSpace(host) ||
                host!.Length > 255 ||
                host != host.Trim() ||
                host.Contains("${") ||
                host.Contains("%") ||
                host.Any(character => char.IsControl(character) || char.IsWhiteSpace(character)))
            {
                return false;
            }
            // Bracketed IPv6 literals such as "[::1]" are refused. Only the bare address form is
            // accepted.
            if (host[0] == '[' || host[host.Length - 1] == ']')
            {
                return false;
            }
            // The address must round-trip exactly. For example, "2001:db8::1" passes, but
            // "2001:DB8::1" fails because IPAddress formats IPv6 in lower case.
            if (IPAddress.TryParse(host, out var address))
            {
                return (address.AddressFamily == AddressFamily.InterNetwork ||
                        address.AddressFamily == AddressFamily.InterNetworkV6) &&
                    string.Equals(host, address.ToString(), StringComparison.Ordinal);
            }
            if (host.Contains(":") || host.All(character =>
                    (character >= '0' && character <= '9') || character == '.'))
            {
                return false;
            }
            // Splits the name into labels. Each label must be 1 to 63 characters, begin and end
            // with a lowercase letter or digit, and contain only those characters and '-'. The
            // whole name may be at most 253 characters. A trailing dot leaves an empty label and
            // fails, and "Example.com" fails because it has an uppercase letter.
            var labels = host.Split('.');
            return host.Length <= 253 &&
                labels.All(label =>
                    label.Length > 0 &&
                    label.Length <= 63 &&
                    IsAsciiLowerLetterOrDigit(label[0]) &&
                    IsAsciiLowerLetterOrDigit(label[label.Length - 1]) &&
                    label.All(character =>
                        IsAsciiLowerLetterOrDigit(character) || character == '-'));
        }

        /// <summary>
        /// DICOM remote hosts follow exactly the same canonical rules as MLLP hosts.
        /// </summary>
        public static bool IsCanonicalDicomRemoteHost(string? host) =>
            IsCanonicalMllpSenderHost(host);

        /// <summary>
        /// Mapping paths use the transformer's message-path check without further rules.
        /// </summary>
        public static bool IsCanonicalMappingPath(string? path) =>
            WorkflowDesignerMcpTransformerSemantics.IsValidMessagePath(path);

        /// <summary>
        /// Parses a dry-run HL7 path of the form SEG-field[.component[.subcomponent]]. For example,
        /// "PID-5.1" gives segment "PID", field 5, component 1 and no subcomponent. On failure,
        /// every output keeps the defaults set at the start.
        /// </summary>
        public static bool TryParseMcpDryRunHl7PathV1(
            string? path,
            out string segmentCode,
            out int field,
            out int? component,
            out int? subcomponent)
        {
            // The out parameters are reset before any check, so a caller that ignores the return
            // value sees empty or zero values rather than partial results.
            segmentCode = string.Empty;
            field = 0;
            component = null;
            subcomponent = null;
            // The whole path is capped at 64 characters before any parsing.
            if (string.IsNullOrEmpty(path) || path!.Length > 64)
            {
                return false;
            }
            // Exactly one dash is allowed, and it must sit at index 3. This rules out two-letter
            // segment codes and extra dashes.
            var dash = path.IndexOf('-');
            if (dash != 3 || path.LastIndexOf('-') != dash)
            {
                return false;
            }
            // The segment code is three characters, each an uppercase ASCII letter or a digit.
            // "pid" is refused.
            var candidateSegment = path.Substring(0, dash);
            if (candidateSegment.Length != 3 ||
                candidateSegment.Any(character =>
                    (character < 'A' || character > 'Z') &&
                    (character < '0' || character > '9')))
            {
                return false;
            }
            // The part after the dash holds between one and three dot-separated numbers. A
            // trailing dot leaves an empty part, which then fails to parse.
            var rawCoordinates = path.Substring(dash + 1).Split('.');
            if (rawCoordinates.Length < 1 || rawCoordinates.Length > 3)
            {
                return false;
            }
            // Slots that are not filled stay 0. They are not read back, because the outputs check
            // rawCoordinates.Length.
            var coordinates = new int[3];
            for (var index = 0; index < rawCoordinates.Length; index++)
            {
                // Each number must be from 1 to 999 in plain decimal. NumberStyles.None refuses
                // signs and whitespace, and the round-trip comparison refuses leading zeros: "05"
                // parses to 5 but formats as "5", so "PID-05" fails.
                if (!int.TryParse(
                        rawCoordinates[index],
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out var value) ||
                    value < 1 ||
                    value > 999 ||
                    !string.Equals(
                        value.ToString(CultureInfo.InvariantCulture),
                        rawCoordinates[index],
                        StringComparison.Ordinal))
                {
                    return false;
                }
                coordinates[index] = value;
            }
            // MSH-1 and MSH-2 cannot take a component or subcomponent. For example, "MSH-2.1"
            // fails, while "MSH-2" and "MSH-9.1" pass.
            if (string.Equals(candidateSegment, "MSH", StringComparison.Ordinal) &&
                coordinates[0] <= 2 &&
                rawCoordinates.Length > 1)
            {
                return false;
            }
            // All checks have passed, so the outputs are filled. Missing levels are reported as
            // null rather than 0.
            segmentCode = candidateSegment;
            field = coordinates[0];
            component = rawCoordinates.Length > 1 ? coordinates[1] : null;
            subcomponent = rawCoordinates.Length > 2 ? coordinates[2] : null;
            return true;
        }

        /// <summary>
        /// Character rules for Text and CustomParameter values, chosen by field semantic. The size
        /// limit is applied separately by the caller.
        /// </summary>
        private static bool IsValidActivityConfigurationText(
            WorkflowDesignerMcpActivityConfigurationFieldSemantic semantic,
            string value)
        {
            if (semantic ==
                WorkflowDesignerMcpActivityConfigurationFieldSemantic.FileHeader)
            {
                return IsCanonicalFileWriterHeaderText(value);
            }
            // The SQL, trace and code semantics hold multi-line text, so only these semantics may
            // contain CR, LF and TAB.
            var isSql = semantic ==
                    WorkflowDesignerMcpActivityConfigurationFieldSemantic.SqlQuery ||
                semantic ==
                    WorkflowDesignerMcpActivityConfigurationFieldSemantic.
                        PostExecutionSqlQuery ||
                semantic ==
                    WorkflowDesignerMcpActivityConfigurationFieldSemantic.TraceCode ||
                semantic ==
                    WorkflowDesignerMcpActivityConfigurationFieldSemantic.Code;
            // Every other control character is refused for every semantic. All other semantics
            // refuse line breaks and tabs too.
            return (value ?? string.Empty).All(
                character => !char.IsControl(character) ||
                    isSql && (character == '\r' || character == '\n' || character == '\t'));
        }

        /// <summary>
        /// A canonical variable name is a referenceable name that is also an ASCII identifier: a
        /// letter or '_' first, then letters, digits or '_'. For example, "patient_id" passes,
        /// while "2nd" and "Patient Name" fail even though both are referenceable.
        /// </summary>
        public static bool IsCanonicalWorkflowVariableName(string? name)
        {
            if (!IsReferenceableWorkflowVariableName(name) ||
                name![0] is not ('_' or (>= 'A' and <= 'Z') or (>= 'a' and <= 'z')) ||
                name.Skip(1).Any(character =>
                    character is not ('_'
                        or (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9'))))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// A referenceable name is non-blank, trimmed and at most 200 characters. It uses only
        /// printable ASCII from space to '~', excluding '$', '{' and '}', and is not one of the
        /// reserved names.
        /// </summary>
        public static bool IsReferenceableWorkflowVariableName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name) ||
                name!.Length > 200 ||
                name != name.Trim() ||
                name.Any(character =>
                    character < ' ' || character > '~' ||
                    character == '$' || character == '{' || character == '}'))
            {
                return false;
            }
            // Uses a case-insensitive match, so "messageid" is refused as a reserved name just
            // like "MessageID".
            return !ReservedWorkflowVariableNames.Contains(
                name,
                StringComparer.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// An AE title is non-blank, trimmed and at most 16 ASCII characters. Control characters,
        /// backslash (DICOM's value separator), braces and '$' are refused.
        /// </summary>
        public static bool IsCanonicalDicomAeTitle(string? value) =>
            !string.IsNullOrWhiteSpace(value) &&
            value!.Length <= 16 &&
            value == value.Trim() &&
            value.All(character =>
                character <= sbyte.MaxValue &&
                !char.IsControl(character) &&
                character != '\\' &&
                character != '{' &&
                character != '}' &&
                character != '$');

        /// <summary>
        /// Only ASCII 'a' to 'z' and '0' to '9' count. Uppercase and non-ASCII letters are
        /// excluded, which is what keeps host labels lowercase.
        /// </summary>
        private static bool IsAsciiLowerLetterOrDigit(char character) =>
            (character >= 'a' && character <= 'z') || (character >= '0' && character <= '9');

        /// <summary>
        /// Each Clone overload returns null for null input. Otherwise it builds a new object,
        /// copies scalar and enum members, turns null strings into empty strings and clones nested
        /// request objects through the matching overload.
        /// </summary>
        public static WorkflowDesignerMcpInspectionReceipt? Clone(
            WorkflowDesignerMcpInspectionReceipt? source) => source is null
                ? null
                : new WorkflowDesignerMcpInspectionReceipt
                {
                    SchemaVersion = source.SchemaVersion,
                    OpaqueReference = source.OpaqueReference ?? string.Empty,
                    Fingerprint = source.Fingerprint ?? string.Empty,
                    SessionVersion = source.SessionVersion,
                    MutationPreparationAvailable = source.MutationPreparationAvailable
                };

        /// <summary>
        /// The activity type and initial message type are enums, so they are copied as is. Only the
        /// reference and fingerprint strings are normalized.
        /// </summary>
        public static WorkflowDesignerMcpActivityCreateInput? Clone(
            WorkflowDesignerMcpActivityCreateInput? source) => source is null
                ? null
                : new WorkflowDesignerMcpActivityCreateInput
                {
                    SchemaVersion = source.SchemaVersion,
                    InspectionOpaqueReference = source.InspectionOpaqueReference ?? string.Empty,
                    InspectionFingerprint = source.InspectionFingerprint ?? string.Empty,
                    AnchorActivityOpaqueReference =
                        source.AnchorActivityOpaqueReference ?? string.Empty,
                    ActivityType = source.ActivityType,
                    InitialMessageType = source.InitialMessageType,
                    CustomDeclarationOpaqueReference =
                        source.CustomDeclarationOpaqueReference ?? string.Empty,
                    CustomDeclarationFingerprint =
                        source.CustomDeclarationFingerprint ?? string.Empty
                };

        /// <summary>
        /// The enabled flag is copied as is, whether true or false.
        /// </summary>
        public static WorkflowDesignerMcpActivityEnabledInput? Clone(
            WorkflowDesignerMcpActivityEnabledInput? source) => source is null
                ? null
                : new WorkflowDesignerMcpActivityEnabledInput
                {
                    SchemaVersion = source.SchemaVersion,
                    InspectionOpaqueReference = source.InspectionOpaqueReference ?? string.Empty,
                    InspectionFingerprint = source.InspectionFingerprint ?? string.Empty,
                    ActivityOpaqueReference = source.ActivityOpaqueReference ?? string.Empty,
                    Enabled = source.Enabled
                };

        /// <summary>
        /// Both the moved activity and the anchor it moves after are normalized to non-null
        /// strings.
        /// </summary>
        public static WorkflowDesignerMcpActivityMoveAfterInput? Clone(
            WorkflowDesignerMcpActivityMoveAfterInput? source) => source is null
                ? null
                : new WorkflowDesignerMcpActivityMoveAfterInput
                {
                    SchemaVersion = source.SchemaVersion,
                    InspectionOpaqueReference = source.InspectionOpaqueReference ?? string.Empty,
                    InspectionFingerprint = source.InspectionFingerprint ?? string.Empty,
                    ActivityOpaqueReference = source.ActivityOpaqueReference ?? string.Empty,
                    AfterActivityOpaqueReference =
                        source.AfterActivityOpaqueReference ?? string.Empty
                };

        /// <summary>
        /// Only references are copied; a delete request holds no other payload.
        /// </summary>
        public static WorkflowDesignerMcpActivityDeleteInput? Clone(
            WorkflowDesignerMcpActivityDeleteInput? source) => source is null
                ? null
                : new WorkflowDesignerMcpActivityDeleteInput
                {
                    SchemaVersion = source.SchemaVersion,
                    InspectionOpaqueReference = source.InspectionOpaqueReference ?? string.Empty,
                    InspectionFingerprint = source.InspectionFingerprint ?? string.Empty,
                    ActivityOpaqueReference = source.ActivityOpaqueReference ?? string.Empty
                };

        /// <summary>
        /// The nested configuration field update is cloned through its own overload, so a null
        /// update stays null. A missing replacement template becomes empty text.
        /// </summary>
        public static WorkflowDesignerMcpActivityMessageTypeInput? Clone(
            WorkflowDesignerMcpActivityMessageTypeInput? source) => source is null
                ? null
                : new WorkflowDesignerMcpActivityMessageTypeInput
                {
                    SchemaVersion = source.SchemaVersion,
                    InspectionOpaqueReference = source.InspectionOpaqueReference ?? string.Empty,
                    InspectionFingerprint = source.InspectionFingerprint ?? string.Empty,
                    ActivityOpaqueReference = source.ActivityOpaqueReference ?? string.Empty,
                    MessageType = source.MessageType,
                    ReplaceTemplate = source.ReplaceTemplate,
                    TemplateSlotOpaqueReference =
                        source.TemplateSlotOpaqueReference ?? string.Empty,
                    TemplateSlotFingerprint = source.TemplateSlotFingerprint ?? string.Empty,
                    ReplacementTemplate = source.ReplacementTemplate ?? string.Empty,
                    ConfigurationFieldUpdate = Clone(source.ConfigurationFieldUpdate)
                };

        /// <summary>
        /// The new value is cloned deeply through the value overload, so changing the copy's
        /// bindings or mutation leaves the source untouched.
        /// </summary>
        public static WorkflowDesignerMcpActivityConfigurationFieldUpdateInput? Clone(
            WorkflowDesignerMcpActivityConfigurationFieldUpdateInput? source) => source is null
                ? null
                : new WorkflowDesignerMcpActivityConfigurationFieldUpdateInput
                {
                    SchemaVersion = source.SchemaVersion,
                    InspectionOpaqueReference = source.InspectionOpaqueReference ?? string.Empty,
                    InspectionFingerprint = source.InspectionFingerprint ?? string.Empty,
                    ActivityOpaqueReference = source.ActivityOpaqueReference ?? string.Empty,
                    FieldOpaqueReference = source.FieldOpaqueReference ?? string.Empty,
                    FieldFingerprint = source.FieldFingerprint ?? string.Empty,
                    FieldSemantic = source.FieldSemantic,
                    NewValue = Clone(source.NewValue)
                };

        /// <summary>
        /// Null header bindings become an empty array. Each entry is cloned, so null entries stay
        /// null and are still refused by the binding validator.
        /// </summary>
        public static WorkflowDesignerMcpActivityConfigurationValue? Clone(
            WorkflowDesignerMcpActivityConfigurationValue? source) => source is null
                ? null
                : new WorkflowDesignerMcpActivityConfigurationValue
                {
                    Kind = source.Kind,
                    TextValue = source.TextValue ?? string.Empty,
                    IntegerValue = source.IntegerValue,
                    BooleanValue = source.BooleanValue,
                    EnumCode = source.EnumCode,
                    HeaderBindings = (source.HeaderBindings ??
                            Array.Empty<WorkflowDesignerMcpFileHeaderBinding>())
                        .Select(Clone)
                        .ToArray(),
                    CollectionMutation = Clone(source.CollectionMutation)
                };

        /// <summary>
        /// Offsets are copied unchanged. The formatter is cloned through
        /// WorkflowDesignerMcpTemplateSemantics.Clone.
        /// </summary>
        public static WorkflowDesignerMcpFileHeaderBinding? Clone(
            WorkflowDesignerMcpFileHeaderBinding? source) => source is null
                ? null
                : new WorkflowDesignerMcpFileHeaderBinding
                {
                    Start = source.Start,
                    Length = source.Length,
                    SourceFieldOpaqueReference = source.SourceFieldOpaqueReference ?? string.Empty,
                    WorkflowVariableOpaqueReference =
                        source.WorkflowVariableOpaqueReference ?? string.Empty,
                    WorkflowVariableFingerprint =
                        source.WorkflowVariableFingerprint ?? string.Empty,
                    Formatter = WorkflowDesignerMcpTemplateSemantics.Clone(source.Formatter)
                };

        /// <summary>
        /// Initialize is copied as is. All text members, including the target fingerprint, become
        /// non-null, which is the form the collection-mutation validator requires.
        /// </summary>
        public static WorkflowDesignerMcpActivityCollectionMutation? Clone(
            WorkflowDesignerMcpActivityCollectionMutation? source) => source is null
                ? null
                : new WorkflowDesignerMcpActivityCollectionMutation
                {
                    Action = source.Action,
                    Name = source.Name ?? string.Empty,
                    NewName = source.NewName ?? string.Empty,
                    Initialize = source.Initialize,
                    LiteralValue = source.LiteralValue ?? string.Empty,
                    SourceFieldOpaqueReference = source.SourceFieldOpaqueReference ?? string.Empty,
                    TargetOpaqueReference = source.TargetOpaqueReference ?? string.Empty,
                    TargetFingerprint = source.TargetFingerprint ?? string.Empty,
                    Formatter = WorkflowDesignerMcpTemplateSemantics.Clone(source.Formatter)
                };

        /// <summary>
        /// The single-property update is copied inline rather than through an overload. A null
        /// update stays null, and its string slot is normalized to empty.
        /// </summary>
        public static WorkflowDesignerMcpMllpSenderConfigurationInput? Clone(
            WorkflowDesignerMcpMllpSenderConfigurationInput? source) => source is null
                ? null
                : new WorkflowDesignerMcpMllpSenderConfigurationInput
                {
                    SchemaVersion = source.SchemaVersion,
                    InspectionOpaqueReference = source.InspectionOpaqueReference ?? string.Empty,
                    InspectionFingerprint = source.InspectionFingerprint ?? string.Empty,
                    ActivityOpaqueReference = source.ActivityOpaqueReference ?? string.Empty,
                    HasDisplayNameIntent = source.HasDisplayNameIntent,
                    DisplayNameIntent = source.DisplayNameIntent ?? string.Empty,
                    Host = source.Host ?? string.Empty,
                    Port = source.Port,
                    UseTls = source.UseTls,
                    KeepConnectionOpen = source.KeepConnectionOpen,
                    TimeoutSeconds = source.TimeoutSeconds,
                    Encoding = source.Encoding,
                    ResponseMode = source.ResponseMode,
                    SinglePropertyUpdate = source.SinglePropertyUpdate is null
                        ? null
                        : new WorkflowDesignerMcpMllpSenderSettingUpdate
                        {
                            Property = source.SinglePropertyUpdate.Property,
                            StringValue = source.SinglePropertyUpdate.StringValue ?? string.Empty,
                            IntegerValue = source.SinglePropertyUpdate.IntegerValue,
                            BooleanValue = source.SinglePropertyUpdate.BooleanValue,
                            EncodingValue = source.SinglePropertyUpdate.EncodingValue,
                            ResponseModeValue = source.SinglePropertyUpdate.ResponseModeValue
                        }
                };

        /// <summary>
        /// The conversion target type is an enum and is copied as is.
        /// </summary>
        public static WorkflowDesignerMcpActivityTypeConversionInput? Clone(
            WorkflowDesignerMcpActivityTypeConversionInput? source) => source is null
                ? null
                : new WorkflowDesignerMcpActivityTypeConversionInput
                {
                    SchemaVersion = source.SchemaVersion,
                    InspectionOpaqueReference = source.InspectionOpaqueReference ?? string.Empty,
                    InspectionFingerprint = source.InspectionFingerprint ?? string.Empty,
                    ActivityOpaqueReference = source.ActivityOpaqueReference ?? string.Empty,
                    TargetType = source.TargetType
                };

        /// <summary>
        /// A missing note becomes empty text.
        /// </summary>
        public static WorkflowDesignerMcpDraftNoteInput? Clone(
            WorkflowDesignerMcpDraftNoteInput? source) => source is null
                ? null
                : new WorkflowDesignerMcpDraftNoteInput
                {
                    SchemaVersion = source.SchemaVersion,
                    InspectionOpaqueReference = source.InspectionOpaqueReference ?? string.Empty,
                    InspectionFingerprint = source.InspectionFingerprint ?? string.Empty,
                    ReceiverActivityOpaqueReference =
                        source.ReceiverActivityOpaqueReference ?? string.Empty,
                    Note = source.Note ?? string.Empty
                };

        /// <summary>
        /// Count is copied without any range check.
        /// </summary>
        public static WorkflowDesignerMcpDraftHistoryInput? Clone(
            WorkflowDesignerMcpDraftHistoryInput? source) => source is null
                ? null
                : new WorkflowDesignerMcpDraftHistoryInput
                {
                    SchemaVersion = source.SchemaVersion,
                    InspectionOpaqueReference = source.InspectionOpaqueReference ?? string.Empty,
                    InspectionFingerprint = source.InspectionFingerprint ?? string.Empty,
                    Count = source.Count
                };

        /// <summary>
        /// The timer numbers and flags are copied unchanged. Validation happens elsewhere.
        /// </summary>
        public static WorkflowDesignerMcpTimerReceiverConfigurationInput? Clone(
            WorkflowDesignerMcpTimerReceiverConfigurationInput? source) => source is null
                ? null
                : new WorkflowDesignerMcpTimerReceiverConfigurationInput
                {
                    SchemaVersion = source.SchemaVersion,
                    InspectionOpaqueReference = source.InspectionOpaqueReference ?? string.Empty,
                    InspectionFingerprint = source.InspectionFingerprint ?? string.Empty,
                    ActivityOpaqueReference = source.ActivityOpaqueReference ?? string.Empty,
                    IntervalSeconds = source.IntervalSeconds,
                    StopAfterProcessing = source.StopAfterProcessing,
                    Iterations = source.Iterations,
                    FilterIfAnyActivityIsFiltered = source.FilterIfAnyActivityIsFiltered
                };

        /// <summary>
        /// Host and AE titles are normalized to empty strings. The port and message type are copied
        /// as is.
        /// </summary>
        public static WorkflowDesignerMcpDicomSenderConfigurationInput? Clone(
            WorkflowDesignerMcpDicomSenderConfigurationInput? source) => source is null
                ? null
                : new WorkflowDesignerMcpDicomSenderConfigurationInput
                {
                    SchemaVersion = source.SchemaVersion,
                    InspectionOpaqueReference = source.InspectionOpaqueReference ?? string.Empty,
                    InspectionFingerprint = source.InspectionFingerprint ?? string.Empty,
                    ActivityOpaqueReference = source.ActivityOpaqueReference ?? string.Empty,
                    RemoteHost = source.RemoteHost ?? string.Empty,
                    RemotePort = source.RemotePort,
                    RemoteAeTitle = source.RemoteAeTitle ?? string.Empty,
                    OurAeTitle = source.OurAeTitle ?? string.Empty,
                    MessageType = source.MessageType
                };

        /// <summary>
        /// Copies the global-variable reference and fingerprint that the database sender's
        /// connection reference points to.
        /// </summary>
        public static WorkflowDesignerMcpDatabaseSenderConnectionReferenceInput? Clone(
            WorkflowDesignerMcpDatabaseSenderConnectionReferenceInput? source) => source is null
                ? null
                : new WorkflowDesignerMcpDatabaseSenderConnectionReferenceInput
                {
                    SchemaVersion = source.SchemaVersion,
                    InspectionOpaqueReference = source.InspectionOpaqueReference ?? string.Empty,
                    InspectionFingerprint = source.InspectionFingerprint ?? string.Empty,
                    ActivityOpaqueReference = source.ActivityOpaqueReference ?? string.Empty,
                    GlobalVariableOpaqueReference =
                        source.GlobalVariableOpaqueReference ?? string.Empty,
                    GlobalVariableFingerprint = source.GlobalVariableFingerprint ?? string.Empty
                };

        /// <summary>
        /// All four source and destination references become non-null.
        /// </summary>
        public static WorkflowDesignerMcpMappingAddInput? Clone(
            WorkflowDesignerMcpMappingAddInput? source) => source is null
                ? null
                : new WorkflowDesignerMcpMappingAddInput
                {
                    SchemaVersion = source.SchemaVersion,
                    InspectionOpaqueReference = source.InspectionOpaqueReference ?? string.Empty,
                    InspectionFingerprint = source.InspectionFingerprint ?? string.Empty,
                    SourceActivityOpaqueReference =
                        source.SourceActivityOpaqueReference ?? string.Empty,
                    SourceFieldOpaqueReference = source.SourceFieldOpaqueReference ?? string.Empty,
                    DestinationActivityOpaqueReference =
                        source.DestinationActivityOpaqueReference ?? string.Empty,
                    DestinationFieldOpaqueReference =
                        source.DestinationFieldOpaqueReference ?? string.Empty
                };

        /// <summary>
        /// Null Items becomes an empty array. Every item, including a null one, becomes a complete
        /// item with empty references and a fresh name intent whose HasRequestedName is false. The
        /// copy therefore never holds a null item or intent.
        /// </summary>
        public static WorkflowDesignerMcpSetVariableFromFieldInput? Clone(
            WorkflowDesignerMcpSetVariableFromFieldInput? source) => source is null
                ? null
                : new WorkflowDesignerMcpSetVariableFromFieldInput
                {
                    SchemaVersion = source.SchemaVersion,
                    InspectionOpaqueReference = source.InspectionOpaqueReference ?? string.Empty,
                    InspectionFingerprint = source.InspectionFingerprint ?? string.Empty,
                    DestinationActivityOpaqueReference =
                        source.DestinationActivityOpaqueReference ?? string.Empty,
                    Items = (source.Items ?? Array.Empty<WorkflowDesignerMcpSetVariableFromFieldItemInput>())
                        .Select(item => new WorkflowDesignerMcpSetVariableFromFieldItemInput
                        {
                            SourceActivityOpaqueReference =
                                item?.SourceActivityOpaqueReference ?? string.Empty,
                            SourceFieldOpaqueReference =
                                item?.SourceFieldOpaqueReference ?? string.Empty,
                            VariableNameIntent = new WorkflowDesignerMcpVariableNameIntent
                            {
                                HasRequestedName =
                                    item?.VariableNameIntent?.HasRequestedName == true,
                                RequestedName =
                                    item?.VariableNameIntent?.RequestedName ?? string.Empty
                            }
                        })
                        .ToArray()
                };

        /// <summary>
        /// Produces one newline-separated text form of a set-variable request. Null members are
        /// written as empty strings, and a null request gives the empty string.
        /// </summary>
        public static string CanonicalizeSetVariableFromFieldInput(
            WorkflowDesignerMcpSetVariableFromFieldInput? source)
        {
            if (source == null)
            {
                return string.Empty;
            }
            // Each item becomes five lines: its position, source activity, source field, "1" or
            // "0" for HasRequestedName, and the requested name. The position keeps two identical
            // items at different indices distinct. An empty item list adds one empty final line.
            var items = string.Join(
                "\n",
                (source.Items ?? Array.Empty<WorkflowDesignerMcpSetVariableFromFieldItemInput>())
                    .SelectMany((item, index) => new[]
                    {
                        index.ToString(CultureInfo.InvariantCulture),
                        item?.SourceActivityOpaqueReference ?? string.Empty,
                        item?.SourceFieldOpaqueReference ?? string.Empty,
                        item?.VariableNameIntent?.HasRequestedName == true ? "1" : "0",
                        item?.VariableNameIntent?.RequestedName ?? string.Empty
                    }));
            // The header fields come first, in a fixed order. For schema 1 with one item, the
            // result has nine lines, and changing this order changes every canonical string
            // produced.
            return string.Join(
                "\n",
                source.SchemaVersion.ToString(CultureInfo.InvariantCulture),
                source.InspectionOpaqueReference ?? string.Empty,
                source.InspectionFingerprint ?? string.Empty,
                source.DestinationActivityOpaqueReference ?? string.Empty,
                items);
        }

        /// <summary>
        /// This request has no destination field, only a source field and a destination activity.
        /// </summary>
        public static WorkflowDesignerMcpFieldPresenceFilterAddInput? Clone(
            WorkflowDesignerMcpFieldPresenceFilterAddInput? source) => source is null
                ? null
                : new WorkflowDesignerMcpFieldPresenceFilterAddInput
                {
                    SchemaVersion = source.SchemaVersion,
                    InspectionOpaqueReference = source.InspectionOpaqueReference ?? string.Empty,
                    InspectionFingerprint = source.InspectionFingerprint ?? string.Empty,
                    SourceActivityOpaqueReference =
                        source.SourceActivityOpaqueReference ?? string.Empty,
                    SourceFieldOpaqueReference = source.SourceFieldOpaqueReference ?? string.Empty,
                    DestinationActivityOpaqueReference =
                        source.DestinationActivityOpaqueReference ?? string.Empty
                };

        /// <summary>
        /// Unlike the other overloads, this clone fills in defaults for a missing criterion and
        /// operand. The copy therefore always has a non-null Criterion and Operand, which
        /// CanonicalizeFilterAddInput relies on.
        /// </summary>
        public static WorkflowDesignerMcpFilterAddInput? Clone(
            WorkflowDesignerMcpFilterAddInput? source)
        {
            if (source is null)
            {
                return null;
            }
            // A missing criterion or operand is replaced by a default-constructed instance before
            // its members are read.
            var criterion = source.Criterion ?? new WorkflowDesignerMcpFilterCriterionInput();
            var operand = criterion.Operand ?? new WorkflowDesignerMcpFilterOperand();
            return new WorkflowDesignerMcpFilterAddInput
            {
                SchemaVersion = source.SchemaVersion,
                InspectionOpaqueReference = source.InspectionOpaqueReference ?? string.Empty,
                InspectionFingerprint = source.InspectionFingerprint ?? string.Empty,
                DestinationActivityOpaqueReference =
                    source.DestinationActivityOpaqueReference ?? string.Empty,
                StartsNewGroup = source.StartsNewGroup,
                Preset = source.Preset,
                GroupConjunction = source.GroupConjunction,
                Criterion = new WorkflowDesignerMcpFilterCriterionInput
                {
                    Type = criterion.Type,
                    Conjunction = criterion.Conjunction,
                    Negated = criterion.Negated,
                    SourceFieldOpaqueReference =
                        criterion.SourceFieldOpaqueReference ?? string.Empty,
                    StringOperator = criterion.StringOperator,
                    DateOperator = criterion.DateOperator,
                    ValidMessageOperator = criterion.ValidMessageOperator,
                    CaseSensitive = criterion.CaseSensitive,
                    Operand = new WorkflowDesignerMcpFilterOperand
                    {
                        Kind = operand.Kind,
                        LiteralText = operand.LiteralText ?? string.Empty,
                        WorkflowVariableOpaqueReference =
                            operand.WorkflowVariableOpaqueReference ?? string.Empty,
                        MessageFieldOpaqueReference =
                            operand.MessageFieldOpaqueReference ?? string.Empty,
                        DataTableOpaqueReference =
                            operand.DataTableOpaqueReference ?? string.Empty
                    }
                }
            };
        }

        /// <summary>
        /// Serializes a filter request into 20 newline-separated lines. Enums are written as
        /// integers and flags as "1" or "0". Renumbering any of these enums therefore changes the
        /// output.
        /// </summary>
        public static string CanonicalizeFilterAddInput(
            WorkflowDesignerMcpFilterAddInput? source)
        {
            // Cloning first turns every null string into empty and fills in any missing criterion
            // or operand, so the members below can be read without null checks.
            var input = Clone(source);
            if (input == null)
            {
                return string.Empty;
            }
            var criterion = input.Criterion;
            var operand = criterion.Operand;
            // The order is fixed: envelope, group settings, criterion, then operand. Enums are
            // cast to int so the output does not depend on member names or culture.
            return string.Join(
                "\n",
                input.SchemaVersion.ToString(System.Globalization.CultureInfo.InvariantCulture),
                input.InspectionOpaqueReference,
                input.InspectionFingerprint,
                input.DestinationActivityOpaqueReference,
                input.StartsNewGroup ? "1" : "0",
                ((int)input.Preset).ToString(System.Globalization.CultureInfo.InvariantCulture),
                ((int)input.GroupConjunction).ToString(System.Globalization.CultureInfo.InvariantCulture),
                ((int)criterion.Type).ToString(System.Globalization.CultureInfo.InvariantCulture),
                ((int)criterion.Conjunction).ToString(System.Globalization.CultureInfo.InvariantCulture),
                criterion.Negated ? "1" : "0",
                criterion.SourceFieldOpaqueReference,
                ((int)criterion.StringOperator).ToString(System.Globalization.CultureInfo.InvariantCulture),
                ((int)criterion.DateOperator).ToString(System.Globalization.CultureInfo.InvariantCulture),
                ((int)criterion.ValidMessageOperator).ToString(System.Globalization.CultureInfo.InvariantCulture),
                criterion.CaseSensitive ? "1" : "0",
                ((int)operand.Kind).ToString(System.Globalization.CultureInfo.InvariantCulture),
                operand.LiteralText,
                operand.WorkflowVariableOpaqueReference,
                operand.MessageFieldOpaqueReference,
                operand.DataTableOpaqueReference);
        }

        /// <summary>
        /// Deleting an item needs both the item reference and its fingerprint. Both become non-null
        /// in the copy.
        /// </summary>
        public static WorkflowDesignerMcpAuthoringItemDeleteInput? Clone(
            WorkflowDesignerMcpAuthoringItemDeleteInput? source) => source is null
                ? null
                : new WorkflowDesignerMcpAuthoringItemDeleteInput
                {
                    SchemaVersion = source.SchemaVersion,
                    InspectionOpaqueReference = source.InspectionOpaqueReference ?? string.Empty,
                    InspectionFingerprint = source.InspectionFingerprint ?? string.Empty,
                    ActivityOpaqueReference = source.ActivityOpaqueReference ?? string.Empty,
                    ItemOpaqueReference = source.ItemOpaqueReference ?? string.Empty,
                    ItemFingerprint = source.ItemFingerprint ?? string.Empty
                };

        /// <summary>
        /// The prepared code, digest and opaque reference become non-null, and the expected session
        /// version is copied as is.
        /// </summary>
        public static WorkflowDesignerMcpPreparedMutation? Clone(
            WorkflowDesignerMcpPreparedMutation? source) => source is null
                ? null
                : new WorkflowDesignerMcpPreparedMutation
                {
                    SchemaVersion = source.SchemaVersion,
                    PreparedOpaqueReference = source.PreparedOpaqueReference ?? string.Empty,
                    PreparedSemanticCode = source.PreparedSemanticCode ?? string.Empty,
                    PreparedSemanticDigest = source.PreparedSemanticDigest ?? string.Empty,
                    ExpectedSessionVersion = source.ExpectedSessionVersion
                };

        /// <summary>
        /// The continuation is cloned through the read-only semantics helper. Timing goes through
        /// the timing overload, so a null timing becomes an empty diagnostics object.
        /// </summary>
        public static WorkflowDesignerMcpActivityCreateResult? Clone(
            WorkflowDesignerMcpActivityCreateResult? source) => source is null
                ? null
                : new WorkflowDesignerMcpActivityCreateResult
                {
                    SchemaVersion = source.SchemaVersion,
                    PreSessionVersion = source.PreSessionVersion,
                    PostSessionVersion = source.PostSessionVersion,
                    ActivityType = source.ActivityType,
                    ActivityOpaqueReference = source.ActivityOpaqueReference ?? string.Empty,
                    AfterActivityOpaqueReference =
                        source.AfterActivityOpaqueReference ?? string.Empty,
                    InitialMessageType = source.InitialMessageType,
                    SemanticDiffCode = source.SemanticDiffCode ?? string.Empty,
                    AuditStatusCode = source.AuditStatusCode ?? string.Empty,
                    Continuation = WorkflowDesignerMcpReadOnlySemantics.Clone(source.Continuation),
                    Timing = Clone(source.Timing)
                };

        /// <summary>
        /// Both string arrays are copied into new arrays, with null becoming empty, so the result
        /// shares no array with its source.
        /// </summary>
        public static WorkflowDesignerMcpActivityChangeResult? Clone(
            WorkflowDesignerMcpActivityChangeResult? source) => source is null
                ? null
                : new WorkflowDesignerMcpActivityChangeResult
                {
                    SchemaVersion = source.SchemaVersion,
                    PreSessionVersion = source.PreSessionVersion,
                    PostSessionVersion = source.PostSessionVersion,
                    ChangeKind = source.ChangeKind,
                    TargetActivityOpaqueReference =
                        source.TargetActivityOpaqueReference ?? string.Empty,
                    CurrentActivityOpaqueReference =
                        source.CurrentActivityOpaqueReference ?? string.Empty,
                    CurrentItemOpaqueReference =
                        source.CurrentItemOpaqueReference ?? string.Empty,
                    CurrentItemOpaqueReferences =
                        (source.CurrentItemOpaqueReferences ?? Array.Empty<string>()).ToArray(),
                    AfterActivityOpaqueReference =
                        source.AfterActivityOpaqueReference ?? string.Empty,
                    HasEnabledState = source.HasEnabledState,
                    Enabled = source.Enabled,
                    ConfigurationFieldCodes =
                        (source.ConfigurationFieldCodes ?? Array.Empty<string>()).ToArray(),
                    SemanticDiffCode = source.SemanticDiffCode ?? string.Empty,
                    AuditStatusCode = source.AuditStatusCode ?? string.Empty,
                    Continuation = WorkflowDesignerMcpReadOnlySemantics.Clone(source.Continuation),
                    Timing = Clone(source.Timing)
                };

        /// <summary>
        /// Unlike the other overloads, a null source returns a new empty diagnostics object rather
        /// than null. After cloning, Timing is therefore always non-null.
        /// </summary>
        public static WorkflowDesignerMcpOperationTimingDiagnostics Clone(
            WorkflowDesignerMcpOperationTimingDiagnostics? source) =>
            source is null
                ? new WorkflowDesignerMcpOperationTimingDiagnostics()
                : new WorkflowDesignerMcpOperationTimingDiagnostics
                {
                    InvocationModeCode = source.InvocationModeCode ?? string.Empty,
                    OperationCount = source.OperationCount,
                    AtomicDocumentCommitCount = source.AtomicDocumentCommitCount,
                    PageBrokerRoundTripCount = source.PageBrokerRoundTripCount,
                    PrepareRoundTripMilliseconds = source.PrepareRoundTripMilliseconds,
                    AuthorizedApplyRoundTripMilliseconds =
                        source.AuthorizedApplyRoundTripMilliseconds,
                    PageApplyStoreAuditMilliseconds =
                        source.PageApplyStoreAuditMilliseconds,
                    ApplyRoundTripOutsidePageMilliseconds =
                        source.ApplyRoundTripOutsidePageMilliseconds,
                    PostCommitRevealScheduledMilliseconds =
                        source.PostCommitRevealScheduledMilliseconds,
                    PostCommitRevealIsPresentationOnly =
                        source.PostCommitRevealIsPresentationOnly
                };

        /// <summary>
        /// If either side is null, the result is true only when both are null. Otherwise every
        /// member is compared, with strings compared ordinally. The overloads below follow the same
        /// null rule.
        /// </summary>
        public static bool Equals(
            WorkflowDesignerMcpInspectionReceipt? first,
            WorkflowDesignerMcpInspectionReceipt? second) =>
            first is null || second is null
                ? ReferenceEquals(first, second)
                : first.SchemaVersion == second.SchemaVersion &&
                    string.Equals(
                        first.OpaqueReference,
                        second.OpaqueReference,
                        StringComparison.Ordinal) &&
                    string.Equals(
                        first.Fingerprint,
                        second.Fingerprint,
                        StringComparison.Ordinal) &&
                    first.SessionVersion == second.SessionVersion &&
                    first.MutationPreparationAvailable ==
                        second.MutationPreparationAvailable;

        /// <summary>
        /// Two prepared mutations are equal only when their reference, semantic code, digest and
        /// expected session version all match exactly.
        /// </summary>
        public static bool Equals(
            WorkflowDesignerMcpPreparedMutation? first,
            WorkflowDesignerMcpPreparedMutation? second) =>
            first is null || second is null
                ? ReferenceEquals(first, second)
                : first.SchemaVersion == second.SchemaVersion &&
                    string.Equals(
                        first.PreparedOpaqueReference,
                        second.PreparedOpaqueReference,
                        StringComparison.Ordinal) &&
                    string.Equals(
                        first.PreparedSemanticCode,
                        second.PreparedSemanticCode,
                        StringComparison.Ordinal) &&
                    string.Equals(
                        first.PreparedSemanticDigest,
                        second.PreparedSemanticDigest,
                        StringComparison.Ordinal) &&
                    first.ExpectedSessionVersion == second.ExpectedSessionVersion;

        /// <summary>
        /// The continuation is compared first through InspectionEquals, then the versions, activity
        /// type, initial message type and ordinal string members.
        /// </summary>
        public static bool Equals(
            WorkflowDesignerMcpActivityCreateResult? first,
            WorkflowDesignerMcpActivityCreateResult? second) =>
            first is null || second is null
                ? ReferenceEquals(first, second)
                : WorkflowDesignerMcpReadOnlySemantics.InspectionEquals(
                        first.Continuation,
                        second.Continuation) &&
                    first.SchemaVersion == second.SchemaVersion &&
                    first.PreSessionVersion == second.PreSessionVersion &&
                    first.PostSessionVersion == second.PostSessionVersion &&
                    first.ActivityType == second.ActivityType &&
                    first.InitialMessageType == second.InitialMessageType &&
                    string.Equals(
                        first.ActivityOpaqueReference,
                        second.ActivityOpaqueReference,
                        StringComparison.Ordinal) &&
                    string.Equals(
                        first.AfterActivityOpaqueReference,
                        second.AfterActivityOpaqueReference,
                        StringComparison.Ordinal) &&
                    string.Equals(
                        first.SemanticDiffCode,
                        second.SemanticDiffCode,
                        StringComparison.Ordinal) &&
                    string.Equals(
                        first.AuditStatusCode,
                        second.AuditStatusCode,
                        StringComparison.Ordinal);

        /// <summary>
        /// ConfigurationFieldCodes is compared as an ordered sequence, with null treated as empty,
        /// so the same codes in a different order are unequal. Timing is compared through the
        /// timing overload.
        /// </summary>
        public static bool Equals(
            WorkflowDesignerMcpActivityChangeResult? first,
            WorkflowDesignerMcpActivityChangeResult? second) =>
            first is null || second is null
                ? ReferenceEquals(first, second)
                : WorkflowDesignerMcpReadOnlySemantics.InspectionEquals(
                        first.Continuation,
                        second.Continuation) &&
                    first.SchemaVersion == second.SchemaVersion &&
                    first.PreSessionVersion == second.PreSessionVersion &&
                    first.PostSessionVersion == second.PostSessionVersion &&
                    first.ChangeKind == second.ChangeKind &&
                    string.Equals(
                        first.TargetActivityOpaqueReference,
                        second.TargetActivityOpaqueReference,
                        StringComparison.Ordinal) &&
                    string.Equals(
                        first.CurrentActivityOpaqueReference,
                        second.CurrentActivityOpaqueReference,
                        StringComparison.Ordinal) &&
                    string.Equals(
                        first.CurrentItemOpaqueReference,
                        second.CurrentItemOpaqueReference,
                        StringComparison.Ordinal) &&
                    string.Equals(
                        first.AfterActivityOpaqueReference,
                        second.AfterActivityOpaqueReference,
                        StringComparison.Ordinal) &&
                    first.HasEnabledState == second.HasEnabledState &&
                    first.Enabled == second.Enabled &&
                    (first.ConfigurationFieldCodes ?? Array.Empty<string>()).SequenceEqual(
                        second.ConfigurationFieldCodes ?? Array.Empty<string>(),
                        StringComparer.Ordinal) &&
                    string.Equals(
                        first.SemanticDiffCode,
                        second.SemanticDiffCode,
                        StringComparison.Ordinal) &&
                    string.Equals(
                        first.AuditStatusCode,
                        second.AuditStatusCode,
                        StringComparison.Ordinal) &&
                    Equals(first.Timing, second.Timing);

        /// <summary>
        /// The invocation mode is compared ordinally, and all counters, durations and the
        /// presentation flag must match exactly.
        /// </summary>
        public static bool Equals(
            WorkflowDesignerMcpOperationTimingDiagnostics? first,
            WorkflowDesignerMcpOperationTimingDiagnostics? second) =>
            first is null || second is null
                ? ReferenceEquals(first, second)
                : string.Equals(
                        first.InvocationModeCode,
                        second.InvocationModeCode,
                        StringComparison.Ordinal) &&
                    first.OperationCount == second.OperationCount &&
                    first.AtomicDocumentCommitCount == second.AtomicDocumentCommitCount &&
                    first.PageBrokerRoundTripCount == second.PageBrokerRoundTripCount &&
                    first.PrepareRoundTripMilliseconds ==
                        second.PrepareRoundTripMilliseconds &&
                    first.AuthorizedApplyRoundTripMilliseconds ==
                        second.AuthorizedApplyRoundTripMilliseconds &&
                    first.PageApplyStoreAuditMilliseconds ==
                        second.PageApplyStoreAuditMilliseconds &&
                    first.ApplyRoundTripOutsidePageMilliseconds ==
                        second.ApplyRoundTripOutsidePageMilliseconds &&
                    first.PostCommitRevealScheduledMilliseconds ==
                        second.PostCommitRevealScheduledMilliseconds &&
                    first.PostCommitRevealIsPresentationOnly ==
                        second.PostCommitRevealIsPresentationOnly;
    }
}
