/*
 * Wraps an XML message in an XmlDocument so workflow steps can read, replace and list values by
 * slash-separated paths. SetText either parses the text or keeps a ${...} variable reference
 * unparsed. Every instance lookup goes through the private GetNodeByPath, which walks from the
 * document element, or, after SetRootNode, from a chosen node with that node's name prepended to
 * the path. Paths prefixed with "xpath:", or every path when SharedSettings.ForceXPath is set, go
 * to SelectSingleNode with the namespace manager built by CreateNamespaceManager. In
 * simulation-only traces, text containing a DOCTYPE is refused and lookup errors are not logged.
 */
using DravaZo.Execution;
using System;
using System.Collections.Generic;
using DravaZo.Workflow.MessageTypeOptions;
using System.Xml;
using DravaZo.Functions.Settings;
using DravaZo.Integrations;
using System.Linq;

namespace DravaZo.Functions
{
	public class XMLMessage : FunctionMessage, DravaZo.Integrations.IXmlMessage
	{
		private XmlDocument doc;

		private XmlNode root;

		/// <summary>
		/// Set only when the text is a ${...} reference; Text then returns it unchanged, and
		/// because doc is left empty, root is null.
		/// </summary>
		private string _rawVariableText;

        /// <summary>
        /// When non-null, relative lookups start here and basePath is prepended; when null, lookups
        /// start at root with no prefix.
        /// </summary>
        private XmlNode currentRootNode;

        public XMLMessage(string text, IMessageTypeOptions messageTypeOptions) : base(text, messageTypeOptions)
        {
            SetText(text);
	}

        /// <summary>
        /// Last segment of the SetRootNode path, e.g. "Root/Order" gives "Order", so the walker's
        /// first segment matches currentRootNode's own name.
        /// </summary>
        private string basePath = "";
		public XmlNamespaceManager NamespaceManager
        {
            get;
            set;
        }

        protected override void SetText(string text)
		{
            // Runs before any parsing, so a DOCTYPE is refused before XmlDocument sees it.
            RejectTraceDocumentType(text);
			doc = new XmlDocument();
			// A null resolver keeps the parser from fetching external DTDs or entities.
			doc.XmlResolver = null;
			// The check uses the trimmed text, but the untrimmed original is what gets stored.
			if (text != null && text.Trim().StartsWith("${") && text.Trim().EndsWith("}"))
			{
				_rawVariableText = text;
				root = doc.DocumentElement;
			}
			else
			{
				_rawVariableText = null;
				// Null or empty text leaves doc without a document element, so root is null.
				if (!string.IsNullOrEmpty(text))
				{
					try
					{
						doc.LoadXml(text);
					}
					catch (XmlException ex)
					{
						// The original XmlException is kept as the inner exception.
						throw new XmlException("Couldn't load invalid XML message due to '" + ex.Message + ". This is often caused because a value has not been encoded for XML.  E.G. an & in XML should be converted to &amp;.  Consider right-clicking on the variable or binding and selecting to Encode for XML.  It's also possible that your XML isn't valid due to missing angle brackets or similar.  Consider checking your XML with an online XML validator.", ex);
					}
				}
				root = doc.DocumentElement;
			}
		}

        private static void RejectTraceDocumentType(string? text)
        {
            // The case-insensitive search matches "<!doctype" anywhere, including inside comments
            // or CDATA.
            if (WorkflowTraceRuntimePolicyContext.IsSimulationOnlyExecution
                && text?.IndexOf("<!DOCTYPE", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                throw new WorkflowTracePolicyException("XML document type declarations are unavailable in this simulated trace.");
            }
        }

        public override bool IsWellFormed
        {
            get
            {
                // Returns true without inspecting the content; invalid XML already throws in
                // SetText.
                return true;
            }
        }

        public override string Text
		{
			get
			{
				if (_rawVariableText != null)
				{
					return _rawVariableText;
				}
				// Serialises the live document, so edits made through SetValueAtPath and
				// SetStructureAtPath appear here.
				return doc.OuterXml;
			}
		}

		public override void Dispose()
		{
			base.Dispose();
		}

		/// <summary>
		/// This type produces no accept, error or reject responses; every Generate overload returns
		/// null.
		/// </summary>
		public override DravaZo.Integrations.IMessage GenerateAcceptMessage(IReceiverWithResponseSetting setting)
		{
			return null;
		}

		public override DravaZo.Integrations.IMessage GenerateErrorMessage(string errorMessage)
		{
			return null;
		}

		public override DravaZo.Integrations.IMessage GenerateErrorMessage(IReceiverWithResponseSetting setting)
		{
			return null;
		}

		public override DravaZo.Integrations.IMessage GenerateRejectMessage(string rejectMessage)
		{
			return null;
		}

		public override DravaZo.Integrations.IMessage GenerateRejectMessage(IReceiverWithResponseSetting setting)
		{
			return null;
		}

        public void SetRootNode(string path)
        {
            // A blank path clears the scoped root instead of resolving one.
            if (string.IsNullOrWhiteSpace(path))
            {
                ResetRootNode();
            }
            else
            {
                if (path.EndsWith("/"))
                {
                    throw new Exception("SetRootNode cannot be called with a / as the last character in the path.");
                }
                int lastIndexOf = path.LastIndexOf('/');
                if (lastIndexOf >= 0 && path.Length > lastIndexOf)
                {
                    basePath = path.Substring(lastIndexOf + 1);
                }
                else
                {
                    basePath = path;
                }

                // Resolved from the document root rather than from any earlier scope, so nested
                // calls need full paths. If nothing matches, currentRootNode becomes null and
                // lookups fall back to root, while basePath keeps the new segment.
                currentRootNode = GetNodeByPath(path, root, NamespaceManager);
			}
        }

        public void ResetRootNode()
        {
            currentRootNode = null;
            basePath = "";
        }

        private XmlNode GetNodeByPath(string path)
        {
            if (currentRootNode != null)
			{
                return GetNodeByPath(path, currentRootNode, NamespaceManager, basePath);
            }
            else
            { 
                return GetNodeByPath(path, root, NamespaceManager);
			}
        }

		public static XmlNode GetNodeByPath(string path, XmlNode rootNode, XmlNamespaceManager NamespaceManager)
		{
            return GetNodeByPath(path, rootNode, NamespaceManager, "");
        }

		public static XmlNode GetNodeByPath(string path, XmlNode rootNode, XmlNamespaceManager NamespaceManager, string basePath)
		{
			// An empty path returns the start node itself; the basePath prefix is not applied in
			// this case.
			if (path == "")
			{
				return rootNode;
			}

			if (path.StartsWith("xpath:", StringComparison.Ordinal))
			{
				// Strips the six-character "xpath:" prefix and evaluates the rest relative to
				// rootNode, ignoring basePath.
				return rootNode.SelectSingleNode(path.Substring(6), NamespaceManager);
			}

			if (SharedSettings.ForceXPath)
			{
				return rootNode.SelectSingleNode(path, NamespaceManager);
			}

			if (basePath != "")
			{
				path = basePath + "/" + path;
			}

			XmlNode result = null;
			string[] array = path.Split('/');
			for (int i = 0; i < array.Length; i++)
			{
				// A leading "/" produces an empty first segment, so "/Root/a" and "Root/a" resolve
				// the same way.
				if (i == 0 && array[i] == "")
				{
					continue;
				}

				if (result == null)
				{
					// The first real segment must name rootNode itself. If any ":" appears in the
					// path, the qualified Name is compared; otherwise LocalName is used. The
					// comparison is case-insensitive.
					string name = ((!path.Contains(":")) ? rootNode.LocalName : rootNode.Name);
					if (string.Equals(name, array[i], System.StringComparison.InvariantCultureIgnoreCase))
					{
						result = rootNode;
					}
				}
				else
				{
					result = GetChildNodeByPathSegment(array[i], result);
				}
				// The first segment that fails to match ends the walk with null.
				if (result == null)
				{
					return null;
				}
			}

			return result;
		}

		private static XmlNode GetChildNodeByPathSegment(string pathSegment, XmlNode parentNode)
		{
			XmlNode result;
			try
			{
				if (pathSegment.StartsWith("@", StringComparison.Ordinal))
				{
					if (pathSegment == "@")
					{
						throw new Exception("Could not find attribute name in the path.  The @ symbol must be followed by the name of the attribute.");
					}

					pathSegment = pathSegment.Substring(1);
					// A missing attribute yields null. On a node without attributes, the lookup
					// throws and is wrapped below.
					result = parentNode.Attributes[pathSegment];
				}
				else
				{
					// Without a bracket, the index stays 0, so the first match is returned.
					int index = 0;
					int indexStart = pathSegment.IndexOf("[", StringComparison.Ordinal);
					string elementName;
					if (indexStart >= 0)
					{
						indexStart++;
						int indexEnd = pathSegment.IndexOf("]", indexStart);
						// A missing "]" makes indexEnd -1, so Substring throws; the exception is
						// wrapped with the segment text.
						index = int.Parse(pathSegment.Substring(indexStart, indexEnd - indexStart));
						elementName = pathSegment.Substring(0, indexStart - 1);
					}
					else
					{
						elementName = pathSegment;
					}

					int position = 1;
					foreach (XmlNode childNode in parentNode.ChildNodes)
					{
						string name = ((!elementName.Contains(":")) ? childNode.LocalName : childNode.Name);
						// "*" matches any child, including text and comment nodes.
						if (string.Equals(name, elementName, StringComparison.InvariantCultureIgnoreCase) || elementName == "*")
						{
							// Position counts matches from 1: "Item[2]" skips the first Item and
							// returns the second, while "Item[0]" and "Item[1]" both return the
							// first.
							if (position >= index)
							{
								return childNode;
							}

							position++;
						}
					}

					return null;
				}
			}
			catch (Exception ex)
			{
				throw new Exception($"Could not get value from path segment '{pathSegment}' due to {ex.Message}.  Path segments should look like 'ElementName[index]'.", ex);
			}

			return result;
		}

		/// <summary>
		/// A missing node or any exception yields ""; exceptions are logged only outside
		/// simulation-only traces.
		/// </summary>
		public override string GetValueAtPath(string path)
		{
			try
			{
				XmlNode nodeByPath = GetNodeByPath(path);
				if (nodeByPath != null)
				{
					return nodeByPath.InnerText;
				}
			}
			catch (Exception exception)
			{
				if (!WorkflowTraceRuntimePolicyContext.IsSimulationOnlyExecution)
				{
					Log.Instance.Error(exception);
				}
			}

			return "";
		}

		/// <summary>
		/// Like GetValueAtPath, but returns the node's markup instead of its text.
		/// </summary>
		public string GetStructureAtPath(string path)
		{
			try
			{
				XmlNode nodeByPath = GetNodeByPath(path);
				if (nodeByPath != null)
				{
					return nodeByPath.OuterXml;
				}
			}
			catch (Exception exception)
			{
				if (!WorkflowTraceRuntimePolicyContext.IsSimulationOnlyExecution)
				{
					Log.Instance.Error(exception);
				}
			}

			return "";
		}

		/// <summary>
		/// Not wrapped in try, so lookup exceptions reach the caller. ChildNodes includes text
		/// nodes, so a text-only element yields its text.
		/// </summary>
		public List<string> GetChildStructuresAtPath(string path)
		{
			XmlNode nodeByPath = GetNodeByPath(path);
			if (nodeByPath == null)
			{
				return new List<string>();
			}

			List<string> list = new List<string>();
			foreach (XmlNode childNode in nodeByPath.ChildNodes)
			{
				list.Add(childNode.OuterXml);
			}

			return list;
		}

		public List<string> GetChildValuesAtPath(string path)
		{
			XmlNode nodeByPath = GetNodeByPath(path);
			if (nodeByPath == null)
			{
				return new List<string>();
			}

			List<string> list = new List<string>();
			foreach (XmlNode childNode in nodeByPath.ChildNodes)
			{
				list.Add(childNode.InnerText);
			}

			return list;
		}

		/// <summary>
		/// Setting InnerText replaces all children with one text node. A path that is not found is
		/// silently ignored.
		/// </summary>
		public override void SetValueAtPath(string toPath, string fromValue)
		{
			XmlNode nodeByPath = GetNodeByPath(toPath);
			if (nodeByPath != null)
			{
				nodeByPath.InnerText = fromValue;
			}
		}

		public override void SetStructureAtPath(string path, string value)
		{
            RejectTraceDocumentType(value);
			XmlNode nodeByPath = GetNodeByPath(path);
			if (nodeByPath != null)
			{
				// The target is the document element, so the whole document is reloaded. Old nodes
				// become detached, so currentRootNode is rebound to the new root only if it was
				// the replaced node and is cleared otherwise. basePath is left unchanged.
				if (nodeByPath.ParentNode is XmlDocument)
				{
					((XmlDocument)nodeByPath.ParentNode).LoadXml(value);
					root = doc.DocumentElement;
					if (currentRootNode != null)
					{
						currentRootNode = currentRootNode == nodeByPath ? root : null;
					}
					return;
				}

				XmlDocument xmlDocument = new XmlDocument();
				xmlDocument.XmlResolver = null;

				// The wrapper lets the value hold several siblings or bare text. Each child is
				// imported and inserted before the target in order, then the target is removed, so
				// an empty value just deletes the node.
				string xml = "<Wrapper>" + value + "</Wrapper>";
				xmlDocument.LoadXml(xml);
				foreach (XmlNode childNode in xmlDocument.FirstChild!.ChildNodes)
				{
					XmlNode node = nodeByPath.OwnerDocument!.ImportNode(childNode, deep: true);
					nodeByPath.ParentNode!.InsertBefore(node, nodeByPath);
				}

				nodeByPath.ParentNode!.RemoveChild(nodeByPath);
			}
		}

		internal void CreateNamespaceManager(Dictionary<string, string>? namespaces)
		{
			// Null or empty input leaves any earlier NamespaceManager in place.
			if (namespaces != null && namespaces.Count > 0)
			{
				XmlNamespaceManager xmlNamespaceManager = new XmlNamespaceManager(doc.NameTable);
				foreach (KeyValuePair<string, string> @namespace in namespaces)
				{
					xmlNamespaceManager.AddNamespace(@namespace.Key, @namespace.Value);
				}

				NamespaceManager = xmlNamespaceManager;
			}
		}

        /// <summary>
        /// Routes the interface call to the override, so DOCTYPE rejection and variable handling
        /// apply here too.
        /// </summary>
        void DravaZo.Integrations.IMessage.SetText(string text)
        {
            SetText(text);
        }

        public override MessageTypes MessageType
        {
            get
            {
                return MessageTypes.XML;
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
