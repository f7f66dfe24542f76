/*
 * Describes a segment field whose own element sits in fields.xsd while its components come from
 * datatypes.xsd, which is why RootElement and ChildRootElement differ. The base class reads the
 * field's sequence once, and GetChildParts turns each reference into an XComponent.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace DravaZo.HL7Descriptions
{
    /// <summary>A field of a segment (fields.xsd); its components are the parts of its data type (datatypes.xsd).</summary>
    public class XField : XBasePart
    {
        public XField(XsdManager xsdManager, XElement childElement, int min, int max) : base(xsdManager, childElement, min, max)
        {
        }

        public override XElement RootElement => xsdManager.FieldsRootElement;

        public override XElement ChildRootElement => xsdManager.DataTypesRootElement;

        public override List<XBasePart> GetChildParts(List<XPartReference> partReferences)
        {
            foreach (var partReference in partReferences)
            {
                // A reference that is not a top-level element of datatypes.xsd still adds a
                // component, built from a null element, so its Name is empty.
                childParts.Add(new XComponent(xsdManager, Helper.GetElementByName(ChildRootElement, partReference.RefName), partReference.Min, partReference.Max));
            }
            return childParts;
        }

        public override XElement SequenceHostingElement()
        {
            return sequenceHostingElement ??= Helper.GetComplexTypeByName(ChildRootElement, DataTypeName);
        }
    }
}
