/*
 * Holds the fixed wording and the refusal code used when log sharing with the assistant connection
 * is blocked or denied, plus two checks over them.
 */
namespace IntegrationHost.Types
{
    public static class WorkflowDesignerMcpLogSharingContract
    {
        public const string GlobalBlockReason = "Never send log data to AI is enabled in Settings > MCP.";
        public const string ConnectionBlockReason = "May ask to read log data is off for this MCP connection.";
        public const string RefusalCode = "pageRequest.logSharingBlocked";
        public const string DeniedReason = "The user denied sharing the requested log data.";
        public const string BrowserRightsBlockReason = "The signed-in user needs permission to view this workflow's log records and payloads.";
        public const string OwnerRightsBlockReason = "The MCP connection owner needs permission to view this workflow's log records and payloads.";
        public const string ConnectionUnavailableReason = "The MCP connection is no longer available.";

        /// <summary>
        /// True only for a list holding a single part that is exactly "errors"; a null list, an
        /// empty list or one with more than one part gives false.
        /// </summary>
        public static bool IsErrorsOnly(string[] parts) { return parts != null && parts.Length == 1 && parts[0] == "errors"; }

        public const string ErrorMessagesBlockReason = "May read error messages is off for this MCP connection.";

        /// <summary>
        /// True only for the six exact reason strings listed, compared ordinally;
        /// ErrorMessagesBlockReason and any other text return false.
        /// </summary>
        internal static bool IsSafeRefusalReason(string reason)
        {
            return reason == GlobalBlockReason || reason == ConnectionBlockReason || reason == DeniedReason || reason == BrowserRightsBlockReason || reason == OwnerRightsBlockReason || reason == ConnectionUnavailableReason;
        }

    }
}
