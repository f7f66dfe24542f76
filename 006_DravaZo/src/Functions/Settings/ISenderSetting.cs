using DravaZo.Functions.Settings.Transformers;
using System;

namespace DravaZo.Functions.Settings
{
    /// <summary>
    /// Defines information to send a message.
    /// </summary>
    public interface ISenderSetting : IActivitySetting, ISetting, ISettingWithFilters, ISettingWithTransformers, ISettingCanBeDisabled, IFunctionWithMessageSetting
    {
        /// <summary>
        /// Message Sent
        /// </summary>
        string MessageTemplate { get; set; }

        /// <summary>
        /// Message Sent. If we are sending an inbound message this will return the value in the sender of the value
        /// in the MessageTemplate. If we are sending a normal outbound message this is the same as 
        /// MessageTemplate.
        /// </summary>
        /// <param name="workflowInstance">The workflow instance that the template is being processed against.</param>
        /// <returns>String containing the filled in template for the current workflow.</returns>
        string MessageTemplateRuntimeValue(WorkflowInstance workflowInstance);

        bool InboundMessageNotAvailable { get; }

        bool UserCanEditTemplate { get; }
    }
}
