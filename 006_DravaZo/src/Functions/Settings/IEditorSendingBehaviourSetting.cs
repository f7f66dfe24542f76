/*
 * Editor sending behaviour setting built from the sender, activity, filter, transformer and
 * disable interfaces, plus a ProcessVariables flag.
 */
using DravaZo.Functions.Senders;
using DravaZo.Dialogs;
using DravaZo.Functions.SourceProviders;
using DravaZo.Functions.EditorSendingBehaviours;

namespace DravaZo.Functions.Settings;

public interface IEditorSendingBehaviourSetting : ISenderSetting, IActivitySetting, ISetting, ISettingWithFilters, ISettingWithTransformers, ISettingCanBeDisabled, IFunctionWithMessageSetting
{
    /// <summary>
    /// These are Guid references, so the automatic send and source provider settings are looked up
    /// by id.
    /// </summary>
    Guid AutomaticSendSettings { get; set; }

    Guid SourceProviderSettings { get; set; }

    bool ProcessVariables { get; set; }
}
