/*
 * Holds the stored options for receiving messages from an Azure Service Bus queue or topic
 * subscription, and turns them into a summary line and a set of workflow variables. The
 * constructor fills in defaults that match the DefaultValue attributes. The
 * ExpectedApplicationProperties setter and ShouldSerializeExpectedApplicationProperties share a
 * flag, so a list assigned during load or editing is written back even when it is empty.
 * GetVariables builds a fresh dictionary on every call: fixed system variables first, then one
 * variable per expected application property, named through the two static helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DravaZo.Dialogs;
using DravaZo.Functions.Settings;
using Newtonsoft.Json;
using System.ComponentModel;

namespace DravaZo.Functions.Settings.Receivers
{
    [Serializable]
    public class AzureServiceBusReceiverSetting : ReceiverSetting, IAzureServiceBusReceiverSetting, ISettingWithVariables
    {
        /// <summary>
        /// Prepended to every sanitized application property name, so 'Event-Type' becomes
        /// ServiceBusAppEvent_Type.
        /// </summary>
        public const string ApplicationPropertyVariablePrefix = "ServiceBusApp";

        /// <summary>
        /// Set only by the ExpectedApplicationProperties setter; the field initializer bypasses it,
        /// so a new instance reports false until a list is assigned.
        /// </summary>
        private bool expectedApplicationPropertiesSpecified;
        private List<string> expectedApplicationProperties = new List<string>();

        public AzureServiceBusReceiverSetting()
        {
            TargetType = AzureServiceBusReceiveTargetType.Queue;
            ReceiveMode = AzureServiceBusReceiveMode.PeekLock;
            MessageType = DravaZo.Functions.MessageTypes.HL7V2;
            Encoding = "utf-8";
        }

        public override string SettingDialogType
        {
            get { return "DravaZo.Dialogs.EditAzureServiceBusReceiverSetting"; }
        }

        public override string FunctionProviderType
        {
            get { return "DravaZo.Functions.Receivers.AzureServiceBusReceiver"; }
        }

        public string ConnectionString { get; set; }

        [DefaultValue(AzureServiceBusReceiveTargetType.Queue)]
        public AzureServiceBusReceiveTargetType TargetType { get; set; }

        public string EntityName { get; set; }

        public string SubscriptionName { get; set; }

        [DefaultValue(AzureServiceBusReceiveMode.PeekLock)]
        public AzureServiceBusReceiveMode ReceiveMode { get; set; }

        [DefaultValue(0)]
        public int PrefetchCount { get; set; }

        [DefaultValue("utf-8")]
        public string Encoding { get; set; }

        [DefaultValue(false)]
        public bool DeadLetterOnError { get; set; }

        /// <summary>
        /// Replace makes Json.NET build a new list and call the setter instead of adding to the
        /// initializer's list, which also raises the specified flag; a stored empty array therefore
        /// still round-trips.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> ExpectedApplicationProperties
        {
            get { return expectedApplicationProperties; }
            set
            {
                expectedApplicationProperties = value;
                expectedApplicationPropertiesSpecified = true;
            }
        }

        /// <summary>
        /// Json.NET calls this by naming convention to decide whether to write the property: true
        /// once a list has been assigned or while the current list has items, so an untouched empty
        /// default list is left out.
        /// </summary>
        public bool ShouldSerializeExpectedApplicationProperties()
        {
            return expectedApplicationPropertiesSpecified ||
                (expectedApplicationProperties != null && expectedApplicationProperties.Count > 0);
        }

        public override string Details
        {
            get
            {
                // Blank names show as '...', e.g. a topic subscription with EntityName 'orders'
                // and no SubscriptionName reads 'Receive from Service Bus topic orders/...'; any
                // TargetType other than TopicSubscription is described as a queue.
                string entity = string.IsNullOrWhiteSpace(EntityName) ? "..." : EntityName;
                if (TargetType == AzureServiceBusReceiveTargetType.TopicSubscription)
                {
                    string subscription = string.IsNullOrWhiteSpace(SubscriptionName) ? "..." : SubscriptionName;
                    return "Receive from Service Bus topic " + entity + "/" + subscription;
                }

                return "Receive from Service Bus queue " + entity;
            }
        }

        public override string ConnectionTypeName
        {
            get { return "Azure Service Bus"; }
        }

        /// <summary>
        /// Not cached: each call returns a new dictionary, so the result always reflects the
        /// current ExpectedApplicationProperties.
        /// </summary>
        public Dictionary<string, IVariableCreator> GetVariables()
        {
            var variables = new Dictionary<string, IVariableCreator>
            {
                { "ServiceBusMessageId", new VariableCreator("ServiceBusMessageId", "9b6d4db7-4933-4fb4-9d5d-0f0bfa761a2c", true, VariableTypes.System) },
                { "ServiceBusCorrelationId", new VariableCreator("ServiceBusCorrelationId", "Order-123", true, VariableTypes.System) },
                { "ServiceBusSubject", new VariableCreator("ServiceBusSubject", "ADT_A01", true, VariableTypes.System) },
                { "ServiceBusSessionId", new VariableCreator("ServiceBusSessionId", "Patient-1001", true, VariableTypes.System) },
                { "ServiceBusReplyTo", new VariableCreator("ServiceBusReplyTo", "outbound-replies", true, VariableTypes.System) },
                { "ServiceBusReplyToSessionId", new VariableCreator("ServiceBusReplyToSessionId", "Reply-001", true, VariableTypes.System) },
                { "ServiceBusTo", new VariableCreator("ServiceBusTo", "downstream-system", true, VariableTypes.System) },
                { "ServiceBusContentType", new VariableCreator("ServiceBusContentType", "application/json", true, VariableTypes.System) },
                { "ServiceBusDeliveryCount", new VariableCreator("ServiceBusDeliveryCount", "1", true, VariableTypes.System) },
                { "ServiceBusEnqueuedTimeUtc", new VariableCreator("ServiceBusEnqueuedTimeUtc", "2026-01-01T12:00:00Z", true, VariableTypes.System) },
                { "ServiceBusScheduledEnqueueTimeUtc", new VariableCreator("ServiceBusScheduledEnqueueTimeUtc", "2026-01-01T12:00:00Z", true, VariableTypes.System) },
                { "ServiceBusSequenceNumber", new VariableCreator("ServiceBusSequenceNumber", "123456789", true, VariableTypes.System) },
                { "ServiceBusPartitionKey", new VariableCreator("ServiceBusPartitionKey", "FacilityA", true, VariableTypes.System) },
                { "ServiceBusDeadLetterSource", new VariableCreator("ServiceBusDeadLetterSource", "", true, VariableTypes.System) },
                { "ServiceBusApplicationPropertiesJson", new VariableCreator("ServiceBusApplicationPropertiesJson", "{\"EventType\":\"ADT\"}", true, VariableTypes.System) }
            };

            // A null list counts as empty. Blank names are skipped, and the ContainsKey check
            // keeps the first entry for a name, so 'a b' and 'a-b' (both ServiceBusAppa_b) give
            // one variable, and a property named 'licationPropertiesJson' cannot replace the
            // built-in ServiceBusApplicationPropertiesJson.
            foreach (string propertyName in ExpectedApplicationProperties ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(propertyName))
                {
                    continue;
                }

                string variableName = BuildApplicationPropertyVariableName(propertyName);
                if (!variables.ContainsKey(variableName))
                {
                    variables[variableName] = new VariableCreator(variableName, "", true, VariableTypes.System);
                }
            }

            return variables;
        }

        public static string BuildApplicationPropertyVariableName(string propertyName)
        {
            return ApplicationPropertyVariablePrefix + SanitizeApplicationPropertyVariableName(propertyName);
        }

        /// <summary>
        /// Keeps letters, digits and underscores and replaces every other character one for one, so
        /// the length is unchanged, e.g. 'x.y z' becomes 'x_y_z'; blank or null input yields
        /// 'Property', which GetVariables never triggers because it skips blank names first.
        /// </summary>
        public static string SanitizeApplicationPropertyVariableName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "Property";
            }

            var builder = new StringBuilder(value.Length);
            foreach (char ch in value)
            {
                builder.Append(char.IsLetterOrDigit(ch) || ch == '_' ? ch : '_');
            }

            return builder.ToString();
        }

    }
}
