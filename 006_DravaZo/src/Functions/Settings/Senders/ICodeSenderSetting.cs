using System.Collections.Generic;

namespace DravaZo.Functions.Settings.Senders
{
    /// <summary>
    /// Setting to describe a sender function that will run inline code. 
    /// </summary>
    public interface ICodeSenderSetting : ISenderWithResponseSetting, ISenderSetting, IActivitySetting, ISetting, ISettingWithFilters, ISettingWithTransformers, ISettingCanBeDisabled, IFunctionWithMessageSetting, ISettingWithVariables
    {
        /// <summary>
        /// Gets or sets a value indicating whether the return result should be used as the message result
        /// </summary>
        bool UseResponse { get; set; }
        /// <summary>
        /// The C# code to execute
        /// </summary>
        string Code { get; set; }
        /// <summary>
        /// The list of variables to assign ot the execution as parameters
        /// </summary>
        List<string> VariableNames { get; set; }
    }
}
