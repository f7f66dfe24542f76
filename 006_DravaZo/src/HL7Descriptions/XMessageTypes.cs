/*
 * Finds HL7 message type definitions in XML Schema documents provided by an XsdManager and caches
 * the XMessageType objects it builds. GetByName first checks that the messages schema lists the
 * name under its first group's first choice. It then loads that message's own schema through
 * XsdManager.LoadDocument and wraps the matching element. GetAllMessageTypes reads that same list
 * for every referenced name, and GetLoadedMessageTypes returns a copy of only what GetByName has
 * cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace DravaZo.HL7Descriptions
{
    public class XMessageTypes
    {
        /// <summary>
        /// Cache keyed by the caret-free name. Only successful lookups are stored, so an unknown
        /// name is searched again on every call.
        /// </summary>
        Dictionary<string, XMessageType> messageTypes = new Dictionary<string, XMessageType>();
        private List<string> allMessageTypes = new List<string>();

        /// <summary>
        /// XML Schema namespace, needed because group, choice and element are matched as qualified
        /// xs: names.
        /// </summary>
        static XNamespace aw = XNamespace.Get("http://www.w3.org/2001/XMLSchema");
        
        public XMessageTypes(XsdManager xsdManager)
        {
            XsdManager = xsdManager;
        }
        public XsdManager XsdManager { get; set; }
        public XMessageType GetByName(string name)
        {
            // HL7 writes message structures with a caret, e.g. "ADT^A01". The schema refs and file
            // names are matched as "ADT_A01", and the cache uses that key too. A null name throws
            // here.
            name = name.Replace("^", "_");
            if (!messageTypes.ContainsKey(name))
            {
                // The name must appear among the refs listed in the messages schema; only then is
                // its own schema loaded.
                var element = GetElementByName(XsdManager.MessagesRootElement, name);
                if (element == null)
                {
                    return null;
                }
                
                var rootElement = XsdManager.LoadDocument(name);
                if (rootElement != null)
                {
                    var messageType = GetMessageTypeByName(XsdManager, rootElement, name);
                    if (messageType != null)
                    {
                        messageTypes[name] = messageType;
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }
            return messageTypes[name];
        }
        public static XMessageType GetMessageTypeByName(XsdManager xsdManager, XElement rootElement, string name)
        {
            var element = Helper.GetElementByName(rootElement, name);
            if (element != null)
            {
                return new XMessageType(xsdManager, rootElement, element, 0, 0);
            }
            return null;
        }
        public static XElement GetElementByName(XElement rootElement, string name)
        {
            var groupElement = rootElement.Elements(aw + "group").Select(ele => ele).FirstOrDefault();
            if (groupElement != null)
            {
                var choiceElement = groupElement.Elements(aw + "choice").Select(ele => ele).FirstOrDefault();
                if (choiceElement != null)
                {
                    var elementElements = from el in choiceElement.Elements(aw + "element")
                                          where (string)el.Attribute("ref") == name
                                          select el;
                    if (elementElements != null)
                    {
                        return elementElements.FirstOrDefault();

                    }
                }
            }
            return null;
        }
        public List<string> GetAllMessageTypes()
        {
            // Filled on the first call only, but an empty scan leaves Count at zero, so it
            // repeats. Each listed element must carry a ref attribute or Value throws. The cached
            // list itself is returned, so a caller that changes it changes later results.
            if (allMessageTypes.Count == 0)
            {
                var groupElement = XsdManager.MessagesRootElement.Elements(aw + "group").Select(ele => ele).FirstOrDefault();
                if (groupElement != null)
                {
                    var choiceElement = groupElement.Elements(aw + "choice").Select(ele => ele).FirstOrDefault();
                    if (choiceElement != null)
                    {
                        var elementElements = from el in choiceElement.Elements(aw + "element") select el;
                        foreach (var element in elementElements)
                        {
                            allMessageTypes.Add(element.Attribute("ref").Value);
                        }
                    }
                }
            }
            return allMessageTypes;
        }
        

        public List<XMessageType> GetLoadedMessageTypes()
        {
            return messageTypes.Values.ToList();
        }
    }
}
