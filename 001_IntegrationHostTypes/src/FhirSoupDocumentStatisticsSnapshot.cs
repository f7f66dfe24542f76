/*
 * Statistics of the document at Path: summary text lines and DravaZo statistics rows, both
 * starting empty.
 */
using System.Collections.Generic;

namespace IntegrationHost.Types
{
    public class FhirSoupDocumentStatisticsSnapshot
    {
        public string Path { get; set; } = string.Empty;
        public List<string> SummaryLines { get; set; } = new List<string>();
        public List<DravaZoDocumentStatisticsRow> Rows { get; set; } = new List<DravaZoDocumentStatisticsRow>();
    }
}
