using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace DravaZo.HL7Descriptions
{
    /// <summary>
    /// The HL7 v2 descriptions of one version: its segments, fields, data types and message structures (read by
    /// XsdManager from the XSD set embedded under ResourcePrefix, or from the custom schema folder) and its tables
    /// (tables.txt beside the XSDs: a "#0001|Name" line opens a table, each "value|description" line adds a value).
    /// One instance per version is shared; UpdateCurrent points it at the message being edited.
    /// </summary>
    public class DescriptionManager
    {
        public const string DefaultVersion = "2.5.1";
        private const string ResourcePrefix = "DravaZo.HL7Descriptions.Schemas.v";
        private static readonly Dictionary<string, DescriptionManager> descriptionManagers = new Dictionary<string, DescriptionManager>();
        private readonly string path;
        private readonly XMessageTypes messageTypes;
        private XDataTables dataTables;
        private string currentMessageStructure;

        public event DataTableUpdatedEventHandler DataTableUpdated;

        private DescriptionManager(string version)
        {
            path = SchemaPath(version);
            var xsdManager = new XsdManager(path);
            Segments = new XSegments(xsdManager);
            messageTypes = new XMessageTypes(xsdManager);
        }

        /// <summary>The shared descriptions of an HL7 version; a version without its own schema set uses the default one.</summary>
        public static DescriptionManager GetDescriptionManager(string version)
        {
            version = string.IsNullOrWhiteSpace(version) ? DefaultVersion : version.Trim();
            lock (descriptionManagers)
            {
                if (!descriptionManagers.TryGetValue(version, out var descriptionManager))
                {
                    string path = SchemaPath(version);
                    descriptionManager = descriptionManagers.Values.FirstOrDefault(d => d.path == path) ?? new DescriptionManager(version);
                    descriptionManagers[version] = descriptionManager;
                }
                return descriptionManager;
            }
        }

        private static string SchemaPath(string version)
        {
            string path = ResourcePrefix + version.Replace(".", "") + ".";
            if (Assembly.GetExecutingAssembly().GetManifestResourceInfo(path + "segments.xsd") == null)
                path = ResourcePrefix + DefaultVersion.Replace(".", "") + ".";
            return path;
        }

        public XSegments Segments { get; }

        public XDataTables DataTables
        {
            get
            {
                if (dataTables == null)
                {
                    lock (descriptionManagers)
                    {
                        dataTables ??= LoadDataTables();
                    }
                    DataTableUpdated?.Invoke(this, EventArgs.Empty);
                }
                return dataTables;
            }
        }

        private XDataTables LoadDataTables()
        {
            var tables = new XDataTables();
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(path + "tables.txt");
            if (stream == null)
                return tables;
            using var reader = new StreamReader(stream);
            XDataTable table = null;
            while (reader.ReadLine() is string line)
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                var parts = line.Split('|');
                if (line.StartsWith("#", StringComparison.Ordinal))
                {
                    table = new XDataTable { Name = parts.Length > 1 ? parts[1].Trim() : "" };
                    tables[parts[0].Substring(1)] = table;
                }
                else if (table != null)
                {
                    var item = new XDataTableItem { Value = parts[0].Trim(), Description = parts.Length > 1 ? parts[1].Trim() : "" };
                    table.Items[item.Value] = item;
                }
            }
            return tables;
        }

        /// <summary>Gets a table by id (HL70003 or 0003); null when the version has no such table.</summary>
        public XDataTable GetDataTable(string dataTableId)
        {
            return string.IsNullOrEmpty(dataTableId) ? null : DataTables[dataTableId];
        }

        /// <summary>"value - description" for the coded value of a part, or "" when its table does not hold it.</summary>
        public string GetDataTableDisplayText(BasePart part)
        {
            return GetDataTableItem(part)?.ToString() ?? "";
        }

        /// <summary>The description of the coded value of a part, or "" when its table does not hold it.</summary>
        public string GetDataTableDescription(BasePart part)
        {
            return GetDataTableItem(part)?.Description ?? "";
        }

        private XDataTableItem GetDataTableItem(BasePart part)
        {
            var table = part == null ? null : GetDataTable(part.DataTableId);
            if (table == null || string.IsNullOrEmpty(part.Text))
                return null;
            // A coded field (CE, CWE ...) holds its code in the first component.
            string value = part.Text.Split(new[] { part.Message.ComponentSeperator }, StringSplitOptions.None)[0].Trim();
            return table.Items.TryGetValue(value, out var item) ? item : null;
        }

        public string GetMessageTypeDescription(Message message)
        {
            var parts = (message.MessageType ?? "").Split(new[] { message.ComponentSeperator }, StringSplitOptions.None);
            return XMessageType.GetMessageTypeDescription(parts.Length > 1 && parts[1] != "" ? parts[0] + "_" + parts[1] : parts[0]);
        }

        /// <summary>The segments of the message structure last set by UpdateCurrent; null when the structure is not described.</summary>
        public List<XSegment> SegmentsForCurrentMessageType { get; private set; }

        /// <summary>Points the descriptions at a message: its structure and the description of the part at its cursor.</summary>
        public void UpdateCurrent(Message message)
        {
            string structure = GetMessageStructure(message.MessageType ?? "", message.ComponentSeperator);
            lock (messageTypes)
            {
                if (structure != currentMessageStructure)
                {
                    currentMessageStructure = structure;
                    SegmentsForCurrentMessageType = structure == "" ? null : messageTypes.GetByName(structure)?.GetAllSegments();
                }
            }

            var segment = message.CurrentSegment;
            message.CurrentSegmentDescription = segment == null ? "" : segment.XPart?.Description ?? XSegment.GetDescription(segment.Header);
            var part = message.CurrentPart;
            message.CurrentSegmentDocumentation = part?.XPart == null ? "" : GetDocumentation(part);
        }

        private string GetDocumentation(BasePart part)
        {
            var xPart = part.XPart;
            string text = part.GetPath() + " " + xPart.Description;
            if (!(xPart is XSegment))
                text += " (" + xPart.DataTypeName + ")";
            if (xPart.Max > 1)
                text += ", repeating";
            var table = GetDataTable(part.DataTableId);
            if (table != null)
                text += ", table " + XDataTables.NormaliseId(part.DataTableId) + " " + table.Name;
            return text;
        }

        /// <summary>
        /// The message structure of MSH-9: its third component, else the structure described for type_event, else the
        /// structure whose HL7 table 0354 entry lists the event.
        /// </summary>
        private string GetMessageStructure(string messageType, string componentSeperator)
        {
            var parts = messageType.Split(new[] { componentSeperator }, StringSplitOptions.None);
            if (parts.Length > 2 && parts[2].Trim() != "")
                return parts[2].Trim();
            if (parts.Length < 2 || parts[1].Trim() == "")
                return parts[0].Trim();
            string code = parts[0].Trim(), trigger = parts[1].Trim(), structure = code + "_" + trigger;
            if (messageTypes.GetAllMessageTypes().Contains(structure))
                return structure;
            var listed = DataTables["0354"]?.Items.Values.FirstOrDefault(i => i.Value.StartsWith(code + "_", StringComparison.Ordinal)
                && i.Description.Split(',').Any(e => e.Trim() == trigger));
            return listed?.Value ?? structure;
        }

        public bool IsValidSegmentHeader(string segmentName)
        {
            return !string.IsNullOrEmpty(XSegment.GetDescription(segmentName)) || Segments.GetByName(segmentName) != null;
        }

        public bool IsValidSegmentHeaderForCurrentMessageType(string segmentName)
        {
            var segments = SegmentsForCurrentMessageType;
            return segments == null ? IsValidSegmentHeader(segmentName) : segments.Any(s => s.Name == segmentName);
        }

        /// <summary>The description of the part an HL7 path points at (segment, field, component or sub-component).</summary>
        public SearchPathResult GetPathDescription(PathSplitter path)
        {
            if (path == null || string.IsNullOrEmpty(path.Segment))
                return null;
            XBasePart part = Segments.GetByName(path.Segment);
            foreach (var index in new[] { path.Field, path.Component, path.SubComponent })
            {
                if (part == null || !int.TryParse(index, out int number))
                    break;
                var children = part.GetChildParts();
                part = number > 0 && number <= children.Count ? children[number - 1] : null;
            }
            return part == null ? null : new SearchPathResult { Part = part };
        }
    }
}
