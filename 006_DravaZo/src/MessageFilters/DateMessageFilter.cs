/*
 * Filters on a date held in a message. The filter's own date is kept as an ISO 8601 string in
 * Value and read through DateValue, and the two Compare overloads test a text or a message part
 * against it. Some comparers use that date (greater, less, equal and the inclusive forms), while
 * others ignore it (present in message, empty, invalid date). Helpers.Invert applies the Not flag
 * to each result, and Validate rejects a value-using comparer whose date is unset.
 */
using DravaZo.Functions;
using DravaZo.Integrations;
using System;

namespace DravaZo.MessageFilters
{
    [Serializable]
    public class DateMessageFilter : MessageFilter
    {
        /// <summary>
        /// For HL7V2 sources a slash, a hyphen or a T in either case marks the text invalid at
        /// once; otherwise the text is invalid when the ISO 8601 helper hands back the "x" passed
        /// to it as a fallback.
        /// </summary>
        private bool IsInvalidHl7DateQuickCheck(string value)
        {
            // Reject common separators immediately (cheap)
            if (FromType == DravaZo.Functions.MessageTypes.HL7V2)
            {
                if (value.IndexOf('/') >= 0 ||
                    value.IndexOf('-') >= 0 ||
                    value.IndexOf('T') >= 0 ||
                    value.IndexOf('t') >= 0)
                    return true;// Invalid
            }

            return Helpers.ParseISO8601StringToString(value, "x") == "x";
        }

        [DravaZo.Integrations.AiIgnore]
        public override string CriteriaText
        {
            // The three comparers that ignore Value get fixed wording; the others join the
            // comparer's description with the formatted date, or with "Not Set" when Value is
            // null.
            get
            {
                if (Comparer == DateMessageFilterComparers.Empty)
                    return "empty";
                if (Comparer == DateMessageFilterComparers.InMessage)
                    return "in messsage";
                if (Comparer == DateMessageFilterComparers.InvalidDate)
                    return "invalid date";

                return Helpers.GetEnumDescription(Comparer) + " " + (Value != null ? Helpers.ParseISO8601StringToString(Value.ToString()) : "Not Set");
            }
        }

        public string FullDateTime
        {
            get
            {
                // Uses the current culture's full date and time pattern, so the text differs from
                // machine to machine; an unset Value shows DateTime.MinValue.
                var systemDateTimePattern = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.FullDateTimePattern;

                return string.Format("{0:" + systemDateTimePattern + "}", DateValue);
            }
        }

        public override string ToString()
        {
            return Path + " " + CriteriaText;
        }

        public DateMessageFilterComparers Comparer { get; set; }

        /// <summary>
        /// True only for the five comparisons against DateValue.
        /// </summary>
        public override bool ComparerUsesValue() => Comparer switch
        {
            DateMessageFilterComparers.GreaterThan => true,
            DateMessageFilterComparers.GreaterThanOrEqualTo => true,
            DateMessageFilterComparers.Equals => true,
            DateMessageFilterComparers.LessThan => true,
            DateMessageFilterComparers.LessThanOrEqualTo => true,
            _ => false,
        };

        public override bool Compare(string valueText)
        {
            // A missing value can match only under InMessage, where the result is false before
            // Not; every other comparer answers false, whatever Not is.
            if (valueText == null)
            {
                if (Comparer == DateMessageFilterComparers.InMessage)
                {
                    return Helpers.Invert(false, Not);
                }

                return false;
            }

            if (Comparer == DateMessageFilterComparers.InMessage)
            {
                return Helpers.Invert(true, Not);
            }

            var value = valueText;


            // Empty is tested before the emptiness guard, so it is the only comparer an empty text
            // can satisfy; an empty text or two quote marks makes every later comparer false, even
            // with Not set.
            if (Comparer == DateMessageFilterComparers.Empty)
            {
                return Helpers.Invert(value.ToString() == "", Not);
            }
            else if (value.ToString() == "" || value.ToString() == "\"\"")  // Else if invalid
            {
                return false;
            }

            // The operands are written with DateValue first, so each test reads from the message's
            // side: GreaterThan holds when the message date is later than the filter date, written
            // as DateValue < parsed date.
            switch (Comparer)
            {
                case DateMessageFilterComparers.Equals:
                    return Helpers.Invert(DateValue == Helpers.ParseISO8601String(value.ToString()), Not);
                case DateMessageFilterComparers.GreaterThan:
                    return Helpers.Invert(DateValue < Helpers.ParseISO8601String(value.ToString()), Not);
                case DateMessageFilterComparers.GreaterThanOrEqualTo:
                    return Helpers.Invert(DateValue <= Helpers.ParseISO8601String(value.ToString()), Not);
                case DateMessageFilterComparers.LessThan:
                    return Helpers.Invert(DateValue > Helpers.ParseISO8601String(value.ToString()), Not);
                case DateMessageFilterComparers.LessThanOrEqualTo:
                    return Helpers.Invert(DateValue >= Helpers.ParseISO8601String(value.ToString()), Not);
                case DateMessageFilterComparers.InvalidDate:
                    return Helpers.Invert(IsInvalidHl7DateQuickCheck(value.ToString()), Not);
                // Any comparer not handled above returns true without Not being applied.
                default:
                    return true;
            }
        }

        /// <summary>
        /// Follows the same steps as Compare(string) on the part's text, except that text reaching
        /// the date tests for which ContainsVariable is true is not compared and gives false,
        /// whatever Not is.
        /// </summary>
        public override bool Compare(BasePart part)
        {
            if (part == null)
            {
                if (Comparer == DateMessageFilterComparers.InMessage)
                {
                    return Helpers.Invert(false, Not);
                }

                return false;
            }

            if (Comparer == DateMessageFilterComparers.InMessage)
            {
                return Helpers.Invert(true, Not);
            }

            var value = part.Text;


            if (Comparer == DateMessageFilterComparers.Empty)
            {
                return Helpers.Invert(value.ToString() == "", Not);
            }
            else if (value.ToString() == "" || value.ToString() == "\"\"")  // Else if invalid
            {
                return false;
            }

            var _value = part.Text;
            if (!ContainsVariable(_value))
            {
                switch (Comparer)
                {
                    case DateMessageFilterComparers.Equals:
                        return Helpers.Invert(DateValue == Helpers.ParseISO8601String(value.ToString()), Not);
                    case DateMessageFilterComparers.GreaterThan:
                        return Helpers.Invert(DateValue < Helpers.ParseISO8601String(value.ToString()), Not);
                    case DateMessageFilterComparers.GreaterThanOrEqualTo:
                        return Helpers.Invert(DateValue <= Helpers.ParseISO8601String(value.ToString()), Not);
                    case DateMessageFilterComparers.LessThan:
                        return Helpers.Invert(DateValue > Helpers.ParseISO8601String(value.ToString()), Not);
                    case DateMessageFilterComparers.LessThanOrEqualTo:
                        return Helpers.Invert(DateValue >= Helpers.ParseISO8601String(value.ToString()), Not);
                    case DateMessageFilterComparers.InvalidDate:
                        return Helpers.Invert(IsInvalidHl7DateQuickCheck(value.ToString()), Not);
                    default:
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// DateTime.MinValue stands for no date, and Validate relies on it. Setting the property
        /// stores an ISO 8601 string in Value, so reading it back parses that string again.
        /// </summary>
        public DateTime DateValue
        {
            get
            {
                if (Value == null) return DateTime.MinValue;
                return Helpers.ParseISO8601String(Value != null ? Value.ToString() : "");
            }
            set
            {
                Value = Helpers.GetIso8601String(value);
            }
        }

        public override void Validate()
        {
            base.Validate();

            // A value-using comparer is marked invalid when the base check passed but DateValue is
            // still DateTime.MinValue.
            if ((IsValid)
                && (Comparer != DateMessageFilterComparers.InvalidDate)
                && (Comparer != DateMessageFilterComparers.Empty)
                && (Comparer != DateMessageFilterComparers.InMessage)
                && (DateValue == DateTime.MinValue))
            {
                IsValid = false;
            }

        }
    }
}
