/*
 * Defines the data shapes for uploaded FHIR documents and for paged, filtered resource queries
 * over them. An upload response lists document descriptors. A query request carries search text,
 * selection and paging values plus a list of typed filters. A query response returns counts, a
 * current resource id, one page of resource summaries and a statistics snapshot. Every collection
 * and nested object starts non-null and every string starts empty.
 */
using System;
using System.Collections.Generic;

namespace IntegrationHost.Types
{
    public class FhirSoupDocumentUploadResponse
    {
        public List<FhirSoupDocumentDescriptor> Documents { get; set; } = new List<FhirSoupDocumentDescriptor>();
    }

    public class FhirSoupDocumentDescriptor
    {
        public Guid DocumentId { get; set; }
        public string FileName { get; set; } = string.Empty;
        public string Format { get; set; } = string.Empty;
        public string FhirVersion { get; set; } = string.Empty;
        /// <summary>
        /// Two separate counts, one for all resources and one for those that pass the current
        /// filter; nothing here keeps them in step.
        /// </summary>
        public int TotalResourceCount { get; set; }
        public int FilteredResourceCount { get; set; }
        /// <summary>
        /// Nullable, so "no resource selected" stays distinct from id 0.
        /// </summary>
        public int? CurrentResourceId { get; set; }
        public long FileSizeBytes { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime LastAccessUtc { get; set; }
        public bool HasResourceEdits { get; set; }
        public string SessionStatus { get; set; } = string.Empty;
    }

    public class FhirSoupDocumentResourceQueryRequest
    {
        public string SearchText { get; set; } = string.Empty;
        public string ResourceTypeFilter { get; set; } = string.Empty;
        public string ValidationFilter { get; set; } = string.Empty;
        public bool UnresolvedReferencesOnly { get; set; }
        /// <summary>
        /// Skip and Take both default to 0, and this type sets no other paging values.
        /// </summary>
        public int Skip { get; set; }
        public int Take { get; set; }
        /// <summary>
        /// Nullable, so a query can omit a selection rather than send 0.
        /// </summary>
        public int? SelectedResourceId { get; set; }
        public string FhirVersion { get; set; } = string.Empty;
        public string ProfileValidationMode { get; set; } = string.Empty;
        public string SelectedProfile { get; set; } = string.Empty;
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public List<FhirSoupDocumentResourceFilter> Filters { get; set; } = new List<FhirSoupDocumentResourceFilter>();
    }

    public class FhirSoupDocumentResourceFilter
    {
        /// <summary>
        /// Each new filter gets a fresh Guid. During deserialization a payload with an Id
        /// overwrites it, while one without an Id keeps the newly generated value.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public FhirSoupDocumentResourceFilterKind Kind { get; set; }
        public string Path { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public string System { get; set; } = string.Empty;
        /// <summary>
        /// Marks the filter as negated; the filter type has no logic of its own.
        /// </summary>
        public bool IsNegated { get; set; }
    }

    public class FhirSoupDocumentResourceQueryResponse
    {
        /// <summary>
        /// Counts for the whole result set, not just the returned page.
        /// </summary>
        public int TotalCount { get; set; }
        public int FilteredCount { get; set; }
        public int? CurrentResourceId { get; set; }
        /// <summary>
        /// One page of summaries; it starts empty.
        /// </summary>
        public List<FhirSoupDocumentResourceSummary> Items { get; set; } = new List<FhirSoupDocumentResourceSummary>();
        /// <summary>
        /// Starts as a new instance, so a response never carries a null snapshot.
        /// </summary>
        public FhirSoupDocumentStatisticsSnapshot Statistics { get; set; } = new FhirSoupDocumentStatisticsSnapshot();
    }

    public class FhirSoupDocumentResourceSummary
    {
        public int ResourceId { get; set; }
        public int SequenceNumber { get; set; }
        public string FileName { get; set; } = string.Empty;
        public string ResourceType { get; set; } = string.Empty;
        public string LogicalId { get; set; } = string.Empty;
        public string FullUrl { get; set; } = string.Empty;
        public string SourcePath { get; set; } = string.Empty;
        public string Summary { get; set; } = string.Empty;
        public string PatientOrSubject { get; set; } = string.Empty;
        /// <summary>
        /// Per-severity counts start at 0.
        /// </summary>
        public int WarningCount { get; set; }
        public int InformationCount { get; set; }
        public int ErrorCount { get; set; }
        public string Status { get; set; } = string.Empty;
        public string CodeSummary { get; set; } = string.Empty;
        public string ProfileSummary { get; set; } = string.Empty;
        public string IdentifierSummary { get; set; } = string.Empty;
        public string DateSummary { get; set; } = string.Empty;
        public string TagSummary { get; set; } = string.Empty;
        public string SecuritySummary { get; set; } = string.Empty;
        public string Format { get; set; } = string.Empty;
        public string FhirVersion { get; set; } = string.Empty;
        /// <summary>
        /// Reference counts start at 0.
        /// </summary>
        public int ResolvedReferenceCount { get; set; }
        public int UnresolvedReferenceCount { get; set; }
        /// <summary>
        /// Starts true, unlike the counts, so a summary counts as valid until a caller sets it
        /// false.
        /// </summary>
        public bool IsValid { get; set; } = true;
    }
}
