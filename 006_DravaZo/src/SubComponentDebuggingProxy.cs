/*
 * Supplies a debugger view of a SubComponent with its text, location code and XPart description,
 * or "Unavailable" when there is no XPart.
 */
using System.Diagnostics;

namespace DravaZo
{
    public class SubComponentDebuggingProxy
    {
        /// <summary>
        /// The wrapped object is hidden, so the debugger shows only the flattened properties below.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public SubComponent BaseType { get; set; }

        public SubComponentDebuggingProxy(SubComponent basetype)
        {
            BaseType = basetype;
        }

        public string Text => BaseType.Text;

        public string LocationCode => BaseType.LocationCode;

        public string DebugHelperDescription => BaseType.XPart != null ? BaseType.XPart.Description : "Unavailable";
    }
}
