/*
 * Base for filters. FilterMessage first runs the subclass's transformers through Transform, then
 * asks FunctionFilter whether to filter, and records the result on the current activity.
 * FunctionPrepare hands the filter settings to the shared transformer preparation. A failure in
 * either step is reported through Errored and turned into a false return rather than an exception.
 */
using System;

using DravaZo.Functions.Settings;
using DravaZo.Integrations;
using DravaZo.MessageLog;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using DravaZo.Functions.Transformers;
using TransformersDefault = DravaZo.Functions.Transformers.Default;
using IntegrationHost.Types;

namespace DravaZo.Functions.Filters
{
    public abstract class FilterHost : FunctionProvider, IFilter
    {
        protected abstract bool FunctionFilter(WorkflowInstance workflowInstance);
        protected abstract void FunctionTransform(WorkflowInstance workflowInstance);

        public FilterHost()
        {

        }

        protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {
            TransformersDefault.FunctionPrepareShared(workflowInstance, this.Setting);
        }

        

        public Settings.IFilterSetting Setting { get { return (Settings.IFilterSetting)this.baseSetting; } }

        /// <summary>
        /// Returns false only on error. True means the filter ran, whether or not the message was
        /// filtered.
        /// </summary>
        public bool FilterMessage(WorkflowInstance workflowInstance)
        {
            try
            {
                // Process Transformers
                if (!Transform(workflowInstance))
                {
                    // Thrown so that the catch below reports it as a filter error, carrying the
                    // workflow's error message.
                    throw new Exception("Error occured in the Filter Transformers. " + workflowInstance.ErrorMessage);
                }

                bool filtered = FunctionFilter(workflowInstance);

                ((ActivityInstance)workflowInstance.CurrentActivityInstance).Filtered = filtered;
                // The whole workflow is marked filtered only when there is at most one activity;
                // otherwise only the current activity carries the flag.
                if (filtered && workflowInstance.Activities.Count <= 1) {
                    workflowInstance.Filtered = true;
                }

                this.Status = FunctionProviderStatuses.Processing;

                if (Thread.CurrentThread.Name != "QueueThreadWorker")
                {
                    Manager.FunctionsProcessedForCurrentMessage.Add(this);
                }
            }
            catch (Exception ex)
            {
                Errored(workflowInstance, "Filter Error:  " + ex.Message, ex);
                return false;
            }

            return true;
        }

        public bool Transform(WorkflowInstance workflowInstance)
        {
            try
            {
                FunctionTransform(workflowInstance);

                this.Status = FunctionProviderStatuses.Processing;

                if (Thread.CurrentThread.Name != "QueueThreadWorker")
                {
                    Manager.FunctionsProcessedForCurrentMessage.Add(this);
                }

                return true;
            }
            catch (Exception ex)
            {
                // For Filters.Default, the message names the failing transformer and its position;
                // other filters get an empty label.
                string transformertoerroron = "";
                if (this is Filters.Default)
                {
                    transformertoerroron = "(" + ((DravaZo.Functions.Filters.Default)this).GetTransformerThatErrored() + ")";
                }
                Errored(workflowInstance, "Filter Transformer Error " + transformertoerroron + ":  " + ex.Message, ex);
                return false;
            }
        }
    }
}
