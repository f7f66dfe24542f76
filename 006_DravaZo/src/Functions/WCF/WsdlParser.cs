/*
 * Builds a description of a SOAP service from a WSDL read from a local file or a URL, including a
 * sample request and response envelope for each operation. GetWebServiceProperties loads the
 * document, merges the definitions of any wsdl:import into the main definitions element, then
 * walks service, port, binding and operation, and resolves messages and schema elements to write
 * indented XML for each operation. Schema lookups go through GetOperationElement, GetSchemaElement
 * and GetImportedSchema, which cache nodes in the instance dictionaries and may download imported
 * or included schemas through LoadWsdl. The nested Namespaces class maps the schema's prefixes to
 * URIs and hands out short output prefixes. Set the connection, credential and proxy properties
 * before calling GetWebServiceProperties or GetWsdlAddress, because every LoadWsdl call reads
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using DravaZo.Functions.Settings.Senders;

namespace DravaZo.Functions.WCF;

/// <summary>
/// Holds parse caches as instance state, so one instance carries cached messages and imported
/// schemas from one call into the next.
/// </summary>
public class WsdlParser
{
    private int stack;

    /// <summary>
    /// Location of the main WSDL. GetWebServiceProperties sets it, and ResolveSchemaLocation uses
    /// it as the base URI for relative schemaLocation values.
    /// </summary>
    public string Wsdl { get; set; } = "";

    /// <summary>
    /// Converted to milliseconds for the web client in LoadWsdl, so the default of 30 becomes
    /// 30000.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// Cache from bare message name to its wsdl:message node, filled by GetMessageNode. Nothing in
    /// this class clears it, so it lives for the life of the instance.
    /// </summary>
    private Dictionary<string, XmlNode> MessageDictionary = new Dictionary<string, XmlNode>();
    /// <summary>
    /// Cache from a named complex type to its flattened list of property elements, built by
    /// GetAllPropertyElements. It is replaced with an empty dictionary before each request and each
    /// response is generated.
    /// </summary>
    private Dictionary<string, List<XmlNode>> complexTypes = new Dictionary<string, List<XmlNode>>();
    /// <summary>
    /// Namespace state captured along with each complexTypes entry, so a cache hit can restore the
    /// prefixes that were in scope when the list was built.
    /// </summary>
    private Dictionary<string, Namespaces> complexTypesNamespaces = new Dictionary<string, Namespaces>();
    /// <summary>
    /// Cache from a base type name to the elements it contributes through xs:extension. A base that
    /// cannot be found is stored as an empty list.
    /// </summary>
    private Dictionary<string, IEnumerable<XmlNode>> extensionElements = new Dictionary<string, IEnumerable<XmlNode>>();
    /// <summary>
    /// Keyed by schema namespace concatenated with a local name. GetOperationElement stores
    /// xs:element nodes here, while GetSchemaElement stores whole schema nodes under the same kind
    /// of key. It is reset for each binding operation, but not between that operation's request and
    /// its response.
    /// </summary>
    private Dictionary<string, XmlNode> Elements = new Dictionary<string, XmlNode>();
    /// <summary>
    /// Loaded external schema documents, keyed by import namespace or, for an include, by resolved
    /// location. Nothing clears it, so each key is downloaded at most once per instance.
    /// </summary>
    private Dictionary<string, XmlNode> Imports = new Dictionary<string, XmlNode>();
    /// <summary>
    /// Resolved schema node for a key made of the wanted namespace followed by the searched
    /// schema's own targetNamespace. GetImportedSchema fills it.
    /// </summary>
    private Dictionary<string, XmlNode> Schemas = new Dictionary<string, XmlNode>();
    /// <summary>
    /// The xs:import and xs:include nodes that carry a schemaLocation, cached per Schemas key so a
    /// schema's children are scanned only once.
    /// </summary>
    private Dictionary<string, List<XmlNode>> SchemasImports = new Dictionary<string, List<XmlNode>>();

    /// <summary>
    /// When true, only the first port element of each service is turned into endpoints, and any
    /// later ports are skipped.
    /// </summary>
    public bool SingleBinding { get; set; }
    /// <summary>
    /// When true, LoadWsdl puts a NetworkCredential built from UserName and Password on the web
    /// client.
    /// </summary>
    public bool Authentication { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
    /// <summary>
    /// Passed together with the thumbprint and PreAuthenticate to the
    /// WebClientSupportingCertificates constructor for every URL download.
    /// </summary>
    public bool UseAuthenticationCertificate { get; set; }
    public string AuthenticationCertificateThumbprint { get; set; }
    public bool PreAuthenticate { get; set; }

    /// <summary>
    /// Passed with the address and proxy credentials to
    /// WebClientSupportingCertificates.SetWebClientProxy before each download.
    /// </summary>
    public ProxySettings UseProxy { get; set; }
    public string ProxyAddress { get; set; }
    public string ProxyUserName { get; set; }
    public string ProxyPassword { get; set; }
    public bool UseDefaultCredentials { get; set; }


    /// <summary>
    /// Returns services, each holding endpoints (one per port and matching binding), each holding
    /// operations with action, input and output descriptions and generated SOAP text. Throws when
    /// the definitions element, the targetNamespace, the service, binding or types sections, a port
    /// address, a binding operation, or a referenced message or attribute is missing.
    /// </summary>
    public WebServiceProperties GetWebServiceProperties(string wsdl)
    {
        Wsdl = wsdl;
        XmlDocument doc = new XmlDocument();
        LoadWsdl(doc, Wsdl);
        XmlNode definitions = null;
        // Only direct children of the document are examined, so definitions has to be the root
        // element.
        foreach (XmlNode node in doc.ChildNodes)
        {
            if (node.LocalName == "definitions")definitions = node;
        }

        if (definitions == null) throw new Exception("definitions section missing in WSDL");

        string targetNamespace = null;
        // The attribute name is compared case-insensitively, so TargetNamespace is also accepted.
        foreach (XmlNode node in definitions.Attributes)
        {
            if (string.Equals(node.LocalName, "targetnamespace", StringComparison.OrdinalIgnoreCase))
            {
                targetNamespace = node.Value;
            }
        }

        if (targetNamespace == null) throw new Exception("targetNamespace attribute missing in definitions section");

        // Handles wsdl:import by loading the referenced document and moving its top-level children
        // into this definitions element, so the section scan below sees imported bindings, port
        // types and types as if they were local.
        foreach (XmlNode node in definitions.ChildNodes)
        {
            if (node.LocalName == "import")
            {
                string location = GetAttributByName(node, "location");

                XmlDocument importDoc = new XmlDocument();
                LoadWsdl(importDoc, location);

                // ImportNode makes a deep copy owned by doc. AppendChild requires that, because it
                // refuses nodes that belong to another XmlDocument.
                XmlNode importDefinitionsNode = doc.ImportNode(importDoc.DocumentElement, true);
                if (importDefinitionsNode.LocalName != "definitions")
                {
                    throw new Exception("Import doesn't contain definitions.  Please contact DravaZo support for help.");
                }

                // A non-empty targetNamespace on an imported document replaces the outer one, so
                // with several imports the last one that has a targetNamespace is used for
                // generation.
                string tempTargetNamespace = GetAttributByName(importDefinitionsNode, "targetNamespace", false);
                if (!string.IsNullOrEmpty(tempTargetNamespace))
                {
                    targetNamespace = tempTargetNamespace;
                }

                // The children are first copied to a list, because AppendChild takes each node out
                // of importDefinitionsNode's live child list, and moving nodes while enumerating
                // that list directly would skip entries.
                List<XmlNode> childNodes = new List<XmlNode>();
                foreach (XmlNode childNode in importDefinitionsNode.ChildNodes)
                {
                    childNodes.Add(childNode);
                }
                foreach (XmlNode childNode in childNodes)
                {
                    definitions.AppendChild(childNode);
                }
            }
        }

        // Sorts the top-level sections into lists. Every types element contributes its children,
        // which are normally xs:schema nodes. For policy, the last matching element is kept.
        List<XmlNode> services = new List<XmlNode>();
        List<XmlNode> bindings = new List<XmlNode>();
        List<XmlNode> portTypes = new List<XmlNode>();
        List<XmlNode> types = new List<XmlNode>();
        XmlNode policy = null;

        foreach (XmlNode node in definitions.ChildNodes)
        {
            if (node.LocalName == "service")
            {
                services.Add(node);
            }

            if (node.LocalName == "binding")
            {
                bindings.Add(node);
            }

            if (node.LocalName == "portType")
            {
                portTypes.Add(node);
            }

            if (node.LocalName == "types")
            {
                foreach (XmlNode subNode in node.ChildNodes)
                {
                    types.Add(subNode);
                }
            }

            if (string.Equals(node.LocalName, "policy", StringComparison.InvariantCultureIgnoreCase))
            {
                policy = node;
            }
        }

        // portType and policy are optional here. Without a matching portType the operation's
        // Action is simply left unset.
        if (services.Count == 0) throw new Exception("service section missing in WSDL");
        if (bindings.Count == 0) throw new Exception("binding section missing in WSDL");
        if (types.Count == 0) throw new Exception("types section missing in WSDL");

        // Worked out once for the whole document and copied onto every operation below.
        bool passAuthenticationInSoapHeader = PassAuthenticationInSoapHeader(policy);

        WebServiceProperties webServiceProperties = new WebServiceProperties();
        foreach (XmlNode service in services)
        {
            WebServiceServices webServiceService = new WebServiceServices();
            webServiceProperties.WebServiceServices.Add(webServiceService);
            foreach (XmlNode attribute in service.Attributes)
            {
                if (attribute.LocalName == "name")
                {
                    webServiceService.Name = attribute.Value;
                }
            }

            // Counts port children so that SingleBinding can skip every port after the first.
            int servicesCount = 0;
            XmlNode port = null;
            foreach (XmlNode node in service.ChildNodes)
            {
                if (node.LocalName != "port")continue;
                servicesCount++;

                if (SingleBinding && servicesCount > 1)continue;

                if (node.LocalName == "port")
                {
                    port = node;
                }

                string portName = GetAttributByName(port, "name");

                // The binding reference is a qualified name, and only the text after the first
                // colon is compared with binding names, so "tns:BasicBinding" matches
                // name="BasicBinding".
                string bindingName = GetAttributByName(port, "binding");
                string bindingNameWithoutNamespace = bindingName;
                if (bindingName.Contains(":"))
                {
                    bindingNameWithoutNamespace = bindingName.Substring(bindingName.IndexOf(":", StringComparison.Ordinal) + 1);
                }

                // The SOAP version is taken from the namespace of the port's first address child,
                // so a soap12:address selects the SOAP 1.2 envelope and anything else selects SOAP
                // 1.1.
                bool useSoap12 = false;
                XmlNode addressNode = null;
                foreach (XmlNode node1 in port.ChildNodes)
                {
                    if (node1.LocalName == "address")
                    {
                        if (node1.NamespaceURI.StartsWith("http://schemas.xmlsoap.org/wsdl/soap12", StringComparison.Ordinal))
                        {
                            useSoap12 = true;
                        }

                        addressNode = node1;
                        break;
                    }
                }

                if (addressNode == null) throw new Exception("address section missing in WSDL");

                // Each binding whose name matches the port's binding reference becomes an endpoint
                // named after the port and using the address's location. The binding's type
                // attribute, without its prefix, selects the portType used to look up actions.
                foreach (XmlNode binding in bindings)
                {
                    if (GetAttributByName(binding, "name") != bindingNameWithoutNamespace)continue;
                    WebServiceEndPoint endPoint = new WebServiceEndPoint();
                    endPoint.Name = portName;
                    string portTypeName = RemoveNamespace(GetAttributByName(binding, "type"));
                    webServiceService.EndPoint.Add(endPoint);

                    foreach (XmlNode attribute in addressNode.Attributes)
                    {
                        if (attribute.LocalName == "location")
                        {
                            endPoint.Address = attribute.Value;
                        }
                    }

                    // Keeps the last binding operation seen. If it is still null after the loop,
                    // the binding had no operations and an exception is thrown below.
                    XmlNode operationNode = null;
                    foreach (XmlNode bindingChildNode in binding.ChildNodes)
                    {
                        if (bindingChildNode.LocalName != "operation")continue;
                        operationNode = bindingChildNode;
                        WebServiceOperation operation = new WebServiceOperation();
                        operation.UseSoap12 = useSoap12;
                        operation.PassAuthenticationInSoapHeader = passAuthenticationInSoapHeader;
                        foreach (XmlNode attribute in operationNode.Attributes)
                        {
                            if (attribute.LocalName == "name")
                            {
                                operation.Name = attribute.Value;
                                break;
                            }
                        }

                        // Element lookups are cached per operation, so this cache is reset before
                        // each operation is processed.
                        Elements = new Dictionary<string, XmlNode>();
                        // The SOAP action comes from the matching portType operation's input
                        // action attribute, whatever its prefix. When that attribute is absent or
                        // empty, the operation name is used instead.
                        foreach (XmlNode portType in portTypes)
                        {
                            if (GetAttributByName(portType, "name") != portTypeName)continue;
                            foreach (XmlNode service2 in portType.ChildNodes)
                            {
                                if (service2.LocalName != "operation")continue;
                                string operationName = GetAttributByName(service2, "name");
                                if (operationName != operation.Name)continue;
                                foreach (XmlNode node3 in service2.ChildNodes)
                                {
                                    if (node3.LocalName == "input")
                                    {
                                        string action = GetAttributByName(node3, "action", false);
                                        if (action == "")
                                        {
                                            action = operationName;
                                        }

                                        operation.Action = action;
                                    }
                                }
                            }
                        }

                        // Input and output come from the binding operation and not from the
                        // portType. GetWebServiceObject resolves their header and body message
                        // references.
                        foreach (XmlNode node1 in operationNode.ChildNodes)
                        {
                            if (node1.LocalName == "input")
                            {
                                WebServiceObject input = GetWebServiceObject(definitions, node1);
                                operation.Input = input;
                            }

                            if (node1.LocalName == "output")
                            {
                                WebServiceObject output = GetWebServiceObject(definitions, node1);
                                operation.Output = output;
                            }
                        }

                        // Created once per operation and passed to the header, the request body
                        // and the response generation. A namespace URI that is recorded here is
                        // not given another xmlns declaration at that level later.
                        HashSet<string> parentNamespacesAlreadyDefined = new HashSet<string>();
                        // The constructor maps the target namespace to an empty prefix and resets
                        // the letter counter. Elements in the target namespace are therefore
                        // written without a prefix and take their namespace from the xmlns on the
                        // operation element.
                        Namespaces namespaces = new Namespaces(targetNamespace);
                        extensionElements = new Dictionary<string, IEnumerable<XmlNode>>();
                        complexTypes = new Dictionary<string, List<XmlNode>>();
                        complexTypesNamespaces = new Dictionary<string, Namespaces>();
                        Schemas = new Dictionary<string, XmlNode>();
                        // Tracks the elementFormDefault of the schema most recently visited. It is
                        // passed by ref so that schema lookups deep in the recursion can change it
                        // for the elements written afterwards.
                        bool formQualified = false;

                        string operationName2 = GetOperationName(operation, true);
                        // The top-level xs:element named after the input (or after the operation)
                        // in a schema whose targetNamespace equals the WSDL's. If none is found,
                        // the operation gets no envelope and is not added to the endpoint.
                        XmlNode operationElement = GetOperationElement(operationName2, targetNamespace, types, namespaces, ref formQualified);
                        if (operationElement != null)
                        {
                            // Six spaces puts the body's child elements under Envelope at 0, Body
                            // at 2 and the operation element at 4 spaces.
                            int indent = 6;
                            StringBuilder soapMessage = new StringBuilder();
                            // The envelope namespace is the SOAP 1.1 or SOAP 1.2 URI, depending on
                            // the version detected from the port address.
                            if (!useSoap12)
                            {
                                soapMessage.Append("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\">\r\n  <s:Header");
                            }
                            else
                            {
                                soapMessage.Append("<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\">\r\n  <s:Header");
                            }

                            // The target namespace is declared on the Header only when there are
                            // header parts to write into it.
                            if (operation.Input.Header.Count > 0)
                            {
                                soapMessage.Append("  xmlns:");
                                soapMessage.Append(namespaces.GetNamespaceShortcut(targetNamespace));
                                soapMessage.Append("=\"");
                                soapMessage.Append(targetNamespace);
                                soapMessage.Append("\"");
                            }
                            soapMessage.Append(">");
                            if (operation.Input.Header.Count > 0)
                            {
                                soapMessage.Append("\r\n");
                            }

                            // Each header part is resolved as a top-level schema element named
                            // after the message part name, with its own form-qualification flag
                            // starting at false.
                            foreach (WebServiceMessage webServiceMessage in operation.Input.Header)
                            {
                                indent = 6;
                                bool formQualified2 = false;
                                XmlNode headerElement = GetOperationElement(webServiceMessage.Name, targetNamespace, types, namespaces, ref formQualified2);
                                AddHeaderChildProperties(soapMessage, indent, targetNamespace, headerElement, types, targetNamespace, "", parentNamespacesAlreadyDefined, namespaces, ref formQualified2);
                            }
                            // Indents the closing Header tag by two spaces when header elements
                            // were written on their own lines above it.
                            if (operation.Input.Header.Count > 0)
                            {
                                soapMessage.Append("  ");
                            }

                            // The body root is named after the binding operation, not after the
                            // schema element, and declares the target namespace as the default
                            // namespace.
                            soapMessage.Append("</s:Header>\r\n  <s:Body>\r\n    <");
                            soapMessage.Append(operation.Name);
                            soapMessage.Append(" xmlns=\"");
                            soapMessage.Append(targetNamespace);
                            soapMessage.Append("\">");
                            indent = 6;
                            // AddChildProperties returns how many child elements it wrote. When
                            // there are any, the closing tag goes on its own line indented by four
                            // spaces; otherwise the root is written as an empty start and end tag
                            // pair.
                            if (AddChildProperties(soapMessage, indent, targetNamespace, operationElement, types, targetNamespace, "", parentNamespacesAlreadyDefined, namespaces, ref formQualified) > 0)
                            {
                                soapMessage.Append("\r\n");
                                soapMessage.Append("    ");
                            }

                            soapMessage.Append("</");
                            soapMessage.Append(operation.Name);
                            soapMessage.Append(">\r\n  </s:Body>\r\n");
                            soapMessage.Append("</s:Envelope>");
                            operation.RequestSoap = soapMessage.ToString();

                            // Resets the namespace prefixes and the type caches so the response
                            // starts numbering prefixes from "a" again. Elements and
                            // parentNamespacesAlreadyDefined carry over from the request.
                            namespaces = new Namespaces(targetNamespace);
                            extensionElements = new Dictionary<string, IEnumerable<XmlNode>>();
                            complexTypes = new Dictionary<string, List<XmlNode>>();
                            complexTypesNamespaces = new Dictionary<string, Namespaces>();
                            Schemas = new Dictionary<string, XmlNode>();
                            formQualified = false;
                            // An operation without an output is marked one-way and gets no
                            // response envelope.
                            if (operation.Output != null)
                            {
                                operationName2 = GetOperationName(operation, false);
                                operationElement = GetOperationElement(operationName2, targetNamespace, types, namespaces, ref formQualified);
                                soapMessage = new StringBuilder();
                                if (!useSoap12)
                                {
                                    soapMessage.Append("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\">\r\n  <s:Header>\r\n  </s:Header>\r\n  <s:Body>\r\n    <");
                                }
                                else
                                {
                                    soapMessage.Append("<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\">\r\n  <s:Header>\r\n  </s:Header>\r\n  <s:Body>\r\n    <");
                                }
                                // The response root name is always the operation name plus
                                // "Response", whatever the output element is called.
                                soapMessage.Append(operation.Name + "Response");
                                soapMessage.Append(" xmlns=\"");
                                soapMessage.Append(targetNamespace);
                                soapMessage.Append("\">");
                                indent = 6;
                                if (AddChildProperties(soapMessage, indent, targetNamespace, operationElement, types, targetNamespace, "", parentNamespacesAlreadyDefined, namespaces, ref formQualified) > 0)
                                {
                                    soapMessage.Append("\r\n");
                                    soapMessage.Append("    ");
                                }

                                soapMessage.Append("</");
                                soapMessage.Append(operation.Name + "Response");
                                soapMessage.Append(">\r\n  </s:Body>\r\n");
                                soapMessage.Append("</s:Envelope>");
                                operation.ResponseSoap = soapMessage.ToString();
                            }
                            else
                                operation.IsOneWay = true;
                            endPoint.Operations.Add(operation);
                        }
                    }
                    if (operationNode == null) throw new Exception("operation section missing in WSDL");

                    // Orders the operations using WebServiceOperation's own comparison once all
                    // operations of the binding have been added.
                    endPoint.Operations.Sort();
                }

                if (port == null) throw new Exception("port section missing in WSDL");
            }
        }

        return webServiceProperties;
    }

    /// <summary>
    /// Looks exactly three levels into the policy: the policy's first child, that child's first
    /// child, and then that node's children. It returns true if any of those children is
    /// SignedSupportingTokens, compared case-insensitively. A null policy or a missing level
    /// returns false.
    /// </summary>
    private bool PassAuthenticationInSoapHeader(XmlNode policy)
    {
        if (policy != null && policy.HasChildNodes && policy.FirstChild.HasChildNodes &&
            policy.FirstChild.FirstChild.HasChildNodes)
        {
            // Only the first branch is followed at each level. A policy shaped as Policy,
            // ExactlyOne, All and then SignedSupportingTokens is detected, but a token under a
            // second All element is not.
            foreach (XmlNode node in policy.FirstChild.FirstChild.ChildNodes)
            {
                if (string.Equals(node.LocalName, "signedsupportingtokens", StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Picks the schema element name for a message: the input or output's name attribute when it is
    /// set, otherwise the operation name, with "Response" added for output. For example, operation
    /// "GetData" whose output has no name gives "GetDataResponse". The caller checks that Output is
    /// not null before asking for the outbound name.
    /// </summary>
    private string GetOperationName(WebServiceOperation webServiceOperation, bool isInbound)
    {
        WebServiceObject webServiceObject = webServiceOperation.Output;
        if (isInbound)
        {
            webServiceObject = webServiceOperation.Input;
        }

        if (webServiceObject.Name != "")
        {
            return webServiceObject.Name;
        }

        if (isInbound)
        {
            return webServiceOperation.Name;
        }

        return webServiceOperation.Name + "Response";
    }

    /// <summary>
    /// Collects header and body message references from a binding input or output. Only children
    /// that have a message attribute are resolved, so a plain soap:body with no message attribute
    /// adds nothing to Body.
    /// </summary>
    private WebServiceObject GetWebServiceObject(XmlNode definitions, XmlNode xmlnode1)
    {
        WebServiceObject webServiceObject = new WebServiceObject();
        webServiceObject.Name = GetAttributByName(xmlnode1, "name", false);
        foreach (XmlNode node in xmlnode1.ChildNodes)
        {
            if (node.LocalName == "header")
            {
                if (GetAttributByName(node, "message", false) != "")
                {
                    WebServiceMessage message = GetMessage(definitions, node);
                    webServiceObject.Header.Add(message);
                }
            }
            if (node.LocalName == "body")
            {
                if (GetAttributByName(node, "message", false) != "")
                {
                    WebServiceMessage message = GetMessage(definitions, node);
                    webServiceObject.Body.Add(message);
                }
            }
        }

        return webServiceObject;
    }

    /// <summary>
    /// Drops everything up to and including the first colon, so "tns:Order" becomes "Order" and a
    /// name without a colon comes back unchanged.
    /// </summary>
    private string RemoveNamespace(string name)
    {
        if (name.Contains(":"))
        {
            name = name.Substring(name.IndexOf(":", StringComparison.Ordinal) + 1);
        }

        return name;
    }

    /// <summary>
    /// Resolves a header or body reference: the part attribute gives the name and the message
    /// attribute names the wsdl:message without its prefix. Element is taken from the matching
    /// part's element attribute, with its prefix kept. A missing part or message attribute throws;
    /// a message with no matching part leaves Element unset.
    /// </summary>
    private WebServiceMessage GetMessage(XmlNode definitions, XmlNode xmlnode2)
    {
        WebServiceMessage webServiceMessage = new WebServiceMessage();
        webServiceMessage.Name = GetAttributByName(xmlnode2, "part");
        webServiceMessage.Message = GetAttributByName(xmlnode2, "message");
        if (webServiceMessage.Message.Contains(":"))
        {
            webServiceMessage.Message = webServiceMessage.Message.Substring(webServiceMessage.Message.IndexOf(":", StringComparison.Ordinal) + 1);
        }

        XmlNode messageNode = GetMessageNode(webServiceMessage.Message, definitions);
        foreach (XmlNode node in messageNode.ChildNodes)
        {
            if (node.LocalName == "part" && GetAttributByName(node, "name") == webServiceMessage.Name)
            {
                webServiceMessage.Element = GetAttributByName(node, "element");
                break;
            }
        }

        return webServiceMessage;
    }

    /// <summary>
    /// Finds a top-level wsdl:message by name, including messages moved in from wsdl:import, and
    /// caches the result. A name that cannot be found throws.
    /// </summary>
    private XmlNode GetMessageNode(string message, XmlNode definitions)
    {
        if (MessageDictionary.ContainsKey(message))return MessageDictionary[message];
        foreach (XmlNode node in definitions.ChildNodes)
        {
            if (node.LocalName == "message" && GetAttributByName(node, "name", false) == message)
            {
                MessageDictionary[message] = node;
                return node;
            }
        }

        throw new Exception("Could not find message definition called " + message);
    }

    /// <summary>
    /// Writes one header element. If the element has a type attribute, it is written as an empty
    /// start and end tag pair and counts as one element, without expanding its type. The
    /// two-argument GetAttributByName throws when there is no type attribute, so the delegation to
    /// AddChildProperties is reached only when the attribute is present but empty.
    /// </summary>
    private int AddHeaderChildProperties(StringBuilder soapMessage, int indent, string schemaNamespace, XmlNode operationElement, List<XmlNode> types, string currentNamespace, string parentType, HashSet<string> parentNamespacesAlreadyDefined, Namespaces namespaces, ref bool formQualified)
    {
        if (GetAttributByName(operationElement, "type") != "")
        {
            string headerName = GetAttributByName(operationElement, "name");

            soapMessage.Append(new string(' ', indent));
            soapMessage.Append("<");
            if (!string.IsNullOrEmpty(namespaces.GetNamespaceShortcut(currentNamespace)))
            {
                soapMessage.Append(namespaces.GetNamespaceShortcut(currentNamespace));
                soapMessage.Append(":");
            }
            soapMessage.Append(headerName);
            // When the element is unqualified, xmlns="" takes it out of any inherited default
            // namespace.
            if (!IsElementFormQualified(operationElement, formQualified))
            {
                soapMessage.Append(" xmlns=\"\"");
            }
            soapMessage.Append(">");

            soapMessage.Append("</");
            if (!string.IsNullOrEmpty(namespaces.GetNamespaceShortcut(currentNamespace)))
            {
                soapMessage.Append(namespaces.GetNamespaceShortcut(currentNamespace));
                soapMessage.Append(":");
            }

            soapMessage.Append(headerName);
            soapMessage.Append(">");
            soapMessage.Append("\r\n");
            return 1;
        }

        return AddChildProperties(soapMessage, indent, schemaNamespace, operationElement, types, currentNamespace, parentType, parentNamespacesAlreadyDefined, namespaces, ref formQualified);
    }

    /// <summary>
    /// Recursively writes sample child elements for a schema element or a schema node, and returns
    /// how many elements it wrote at this level. operationElement is either an xs:element, which is
    /// expanded through its inline or named complexType, or a schema node from GetSchemaElement, in
    /// which case parentType picks the complexType to expand. Each level is indented three spaces
    /// more than its parent, so the root's children sit at 6 spaces and their children at 9.
    /// </summary>
    private int AddChildProperties(StringBuilder soapMessage, int indent, string schemaNamespace, XmlNode operationElement, List<XmlNode> types, string currentNamespace, string parentType, HashSet<string> parentNamespacesAlreadyDefined, Namespaces namespaces, ref bool formQualified)
    {
        stack++;
        int count = 0;

        // With a type attribute, this finds the complexType siblings that carry that name. Without
        // one, it returns the node's own complexType children, which for a schema node means every
        // complex type in the schema.
        List<XmlNode> elementComplexTypes = GetChildNodes(operationElement, "complexType");
        foreach (XmlNode elementComplexType in elementComplexTypes)
        {
            string name = GetAttributByName(elementComplexType, "name", false);

            // An empty parentType accepts every complexType found, which is the case for the
            // top-level element. Nested calls pass the bare type name, so only complexType
            // name="Address" is expanded for type="q1:Address".
            if (parentType == name || parentType == "")
            {
                // Records the xmlns declarations made on the complexType itself before its
                // elements are read.
                namespaces.GetNamespaces(elementComplexType);

                List<XmlNode> propertyElements = GetAllPropertyElements(elementComplexType, namespaces, operationElement);

                int innerCount = 0;
                foreach (XmlNode element in propertyElements)
                {
                        string elementName = GetAttributByName(element, "name");
                    // For type="q1:Address" the prefix becomes "q1" and the type "Address". For
                    // type="string" with no prefix, IndexOf returns -1, so the prefix becomes ""
                    // and Substring(0) keeps the whole name. Elements without a type attribute are
                    // handled below from their inline definition.
                    string elementNamespaceName = schemaNamespace;

                    string elementtype = GetAttributByName(element, "type", false);
                    if (elementtype != "")
                    {
                        int prefixLength = elementtype.IndexOf(":", StringComparison.Ordinal);
                        elementNamespaceName = prefixLength >= 0 ? elementtype.Substring(0, prefixLength) : "";
                        elementtype = elementtype.Substring(prefixLength + 1);
                    }

                    count++;

                    soapMessage.Append("\r\n");
                    soapMessage.Append(new string(' ', indent));
                    soapMessage.Append("<");
                    // The output prefix for the current namespace is empty for the target
                    // namespace, so those elements are written without a prefix.
                    if (!string.IsNullOrEmpty(namespaces.GetNamespaceShortcut(currentNamespace)))
                    {
                        soapMessage.Append(namespaces.GetNamespaceShortcut(currentNamespace));
                        soapMessage.Append(":");
                    }

                    soapMessage.Append(elementName);

                    // The prefix map is cloned, so declarations found while expanding this
                    // element's type do not leak to its siblings. The generated letters stay
                    // shared across the whole message.
                    var clonedNamespaces = namespaces.Clone();
                    XmlNode schemaType = null;
                    if (elementtype != "")
                    {
                        // Resolves the type prefix to a URI and looks for a schema with that
                        // targetNamespace that has complex types. Null means no such schema was
                        // found (for example, a built-in XML Schema type), and the element is then
                        // written as an empty leaf.
                        schemaType = GetSchemaElement(elementtype, clonedNamespaces.GetNamespace(elementNamespaceName), types, clonedNamespaces, ref formQualified);
                    }
                    else
                    {
                        // An element without a type attribute is passed on itself, so the
                        // recursion expands its inline complexType.
                        schemaType = element;
                    }

                    if (schemaType != null)
                    {
                        string namespaceForChild = currentNamespace;
                        // A type from a namespace other than the current schema gets an xmlns
                        // declaration for its generated prefix on this element, unless the URI is
                        // already in the set. The child elements are then written with that
                        // prefix.
                        if (elementtype != "" && clonedNamespaces.GetNamespace(elementNamespaceName) != schemaNamespace)
                        {
                            if (!parentNamespacesAlreadyDefined.Contains(clonedNamespaces.GetNamespace(elementNamespaceName)))
                            {
                                parentNamespacesAlreadyDefined.Add(clonedNamespaces.GetNamespace(elementNamespaceName));
                                soapMessage.Append("  xmlns:");

                                soapMessage.Append(clonedNamespaces.GetNamespaceShortcut(clonedNamespaces.GetNamespace(elementNamespaceName)));
                                soapMessage.Append("=\"");
                                soapMessage.Append(clonedNamespaces.GetNamespace(elementNamespaceName));
                                soapMessage.Append("\"");
                            }

                            namespaceForChild = clonedNamespaces.GetNamespace(elementNamespaceName);
                        }

                        soapMessage.Append(">");

                        // The child call gets the current namespace as its schema namespace and
                        // the bare type name as its filter. It also gets a copy of the
                        // declared-namespace set, so declarations made deeper in the tree stay out
                        // of this level's set.
                        innerCount = AddChildProperties(soapMessage, indent + 3, currentNamespace, schemaType, types, namespaceForChild, elementtype, new HashSet<string>(parentNamespacesAlreadyDefined.ToList()), clonedNamespaces, ref formQualified);
                    }
                    else
                    {
                        // Leaf element: only the element's own form attribute and the running
                        // elementFormDefault decide whether xmlns="" is added.
                        if (!IsElementFormQualified(element, formQualified))
                        {
                            soapMessage.Append(" xmlns=\"\"");
                        }
                        soapMessage.Append(">");
                    }

                    // When the child call wrote elements, the closing tag goes on its own line at
                    // this element's indent. innerCount is then cleared for the next sibling.
                    if (innerCount >= 1)
                    {
                        soapMessage.Append("\r\n");
                        soapMessage.Append(new string(' ', indent));
                        innerCount = 0;
                    }

                    soapMessage.Append("</");
                    if (!string.IsNullOrEmpty(namespaces.GetNamespaceShortcut(currentNamespace)))
                    {
                        soapMessage.Append(namespaces.GetNamespaceShortcut(currentNamespace));
                        soapMessage.Append(":");
                    }

                    soapMessage.Append(elementName);

                    soapMessage.Append(">");
                }
            }
        }

        return count;

    }

    /// <summary>
    /// For a node with a type attribute, looks among the children of its parent, normally the
    /// enclosing schema, for nodes named localName whose name attribute matches the bare type name
    /// case-insensitively. For example, element type="tns:OrderType" finds complexType
    /// name="OrderType". For a node without one, returns its direct children named localName,
    /// ignoring case.
    /// </summary>
    private List<XmlNode> GetChildNodes(XmlNode parentNode, string localName)
    {
        List<XmlNode> parentElements = new List<XmlNode>();

        string typeName = GetAttributByName(parentNode, "type", false);
        if (!string.IsNullOrEmpty(typeName))
        {
            string typeNameWithoutNamespace = typeName;
            if (typeNameWithoutNamespace.Contains(":"))
            {
                typeNameWithoutNamespace = typeNameWithoutNamespace.Substring(typeNameWithoutNamespace.IndexOf(":", StringComparison.Ordinal) + 1);
            }

            foreach (XmlNode xmlNode in parentNode.ParentNode.ChildNodes)
            {
                if (xmlNode.LocalName == localName && string.Equals(GetAttributByName(xmlNode, "name", false), typeNameWithoutNamespace, StringComparison.OrdinalIgnoreCase))
                {
                    parentElements.Add(xmlNode);
                }
            }
        }
        else
        {
            foreach (XmlNode xmlNode in parentNode.ChildNodes)
            {
                if (string.Equals(xmlNode.LocalName, localName, StringComparison.OrdinalIgnoreCase))
                {
                    parentElements.Add(xmlNode);
                }
            }
        }

        return parentElements;
    }

    /// <summary>
    /// Flattens a complex type into its property elements: xs:element children of each xs:sequence,
    /// plus, for complexContent extensions, the base type's elements followed by the extension's
    /// own sequence. Elements under other compositors such as xs:all or xs:choice are not
    /// collected. Named types are cached together with their namespace state; anonymous types are
    /// rebuilt on every call.
    /// </summary>
    private List<XmlNode> GetAllPropertyElements(XmlNode complexType, Namespaces namespaces, XmlNode operationElement)
    {
        string name = GetAttributByName(complexType, "name", false);
        if (name != "" && complexTypes.ContainsKey(name))
        {
            // UseThese makes the caller's Namespaces share the cached object's dictionaries
            // instead of copying them, so later prefix changes affect both.
            namespaces.UseThese(complexTypesNamespaces[name]);
            return complexTypes[name];
        }

        List<XmlNode> propertyElements = new List<XmlNode>();

        foreach (XmlNode node in complexType.ChildNodes)
        {
            if (node.LocalName == "sequence")
            {
                foreach (XmlNode node2 in node.ChildNodes)
                {
                    if (node2.LocalName == "element")
                    {
                        namespaces.GetNamespaces(node2);
                        propertyElements.Add(node2);
                    }
                }
            }

            if (string.Equals(node.LocalName, "complexcontent", StringComparison.OrdinalIgnoreCase))
            {
                foreach (XmlNode node2 in node.ChildNodes)
                {
                    if (node2.LocalName == "extension")
                    {
                        string namespaceName = "";
                        string extensiontype = GetAttributByName(node2, "base", false);
                        if (extensiontype.Contains(":"))
                        {
                            namespaceName = extensiontype.Substring(0, extensiontype.IndexOf(":", StringComparison.Ordinal));
                            extensiontype = extensiontype.Substring(namespaceName.Length + 1);
                        }

                        // Base type elements are added before the derived type's own, following
                        // the order of an XSD extension. The extension node is then passed back
                        // into this method so its inner sequence is read.
                        propertyElements.AddRange(GetAllPropertiesFromExtensions(operationElement, extensiontype, namespaces));
                        propertyElements.AddRange(GetAllPropertyElements(node2, namespaces, operationElement));
                    }
                }
            }
        }

        if (name != "")
        {
            complexTypesNamespaces[name] = namespaces;
            complexTypes[name] = propertyElements;
        }

        return propertyElements;
    }

    /// <summary>
    /// Looks for the base type only among the direct complexType children of operationElement. For
    /// a named type, that is the schema node, so base types in the same schema are found. Results
    /// are cached by bare type name; an empty name matches the first complexType.
    /// </summary>
    private IEnumerable<XmlNode> GetAllPropertiesFromExtensions(XmlNode operationElement, string type, Namespaces namespaces)
    {
        if (extensionElements.ContainsKey(type))return extensionElements[type];
        XmlNode complexType = null;
        foreach (XmlNode node in operationElement.ChildNodes)
        {
            if (string.Equals(node.LocalName, "complextype", StringComparison.OrdinalIgnoreCase))
            {
                complexType = node;

                string name = GetAttributByName(complexType, "name", false);
                if (type == name || type == "")
                {
                    namespaces = namespaces.GetNamespaces(node);
                    extensionElements[type] = GetAllPropertyElements(complexType, namespaces, operationElement);
                    return extensionElements[type];
                }
            }
        }

        // A base that cannot be found is cached as empty, so later lookups return at once and
        // contribute no elements.
        extensionElements[type] = new List<XmlNode>();

        return new List<XmlNode>();
    }

    private string GetAttributByName(XmlNode element, string name)
    {
        return GetAttributByName(element, name, true);
    }

    /// <summary>
    /// Matches attribute names case-insensitively after removing any prefix from both sides, so
    /// "name" also matches "wsdl:Name". A null element counts as not found. When mustFind is set, a
    /// missing attribute throws; otherwise it comes back as an empty string.
    /// </summary>
    private string GetAttributByName(XmlNode element, string name, bool mustFind)
    {
        name = RemoveNamespace(name);
        if (element != null)
        {
            foreach (XmlNode attribute in element.Attributes)
            {
                if (string.Equals(RemoveNamespace(attribute.Name), name, StringComparison.OrdinalIgnoreCase))
                {
                    return attribute.Value;
                }
            }
        }

        if (mustFind)
        {
            throw new Exception("Couldn't find attribute '" + name + "'");
        }

        return "";
    }

    /// <summary>
    /// Returns the schema node that declares types for schemaNamespace, not the type node itself.
    /// The cache key concatenates namespace and type name, for example "urn:orders" + "Address".
    /// GetNamespaces changes the passed Namespaces in place, so the caller's clone receives the
    /// schema's xmlns mappings.
    /// </summary>
    private XmlNode GetSchemaElement(string elementName, string schemaNamespace, List<XmlNode> types, Namespaces namespaces, ref bool formQualified)
    {
        string fullElementName = schemaNamespace + elementName;

        if (Elements.ContainsKey(fullElementName))
        {
            namespaces = namespaces.GetNamespaces(Elements[fullElementName]);

            return Elements[fullElementName];
        }

        XmlNode schema = null;
        foreach (XmlNode type in types)
        {
            if (type.LocalName == "schema")
            {
                schema = type;

                // May replace the schema with one loaded from an xs:import or xs:include whose
                // namespace matches, or from any include.
                schema = GetImportedSchema(schemaNamespace, schema, namespaces, ref formQualified);

                if (IsCorrectNamespace(schema, schemaNamespace))
                {
                    // A matching schema without complex types yields null without being cached,
                    // and the caller then writes a leaf element.
                    if (!DoesSchemaHaveAnyComplexTypes(schema))
                    {
                        return null;
                    }

                    Elements[fullElementName] = schema;
                    namespaces = namespaces.GetNamespaces(type);
                    return schema;
                }
            }
        }

        // Throws only when types holds no schema node at all. Otherwise null means no schema
        // matched the namespace.
        if (schema == null) throw new Exception("schema section missing in WSDL");

        return null;
    }

    /// <summary>
    /// Only direct children of the schema are checked, and the local name has to be exactly
    /// complexType.
    /// </summary>
    private bool DoesSchemaHaveAnyComplexTypes(XmlNode schema)
    {
        foreach (XmlNode node in schema.ChildNodes)
        {
            if (node.LocalName == "complexType")
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Finds a top-level xs:element by exact name in a schema whose targetNamespace equals
    /// schemaNamespace, following imports and includes. formQualified is updated from each schema
    /// visited, matching or not. A warning is logged when a matching schema has no element children
    /// at all; otherwise the search continues with the next schema and ends with null.
    /// </summary>
    private XmlNode GetOperationElement(string elementName, string schemaNamespace, List<XmlNode> types, Namespaces namespaces, ref bool formQualified)
    {
        string fullElementName = schemaNamespace + elementName;

        if (Elements.ContainsKey(fullElementName))
        {
            return Elements[fullElementName];
        }

        XmlNode schema = null;
        foreach (XmlNode type in types)
        {
            if (type.LocalName == "schema")
            {
                schema = type;

                formQualified = SetFormQualified(schema, formQualified);

                schema = GetImportedSchema(schemaNamespace, schema, namespaces, ref formQualified);

                if (IsCorrectNamespace(schema, schemaNamespace))
                {
                    namespaces = namespaces.GetNamespaces(type);

                    XmlNode element = null;
                    foreach (XmlNode node in schema.ChildNodes)
                    {
                        if (node.LocalName == "element")
                        {
                            element = node;
                            foreach (XmlNode attribute in element.Attributes)
                            {
                                if (attribute.LocalName == "name" && attribute.Value == elementName)
                                {
                                    Elements[fullElementName] = element;
                                    namespaces = namespaces.GetNamespaces(node);
                                    return element;
                                }
                            }
                        }
                    }

                    if (element == null)
                    {
                        Log.Instance.Warn("element section missing in WSDL '" + elementName + "'");
                    }
                }
            }
        }

        if (schema == null) throw new Exception("schema section missing in WSDL");

        return null;
    }

    /// <summary>
    /// Applies a schema's elementFormDefault. Exactly "qualified" gives true and exactly
    /// "unqualified" gives false; a missing or different value keeps the current setting.
    /// </summary>
    private bool SetFormQualified(XmlNode schema, bool currentformQualified)
    {
        if (schema != null)
        {
            string elementFormDefault = GetAttributByName(schema, "elementFormDefault", false);
            if (elementFormDefault == "qualified")
            {
                currentformQualified = true;
            }
            else if (elementFormDefault == "unqualified")
            {
                currentformQualified = false;
            }
        }
        return currentformQualified;
    }

    /// <summary>
    /// Applies an element's own form attribute with the same rules, so an element-level setting
    /// overrides the schema default for that element only.
    /// </summary>
    private bool IsElementFormQualified(XmlNode element, bool currentformQualified)
    {
        if (element != null)
        {
            string elementFormDefault = GetAttributByName(element, "form", false);
            if (elementFormDefault == "qualified")
            {
                currentformQualified = true;
            }
            else if (elementFormDefault == "unqualified")
            {
                currentformQualified = false;
            }
        }
        return currentformQualified;
    }


    /// <summary>
    /// Looks through a schema's xs:import and xs:include children that have a schemaLocation
    /// (imports also need a namespace) and loads each referenced document once. An import whose
    /// namespace equals schemaNamespace, or any include, replaces the schema with the root schema
    /// element of the loaded document, and the last one of these wins. The result is cached, and
    /// formQualified is updated from the schema that is returned.
    /// </summary>
    private XmlNode GetImportedSchema(string schemaNamespace, XmlNode schema, Namespaces namespaces, ref bool formQualified)
    {
        string importedSchemaNamespace = GetAttributByName(schema, "targetNamespace", false);
            
        // For wanted namespace "urn:a" and a schema whose targetNamespace is "urn:b", the key is
        // "urn:aurn:b".
        string fullImportedSchemaKey = schemaNamespace + importedSchemaNamespace;

        if (Schemas.ContainsKey(fullImportedSchemaKey))
        {
            formQualified = SetFormQualified(Schemas[fullImportedSchemaKey], formQualified);
            return Schemas[fullImportedSchemaKey];
        }

        if (!SchemasImports.ContainsKey(fullImportedSchemaKey))
        {
            List<XmlNode> possibleSchemaImports = new List<XmlNode>();
            foreach (XmlNode node in schema.ChildNodes)
            {
                if (node.LocalName == "import" || node.LocalName == "include")
                {
                    string nameSpace = "";
                    string fileName = "";
                    foreach (XmlNode attribute in node.Attributes)
                    {
                        if (string.Equals(attribute.LocalName, "schemalocation", StringComparison.OrdinalIgnoreCase))
                        {
                            fileName = attribute.Value;
                        }

                        if (attribute.LocalName == "namespace")
                        {
                            nameSpace = attribute.Value;
                        }
                    }

                    if (nameSpace != "" || node.LocalName == "include")
                    {
                        if (fileName != "")
                        {
                            possibleSchemaImports.Add(node);
                        }
                    }
                }
            }

            SchemasImports[fullImportedSchemaKey] = possibleSchemaImports;
        }

        foreach (XmlNode node in SchemasImports[fullImportedSchemaKey])
        {
            if (node.LocalName == "import" || node.LocalName == "include")
            {
                string nameSpace = "";
                string fileName = "";
                foreach (XmlNode attribute in node.Attributes)
                {
                    if (string.Equals(attribute.LocalName, "schemalocation", StringComparison.OrdinalIgnoreCase))
                    {
                        fileName = attribute.Value;
                    }

                    if (attribute.LocalName == "namespace")
                    {
                        nameSpace = attribute.Value;
                    }
                }

                if (nameSpace != "" || node.LocalName == "include")
                {
                    if (fileName != "")
                    {
                        // Every listed import is downloaded here, even one whose namespace does
                        // not match. Includes are keyed by resolved location because they do not
                        // carry a namespace of their own.
                        fileName = ResolveSchemaLocation(fileName);
                        string importKey = node.LocalName == "include" ? fileName : nameSpace;
                        if (!Imports.ContainsKey(importKey))
                        {
                            XmlDocument doc = new XmlDocument();
                            LoadWsdl(doc, fileName);
                            Imports[importKey] = doc;
                        }

                        if (nameSpace == schemaNamespace || node.LocalName == "include")
                        {
                            // Only the loaded document's direct children are checked, so the
                            // xs:schema has to be the root element.
                            foreach (XmlNode importedNode in Imports[importKey].ChildNodes)
                            {
                                if (importedNode.LocalName == "schema")
                                {
                                    schema = importedNode;
                                    namespaces = namespaces.GetNamespaces(schema);
                                }
                            }

                            if (schema == null) throw new Exception("schema section missing in WSDL imported wsdl");
                        }
                    }
                }
            }
        }

        Schemas[fullImportedSchemaKey] = schema;

        formQualified = SetFormQualified(schema, formQualified);

        return schema;
    }

    /// <summary>
    /// The attribute name is compared case-insensitively, but the namespace value has to match
    /// exactly.
    /// </summary>
    private bool IsCorrectNamespace(XmlNode schema, string schemaNamespace)
    {
        foreach (XmlNode attribute in schema.Attributes)
        {
            if (string.Equals(attribute.LocalName, "targetnamespace", StringComparison.OrdinalIgnoreCase) && attribute.Value == schemaNamespace)
            {
                return true;
            }
        }

        return false;
    }

    private string ResolveSchemaLocation(string location)
    {
        if (File.Exists(location) || Uri.TryCreate(location, UriKind.Absolute, out _))
            return location;
        if (Uri.TryCreate(Wsdl, UriKind.Absolute, out Uri baseUri) && !baseUri.IsFile)
            return new Uri(baseUri, location).AbsoluteUri;
        return location;
    }

    /// <summary>
    /// Loads XML into doc: a URL is downloaded as a string through the certificate-capable web
    /// client, using the timeout, proxy and optional credentials, and then parsed; an existing file
    /// is read directly. Known WebException causes are detected from the inner exception's message
    /// text and rethrown with guidance. Other exceptions, such as XML parse errors, pass through
    /// unchanged.
    /// </summary>
    private void LoadWsdl(XmlDocument doc, string path)
    {
        try
        {
            if (PathIsUrl(path))
            {
                string file;
                WebClientSupportingCertificates webClient = new WebClientSupportingCertificates(TimeoutSeconds * 1000, UseAuthenticationCertificate, AuthenticationCertificateThumbprint, PreAuthenticate);
                using (webClient)
                {
                    WebClientSupportingCertificates.SetWebClientProxy(webClient, UseProxy, ProxyAddress, ProxyUserName, ProxyPassword);
                    if (Authentication)
                    {
                        webClient.Credentials = new NetworkCredential(UserName, Password);
                    }

                    // This static flag is set only for the duration of the download. The finally
                    // block clears it again on every path, including when the download throws.
                    CertificateValidator.WarnAboutInvalidCertificates = true;
                    file = webClient.DownloadString(path);
                }

                doc.LoadXml(file);
            }
            else
            {
                doc.Load(path);
            }
        }
        catch (System.Net.WebException webException)
            when (webException.InnerException != null
                && webException.InnerException.Message.Contains("An existing connection was forcibly closed by the remote host")
                && path.ToLower().StartsWith("https", StringComparison.Ordinal))
        {
            throw new WebException("Could not open the wsdl file at '" + path + "'.  Has the ssl certificate been bound to the specified port on the remote computer?", webException);
        }
        catch (System.Net.WebException webException)
            when (webException.InnerException != null
                && webException.InnerException.Message.Contains("The remote certificate is invalid according to the validation procedure.")
                && path.ToLower().StartsWith("https", StringComparison.Ordinal))
        {
            throw new WebException("Could not open the wsdl file at '" + path + "'.  Has the Certificate imported into the certificate store on the remote computer. Double click the certificate file to import. Make sure it is imported to Local Machine under the Personal store. Also try pasting the URL into a browser for a further description - maybe the certificate has expired?\r\nThe remote certificate is invalid according to the validation procedure", webException);
        }
        catch(WebException webException) when(webException.InnerException != null && webException.InnerException.Message.Contains("No connection could be made because the target machine actively refused it"))
        {
            throw new WebException($"Could not open the wsdl file at '{path}'." +
                                   $"\r\r{webException.InnerException.Message}\r\n\r\n" +
                                   $"Is the receiver running?",
                webException);
        }
        catch (System.Net.WebException webException) when (webException.InnerException != null)
        {
            throw new Exception("Could not open the wsdl file at '" + path + "'.  " + webException.InnerException.Message, webException);
        }
        catch (WebException webException)
        {
            throw new Exception("Could not open the wsdl file at '" + path + "'.  " + webException.Message, webException);
        }
        finally
        {
            CertificateValidator.WarnAboutInvalidCertificates = false;
        }
    }

    public string GetWsdlAddress(string location)
    {
        if (!location.EndsWith(".xml", StringComparison.Ordinal) && !location.Contains("?"))
        {
            XmlDocument xmlDocument = new XmlDocument();
            string newAddress = location + "?wsdl";
            if (!newAddress.StartsWith("http", StringComparison.InvariantCultureIgnoreCase))
            {
                newAddress = location;
            }

            LoadWsdl(xmlDocument, newAddress);
            if (xmlDocument.HasChildNodes)
            {
                return newAddress;
            }

            throw new Exception("Couldn't find WSDL address at " + location + "\r\nPlease change the server address to point to a valid wsdl address, or enter the server address and select manual configuration.");
        }

        return location;
    }

    /// <summary>
    /// An existing file is not treated as a URL. Any other string counts as a URL when the Uri
    /// constructor accepts it; a string it cannot parse makes it throw UriFormatException, which is
    /// passed on to the caller.
    /// </summary>
    private bool PathIsUrl(string path)
    {
        if (File.Exists(path))
            return false;

        try
        {
            Uri uri = new Uri(path);
            return true;
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Keeps two maps: the source prefix to URI mappings read from xmlns attributes
    /// (NamespacesShortcutKey), and the URI to output prefix mappings used when writing
    /// (ReverseNamespaces). URIs are recorded in the second map with a placeholder until a prefix
    /// is first requested.
    /// </summary>
    class Namespaces
    {
        /// <summary>
        /// Static, so every instance shares it. The targetNamespace constructor resets it to zero,
        /// which makes each new envelope's generated prefixes start again at "a".
        /// </summary>
        private static int nameSpaceCounter;
        private Dictionary<string, string> ReverseNamespaces = new Dictionary<string, string>();
        private Dictionary<string, string> NamespacesShortcutKey = new Dictionary<string, string>();
        private string DefaultNamespace;

        public Namespaces()
        {
        }

        public Namespaces(string targetNamespace)
        {
            // The target namespace is mapped to an empty prefix, which makes GetNamespaceShortcut
            // return "" for it and leave its elements unprefixed.
            ReverseNamespaces[targetNamespace] = "";
            nameSpaceCounter = 0;
        }

        /// <summary>
        /// Resolves a source prefix to its URI, and an empty prefix to the default namespace once
        /// one has been seen. If no prefixed declarations are recorded, any prefix resolves to an
        /// empty string; otherwise an unknown prefix throws.
        /// </summary>
        public string GetNamespace(string shortcut)
        {
            if (NamespacesShortcutKey.ContainsKey(shortcut))
            {
                return NamespacesShortcutKey[shortcut];
            }

            if (shortcut == "" && DefaultNamespace != null)
            {
                return DefaultNamespace;
            }

            if (NamespacesShortcutKey.Count == 0)
            {
                return "";
            }

            throw new Exception("could find namespace for " + shortcut);
        }

        /// <summary>
        /// The first time a URI marked with the placeholder is requested, it is given the next
        /// letter: the counter value 1 plus 96 is the character code of "a", then 2 gives "b". A
        /// URI that was never recorded throws.
        /// </summary>
        public string GetNamespaceShortcut(string ns)
        {
            if (ReverseNamespaces.ContainsKey(ns))
            {
                if (ReverseNamespaces[ns] == "NamespaceShortcutNotYetDefined")
                {
                    nameSpaceCounter++;
                    char ch = (char)(nameSpaceCounter + 96);
                    ReverseNamespaces[ns] = ch.ToString();
                }

                return ReverseNamespaces[ns];
            }

            throw new Exception("could find namespace shortcut for " + ns);
        }

        /// <summary>
        /// Copies the xmlns:prefix and xmlns declarations on the node into this instance,
        /// overwriting earlier mappings for the same prefix, and returns this same instance.
        /// Callers that reassign the result therefore still hold the changed object.
        /// </summary>
        public Namespaces GetNamespaces(XmlNode element)
        {
            Namespaces namespaces = this;

            foreach (XmlNode attribute in element.Attributes)
            {
                if (attribute.Name.StartsWith("xmlns:", StringComparison.Ordinal))
                {
                    int index = attribute.Name.IndexOf(":", StringComparison.Ordinal);
                    string name = attribute.Name.Substring(index + 1);

                    namespaces.NamespacesShortcutKey[name] = attribute.Value;

                    if (!namespaces.ReverseNamespaces.ContainsKey(attribute.Value))
                    {
                        namespaces.ReverseNamespaces[attribute.Value] = "NamespaceShortcutNotYetDefined";
                    }
                }
                else if (attribute.Name == "xmlns")
                {
                    namespaces.DefaultNamespace = attribute.Value;
                    if (!namespaces.ReverseNamespaces.ContainsKey(attribute.Value))
                    {
                        namespaces.ReverseNamespaces[attribute.Value] = "NamespaceShortcutNotYetDefined";
                    }
                }
            }

            return namespaces;
        }

        /// <summary>
        /// Copies the prefix map so a child scope can add or override prefixes without touching its
        /// parent. ReverseNamespaces is shared by reference, so output prefixes assigned anywhere
        /// stay the same across the whole message.
        /// </summary>
        public Namespaces Clone()
        {
            return new Namespaces()
            {
                ReverseNamespaces = ReverseNamespaces,
                DefaultNamespace = DefaultNamespace,
                NamespacesShortcutKey = new Dictionary<string, string>(NamespacesShortcutKey)
            };
        }

        /// <summary>
        /// Takes over the other instance's dictionaries by reference, so the two instances stay
        /// linked from then on.
        /// </summary>
        internal void UseThese(Namespaces namespaces)
        {
            ReverseNamespaces = namespaces.ReverseNamespaces;
            DefaultNamespace = namespaces.DefaultNamespace;
            NamespacesShortcutKey = namespaces.NamespacesShortcutKey;
        }
    }
}
