/*
 * Combines the MLLP sender and editor sending behaviour settings, adding three flags for loading
 * application accept, error and reject.
 */
using DravaZo.Functions.Settings.Senders;

namespace DravaZo.Functions.Settings.EditorSendingBehaviours;

public interface IHL7V2EditorSendingBehaviourSetting : IMLLPSenderSetting, IEditorSendingBehaviourSetting
{
    bool LoadApplicationAccept { get; set; }

    bool LoadApplicationError { get; set; }

    bool LoadApplicationReject { get; set; }
}
