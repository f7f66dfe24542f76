/*
 * Reads and writes workflow documents as JSON, each holding a list of ISetting objects plus a
 * name, an id, comments and timestamps. Incoming bytes or streams are decoded as UTF-8 and
 * stripped of leading byte order mark, null and whitespace characters. They are accepted only if
 * they then start with a brace; otherwise, and from every binary entry point, an
 * InvalidOperationException with a fixed message is thrown. Writing emits type names only where a
 * runtime type differs from its declared type, and both directions go through
 * NetCoreSerializationBinder, so the ISetting list keeps its concrete types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DravaZo.Functions.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace DravaZo.Workflow
{
    public class WorkflowFile
    {
        private const string LegacyBinaryWorkflowMessage = "Legacy binary workflow files are no longer supported. Open the workflow in an older version that can still read it, then resave or export it as a JSON .hl7Workflow/.soupworkflow file before importing it here.";

        public WorkflowFile()
        {
        }

        /// <summary>
        /// Name and WorkflowId come from the first setting: Name is its WorkflowPatternName if it
        /// implements IWorkflowPattern, otherwise its Name. A null or empty list leaves both null,
        /// while Modified is still stamped with the current UTC time.
        /// </summary>
        public WorkflowFile(List<ISetting> workflowPattern, string comments)
        {
            if (workflowPattern != null)
            {
                if (workflowPattern.Count>0 && workflowPattern[0] is IWorkflowPattern wp)
                {
                    Name = wp.WorkflowPatternName;
                }
                else if (workflowPattern.Count>0)
                {
                    Name = (workflowPattern[0]).Name;
                }

            }

            if (workflowPattern != null && workflowPattern.Count>0)
                WorkflowId = (workflowPattern[0]).Id.ToString();

            Modified = System.DateTime.UtcNow;
            WorkflowPattern = workflowPattern;
            Comments = comments;
        }

        public static WorkflowFile GetWorkflowFileFromJsonStream(Stream stream)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // CopyTo reads the source from its current position to its end; the source stream
                // is left open for the caller.
                stream.CopyTo(ms);
                return GetWorkflowFile(ms.ToArray());
            }
        }

        public static WorkflowFile GetWorkflowFileFromJsonString(string workflowText)
        {
            // Trimming again here means callers that pass text directly also get leading byte
            // order marks and null characters removed before parsing.
            return JsonConvert.DeserializeObject<WorkflowFile>(
                TrimWorkflowText(workflowText),
                new JsonSerializerSettings
                {
                    TypeNameHandling = TypeNameHandling.Objects,
                    SerializationBinder = new NetCoreSerializationBinder()
                });
        }

        public static WorkflowFile GetWorkflowFileFromBinaryFile(string filename)
        {
            throw new InvalidOperationException(LegacyBinaryWorkflowMessage);
        }

        public static WorkflowFile GetWorkflowFileFromBinaryStream(Stream stream)
        {
            throw new InvalidOperationException(LegacyBinaryWorkflowMessage);
        }

        public static WorkflowFile GetWorkflowFile(byte[] stream)
        {
            // GetString keeps a leading byte order mark as U+FEFF, which the trim inside the brace
            // check removes.
            var workflowText = Encoding.UTF8.GetString(stream);
            if (!IsJsonWorkflowText(workflowText))
            {
                throw new InvalidOperationException(LegacyBinaryWorkflowMessage);
            }
            return GetWorkflowFileFromJsonString(workflowText);
        }

        public static Stream CreateWorkflowFileJSONStream(List<ISetting> workflowPattern)
        {
            return CreateWorkflowFileJSONStream(workflowPattern, "");
        }

        public static Stream CreateWorkflowFileJSONStream(List<ISetting> workflowPattern, string comments)
        {
            return CreateWorkflowFileJSONStream(new WorkflowFile(workflowPattern, comments));
        }

        public static Stream CreateWorkflowFileJSONStream(List<ISetting> workflowPattern, string comments, string name)
        {
            var wk = new WorkflowFile(workflowPattern, comments);
            // A null or empty name keeps the name taken from the first setting.
            if (!string.IsNullOrEmpty(name))
            {
                wk.Name = name;
            }
            return CreateWorkflowFileJSONStream(wk);
        }

        public static Stream CreateWorkflowFileJSONStream(WorkflowFile workflowFile)
        {
            var jsonText = WorkflowFileToJson(workflowFile);
            // Position is reset to zero so the caller can read the whole document at once; the
            // caller owns and disposes the stream.
            return new MemoryStream(Encoding.UTF8.GetBytes(jsonText)) { Position = 0 };
        }

        public static string WorkflowFileToJson(WorkflowFile workflowFile)
        {
            var jj = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
                DefaultValueHandling = DefaultValueHandling.Ignore,
                SerializationBinder = new NetCoreSerializationBinder()
            };
            return JsonConvert.SerializeObject(workflowFile, Formatting.Indented, jj);
        }

        private static bool IsJsonWorkflowText(string workflowText)
        {
            return TrimWorkflowText(workflowText).StartsWith("{", StringComparison.Ordinal);
        }

        private static string TrimWorkflowText(string workflowText)
        {
            // Only leading characters are removed, and null text becomes an empty string, so the
            // brace check fails and GetWorkflowFile throws the legacy message.
            return workflowText?.TrimStart('\uFEFF', '\0', ' ', '\t', '\r', '\n') ?? string.Empty;
        }

        public string Comments { get; set; }

        public DateTime Modified { get; set; }

        public DateTime ImportedDate { get; set; }
        public string Name { get; set; }
        public string WorkflowId { get; set; }


        public List<ISetting> WorkflowPattern { get; set; }


        /// <summary>
        /// Collects JSON properties with no matching member and writes them back on save, so those
        /// fields survive a load and resave.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> UnknownJsonProperties { get; set; }
    }
}
