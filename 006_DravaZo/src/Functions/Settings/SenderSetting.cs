/*
 * Base for sender activities: the outgoing message template, its message type and options, and
 * flags that control the editor. Filter and transformer references come from ActivitySetting.
 * MessageTemplateRuntimeValue expands the stored template through the workflow instance's variable
 * processing at send time, and the stored value stays untouched.
 */
using DravaZo.Functions;
using DravaZo.Integrations;
using DravaZo.Workflow;
using DravaZo.Workflow.MessageTypeOptions;
using System;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace DravaZo.Functions.Settings
{
    [Serializable()]
    public abstract class SenderSetting : ActivitySetting, ISenderSetting
    {
        public override string ConnectionTypeName
        {
            get
            {
                return "Sender";
            }
        }
        [AiDescription(
@"MessageTemplate Usage Guidelines

The MessageTemplate in a sender defines the outgoing message content. It can be used in the following ways:

Static Template with Placeholders
Use a literal message structure that includes fixed values and ${variableName} placeholders.
JSON Example:
{""PatientID"": ""${PatientID}"", ""Name"": ""${Name}""}

Binding to Another Activity’s Message (Full message only)
If the entire message should be relayed or reused from a previous activity:

Use ${ActivityID Inbound} to reference the inbound message of a ReceiverActivity

Use ${SenderID Outbound} to reference the outbound message of a previous SenderActivity
(ActivityID and SenderID are always GUIDs.)

Transformer Interaction
Transformers modify the message content based on mappings or logic. These updates apply before variable replacement occurs.

Variable Replacement Before Sending
All ${variableName} placeholders in the template will be replaced with their corresponding values just before the message is sent.")]
        public string MessageTemplate { get; set; }
        /// <summary>
        /// The caller supplies the running workflow instance, which must not be null, and each call
        /// returns a freshly processed string.
        /// </summary>
        public string MessageTemplateRuntimeValue(WorkflowInstance workflowInstance)
        {
            return workflowInstance.ProcessVariables(MessageTemplate);
        }
        [AiDescription("Message types must be either 1,4,5,11,13,14 (1=HL7, 4=XML, 5=CSV, 4=SQL, 11=JSON, 13=JSON, 14=Binary). Any delimited message type should use 5. FHIR is JSON.")]

        public MessageTypes MessageType { get; set; }

        [AiIgnore]
        public IMessageTypeOptions MessageTypeOptions { get; set; }


        /// <summary>
        /// This is virtual so subclasses can fix it; EditorSendingBehaviourSetting overrides it to
        /// false.
        /// </summary>
        [AiIgnore]
        public virtual bool InboundMessageNotAvailable { get; set; } = false;
        /// <summary>
        /// Per the usings, this JsonIgnore is the System.Text.Json attribute, not the Newtonsoft
        /// one that Setting uses.
        /// </summary>
        [DefaultValue(true)]
        [JsonIgnore]
        [AiIgnore]
        public bool UserCanEditTemplate { get; set; } = true;

    }
}
