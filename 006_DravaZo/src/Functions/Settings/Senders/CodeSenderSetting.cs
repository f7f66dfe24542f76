/*
 * Configures a sender that runs a C# script for each message. UseResponse decides whether the
 * script's result is offered as a response, and ResponseNotAvailable is its inverse. VariableNames
 * lists the workflow variables the script sets, and GetVariables turns them into variable
 * creators. SwapActivityIds rewrites activity ids both in the message template and in the script
 * text.
 */
using DravaZo.Dialogs;
using DravaZo.Integrations;
using System;
using System.Collections.Generic;

namespace DravaZo.Functions.Settings.Senders
{
    /// <summary>
    /// An activity that runs C# code against the workflow instance; the code's result can become the response.
    /// </summary>
    [Serializable]
    public class CodeSenderSetting : SenderWithResponseSetting, ICodeSenderSetting
    {
        /// <summary>
        /// Defaults to an HL7 v2 message, an Auto response type and an empty variable list.
        /// </summary>
        public CodeSenderSetting() : base()
        {
            MessageType = MessageTypes.HL7V2;
            ResponseMessageType = MessageTypes.Auto;
            VariableNames = new List<string>();
        }

        public override string SettingDialogType => "DravaZo.Dialogs.EditCodeSenderSetting";
        public override string FunctionProviderType => "DravaZo.Functions.Senders.CodeSender";

        public bool UseResponse { get; set; }

        [AiDescription("C# script run for each message. The globals workflowInstance and activityInstance give the messages and variables.")]
        public string Code { get; set; }

        /// <summary>
        /// The code a Trace run executes in place of Code (restricted, without side effects).
        /// </summary>
        public string TraceCode { get; set; }

        public List<string> VariableNames { get; set; }

        public override string Details => "Run Code";

        public override string ConnectionTypeName => "Code";

        /// <summary>
        /// Without UseResponse the response options are reported as unavailable.
        /// </summary>
        [AiIgnore]
        public override bool ResponseNotAvailable => !UseResponse;

        public Dictionary<string, IVariableCreator> GetVariables()
        {
            // Keys ignore case, so "Total" and "total" become one entry, and the later name's
            // creator replaces the earlier one; blank names are skipped and a null list gives an
            // empty result.
            var variables = new Dictionary<string, IVariableCreator>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in VariableNames ?? new List<string>())
            {
                if (!string.IsNullOrWhiteSpace(name))
                    variables[name] = new VariableCreator(name, string.Empty, false, VariableTypes.Workflow);
            }
            return variables;
        }

        public override void SwapActivityIds(Dictionary<Guid, Guid> oldAndNewGuidDictionary)
        {
            MessageTemplate = FunctionHelpers.ReplaceActivity(MessageTemplate, oldAndNewGuidDictionary);
            // The script text goes through ReplaceActivity too, so activity ids written inside the
            // code follow the new ids.
            Code = FunctionHelpers.ReplaceActivity(Code, oldAndNewGuidDictionary);
            base.SwapActivityIds(oldAndNewGuidDictionary);
        }
    }
}
