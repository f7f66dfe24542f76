/*
 * Pulls one Service Bus message per call, turns its body into the workflow message and its
 * metadata into variables, then hands the workflow to subscribers of MessageReceived.
 * FunctionPrepare must run first: it builds the client and receiver that FunctionGetNext and
 * Settle use. The received message is kept in currentMessage until the workflow outcome arrives
 * through FunctionAllFunctionsSucceded or FunctionRollBack, or until variable setup fails, and
 * Settle then completes, abandons or dead-letters it. FunctionCanceled cancels a pending receive,
 * and FunctionClosed disposes the receiver and client and resets the cancellation source for the
 * next prepare.
 */
using Azure.Messaging.ServiceBus;
using DravaZo.Execution;
using DravaZo.Functions.Settings.Receivers;
using DravaZo.MessageLog;
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

namespace DravaZo.Functions.Receivers
{
    /// <summary>
    /// Receives messages from an Azure Service Bus queue or topic subscription. Each message body becomes the
    /// workflow message, its properties and application properties become variables. In PeekLock mode the
    /// message is completed when the workflow succeeds, otherwise abandoned (or dead-lettered when configured).
    /// </summary>
    public class AzureServiceBusReceiver : Receiver
    {
        private ServiceBusClient client;
        private ServiceBusReceiver receiver;
        /// <summary>
        /// The message awaiting settlement, set in FunctionGetNext and cleared by Settle, so each
        /// message is settled at most once.
        /// </summary>
        private ServiceBusReceivedMessage currentMessage;
        /// <summary>
        /// Shared by receive calls; FunctionClosed swaps in a fresh source because a cancelled
        /// source stays cancelled.
        /// </summary>
        private CancellationTokenSource cancellation = new CancellationTokenSource();

        public IAzureServiceBusReceiverSetting Setting
        {
            // baseSetting must implement IAzureServiceBusReceiverSetting, or this cast throws
            // InvalidCastException.
            get { return (IAzureServiceBusReceiverSetting)baseSetting; }
        }

        public override event MessageReceivedEventHandler MessageReceived;

        protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {
            // Global variable placeholders are resolved once here, so changes to global values
            // take effect only on the next prepare.
            string connectionString = GlobalVariables.GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVaraibleValues(Setting.ConnectionString);
            string entityName = GlobalVariables.GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVaraibleValues(Setting.EntityName);
            if (string.IsNullOrWhiteSpace(connectionString))
                throw new InvalidOperationException("Azure Service Bus Connection String is required.");
            if (string.IsNullOrWhiteSpace(entityName))
                throw new InvalidOperationException("Azure Service Bus Queue or Topic Name is required.");
            if (Setting.TargetType == AzureServiceBusReceiveTargetType.TopicSubscription && string.IsNullOrWhiteSpace(Setting.SubscriptionName))
                throw new InvalidOperationException("Azure Service Bus Subscription Name is required to receive from a topic.");

            // A negative PrefetchCount is clamped to 0, e.g. -5 becomes 0; the receive mode is
            // PeekLock unless ReceiveAndDelete is chosen.
            ServiceBusReceiverOptions options = new ServiceBusReceiverOptions
            {
                ReceiveMode = Setting.ReceiveMode == AzureServiceBusReceiveMode.ReceiveAndDelete ? ServiceBusReceiveMode.ReceiveAndDelete : ServiceBusReceiveMode.PeekLock,
                PrefetchCount = Math.Max(0, Setting.PrefetchCount)
            };
            client = new ServiceBusClient(connectionString);
            // A topic subscription receiver needs the resolved subscription name; a queue receiver
            // needs only the entity name.
            receiver = Setting.TargetType == AzureServiceBusReceiveTargetType.TopicSubscription
                ? client.CreateReceiver(entityName, GlobalVariables.GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVaraibleValues(Setting.SubscriptionName), options)
                : client.CreateReceiver(entityName, options);
        }

        protected override void FunctionGetNext(WorkflowInstance workflowInstance)
        {
            // Pending is set back to true only when no message arrived, so the caller can tell an
            // empty poll from a received message.
            Pending = false;
            ServiceBusReceivedMessage message;
            try
            {
                // Blocks up to one second waiting for a message; a cancel from FunctionCanceled or
                // FunctionClosed ends the wait and is treated as no message.
                message = receiver.ReceiveMessageAsync(TimeSpan.FromSeconds(1), cancellation.Token).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                message = null;
            }
            if (message == null)
            {
                Pending = true;
                return;
            }

            // Stored before the variables are set so that the catch block below can settle this
            // message.
            currentMessage = message;
            string text = GetMessageText(message);
            try
            {
                SetVariables(workflowInstance, message);
                workflowInstance.AddActivity(FunctionHelpers.GetFunctionMessage(text, Setting.MessageType, Setting.MessageTypeOptions), Setting.Id);
            }
            catch (Exception ex)
            {
                // The raw body text is logged because the workflow message may not have been
                // created when the failure happened.
                MessageLogger.Instance.AddMessage(new MessageEvent(text, workflowInstance, Setting.Id, LogItemStatus.Processing, LogItemDataType.Received));
                // The message is abandoned or dead-lettered at once instead of holding its lock,
                // and the exception is then rethrown to the caller.
                Settle(false, ex.Message);
                throw;
            }
            // Logs the text of the workflow message built from the body, not the raw body.
            MessageLogger.Instance.AddMessage(new MessageEvent(workflowInstance.Message?.Text, workflowInstance, Setting.Id, LogItemStatus.Processing, LogItemDataType.Received));

            // When no trace context is returned the event is raised directly; the finally block
            // completes the trace even if a handler throws.
            var traceContext = this.BeginReceiverExecutionTrace(workflowInstance, out var executionRequest, out var ownsTrace);
            try
            {
                if (traceContext == null)
                {
                    MessageReceived?.Invoke(this, ref workflowInstance);
                }
                else
                {
                    this.InvokeMessageReceived(MessageReceived, ref workflowInstance, traceContext, executionRequest);
                }
            }
            finally
            {
                this.CompleteReceiverExecutionTrace(traceContext, executionRequest, workflowInstance, ownsTrace);
            }
        }

        protected override void FunctionAllFunctionsSucceded(WorkflowInstance workflowInstance)
        {
            // Even on this path a workflow that has errored is abandoned or dead-lettered instead
            // of completed.
            Settle(!workflowInstance.HasErrored, workflowInstance.ErrorMessage);
            base.FunctionAllFunctionsSucceded(workflowInstance);
        }

        protected override void FunctionRollBack(WorkflowInstance workflowInstance)
        {
            Settle(false, workflowInstance.ErrorMessage);
            base.FunctionRollBack(workflowInstance);
        }

        protected override void FunctionCanceled()
        {
            // Cancels only a receive in progress; the current message is left unsettled.
            cancellation.Cancel();
        }

        protected override void FunctionClosed()
        {
            // The receive is cancelled before the receiver is disposed, and the receiver is
            // disposed before the client that created it.
            cancellation.Cancel();
            receiver?.DisposeAsync().AsTask().GetAwaiter().GetResult();
            client?.DisposeAsync().AsTask().GetAwaiter().GetResult();
            receiver = null;
            client = null;
            cancellation.Dispose();
            cancellation = new CancellationTokenSource();
            base.FunctionClosed();
        }

        /// <summary>
        /// Completes the locked message, or gives it back (abandon) or dead-letters it when the workflow failed.
        /// ReceiveAndDelete messages are already removed.
        /// </summary>
        private void Settle(bool succeeded, string error)
        {
            // The field is cleared before the mode check, so in ReceiveAndDelete mode the message
            // is dropped without any call to Service Bus.
            ServiceBusReceivedMessage message = currentMessage;
            currentMessage = null;
            if (message == null || Setting.ReceiveMode != AzureServiceBusReceiveMode.PeekLock)
                return;

            // Dead-lettering uses the reason "WorkflowError" and a description of at most 4096
            // characters, with a default text when no error message is given.
            if (succeeded)
                receiver.CompleteMessageAsync(message).GetAwaiter().GetResult();
            else if (Setting.DeadLetterOnError)
                receiver.DeadLetterMessageAsync(message, "WorkflowError", Helpers.TruncateString(error ?? "The workflow errored.", 4096)).GetAwaiter().GetResult();
            else
                receiver.AbandonMessageAsync(message).GetAwaiter().GetResult();
        }

        private string GetMessageText(ServiceBusReceivedMessage message)
        {
            byte[] body = message.Body.ToArray();
            // Binary and DICOM bodies are carried as Base64 text instead of being decoded.
            if (Setting.MessageType == MessageTypes.Binary || Setting.MessageType == MessageTypes.DICOM)
                return Convert.ToBase64String(body);

            Encoding encoding;
            try
            {
                // A blank encoding name means UTF-8; an unknown name makes GetEncoding throw
                // ArgumentException and also falls back to UTF-8.
                encoding = string.IsNullOrWhiteSpace(Setting.Encoding) ? Encoding.UTF8 : Encoding.GetEncoding(Setting.Encoding);
            }
            catch (ArgumentException)
            {
                encoding = Encoding.UTF8;
            }
            return encoding.GetString(body);
        }

        private void SetVariables(WorkflowInstance workflowInstance, ServiceBusReceivedMessage message)
        {
            // Null string properties become empty strings, so every variable below is always set.
            workflowInstance.SetVariable("ServiceBusMessageId", message.MessageId ?? "");
            workflowInstance.SetVariable("ServiceBusCorrelationId", message.CorrelationId ?? "");
            workflowInstance.SetVariable("ServiceBusSubject", message.Subject ?? "");
            workflowInstance.SetVariable("ServiceBusSessionId", message.SessionId ?? "");
            workflowInstance.SetVariable("ServiceBusReplyTo", message.ReplyTo ?? "");
            workflowInstance.SetVariable("ServiceBusReplyToSessionId", message.ReplyToSessionId ?? "");
            workflowInstance.SetVariable("ServiceBusTo", message.To ?? "");
            workflowInstance.SetVariable("ServiceBusContentType", message.ContentType ?? "");
            // Numbers use the invariant culture so the text does not depend on the machine's
            // locale.
            workflowInstance.SetVariable("ServiceBusDeliveryCount", message.DeliveryCount.ToString(CultureInfo.InvariantCulture));
            workflowInstance.SetVariable("ServiceBusEnqueuedTimeUtc", FormatTime(message.EnqueuedTime));
            workflowInstance.SetVariable("ServiceBusScheduledEnqueueTimeUtc", FormatTime(message.ScheduledEnqueueTime));
            workflowInstance.SetVariable("ServiceBusSequenceNumber", message.SequenceNumber.ToString(CultureInfo.InvariantCulture));
            workflowInstance.SetVariable("ServiceBusPartitionKey", message.PartitionKey ?? "");
            workflowInstance.SetVariable("ServiceBusDeadLetterSource", message.DeadLetterSource ?? "");
            // All application properties are also exposed together as one JSON object.
            workflowInstance.SetVariable("ServiceBusApplicationPropertiesJson", JsonConvert.SerializeObject(message.ApplicationProperties));

            // Blank names are skipped; a property missing from the message gives a null value,
            // which Convert.ToString turns into an empty string.
            foreach (string propertyName in Setting.ExpectedApplicationProperties ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(propertyName))
                    continue;
                message.ApplicationProperties.TryGetValue(propertyName, out object value);
                // DateTime and DateTimeOffset values use the round-trip "o" format; other values
                // use invariant-culture conversion.
                string text = value is DateTime dateTime ? dateTime.ToString("o", CultureInfo.InvariantCulture)
                    : value is DateTimeOffset dateTimeOffset ? dateTimeOffset.ToString("o", CultureInfo.InvariantCulture)
                    : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
                workflowInstance.SetVariable(AzureServiceBusReceiverSetting.BuildApplicationPropertyVariableName(propertyName), text);
            }
        }

        private static string FormatTime(DateTimeOffset time)
        {
            // An unset time such as a missing scheduled enqueue time gives ""; other times are
            // shown in UTC to whole seconds, ending in Z.
            return time == default ? "" : time.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }
    }
}
