/*
 * Data carriers that name service items and preview their transfer from a source server to a
 * destination server; they hold no logic. Every string defaults to empty and Items defaults to an
 * empty array.
 */
using System;
using System.Security.Cryptography;

namespace IntegrationHost.Types
{
    /// <summary>
    /// An item is identified only by its Kind and Id strings.
    /// </summary>
    public sealed class WorkflowDesignerMcpServerItem
    {
        public string Kind { get; set; } = string.Empty;
        public string Id { get; set; } = string.Empty;
    }

    public sealed class WorkflowDesignerMcpServerTransferPreview
    {
        public string SourceServerId { get; set; } = string.Empty;
        public string DestinationServerId { get; set; } = string.Empty;
        public WorkflowDesignerMcpServerTransferItemPreview[] Items { get; set; } = Array.Empty<WorkflowDesignerMcpServerTransferItemPreview>();
    }

    public sealed class WorkflowDesignerMcpServerTransferItemPreview
    {
        public string Kind { get; set; } = string.Empty;
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// CanTransfer and DestinationRunning stay false until they are set.
        /// </summary>
        public bool CanTransfer { get; set; }
        public bool DestinationRunning { get; set; }
        public string Status { get; set; } = string.Empty;
    }
}
