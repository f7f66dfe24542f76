/*
 * Declares what a workflow designer dialog needs from its host: building the activity tree,
 * looking up settings and their dialogs by Guid, listing variables and bindable sources, and
 * moving between an activity and its filter or transformers. Settings are identified throughout by
 * Guid. The host keeps two Guid-keyed maps, one for settings being edited and one for settings
 * being deleted. IActivityUI and VariableTypes are small companions to the host contract.
 */
using DravaZo.Functions;
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.Receivers;
using DravaZo.Functions.Settings.Transformers;
using System;
using System.Collections.Generic;

namespace DravaZo.Dialogs
{
    public interface IActivityHost
    {
        void BuildTree();
        void RebuildTree();
        List<Guid> GetAllActivitiesAtRootLevel();
        List<ISetting> GetAllActivityInstances();
        List<MessageSettingAndDirection> GetAllBindableActivitiesForFiltersOrTransformers(Guid fromActivity);
        List<MessageSettingAndDirection> GetAllBindableActivitiesForActivities(Guid fromActivity);
        /// <summary>
        /// Same key and value types as the map ISetting.GetChildSettingInstances takes, so this map
        /// can be passed straight to it.
        /// </summary>
        Dictionary<Guid, ISetting> SettingsBeingEdited { get; }
        Dictionary<Guid, ISetting> SettingsBeingDeleted { get; }

        void ActivityAdded(IActivityUI activityUI);
        void ActivityRemoved(IActivityUI activityUI);
        ISetting GetSetting(Guid id);
        void SetSetting(ISetting setting);
        Guid CurrentSettingId { get; }
        string GetCurrentMessage();

        bool IsWorkflowDesignerRunningInDravaZo { get; }

        bool HostNewWorkflowWhenSaved { get; set; }

        string WorkflowPatternName { get; set; }

        ISetting RootSetting { get; }

        ISettingDialog GetCurrentDialogForSetting(ISetting setting);

        ISettingDialog CurrentDialog { get; }

        IActivityUI GetActivityUIForSetting(Guid id);

        Dictionary<string, IVariableCreator> GetAllVariables();

        /// <summary>
        /// Overload that adds a lastActivityId argument, matching the lastSettingId overload of
        /// ISetting.GetAllActivitiesAtRootLevel.
        /// </summary>
        Dictionary<string, IVariableCreator> GetAllVariables(Guid lastActivityId);

        Dictionary<string, IVariableCreator> GetRootActivityVariables();

        Dictionary<string, IVariableCreator> GetActivityVariables(Guid activityId);

        /// <summary>
        /// Returns a nullable IVariableCreator, so callers must handle null; currentActivityOnly is
        /// true when the argument is omitted.
        /// </summary>
        IVariableCreator? GetExistingVariable(CreateVariableTransformerAction potentialVariable, Guid activityId, bool currentActivityOnly = true);

        bool IsSettingDialogValid(Guid id);

        ISetting NavigateToTransformerOfActivity(ISetting activitySettingWithTransformers);

        ISetting NavigateToVariableTransformerOfActivity(ISetting activitySettingWithTransformers);

        ISetting NavigateToFilterOfActivity(ISetting activitySettingWithTransformers );

        ISetting GetParentActivity(Guid settingId);

        ISetting GetActivity(Guid settingId);

        List<TransformerType> GetAllTransformerTypes();

        ITransformerAction CreateNewTransformerActionInstance(TransformerType transformerType);

        /// <summary>
        /// Two overloads let callers pass either a setting's Guid or the ISetting itself, each with
        /// a MessageSourceDirection.
        /// </summary>
        MessageTypes GetMessageType(Guid setting, MessageSourceDirection direction);

        MessageTypes GetMessageType(ISetting setting, MessageSourceDirection direction);

        void RefreshBindingTree();

        ISettingDialog GetOrCreateTransformerDialog(ISetting activitySettingWithTransformers);

        ISettingDialog GetOrCreateVariableTransformerDialog(ISetting activitySettingWithTransformers);

        void ShowCorrectTabsForActivity(ISetting setting);

        void HighlightCurrentPath(string path, MessageTypes messageType);

        bool IsHosted();
    }

    /// <summary>
    /// Exposes only a Guid, the same key type the host's setting lookups take.
    /// </summary>
    public interface IActivityUI
    {
        Guid Id { get; }
    }

    public enum VariableTypes
    {
        Workflow,
        System,
        Global
    }
}
