/*
 * Extends a receiver setting with response control. It has flags for accept, error, reject, custom
 * or no response, plus a response template, a priority for when to respond and an activity to take
 * the response from.
 */
using System;
using DravaZo.Functions.Settings.Transformers;

namespace DravaZo.Functions.Settings
{
    public interface IReceiverWithResponseSetting : IReceiverSetting, ISetting, IFunctionWithMessageSetting, ISettingWithActivities, ISettingWithFilters, ISettingCanBeDisabled, IWorkflowPattern, ISettingWithTransformers
    {
        bool ReturnApplicationAccept { get; set; }

        bool ReturnApplicationError { get; set; }
        string ErrorMessage { get; set; }

        bool ReturnApplicationReject { get; set; }
        string RejectMessage { get; set; }

        bool ReturnCustomResponse { get; set; }

        bool ReturnNoResponse { get; set; }

        string ResponseMessageTemplate { get; set; }

        /// <summary>
        /// Runtime counterpart of ResponseMessageTemplate, evaluated against a workflow instance.
        /// </summary>
        string ResponseMessageTemplateRuntimeValue(WorkflowInstance workflowInstance);

        ReturnResponsePriority ReponsePriority { get; set; }

        bool ReturnResponseFromActivity { get; set; }

        string ReturnResponseFromActivityName { get; set; }

        Guid ReturnResponseFromActivityId { get; set; }
    }
}
