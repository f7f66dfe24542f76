using System.Collections.Generic;

namespace DravaZo.Functions.Settings.Senders
{
    /// <summary>
    /// Setting to describe a sender function that will send the current message to an Azure Service Bus queue or topic.
    /// </summary>
    public interface IAzureServiceBusSenderSetting : ISenderSetting, IActivitySetting, ISetting, ISettingWithFilters, ISettingWithTransformers, ISettingCanBeDisabled, IFunctionWithMessageSetting
    {
        /// <summary>
        /// Gets or sets the Azure Service Bus connection string.
        /// </summary>
        string ConnectionString { get; set; }

        /// <summary>
        /// Gets or sets the target entity type.
        /// </summary>
        AzureServiceBusSendTargetType TargetType { get; set; }

        /// <summary>
        /// Gets or sets the queue or topic name. Runtime values are supported.
        /// </summary>
        string EntityName { get; set; }

        /// <summary>
        /// Gets or sets the optional content type.
        /// </summary>
        string ContentType { get; set; }

        /// <summary>
        /// Gets or sets the optional subject.
        /// </summary>
        string Subject { get; set; }

        /// <summary>
        /// Gets or sets the optional message Id.
        /// </summary>
        string MessageId { get; set; }

        /// <summary>
        /// Gets or sets the optional correlation Id.
        /// </summary>
        string CorrelationId { get; set; }

        /// <summary>
        /// Gets or sets the optional session Id.
        /// </summary>
        string SessionId { get; set; }

        /// <summary>
        /// Gets or sets the optional reply-to.
        /// </summary>
        string ReplyTo { get; set; }

        /// <summary>
        /// Gets or sets the optional reply-to session Id.
        /// </summary>
        string ReplyToSessionId { get; set; }

        /// <summary>
        /// Gets or sets the optional To address.
        /// </summary>
        string To { get; set; }

        /// <summary>
        /// Gets or sets the preferred content encoding.
        /// </summary>
        string Encoding { get; set; }

        /// <summary>
        /// Gets or sets optional application properties. Values are evaluated as runtime expressions.
        /// </summary>
        List<DatabaseSettingParameter> ApplicationProperties { get; set; }
    }
}
