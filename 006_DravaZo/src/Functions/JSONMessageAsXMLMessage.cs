/*
 * Holds a JSON message as an XmlDocument built by Json.NET's JSON-to-XML conversion. Path reads
 * and writes go through the shared XML path lookup, with an optional namespace manager. Text turns
 * the document back into JSON on each read. Structure writes parse the new JSON into XML and
 * splice it into the document.
 */
using DravaZo.Functions.Settings;
using DravaZo.Integrations;
using DravaZo.Workflow.MessageTypeOptions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Xml;

namespace DravaZo.Functions
{
    //Varies from the classic JSONMessage as that class has access to much more sophisticated methods for accessing values etc than traditional XML allows.
    public class JSONMessageAsXMLMessage : FunctionMessage, IMessage, IJsonMessage
    {
        /// <summary>
        /// The converted document, and root is its document element; for empty text root stays
        /// null.
        /// </summary>
        private XmlDocument doc;
        private XmlNode root = null;

        public JSONMessageAsXMLMessage(string text, IMessageTypeOptions messageTypeOptions) : base(text, messageTypeOptions)
        {
            SetText(text);
        }

        /// <summary>
        /// Passed to every path lookup; CreateNamespaceManager fills it from a prefix dictionary.
        /// </summary>
        public XmlNamespaceManager NamespaceManager { get; set; }

        protected override void SetText(string text)
        {
            if (String.IsNullOrEmpty(text))
            {
                doc = new XmlDocument();
                doc.XmlResolver = null;
                root = doc.DocumentElement;
            }
            else
            {
                XmlNode xmlNode = null;
                try
                {
                    // Json.NET maps each JSON property to an element, so the top level needs a
                    // single property to become the document element.
                    xmlNode = JsonConvert.DeserializeXmlNode(text);
                }
                catch(Newtonsoft.Json.JsonReaderException ex)
                {
                    if (text.Contains("${"))
                    {
                        //The message may be corrupt because the JSON parser is upset by the variables in the JSON message body
                        throw new Exception($"Either your json message structure is corrupt or the json parser is upset by the variables you've put into the message.  You can put variables inside double quotes as values, but not into the json message structure.  If you need to add entire sections of json via a variable then use the 'Text' message type to construct your json as it doesn't validate the message. {ex.Message}",ex);
                    }
                    else
                    {
                        throw;
                    }
                }
                
                // The converted node is reloaded into a fresh document whose XmlResolver is null,
                // so loading does not resolve external resources.
                doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(xmlNode.OuterXml);
                root = doc.DocumentElement;

            }
        }

        void IMessage.SetText(string text)
        { SetText(text); }

        public override bool IsWellFormed
        { get { return true; } }

        public override string Text
        {
            get {
                // The XML is converted back to JSON on every read, and an empty result "{}" is
                // reported as "".
                var text = JsonConvert.SerializeXmlNode(doc);
                if (text == "{}")
                    return "";
                return text; 
            }
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        public override IMessage GenerateAcceptMessage(IReceiverWithResponseSetting setting)
        {
            return null;
        }

        public override IMessage GenerateErrorMessage(string errorMessage)
        {
            return null;
        }

        public override IMessage GenerateErrorMessage(IReceiverWithResponseSetting setting)
        {
            return null;
        }

        public override IMessage GenerateRejectMessage(string rejectMessage)
        {
            return null;
        }

        public override IMessage GenerateRejectMessage(IReceiverWithResponseSetting setting)
        {
            return null;
        }

        private XmlNode GetNodeByPath(string path)
        {
            // Lookup uses root rather than the document, so paths start at the top-level element.
            return XMLMessage.GetNodeByPath(path, this.root, this.NamespaceManager);
        }

        public override string GetValueAtPath(string path)
        {
            try
            {
                var node = GetNodeByPath(path);
                if (node != null)
                {
                    return node.InnerText;
                }
            }
            catch (Exception ex)
            {
                if (!(Execution.WorkflowTraceRuntimePolicyContext.IsSimulationOnlyExecution))
                {
                    Log.Instance.Error(ex);
                }
            }
            return "";
        }

        public string GetStructureAtPath(string path)
        {
            try
            {
                var node = GetNodeByPath(path);
                if (node != null)
                {
                    // The node is converted with its own element name, so the result is a JSON
                    // object wrapped in that name.
                    return JsonConvert.SerializeXmlNode(node);
                }
            }
            catch (Exception ex)
            {
                if (!(Execution.WorkflowTraceRuntimePolicyContext.IsSimulationOnlyExecution))
                {
                    Log.Instance.Error(ex);
                }
            }
            return "";
        }

        public override void SetValueAtPath(string toPath, string fromValue)
        {
            var node = GetNodeByPath(toPath);
            if (node != null)
            {
                node.InnerText = fromValue;
            }
        }

        public override void SetStructureAtPath(string path, string value)
        {
            var node = GetNodeByPath(path);
            if (node != null)
            {
                //If it's the top level node then replace the structure, otherwise, create the structure from the top-level node, remove the wrapper, and insert into the existing structure.
                if (node.ParentNode is XmlDocument)
                {
                    // At the top level the new JSON becomes the whole document, replacing doc and
                    // root.
                    doc = JsonConvert.DeserializeXmlNode(value);
                    root = doc.DocumentElement;
                }
                else
                {
                    // Lower down, the JSON is converted under a "DocTopLevel" wrapper so more than
                    // one top-level property can load; the wrapper element's children are the new
                    // nodes.
                    var firstChildNodesFirstChild = JsonConvert.DeserializeXmlNode(value, "DocTopLevel").FirstChild;

                    XmlNode lastInserted = null;
                    // The first imported node takes the target's place and each later one goes
                    // after the previous. Setting {"b":1,"c":2} on node x therefore leaves
                    // <b>1</b><c>2</c> where x was.
                    foreach (XmlNode xmlNode in firstChildNodesFirstChild.ChildNodes)
                    {
                        var importedNode = node.OwnerDocument.ImportNode(xmlNode, true);
                        if (lastInserted == null)
                            node.ParentNode.ReplaceChild(importedNode, node);
                        else
                            lastInserted.ParentNode.InsertAfter(importedNode, lastInserted);
                        lastInserted = importedNode;
                    }
                }
            }
        }

        /// <summary>
        /// The manager is built on the current document's NameTable, so this must run after
        /// SetText. A null or empty dictionary leaves NamespaceManager as it was.
        /// </summary>
        internal void CreateNamespaceManager(Dictionary<string, string> namespaces)
        {
            if (namespaces != null && namespaces.Count > 0)
            {
                var nsmgr = new XmlNamespaceManager(doc.NameTable);
                foreach (var ns in namespaces)
                {
                    nsmgr.AddNamespace(ns.Key, ns.Value);
                }
                this.NamespaceManager = nsmgr;
            }
        }

        /// <summary>
        /// Child listing is not offered by this form of JSON message; both child methods always
        /// throw.
        /// </summary>
        public System.Collections.Generic.List<string> GetChildStructuresAtPath(string path)
        {
            throw new NotSupportedException();
        }

        public System.Collections.Generic.List<string> GetChildValuesAtPath(string path)
        {
            throw new NotSupportedException();
        }

        public override MessageTypes MessageType
        {
            get
            {
                return MessageTypes.JSON;
            }
        }

        public override IMessageTypeOptions MessageTypeOptions
        {
            get
            {
                return _messageTypeOptions;
            }
        }

    }
}
