/*
 * Three segment names, with MSH first and so the default.
 */
namespace DravaZo;
    public enum SegmentsEnum
    {
        MSH,
        PID,
        MSA
    }
