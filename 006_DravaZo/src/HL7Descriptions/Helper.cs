using System.Linq;
using System.Xml.Linq;

namespace DravaZo.HL7Descriptions
{
    /// <summary>Look-ups of named top-level declarations in a loaded XSD.</summary>
    public static class Helper
    {
        private static readonly XNamespace xs = XNamespace.Get("http://www.w3.org/2001/XMLSchema");

        /// <summary>The top-level xs:element with the given name, or null.</summary>
        public static XElement GetElementByName(XElement rootElement, string name)
        {
            return rootElement?.Elements(xs + "element").FirstOrDefault(e => (string)e.Attribute("name") == name);
        }

        /// <summary>The top-level xs:complexType with the given name, or null.</summary>
        public static XElement GetComplexTypeByName(XElement rootElement, string name)
        {
            return rootElement?.Elements(xs + "complexType").FirstOrDefault(e => (string)e.Attribute("name") == name);
        }
    }
}
