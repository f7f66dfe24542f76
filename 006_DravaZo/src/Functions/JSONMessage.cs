/*
 * Holds a JSON message body as a Json.NET token tree and reads or writes parts of it by path.
 * Paths either go straight to Json.NET's SelectToken with a "newtonsoft:" prefix, or are
 * slash-separated names with optional 1-based [n] indexes. The first segment is matched against
 * the root, and GetChildNodeByPathSegment steps through each later one. Value getters swallow and
 * log lookup errors and return an empty string. Setters replace tokens in place;
 * SetStructureAtPath re-parses the whole tree afterwards.
 */
using DravaZo.Functions.Settings;
using DravaZo.Integrations;
using DravaZo.Workflow.MessageTypeOptions;
using Newtonsoft.Json.Linq;
using System;

namespace DravaZo.Functions
{
    public class JSONMessage : FunctionMessage, IMessage, IJsonMessage
    {
        /// <summary>
        /// The whole message; SetText replaces it and SetStructureAtPath rebuilds it, so any token
        /// taken from it earlier may no longer belong to the current tree.
        /// </summary>
        private JToken doc;

        public JSONMessage(string text, IMessageTypeOptions messageTypeOptions) : base(text, messageTypeOptions)
        {
            SetText(text);
        }

        /// <summary>
        /// Empty text becomes an empty JSON object. Text that starts with "${" is kept as one
        /// string value without being parsed, and anything else must be valid JSON.
        /// </summary>
        protected override void SetText(string text)
        {
            if (String.IsNullOrEmpty(text))
            {
                doc = new JObject();
            }
            else
            {
                if (text.StartsWith("${"))
                {
                    doc = new JValue(text);
                }
                else
                {
                    try
                    {
                        doc = JToken.Parse(text);
                    }
                    catch (Newtonsoft.Json.JsonReaderException ex)
                    {
                        // When the bad text holds "${", the parse error is wrapped with advice
                        // about variable placement and keeps the original as inner exception.
                        // Otherwise the parser's exception is rethrown unchanged.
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
                }
            }
        }

        void IMessage.SetText(string text)
        { SetText(text); }

        public override bool IsWellFormed
        { get { return true; } }

        public override string Text
        {
            get {
                var str = doc.ToString();
                // An empty object reads back as "", so an empty message written through SetText
                // round-trips as empty text.
                if (str == "{}")
                    return "";
                return str; 
            }
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        /// <summary>
        /// This message type builds no accept, error or reject replies; each of these overrides
        /// returns null.
        /// </summary>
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

        private JToken GetNodeByPath(string path)
        {
            return GetNodeByPath(path, doc);
        }

        /// <summary>
        /// Example: for {"a":{"b":[10,20]}} the path "a/b[2]" resolves "a" to the inner object,
        /// then "b[2]" to 20. Name matches ignore case and the first match wins. Any step that
        /// finds nothing makes the whole result null.
        /// </summary>
        public static JToken GetNodeByPath(string path, JToken rootNode)
        {
            if (path.StartsWith("newtonsoft:", StringComparison.Ordinal))
            {
                // Everything after the prefix is handed to SelectToken, so "newtonsoft:$.a.b[1]"
                // uses Json.NET's own 0-based path syntax.
                return rootNode.SelectToken(path.Substring("newtonsoft:".Length));
            }
            else
            {
                JToken currentNode = null;

                var pathSegments = path.Split('/');

                for (int i = 0; i < pathSegments.Length; i++)
                {
                    // currentNode is null only before the first segment succeeds, because a null
                    // after any step returns at once below.
                    if (currentNode == null) //First in the chain
                    {
                        if (rootNode is JObject)
                        {
                            var indexOfSquareBraces = pathSegments[i].IndexOf("[", StringComparison.Ordinal);
                            foreach (JProperty node in (rootNode as JObject).Properties())
                            {
                                // With an index in the first segment, only the name before "[" is
                                // compared with the property. The property itself is then passed
                                // on so the child lookup can apply the index to its array.
                                if (indexOfSquareBraces >= 0)
                                {
                                    if (!node.Name.Equals(pathSegments[i].Substring(0, indexOfSquareBraces), StringComparison.InvariantCultureIgnoreCase))
                                        continue;
                                    else
                                    {
                                        currentNode = GetChildNodeByPathSegment(pathSegments[i], node);
                                        break;
                                    }

                                }
                                else
                                {
                                    if (node.Name.Equals(pathSegments[i], StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        currentNode = node.Value;
                                        break;
                                    }
                                }
                            }
                        }
                        else if (rootNode is JArray)
                        {
                            //JavaScript arrays are 0 based, however Soup Messages are 1 based.
                            JArray JSrootArray = rootNode as JArray;
                            // A root array is indexed only by a segment that is exactly "[n]"; any
                            // other first segment selects element 1. For [x,y], "[2]/name" starts
                            // from y. A non-numeric n makes int.Parse throw here.
                            int index = 1;
                            if (pathSegments[i].StartsWith("[", StringComparison.Ordinal) && pathSegments[i].EndsWith("]", StringComparison.Ordinal))
                            {
                                index = int.Parse(pathSegments[i].Substring(1, pathSegments[i].Length - 2));
                            }
                            // An index past the end leaves currentNode null, so the path resolves
                            // to null rather than throwing.
                            if (JSrootArray != null && JSrootArray.Count >= index)
                            {
                                currentNode = JSrootArray[index - 1];
                            }
                        }
                    }
                    else
                    {   //Not the first in the chain
                        currentNode = GetChildNodeByPathSegment(pathSegments[i], currentNode);
                    }

                    if (currentNode == null)
                        return null;
                }

                return currentNode;
            }
        }

        /// <summary>
        /// Resolves one "name" or "name[n]" segment under parentNode, with n 1-based and defaulting
        /// to 1. Children of an object are its properties, and the child of a property is its
        /// value, so both shapes are handled.
        /// </summary>
        private static JToken GetChildNodeByPathSegment(string pathSegment, JToken parentNode)
        {
            try
            {
                int index = 1;
                string name = null;
                var indexOfSquareLeftBraces = pathSegment.IndexOf("[", StringComparison.Ordinal);
                if (indexOfSquareLeftBraces >= 0)
                {
                    indexOfSquareLeftBraces++;
                    var indexOfSquareRightBraces = pathSegment.IndexOf("]", indexOfSquareLeftBraces);
                    // The number between the brackets is parsed and the name taken from before
                    // "["; for "b[2]" that gives index 2 and name "b".
                    index = int.Parse(pathSegment.Substring(indexOfSquareLeftBraces, indexOfSquareRightBraces - indexOfSquareLeftBraces));
                    name = pathSegment.Substring(0, indexOfSquareLeftBraces - 1);

                    //Will return the indexed child of the tag with repeats.  E.g. MSH[2]/MSH.2[2]
                }
                else
                {
                    name = pathSegment;
                }


                foreach (JToken node in parentNode.Children())
                {
                    if (node == null)
                        return null;

                    // Reached when the parent is an array of objects: the first element holding a
                    // property with this name gives its value, and the index is not applied.
                    if (node is JObject)
                    {
                        //Will return the specified child node of a parent node. E.g. MSH[2]/MSH.3/MSH.3.1
                        foreach (JProperty prop in (node as JObject).Properties())
                        {
                            if (prop.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                            {
                                return prop.Value;
                            }
                        }
                    }
                    else if (node is JProperty)
                    {
                        JProperty prop = node as JProperty;

                        if (!prop.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                            continue;

                        // A named property whose value is an array is indexed, so "b[2]" on
                        // [10,20] gives 20. An index past the end skips to the next child instead
                        // of failing.
                        if (prop.Value is JArray)
                        {
                            JArray arr = prop.Value as JArray;

                            if (arr == null || arr.Count < index)
                                continue;

                            return arr[index-1];
                        }
                        else
                        {
                            // For a non-array value the index is ignored, so "name[3]" and "name"
                            // return the same value.
                            return prop.Value;
                        }
                    }
                    else if (node is JArray)
                    {
                        JArray arr = node as JArray;

                        if (arr != null && arr.Count >= index)
                            return arr[index-1];
                        else
                            continue;
                    }
                }
            }
            catch (Exception e)
            {
                // Failures such as a non-numeric index in "b[x]" are rethrown naming the segment,
                // with the original as inner exception.
                throw new Exception($"Could not get value from path segment '{pathSegment}' due to {e.Message}.  Path segments should look like 'ElementName[index]'.", e);
            }

            return null;
        }

        /// <summary>
        /// Returns the token converted to a string, or "" when the path finds nothing or lookup
        /// throws. The exception is logged except during simulation-only runs.
        /// </summary>
        public override string GetValueAtPath(string path)
        {
            try
            {
                var node = GetNodeByPath(path);
                if (node != null)
                {
                    return node.Value<string>();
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

        /// <summary>
        /// Unlike GetValueAtPath, a missing node gives null while a thrown lookup gives "", so
        /// callers can tell the two apart.
        /// </summary>
        public string GetStructureAtPath(string path)
        {
            try
            {
                var node = GetNodeByPath(path);
                if (node == null)
                    return null;

                return node.ToString();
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
                // The value is wrapped as a JSON string token, so "5" is stored as "5" and not the
                // number 5. A path that finds nothing changes nothing.
                node.Replace(JToken.FromObject(fromValue));
            }
        }

        public override void SetStructureAtPath(string path, string value)
        {
            if (doc == null || path == null)
            {
                throw new ArgumentNullException();
            }

            var node = GetNodeByPath(path);
            if (node != null)
            {
                // The raw text goes into the tree unparsed, then the whole document is printed and
                // parsed again. Later path lookups then see the inserted JSON as real tokens, and
                // invalid JSON in value makes that parse throw.
                node.Replace(new JRaw(value));
            }

            doc = JToken.Parse(doc.ToString());
        }

        /// <summary>
        /// Returns each direct child as JSON text, or null for a missing path; children of an
        /// object are its properties, so each entry includes the property name.
        /// </summary>
        public System.Collections.Generic.List<string> GetChildStructuresAtPath(string path)
        {
            var node = GetNodeByPath(path);
            if (node == null)
            {
                return null;
            }
            var list = new System.Collections.Generic.List<string>();
            foreach (var doc in node.Children())
            {
                list.Add(doc.ToString());
            }
            return list;
        }

        /// <summary>
        /// Same walk as GetChildStructuresAtPath but converts each child to a string value.
        /// </summary>
        public System.Collections.Generic.List<string> GetChildValuesAtPath(string path)
        {
            var node = GetNodeByPath(path);
            if (node == null)
            {
                return null;
            }
            var list = new System.Collections.Generic.List<string>();
            foreach (var doc in node.Children())
            {
                list.Add(doc.Value<string>());
            }
            return list;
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
