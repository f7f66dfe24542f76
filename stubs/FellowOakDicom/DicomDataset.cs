// Stand-in for fo-dicom, written for this project from its callers (not the fo-dicom library):
// the dataset model (DicomItem, DicomElement, DicomSequence, DicomDataset) and its value getters.
using System.Buffers.Binary;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace FellowOakDicom
{
	/// <summary>
	/// Holds a dataset's elements ordered by tag, keeping string VRs as text and the others as
	/// little endian bytes, and converts an element's first value to the requested type on demand;
	/// a missing tag or a value that will not convert throws DicomDataException from GetSingleValue
	/// and gives false or the default from the Try and OrDefault getters.
	/// </summary>
	public class DicomDataException : Exception
	{
		public DicomDataException(string message) : base(message) { }
	}

	/// <summary>Facts about value representations (PS3.5 6.2).</summary>
	internal static class DicomVR
	{
		public static bool IsString(string vr) => "AE AS CS DA DS DT IS LO LT PN SH ST TM UC UI UR UT".Contains(vr);
		public static bool IsText(string vr) => "LT ST UT UR".Contains(vr);
		public static bool IsNumber(string vr) => "AT FD FL SL SS SV UL US UV".Contains(vr);
		public static bool HasLongLength(string vr) => "OB OD OF OL OV OW SQ SV UC UN UR UT UV".Contains(vr);

		public static int NumberSize(string vr) => vr switch { "US" or "SS" => 2, "FD" or "SV" or "UV" => 8, _ => 4 };
	}

	public abstract class DicomItem
	{
		protected DicomItem(DicomTag tag, string vr) { Tag = tag; VR = vr; }

		public DicomTag Tag { get; }

		/// <summary>The value representation, as its two letter code.</summary>
		public string VR { get; }
	}

	/// <summary>An element with a value: text for the string VRs, little endian bytes for the others.</summary>
	public sealed class DicomElement : DicomItem
	{
		internal DicomElement(DicomTag tag, string vr, string text) : base(tag, vr) { Text = text; }

		internal DicomElement(DicomTag tag, string vr, byte[] data, bool encapsulated = false) : base(tag, vr)
		{
			Data = data;
			Encapsulated = encapsulated;
		}

		internal string? Text { get; }
		internal byte[]? Data { get; }

		/// <summary>Undefined length data (encapsulated pixel data): Data holds its items as they were read.</summary>
		internal bool Encapsulated { get; }

		/// <summary>The values as texts; empty where the VR holds bytes only (OB, OW, UN ...).</summary>
		internal string[] Values
		{
			get
			{
				if (Text != null)
				{
					if (DicomVR.IsText(VR))
					{
						return Text.Length == 0 ? Array.Empty<string>() : new[] { Text.TrimEnd(' ', '\0') };
					}
					string[] values = Text.Split('\\').Select(v => v.Trim(' ', '\0')).ToArray();
					return values.Length == 1 && values[0].Length == 0 ? Array.Empty<string>() : values;
				}
				return Numbers().Select(n => Convert.ToString(n, CultureInfo.InvariantCulture)!).ToArray();
			}
		}

		internal IEnumerable<object> Numbers()
		{
			if (Data == null || !DicomVR.IsNumber(VR))
				yield break;
			int size = DicomVR.NumberSize(VR);
			for (int i = 0; i + size <= Data.Length; i += size)
			{
				ReadOnlySpan<byte> b = Data.AsSpan(i, size);
				yield return VR switch
				{
					"US" => BinaryPrimitives.ReadUInt16LittleEndian(b),
					"SS" => BinaryPrimitives.ReadInt16LittleEndian(b),
					"UL" => BinaryPrimitives.ReadUInt32LittleEndian(b),
					"SL" => BinaryPrimitives.ReadInt32LittleEndian(b),
					"FL" => BinaryPrimitives.ReadSingleLittleEndian(b),
					"FD" => BinaryPrimitives.ReadDoubleLittleEndian(b),
					"SV" => BinaryPrimitives.ReadInt64LittleEndian(b),
					"UV" => BinaryPrimitives.ReadUInt64LittleEndian(b),
					_ => $"{BinaryPrimitives.ReadUInt16LittleEndian(b):X4}{BinaryPrimitives.ReadUInt16LittleEndian(b.Slice(2)):X4}" // AT
				};
			}
		}

		/// <summary>An element of a number VR (US, SL, FD, AT ...) from the texts of its values.</summary>
		internal static DicomElement FromNumbers(DicomTag tag, string vr, IList<string> values)
		{
			int size = DicomVR.NumberSize(vr);
			byte[] data = new byte[values.Count * size];
			CultureInfo c = CultureInfo.InvariantCulture;
			for (int i = 0; i < values.Count; i++)
			{
				Span<byte> b = data.AsSpan(i * size, size);
				string v = values[i];
				switch (vr)
				{
					case "US": BinaryPrimitives.WriteUInt16LittleEndian(b, ushort.Parse(v, c)); break;
					case "SS": BinaryPrimitives.WriteInt16LittleEndian(b, short.Parse(v, c)); break;
					case "UL": BinaryPrimitives.WriteUInt32LittleEndian(b, uint.Parse(v, c)); break;
					case "SL": BinaryPrimitives.WriteInt32LittleEndian(b, int.Parse(v, c)); break;
					case "FL": BinaryPrimitives.WriteSingleLittleEndian(b, float.Parse(v, c)); break;
					case "FD": BinaryPrimitives.WriteDoubleLittleEndian(b, double.Parse(v, c)); break;
					case "SV": BinaryPrimitives.WriteInt64LittleEndian(b, long.Parse(v, c)); break;
					case "UV": BinaryPrimitives.WriteUInt64LittleEndian(b, ulong.Parse(v, c)); break;
					default: // AT: "GGGGEEEE"
						DicomTag at = DicomTag.Parse(v);
						BinaryPrimitives.WriteUInt16LittleEndian(b, at.Group);
						BinaryPrimitives.WriteUInt16LittleEndian(b.Slice(2), at.Element);
						break;
				}
			}
			return new DicomElement(tag, vr, data);
		}
	}

	public sealed class DicomSequence : DicomItem, IEnumerable<DicomDataset>
	{
		public DicomSequence(DicomTag tag, params DicomDataset[] items) : base(tag, "SQ") { Items = new List<DicomDataset>(items); }

		public IList<DicomDataset> Items { get; }

		public IEnumerator<DicomDataset> GetEnumerator() => Items.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class DicomDataset : IEnumerable<DicomItem>
	{
		private readonly SortedDictionary<DicomTag, DicomItem> _items = new();

		public DicomDataset() { }

		/// <summary>Adds the item, or replaces the one with its tag.</summary>
		internal DicomDataset AddOrUpdate(DicomItem item)
		{
			_items[item.Tag] = item;
			return this;
		}

		internal DicomItem? GetItem(DicomTag tag) => _items.TryGetValue(tag, out DicomItem? item) ? item : null;

		internal void Remove(DicomTag tag) => _items.Remove(tag);

		/// <summary>
		/// This stub reads only the first of several values, whereas fo-dicom's GetSingleValue
		/// throws DicomDataException when the element holds more than one value.
		/// </summary>
		public T GetSingleValue<T>(DicomTag tag)
		{
			DicomItem item = GetItem(tag) ?? throw new DicomDataException($"Tag {tag} not found in dataset.");
			if (!TryConvert(item, out T? value))
			{
				throw new DicomDataException($"Tag {tag} has no single value of type {typeof(T).Name}.");
			}
			return value!;
		}

		public T GetSingleValueOrDefault<T>(DicomTag tag, T defaultValue)
		{
			return TryGetSingleValue(tag, out T? value) ? value! : defaultValue;
		}

		public bool TryGetSingleValue<T>(DicomTag tag, [MaybeNullWhen(false)] out T value)
		{
			value = default;
			DicomItem? item = GetItem(tag);
			return item != null && TryConvert(item, out value);
		}

		public bool TryGetSequence(DicomTag tag, [MaybeNullWhen(false)] out DicomSequence sequence)
		{
			sequence = GetItem(tag) as DicomSequence;
			return sequence != null;
		}

		private static bool TryConvert<T>(DicomItem item, [MaybeNullWhen(false)] out T value)
		{
			value = default;
			if (item is DicomSequence || typeof(T) == typeof(DicomSequence))
			{
				if (item is T itself)
				{
					value = itself;
					return true;
				}
				return false;
			}
			DicomElement element = (DicomElement)item;
			string[] values = element.Values;
			if (values.Length == 0 || values[0].Length == 0)
				return false;
			string first = values[0];
			try
			{
				object result = typeof(T) == typeof(string) ? first
					: typeof(T) == typeof(DicomUID) ? new DicomUID(first)
					: typeof(T) == typeof(DateTime) ? ParseDateTime(element.VR, first)
					: Convert.ChangeType(first, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
				value = (T)result;
				return true;
			}
			catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
			{
				return false;
			}
		}

		/// <summary>Reads a DA, TM or DT value (PS3.5 6.2); a TM value gets the date part of DateTime.MinValue.</summary>
		private static DateTime ParseDateTime(string vr, string text)
		{
			CultureInfo c = CultureInfo.InvariantCulture;
			switch (vr)
			{
				case "DA":
					return DateTime.ParseExact(text, new[] { "yyyyMMdd", "yyyy.MM.dd" }, c, DateTimeStyles.None);
				case "TM":
					return DateTime.MinValue.Add(DateTime.ParseExact(text,
						new[] { "HHmmss.FFFFFF", "HHmmss", "HHmm", "HH", "HH:mm:ss.FFFFFF", "HH:mm:ss", "HH:mm" }, c, DateTimeStyles.None).TimeOfDay);
				case "DT":
					int offset = text.IndexOfAny(new[] { '+', '-' }); // the UTC offset is left out
					string local = offset > 0 ? text.Substring(0, offset) : text;
					return DateTime.ParseExact(local,
						new[] { "yyyyMMddHHmmss.FFFFFF", "yyyyMMddHHmmss", "yyyyMMddHHmm", "yyyyMMddHH", "yyyyMMdd", "yyyyMM", "yyyy" }, c, DateTimeStyles.None);
				default:
					return DateTime.Parse(text, c);
			}
		}

		public IEnumerator<DicomItem> GetEnumerator() => _items.Values.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
