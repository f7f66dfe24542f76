/*
 * Plain data types for talking to extension providers: an envelope pairs an operation name with a
 * JSON payload, and the payload types describe one invoke phase, one designer event, a provider's
 * declared activities and transformers, and the manifest that says how to reach a provider. The
 * types hold no logic. PayloadJson holds the payload as JSON text rather than as an object, so the
 * payload is text nested inside the envelope. On a new object every list property starts as an
 * empty list, except ExtensionDesignerField.Options and ExtensionProviderManifest.Arguments, and
 * every version property except the manifest's starts at 1.
 */
using System.Collections.Generic;

namespace DravaZo.Integrations.ExtensionBridge
{
    /// <summary>
    /// One request to an extension provider: the operation and its JSON payload.
    /// </summary>
    public sealed class ExtensionRequestEnvelope
    {
        /// <summary>
        /// Starts at 1 on a new envelope; ExtensionResponseEnvelope.ProtocolVersion starts the same
        /// way.
        /// </summary>
        public int ProtocolVersion { get; set; } = 1;
        /// <summary>
        /// The response envelope has a RequestId of its own, so a response can carry the id of the
        /// request it answers.
        /// </summary>
        public string RequestId { get; set; }
        public string Operation { get; set; }
        /// <summary>
        /// The payload as JSON text. For "extension.invoke" it is an ExtensionInvokeRequest, and
        /// for "extension.designer" an ExtensionDesignerRequest.
        /// </summary>
        public string PayloadJson { get; set; }
    }

    /// <summary>
    /// The provider's answer to one request.
    /// </summary>
    public sealed class ExtensionResponseEnvelope
    {
        public int ProtocolVersion { get; set; } = 1;
        public string RequestId { get; set; }
        /// <summary>
        /// The envelope has no error field beside this flag and PayloadJson.
        /// </summary>
        public bool Success { get; set; }
        public string PayloadJson { get; set; }
    }

    public sealed class ExtensionNamedValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public sealed class ExtensionMessage
    {
        /// <summary>
        /// Held as an int, not as an enum type.
        /// </summary>
        public int MessageType { get; set; }
        public string Text { get; set; }
    }

    public sealed class ExtensionActivitySnapshot
    {
        public string ActivityId { get; set; }
        public string ActivityName { get; set; }
        public bool Filtered { get; set; }
        public ExtensionMessage Message { get; set; }
        public ExtensionMessage ResponseMessage { get; set; }
    }

    public sealed class ExtensionInvocationContext
    {
        public string WorkflowId { get; set; }
        public int InstanceId { get; set; }
        public string ActivityId { get; set; }
        public string ActivityName { get; set; }
        public string ReceivingActivityId { get; set; }
        /// <summary>
        /// Starts empty, not null, on a new context; each entry is a name and value pair of
        /// strings.
        /// </summary>
        public List<ExtensionNamedValue> Variables { get; set; } = new List<ExtensionNamedValue>();
        public List<ExtensionActivitySnapshot> Activities { get; set; } = new List<ExtensionActivitySnapshot>();
    }

    /// <summary>
    /// Payload of "extension.invoke": one phase of a custom activity or transformer.
    /// </summary>
    public sealed class ExtensionInvokeRequest
    {
        public int SchemaVersion { get; set; } = 1;
        public string ProviderId { get; set; }
        public string Kind { get; set; }
        public string TypeName { get; set; }
        public string SessionId { get; set; }
        public string Phase { get; set; }
        /// <summary>
        /// Held as a string, not a DateTime; ExtensionDesignerRequest.DeadlineUtc is held the same
        /// way.
        /// </summary>
        public string DeadlineUtc { get; set; }
        /// <summary>
        /// Name and value pairs of strings, so every parameter value is carried as text, whatever
        /// it means.
        /// </summary>
        public List<ExtensionNamedValue> Parameters { get; set; } = new List<ExtensionNamedValue>();
        public ExtensionMessage Message { get; set; }
        public ExtensionMessage ResponseMessage { get; set; }
        public ExtensionInvocationContext Context { get; set; }
    }

    public sealed class ExtensionNotification
    {
        public string Text { get; set; }
        public bool Critical { get; set; }
        public string UniquenessCode { get; set; }
    }

    /// <summary>
    /// What one invoked phase changed: variables, messages, notifications, workflow error.
    /// </summary>
    public sealed class ExtensionInvokeResult
    {
        public int SchemaVersion { get; set; } = 1;
        /// <summary>
        /// Starts empty on a new result, as does Notifications, so a phase that changed nothing can
        /// leave both as they are.
        /// </summary>
        public List<ExtensionNamedValue> VariableUpdates { get; set; } = new List<ExtensionNamedValue>();
        public List<ExtensionNotification> Notifications { get; set; } = new List<ExtensionNotification>();
        public ExtensionMessage Message { get; set; }
        public ExtensionMessage ResponseMessage { get; set; }
        public bool PromoteResponseToWorkflow { get; set; }
        public string WorkflowError { get; set; }
    }

    public sealed class ExtensionParameter
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsRequired { get; set; }
        public string DefaultValue { get; set; }
        /// <summary>
        /// EditorType and Purpose both start as "Text" on a new object.
        /// </summary>
        public string EditorType { get; set; } = "Text";
        public string Purpose { get; set; } = "Text";
        /// <summary>
        /// Starts empty here, whereas ExtensionDesignerField.Options starts null.
        /// </summary>
        public List<string> Options { get; set; } = new List<string>();
        public string ValidationRegex { get; set; }
        public string ValidationMessage { get; set; }
        public bool AllowVariableBinding { get; set; }
        public bool IsOutputVariableName { get; set; }
    }

    public sealed class ExtensionVariable
    {
        public string Name { get; set; }
        public string SampleValue { get; set; }
    }

    public sealed class ExtensionDesignerAction
    {
        public string Id { get; set; }
        public string Label { get; set; }
    }

    public sealed class ExtensionDesignerCapabilities
    {
        public bool FieldChanges { get; set; }
        public List<ExtensionDesignerAction> Actions { get; set; } = new List<ExtensionDesignerAction>();
    }

    /// <summary>
    /// A custom activity or transformer as its provider declares it.
    /// </summary>
    public sealed class ExtensionDescriptor
    {
        public string Kind { get; set; }
        public string TypeName { get; set; }
        /// <summary>
        /// Type names besides TypeName; the list starts empty.
        /// </summary>
        public List<string> LegacyTypeNames { get; set; } = new List<string>();
        public string DisplayName { get; set; }
        public List<ExtensionParameter> Parameters { get; set; } = new List<ExtensionParameter>();
        public List<ExtensionVariable> Variables { get; set; } = new List<ExtensionVariable>();
        public List<string> RequiredContextCapabilities { get; set; } = new List<string>();
        /// <summary>
        /// Has no initial value, so a descriptor whose Designer was never set holds null here.
        /// </summary>
        public ExtensionDesignerCapabilities Designer { get; set; }
    }

    /// <summary>
    /// Payload of "extension.designer": a designer event on a custom activity's fields.
    /// </summary>
    public sealed class ExtensionDesignerRequest
    {
        public int SchemaVersion { get; set; } = 1;
        public string ProviderId { get; set; }
        public string ProviderVersion { get; set; }
        public string Kind { get; set; }
        public string TypeName { get; set; }
        /// <summary>
        /// A long, like the Revision of ExtensionDesignerResult.
        /// </summary>
        public long Revision { get; set; }
        public string EventType { get; set; }
        public string ControlName { get; set; }
        public string DeadlineUtc { get; set; }
        public List<ExtensionNamedValue> Parameters { get; set; } = new List<ExtensionNamedValue>();
    }

    public sealed class ExtensionDesignerField
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string ValidationMessage { get; set; }
        /// <summary>
        /// No initial list, unlike the other list properties in these types, so it is null unless
        /// set.
        /// </summary>
        public List<string> Options { get; set; }
    }

    public sealed class ExtensionDesignerResult
    {
        public int SchemaVersion { get; set; } = 1;
        public long Revision { get; set; }
        public List<ExtensionDesignerField> Fields { get; set; } = new List<ExtensionDesignerField>();
    }

    /// <summary>
    /// An installed extension provider's registration: how to reach or start it, and its bounds.
    /// </summary>
    public sealed class ExtensionProviderManifest
    {
        /// <summary>
        /// No default, so a new manifest holds 0 here, while the request and result payloads start
        /// at 1.
        /// </summary>
        public int SchemaVersion { get; set; }
        public string ProviderId { get; set; }
        /// <summary>
        /// A string here, while the designer request and result hold Revision as a long.
        /// </summary>
        public string Revision { get; set; }
        /// <summary>
        /// Starts true, so a new manifest is enabled unless set otherwise.
        /// </summary>
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// Starts as "NamedPipe" on a new manifest.
        /// </summary>
        public string Transport { get; set; } = "NamedPipe";
        public string PipeName { get; set; }
        public string ExecutablePath { get; set; }
        /// <summary>
        /// No initial list, so it is null unless set.
        /// </summary>
        public List<string> Arguments { get; set; }
        public string Endpoint { get; set; }
        public string CredentialEnvironmentVariable { get; set; }
        public string AuthHeaderName { get; set; }
        /// <summary>
        /// Starts at 30 seconds.
        /// </summary>
        public int TimeoutSeconds { get; set; } = 30;
        /// <summary>
        /// 16 * 1024 * 1024 = 16,777,216 bytes (16 MiB) on a new manifest.
        /// </summary>
        public int MaxMessageBytes { get; set; } = 16 * 1024 * 1024;
    }
}
