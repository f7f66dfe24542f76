using System;
using System.ComponentModel;

namespace DravaZo.Functions.Settings.Receivers
{
    /// <summary>
    /// Setting to describe a receiver that runs as a timer. 
    /// </summary>
    public interface ITimerReceiverSetting : IReceiverSetting, ISetting, IFunctionWithMessageSetting, ISettingWithActivities, ISettingWithFilters, ISettingCanBeDisabled, IWorkflowPattern, ISettingWithVariables, ISettingWithTransformers, IReceiverExecutesPostProcessSetting
    {
        /// <summary>
        /// The interval to wait between processing
        /// </summary>
        TimeSpan Interval { get; set; }

        /// <summary>
        /// Should we end this instance after processing the result of the first iteration
        /// </summary>
        bool EndAfterProcessing { get; set; }

        /// <summary>
        /// The number of iterations before ending the instance
        /// </summary>
        [DefaultValue(1)]
        int Iterations { get; set; }

        /// <summary>
        /// If any activity is filtered then don't do anything
        /// </summary>
        bool FilterIfAnyActivityIsFiltered { get; set; }
    }
}
