/*
 * Common setting contract: name, id, version and the dialog and provider type names, plus child
 * lookup, upgrade, id remapping and root-activity listing.
 */
using DravaZo.Dialogs;
using DravaZo.Integrations;
using DravaZo.Functions.Settings.Transformers;
using System;
using System.Collections.Generic;

namespace DravaZo.Functions.Settings
{
    /// <summary>
    /// Contains the information required to contain setting up a receiver, sender or message type.
    /// </summary>
    public interface ISetting
    {
        string Name { get; set; }

        string Details { get; }

        Guid Id { get; set; }

        string SettingDialogType { get; }

        string FunctionProviderType { get;  }

        string ConnectionTypeName { get; }

        /// <summary>
        /// Takes a Guid-keyed edit map of the same shape as IActivityHost.SettingsBeingEdited.
        /// </summary>
        List<ISetting> GetChildSettingInstances( Dictionary<Guid, ISetting> settingsBeingEdited );

        int Version { get; set; }

        string Upgrade();


        /// <summary>
        /// Maps each old Guid to a new one, for settings that refer to activities by id.
        /// </summary>
        void SwapActivityIds(Dictionary<Guid, Guid> oldAndNewGuidDictionary);

        List<Guid> GetAllActivitiesAtRootLevel();

        List<Guid> GetAllActivitiesAtRootLevel(Guid lastSettingId);
    }

    
}
