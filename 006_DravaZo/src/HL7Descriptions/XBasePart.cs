using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace DravaZo.HL7Descriptions
{
    /// <summary>
    /// One part (message type, segment, field, component) described by the HL7 v2 XSD set. Its name, type and
    /// occurrence come from its xs:element; the long name, data type and table come from hl7:LongName, hl7:Type and
    /// hl7:Table, either as attributes of the element or in the xs:appinfo of its content type (the HL7 v2.xml style).
    /// </summary>
    public abstract class XBasePart
    {
        protected static readonly XNamespace xs = XNamespace.Get("http://www.w3.org/2001/XMLSchema");
        protected XsdManager xsdManager;
        protected List<XBasePart> childParts = new List<XBasePart>();
        protected XElement sequenceHostingElement;
        private readonly XElement element;
        private bool childPartsLoaded;

        protected XBasePart(XsdManager xsdManager, XElement element, int min, int max)
        {
            this.xsdManager = xsdManager;
            this.element = element;
            Min = min;
            Max = max;
            Name = (string)element?.Attribute("name") ?? (string)element?.Attribute("ref") ?? "";
            ContentTypeName = (string)element?.Attribute("type") ?? "";
        }

        public string Name { get; }
        public int Min { get; set; }
        public int Max { get; set; }
        /// <summary>The xs:type named by the element: the content type of a segment or field.</summary>
        public string ContentTypeName { get; }

        public abstract XElement RootElement { get; }
        public abstract XElement ChildRootElement { get; }
        public abstract List<XBasePart> GetChildParts(List<XPartReference> partReferences);
        public abstract XElement SequenceHostingElement();

        public virtual string Description => GetInfo("LongName") ?? (string)ContentType?.Descendants(xs + "documentation").FirstOrDefault() ?? Name;

        public virtual string DataTypeName => GetInfo("Type") ?? (string)ContentType?.Descendants(xs + "extension").FirstOrDefault()?.Attribute("base") ?? ContentTypeName;

        /// <summary>The HL7 table of the part, e.g. HL70001, or null.</summary>
        public virtual string DataTableId => GetInfo("Table");

        private XElement ContentType => ContentTypeName == "" ? null : Helper.GetComplexTypeByName(RootElement, ContentTypeName);

        private string GetInfo(string name)
        {
            var value = element?.Attributes().FirstOrDefault(a => a.Name.LocalName == name && a.Name.Namespace != XNamespace.None)?.Value
                ?? (string)ContentType?.Descendants(xs + "appinfo").Elements().FirstOrDefault(e => e.Name.LocalName == name);
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>The xs:sequence listing the child parts, or null for a part without children.</summary>
        public XElement GetSequenceElements()
        {
            return SequenceHostingElement()?.Element(xs + "sequence");
        }

        /// <summary>Reads the child references of the sequence once and keeps the parts they describe.</summary>
        public List<XBasePart> GetChildParts()
        {
            lock (childParts)
            {
                if (!childPartsLoaded)
                {
                    childPartsLoaded = true;
                    var sequence = GetSequenceElements();
                    if (sequence != null)
                    {
                        GetChildParts(sequence.Elements(xs + "element").Select(e => new XPartReference
                        {
                            RefName = (string)e.Attribute("ref") ?? (string)e.Attribute("name"),
                            Min = Occurs(e, "minOccurs"),
                            Max = Occurs(e, "maxOccurs")
                        }).ToList());
                    }
                }
                return childParts;
            }
        }

        private static int Occurs(XElement element, string name)
        {
            var value = (string)element.Attribute(name);
            if (value == "unbounded")
                return int.MaxValue;
            return int.TryParse(value, out int occurs) ? occurs : 1;
        }

        public override string ToString()
        {
            return Name + " " + Description;
        }
    }
}
