/*
 * Adds reply handling to a receiver: a response template that is expanded against workflow
 * variables at run time, accept, error and reject flags, and custom-response and no-response
 * options. It also holds a transformer reference and can optionally take the reply from a named
 * sender activity, with a priority that sets when the reply is returned.
 * Setting.GetAllActivitiesAtRootLevel reads ReturnCustomResponse to decide whether a flow that
 * ends at this receiver continues into its activities.
 */
using DravaZo.Integrations;
using DravaZo.Workflow;
using System;
using System.ComponentModel;

namespace DravaZo.Functions.Settings
{
    [Serializable]
    public abstract class ReceiverWithResponseSetting : ReceiverSetting, IReceiverWithResponseSetting
    {
        public string ResponseMessageTemplate { get; set; }
        /// <summary>
        /// Expands the template through the workflow instance's variable processing, so
        /// workflowInstance must not be null. The stored template is left unchanged.
        /// </summary>
        public string ResponseMessageTemplateRuntimeValue(WorkflowInstance workflowInstance)
        {
            return workflowInstance.ProcessVariables(ResponseMessageTemplate);
        }


        [AiIgnore]
        public bool ReturnApplicationAccept { get; set; }

        [AiIgnore]
        public bool ReturnApplicationError { get; set; }

        [AiIgnore]
        public bool ReturnApplicationReject { get; set; }

        /// <summary>
        /// When this is true on the receiver that ends a flow, GetAllActivitiesAtRootLevel walks
        /// its activities again instead of stopping at the receiver.
        /// </summary>
        [AiDescription("Set to true if using a custom ResponseMessageTemplate (common for HTTP and WebService senders with JSON or XML); set to false for an auto-generated HL7 message.")]
        public virtual bool ReturnCustomResponse { get; set; }

        public bool ReturnNoResponse { get; set; }

        [AiIgnore]
        public string ErrorMessage { get; set; }

        [AiIgnore]
        public string RejectMessage { get; set; }

        private Guid transformers = Guid.Empty;
        [AiIgnore]
        public Guid Transformers
        {
            get { return transformers; }
            set { transformers = value; }
        }

        [AiIgnore]
        public virtual bool TransformersNotAvailable { get; set; }
        [AiDescription("true if the returned message comes from one of the sender activities. Do not include in json structure if false")]
        public bool ReturnResponseFromActivity { get; set; }
        [AiDescription("If ReturnResponseFromActivity=true, this names the activity. Do not include in json structure if empty")]
        [AiIgnore]
        public string ReturnResponseFromActivityName { get; set; }
        [AiDescription("If ReturnResponseFromActivity=true, this is the activity ID it returns from. It must be a GUID and cannot be an empty string. If ReturnResponseFromActivity=false, then omit this property in the json structure")]
        public Guid ReturnResponseFromActivityId { get; set; }

        /// <summary>
        /// The initializer and the DefaultValue attribute agree, so a new instance and its declared
        /// default both mean AfterAllProcessing.
        /// </summary>
        [DefaultValue(ReturnResponsePriority.AfterAllProcessing)]
        public ReturnResponsePriority ReponsePriority { get; set; } = ReturnResponsePriority.AfterAllProcessing;

    }
}
