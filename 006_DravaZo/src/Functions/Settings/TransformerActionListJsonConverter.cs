using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace DravaZo.Functions.Settings
{
	/// <summary>
	/// Reads and writes a list of transformer rows. A row whose $type cannot be bound to a transformer action
	/// here (e.g. from an extension that is not installed) is kept as a PreservedUnknownTransformerAction and
	/// written back unchanged.
	/// </summary>
	public class TransformerActionListJsonConverter : JsonConverter
	{
		public override bool CanConvert(Type objectType) => typeof(List<ITransformerAction>).IsAssignableFrom(objectType);

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.Null)
				return null;

			var list = new List<ITransformerAction>();
			foreach (JToken row in JArray.Load(reader))
			{
				if (row.Type != JTokenType.Object)
				{
					list.Add(null);
					continue;
				}
				Type type = BindRowType((JObject)row, serializer);
				list.Add(type == null
					? new PreservedUnknownTransformerAction((JObject)row)
					: (ITransformerAction)row.ToObject(type, serializer));
			}
			return list;
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			writer.WriteStartArray();
			foreach (ITransformerAction row in (List<ITransformerAction>)value)
			{
				if (row is PreservedUnknownTransformerAction preserved)
					preserved.GetRawActionClone().WriteTo(writer);
				else
					serializer.Serialize(writer, row, typeof(ITransformerAction));
			}
			writer.WriteEndArray();
		}

		private static Type BindRowType(JObject row, JsonSerializer serializer)
		{
			string typeText = row["$type"]?.Type == JTokenType.String ? row["$type"].Value<string>() : null;
			if (string.IsNullOrWhiteSpace(typeText))
				return null;

			// The assembly name follows the first comma that is not inside the [...] of generic arguments.
			int depth = 0, comma = -1;
			for (int i = 0; i < typeText.Length && comma < 0; i++)
			{
				if (typeText[i] == '[') depth++;
				else if (typeText[i] == ']') depth--;
				else if (typeText[i] == ',' && depth == 0) comma = i;
			}
			string typeName = (comma < 0 ? typeText : typeText.Substring(0, comma)).Trim();
			string assemblyName = comma < 0 ? null : typeText.Substring(comma + 1).Trim();
			try
			{
				Type type = (serializer.SerializationBinder ?? new Newtonsoft.Json.Serialization.DefaultSerializationBinder()).BindToType(assemblyName, typeName);
				return type != null && !type.IsAbstract && typeof(ITransformerAction).IsAssignableFrom(type) ? type : null;
			}
			catch (Exception ex) when (ex is JsonSerializationException || ex is TypeLoadException || ex is System.IO.FileNotFoundException || ex is System.IO.FileLoadException)
			{
				return null;
			}
		}
	}
}
