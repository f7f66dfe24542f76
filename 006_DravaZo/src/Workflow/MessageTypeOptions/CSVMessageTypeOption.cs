/*
 * Holds CSV message settings (header, footer, delimiter) for a workflow. They are filled either by
 * JSON deserialization or by copying from the integrations-layer options, and the header is
 * resolved against a running workflow instance on demand.
 */
using DravaZo.Integrations.MessageTypeOptions;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DravaZo.Workflow.MessageTypeOptions
{
    /// <inheritdoc cref="DravaZo.Integrations.MessageTypeOptions.CsvMessageTypeOptions"/>
    [Serializable]
    public class CSVMessageTypeOption : ICsvMessageTypeOptions
    {
        public CSVMessageTypeOption()
        {
            
        }

        /// <summary>
        /// Copies the header, footer and delimiter settings one to one from the integrations-layer
        /// options.
        /// </summary>
        public CSVMessageTypeOption(DravaZo.Integrations.MessageTypeOptions.CsvMessageTypeOptions csvMessageTypeOptions)
        {
            HasHeader = csvMessageTypeOptions.HasHeader;
            Header = csvMessageTypeOptions.Header;
            HasFooter = csvMessageTypeOptions.HasFooter;
            Footer = csvMessageTypeOptions.Footer;
            Delimiter = csvMessageTypeOptions.Delimiter;
        }
        public bool HasHeader { get; set; }
        public string Header { get; set; }

        public bool HasFooter { get; set; }
        public string Footer { get; set; }
        [DefaultValue(",")]

        public string Delimiter { get; set; } = ",";

        /// <summary>
        /// JSON properties with no matching member are collected here and written back when
        /// serializing, while binary serialization skips the backing field.
        /// </summary>
        [JsonExtensionData]
        [field: NonSerialized]
        public IDictionary<string, JToken> UnknownJsonProperties { get; set; }

        /// <summary>
        /// Returns Header passed through the given instance's ProcessVariables, without reassigning
        /// Header itself.
        /// </summary>
        public string HeaderRuntimeValue(WorkflowInstance workflowInstance)
        {
            return workflowInstance.ProcessVariables(Header);
        }
    }
}
