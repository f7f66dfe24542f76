// Stand-in for fo-dicom, written for this project from its callers (not the fo-dicom library):
// DicomTag with a small data dictionary (VR and keyword of the tags this program names), and DicomUID.
namespace FellowOakDicom
{
	public sealed class DicomTag : IEquatable<DicomTag>, IComparable<DicomTag>
	{
		/// <summary>
		/// Holds only the tags entered in this file, where fo-dicom carries the whole DICOM data
		/// dictionary; any other tag here has no keyword and gets its VR from the fallback in
		/// DictionaryVR.
		/// </summary>
		private static readonly Dictionary<uint, (string VR, string Keyword)> Dictionary = new();

		public static readonly DicomTag SOPClassUID = Entry(0x0008, 0x0016, "UI", nameof(SOPClassUID));
		public static readonly DicomTag StudyDate = Entry(0x0008, 0x0020, "DA", nameof(StudyDate));
		public static readonly DicomTag StudyTime = Entry(0x0008, 0x0030, "TM", nameof(StudyTime));
		public static readonly DicomTag AccessionNumber = Entry(0x0008, 0x0050, "SH", nameof(AccessionNumber));
		public static readonly DicomTag Modality = Entry(0x0008, 0x0060, "CS", nameof(Modality));
		public static readonly DicomTag Manufacturer = Entry(0x0008, 0x0070, "LO", nameof(Manufacturer));
		public static readonly DicomTag ReferringPhysicianName = Entry(0x0008, 0x0090, "PN", nameof(ReferringPhysicianName));
		public static readonly DicomTag CodeMeaning = Entry(0x0008, 0x0104, "LO", nameof(CodeMeaning));
		public static readonly DicomTag StudyDescription = Entry(0x0008, 0x1030, "LO", nameof(StudyDescription));
		public static readonly DicomTag PatientName = Entry(0x0010, 0x0010, "PN", nameof(PatientName));
		public static readonly DicomTag PatientID = Entry(0x0010, 0x0020, "LO", nameof(PatientID));
		public static readonly DicomTag PatientBirthDate = Entry(0x0010, 0x0030, "DA", nameof(PatientBirthDate));
		public static readonly DicomTag PatientSex = Entry(0x0010, 0x0040, "CS", nameof(PatientSex));
		public static readonly DicomTag StudyInstanceUID = Entry(0x0020, 0x000D, "UI", nameof(StudyInstanceUID));
		public static readonly DicomTag MeasurementUnitsCodeSequence = Entry(0x0040, 0x08EA, "SQ", nameof(MeasurementUnitsCodeSequence));
		public static readonly DicomTag RelationshipType = Entry(0x0040, 0xA010, "CS", nameof(RelationshipType));
		public static readonly DicomTag ConceptNameCodeSequence = Entry(0x0040, 0xA043, "SQ", nameof(ConceptNameCodeSequence));
		public static readonly DicomTag DateTime = Entry(0x0040, 0xA120, "DT", nameof(DateTime));
		public static readonly DicomTag Date = Entry(0x0040, 0xA121, "DA", nameof(Date));
		public static readonly DicomTag Time = Entry(0x0040, 0xA122, "TM", nameof(Time));
		public static readonly DicomTag TextValue = Entry(0x0040, 0xA160, "UT", nameof(TextValue));
		public static readonly DicomTag ConceptCodeSequence = Entry(0x0040, 0xA168, "SQ", nameof(ConceptCodeSequence));
		public static readonly DicomTag MeasuredValueSequence = Entry(0x0040, 0xA300, "SQ", nameof(MeasuredValueSequence));
		public static readonly DicomTag NumericValue = Entry(0x0040, 0xA30A, "DS", nameof(NumericValue));
		public static readonly DicomTag ContentSequence = Entry(0x0040, 0xA730, "SQ", nameof(ContentSequence));

		// Tags used inside this stand-in (file meta, character set) and common ones, for implicit VR reading and keywords.
		internal static readonly DicomTag FileMetaInformationVersion = Entry(0x0002, 0x0001, "OB", "FileMetaInformationVersion");
		internal static readonly DicomTag MediaStorageSOPClassUID = Entry(0x0002, 0x0002, "UI", "MediaStorageSOPClassUID");
		internal static readonly DicomTag MediaStorageSOPInstanceUID = Entry(0x0002, 0x0003, "UI", "MediaStorageSOPInstanceUID");
		internal static readonly DicomTag TransferSyntaxUID = Entry(0x0002, 0x0010, "UI", "TransferSyntaxUID");
		internal static readonly DicomTag ImplementationClassUID = Entry(0x0002, 0x0012, "UI", "ImplementationClassUID");
		internal static readonly DicomTag ImplementationVersionName = Entry(0x0002, 0x0013, "SH", "ImplementationVersionName");
		internal static readonly DicomTag SpecificCharacterSet = Entry(0x0008, 0x0005, "CS", "SpecificCharacterSet");
		internal static readonly DicomTag SOPInstanceUID = Entry(0x0008, 0x0018, "UI", "SOPInstanceUID");

		static DicomTag()
		{
			foreach (string entry in new[]
			{
				"00020000 UL FileMetaInformationGroupLength", "00020016 AE SourceApplicationEntityTitle",
				"00080008 CS ImageType", "00080012 DA InstanceCreationDate", "00080013 TM InstanceCreationTime",
				"00080021 DA SeriesDate", "00080023 DA ContentDate", "00080031 TM SeriesTime", "00080033 TM ContentTime",
				"00080080 LO InstitutionName", "00080100 SH CodeValue", "00080102 SH CodingSchemeDesignator",
				"0008103E LO SeriesDescription", "00101010 AS PatientAge", "00180015 CS BodyPartExamined",
				"0020000E UI SeriesInstanceUID", "00200010 SH StudyID", "00200011 IS SeriesNumber", "00200013 IS InstanceNumber",
				"00280002 US SamplesPerPixel", "00280004 CS PhotometricInterpretation", "00280010 US Rows", "00280011 US Columns",
				"00280100 US BitsAllocated", "00280101 US BitsStored", "00280102 US HighBit", "00280103 US PixelRepresentation",
				"0040A040 CS ValueType", "0040A050 CS ContinuityOfContent", "0040A124 UI UID", "0040A491 CS CompletionFlag",
				"0040A493 CS VerificationFlag", "0040A504 SQ ContentTemplateSequence", "0040DB00 CS TemplateIdentifier",
				"7FE00010 OW PixelData"
			})
			{
				string[] parts = entry.Split(' ');
				Dictionary[Convert.ToUInt32(parts[0], 16)] = (parts[1], parts[2]);
			}
		}

		public DicomTag(ushort group, ushort element) { Group = group; Element = element; }

		public ushort Group { get; }
		public ushort Element { get; }

		internal uint Value => ((uint)Group << 16) | Element;

		/// <summary>The VR the dictionary gives (for implicit VR data); UN where the tag is not known.</summary>
		internal string DictionaryVR => Dictionary.TryGetValue(Value, out var entry) ? entry.VR
			: Element == 0 ? "UL" : (Group & 1) == 1 && Element >= 0x10 && Element <= 0xFF ? "LO" : "UN";

		internal string? Keyword => Dictionary.TryGetValue(Value, out var entry) ? entry.Keyword : null;

		/// <summary>Reads "GGGGEEEE", as the DICOM JSON model writes a tag.</summary>
		internal static DicomTag Parse(string text)
		{
			// Takes only eight hex digits, so "(0008,0016)" throws here, while fo-dicom's
			// DicomTag.Parse also reads that (gggg,eeee) form.
			if (text.Length != 8 || !uint.TryParse(text, System.Globalization.NumberStyles.HexNumber, null, out uint value))
				throw new DicomDataException($"'{text}' is not a DICOM tag.");
			return new DicomTag((ushort)(value >> 16), (ushort)value);
		}

		private static DicomTag Entry(ushort group, ushort element, string vr, string keyword)
		{
			Dictionary[((uint)group << 16) | element] = (vr, keyword);
			return new DicomTag(group, element);
		}

		public bool Equals(DicomTag? other) => other is not null && other.Value == Value;
		public override bool Equals(object? obj) => Equals(obj as DicomTag);
		public override int GetHashCode() => (int)Value;
		public int CompareTo(DicomTag? other) => other is null ? 1 : Value.CompareTo(other.Value);
		public override string ToString() => $"({Group:X4},{Element:X4})";
		internal string ToJsonKey() => $"{Group:X4}{Element:X4}";
	}

	public sealed class DicomUID : IEquatable<DicomUID>
	{
		internal const string ImplicitVRLittleEndian = "1.2.840.10008.1.2";
		internal const string ExplicitVRLittleEndian = "1.2.840.10008.1.2.1";
		internal const string Verification = "1.2.840.10008.1.1";

		public static readonly DicomUID MediaStorageDirectoryStorage = new DicomUID("1.2.840.10008.1.3.10");

		public DicomUID(string uid) { UID = uid.Trim().TrimEnd('\0'); }

		public string UID { get; }

		public bool Equals(DicomUID? other) => other is not null && other.UID == UID;
		public override bool Equals(object? obj) => Equals(obj as DicomUID);
		public override int GetHashCode() => UID.GetHashCode();
		public override string ToString() => UID;
	}
}
