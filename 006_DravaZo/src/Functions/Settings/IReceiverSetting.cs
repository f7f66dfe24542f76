/*
 * Receiver setting that combines the message, activities, filters, disable and pattern interfaces.
 * It adds templates and refers to its variable transformers by Guid rather than holding them.
 */
using DravaZo.Functions.Settings.Transformers;
using System;

namespace DravaZo.Functions.Settings
{
    public interface IReceiverSetting : ISetting, IFunctionWithMessageSetting, ISettingWithActivities, ISettingWithFilters, ISettingCanBeDisabled, IWorkflowPattern
    {
        bool AddIncomingMessageToCurrentTab { get; set; }

        string ReceivedMessageTemplate { get; set; }

        Guid VariableTransformers { get; set; }

        [DravaZo.Integrations.AiIgnore]
        bool VariableTransformersNotAvailable { get; set; }
    }
}
