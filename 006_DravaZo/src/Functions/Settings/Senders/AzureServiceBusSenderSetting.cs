/*
 * Holds the configuration of a sender that posts an activity's message to an Azure Service Bus
 * queue or topic. It covers the connection, the target entity, the standard message properties and
 * the text encoding. It also carries application properties, each bound to a message path or to
 * variable text. The constructor fills defaults, and SwapActivityIds rewrites stored activity ids
 * when activities get new ids.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DravaZo.Functions.Settings.Senders
{
    /// <summary>
    /// An activity that sends its message to an Azure Service Bus queue or topic.
    /// </summary>
    [Serializable]
    public class AzureServiceBusSenderSetting : SenderSetting, IAzureServiceBusSenderSetting
    {
        /// <summary>
        /// Defaults are HL7 v2, a queue target, utf-8, and an empty property list, so a new setting
        /// never starts with a null list.
        /// </summary>
        public AzureServiceBusSenderSetting() : base()
        {
            MessageType = MessageTypes.HL7V2;
            TargetType = AzureServiceBusSendTargetType.Queue;
            Encoding = "utf-8";
            ApplicationProperties = new List<DatabaseSettingParameter>();
        }

        public override string SettingDialogType => "DravaZo.Dialogs.EditAzureServiceBusSenderSetting";
        public override string FunctionProviderType => "DravaZo.Functions.Senders.AzureServiceBusSender";

        public string ConnectionString { get; set; }

        /// <summary>
        /// Matches the value the constructor sets.
        /// </summary>
        [DefaultValue(AzureServiceBusSendTargetType.Queue)]
        public AzureServiceBusSendTargetType TargetType { get; set; }

        public string EntityName { get; set; }
        public string ContentType { get; set; }
        public string Subject { get; set; }
        public string MessageId { get; set; }
        public string CorrelationId { get; set; }
        public string SessionId { get; set; }
        public string ReplyTo { get; set; }
        public string ReplyToSessionId { get; set; }
        public string To { get; set; }

        [DefaultValue("utf-8")]
        public string Encoding { get; set; }

        public List<DatabaseSettingParameter> ApplicationProperties { get; set; }

        /// <summary>
        /// For example, TargetType Queue with EntityName "orders" gives "Send to Service Bus queue
        /// orders", and a blank EntityName shows "...".
        /// </summary>
        public override string Details => "Send to Service Bus " + TargetType.ToString().ToLowerInvariant() + " " + (string.IsNullOrWhiteSpace(EntityName) ? "..." : EntityName);

        public override string ConnectionTypeName => "Azure Service Bus Sender";

        public override void SwapActivityIds(Dictionary<Guid, Guid> oldAndNewGuidDictionary)
        {
            MessageTemplate = FunctionHelpers.ReplaceActivity(MessageTemplate, oldAndNewGuidDictionary);
            // A list left null by deserialization is treated as empty instead of throwing.
            foreach (var property in ApplicationProperties ?? new List<DatabaseSettingParameter>())
            {
                // An activity can be named both by the FromSetting id and inside the Value text,
                // so both are rewritten.
                property.FromSetting = FunctionHelpers.ReplaceActivity(property.FromSetting, oldAndNewGuidDictionary);
                property.Value = FunctionHelpers.ReplaceActivity(property.Value, oldAndNewGuidDictionary);
            }
            // The base runs after this class's own fields are rewritten.
            base.SwapActivityIds(oldAndNewGuidDictionary);
        }
    }
}
