namespace DravaZo.Functions.Settings.Senders
{
    /// <summary>
    /// Setting to describe a sender function that will load information into the editor. 
    /// </summary>
    public interface IWebServiceEditorSetting : IEditorSendingBehaviourSetting, ISenderSetting, IActivitySetting, ISetting, ISettingWithFilters, ISettingWithTransformers, ISettingCanBeDisabled, IFunctionWithMessageSetting, IWebServiceSenderSetting, ISenderWithResponseSetting
    {
        /// <summary>
        /// Whether to load the result if its not a command based result to insert into the existing content.
        /// </summary>
        bool LoadResult { get; set; }
    }
}
