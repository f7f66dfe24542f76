namespace DravaZo.Functions.Settings.Senders
{
    /// <summary>
    /// Defines the entity type used by an Azure Service Bus sender.
    /// </summary>
    public enum AzureServiceBusSendTargetType
    {
        /// <summary>
        /// A queue target.
        /// </summary>
        Queue,

        /// <summary>
        /// A topic target.
        /// </summary>
        Topic
    }
}
