/*
 * Levels of a message part, from segment down to subcomponent.
 */
namespace DravaZo
{
    public enum PartTypes
    {
        unknown,
        Segment,
        Field,
        RepeatField,
        Component,
        SubComponent
    }
}
