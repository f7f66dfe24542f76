/*
 * The abstract base of every setting. It carries a format version, an Id that is never empty, a
 * Name, and any JSON properties that have no matching member. Static helpers walk a root setting's
 * flow: GetAllActivitiesAtRootLevel collects the root id plus its activity ids, optionally
 * stopping at a given id. GetAllSettingInstances resolves those ids and adds each one's filter and
 * transformer settings.
 */
using DravaZo.Integrations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace DravaZo.Functions.Settings
{
    [Serializable()]
    public abstract class Setting : ISetting
    {
        /// <summary>
        /// Upgrade compares Version with this value. A larger stored version is rejected, and
        /// anything else is raised to 3.
        /// </summary>
        const int systemVersion = 3;
        public const string InvalidVersionMessage = "Cannot import this workflow as it was created on a newer version.  Please upgrade to import.";
        [AiIgnore]
        public int Version { get; set; } = systemVersion;
        /// <summary>
        /// A new id is created at construction. The getter also replaces Guid.Empty with a fresh
        /// id, so after Id = Guid.Empty the next read returns a new, non-empty Guid.
        /// </summary>
        private Guid id = Guid.NewGuid();
        [JsonIgnore]
        public abstract string Details { get; }
        [JsonIgnore]
        public abstract string SettingDialogType { get; }
        [JsonIgnore]
        public abstract string FunctionProviderType { get; }
        [JsonIgnore]
        public abstract string ConnectionTypeName { get; }

        public Guid Id
        {
            get
            {
                if (id == Guid.Empty)
                    id = Guid.NewGuid();

                return id;
            }
            set
            {
                id = value;
            }
        }

        public virtual string Name { get; set; }

        /// <summary>
        /// JsonExtensionData collects JSON properties with no matching member so they are written
        /// back on save. NonSerialized on the backing field keeps them out of binary serialization.
        /// </summary>
        [JsonExtensionData]
        [field: NonSerialized()]
        public IDictionary<string, JToken> UnknownJsonProperties { get; set; }
        public virtual List<ISetting> GetChildSettingInstances(Dictionary<Guid, ISetting> settingsBeingEdited)
        {
            return new List<ISetting>();
        }

        /// <summary>
        /// Throws when the data comes from a newer format. Otherwise it stamps the current version
        /// and returns null.
        /// </summary>
        public virtual string Upgrade()
        {
            if (Version > systemVersion)
                throw new Exception(InvalidVersionMessage);
            Version = systemVersion;
            return null;
        }

        public virtual void SwapActivityIds(Dictionary<Guid, Guid> oldAndNewGuidDictionary)
        {
        }
        public List<Guid> GetAllActivitiesAtRootLevel()
        {
            return GetAllActivitiesAtRootLevel(this);
        }

        public List<Guid> GetAllActivitiesAtRootLevel(Guid lastSettingId)
        {
            return GetAllActivitiesAtRootLevel(this, lastSettingId);
        }

        public static List<Guid> GetAllActivitiesAtRootLevel(ISetting setting)
        {
            return GetAllActivitiesAtRootLevel(setting, Guid.Empty);
        }

        /// <summary>
        /// The root id always comes first, and ids already in the list are not added again. For
        /// example, with root R and Activities [A, B, C], lastSettingId Empty gives [R, A, B, C],
        /// and B gives [R, A, B]. An id that is not in the list gives all four. With lastSettingId
        /// equal to R, the result is [R] unless R is a receiver with ReturnCustomResponse set.
        /// </summary>
        public static List<Guid> GetAllActivitiesAtRootLevel(ISetting setting, Guid lastSettingId)
        {
            List<Guid> ids = new List<Guid>();
            ids.Add(setting.Id);

            if (setting.Id == lastSettingId)//we have to process the last one again as we might need to process a response graph
            {
                if (!(setting is IReceiverWithResponseSetting customResponseSetting) || !customResponseSetting.ReturnCustomResponse)
                    return ids;
            }
            if (setting is ISettingWithActivities listOfActivitesSetting)

            {
                if (lastSettingId != Guid.Empty)
                {
                    foreach (Guid id in listOfActivitesSetting.Activities)
                    {
                        if (!ids.Contains(id))
                            ids.Add(id);
                        if (id == lastSettingId)
                            break; //end here as this is just for a flow
                    }
                }
                else
                {
                    foreach (Guid id in listOfActivitesSetting.Activities)
                    {
                        if (!ids.Contains(id))
                            ids.Add(id);
                    }
                }
            }
            return ids;
        }

        /// <summary>
        /// For each id that resolves, the setting is added first and then its filter, variable
        /// transformer and transformer, in that order. Unresolved ids are skipped, and this method
        /// does not check whether a setting is already in the list.
        /// </summary>
        public static List<ISetting> GetAllSettingInstances(ISetting rootSetting)
        {
            List<ISetting> settingsToAddTo = new List<ISetting>();
            foreach (Guid id in rootSetting.GetAllActivitiesAtRootLevel())
            {
                ISetting settingToAdd = FunctionHelpers.GetSettingById(id);
                if (settingToAdd != null)
                {
                    settingsToAddTo.Add(settingToAdd);


                    if (settingToAdd is ISettingWithFilters activityWithFilter)
                    {
                        ISetting filterToAdd = FunctionHelpers.GetSettingById(activityWithFilter.Filters);
                        if (filterToAdd != null)
                            settingsToAddTo.Add(filterToAdd);
                    }
                    if (settingToAdd is IReceiverSetting receiver)
                    {
                        ISetting transformerToAdd = FunctionHelpers.GetSettingById(receiver.VariableTransformers);
                        if (transformerToAdd != null)
                            settingsToAddTo.Add(transformerToAdd);
                    }
                    if (settingToAdd is ISettingWithTransformers activityWithTransformers)
                    {
                        ISetting transformerToAdd = FunctionHelpers.GetSettingById(activityWithTransformers.Transformers);
                        if (transformerToAdd != null)
                            settingsToAddTo.Add(transformerToAdd);
                    }
                }
            }
            return settingsToAddTo;
        }
    }
}
