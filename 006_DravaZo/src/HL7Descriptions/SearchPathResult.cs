namespace DravaZo.HL7Descriptions
{
    /// <summary>The description found for an HL7 path.</summary>
    public class SearchPathResult
    {
        public XBasePart Part { get; set; }
    }
}
