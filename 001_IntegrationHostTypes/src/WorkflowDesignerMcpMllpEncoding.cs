/*
 * Lists MLLP text encodings, numbered one to eight with Utf8 first.
 */
namespace IntegrationHost.Types
{
    public enum WorkflowDesignerMcpMllpEncoding
    {
        Utf8 = 1,
        Utf16 = 2,
        Utf16BigEndian = 3,
        Utf32 = 4,
        Utf32BigEndian = 5,
        UsAscii = 6,
        Iso88591 = 7,
        Utf7 = 8
    }
}
