/*
 * Holds an activity's ordered transformer rows and reports the variables those rows create. The
 * list is read and written through TransformerActionListJsonConverter, so rows of types that
 * cannot be bound are kept and saved back as they were. GetVariables merges Set variable rows,
 * custom transformer outputs and Code row names into one case-insensitive dictionary.
 */
using DravaZo.Dialogs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace DravaZo.Functions.Settings
{
	/// <summary>
	/// The list of transformer rows of an activity (or the variable transformers of a receiver).
	/// </summary>
	[Serializable]
	public class TransformerSetting : Setting, ITransformerSetting
	{
		public TransformerSetting() : base()
		{
			Transformers = new List<ITransformerAction>();
		}

		/// <summary>
		/// A null list counts as zero, giving "0 transformer(s)".
		/// </summary>
		public override string Details => (Transformers?.Count ?? 0) + " transformer(s)";
		public override string SettingDialogType => "DravaZo.Dialogs.EditTransformerSetting";
		public override string FunctionProviderType => "DravaZo.Functions.Transformers.Default";
		public override string ConnectionTypeName => "Transformer";

		[JsonConverter(typeof(TransformerActionListJsonConverter))]
		public List<ITransformerAction> Transformers { get; set; }

		public Dictionary<string, IVariableCreator> GetVariables()
		{
			// Replaces a null list with an empty one on the setting itself, so the static overload
			// never gets null.
			if (Transformers == null)
				Transformers = new List<ITransformerAction>();

			return GetVariables(Transformers);
		}

		/// <summary>
		/// The variables the rows create: Set variable rows, the outputs of custom transformers and the
		/// variables a Code row declares.
		/// </summary>
		public static Dictionary<string, IVariableCreator> GetVariables(List<ITransformerAction> transformers)
		{
			// Keys ignore case, and later rows win. For example, if row 1 sets "Id" and row 3 is a
			// Code row naming "id", the entry keeps the key "Id" and holds row 3's creator.
			var variables = new Dictionary<string, IVariableCreator>(StringComparer.OrdinalIgnoreCase);
			// The list must not be null; a null row matches no branch and is skipped.
			foreach (ITransformerAction transformer in transformers)
			{
				// A variable creator with a blank name falls through to the next checks; a named
				// one adds only itself, even when it is also a custom or Code row.
				if (transformer is IVariableCreator variableCreator && !string.IsNullOrWhiteSpace(variableCreator.VariableName))
					variables[variableCreator.VariableName] = variableCreator;
				else if (transformer is CustomTransformerAction customTransformer)
				{
					// A null result from the custom transformer is treated as empty.
					foreach (var variable in customTransformer.GetVariables() ?? new Dictionary<string, IVariableCreator>())
						variables[variable.Key] = variable.Value;
				}
				else if (transformer is CodeTransformerAction codeTransformer)
				{
					foreach (string name in codeTransformer.VariableNames ?? new List<string>())
					{
						if (!string.IsNullOrWhiteSpace(name))
							variables[name] = new VariableCreator(name, string.Empty, false, VariableTypes.Workflow);
					}
				}
			}
			return variables;
		}
	}
}
