/*
 * An ISetting with fixed values. Id is always Guid.Empty, Name is empty, Disabled is false, and
 * all three setters discard what they are given. Details reads "Setting not set". The members
 * marked JsonIgnore are left out of JSON serialization. The root-level activity queries go to
 * Setting's static helper, whose list therefore starts with Guid.Empty. Upgrade returns an empty
 * string instead of running the version check in Setting.
 */
using DravaZo.Integrations;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace DravaZo.Functions.Settings
{
    public class NotSetSetting : ISetting
    {
        [JsonIgnore]
        public string ConnectionTypeName => throw new NotImplementedException();

        public string Details => "Setting not set";

        public bool Disabled { get => false; set { } }

        [JsonIgnore]
        public string FunctionProviderType => throw new NotImplementedException();

        public Guid Id { get => Guid.Empty; set { } }

        public string Name { get => ""; set { } }
        [JsonIgnore]
        public string SettingDialogType => throw new NotImplementedException();

        [JsonIgnore]
        public int Version { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

        public List<ISetting> GetChildSettingInstances(Dictionary<Guid, ISetting> settingsBeingEdited)
        {
            throw new NotImplementedException();
        }

        public void SwapActivityIds(Dictionary<Guid, Guid> oldAndNewGuidDictionary)
        {
        }

        public string Upgrade()
        {
            return "";
        }
        public List<Guid> GetAllActivitiesAtRootLevel()
        {
            return Setting.GetAllActivitiesAtRootLevel(this);
        }

        public List<Guid> GetAllActivitiesAtRootLevel(Guid lastSettingId)
        {
            return Setting.GetAllActivitiesAtRootLevel(this, lastSettingId);
        }
    }
}
