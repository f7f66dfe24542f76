/*
 * Holds an ordered list of HL7 components, built empty, from a list or from any sequence, and
 * renders them as one caret-joined string.
 */
using System.Collections.ObjectModel;
using System.Linq;
using DravaZo.Integrations;

namespace DravaZo
{
	public class Components : Collection<IHL7Component>, IHL7Components
	{
		public Components()
		{
		}

		public Components(System.Collections.Generic.IList<IHL7Component> components) : base(components)
		{
		}

		public Components(System.Collections.Generic.IEnumerable<IHL7Component> components) : base(components.ToList())
		{
		}

		public override string ToString()
		{
			// Each item's ToString is joined with '^', so components A and B give "A^B"; an empty
			// collection gives "".
			return string.Join("^", Items);
		}
	}
}
