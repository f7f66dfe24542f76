using DravaZo.Integrations;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace DravaZo
{
    /// <summary>
    /// Represents a sequence of <see cref="IHL7Segment"/> objects (i.e. a message).  This is simply a static
    /// copy of the current message.  Changes to the original message (as in changes made through 
    /// the property setters) are not reflected in this object, and changes to this object will not be
    /// reflected in the original message.
    /// </summary>
    public class Segments : Collection<IHL7Segment>, IHL7Segments
    {
        /// <summary>
        /// Creates a new (empty) <see cref="Segments"/> collection.
        /// </summary>
        public Segments()
        { }

        /// <summary>
        /// Creates a new <see cref="Segments"/> collection using the specified
        /// collection of <see cref="IHL7Segment"/> instances for this object's data.
        /// </summary>
        public Segments(IList<IHL7Segment> segments)
            : base(segments.ToList())
        { }

        /// <summary>
        /// Constructs a new <see cref="Segments"/> collection using the specified
        /// collection of <see cref="IHL7Segment"/> instance's for this object's data.
        /// </summary>
        public Segments(IEnumerable<IHL7Segment> segments)
            : base(segments.ToList())
        { }

        /// <summary>
        /// Returns a <see cref="string" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="string" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            var sb = new StringBuilder();
            foreach (var segment in this)
            {
                sb.Append(segment.ToString());
                sb.Append("\r");
            }
            return sb.ToString();
        }
    }
}
