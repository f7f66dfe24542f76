/*
 * A sender that also expects a reply. It can expand a response template at run time and can give
 * the reply its own message type.
 */
using DravaZo.Integrations;
using DravaZo.Workflow;
using System;

namespace DravaZo.Functions.Settings
{
    [Serializable()]
    public abstract class SenderWithResponseSetting : SenderSetting, ISenderWithResponseSetting
    {
        public override string ConnectionTypeName
        {
            get
            {
                return "Sender";
            }
        }

        public string ResponseMessageTemplate { get; set; }
        /// <summary>
        /// Expands ResponseMessageTemplate with the given instance's variables, so the instance
        /// must not be null.
        /// </summary>
        public string ResponseMessageTemplateRuntimeValue(WorkflowInstance workflowInstance)
        {
            return workflowInstance.ProcessVariables(ResponseMessageTemplate);
        }

        [AiIgnore]
        public virtual bool ResponseNotAvailable { get; set; }

        public virtual bool DifferentResponseMessageType { get; set; }
        public MessageTypes ResponseMessageType { get; set; }
    }
}
