/*
 * Dialog contract for editing one setting. It loads the setting and reads it back, links to an
 * IActivityHost, forces its id, toggles disabled, validates and highlights a path.
 */
using DravaZo.Dialogs;
using DravaZo.Functions;
using DravaZo.Functions.Settings;
using System;
using System.Collections.Generic;

namespace DravaZo
{
    public interface ISettingDialog
    {
        event DialogValidatedEventHandler DialogValidated;

        void SetConnectionSetting(ISetting connection);

        ISetting GetConnectionSetting();

        IActivityHost ActivityHost { get; set; }

        string SettingTypeDisplayName {get;}

        bool HasBeenLoaded { get; set; }

        Guid SettingId { get; }

        List<ISettingDialog> AlternativeSettingDialogList { get; set; }

        void ForceSettingID( Guid settingId);

        /// <summary>
        /// Disabled is read-only; changes go through SetDisabled.
        /// </summary>
        bool Disabled { get; }
        void SetDisabled(bool disabled);

        /// <summary>
        /// IsValid and ValidationMessage are settable beside Validate and the DialogValidated
        /// event.
        /// </summary>
        bool IsValid {get; set; }
        string ValidationMessage { get; set; }
        void Validate();

        void HighlightPath(string path, MessageTypes messageType);
    }
}
