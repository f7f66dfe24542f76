/*
 * Describes one named input of a custom transformer. It can be built from a ParameterAttribute,
 * and when run on its own it stores the value it receives in the workflow variable named
 * ParameterName. CustomTransformerAction keeps these by name and reads their From settings itself
 * during processing.
 */
using DravaZo.Integrations;
using Newtonsoft.Json;
using System;

namespace DravaZo.Functions.Settings
{
	[Serializable]
    [AiDescription("Used to add parameters to database queries, or headers and querystring items to http receivers")]
	public class CreateParameterTransformerAction:TransformerAction
    {
        public CreateParameterTransformerAction()
        {

        }

        /// <summary>
        /// Copies only the name, description and required flag. The From path, setting and
        /// direction keep their defaults until they are configured.
        /// </summary>
        public CreateParameterTransformerAction(ParameterAttribute parameter)
        {
            ParameterName = parameter.Name;
            ParameterDescription = parameter.Description;
            IsRequired = parameter.IsRequired;
        }

        public string ParameterName { get; set; }
        public string ParameterDescription { get; set; }
        [AiIgnore] public bool IsRequired { get; set; }

		[JsonIgnore]
		public override string TransformerName { get { return ToString(); } }
        public override string ToString()
		{
			return $"{ParameterName} <- {FromPath} ({Enum.GetName(typeof(MessageTypes), FromType)}) {FromSetting.ToString()}";
		}

        public override void SetTheToValue(WorkflowInstance workflowInstance, string fromValue)
        {
            workflowInstance.SetVariable(ParameterName, fromValue);
        }
    }
}
