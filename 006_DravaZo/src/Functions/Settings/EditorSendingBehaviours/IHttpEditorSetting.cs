/*
 * Combines editor, HTTP sender and sender-with-response settings, adding a LoadResult flag.
 */
using DravaZo.Functions.Settings.Senders;

namespace DravaZo.Functions.Settings.EditorSendingBehaviours;

public interface IHttpEditorSetting : IEditorSendingBehaviourSetting, IHttpSenderSetting, ISenderWithResponseSetting
{
    bool LoadResult { get; set; }
}
