/*
 * Provides a message type with no parsed content. Its text is whatever ToString returns, and input
 * to SetText is discarded. It always reports itself as well-formed with MessageType Unknown, and
 * every reject, error and accept generator returns this same instance instead of building a
 * response message. It is constructed with empty text and null options.
 */
using DravaZo.Functions.Settings;
using DravaZo.Workflow.MessageTypeOptions;
using System;

namespace DravaZo.Functions
{
    [Serializable]
    public class DynamicMessageType : FunctionMessage
    {
        public DynamicMessageType() : base("", null) { }

        protected override void SetText(string text)
        {
        }

        /// <summary>
        /// Text is recomputed from ToString on every read, so no stored text takes part.
        /// </summary>
        public override string Text => ToString();

        public override bool IsWellFormed => true;

        public override Integrations.IMessage GenerateRejectMessage(IReceiverWithResponseSetting setting)
        {
            return this;
        }

        public override Integrations.IMessage GenerateRejectMessage(string rejectMessage)
        {
            return this;
        }

        public override Integrations.IMessage GenerateErrorMessage(IReceiverWithResponseSetting setting)
        {
            return this;
        }

        public override Integrations.IMessage GenerateErrorMessage(string errorMessage)
        {
            return this;
        }

        public override Integrations.IMessage GenerateAcceptMessage(IReceiverWithResponseSetting setting)
        {
            return this;
        }

        public override MessageTypes MessageType => MessageTypes.Unknown;

        public override IMessageTypeOptions MessageTypeOptions => _messageTypeOptions;
    }
}
