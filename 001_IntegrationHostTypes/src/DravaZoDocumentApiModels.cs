/*
 * Defines plain data shapes with no behavior of their own. Most requests pick messages through a
 * search text and a filter list, and many also carry a list of per-message text overrides keyed by
 * message id. Responses report counts, message summaries or text, anonymize progress flags, or
 * value tallies for a path. Every string and list property except MessageTimestamp starts
 * non-null, so a new object, or one deserialized from JSON that leaves a property out, reads as
 * empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace IntegrationHost.Types
{
    public class DravaZoDocumentUploadResponse
    {
        public List<DravaZoDocumentDescriptor> Documents { get; set; } = new List<DravaZoDocumentDescriptor>();
    }

    public class DravaZoDocumentDescriptor
    {
        public Guid DocumentId { get; set; }
        public string FileName { get; set; } = string.Empty;
        public int TotalMessageCount { get; set; }
        public int FilteredMessageCount { get; set; }
        /// <summary>
        /// Nullable, so a document can be described with no current message id at all.
        /// </summary>
        public int? CurrentMessageId { get; set; }
    }

    public class DravaZoDocumentMessageQueryRequest
    {
        /// <summary>
        /// Neither value is range-checked by this type, so zero or negative numbers pass through
        /// unchanged.
        /// </summary>
        public int Skip { get; set; }
        public int Take { get; set; }
        public int? SelectedMessageId { get; set; }
        public string SearchText { get; set; } = string.Empty;
        public List<DravaZoDocumentMessageFilter> Filters { get; set; } = new List<DravaZoDocumentMessageFilter>();
    }

    public class DravaZoDocumentMessageQueryResponse
    {
        /// <summary>
        /// Two counts let one reply give both the full message count and the count left after
        /// search and filters, such as 1000 and 40.
        /// </summary>
        public int TotalCount { get; set; }
        public int FilteredCount { get; set; }
        public int? CurrentMessageId { get; set; }
        public List<DravaZoDocumentMessageSummary> Items { get; set; } = new List<DravaZoDocumentMessageSummary>();
    }

    public class DravaZoDocumentMessageSummary
    {
        public int MessageId { get; set; }
        public int SequenceNumber { get; set; }
        /// <summary>
        /// Unlike the other strings here, this has no initializer and defaults to null.
        /// </summary>
        public string MessageTimestamp { get; set; }
        public DateTime ReceivedTime { get; set; }
        public string ReceivedDateLabel { get; set; } = string.Empty;
        public string ReceivedDateTooltip { get; set; } = string.Empty;
        public string MessageTypeCode { get; set; } = string.Empty;
        public string MessageTypeDisplayCode { get; set; } = string.Empty;
        public string DocumentTitle { get; set; } = string.Empty;
        public string PatientDescription { get; set; } = string.Empty;
        public string ControlId { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to true, so a summary built without setting it reads as valid.
        /// </summary>
        public bool IsValid { get; set; } = true;
    }

    public class DravaZoDocumentMessageTextResponse
    {
        public int MessageId { get; set; }
        public string Text { get; set; } = string.Empty;
    }

    public class DravaZoDocumentAddMessageRequest
    {
        public string Text { get; set; } = string.Empty;
        public List<DravaZoDocumentMessageOverride> Overrides { get; set; } = new List<DravaZoDocumentMessageOverride>();
    }

    public class DravaZoDocumentAddMessageResponse
    {
        public int MessageId { get; set; }
        public int SequenceNumber { get; set; }
        public bool IsValid { get; set; } = true;
    }

    public class DravaZoDocumentDownloadRequest
    {
        /// <summary>
        /// A bool with no initializer, so it is false when omitted.
        /// </summary>
        public bool SaveFilteredMessages { get; set; }
        public string SearchText { get; set; } = string.Empty;
        public List<DravaZoDocumentMessageFilter> Filters { get; set; } = new List<DravaZoDocumentMessageFilter>();
        public List<DravaZoDocumentMessageOverride> Overrides { get; set; } = new List<DravaZoDocumentMessageOverride>();
    }

    public class DravaZoDocumentCurrentMessagesRequest
    {
        public int MaxMessages { get; set; }
        public string SearchText { get; set; } = string.Empty;
        public List<DravaZoDocumentMessageFilter> Filters { get; set; } = new List<DravaZoDocumentMessageFilter>();
        public List<DravaZoDocumentMessageOverride> Overrides { get; set; } = new List<DravaZoDocumentMessageOverride>();
    }

    public class DravaZoDocumentUpdateCurrentMessagesRequest
    {
        public string SearchText { get; set; } = string.Empty;
        public List<DravaZoDocumentMessageFilter> Filters { get; set; } = new List<DravaZoDocumentMessageFilter>();
        /// <summary>
        /// Path and Value are plain strings; an omitted one arrives as an empty string, not null.
        /// </summary>
        public string Path { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public List<DravaZoDocumentMessageOverride> Overrides { get; set; } = new List<DravaZoDocumentMessageOverride>();
    }

    public class DravaZoDocumentUpdateCurrentMessagesResponse
    {
        public int UpdatedCount { get; set; }
    }

    public class DravaZoDocumentAnonymizeRequest
    {
        public string SearchText { get; set; } = string.Empty;
        public List<DravaZoDocumentMessageFilter> Filters { get; set; } = new List<DravaZoDocumentMessageFilter>();
        public List<DravaZoDocumentMessageOverride> Overrides { get; set; } = new List<DravaZoDocumentMessageOverride>();
    }

    public class DravaZoDocumentAnonymizeStatus
    {
        /// <summary>
        /// The state flags are separate booleans, so this type does not force exactly one of them
        /// to be set at a time.
        /// </summary>
        public bool IsRunning { get; set; }
        public bool IsCompleted { get; set; }
        public bool IsCanceled { get; set; }
        public bool IsFailed { get; set; }
        public bool CancelRequested { get; set; }
        /// <summary>
        /// These three counts are independent; for example, 40 processed of 100 with 12 updated
        /// fits, and nothing here keeps processed at or below total.
        /// </summary>
        public int ProcessedMessages { get; set; }
        public int TotalMessages { get; set; }
        public int UpdatedMessages { get; set; }
        public string Stage { get; set; } = string.Empty;
        public string ErrorMessage { get; set; } = string.Empty;
    }

    /// <summary>
    /// Pairs one message id with text; the lists that hold these do not stop two entries from
    /// sharing one MessageId.
    /// </summary>
    public class DravaZoDocumentMessageOverride
    {
        public int MessageId { get; set; }
        public string Text { get; set; } = string.Empty;
    }

    public class DravaZoDocumentStatisticsQueryRequest
    {
        public int? SelectedMessageId { get; set; }
        public string SearchText { get; set; } = string.Empty;
        public List<DravaZoDocumentMessageFilter> Filters { get; set; } = new List<DravaZoDocumentMessageFilter>();
        public string Path { get; set; } = string.Empty;
    }

    public class DravaZoDocumentStatisticsSnapshot
    {
        /// <summary>
        /// Starts as "MSH" rather than empty, unlike the Path on the statistics query request.
        /// </summary>
        public string Path { get; set; } = "MSH";
        public List<string> SummaryLines { get; set; } = new List<string>();
        public List<DravaZoDocumentStatisticsRow> Rows { get; set; } = new List<DravaZoDocumentStatisticsRow>();
    }

    public class DravaZoDocumentStatisticsRow
    {
        public string Value { get; set; } = string.Empty;
        public int Count { get; set; }
        /// <summary>
        /// A double beside an integer Count; this type does not tie the two values together.
        /// </summary>
        public double Percent { get; set; }
    }

    public class DravaZoDocumentFieldRuleSyncRequest
    {
        public List<DravaZoDocumentFieldRule> Rules { get; set; } = new List<DravaZoDocumentFieldRule>();
        /// <summary>
        /// Holds path strings only and defaults to an empty list.
        /// </summary>
        public List<string> SuppressedImplicitDateValidationPaths { get; set; } = new List<string>();
    }
}
