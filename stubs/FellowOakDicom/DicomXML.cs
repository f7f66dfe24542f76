// Stand-in for fo-dicom, written for this project from its callers (not the fo-dicom library):
// a dataset as the Native DICOM Model XML (PS3.19 A.1).
using System.Xml.Linq;

namespace FellowOakDicom
{
	public static class DicomXML
	{
		private static readonly string[] NameGroups = { "Alphabetic", "Ideographic", "Phonetic" };
		private static readonly string[] NameParts = { "FamilyName", "GivenName", "MiddleName", "NamePrefix", "NameSuffix" };

		public static string WriteToXml(DicomDataset dataset)
		{
			XDocument document = new XDocument(new XDeclaration("1.0", "utf-8", null), new XElement("NativeDicomModel", Attributes(dataset)));
			return document.Declaration + Environment.NewLine + document;
		}

		private static IEnumerable<XElement> Attributes(DicomDataset dataset)
		{
			foreach (DicomItem item in dataset)
			{
				XElement attribute = new XElement("DicomAttribute", new XAttribute("tag", item.Tag.ToJsonKey()), new XAttribute("vr", item.VR));
				if (item.Tag.Keyword != null) attribute.Add(new XAttribute("keyword", item.Tag.Keyword));
				if (item is DicomSequence sequence)
					attribute.Add(sequence.Items.Select((child, i) => new XElement("Item", new XAttribute("number", i + 1), Attributes(child))));
				else if (item is DicomElement element && element.Text == null && !DicomVR.IsNumber(item.VR))
				{
					if (element.Data?.Length > 0) attribute.Add(new XElement("InlineBinary", Convert.ToBase64String(element.Data)));
				}
				else
				{
					string[] values = ((DicomElement)item).Values;
					for (int i = 0; i < values.Length; i++)
					{
						if (values[i].Length == 0) continue;
						attribute.Add(item.VR == "PN" ? PersonName(i + 1, values[i]) : new XElement("Value", new XAttribute("number", i + 1), values[i]));
					}
				}
				yield return attribute;
			}
		}

		private static XElement PersonName(int number, string value)
		{
			XElement name = new XElement("PersonName", new XAttribute("number", number));
			string[] groups = value.Split('=');
			for (int g = 0; g < groups.Length && g < NameGroups.Length; g++)
			{
				if (groups[g].Length == 0) continue;
				string[] parts = groups[g].Split('^');
				name.Add(new XElement(NameGroups[g], parts.Take(NameParts.Length).Select((part, p) => new XElement(NameParts[p], part)).Where(x => x.Value.Length > 0)));
			}
			return name;
		}
	}
}
