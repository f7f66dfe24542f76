/*
 * Pairs a segment name string with an int array of fields.
 */
using DravaZo.HL7Descriptions;

namespace DravaZo
{
    public struct FastHL7FilterPath
    {
        public string Segment;
        public int[] Fields;
    }

}
