/*
 * Wraps a single string as a workflow message whose whole content is that string. The constructor,
 * the ITextMessage setter and the path setters all replace the same stored text. Text and
 * GetValueAtPath both read it back, and any path argument is ignored. AppendLine grows the text
 * one line at a time, using Environment.NewLine as the separator. None of the accept, error or
 * reject builders produces a reply; each returns null. MessageType always reports
 * TextWithVariables.
 */
namespace DravaZo.Functions
{
    using DravaZo.Functions.Settings;
    using DravaZo.Integrations;
    using DravaZo.Workflow.MessageTypeOptions;
    using System;
    using DravaZo.Execution;
    
    public class TextMessage : FunctionMessage, ITextMessage
    {
       
        /// <summary> 
        /// Creates a text message holding the given text.
        /// </summary>
        public TextMessage(string text, IMessageTypeOptions messageTypeOptions)
            :base(text, messageTypeOptions)
        {
            // Stores the text through this class's own override, so Text returns exactly the
            // string passed in.
            SetText(text);
        }

        /// <summary>
        /// Lets callers that only hold ITextMessage replace the text; it forwards to the same
        /// protected setter.
        /// </summary>
        void ITextMessage.SetText(string text)
        {
            SetText(text);
        }

        protected override void SetText(string text)
        {
            _text = text;
        }

        /// <summary>
        /// Any string counts as a valid text message, so no parsing is needed to decide this.
        /// </summary>
        public override bool IsWellFormed { get { return true;} }
        public override string Text { get { return _text; } }

        public override void Dispose()
        {
            base.Dispose();
        }

        /// <summary>
        /// A plain text message yields no accept reply here; callers receive null and must handle
        /// that.
        /// </summary>
        public override DravaZo.Integrations.IMessage GenerateAcceptMessage(IReceiverWithResponseSetting setting)
        {
            return null;
        }
        public override DravaZo.Integrations.IMessage GenerateErrorMessage(string errorMessage)
        {
            return null;
        }
        public override DravaZo.Integrations.IMessage GenerateErrorMessage(IReceiverWithResponseSetting setting)
        {
            return null;
        }
        public override DravaZo.Integrations.IMessage GenerateRejectMessage(string rejectMessage)
        {
            return null;
        }
        public override DravaZo.Integrations.IMessage GenerateRejectMessage(IReceiverWithResponseSetting setting)
        {
            return null;
        }

        /// <summary>
        /// The path is ignored: every path reads back the full text.
        /// </summary>
        public override string GetValueAtPath(string path)
        {
            return _text;
        }

        /// <summary>
        /// Skips null or empty input. If the incoming value is exactly Environment.NewLine, it is
        /// appended as is, which makes a blank line. Otherwise a separator is added only when there
        /// is already text. For example, "A" then "B" gives "A" + NewLine + "B", while an empty
        /// text plus "B" gives just "B".
        /// </summary>
        public void AppendLine(string fromValue)
        {
            if (string.IsNullOrEmpty(fromValue))
            {
                return;
            }

            if (fromValue == System.Environment.NewLine)
            {
                _text = _text + fromValue;
            }
            else if (!string.IsNullOrEmpty(Text))
            {
                _text = _text + System.Environment.NewLine + fromValue;
            }
            else
            {
                _text = fromValue;
            }
        }

        /// <summary>
        /// The path is ignored, and the whole text is replaced by fromValue.
        /// </summary>
        public override void SetValueAtPath(string toPath, string fromValue)
        {
            try
            {
                _text = fromValue;
            }
            catch (Exception ex)
            {
                // Logging is skipped during simulation-only execution.
                if (!WorkflowTraceRuntimePolicyContext.IsSimulationOnlyExecution)
                {
                    Log.Instance.Error(ex);
                }
            }
        }

        /// <summary>
        /// A structure is stored the same way as a plain value, replacing the whole text.
        /// </summary>
        public override void SetStructureAtPath(string toPath, string fromValue)
        {
            SetValueAtPath(toPath, fromValue);
        }

        public override MessageTypes MessageType
        {
            get
            {
                return MessageTypes.TextWithVariables;
            }
        }

        public override IMessageTypeOptions MessageTypeOptions
        {
            get
            {
                return _messageTypeOptions;
            }
        }
        
    }
}
