/*
 * Describes a component of a data type and builds its sub-components. The base class reads the
 * xs:sequence from SequenceHostingElement once and hands its references to GetChildParts, which
 * wraps each named datatypes.xsd element as another XComponent.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace DravaZo.HL7Descriptions
{
    /// <summary>A component or sub-component of a data type (datatypes.xsd); its children are the parts of its own data type.</summary>
    public class XComponent : XBasePart
    {
        public XComponent(XsdManager xsdManager, XElement childElement, int min, int max) : base(xsdManager, childElement, min, max)
        {
        }

        public override XElement RootElement => xsdManager.DataTypesRootElement;

        public override XElement ChildRootElement => xsdManager.DataTypesRootElement;

        public override List<XBasePart> GetChildParts(List<XPartReference> partReferences)
        {
            foreach (var partReference in partReferences)
            {
                childParts.Add(new XComponent(xsdManager, Helper.GetElementByName(ChildRootElement, partReference.RefName), partReference.Min, partReference.Max));
            }
            return childParts;
        }

        public override XElement SequenceHostingElement()
        {
            // DataTypeName names a complex type in datatypes.xsd. A found type is kept, but a null
            // result is stored as null, so the lookup runs again on the next call.
            return sequenceHostingElement ??= Helper.GetComplexTypeByName(ChildRootElement, DataTypeName);
        }
    }
}
