/*
 * Stores the configuration of one workflow activity: a disabled flag and GUID references to a
 * single filter setting and a single transformer setting. When the editor asks for child settings,
 * GetFilterInstances and GetTransformerInstances resolve each GUID in the same way. Each looks
 * first in the dictionary of settings being edited and then falls back to the FunctionHelpers
 * lookups. Each returns a list of at most one item, and the list is empty when neither source
 * finds the id. GetChildSettingInstances appends both results to the list from Setting. Details
 * resolves the obsolete Sender reference to build its summary text.
 */
using DravaZo.Functions.Activities;
using DravaZo.Integrations;
using DravaZo.Workflow;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DravaZo.Functions.Settings
{
    [Serializable()]
    public class ActivitySetting : Setting, IActivitySetting
    {
        /// <summary>
        /// Holds Guid.Empty until a filter setting is linked by id, and GetFilterInstances resolves
        /// the setting from this value.
        /// </summary>
        private Guid filters = Guid.Empty;
        private Guid transformers = Guid.Empty;

        public override string ConnectionTypeName
        {
            get
            {
                return "Activity";
            }
        }

        public Guid Filters
        {
            get { return filters; }
            set { filters = value; }
        }

        public Guid Transformers
        {
            get { return transformers; }
            set { transformers = value; }
        }

        /// <summary>
        /// This is virtual so subclasses can pin the flag; EditorSendingBehaviourSetting overrides
        /// it to always return true.
        /// </summary>
        [AiIgnore]
        public virtual bool FiltersNotAvailable { get; set; }

        [AiIgnore]
        public virtual bool TransformersNotAvailable { get; set; }

        private Guid sender = Guid.Empty;
        [Obsolete()]
        public Guid Sender
        {
            get { return sender; }
            set { sender = value; }
        }

        [AiIgnore]
        public virtual bool DisableNotAvailable {  get; set; }

        /// <summary>
        /// The empty-id check comes first so an unset sender never reaches the lookup. A sender id
        /// that no longer resolves also falls back to "Send to ...".
        /// </summary>
        public override string Details {
            get
            {
                if (Sender == Guid.Empty)
                    return "Send to ...";

                if (FunctionHelpers.GetSenderSettingById(sender) == null)
                    return "Send to ...";

                return "Send to " + FunctionHelpers.GetSenderSettingById(sender).Name;
            }
        }

        public override string SettingDialogType => "DravaZo.Dialogs.EditActivitySetting";

        public override string FunctionProviderType => "DravaZo.Functions.Activities.Activity";

        [DefaultValue(false)]
        public bool Disabled { get; set; }

        /// <summary>
        /// An entry in settingsBeingEdited takes precedence, so the editor sees the unsaved copy of
        /// the filter rather than the stored one. If the dictionary is null or has no entry for
        /// Filters, the stored setting is looked up instead.
        /// </summary>
        public List<ISetting> GetFilterInstances(Dictionary<Guid, ISetting> settingsBeingEdited)
        {
            List<ISetting> list = new List<ISetting>();
            if (settingsBeingEdited != null && settingsBeingEdited.ContainsKey(Filters))
            {
                list.Add(settingsBeingEdited[Filters]);
            }
            else
            {
                ISetting filterSetting = FunctionHelpers.GetFilterSettingById(Filters);
                if (filterSetting != null)
                    list.Add(filterSetting);
            }
            return list;
        }
        /// <summary>
        /// Resolves Transformers in the same order as GetFilterInstances: first the edited copy,
        /// then the stored lookup, and an empty list when neither finds it.
        /// </summary>
        public List<ISetting> GetTransformerInstances(Dictionary<Guid, ISetting> settingsBeingEdited)
        {
            List<ISetting> list = new List<ISetting>();
            if (settingsBeingEdited != null && settingsBeingEdited.ContainsKey(Transformers))
            {
                list.Add(settingsBeingEdited[Transformers]);
            }
            else
            {
                ISetting transfomerSetting = FunctionHelpers.GetTransformerSettingById(Transformers);
                if (transfomerSetting != null)
                    list.Add(transfomerSetting);
            }
            return list;
        }

        /// <summary>
        /// The order is the base children first, then the filter, then the transformer, and callers
        /// receive the entries in that order.
        /// </summary>
        public override List<ISetting> GetChildSettingInstances(Dictionary<Guid, ISetting> settingsBeingEdited)
        {
            List<ISetting> children = base.GetChildSettingInstances(settingsBeingEdited);
            children.AddRange(GetFilterInstances(settingsBeingEdited));
            children.AddRange(GetTransformerInstances(settingsBeingEdited));
            return children;
        }

    }
}
