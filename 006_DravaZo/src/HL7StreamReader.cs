/*
 * Reads text from a file or stream one line at a time. It splits on the separator chosen at
 * construction or, in Unspecified mode, on one detected from the text itself. ReadLine dispatches
 * on LineSeperator; the single-character, quote-aware and cr-or-lf readers share a 1000-character
 * buffer, a read position and a pending-line builder across calls, while the crlf reader and
 * detection read characters directly. Detection reads a large block up front, hands out its lines,
 * then switches LineSeperator so later calls use the buffered readers. EOL reports a separator
 * string to callers; reading never consults it.
 */
using System;
using System.IO;
using System.Text;

namespace DravaZo
{
    public class PositionInTheDocument
    {
        public PositionInTheDocument(int start, int length)
        {
            this.Start = start;
            this.Length = length;
        }
        public Int32 Start { get; set; }
        public Int32 Length { get; set; }
    }

    public class HL7StreamReader : StreamReader
    {
        /// <summary>
        /// Only lf and crlf change EOL here; every other mode keeps the initial \r unless
        /// Unspecified detection changes it.
        /// </summary>
        public HL7StreamReader(string path, Encoding encoding, LineSeperators lineSeperator) : base(path, encoding)
        {
            this.LineSeperator = lineSeperator;
            switch (this.LineSeperator)
            {
                case LineSeperators.lf:
                    EOL = "\n";
                    break;
                case LineSeperators.crlf:
                    EOL = "\r\n";
                    break;
            }
        }

        /// <summary>
        /// Stream overload of the same setup; the base reader uses StreamReader's default UTF-8
        /// decoding with byte-order-mark detection.
        /// </summary>
        public HL7StreamReader(Stream stream, LineSeperators lineSeperator) : base(stream)
        {
            this.LineSeperator = lineSeperator;
            switch (this.LineSeperator)
            {
                case LineSeperators.lf:
                    EOL = "\n";
                    break;
                case LineSeperators.crlf:
                    EOL = "\r\n";
                    break;
            }
        }

        public string EOL { get; private set; } = "\r";
        private string? unspecifiedText = null;
        /// <summary>
        /// Upper bound on characters read for separator detection in Unspecified mode; text beyond
        /// it is read later with the detected separator.
        /// </summary>
        public long SearchCharacterCountForUnselected = 10000000;
        /// <summary>
        /// Lines split from the detection block, returned one per call in Unspecified mode.
        /// </summary>
        private string[]? unspecifiedLines = null;
        /// <summary>
        /// Stays -1 until the first Unspecified read completes detection, then holds the index of
        /// the stored line last returned.
        /// </summary>
        private long unspecifiedLineIndex = -1;
        /// <summary>
        /// Detected separator; stays cr unless the detection block looks like lf-only text.
        /// </summary>
        private LineSeperators foundLineSeperator = LineSeperators.cr;

        public LineSeperators LineSeperator { get; private set; }
        /// <summary>
        /// Shared read buffer; an all-zero first element means it has not been filled since
        /// construction or since the last end-of-stream reset.
        /// </summary>
        private char[] buffer = new char[1000];

        public override string? ReadLine()
        {
            switch (this.LineSeperator)
            {
                case LineSeperators.Unspecified:
                    return ReadLineUnspecified();
                case LineSeperators.cr:
                    return ReadLineChar('\r');
                case LineSeperators.lf:
                    return ReadLineChar('\n');
                case LineSeperators.crlf:
                    return ReadLineCrLf();
                case LineSeperators.crOrLf:
                    return ReadLineCrOrLf();
                case LineSeperators.lfExceptWithinQuotes:
                    return ReadLineChar('\n', '"');
                case LineSeperators.crExceptWithinQuotes:
                    return ReadLineChar('\r', '"');
                default:
                    throw new System.NotImplementedException();
            }
        }

        private string? ReadLineUnspecified()
        {
            // Detection runs only on the first call; later calls just step through the stored
            // lines.
            if (this.unspecifiedLineIndex == -1)
            {
                long characterCount = 0;
                int cint = this.Read();
                if (cint == -1)
                {
                    // An empty stream returns null straight away and leaves the index at -1, so
                    // the next call tries detection again.
                    return null;
                }
                StringBuilder sb = new StringBuilder();
                while (true)
                {
                    char c = (char)cint;
                    sb.Append(c);
                    characterCount++;

                    // Reading stops at the cap or at end of stream, so with the default cap up to
                    // ten million characters are held in memory before the first line is returned.
                    if (characterCount >= SearchCharacterCountForUnselected)
                    {
                        break;
                    }
                    var cint2 = this.Read();
                    cint = cint2;
                    if (cint2 == -1)
                    {
                        break;
                    }
                }

                unspecifiedText = sb.ToString();
                var foundCR = unspecifiedText.IndexOf("\r", StringComparison.Ordinal);
                var foundCRLF = unspecifiedText.IndexOf("\r\n", StringComparison.Ordinal);

                if (unspecifiedText.Length > 2)
                {
                    // Chooses lf only when a \r occurs nowhere except in the last two characters,
                    // any \r\n is the final pair, and a \n occurs before the last character; the
                    // length check skips this for texts of two characters or fewer. Example:
                    // "A\nB\nC" has no \r and a \n at index 1, so lf is chosen, while "A\rB\nC"
                    // keeps cr.
                    if ((foundCR == -1 || foundCR == unspecifiedText.Length - 1 || foundCR == unspecifiedText.Length - 2) &&
                        (foundCRLF == -1 || foundCRLF == unspecifiedText.Length - 2) &&
                        (unspecifiedText.LastIndexOf("\n", unspecifiedText.Length - 2) > -1))
                    {
                        this.foundLineSeperator = LineSeperators.lf;
                    }
                }

                // The index of \r\n can never be below the first \r, so equality means the first
                // \r starts a \r\n and EOL becomes \r\n, while a later or absent \r\n gives \r.
                // Example: "A\r\nB" gives 1 and 1, so \r\n; "A\rB\r\n" gives 1 and 3, so \r.
                if (foundCRLF > foundCR || foundCRLF == -1)
                {
                    EOL = "\r";
                }
                else
                {
                    EOL = "\r\n";
                }

                // Splits the block on the detected single character, so that character is removed
                // from the stored lines.
                if (this.foundLineSeperator == LineSeperators.lf)
                {
                    unspecifiedLines = unspecifiedText.Split('\n');
                }
                else
                {
                    unspecifiedLines = unspecifiedText.Split('\r');
                }
                if (unspecifiedLines == null || unspecifiedLines.Length == 0)
                {
                    return null;
                }
            }
            // Advances before reading, so the first call returns element 0.
            this.unspecifiedLineIndex++;
            // The last element may be a line cut off by the cap, so it is joined with the rest of
            // that line read from the stream. The mode switch below makes that inner ReadLine, and
            // all later calls, use the buffered single-character reader with the detected
            // separator. At end of stream the inner call returns null, and concatenating null
            // leaves the fragment unchanged.
            if (this.unspecifiedLineIndex == unspecifiedLines.Length - 1)
            {
                //read to end
                if (foundLineSeperator == LineSeperators.lf)
                {
                    LineSeperator = LineSeperators.lf;
                }
                else
                {
                    LineSeperator = LineSeperators.cr;
                }
                return unspecifiedLines[this.unspecifiedLineIndex] + ReadLine();
            }
            return unspecifiedLines[this.unspecifiedLineIndex];
        }

        /// <summary>
        /// Text of the current line gathered so far; it survives buffer refills within a call and
        /// is cleared whenever a line is returned.
        /// </summary>
        private StringBuilder line = new StringBuilder();
        /// <summary>
        /// Index in buffer of the last separator consumed; scanning resumes one past it, and -1
        /// means start at the beginning of the buffer.
        /// </summary>
        private int bufferPointer = -1;
        /// <summary>
        /// Number of valid characters in buffer from the last ReadBlock; characters past it are
        /// stale.
        /// </summary>
        private int c;

        /// <summary>
        /// Returns the text up to the next separator, without the separator, or null once both the
        /// stream and the pending line are exhausted.
        /// </summary>
        public string? ReadLineChar(char lineSeperator)
        {
            while (true)
            {
                // Fills the buffer on first use or after an end-of-stream reset; otherwise the
                // call continues in the block already read.
                if (buffer[0] == 0)
                {
                    c = this.ReadBlock(buffer, 0, 1000);
                }

                // The bound simplifies to c, so only characters actually read are scanned.
                // Example: with "AB\rCD" read (c = 5) and separator \r, this call returns "AB" and
                // sets bufferPointer to 2, and the next call starts at index 3.
                for (int i = this.bufferPointer + 1; i < buffer.Length - (buffer.Length - c); i++)
                {
                    char ch = buffer[i];
                    if (ch == lineSeperator)
                    {
                        string output = line.ToString();
                        line.Clear();
                        bufferPointer = i;
                        return output;
                    }
                    line.Append(ch);
                }
                // Once the whole block is scanned, a finished stream resets the buffer state for
                // any later call and returns the remaining text as the last line, even without a
                // trailing separator; an empty remainder gives null.
                if (this.EndOfStream)
                {
                    bufferPointer = -1;
                    buffer = new char[1000];
                    c = 0;
                    if (line.Length > 0)
                    {
                        string output2 = line.ToString();
                        line.Clear();
                        return output2;
                    }
                    return null;
                }
                // More data remains, so the buffer is refilled and scanned from the start while
                // the partial line stays in the builder.
                c = this.ReadBlock(buffer, 0, 1000);
                bufferPointer = -1;
            }
        }

        /// <summary>
        /// Works like the single-character reader, but a separator between an odd and the next even
        /// occurrence of the quote character is kept as text, and quote characters stay in the
        /// output.
        /// </summary>
        public string? ReadLineChar(char lineSeperator, char quoteCharacter)
        {
            // Quote state is local, so each call starts outside quotes and quote state does not
            // carry from one returned line to the next.
            bool insideQuote = false;
            while (true)
            {
                if (buffer[0] == 0)
                {
                    c = this.ReadBlock(buffer, 0, 1000);
                }

                for (int i = this.bufferPointer + 1; i < buffer.Length - (buffer.Length - c); i++)
                {
                    char ch = buffer[i];

                    if (ch == lineSeperator && !insideQuote)
                    {
                        string output = line.ToString();
                        line.Clear();
                        bufferPointer = i;
                        return output;
                    }
                    // Example with \n and a double quote: for a,"x\ny"\nb the first call returns
                    // a,"x\ny" because the first \n falls inside the quotes.
                    if (ch == quoteCharacter)
                    {
                        insideQuote = !insideQuote;
                    }

                    line.Append(ch);
                }
                if (this.EndOfStream)
                {
                    bufferPointer = -1;
                    buffer = new char[1000];
                    c = 0;
                    if (line.Length > 0)
                    {
                        string output = line.ToString();
                        line.Clear();
                        return output;
                    }
                    return null;
                }
                c = this.ReadBlock(buffer, 0, 1000);
                bufferPointer = -1;
            }
        }

        /// <summary>
        /// Ends a line at either \r or \n, one character at a time, so a \r\n pair counts as two
        /// breaks: "A\r\nB" yields "A", an empty line, then "B".
        /// </summary>
        private string? ReadLineCrOrLf()
        {

            while (true)
            {
                if (buffer[0] == 0)
                {
                    c = this.ReadBlock(buffer, 0, 1000);
                }

                for (int i = this.bufferPointer + 1; i < buffer.Length - (buffer.Length - c); i++)
                {
                    char ch = buffer[i];
                    if (ch == '\r' || ch == '\n')
                    {
                        string output = line.ToString();
                        line.Clear();
                        bufferPointer = i;
                        return output;
                    }
                    line.Append(ch);
                }
                if (this.EndOfStream)
                {
                    bufferPointer = -1;
                    buffer = new char[1000];
                    c = 0;
                    if (line.Length > 0)
                    {
                        string output = line.ToString();
                        line.Clear();
                        return output;
                    }
                    return null;
                }
                c = this.ReadBlock(buffer, 0, 1000);
                bufferPointer = -1;
            }
        }

        /// <summary>
        /// Reads with single-character Read calls instead of the shared buffer; only the \r\n pair
        /// ends a line, and the pair is not returned.
        /// </summary>
        private string? ReadLineCrLf()
        {
            int charCode = this.Read();
            // Null only when no character remains at the start of the call; otherwise text at end
            // of stream is returned without needing a \r\n.
            if (charCode == -1)
            {
                return null;
            }
            StringBuilder stringBuilder = new StringBuilder();
            char c;
            while (true)
            {
                c = (char)charCode;
                if (c == '\r')
                {
                    int nextCharCode = this.Read();
                    // A \r as the very last character is kept as part of the final line.
                    if (nextCharCode == -1)
                    {
                        stringBuilder.Append(c);
                        break;
                    }
                    char nextChar = (char)nextCharCode;
                    if (nextChar == '\n')
                    {
                        break;
                    }
                    // A \r followed by anything else is ordinary text, so both characters are
                    // kept: "A\rB\r\nC" yields "A\rB" then "C". A following \r is examined again.
                    stringBuilder.Append(c);
                    if (nextChar == '\r')
                    {
                        charCode = nextCharCode;
                        continue;
                    }
                    stringBuilder.Append(nextChar);
                }
                else
                {
                    stringBuilder.Append(c);
                }
                int followingCharCode = this.Read();
                charCode = followingCharCode;
                if (followingCharCode == -1)
                {
                    break;
                }
            }
            return stringBuilder.ToString();
        }
    }
}
