/*
 * Static guards that either return normally or throw when an alert, schedule, trace draft or
 * archived definition names a workflow other than the one in the request route. They share no
 * state and do not call each other. The one exception is EnforceTraceAuthority, which changes the
 * trace request in place instead of rejecting it.
 */
using DravaZo;
using DravaZo.Functions;
using DravaZo.Functions.Settings;
using DravaZo.Workflow;
using IntegrationHost.Types;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace IntegrationHost.Server
{
    /// <summary>
    /// Validates workflow resource references supplied by otherwise authorized clients.
    /// Authorization proves access to a workflow route; these checks prevent substituting another workflow in a child resource.
    /// </summary>
    internal static class WorkflowRequestGuards
    {
        /// <summary>Requires an alert to belong to an existing workflow in the request route.</summary>
        internal static void RequireAlertOwner(Guid workflowId, Alert alert, bool workflowExists)
        {
            if (alert == null || alert.WorkflowId != workflowId)
                throw new ArgumentException("The alert workflow must match the requested workflow.");
            // An empty route id skips the existence check, so an alert whose WorkflowId is also
            // Guid.Empty passes even when workflowExists is false.
            if (workflowId != Guid.Empty && !workflowExists)
                throw new ArgumentException("The selected workflow no longer exists.");
        }

        internal static void RequireScheduleOwner(Guid workflowId, Schedule schedule)
        {
            // Unlike alerts, schedules are always rejected when the route id is Guid.Empty.
            if (workflowId == Guid.Empty || schedule == null || schedule.WorkflowId != workflowId)
                throw new InvalidDataException("The schedule must belong to the workflow in the request route.");
        }

        /// <summary>Forces non-privileged audited traces into their simulation-only mode.</summary>
        internal static void EnforceTraceAuthority(WorkflowTraceExecutionRequest request, bool canExecute)
        {
            if (request == null || canExecute)
                return;
            // A policy is created only when none was sent. An existing policy keeps its other
            // settings, such as per-activity entries, and only these two flags are forced on.
            request.SimulationPolicy ??= new WorkflowTraceSimulationPolicy();
            request.SimulationPolicy.EnforceSimulationOnly = true;
            request.SimulationPolicy.RequireScriptedExternalSideEffects = true;
        }

        /// <summary>
        /// The unsaved graph and inbound subject must belong to the authorized workflow.
        /// </summary>
        internal static void RequireTraceGraphOwner(WorkflowTraceExecutionRequest request, WorkflowFile workflow)
        {
            if (request == null || request.WorkflowId == Guid.Empty ||
                (workflow?.WorkflowPattern == null || workflow.WorkflowPattern.Count == 0 ||
                 workflow.WorkflowPattern.Any(setting => setting == null || setting.Id == Guid.Empty)))
                throw new InvalidDataException("A complete workflow draft is required for Trace.");

            // Comparing this set's size with the pattern count below catches duplicate ids. For
            // example, three settings where two share an id give a set of 2 against a count of 3,
            // which is rejected.
            HashSet<Guid> ids = workflow.WorkflowPattern.Select(setting => setting.Id).ToHashSet();
            var receivers = workflow.WorkflowPattern.OfType<IReceiverSetting>().ToArray();
            // The draft must hold exactly one receiver, and its Id must equal the workflow id. The
            // inbound ReceiverSettingId may be Guid.Empty or must equal that same id.
            if (ids.Count != workflow.WorkflowPattern.Count || receivers.Length != 1 || receivers[0].Id != request.WorkflowId ||
                request.Inbound == null || (request.Inbound.ReceiverSettingId != Guid.Empty && request.Inbound.ReceiverSettingId != request.WorkflowId))
                throw new InvalidDataException("The Trace receiver must belong to the authorized workflow.");

            foreach (ISettingWithActivities owner in workflow.WorkflowPattern.OfType<ISettingWithActivities>())
            {
                // A null Activities list falls through to the throw. An empty list passes, because
                // Any finds no outside id.
                if (owner.Activities != null && !owner.Activities.Any(id => !ids.Contains(id)))
                    continue;
                throw new InvalidDataException("The Trace draft references an activity outside this workflow.");
            }

            // Comparing with true means a missing policy or a null Activities list yields null
            // here and does not throw.
            if (request.SimulationPolicy?.Activities?.Any(policy => policy == null || !ids.Contains(policy.SettingId)) == true)
                throw new InvalidDataException("Every Trace activity policy must belong to this workflow draft.");
        }

        /// <summary>
        /// Historical revisions authorize through both the workflow identity and their immutable receiver child setting.
        /// This prevents a definition for another workflow from being displayed by the route's workflow GUID.
        /// </summary>
        internal static void RequireArchivedWorkflowOwner(Guid workflowId, WorkflowFile workflow)
        {
            var receivers = workflow?.WorkflowPattern?.OfType<IReceiverSetting>().ToArray();
            // The recorded WorkflowId is a string. A null or unparseable value fails TryParse and
            // is rejected, as is a pattern without exactly one receiver whose Id matches the
            // route.
            if (workflowId == Guid.Empty || !Guid.TryParse(workflow?.WorkflowId, out Guid recordedWorkflowId) ||
                recordedWorkflowId != workflowId || receivers == null || receivers.Length != 1 ||
                receivers[0].Id != workflowId)
                throw new InvalidDataException("The archived definition does not belong to the authorized workflow.");
        }
    }
}
