using System.Collections.Generic;

namespace DravaZo.Functions.Settings.Receivers
{
    /// <summary>
    /// Setting to describe a DICOM receiver. 
    /// </summary>
    public interface IDicomReceiverSetting : IReceiverSetting, ISetting, IFunctionWithMessageSetting, ISettingWithActivities, ISettingWithFilters, ISettingCanBeDisabled, IWorkflowPattern, ISettingWithVariables, ISettingWithTransformers
    {
        /// <summary>
        /// The port to listen on.
        /// </summary>
        int Port { get; set; }

        /// <summary>
        /// Our Application Entity Title identifier.
        /// </summary>
        string OurAET { get; set; }

        /// <summary>
        /// List of accepted Application Entity Titles. Comma delimited.
        /// </summary>
        string AcceptedCallingAETs { get; set; }
    }
}
