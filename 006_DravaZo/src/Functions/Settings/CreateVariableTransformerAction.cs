/*
 * Sets a workflow variable. SetTheToValue formats the incoming value with Variable.ProcessFormat
 * and stores the result under VariableName. Highlight also matches the search text against the
 * variable's "${Name}" reference when variables are being searched. The explicit
 * IVariableCreator.Clone returns a shallow copy for callers that work through that interface.
 */
using DravaZo.Integrations;
using Newtonsoft.Json;
using System;

namespace DravaZo.Functions.Settings
{
	[Serializable]
    [AiDescription("Sets or updates a variable value. Represents the Set action")]
	public class CreateVariableTransformerAction : TransformerActionWithFormatting, IVariableCreator
	{
		#region private variables
		private string variableName;
		private string sampleVariableValue;
		private bool sampleValueIsDefaultValue;
		#endregion // private variables

		#region public properties
		[AiDescription("A representative name of this variable. Can include spaces, but camel case is prefered. Cannot include $,{,},<, or >")]
		public string VariableName
		{
			get
			{
				return variableName;
			}
			set
			{
				variableName = value;
				NotifyPropertyChanged("VariableName");
			}
		}

		[AiDescription("A placeholder for the value.  Can initialise the variable if SampleValueIsDefaultValue=true, but only with literal values.  Cannot use variables or paths. Should represent a normal example value used by this variable")]
		public string SampleVariableValue
		{
			get
			{
				return sampleVariableValue;
			}
			set
			{
				sampleVariableValue = value;
				NotifyPropertyChanged("SampleVariableValue");
			}
		}
        [AiDescription ("If true the Variable will be initialized with the SampleVariableValue. False means it's left as \"\". If this contains a FromPath, the value will be overwritten anyway, so then set as false.")]
        public bool SampleValueIsDefaultValue
		{
			get
			{
				return sampleValueIsDefaultValue;
			}
			set
			{
				sampleValueIsDefaultValue = value;
				NotifyPropertyChanged("SampleValueIsDefaultValue");
			}
		}
        #endregion

        /// <summary>
        /// Empty text clears the highlight, and a base match returns at once. Otherwise the name is
        /// tested only for variable searches. For example, VariableName "PatientId" with text "tid"
        /// gives "${PatientId}", which contains "tid" ignoring case, so the action is highlighted.
        /// A null VariableName never matches here.
        /// </summary>
        public override void Highlight(string text, MessageSourceDirection direction, Guid setting)
		{
			if (string.IsNullOrEmpty(text))
			{
				IsHighlighted = false;
				return;
			}
			base.Highlight(text, direction, setting);
			if (IsHighlighted == true)
			{
				return;
			}
			if (VariableName != null && direction == MessageSourceDirection.variable)
			{
				if (("${" + VariableName + "}").IndexOf(text, StringComparison.InvariantCultureIgnoreCase) > -1)
				{
					IsHighlighted = true;
				}
			}
		}

		public override string ToString()
		{
			return $"{VariableName} <- {FromPath} ({Enum.GetName(typeof(MessageTypes), FromType)}) {FromSetting.ToString()}";
		}

		/// <summary>
		/// Formatting is applied before storing, so the variable holds the formatted text and not
		/// the raw source value.
		/// </summary>
		public override void SetTheToValue(WorkflowInstance workflowInstance, string fromValue)
		{
			fromValue = Variable.ProcessFormat(fromValue, this);
            workflowInstance.SetVariable(VariableName, fromValue);
		}


		#region Nonserialized propertiues
		[JsonIgnore]
		public override string TransformerName { get { return "Set variable value"; } }
        #endregion

       /// <summary>
       /// MemberwiseClone copies every field directly. This class's own fields are strings and a
       /// bool, so editing them on the copy does not affect the original. Inherited fields are
       /// copied the same shallow way.
       /// </summary>
       IVariableCreator IVariableCreator.Clone()
		{
			return (IVariableCreator)MemberwiseClone();
		}

	}
}
