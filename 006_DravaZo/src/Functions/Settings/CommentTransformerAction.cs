/*
 * Holds a free-text note among the transformer actions. Running it changes no message and no
 * variable. ToString and TransformerName both return "Comment".
 */
using DravaZo.Integrations;
using Newtonsoft.Json;
using System;

namespace DravaZo.Functions.Settings
{
    [Serializable]
	[AiIgnore("FromPath")]
	[AiIgnore("FromSetting")]
	[AiIgnore("FromDirection")]
	[AiIgnore("FromType ")]
	public class CommentTransformerAction : TransformerAction
	{
		#region constructors
		// Empty constructor
		public CommentTransformerAction() { }
		#endregion

		#region private variables
		private string comment;

		#endregion // private variables

		#region public properties
		[AiDescription("The comment Text")]
		public string Comment
		{
			get
			{
				return comment;
			}
			set
			{
				comment = value;
				NotifyPropertyChanged("Comment");
			}
		}

		public override string ToString()
		{
			return "Comment";
		}

		/// <summary>
		/// Nothing runs, so a comment can sit anywhere in the action list without affecting the
		/// output.
		/// </summary>
		public override void SetTheToValue(WorkflowInstance workflowInstance, string fromValue)
		{
			// Intentionally do nothing
		}
		#endregion


		#region Nonserialized properties
		[JsonIgnore]
		public override string TransformerName { get { return "Comment"; } }
		#endregion

	}
}
