/*
 * The answer of an on-demand System Database status check.
 */
namespace IntegrationHost.Types
{
    /// <summary>The System Database's state (a <see cref="SystemDatabaseStatusStates"/> value) and, when a policy refused the connection, why.</summary>
    public sealed class SystemDatabaseStatusResult
    {
        public string State { get; set; } = string.Empty;
        public string PolicyMessage { get; set; }
    }
}
