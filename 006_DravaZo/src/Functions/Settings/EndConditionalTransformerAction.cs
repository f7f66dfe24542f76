/*
 * Marks the end of a conditional block, and running it does nothing. It shares PairId and
 * IsPairSelected through ITransformerActionWithPair with the begin-conditional and for-each
 * actions. Setting IsPairSelected raises a change notification.
 */
using DravaZo.Integrations;
using Newtonsoft.Json;
using System;

namespace DravaZo.Functions.Settings
{
	[Serializable]
	public class EndConditionalTransformerAction : TransformerAction,ITransformerActionWithPair
	{

		#region constructors
		/// <summary>
		/// Default constructor
		/// </summary>
		public EndConditionalTransformerAction()
		{
		}

		#endregion

		#region private variables
		private bool isPairSelected=false;
        #endregion // private variables

        #region public properties
        public override string ToString()
		{
			return "End Conditional";
		}

		public override void SetTheToValue(WorkflowInstance workflowInstance, string fromValue)
		{
		}
		#endregion

		#region Nonserialized properties
		[JsonIgnore]
		public override string TransformerName { get { return "End Conditional"; } }
		#endregion



		public int PairId { get; set; }
		[AiIgnore]
		public bool IsPairSelected
		{
			get
			{
				return isPairSelected;
			}
			set
			{
				isPairSelected = value;
				NotifyPropertyChanged("IsPairSelected");
			}
		}

	}
}
