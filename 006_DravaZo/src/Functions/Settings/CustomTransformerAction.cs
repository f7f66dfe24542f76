/*
 * Runs an installed custom transformer through ExtensionRuntimeBridge. Each named parameter says
 * where its value comes from. Process reads every parameter's source value from the workflow
 * instance and passes the resulting name-to-value map to the bridge together with this action.
 * Parameters can be generated from ParameterAttribute declarations on a type, and variables are
 * resolved through ExtensionMetadataAuthority. Clone copies each parameter and variable
 * individually.
 */
using DravaZo.Extensions;
using DravaZo.Integrations;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DravaZo.Functions.Settings
{
	[Serializable]
	[AiIgnore]
	public class CustomTransformerAction : TransformerAction
	{
		#region constructors
		public CustomTransformerAction()
		{
			// Only the parameters dictionary is created. The variables dictionary stays null until
			// it is assigned, which is why Clone checks it for null.
			parameters = new Dictionary<string, CreateParameterTransformerAction>();
		}

		#endregion

		#region private variables

		private Dictionary<string, CreateParameterTransformerAction> parameters;

		private Dictionary<string, IVariableCreator> variables;

		#endregion // private variables

		#region public properties
		public override string ToString()
		{
			return CustomTransformerName;
		}

		public override void Highlight(string text, MessageSourceDirection direction, Guid setting)
		{
			if (string.IsNullOrEmpty(text))
			{
				IsHighlighted = false;
				return;
			}
			base.Highlight(text, direction, setting);
			if (!IsHighlighted)
			{
				// Only the parameters' source locations are searched, and the loop stops at the
				// first parameter that matches.
				foreach (CreateParameterTransformerAction parameter in parameters.Values)
				{
					IsHighlighted = HighlightTextValue(parameter.FromPath, parameter.FromSetting, parameter.FromDirection, text, direction, setting);
					if (IsHighlighted)
					{
						break;
					}
				}
			}
		}

		/// <summary>
		/// The local dictionary shadows the field. For example, a parameter named "PatientId" with
		/// FromPath "PID-3" adds the entry "PatientId" holding the value read at PID-3. Entries are
		/// keyed by ParameterName, so two parameters with the same name leave only the last value.
		/// </summary>
		public override void Process(WorkflowInstance workflowInstance)
		{
			Dictionary<string, string> parameters = new Dictionary<string, string>();
			foreach (CreateParameterTransformerAction parameter in Parameters.Values)
			{
				string aValue = TransformerAction.GetTheValue(workflowInstance, parameter.FromPath, parameter.FromSetting, parameter.FromDirection, parameter.FromNamespaces);
                parameters[parameter.ParameterName] = aValue;
			}
			ExtensionRuntimeBridge.Transform(workflowInstance, this, parameters);
		}

		/// <summary>
		/// Empty because Process does all the work and never calls this with a value.
		/// </summary>
		public override void SetTheToValue(WorkflowInstance workflowInstance, string fromValue) { }

		public void Transform() { }
		#endregion


		#region Methods to help with publishing custom activities and transformers

		public string CustomTransformerTypeName { get; set; }

		public string CustomTransformerName { get; set; }

		/// <summary>
		/// Always throws NotSupportedException. The transformer is identified by
		/// CustomTransformerTypeName, which GetVariables passes to the metadata lookup.
		/// </summary>
		public Type GetCustomTransformerType()
		{
			throw new NotSupportedException("Version 5 custom transformers use installed provider metadata, not local extension types.");
		}

		public Dictionary<string, CreateParameterTransformerAction> Parameters
		{
			get
			{
				return parameters;
			}
		}

		/// <summary>
		/// A parameter whose name is already present is replaced, and parameters with other names
		/// are kept. The "as" check skips any attribute that is not a ParameterAttribute.
		/// </summary>
		public void CreateParameters(Type type)
		{
			foreach (Attribute att in new List<Attribute>(Attribute.GetCustomAttributes(type, typeof(ParameterAttribute))))
			{
				ParameterAttribute parameterAttribute = att as ParameterAttribute;
				if (parameterAttribute != null)
				{
                    parameters[parameterAttribute.Name] = new CreateParameterTransformerAction(parameterAttribute);
				}
			}
		}

		/// <summary>
		/// Passes null values when Parameters is null. The constructor creates the dictionary, so
		/// this happens only if the field was later cleared.
		/// </summary>
		public Dictionary<string, IVariableCreator> GetVariables()
		{
			return ExtensionMetadataAuthority.GetVariables("Transformer", CustomTransformerTypeName, Parameters?.Values);
		}

		#endregion

		#region Nonserialized properties
		[JsonIgnore]
		public override string TransformerName { get { return ToString(); } }
		#endregion

		/// <summary>
		/// Both dictionaries are rebuilt, so the copy shares no dictionary with this instance.
		/// Entries are re-keyed by each item's ParameterName or VariableName rather than by their
		/// old keys, so items with duplicate names collapse to the last one.
		/// </summary>
		public override ITransformerAction Clone()
		{
            CustomTransformerAction action = (CustomTransformerAction)base.Clone();
            action.parameters = new Dictionary<string, CreateParameterTransformerAction>();
            foreach (CreateParameterTransformerAction parameter in this.parameters.Values)
            {
                action.parameters[parameter.ParameterName] = (CreateParameterTransformerAction)parameter.Clone();
            }
            if (this.variables != null)
            {
                action.variables = new Dictionary<string, IVariableCreator>();
                foreach (IVariableCreator variable in this.variables.Values)
                {
                    action.variables[variable.VariableName] = variable.Clone();
                }
            }
            return action;
		}

	}
}
