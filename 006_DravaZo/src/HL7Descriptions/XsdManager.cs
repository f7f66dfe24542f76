/*
 * Loads the segments, fields, data types and messages XML Schema documents that the description
 * classes read, and exposes the xs:schema root element of each; a root is null when the document
 * root is not xs:schema. Each file comes from the CustomSchema folder under the application data
 * path if it exists there, else from its ITK-named alternative in that folder, else from a
 * resource embedded in the executing assembly. The internal LoadDocument overload loads
 * per-message schemas the same way, on demand.
 */
using DravaZo.Functions;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace DravaZo.HL7Descriptions
{
    public class XsdManager
    {
        XDocument segmentDoc;
        XDocument fieldDoc;
        XDocument dataTypesDoc;
        XDocument messagesDoc;
        static XNamespace aw = XNamespace.Get("http://www.w3.org/2001/XMLSchema");
        public XsdManager(string path)
        {
            Path = path;
            string schemaDir = System.IO.Path.Combine(EnvironmentFunctions.Instance.ApplicationDataPath, "DravaZo\\CustomSchema");

            segmentDoc = LoadDocument(path, "segments.xsd", "ITKEventsSegments-2012-05.xsd");
            fieldDoc = LoadDocument(path, "fields.xsd", "ITKEventsFields-2012-05.xsd");
            dataTypesDoc = LoadDocument(path, "datatypes.xsd", "ITKEventsDatatypes-2012-05.xsd");
            messagesDoc = LoadDocument(path, "messages.xsd");

            SegmentRootElement = segmentDoc.Elements(aw + "schema").FirstOrDefault();

            FieldsRootElement = fieldDoc.Elements(aw + "schema").FirstOrDefault();

            DataTypesRootElement = dataTypesDoc.Elements(aw + "schema").FirstOrDefault();

            MessagesRootElement = messagesDoc.Elements(aw + "schema").FirstOrDefault();
        }

        public bool UseITKTables { get; set; }

        /// <summary>
        /// Tries name in the custom folder, then altName, and only then the embedded resource at
        /// path + name. A file from disk loads without preserving whitespace, while the resource
        /// preserves it. A missing resource gives a null stream, and Load throws.
        /// </summary>
        private XDocument LoadDocument(string path, string name, string altName = "")
        {
            var xsdPath = System.IO.Path.Combine(EnvironmentFunctions.Instance.ApplicationDataPath, @"DravaZo\CustomSchema\");
            var fileName = System.IO.Path.Combine(xsdPath, name);

            if (File.Exists(fileName))
            {
                return XDocument.Load(fileName);
            }
            else
            {
                if (altName != "")
                {
                    fileName = System.IO.Path.Combine(xsdPath, altName);
                    if (File.Exists(fileName))
                    {
                        // Stays true once set; nothing here clears it.
                        UseITKTables = true;
                        return XDocument.Load(fileName);
                    }
                }
            }

            using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(path + name))
            {
                return XDocument.Load(stream, LoadOptions.PreserveWhitespace);
            }
            
        }

        public string Path { get; set; }

        public XElement SegmentRootElement { get; set; }

        public XElement FieldsRootElement { get; set; }

        public XElement DataTypesRootElement { get; set; }

        public XElement MessagesRootElement { get; set; }

        internal XElement LoadDocument(string xsdName)
        {
            string ITKFileName = "ITKEvents_" + xsdName + "-2012-05.xsd";

            string DocumentPath = this.Path + xsdName + ".xsd";
            // A custom or ITK file on disk is used only when an embedded resource with this name
            // exists; otherwise null is returned without checking the disk. For example, "ADT_A01"
            // checks Path + "ADT_A01.xsd".
            if (Assembly.GetExecutingAssembly().GetManifestResourceInfo(DocumentPath) != null)
            {
                XDocument doc = LoadDocument(this.Path, xsdName + ".xsd", ITKFileName);
                if (doc != null)
                {
                    return doc.Elements(aw + "schema").FirstOrDefault();
                }
            }
            return null;
        }
    }
}
