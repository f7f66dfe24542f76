/*
 * Filters on whether a message is valid. Comparer picks valid or invalid, and
 * CompareMessageValidity turns a validity flag into the filter result and applies Not. Each entry
 * point first works out that flag from text, from a message part or from a workflow's message.
 */
using System;
using DravaZo.Functions;
using DravaZo.Functions.Settings;
using DravaZo.Integrations;

namespace DravaZo.MessageFilters
{
    [Serializable]
    public class ValidMessageFilter : MessageFilter
    {
        [DravaZo.Integrations.AiIgnore]
        public override string CriteriaText
        {
            get
            {
                if (Comparer == ValidMessageFilterComparers.Valid)
                    return "valid message";

                return "invalid message";
            }
        }

        public override string ToString()
        {
            return Path + " " + CriteriaText;
        }

        public ValidMessageFilterComparers Comparer { get; set; }

        /// <summary>
        /// Blank or null text counts as invalid and any other text as valid, unless it parses as a
        /// boolean: "False" gives invalid and "true" gives valid.
        /// </summary>
        public override bool Compare(string valueText)
        {
            bool isValid = !string.IsNullOrWhiteSpace(valueText);
            if (bool.TryParse(valueText, out bool parsedValidity))
            {
                isValid = parsedValidity;
            }

            return CompareMessageValidity(isValid);
        }

        /// <summary>
        /// No message is fetched when FromDirection is variable, which makes validity false; the
        /// value returned is the negation of CompareMessageValidity.
        /// </summary>
        public override bool Process(WorkflowInstance workflowInstance)
        {
            IMessage message = null;

            if (workflowInstance != null && FromDirection != MessageSourceDirection.variable)
            {
                message = workflowInstance.GetMessage(FromSetting, FromDirection);
            }

            bool isValid = GetWorkflowMessageValidity(message);
            return !CompareMessageValidity(isValid);
        }

        public override bool Compare(BasePart part)
        {
            if (part == null)
                return CompareMessageValidity(false);

            return CompareMessageValidity(part.Message.IsValid);
        }

        /// <summary>
        /// Example: Comparer Invalid and an invalid message give true, which Not then flips to
        /// false.
        /// </summary>
        private bool CompareMessageValidity(bool isValid)
        {
            bool result = Comparer == ValidMessageFilterComparers.Invalid ? !isValid : isValid;
            return Helpers.Invert(result, Not);
        }

        /// <summary>
        /// A public bool IsValid property on the message's runtime type decides; without one, a
        /// FunctionMessage answers with IsWellFormed and any other message counts as valid.
        /// </summary>
        private static bool GetWorkflowMessageValidity(IMessage message)
        {
            if (message == null)
                return false;

            var validityProperty = message.GetType().GetProperty("IsValid", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (validityProperty != null && validityProperty.PropertyType == typeof(bool))
            {
                return (bool)validityProperty.GetValue(message);
            }

            return !(message is FunctionMessage functionMessage) || functionMessage.IsWellFormed;
        }

        /// <summary>
        /// This override does not call base.Validate, so no checks run for this filter.
        /// </summary>
        public override void Validate()
        {
        }
    }
}
