/*
 * Names a part to build, with the Min and Max values passed to it.
 */
namespace DravaZo.HL7Descriptions
{
    public class XPartReference
    {
        public string RefName { get; set; }
        public int Min { get; set; }
        public int Max { get; set; }
    }
}
