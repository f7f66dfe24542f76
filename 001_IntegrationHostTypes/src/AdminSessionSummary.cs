/*
 * Describes one admin session: its id, its timestamps, whether it is current or a recovery
 * session, its authentication mode and its remote address.
 */
using System;

namespace IntegrationHost.Types
{
    public sealed class AdminSessionSummary
    {
        public string SessionId { get; set; } = string.Empty;
        public bool IsRecoverySession { get; set; }
        public bool IsCurrent { get; set; }
        /// <summary>
        /// Plain DateTime; the type does not set or check its Kind.
        /// </summary>
        public DateTime CreatedUtc { get; set; }
        public DateTime LastSeenUtc { get; set; }
        public string AuthenticationMode { get; set; } = string.Empty;
        public string RemoteAddress { get; set; } = string.Empty;
    }
}
