/*
 * Kinds of token in a path, with None first and so the default, plus hyphen and dot separators.
 */
namespace DravaZo
{
    public enum PathTypes
    {
        None,
        Segment,            // MSH
        SegmentIndex,       // (1)
        Field,
        FieldRepeatIndex,   // [2]
        Component,          // &1
        SubComponent,       // -3
        Hyphen,              
        Dot                 
    }
}
