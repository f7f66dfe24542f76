/*
 * Holds a start and a length, both long, for one HL7 segment.
 */
namespace DravaZo;
public struct FastHL7Segment
{
    public long Start;
    public long Length;
}
