// Stand-in for fo-dicom, written for this project from its callers (not the fo-dicom library):
// the DICOM JSON model (PS3.18 F.2) as a Newtonsoft.Json converter for DicomDataset, both directions.
// Bulk data (OB, OW, UN ...) goes as InlineBinary (base64); BulkDataURI is not fetched (the element is left empty).
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FellowOakDicom.Serialization
{
	public class JsonDicomConverter : JsonConverter
	{
		/// <summary>
		/// Takes no arguments, so tags always go out as GGGGEEEE keys; fo-dicom's converter takes
		/// options, such as writing tags as keywords.
		/// </summary>
		public JsonDicomConverter() { }

		public override bool CanConvert(Type objectType) => typeof(DicomDataset).IsAssignableFrom(objectType);

		public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
		{
			if (value == null)
			{
				writer.WriteNull();
				return;
			}
			ToJson((DicomDataset)value).WriteTo(writer);
		}

		public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
		{
			// Keep the texts as written: no dates made of strings, decimals keep their digits.
			DateParseHandling dates = reader.DateParseHandling;
			FloatParseHandling floats = reader.FloatParseHandling;
			reader.DateParseHandling = DateParseHandling.None;
			reader.FloatParseHandling = FloatParseHandling.Decimal;
			try
			{
				if (reader.TokenType == JsonToken.None) reader.Read();
				return reader.TokenType == JsonToken.Null ? null : FromJson(JObject.Load(reader));
			}
			finally
			{
				reader.DateParseHandling = dates;
				reader.FloatParseHandling = floats;
			}
		}

		private static JObject ToJson(DicomDataset dataset)
		{
			JObject json = new JObject();
			foreach (DicomItem item in dataset)
			{
				JObject attribute = new JObject { ["vr"] = item.VR };
				if (item is DicomSequence sequence)
				{
					if (sequence.Items.Count > 0) attribute["Value"] = new JArray(sequence.Items.Select(ToJson));
				}
				else if (item is DicomElement element)
				{
					if (element.Text == null && !DicomVR.IsNumber(item.VR))
					{
						if (element.Data?.Length > 0) attribute["InlineBinary"] = Convert.ToBase64String(element.Data);
					}
					else if (DicomVR.IsNumber(item.VR) && item.VR != "AT")
					{
						JArray numbers = new JArray(element.Numbers().Select(n => new JValue(n)));
						if (numbers.Count > 0) attribute["Value"] = numbers;
					}
					else
					{
						string[] values = element.Values;
						if (values.Length > 0) attribute["Value"] = new JArray(values.Select(v => ValueToJson(item.VR, v)));
					}
				}
				json[item.Tag.ToJsonKey()] = attribute;
			}
			return json;
		}

		private static JToken ValueToJson(string vr, string value)
		{
			if (value.Length == 0) return JValue.CreateNull();
			if (vr == "PN")
			{
				// Person name groups: alphabetic=ideographic=phonetic.
				string[] groups = value.Split('=');
				JObject name = new JObject();
				string[] keys = { "Alphabetic", "Ideographic", "Phonetic" };
				for (int i = 0; i < groups.Length && i < keys.Length; i++)
					if (groups[i].Length > 0) name[keys[i]] = groups[i];
				return name;
			}
			if ((vr == "IS" || vr == "DS") && long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long integer)) return new JValue(integer);
			if (vr == "DS" && decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal number)) return new JValue(number);
			return new JValue(value);
		}

		private static DicomDataset FromJson(JObject json)
		{
			DicomDataset dataset = new DicomDataset();
			foreach (JProperty property in json.Properties())
			{
				DicomTag tag = DicomTag.Parse(property.Name);
				JObject attribute = (JObject)property.Value;
				string vr = (string?)attribute["vr"] ?? tag.DictionaryVR;
				JToken? value = attribute["Value"];
				if (value != null && value is not JArray)
				{
					throw new JsonSerializationException($"The Value of {tag} is not an array, as the DICOM JSON model asks (PS3.18 F.2.3).");
				}
				JArray values = (JArray?)value ?? new JArray();
				if (vr == "SQ")
					dataset.AddOrUpdate(new DicomSequence(tag, values.OfType<JObject>().Select(FromJson).ToArray()));
				else if (DicomVR.IsNumber(vr))
					dataset.AddOrUpdate(DicomElement.FromNumbers(tag, vr, values.Select(ValueToText).ToList()));
				else if (DicomVR.IsString(vr))
					dataset.AddOrUpdate(new DicomElement(tag, vr, string.Join("\\", values.Select(ValueToText))));
				else
				{
					string? inline = (string?)attribute["InlineBinary"];
					dataset.AddOrUpdate(new DicomElement(tag, vr, inline == null ? Array.Empty<byte>() : Convert.FromBase64String(inline)));
				}
			}
			return dataset;
		}

		private static string ValueToText(JToken token)
		{
			if (token is JObject name)
			{
				return string.Join("=", new[] { "Alphabetic", "Ideographic", "Phonetic" }.Select(key => (string?)name[key] ?? "")).TrimEnd('=');
			}
			return token is JValue value && value.Type != JTokenType.Null ? value.ToString(CultureInfo.InvariantCulture) : "";
		}
	}
}
