/*
 * Sender setting that adds a response template, a flag for whether a response is available, a flag
 * for a differing response type, and the response message type; all three additions besides the
 * template are get-only.
 */
using DravaZo.Functions.Settings.Transformers;

namespace DravaZo.Functions.Settings;

public interface ISenderWithResponseSetting : ISenderSetting, IActivitySetting, ISetting, ISettingWithFilters, ISettingWithTransformers, ISettingCanBeDisabled, IFunctionWithMessageSetting
{
    string ResponseMessageTemplate { get; set; }

    bool ResponseNotAvailable { get; }

    bool DifferentResponseMessageType { get; }

    /// <summary>
    /// Message type of the response
    /// </summary>
    DravaZo.Functions.MessageTypes ResponseMessageType { get; }
}
