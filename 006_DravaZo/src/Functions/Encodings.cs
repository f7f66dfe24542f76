/*
 * Lists encode and decode choices for values; None is first, has value zero, and so is the
 * default.
 */
namespace DravaZo.Functions
{
    public enum Encodings
    {
        None,
        HL7Encode,
        XMLEncode,
        CSVEncode,
        JSONEncode,
        Base64Encode,
        HL7Decode,
        XMLDecode,
        Base64Decode,
        URLEncode,
        URLDecode,
        HL7QuotesEncode,
        HL7QuotesDecode
    }
}
