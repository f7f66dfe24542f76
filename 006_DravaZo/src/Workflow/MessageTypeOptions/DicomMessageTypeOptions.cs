/*
 * Flags that tell a workflow which nodes of a DICOM message to include. All three start as true,
 * so any flag absent from the JSON stays true.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DravaZo.Workflow.MessageTypeOptions
{
    [Serializable]
    public class DicomMessageTypeOptions : IMessageTypeOptions
    {
        /// <summary>
        /// Unmatched JSON properties are kept here for round-tripping and are excluded from binary
        /// serialization.
        /// </summary>
        [JsonExtensionData]
        [field: NonSerialized]
        public IDictionary<string, JToken> UnknownJsonProperties { get; set; }
        [DefaultValue(true)]
        public bool IncludeCommonFieldsNode { get; set; } = true;
        [DefaultValue(true)]
        public bool IncludeReportNode { get; set; } = true;
        [DefaultValue(true)]
        public bool IncludeTagsNode { get; set; } = true;
    }
}
