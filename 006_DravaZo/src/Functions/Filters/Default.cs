/*
 * Evaluates a filter's conditions after running its transformers through the shared
 * Transformers.Default engine. It reports which transformer failed using the index that engine
 * updates.
 */
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json.Linq;


using DravaZo.MessageFilters;
using DravaZo.Functions.Settings;
using DravaZo.Integrations;
using DravaZo.Functions;
using TransformersDefault = DravaZo.Functions.Transformers.Default;


namespace DravaZo.Functions.Filters
{
    public class Default : FilterHost
    {
        private Stack<bool> ConditionResults = new Stack<bool>();

        /// <summary>
        /// Transformer index, passed by ref to TransformersDefault.FunctionTransform and read
        /// afterwards by GetTransformerThatErrored.
        /// </summary>
        private int i;

        public Default()
        {

        }

        /// <summary>
        /// Returns true when the message should be filtered. With no conditions configured the
        /// message is never filtered; otherwise it is filtered when EvaluateConditions returns
        /// false.
        /// </summary>
        protected override bool FunctionFilter(WorkflowInstance workflowInstance)
        {
            if (this.Setting.Filters == null || this.Setting.Filters.Count == 0)
            {
                return false;
            }

            return !MessageFilter.EvaluateConditions(workflowInstance, this.Setting.Filters.ToList());
        }

        public string GetTransformerThatErrored()
        {
            // The position is reported one-based: for example, i of 2 gives 'position 3'. An
            // out-of-range i falls back to the unknown-transformer text.
            var transformer = this.Setting.Transformers != null && i >= 0 && i < this.Setting.Transformers.Count ? (Settings.ITransformerAction)this.Setting.Transformers[i] : null;

            if (transformer != null)
            {
                return "'" + transformer.Description + "' at position " + (i + 1);
            }
            else
            {
                return "Unknown Filter Transformer at position "  + (i + 1);
            }
        }

        protected override void FunctionTransform(WorkflowInstance workflowInstance)
        {
            // Cleared so condition results from a previous message do not carry into this run.
            ConditionResults.Clear();
            TransformersDefault.FunctionTransform(workflowInstance, (Settings.ITransformerSetting)Setting, ref i, ConditionResults);
        }
    }
}
