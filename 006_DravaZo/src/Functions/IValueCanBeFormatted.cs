/*
 * Describes formatting options on a value: encoding, case, start and end positions, truncation,
 * padding, replace, remove and lookup.
 */
namespace DravaZo.Functions;

public interface IValueCanBeFormatted
{
    Encodings Encoding { get; set; }

    int End { get; set; }
    string Format { get; set; }
    /// <summary>
    /// Read-only beside the settable Format, so its value comes from the implementer.
    /// </summary>
    bool hasFormat { get; }
    bool IsActivityBinding { get; set; }
    int Start { get; set; }
    TextFormats TextFormat { get; set; }
    Truncation Truncation { get; set; }

    int TruncationLength { get; set; }

    int PaddingLength { get; set; }

    string Replace { get; set; }

    string ReplaceWith { get; set; }

    string Remove { get; set; }

    string Lookup { get; set; }
}
