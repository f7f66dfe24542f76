/*
 * Works out which character encoding an HL7 file uses and which one to save it with. DetectUnicode
 * reads a byte order mark or a UTF-16/UTF-32 encoded file start, and GetDeclaredCodePage reads
 * MSH-18 of every MSH line. On save, Encode picks a code page from those sources and encodes
 * strictly. When a character will not fit, it rewrites MSH-18 to "UNICODE UTF-8" and writes UTF-8
 * instead. Hl7SavedFile carries the bytes, the chosen code page and the text that was actually
 * written.
 */
using System;
using System.Globalization;
using System.Text;

namespace IntegrationHost.Types
{
    public static class Hl7FileEncoding
    {
        public const int Utf8CodePage = 65001;

        /// <summary>
        /// Returns 0 when no MSH line declares a character set, and the shared code page when all
        /// declarations agree. Returns -1 when any declaration is unknown, repeats within the
        /// field, or differs from an earlier one. Example: "UTF-8" in one header and "UNICODE
        /// UTF-8" in another both give 65001, while "8859/1" beside "UTF-8" gives -1. An empty
        /// MSH-18 is ignored.
        /// </summary>
        public static int GetDeclaredCodePage(string text)
        {
            int declared = 0;
            int lineStart = 0;
            text = text ?? string.Empty;

            while (lineStart < text.Length)
            {
                int lineEnd = IndexOfLineEnd(text, lineStart);
                if (TryGetMsh18(text, lineStart, lineEnd, out string value, out char repetition, out _, out _))
                {
                    value = value.Trim();
                    if (value.Length > 0)
                    {
                        // A repetition character means MSH-18 lists more than one character set,
                        // which has no single code page here.
                        if (value.IndexOf(repetition) >= 0)
                            return -1;
                        int codePage = GetHl7CodePage(value);
                        if (codePage <= 0 || (declared > 0 && declared != codePage))
                            return -1;
                        declared = codePage;
                    }
                }
                lineStart = lineEnd + 1;
            }

            return declared;
        }

        /// <summary>
        /// Matching ignores case and surrounding spaces. "8859/1" to "8859/9" and "8859/15" map to
        /// 28590 plus the number, so "8859/15" gives 28605; NumberStyles.None rejects a sign or
        /// spaces after the slash. Every other unlisted name gives -1.
        /// </summary>
        public static int GetHl7CodePage(string characterSet)
        {
            string value = (characterSet ?? string.Empty).Trim().ToUpperInvariant();
            if (value.StartsWith("8859/", StringComparison.Ordinal) &&
                int.TryParse(value.Substring(5), NumberStyles.None, CultureInfo.InvariantCulture, out int number) &&
                ((number >= 1 && number <= 9) || number == 15))
            {
                return 28590 + number;
            }

            switch (value)
            {
                case "ASCII":
                    return 20127;
                case "UTF-8":
                case "UNICODE UTF-8":
                    return Utf8CodePage;
                case "WINDOWS-1252":
                    return 1252;
                case "GB 18030-2000":
                case "GB 18030-2005":
                    return 54936;
                case "BIG-5":
                    return 950;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Four-byte marks are tested before two-byte ones because FF FE also begins the UTF-32
        /// little-endian mark. Without a mark, the file start is compared with "MSH", "FHS", "BHS"
        /// or 0x0B plus "MSH", encoded as UTF-32 and UTF-16 in both byte orders. Such a match
        /// returns that code page with preambleLength 0. Anything else, including single-byte text,
        /// reports UTF-8.
        /// </summary>
        public static int DetectUnicode(byte[] bytes, int count, out int preambleLength)
        {
            preambleLength = 0;
            if (StartsWith(bytes, count, 0xFF, 0xFE, 0x00, 0x00)) { preambleLength = 4; return 12000; }
            if (StartsWith(bytes, count, 0x00, 0x00, 0xFE, 0xFF)) { preambleLength = 4; return 12001; }
            if (StartsWith(bytes, count, 0xEF, 0xBB, 0xBF)) { preambleLength = 3; return Utf8CodePage; }
            if (StartsWith(bytes, count, 0xFF, 0xFE)) { preambleLength = 2; return 1200; }
            if (StartsWith(bytes, count, 0xFE, 0xFF)) { preambleLength = 2; return 1201; }

            foreach (string token in new[] { "MSH", "FHS", "BHS", "\x000BMSH" })
            {
                foreach (int codePage in new[] { 12000, 12001, 1200, 1201 })
                {
                    if (StartsWith(bytes, count, Encoding.GetEncoding(codePage).GetBytes(token)))
                        return codePage;
                }
            }

            return Utf8CodePage;
        }

        /// <summary>
        /// The code page is the first of these that applies: the source's Unicode code page when it
        /// had a byte order mark (which is written again), a consistent MSH-18 declaration, the
        /// source code page, then UTF-8; a declared -1 counts as none. If the runtime cannot supply
        /// that code page or any character will not fit, the whole text is rewritten and saved as
        /// UTF-8. Example: text declared "8859/1" holding a character outside that set is saved as
        /// UTF-8 with MSH-18 "UNICODE UTF-8".
        /// </summary>
        public static Hl7SavedFile Encode(string text, int sourceCodePage, bool sourceHadByteOrderMark)
        {
            text = text ?? string.Empty;

            int codePage;
            bool writeByteOrderMark = false;
            int declared = GetDeclaredCodePage(text);
            if (sourceHadByteOrderMark && IsUnicode(sourceCodePage))
            {
                codePage = sourceCodePage;
                writeByteOrderMark = true;
            }
            else if (declared > 0)
            {
                codePage = declared;
            }
            else if (sourceCodePage > 0)
            {
                codePage = sourceCodePage;
            }
            else
            {
                codePage = Utf8CodePage;
            }

            byte[] bytes;
            if (TryEncode(text, codePage, writeByteOrderMark, out bytes))
                return new Hl7SavedFile(bytes, codePage, text, false);

            string declaredText = DeclareUtf8(text);
            // The UTF-8 fallback is written without a byte order mark.
            TryEncode(declaredText, Utf8CodePage, false, out bytes);
            return new Hl7SavedFile(bytes, Utf8CodePage, declaredText, !string.Equals(declaredText, text, StringComparison.Ordinal));
        }

        /// <summary>
        /// Replaces the whole span of each non-empty MSH-18 that does not already map to UTF-8,
        /// spaces included, and leaves every other character in place. A value with repetitions
        /// maps to -1 and is replaced too. MSH lines without field 18, or with an empty one, are
        /// left alone, and text with nothing to replace is returned as is.
        /// </summary>
        public static string DeclareUtf8(string text)
        {
            text = text ?? string.Empty;
            StringBuilder result = null;
            int copyFrom = 0;
            int lineStart = 0;

            while (lineStart < text.Length)
            {
                int lineEnd = IndexOfLineEnd(text, lineStart);
                if (TryGetMsh18(text, lineStart, lineEnd, out string value, out _, out int start, out int end) &&
                    value.Trim().Length > 0 && GetHl7CodePage(value) != Utf8CodePage)
                {
                    result = result ?? new StringBuilder(text.Length + 16);
                    result.Append(text, copyFrom, start - copyFrom);
                    result.Append("UNICODE UTF-8");
                    copyFrom = end;
                }
                lineStart = lineEnd + 1;
            }

            if (result == null) return text;
            result.Append(text, copyFrom, text.Length - copyFrom);
            return result.ToString();
        }

        /// <summary>
        /// Code pages the runtime cannot supply report "utf-8", so ContentType always names a
        /// charset.
        /// </summary>
        public static string GetWebName(int codePage)
        {
            try
            {
                return Encoding.GetEncoding(codePage).WebName;
            }
            catch (ArgumentException)
            {
                return "utf-8";
            }
            catch (NotSupportedException)
            {
                return "utf-8";
            }
        }

        /// <summary>
        /// Returns false instead of throwing when the code page is unavailable or a character
        /// cannot be encoded; a preamble is prepended only when requested and when the encoding has
        /// one.
        /// </summary>
        private static bool TryEncode(string text, int codePage, bool writeByteOrderMark, out byte[] bytes)
        {
            bytes = null;
            Encoding encoding;
            try
            {
                encoding = Encoding.GetEncoding(
                    codePage,
                    EncoderFallback.ExceptionFallback,
                    DecoderFallback.ExceptionFallback);
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (NotSupportedException)
            {
                return false;
            }

            byte[] encoded;
            try
            {
                encoded = encoding.GetBytes(text);
            }
            catch (EncoderFallbackException)
            {
                return false;
            }

            byte[] preamble = writeByteOrderMark ? encoding.GetPreamble() : new byte[0];
            if (preamble.Length == 0)
            {
                bytes = encoded;
                return true;
            }

            bytes = new byte[preamble.Length + encoded.Length];
            Buffer.BlockCopy(preamble, 0, bytes, 0, preamble.Length);
            Buffer.BlockCopy(encoded, 0, bytes, preamble.Length, encoded.Length);
            return true;
        }

        private static bool IsUnicode(int codePage)
        {
            return codePage == Utf8CodePage || codePage == 1200 || codePage == 1201 ||
                   codePage == 12000 || codePage == 12001;
        }

        /// <summary>
        /// MSH-1 is the character at index 3, so MSH-2 starts at index 4, and its second character,
        /// at index 5, is taken as the repetition separator. Sixteen separator hops, for fields 2
        /// to 17, land on the start of MSH-18, whose value runs to the next separator or the line
        /// end. Returns false for lines under eight characters, lines not starting with MSH, or
        /// lines with fewer than 18 fields.
        /// </summary>
        private static bool TryGetMsh18(string text, int lineStart, int lineEnd, out string value, out char repetition, out int valueStart, out int valueEnd)
        {
            value = string.Empty;
            repetition = '~';
            valueStart = valueEnd = lineStart;
            if (lineEnd - lineStart < 8 || string.CompareOrdinal(text, lineStart, "MSH", 0, 3) != 0)
                return false;

            char separator = text[lineStart + 3];
            repetition = text[lineStart + 5];
            int position = lineStart + 4;
            for (int field = 2; field < 18; field++)
            {
                int next = text.IndexOf(separator, position, lineEnd - position);
                if (next < 0) return false;
                position = next + 1;
            }

            int end = text.IndexOf(separator, position, lineEnd - position);
            valueStart = position;
            valueEnd = end < 0 ? lineEnd : end;
            value = text.Substring(valueStart, valueEnd - valueStart);
            return true;
        }

        /// <summary>
        /// 0x0B also ends a line here, so an MSH right after that character is still found at a
        /// line start.
        /// </summary>
        private static int IndexOfLineEnd(string text, int start)
        {
            int lineEnd = text.IndexOfAny(new[] { '\r', '\n', (char)0x0b }, start);
            return lineEnd < 0 ? text.Length : lineEnd;
        }

        /// <summary>
        /// Only the first count bytes are treated as present; a shorter buffer never matches.
        /// </summary>
        private static bool StartsWith(byte[] bytes, int count, params byte[] prefix)
        {
            if (bytes == null || count < prefix.Length) return false;
            for (int i = 0; i < prefix.Length; i++)
            {
                if (bytes[i] != prefix[i]) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Result of Encode: Text is what was encoded, and it differs from the input only when
    /// DeclarationChanged is true.
    /// </summary>
    public sealed class Hl7SavedFile
    {
        public Hl7SavedFile(byte[] bytes, int codePage, string text, bool declarationChanged)
        {
            Bytes = bytes;
            CodePage = codePage;
            Text = text;
            DeclarationChanged = declarationChanged;
        }

        public byte[] Bytes { get; }
        public int CodePage { get; }
        public string Text { get; }
        public bool DeclarationChanged { get; }
        public string ContentType { get { return "text/plain; charset=" + Hl7FileEncoding.GetWebName(CodePage); } }
    }
}
