/*
 * Wraps a DICOM object as a JSON message and keeps the serialized DICOM bytes alongside the JSON
 * text. A message built from a DicomFile stores the file's bytes and a JSON view made of optional
 * common fields, a flattened Report tree for structured reports, and FO-DICOM's DICOM JSON under
 * "Tags". SetText accepts a ${...} placeholder, JSON whose Tags node is turned back into DICOM
 * bytes, or raw or Base64 DICOM that is parsed into the same JSON view. Single-element Value
 * arrays are collapsed when JSON is produced and re-expanded by UnsimplifyJsonValues before
 * FO-DICOM reads it back.
 */
using DravaZo.Integrations;
using FellowOakDicom;
using FellowOakDicom.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DravaZo.Workflow.MessageTypeOptions;

namespace DravaZo.Functions
{
    public class DicomMessage : JSONMessage, IDicomMessage
    {
        /// <summary>
        /// Serialized DICOM content: an empty array after empty text, null after a ${...}
        /// placeholder, otherwise the bytes saved from or parsed into a DicomFile.
        /// </summary>
        private byte[] _dicomBytes;
        /// <summary>
        /// Set only by the DicomFile constructor; the Text getter reads it to decide whether empty
        /// text becomes "{}".
        /// </summary>
        private bool _createdFromDicomFile;

        public byte[] DicomBytes => _dicomBytes;

        /// <summary>
        /// For messages built from a DicomFile, empty base text is reported as "{}" so that callers
        /// still receive a parseable JSON object.
        /// </summary>
        public override string Text
        {
            get
            {
                string text = base.Text;
                if (string.IsNullOrEmpty(text) && _createdFromDicomFile)
                {
                    return "{}";
                }
                return text;
            }
        }

        private bool IncludeCommonFieldsNode { get; set; } = true;
        private bool IncludeReportNode { get; set; } = true;
        private bool IncludeTagsNode { get; set; } = true;

        /// <summary>
        /// The JSON text is computed from the file and options in the base-constructor argument,
        /// before this body runs; the bytes are then captured with SaveDicomFileBytes.
        /// </summary>
        public DicomMessage(DicomFile dicomFile, IMessageTypeOptions messageTypeOptions) : base(ConvertAndSimplifyDicomToJson(dicomFile, messageTypeOptions), messageTypeOptions)
        {
            FellowOakDicomBootstrap.EnsureInitialized();
            _dicomBytes = SaveDicomFileBytes(dicomFile);
            _createdFromDicomFile = true;
            GetOptions(messageTypeOptions);
        }

        public DicomMessage(string text, IMessageTypeOptions messageTypeOptions) : base(text, messageTypeOptions)
        {
            FellowOakDicomBootstrap.EnsureInitialized();
            GetOptions(messageTypeOptions);
        }

        private void GetOptions(IMessageTypeOptions messageTypeOptions)
        {
        }

        /// <summary>
        /// The input form is chosen from the trimmed text: empty, ${...} placeholder, JSON object,
        /// or DICOM content. The placeholder test comes before the others because such text does
        /// not start with "{" and would otherwise be decoded as Base64.
        /// </summary>
        protected override void SetText(string text)
        {
            FellowOakDicomBootstrap.EnsureInitialized();

            // Empty input yields empty bytes and the JSON text "{}", so GetDicomText and
            // GetBase64EncodedDicom then return an empty string.
            if (string.IsNullOrEmpty(text))
            {
                _dicomBytes = Array.Empty<byte>();
                base.SetText("{}");
                return;
            }

            string trimmed = text.Trim();

            // A placeholder such as "${payload}" is stored verbatim and the bytes are set to null,
            // since nothing can be decoded from it yet.
            if (trimmed.StartsWith("${") && trimmed.EndsWith("}"))
            {
                base.SetText(text);
                _dicomBytes = null;
                return;
            }

            // JSON is kept exactly as given; when it has no Tags node, _dicomBytes is left as it
            // was.
            if (trimmed.StartsWith("{"))
            {
                base.SetText(text);
                // JObject.Parse throws when text starting with "{" is not a valid JSON object.
                JToken tags = JObject.Parse(text)["Tags"];
                if (tags != null)
                {
                    // Only the Tags subtree is used, so the common fields and Report nodes have no
                    // effect on the rebuilt DICOM bytes.
                    DicomFile dicomFile = ConvertJsonToDicomFile(tags.ToString());
                    using MemoryStream memoryStream = new MemoryStream();
                    dicomFile.Save(memoryStream);
                    _dicomBytes = memoryStream.ToArray();
                }
            }
            else
            {
                // Text containing a NUL character is treated as binary DICOM carried in a string;
                // Latin1 maps each character 0–255 to one byte of the same value.
                if (text.Contains('\0'))
                {
                    _dicomBytes = Encoding.Latin1.GetBytes(text);
                }
                else
                {
                    // Any other text must be Base64, otherwise Convert.FromBase64String throws a
                    // FormatException.
                    _dicomBytes = Convert.FromBase64String(text);
                }

                using (MemoryStream memoryStream = new MemoryStream(_dicomBytes))
                {
                    // Regenerates the JSON view from the decoded file using the options stored by
                    // the base class, so the resulting text matches what the DicomFile constructor
                    // would produce.
                    base.SetText(ConvertAndSimplifyDicomToJson(DicomFile.Open(memoryStream), _messageTypeOptions));
                }
            }
        }

        /// <summary>
        /// Returns the bytes as Base64; both null and empty bytes give an empty string.
        /// </summary>
        public string GetDicomText()
        {
            if (_dicomBytes == null)
            {
                return string.Empty;
            }
            return Convert.ToBase64String(_dicomBytes);
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        /// <summary>
        /// Rebuilds a DicomFile from the simplified DICOM JSON of a Tags node; blank input gives a
        /// file with an empty dataset.
        /// </summary>
        private static DicomFile ConvertJsonToDicomFile(string jsonText)
        {
            FellowOakDicomBootstrap.EnsureInitialized();

            if (string.IsNullOrWhiteSpace(jsonText))
            {
                return new DicomFile(new DicomDataset());
            }

            JObject jObject = JObject.Parse(jsonText);

            // Reverse the simplification before passing to FO-DICOM, which expects every Value as an array.
            UnsimplifyJsonValues(jObject);

            JsonSerializerSettings serializerSettings = new JsonSerializerSettings
            {
                Converters =
                {
                    new JsonDicomConverter()
                }
            };

            DicomDataset dicomDataset = JsonConvert.DeserializeObject<DicomDataset>(jObject.ToString(), serializerSettings);
            return new DicomFile(dicomDataset);
        }

        /// <summary>
        /// Produces DICOM XML only for the three listed SR SOP classes; every other class, and
        /// missing or empty bytes, yields an empty string.
        /// </summary>
        public string GetXml()
        {
            if (DicomBytes == null || DicomBytes.Length == 0)
            {
                return string.Empty;
            }

            // XML conversion is only done for DICOM-SR.
            try
            {
                using MemoryStream memoryStream = new MemoryStream(DicomBytes);
                DicomFile dicomFile = DicomFile.Open(memoryStream);
                // GetSingleValue throws when SOPClassUID is absent; the catch below logs that case
                // as a warning and the method returns an empty string.
                DicomUID sopClass = dicomFile.Dataset.GetSingleValue<DicomUID>(DicomTag.SOPClassUID);

                if (new[]
                {
                    "1.2.840.10008.5.1.4.1.1.88.11", // Basic Text SR
                    "1.2.840.10008.5.1.4.1.1.88.22", // Enhanced SR
                    "1.2.840.10008.5.1.4.1.1.88.33"  // Comprehensive SR
                }.Contains(sopClass.UID))
                {
                    return DicomXML.WriteToXml(dicomFile.Dataset);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Warn("Failed to convert DICOM SR to XML. Error: " + ex.Message, ex);
            }

            return string.Empty;
        }

        /// <summary>
        /// Passing null options leaves all three nodes enabled.
        /// </summary>
        private static string ConvertAndSimplifyDicomToJson(DicomFile dicomFile)
        {
            return ConvertAndSimplifyDicomToJson(dicomFile, null);
        }

        private static byte[] SaveDicomFileBytes(DicomFile dicomFile)
        {
            using MemoryStream memoryStream = new MemoryStream();
            dicomFile.Save(memoryStream);
            return memoryStream.ToArray();
        }

        /// <summary>
        /// Builds the JSON view in a fixed order: common fields at the top level, then "Report",
        /// then "Tags". Each part is included by default and can be switched off only through
        /// DicomMessageTypeOptions.
        /// </summary>
        private static string ConvertAndSimplifyDicomToJson(DicomFile dicomFile, IMessageTypeOptions? options)
        {
            FellowOakDicomBootstrap.EnsureInitialized();

            bool includeCommonFieldsNode = true;
            bool includeReportNode = true;
            bool includeTagsNode = true;

            if (options is DicomMessageTypeOptions dicomOpts)
            {
                includeCommonFieldsNode = dicomOpts.IncludeCommonFieldsNode;
                includeReportNode = dicomOpts.IncludeReportNode;
                includeTagsNode = dicomOpts.IncludeTagsNode;
            }

            JObject output = new JObject();

            if (includeCommonFieldsNode)
            {
                foreach (KeyValuePair<string, JToken> property in CreateCommonFieldsObject(dicomFile.Dataset))
                {
                    // Null values and blank strings are dropped; for example, a dataset without
                    // PatientSex yields the default "" and produces no PatientSex property.
                    if (property.Value.Type != JTokenType.Null)
                    {
                        if (property.Value.Type != JTokenType.String || !string.IsNullOrWhiteSpace(property.Value.ToString()))
                        {
                            output.Add(property.Key, property.Value);
                        }
                    }
                }
            }

            if (includeReportNode)
            {
                JObject srObject = CreateStructuredReportObject(dicomFile.Dataset);
                // Non-SR datasets and SR datasets without a ContentSequence give null, so no
                // Report key is written.
                if (srObject != null)
                {
                    output.Add("Report", srObject);
                }
            }

            if (includeTagsNode)
            {
                // The dataset is serialized to a DICOM JSON string with FO-DICOM's converter and
                // then parsed back, so the tree can be simplified in place.
                JObject tagsObject = JObject.Parse(JsonConvert.SerializeObject(dicomFile.Dataset, new JsonSerializerSettings
                {
                    Formatting = Formatting.None,
                    Converters =
                    {
                        new JsonDicomConverter()
                    }
                }));

                SimplifySingleValueArrays(tagsObject);
                output.Add("Tags", tagsObject);
            }

            return output.ToString(Formatting.Indented);
        }

        /// <summary>
        /// Reads twelve fixed tags as single string values, using "" when a tag is missing.
        /// </summary>
        private static JObject CreateCommonFieldsObject(DicomDataset dataset)
        {
            return new JObject
            {
                { "PatientName", dataset.GetSingleValueOrDefault(DicomTag.PatientName, "") },
                { "PatientID", dataset.GetSingleValueOrDefault(DicomTag.PatientID, "") },
                { "PatientBirthDate", dataset.GetSingleValueOrDefault(DicomTag.PatientBirthDate, "") },
                { "PatientSex", dataset.GetSingleValueOrDefault(DicomTag.PatientSex, "") },
                { "AccessionNumber", dataset.GetSingleValueOrDefault(DicomTag.AccessionNumber, "") },
                { "StudyDate", dataset.GetSingleValueOrDefault(DicomTag.StudyDate, "") },
                { "StudyTime", dataset.GetSingleValueOrDefault(DicomTag.StudyTime, "") },
                { "StudyDescription", dataset.GetSingleValueOrDefault(DicomTag.StudyDescription, "") },
                { "ReferringPhysicianName", dataset.GetSingleValueOrDefault(DicomTag.ReferringPhysicianName, "") },
                { "Modality", dataset.GetSingleValueOrDefault(DicomTag.Modality, "") },
                { "Manufacturer", dataset.GetSingleValueOrDefault(DicomTag.Manufacturer, "") },
                { "StudyInstanceUID", dataset.GetSingleValueOrDefault(DicomTag.StudyInstanceUID, "") }
            };
        }

        private static JObject CreateStructuredReportObject(DicomDataset dataset)
        {
            // A missing SOPClassUID falls back to a non-SR UID, so such datasets fail the SR check
            // below and return null.
            DicomUID sopClass = dataset.GetSingleValueOrDefault(DicomTag.SOPClassUID, DicomUID.MediaStorageDirectoryStorage);

            // Only treat known SR classes as DICOM-SR. Radiography, CT, MR, etc. should not produce empty Report objects.
            if (!new[]
            {
                "1.2.840.10008.5.1.4.1.1.88.11", // Basic Text SR
                "1.2.840.10008.5.1.4.1.1.88.22", // Enhanced SR
                "1.2.840.10008.5.1.4.1.1.88.33"  // Comprehensive SR
            }.Contains(sopClass.UID))
            {
                return null;
            }

            if (dataset.TryGetSequence(DicomTag.ContentSequence, out DicomSequence seq) && seq != null)
            {
                JObject root = new JObject();
                TraverseSRNodes(seq, root);
                return root;
            }

            return null;
        }

        /// <summary>
        /// Flattens an SR content tree into nested JSON keyed by concept name. Items with a
        /// relationship other than CONTAINS or HAS CONCEPT MOD are skipped together with their
        /// children. A key is the CodeMeaning of the first concept-name item with all whitespace
        /// removed, e.g. "Finding Site" becomes "FindingSite", or "UnnamedItem" when that meaning
        /// is blank.
        /// </summary>
        private static void TraverseSRNodes(DicomSequence sequence, JObject parentObject)
        {
            foreach (DicomDataset item in sequence)
            {
                string relation = item.GetSingleValueOrDefault(DicomTag.RelationshipType, "");
                if (relation != "CONTAINS" && relation != "HAS CONCEPT MOD")
                {
                    continue;
                }

                string conceptName = "";
                if (item.TryGetSequence(DicomTag.ConceptNameCodeSequence, out DicomSequence conceptSeq))
                {
                    conceptName = conceptSeq.Items.FirstOrDefault()?.GetSingleValueOrDefault(DicomTag.CodeMeaning, "") ?? "";
                }

                if (string.IsNullOrWhiteSpace(conceptName))
                {
                    conceptName = "UnnamedItem";
                }

                string safeKey = Regex.Replace(conceptName, @"\s+", "");
                string value = GetSRNodeValue(item, out DicomSequence childSequence);

                JToken valueToken;
                // An item whose ContentSequence has no items falls into the else branch with a
                // null value and is skipped; a non-empty ContentSequence becomes a nested object.
                if (childSequence != null && childSequence.Items.Count > 0)
                {
                    JObject childObject = new JObject();
                    TraverseSRNodes(childSequence, childObject);
                    valueToken = childObject;
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        continue;
                    }

                    valueToken = new JValue(value);
                }

                // Repeated keys become arrays: the second occurrence wraps the existing value and
                // the new one in a JArray, and later occurrences are appended to it.
                if (parentObject.ContainsKey(safeKey))
                {
                    if (parentObject[safeKey] is JArray duplicateArray)
                    {
                        duplicateArray.Add(valueToken);
                    }
                    else
                    {
                        parentObject[safeKey] = new JArray { parentObject[safeKey], valueToken };
                    }
                }
                else
                {
                    parentObject.Add(safeKey, valueToken);
                }
            }
        }

        /// <summary>
        /// Picks a display value in fixed precedence: child ContentSequence (returns null and hands
        /// back the sequence), TextValue, DateTime, Date, Time, measurement, then coded concept;
        /// null when none is present.
        /// </summary>
        private static string GetSRNodeValue(DicomDataset item, out DicomSequence childSequence)
        {
            childSequence = null;

            if (item.TryGetSequence(DicomTag.ContentSequence, out childSequence))
            {
                return null;
            }

            if (item.TryGetSingleValue(DicomTag.TextValue, out string text))
            {
                return text.Trim();
            }

            if (item.TryGetSingleValue(DicomTag.DateTime, out DateTime dateTime))
            {
                // DateTime values use the round-trip "o" format, dates use yyyy-MM-dd and times
                // use HH:mm:ss.
                return dateTime.ToString("o");
            }

            if (item.TryGetSingleValue(DicomTag.Date, out DateTime date))
            {
                return date.ToString("yyyy-MM-dd");
            }

            if (item.TryGetSingleValue(DicomTag.Time, out DateTime time))
            {
                return time.ToString("HH:mm:ss");
            }

            if (item.TryGetSequence(DicomTag.MeasuredValueSequence, out DicomSequence measuredSeq))
            {
                // Only the first measurement is used; an empty MeasuredValueSequence falls through
                // to the ConceptCodeSequence check.
                DicomDataset measuredItem = measuredSeq.Items.FirstOrDefault();
                if (measuredItem != null)
                {
                    string numericValue = measuredItem.GetSingleValueOrDefault(DicomTag.NumericValue, "");
                    string unit = measuredItem.GetSingleValueOrDefault(DicomTag.MeasurementUnitsCodeSequence, new DicomSequence(DicomTag.MeasurementUnitsCodeSequence))
                                              .Items.FirstOrDefault()?.GetSingleValueOrDefault(DicomTag.CodeMeaning, "");
                    // Numeric value and unit meaning are joined with a space and trimmed, e.g.
                    // "12.5" and "mm" give "12.5 mm", while a missing unit gives "12.5".
                    return (numericValue + " " + unit).Trim();
                }
            }

            if (item.TryGetSequence(DicomTag.ConceptCodeSequence, out DicomSequence conceptSeq))
            {
                return conceptSeq.Items.FirstOrDefault()?.GetSingleValueOrDefault(DicomTag.CodeMeaning, "");
            }

            return null;
        }

        /// <summary>
        /// Walks objects recursively. An object with both "vr" and "Value" has a one-element Value
        /// array replaced by that element, e.g. ["MR"] becomes "MR", and recursion continues into
        /// the values, which reaches nested sequence items. Arrays reached outside a Value property
        /// are not descended into.
        /// </summary>
        private static void SimplifySingleValueArrays(JToken token)
        {
            if (token is JObject obj)
            {
                JProperty valueProp = obj.Property("Value");
                JProperty vrProp = obj.Property("vr");

                // FO-DICOM DICOM JSON metadata objects have vr + Value. Single-element Value arrays
                // are replaced by their scalar value, e.g. "Value": "MR" rather than "Value": ["MR"].
                if (valueProp != null && vrProp != null)
                {
                    if (valueProp.Value is JArray valueArray && valueArray.Count == 1)
                    {
                        JToken singleValue = valueArray.First;
                        valueProp.Value = singleValue;
                        SimplifySingleValueArrays(singleValue);
                    }
                    else if (valueProp.Value is JArray multiValueArray)
                    {
                        foreach (JToken child in multiValueArray)
                        {
                            SimplifySingleValueArrays(child);
                        }
                    }

                    return;
                }

                // Iterates over a snapshot of the properties while their values are rewritten
                // further down.
                foreach (JProperty prop in obj.Properties().ToList())
                {
                    SimplifySingleValueArrays(prop.Value);
                }
            }
        }

        /// <summary>
        /// Inverse of SimplifySingleValueArrays: any non-array Value under a "vr" object is wrapped
        /// back into a one-element array, e.g. "MR" becomes ["MR"], because FO-DICOM's JSON reader
        /// expects arrays. Values that are already arrays are kept and only their elements are
        /// visited.
        /// </summary>
        private static void UnsimplifyJsonValues(JToken token)
        {
            if (token is JObject obj)
            {
                JProperty valueProp = obj.Property("Value");
                JProperty vrProp = obj.Property("vr");

                if (valueProp != null && vrProp != null)
                {
                    if (valueProp.Value is not JArray)
                    {
                        JToken originalValue = valueProp.Value;
                        UnsimplifyJsonValues(originalValue);
                        valueProp.Value = new JArray { originalValue };
                    }
                    else
                    {
                        foreach (JToken child in (JArray)valueProp.Value)
                        {
                            UnsimplifyJsonValues(child);
                        }
                    }

                    return;
                }

                foreach (JProperty prop in obj.Properties().ToList())
                {
                    UnsimplifyJsonValues(prop.Value);
                }
            }
        }

        /// <summary>
        /// Goes through Text, so a message built from a file with empty text returns "{}".
        /// </summary>
        public string GetJson()
        {
            return Text;
        }

        /// <summary>
        /// Gives the same result as GetDicomText: Base64 of the bytes, or an empty string when they
        /// are null or empty.
        /// </summary>
        public string GetBase64EncodedDicom()
        {
            if (_dicomBytes == null)
            {
                return string.Empty;
            }
            return Convert.ToBase64String(_dicomBytes);
        }
    }
}
