using System.Collections.Generic;

namespace DravaZo.HL7Descriptions
{
    /// <summary>The fields described in fields.xsd, loaded by name on first use.</summary>
    public class XFields
    {
        private readonly Dictionary<string, XField> fields = new Dictionary<string, XField>();

        public XFields(XsdManager xsdManager)
        {
            XsdManager = xsdManager;
        }

        public XsdManager XsdManager { get; set; }

        /// <summary>Gets a field by its XSD name, e.g. PID.5; null when the schema has no such field.</summary>
        public XField GetByName(string name)
        {
            lock (fields)
            {
                if (!fields.TryGetValue(name, out var field))
                {
                    var element = Helper.GetElementByName(XsdManager.FieldsRootElement, name);
                    if (element == null)
                        return null;
                    fields[name] = field = new XField(XsdManager, element, 0, 1);
                }
                return field;
            }
        }
    }
}
