/*
 * Defines the "Next" transformer action, which writes no value: SetTheToValue does nothing, and
 * each PrepareItteration call resets ForEachLocation to zero. It also carries a PairId and a
 * selection flag that raises a change notification when set.
 */
using System;
using Newtonsoft.Json;
using DravaZo.Integrations;

namespace DravaZo.Functions.Settings
{
    [AiIgnore("FromPath")]
    [AiIgnore("FromSetting")]
    [AiIgnore("FromDirection")]
    [AiIgnore("FromType")]
    [Serializable()]
    public class NextTransformerAction : TransformerAction, ITransformerActionWithPair
    {
        /// <summary>
        /// Marked NonSerialized, so binary serialization skips it and a deserialized action reports
        /// the flag as false.
        /// </summary>
        [NonSerialized()]
        bool isPairSelected = false;

        public override string ToString()
        {
            return "Next";
        }

        [JsonIgnore] public override string TransformerName => "Next";
        public override void SetTheToValue(WorkflowInstance workflowInstance, string fromValue)
        {
        }

        [AiIgnore()]
        public int ForEachLocation { get; internal set; }
        /// <summary>
        /// Each iteration starts its position count again at zero.
        /// </summary>
        public override void PrepareItteration(WorkflowInstance workflowInstance)
        {
            ForEachLocation = 0;
        }

        public int PairId { get; set; }

        [AiIgnore()]
        public bool IsPairSelected
        {
            get { return isPairSelected; }
            set { isPairSelected = value; NotifyPropertyChanged(nameof(IsPairSelected)); }
        }
    }
}
