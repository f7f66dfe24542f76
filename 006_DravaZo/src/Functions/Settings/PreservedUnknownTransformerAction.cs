/*
 * Stores an action whose runtime type cannot be loaded as a compact JSON string captured at
 * construction, so it can be copied and saved without losing any property. Each read, whether
 * OriginalTypeName, Clone or an error message, parses that string into a new JObject, so no caller
 * can change the stored data. Every execution entry point throws InvalidOperationException naming
 * the recorded type.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DravaZo.Functions.Settings
{
    /// <summary>
    /// Keeps the original JSON of an action whose runtime type is not loaded.
    /// 
    /// This allows a workflow to be opened and saved without discarding action
    /// types from unavailable extensions.
    /// </summary>
    [Serializable]
    public sealed class PreservedUnknownTransformerAction : TransformerAction
    {
        /// <summary>
        /// A string rather than a JObject, so the preserved data cannot change after construction;
        /// Formatting.None removes only whitespace.
        /// </summary>
        private readonly string rawActionJson;

        internal PreservedUnknownTransformerAction(JObject rawAction)
        {
            if (rawAction == null)
            {
                throw new ArgumentNullException(nameof(rawAction));
            }

            rawActionJson = rawAction.ToString(Formatting.None);
        }

        [JsonIgnore]
        public string OriginalTypeName
        {
            get
            {
                // Parses the stored JSON again on every read, so the cost of each read grows with
                // the size of the action.
                JObject rawAction = GetRawActionClone();

                // Only a string "$type" token is used; a missing, null, numeric or object token
                // gives "unknown", so {"$type":5} yields "unknown".
                return rawAction["$type"]?.Type == JTokenType.String
                    ? rawAction["$type"]!.Value<string>() ?? "unknown"
                    : "unknown";
            }
        }

        /// <summary>
        /// DateParseHandling.None keeps strings that look like timestamps as plain strings, so they
        /// are not turned into DateTime values and reformatted when saved.
        /// </summary>
        internal JObject GetRawActionClone()
        {
            using StringReader stringReader = new StringReader(rawActionJson);
            using JsonTextReader jsonReader = new JsonTextReader(stringReader)
            {
                DateParseHandling = DateParseHandling.None
            };

            // Duplicate property names raise an error instead of the last value silently winning,
            // and line info is dropped so the returned tree carries no position data.
            return JObject.Load(
                jsonReader,
                new JsonLoadSettings
                {
                    CommentHandling = CommentHandling.Ignore,
                    DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error,
                    LineInfoHandling = LineInfoHandling.Ignore
                });
        }

        /// <summary>
        /// Prepare, PrepareItteration, Process and SetTheToValue all throw, so a run that reaches
        /// any of them fails at that call instead of silently doing nothing.
        /// </summary>
        public override void Prepare(WorkflowInstance workflowInstance)
        {
            throw CreateUnavailableException();
        }

        public override void PrepareItteration(WorkflowInstance workflowInstance)
        {
            throw CreateUnavailableException();
        }

        public override void Process(WorkflowInstance workflowInstance)
        {
            throw CreateUnavailableException();
        }

        public override void SetTheToValue(WorkflowInstance workflowInstance, string fromValue)
        {
            throw CreateUnavailableException();
        }

        public override ITransformerAction Clone()
        {
            // The copy is built from a new parse, so it has its own JObject tree.
            return new PreservedUnknownTransformerAction(GetRawActionClone());
        }

        [JsonIgnore]
        public override string TransformerName => "Unavailable transformer action";

        public override string ToString()
        {
            return "Unavailable transformer action: " + OriginalTypeName;
        }

        /// <summary>
        /// Reads OriginalTypeName, so building each exception parses the stored JSON once more.
        /// </summary>
        private InvalidOperationException CreateUnavailableException()
        {
            return new InvalidOperationException(
                $"Transformer action '{OriginalTypeName}' cannot execute because its runtime type is unavailable. " +
                "The action has been preserved without loading an extension assembly.");
        }
    }
}
