namespace DravaZo.Functions.Settings.Senders
{
    /// <summary>
    /// Setting to describe a sender function that will send a DICOM message. 
    /// </summary>
    public interface IDicomSenderSetting : ISenderSetting, IActivitySetting, ISetting, ISettingWithFilters, ISettingWithTransformers, ISettingCanBeDisabled, IFunctionWithMessageSetting
    {
        /// <summary>
        /// Gets or sets the remote host where the DICOM Receiver is listening.
        /// </summary>
        string RemoteHost { get; set; }

        /// <summary>
        /// Gets or sets the port to connect on
        /// </summary>
        int RemotePort { get; set; }

        /// <summary>
        /// Our Application Entity Title identifier.
        /// </summary>
        string OurAET { get; set; }

        /// <summary>
        /// The AET of the remote system
        /// </summary>
        string RemoteAET { get; set; }

        /// <summary>
        /// Timeout for sending/receiving data
        /// </summary>
        int TimeoutSeconds { get; set; }
    }
}
