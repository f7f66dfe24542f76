/*
 * Sends the current workflow message to an Azure Service Bus queue or topic, building a new client
 * and sender for each send and disposing both afterwards. FunctionSendCore logs the message as
 * processing. It then resolves the connection string, entity name and header fields through the
 * workflow's variable substitution, builds the body with GetMessageBody, copies the configured
 * application properties, and blocks until the send completes. Success is stored as the current
 * activity's response message and logged as completed. Any exception, including a missing setting,
 * goes to Errored instead of propagating.
 */
using Azure.Identity;
using Azure.Messaging.ServiceBus;
using DravaZo.Execution;
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.Senders;
using DravaZo.MessageLog;
using System;
using System.Text;

namespace DravaZo.Functions.Senders
{
    public class AzureServiceBusSender : Sender
    {
        /// <summary>
        /// Views the base setting as the Service Bus setting; the cast throws if this sender was
        /// given a different setting type.
        /// </summary>
        public IAzureServiceBusSenderSetting Setting
        {
            get
            {
                return (IAzureServiceBusSenderSetting)baseSetting;
            }
        }

        /// <summary>
        /// Nothing is prepared up front; the client is created and disposed inside each send.
        /// </summary>
        protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {
        }

        protected override void FunctionSendCore(WorkflowInstance workflowInstance, WorkflowExecutionTraceContext traceContext, WorkflowRuntimeExecutionRequest executionRequest)
        {
            MessageLogger.Instance.AddMessage(new MessageEvent(workflowInstance.Message?.Text, workflowInstance, Setting.Id, LogItemStatus.Processing, LogItemDataType.Sent));

            // Declared outside the try so the finally block can dispose whatever was created
            // before a failure.
            ServiceBusClient client = null;
            ServiceBusSender sender = null;

            try
            {
                string connectionString = ResolveRuntimeValue(Setting.ConnectionString, workflowInstance);
                string entityName = ResolveRuntimeValue(Setting.EntityName, workflowInstance);

                // A blank value after substitution fails here, before any connection is opened,
                // and the exception is reported through Errored by the catch below.
                if (string.IsNullOrWhiteSpace(connectionString))
                    throw new InvalidOperationException("Azure Service Bus Connection String is required.");

                if (string.IsNullOrWhiteSpace(entityName))
                    throw new InvalidOperationException("Azure Service Bus Queue or Topic Name is required.");

                client = new ServiceBusClient(connectionString);
                sender = client.CreateSender(entityName);

                // Each header field is resolved separately, and a blank setting stays null or
                // whitespace instead of going through variable substitution.
                ServiceBusMessage message = new ServiceBusMessage(new BinaryData(GetMessageBody(workflowInstance)))
                {
                    ContentType = ResolveRuntimeValue(Setting.ContentType, workflowInstance),
                    Subject = ResolveRuntimeValue(Setting.Subject, workflowInstance),
                    CorrelationId = ResolveRuntimeValue(Setting.CorrelationId, workflowInstance),
                    SessionId = ResolveRuntimeValue(Setting.SessionId, workflowInstance),
                    ReplyTo = ResolveRuntimeValue(Setting.ReplyTo, workflowInstance),
                    ReplyToSessionId = ResolveRuntimeValue(Setting.ReplyToSessionId, workflowInstance),
                    To = ResolveRuntimeValue(Setting.To, workflowInstance)
                };
                // MessageId is assigned only when configured, so an unset setting leaves the
                // identifier the message was constructed with.
                if (!string.IsNullOrWhiteSpace(Setting.MessageId))
                    message.MessageId = ResolveRuntimeValue(Setting.MessageId, workflowInstance);

                if (Setting.ApplicationProperties != null)
                {
                    // Entries with a missing or blank name are skipped. A repeated name overwrites
                    // the earlier value because the indexer is used. A null value is stored as an
                    // empty string.
                    foreach (DatabaseSettingParameter property in Setting.ApplicationProperties)
                    {
                        string key = property?.Name;
                        if (string.IsNullOrWhiteSpace(key))
                            continue;

                        string value = TransformerAction.GetTheValue(workflowInstance, property.Value, property.FromSetting, property.FromDirection);
                        message.ApplicationProperties[key] = value ?? string.Empty;
                    }
                }

                // Blocks the calling thread on the asynchronous send so this method stays
                // synchronous.
                sender.SendMessageAsync(message).GetAwaiter().GetResult();

                string responseText = $"Sent Azure Service Bus message to {Setting.TargetType} '{entityName}'.";
                ((ActivityInstance)workflowInstance.CurrentActivityInstance).ResponseMessage = FunctionHelpers.GetFunctionMessage(responseText, MessageTypes.Text);
                MessageLogger.Instance.AddMessage(new MessageEvent(responseText, workflowInstance, Setting.Id, LogItemStatus.Completed, LogItemDataType.Response));
            }
            catch (Exception exception)
            {
                Errored(workflowInstance, exception);
            }
            finally
            {
                // The sender is disposed before the client that created it, and each is skipped if
                // it was never created.
                sender?.DisposeAsync().AsTask().GetAwaiter().GetResult();
                client?.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Raw DICOM bytes are used when present; otherwise the message text is used. For the
        /// Binary and DICOM message types the text is first read as Base64. Text that is not valid
        /// Base64, such as "abc!", falls back to the configured encoding instead of failing.
        /// </summary>
        private byte[] GetMessageBody(WorkflowInstance workflowInstance)
        {
            if (workflowInstance.Message is DicomMessage dicomMessage && dicomMessage.DicomBytes != null)
                return dicomMessage.DicomBytes;

            string text = workflowInstance.Message?.Text ?? string.Empty;
            if (Setting.MessageType == MessageTypes.Binary || Setting.MessageType == MessageTypes.DICOM)
            {
                try
                {
                    return Convert.FromBase64String(text);
                }
                catch (FormatException)
                {
                    return GetMessageEncoding(Setting.Encoding).GetBytes(text);
                }
            }

            return GetMessageEncoding(Setting.Encoding).GetBytes(text);
        }

        /// <summary>
        /// Null or whitespace values are returned unchanged, so an unset setting stays null. Any
        /// other value has workflow variables substituted.
        /// </summary>
        private static string ResolveRuntimeValue(string value, WorkflowInstance workflowInstance)
        {
            return string.IsNullOrWhiteSpace(value) ? value : workflowInstance.ProcessVariables(value);
        }

        /// <summary>
        /// A blank name, or one that Encoding.GetEncoding rejects, both give UTF-8, so a misspelled
        /// encoding name becomes UTF-8 without an error.
        /// </summary>
        private static Encoding GetMessageEncoding(string encodingName)
        {
            if (string.IsNullOrWhiteSpace(encodingName))
                return Encoding.UTF8;

            try
            {
                return Encoding.GetEncoding(encodingName);
            }
            catch (Exception)
            {
                return Encoding.UTF8;
            }
        }
    }
}
