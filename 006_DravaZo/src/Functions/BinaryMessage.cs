/*
 * Holds a message as one opaque string with no inner structure. Every path read returns the whole
 * text and every path or structure write replaces it, whatever path is given. The message always
 * reports itself as well formed. Accept, error and reject generators return null for it, so
 * callers must handle a missing response.
 */
using System;
using DravaZo.Functions.Settings;
using DravaZo.Workflow;
using DravaZo.Integrations;
using DravaZo.Workflow.MessageTypeOptions;

namespace DravaZo.Functions
{
    public class BinaryMessage : FunctionMessage, IDisposable
    {
        /**********************************************************/
        #region Constructors

        public BinaryMessage(string text, IMessageTypeOptions messageTypeOptions)
            : base(text, messageTypeOptions)
        {
            // The text is stored in _text here, after the base constructor has run.
            this.SetText(text);
        }

        #endregion
        /**********************************************************/
        #region Properties
        protected override void SetText(string text)
        {
            this._text = text;

        }


        public override bool IsWellFormed
        {
            get
            {
                return true;
            }
        }

        public override string Text
        {
            get
            {
                return this._text;
            }
        }

        public override void Dispose()
        {
            base.Dispose();
        }


        #endregion
        /**********************************************************/
        #region Methods

        public override IMessage GenerateAcceptMessage(IReceiverWithResponseSetting setting)
        {
            // No acknowledgement can be built from an opaque payload; each of these generators
            // returns null.
            return null;
        }

        public override IMessage GenerateErrorMessage(string errorMessage)
        {
            return null;
        }

        public override IMessage GenerateErrorMessage(IReceiverWithResponseSetting setting)
        {
            return null;
        }

        public override IMessage GenerateRejectMessage(string rejectMessage)
        {
            return null;
        }

        public override IMessage GenerateRejectMessage(IReceiverWithResponseSetting setting)
        {
            return null;
        }

        public override string GetValueAtPath(string path)
        {
            // The path is ignored: any path yields the full text.
            return _text;
        }

        public override void SetValueAtPath(string toPath, string fromValue)
        {
            // Any exception is logged through Log.Instance and not rethrown, so a failed write
            // leaves the earlier text in place.
            try
            {
                _text = fromValue;
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
            }
        }


        public override void SetStructureAtPath(string toPath, string fromValue)
        {
            // Structure and value writes are the same operation here: both overwrite the whole
            // text.
            this.SetValueAtPath(toPath, fromValue);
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
                return this._messageTypeOptions;
            }

        }


        #endregion
    }
}
