/*
 * Named property with an object value, left and right text, a repeatable flag and a list of
 * integer locations.
 */
using System.Collections.Generic;

namespace DravaZo.Functions.Settings.MessageTypes
{
    public interface IDynamicProperty
    {
        bool isRepeatable { get; set; }
        string Name { get; set; }
        object Value { get; set; }

        string LeftText { get; set; }
        string RightText { get; set; }

        List<int> Locations { get; set; }
    }
}
