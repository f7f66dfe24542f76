/*
 * Holds an ordered list of subcomponents whose string form is their texts joined with '&'.
 */
using DravaZo.Integrations;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace DravaZo
{
    public class SubComponents : Collection<IHL7SubComponent>, IHL7SubComponents
    {

        
        public SubComponents()
        {
            
        }

        public SubComponents(IList<IHL7SubComponent> subComponents) : base(subComponents) { }

        public SubComponents(IEnumerable<IHL7SubComponent> subComponents) : base(subComponents.ToList()) { }

        public override string ToString()
        {
            // Each item's ToString is used. An empty collection gives "", and a single item gives
            // its text with no separator.
            return string.Join("&", this.Items);
        }
    }
}
