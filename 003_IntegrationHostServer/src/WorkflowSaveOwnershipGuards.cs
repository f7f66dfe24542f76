/*
 * Checks the structure of a workflow document before it replaces stored settings, then checks
 * ownership against what is already stored. RequireShape requires unique non-empty ids, exactly
 * one receiver that carries the workflow id and comes first, only allowed setting categories, and
 * references that resolve inside the document to the right kinds. It also requires every setting
 * to be reachable from the receiver, then finishes with the binding guards. RequireOwnership adds
 * evidence supplied by the caller about which stored settings belong to this workflow and which to
 * others. References lists the outgoing ids of one setting, and CollectOwnedIds walks them from a
 * root.
 */
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.Receivers;

namespace IntegrationHost.Server;

internal static class WorkflowSaveOwnershipGuards
{
    internal static void RequireShape(Guid workflowId, IReadOnlyCollection<ISetting>? settings)
    {
        // Duplicates are found by comparing the distinct count with the total. For example, two
        // settings sharing an id give 3 distinct ids for 4 settings.
        if (workflowId == Guid.Empty || settings is null || settings.Count == 0
            || settings.Any(item => item is null || item.Id == Guid.Empty)
            || settings.Select(item => item.Id).Distinct().Count() != settings.Count)
            throw new InvalidDataException("Workflow settings require unique nonempty identities.");
        IReceiverSetting[] receivers = settings.OfType<IReceiverSetting>().ToArray();
        // The single receiver must carry the workflow's own id and must also be the first setting
        // in the collection's order.
        if (receivers.Length != 1 || receivers[0].Id != workflowId || settings.First().Id != workflowId)
            throw new InvalidDataException("The workflow must contain exactly its authorized receiver.");
        // Every setting must also be a receiver, activity or transformer setting, so a sender or
        // filter setting passes only if it also implements one of those. The listed categories are
        // refused even when they do.
        if (settings.Any(item => item is IEditorSendingBehaviourSetting or IAutomaticSendSetting or ISourceProviderSetting
            or IClientResponseDestinationSetting or IMessageTypeSetting
            || (item is not IReceiverSetting && item is not IActivitySetting && item is not ITransformerSetting)))
            throw new InvalidDataException("The document contains a setting outside the workflow setting categories.");
        HashSet<Guid> ids = new(settings.Select(item => item.Id));
        // This check must stay before the byId lookups below, which would throw
        // KeyNotFoundException for an id outside the document. From here on, every non-empty
        // reference is known to be present.
        if (settings.SelectMany(References).Any(id => !ids.Contains(id)))
            throw new InvalidDataException("The workflow references a setting outside its document.");
        Dictionary<Guid, ISetting?> byId = settings.ToDictionary(item => item.Id);
        foreach (ISetting setting in settings)
        {
            // An activity entry may point at an activity, a transformer, or the workflow id
            // itself, which is the receiver.
            if (setting is ISettingWithActivities ownerships && ownerships.Activities is not null
                && ownerships.Activities.Any(id => id == Guid.Empty || (byId[id] is not IActivitySetting && byId[id] is not ITransformerSetting && id != workflowId)))
                throw new InvalidDataException("The workflow has an invalid activity reference.");
            if (setting is ISettingWithSenders senders && senders.Senders is not null
                && senders.Senders.Any(id => id == Guid.Empty || byId[id] is not ISenderSetting))
                throw new InvalidDataException("The workflow has an invalid sender reference.");
            if (setting is ISettingWithFilters filters && filters.Filters != Guid.Empty && byId[filters.Filters] is not IFilterSetting)
                throw new InvalidDataException("The workflow has an invalid filter reference.");
            if (setting is ISettingWithTransformers transforms && transforms.Transformers != Guid.Empty && byId[transforms.Transformers] is not ITransformerSetting)
                throw new InvalidDataException("The workflow has an invalid transformer reference.");
            if (setting is IReceiverSetting receiverSetting && receiverSetting.VariableTransformers != Guid.Empty
                && byId[receiverSetting.VariableTransformers] is not ITransformerSetting)
                throw new InvalidDataException("The workflow has an invalid variable transformer reference.");
        }
        // The walk from the receiver must reach every setting. For example, receiver R listing
        // activity A, plus a transformer T that nothing references, yields {R, A}, a count of 2
        // against 3 settings.
        if (CollectOwnedIds(receivers[0], id => byId[id]).Count != settings.Count)
            throw new InvalidDataException("Every saved setting must belong to the receiver's workflow graph.");
        // Binding checks run last, on a document already known to be closed and connected.
        WorkflowSaveBindingGuards.RequireLocalBindings(settings);
    }

    internal static void RequireOwnership(Guid workflowId, IReadOnlyCollection<ISetting>? settings, ISet<Guid>? currentOwned, ISet<Guid>? foreignOwned, Func<Guid, bool>? settingExists)
    {
        RequireShape(workflowId, settings);
        if (currentOwned is null || foreignOwned is null || settingExists is null)
            throw new ArgumentNullException("Workflow ownership evidence is required.");
        // Ids claimed both by this workflow and by another one block the save outright.
        if (currentOwned.Any(foreignOwned.Contains))
            throw new InvalidDataException("The existing workflow has shared settings and cannot be replaced safely.");
        // A setting is refused when foreignOwned has it, or when settingExists reports it and
        // currentOwned does not. An id that settingExists does not report is accepted as new.
        if (settings!.Any(item => foreignOwned.Contains(item.Id) || (settingExists(item.Id) && !currentOwned.Contains(item.Id))))
            throw new InvalidDataException("The workflow contains a setting owned outside the selected workflow.");
    }

    /// <summary>
    /// Depth-first walk with an explicit stack. When owned.Add returns false the setting was
    /// already visited and is skipped, so cycles end. A reference that resolve cannot find is
    /// recorded as owned but not followed, and a null root gives an empty set.
    /// </summary>
    internal static HashSet<Guid> CollectOwnedIds(ISetting? root, Func<Guid, ISetting?> resolve)
    {
        HashSet<Guid> owned = new();
        if (root == null) return owned;
        Stack<ISetting?> pending = new();
        pending.Push(root);
        while (pending.Count > 0)
        {
            ISetting? item = pending.Pop();
            if (item == null || !owned.Add(item.Id)) continue;
            foreach (Guid id in References(item))
            {
                ISetting? child = resolve(id);
                if (child == null) owned.Add(id);
                else if (!owned.Contains(id)) pending.Push(child);
            }
        }
        return owned;
    }

    /// <summary>
    /// Lazily yields a setting's outgoing references in a fixed order (activities, senders, filter,
    /// transformers, variable transformers) and skips Guid.Empty. Duplicates are not removed.
    /// </summary>
    private static IEnumerable<Guid> References(ISetting setting)
    {
        if (setting is ISettingWithActivities activities && activities.Activities is not null)
            foreach (Guid id in activities.Activities) if (id != Guid.Empty) yield return id;
        if (setting is ISettingWithSenders senders && senders.Senders is not null)
            foreach (Guid id in senders.Senders) if (id != Guid.Empty) yield return id;
        if (setting is ISettingWithFilters filters && filters.Filters != Guid.Empty) yield return filters.Filters;
        if (setting is ISettingWithTransformers transformers && transformers.Transformers != Guid.Empty) yield return transformers.Transformers;
        if (setting is IReceiverSetting receiver && receiver.VariableTransformers != Guid.Empty) yield return receiver.VariableTransformers;
    }
}
