/*
 * Marks the start of a conditional block of transformer actions. Running it evaluates its Filters
 * against the workflow instance and stores the outcome in ConditionResult, which it only records
 * and does not act on. PairId and IsPairSelected come from ITransformerActionWithPair, which the
 * end-conditional and for-each actions also implement. Highlight extends the base search into
 * every filter's paths. Clone can swap in a reordered filter list held in NewArrangedFilters.
 */
using DravaZo.Integrations;
using DravaZo.MessageFilters;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace DravaZo.Functions.Settings
{
	[Serializable]
	public class BeginConditionalTransformerAction : TransformerAction, ITransformerActionWithPair
	{

		#region constructors
		public BeginConditionalTransformerAction()
		{
		}

		#endregion


		#region private variables
		private bool isPairSelected=false;
		#endregion // private variables

		#region public properties
		public override string ToString()
		{
			return "Begin Conditional";
		}

		[AiIgnore]
		public bool ConditionResult { get; set; }

		/// <summary>
		/// The incoming fromValue is ignored, so the result depends only on the filters. ToList
		/// passes a snapshot of the collection to the evaluator.
		/// </summary>
		public override void SetTheToValue(WorkflowInstance workflowInstance, string fromValue)
		{
			ConditionResult = MessageFilter.EvaluateConditions(workflowInstance, Filters.ToList());
		}
		#endregion

		#region Nonserialized propertiues
		[JsonIgnore]
		public override string TransformerName { get { return "Begin Conditional"; } }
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
		[AiIgnore]
		public List<MessageFilter> NewArrangedFilters { get; set; }

		/// <summary>
		/// Empty search text clears the highlight without calling the base class. Otherwise each
		/// filter is checked in turn. The filter's ToPath is tested only when its comparer uses a
		/// value, and then its source Path is tested. The loop stops at the first match, so
		/// IsHighlighted ends true only if some path matched.
		/// </summary>
		public override void Highlight(string text, MessageSourceDirection direction, Guid setting)
		{
			if (string.IsNullOrEmpty(text))
			{
				IsHighlighted = false;
			}
			else
			{
				base.Highlight(text, direction, setting);
				if (!IsHighlighted)
				{
					foreach (MessageFilter filter in Filters)
					{
						if (filter.ComparerUsesValue())
						{
							IsHighlighted = HighlightTextValue(filter.ToPath, filter.ToSetting, filter.ToDirection, text, direction, setting);
							if (IsHighlighted)
							{
								break;
							}
						}
						IsHighlighted = HighlightTextValue(filter.Path, filter.FromSetting, filter.FromDirection, text, direction, setting);
						if (IsHighlighted)
						{
							break;
						}
					}
				}
			}
		}
		/// <summary>
		/// When NewArrangedFilters is set, the clone's Filters is replaced by a new collection
		/// built from that list. The copy then carries the new order, and this instance keeps its
		/// own collection.
		/// </summary>
		public override ITransformerAction Clone()
		{
			BeginConditionalTransformerAction action = (BeginConditionalTransformerAction)base.Clone();
			if (NewArrangedFilters != null) action.Filters = new ObservableCollection<MessageFilter>(NewArrangedFilters);
			return action;
		}

		[AiDescription("List of the conditions.  A filter holds each part of the condition")]
		public ObservableCollection<MessageFilter> Filters { get; set; } = new ObservableCollection<MessageFilter>();
	}
}
