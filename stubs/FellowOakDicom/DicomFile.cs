// Stand-in for fo-dicom, written for this project from its callers (not the fo-dicom library):
// DICOM Part 10 files (PS3.10): 128 byte preamble, "DICM", the file meta group in explicit VR little endian, then the
// dataset in explicit or implicit VR little endian (the encapsulated transfer syntaxes are explicit VR little endian too;
// their pixel data is kept as read). Big endian and deflated transfer syntaxes are not supported.
using System.Buffers.Binary;
using System.Text;

namespace FellowOakDicom
{
	/// <summary>
	/// Copies the whole stream into memory and reads a Part 10 file or a bare dataset, taking the
	/// transfer syntax from the meta group or, when there is none, from the letters of the first
	/// element; sequences are read recursively through their items, and Save rebuilds the meta
	/// group with its group length before writing sequences and items with undefined length and
	/// delimiters.
	/// </summary>
	public class DicomFileException : Exception
	{
		public DicomFileException(string message) : base(message) { }
	}

	/// <summary>How much of a file Open reads at once; this stand-in always reads the whole file.</summary>
	public enum FileReadOption
	{
		/// <summary>
		/// fo-dicom's FileReadOption also has Default, ReadLargeOnDemand and SkipLargeTags; this
		/// stub offers only ReadAll.
		/// </summary>
		ReadAll
	}

	public class DicomFile
	{
		private const uint UndefinedLength = 0xFFFFFFFF;
		private const string ImplementationClassUID = "2.25.171833417380146573410216591938766839";
		private const string ImplementationVersionName = "FODICOM_STANDIN";

		public DicomFile(DicomDataset dataset) { Dataset = dataset; }

		public DicomDataset Dataset { get; }

		internal DicomDataset FileMetaInfo { get; } = new DicomDataset();

		internal string TransferSyntax { get; private set; } = DicomUID.ExplicitVRLittleEndian;

		public static DicomFile Open(Stream stream, FileReadOption readOption) => Open(stream);

		public static DicomFile Open(Stream stream)
		{
			using MemoryStream copy = new MemoryStream();
			stream.CopyTo(copy);
			byte[] bytes = copy.ToArray();
			bool part10 = bytes.Length >= 132 && Encoding.ASCII.GetString(bytes, 128, 4) == "DICM";
			Reader reader = new Reader(bytes, part10 ? 132 : 0);
			DicomDataset meta = reader.ReadDataset(bytes.Length, true, Encoding.Latin1, true);

			string? syntax = (meta.GetItem(DicomTag.TransferSyntaxUID) as DicomElement)?.Values.FirstOrDefault();
			if (string.IsNullOrEmpty(syntax))
			{
				// No meta: a bare dataset; its second word tells explicit (a VR) from implicit VR.
				if (part10 || bytes.Length < reader.Position + 8) throw new DicomFileException("The DICOM file has no transfer syntax.");
				bool explicitVr = char.IsAsciiLetterUpper((char)bytes[reader.Position + 4]) && char.IsAsciiLetterUpper((char)bytes[reader.Position + 5]);
				syntax = explicitVr ? DicomUID.ExplicitVRLittleEndian : DicomUID.ImplicitVRLittleEndian;
			}
			// fo-dicom reads explicit VR big endian and deflated files, but this stub throws
			// DicomFileException for them.
			if (syntax == "1.2.840.10008.1.2.2" || syntax == "1.2.840.10008.1.2.1.99")
			{
				throw new DicomFileException($"Transfer syntax {syntax} (big endian or deflated) is not supported by this fo-dicom stand-in.");
			}

			DicomFile file = new DicomFile(reader.ReadDataset(bytes.Length, syntax != DicomUID.ImplicitVRLittleEndian, Encoding.Latin1, false));
			foreach (DicomItem item in meta)
				file.FileMetaInfo.AddOrUpdate(item);
			file.TransferSyntax = syntax;
			return file;
		}

		public void Save(Stream stream)
		{
			string sopClass = Dataset.GetSingleValueOrDefault(DicomTag.SOPClassUID, "");
			string sopInstance = Dataset.GetSingleValueOrDefault(DicomTag.SOPInstanceUID, "");
			FileMetaInfo.AddOrUpdate(new DicomElement(DicomTag.FileMetaInformationVersion, "OB", new byte[] { 0, 1 }));
			FileMetaInfo.AddOrUpdate(new DicomElement(DicomTag.MediaStorageSOPClassUID, "UI", sopClass));
			FileMetaInfo.AddOrUpdate(new DicomElement(DicomTag.MediaStorageSOPInstanceUID, "UI", sopInstance));
			FileMetaInfo.AddOrUpdate(new DicomElement(DicomTag.TransferSyntaxUID, "UI", TransferSyntax));
			FileMetaInfo.AddOrUpdate(new DicomElement(DicomTag.ImplementationClassUID, "UI", ImplementationClassUID));
			FileMetaInfo.AddOrUpdate(new DicomElement(DicomTag.ImplementationVersionName, "SH", ImplementationVersionName));
			FileMetaInfo.Remove(new DicomTag(0x0002, 0x0000));

			Writer meta = new Writer(true);
			meta.WriteDataset(FileMetaInfo, Encoding.Latin1);
			byte[] metaBytes = meta.ToArray();

			Writer writer = new Writer(true);
			writer.WriteDataset(new DicomDataset().AddOrUpdate(new DicomElement(new DicomTag(0x0002, 0x0000), "UL", BitConverter.GetBytes((uint)metaBytes.Length))), Encoding.Latin1);
			stream.Write(new byte[128]);
			stream.Write(Encoding.ASCII.GetBytes("DICM"));
			stream.Write(writer.ToArray());
			stream.Write(metaBytes);

			Writer data = new Writer(TransferSyntax != DicomUID.ImplicitVRLittleEndian);
			data.WriteDataset(Dataset, Encoding.Latin1);
			stream.Write(data.ToArray());
		}

		/// <summary>The encoding that a Specific Character Set value names: UTF-8 for ISO_IR 192, else Latin-1 (holds ASCII).</summary>
		private static Encoding CharacterSet(DicomItem item, Encoding current)
		{
			string[] values = (item as DicomElement)?.Values ?? Array.Empty<string>();
			return values.Length == 0 ? current : values.Any(v => v.Contains("192")) ? Encoding.UTF8 : Encoding.Latin1;
		}

		private sealed class Reader
		{
			private readonly byte[] _b;

			public Reader(byte[] bytes, int position) { _b = bytes; Position = position; }

			public int Position { get; private set; }

			private ushort U16() { ushort v = BinaryPrimitives.ReadUInt16LittleEndian(_b.AsSpan(Position)); Position += 2; return v; }
			private uint U32() { uint v = BinaryPrimitives.ReadUInt32LittleEndian(_b.AsSpan(Position)); Position += 4; return v; }

			private byte[] Take(uint length)
			{
				if (Position + (long)length > _b.Length) throw new DicomFileException("The DICOM data ends inside an element.");
				byte[] value = _b.AsSpan(Position, (int)length).ToArray();
				Position += (int)length;
				return value;
			}

			/// <summary>Reads elements up to end, an item delimiter, or (metaOnly) the first element after group 0002.</summary>
			public DicomDataset ReadDataset(int end, bool explicitVr, Encoding encoding, bool metaOnly)
			{
				DicomDataset dataset = new DicomDataset();
				while (Position < end && Position + 8 <= _b.Length)
				{
					ushort group = BinaryPrimitives.ReadUInt16LittleEndian(_b.AsSpan(Position));
					ushort elementNumber = BinaryPrimitives.ReadUInt16LittleEndian(_b.AsSpan(Position + 2));
					if (group == 0xFFFE && elementNumber == 0xE00D)
					{
						Position += 8;
						break;
					}
					if (metaOnly != (group == 0x0002))
					{
						if (metaOnly) break;
						throw new DicomFileException("File meta elements (group 0002) stand inside the dataset.");
					}
					DicomItem item = ReadItem(explicitVr, encoding);
					if (item.Tag.Element == 0 && group != 0x0002 || group == 0xFFFC)
					{
						continue; // group lengths (retired) and trailing padding are not kept
					}
					dataset.AddOrUpdate(item);
					if (item.Tag.Equals(DicomTag.SpecificCharacterSet))
						encoding = CharacterSet(item, encoding);
				}
				return dataset;
			}

			private DicomItem ReadItem(bool explicitVr, Encoding encoding)
			{
				DicomTag tag = new DicomTag(U16(), U16());
				string vr;
				uint length;
				if (explicitVr)
				{
					vr = Encoding.ASCII.GetString(_b, Position, 2);
					Position += 2;
					if (DicomVR.HasLongLength(vr))
					{
						Position += 2;
						length = U32();
					}
					else
						length = U16();
				}
				else
				{
					vr = tag.DictionaryVR;
					length = U32();
				}

				if (vr == "SQ" || vr == "UN" && length == UndefinedLength)
				{
					// An undefined length UN holds a sequence in implicit VR (PS3.5 6.2.2).
					return ReadSequence(tag, length, explicitVr && vr == "SQ", encoding);
				}
				if (length == UndefinedLength)
				{
					int start = Position;
					while (true)
					{
						ushort g = U16(), e = U16();
						uint itemLength = U32();
						if (g == 0xFFFE && e == 0xE0DD) break;
						Take(itemLength);
					}
					return new DicomElement(tag, vr, _b.AsSpan(start, Position - 8 - start).ToArray(), true);
				}
				byte[] value = Take(length);
				return DicomVR.IsString(vr) ? new DicomElement(tag, vr, encoding.GetString(value)) : new DicomElement(tag, vr, value);
			}

			private DicomSequence ReadSequence(DicomTag tag, uint length, bool explicitVr, Encoding encoding)
			{
				DicomSequence sequence = new DicomSequence(tag);
				int end = length == UndefinedLength ? int.MaxValue : Position + (int)length;
				while (Position < end && Position + 8 <= _b.Length)
				{
					ushort group = U16(), element = U16();
					uint itemLength = U32();
					if (group == 0xFFFE && element == 0xE0DD) break;
					if (group != 0xFFFE || element != 0xE000) throw new DicomFileException($"Sequence {tag} holds {group:X4},{element:X4} where an item should be.");
					sequence.Items.Add(ReadDataset(itemLength == UndefinedLength ? int.MaxValue : Position + (int)itemLength, explicitVr, encoding, false));
				}
				return sequence;
			}
		}

		/// <summary>Writes datasets in little endian; sequences and items with undefined length and delimiters.</summary>
		private sealed class Writer
		{
			private readonly MemoryStream _stream = new MemoryStream();
			private readonly bool _explicitVr;

			public Writer(bool explicitVr) { _explicitVr = explicitVr; }

			public byte[] ToArray() => _stream.ToArray();

			private void U16(int value) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)value); _stream.Write(b); }
			private void U32(uint value) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, value); _stream.Write(b); }

			public void WriteDataset(DicomDataset dataset, Encoding encoding)
			{
				foreach (DicomItem item in dataset)
				{
					if (item.Tag.Equals(DicomTag.SpecificCharacterSet))
						encoding = CharacterSet(item, encoding);
					if (item is DicomSequence sequence)
					{
						Header(item.Tag, "SQ", UndefinedLength);
						foreach (DicomDataset child in sequence.Items)
						{
							U16(0xFFFE); U16(0xE000); U32(UndefinedLength);
							WriteDataset(child, encoding);
							U16(0xFFFE); U16(0xE00D); U32(0);
						}
						U16(0xFFFE); U16(0xE0DD); U32(0);
						continue;
					}
					DicomElement element = (DicomElement)item;
					byte[] value = element.Text != null ? encoding.GetBytes(element.Text) : element.Data ?? Array.Empty<byte>();
					if (element.Encapsulated)
					{
						Header(item.Tag, item.VR, UndefinedLength);
						_stream.Write(value);
						U16(0xFFFE); U16(0xE0DD); U32(0);
						continue;
					}
					Header(item.Tag, item.VR, (uint)(value.Length + value.Length % 2));
					_stream.Write(value);
					if (value.Length % 2 == 1)
						_stream.WriteByte(element.Text != null && item.VR != "UI" ? (byte)' ' : (byte)0);
				}
			}

			private void Header(DicomTag tag, string vr, uint length)
			{
				U16(tag.Group);
				U16(tag.Element);
				if (!_explicitVr)
				{
					U32(length);
					return;
				}
				_stream.Write(Encoding.ASCII.GetBytes(vr));
				if (DicomVR.HasLongLength(vr))
				{
					U16(0);
					U32(length);
				}
				else
					U16((int)length);
			}
		}
	}
}
