/*
 * Splits text into lines or character-separated parts without allocating new strings. Each
 * extension method wraps the text in a ReadOnlySpan and returns a ref struct enumerator. Its
 * MoveNext slices off the next part and keeps the rest for the following call. Each step yields a
 * LineSplitEntry holding the part and the separator that ended it, both slices of the original
 * text. Because the enumerators and entries are ref structs, they work in foreach but cannot be
 * stored in fields, boxed or kept across an await.
 */
using System;

namespace DravaZo
{
    public static class StringExtensions
    {
        /// <summary>
        /// Enumerates the lines of a <see cref="string"/>.
        /// </summary>
        /// <param name="str"> the string to enumerate. </param>
        /// <returns>
        /// A <see cref="LineSplitEnumerator"/> over the lines present in <paramref name="str"/>.
        /// </returns>
        /// <remarks>
        /// Lines are terminated by any sequence of "\r", "\n" or "\r\n", and are returned
        /// in the order they are encountered in the string.
        /// </remarks>
        /// <example>
        /// <code>
        /// foreach (LineSplitEntry entry in SplitLines("foo\rbar\nbaz\r\ntoto"))
        /// {
        ///     Console.WriteLine(entry.Line.ToString());
        /// }
        /// </code>
        /// The example above prints the following lines:
        /// <code>
        /// foo
        /// bar
        /// baz
        /// toto
        /// </code>
        /// </example>
        public static LineSplitEnumerator SplitLines(this string str) =>
            new(str.AsSpan());

        /// <summary>
        /// Splits a string on a single character; see SplitEnumerator for how empty parts and a
        /// trailing separator are handled.
        /// </summary>
        public static SplitEnumerator SplitWithReadonlySpan(this string str, char splitby) =>
            new(str.AsSpan(), splitby: splitby);

        /// <summary>
        /// Same split for text that is already a span, so a part from an earlier split can be split
        /// again without making a string.
        /// </summary>
        public static SplitEnumerator SplitWithReadonlySpan(this ReadOnlySpan<char> text, char splitby) =>
            new(str: text, splitby);

        /// <summary>
        /// Enumerator for the parts of a string separated by a character.
        /// </summary>
        public ref struct SplitEnumerator
        {
            /// <summary>
            /// Unconsumed remainder of the text; each MoveNext shortens it, and an empty remainder
            /// means enumeration is over.
            /// </summary>
            ReadOnlySpan<char> str;
            char _char;
            public SplitEnumerator(ReadOnlySpan<char> str, char splitby)
            {
                this.str = str;
                this._char = splitby;
                // Current stays default, with an empty Line and Separator, until the first
                // MoveNext returns true.
                Current = default;
            }
            /// <summary>
            /// Returns a copy so foreach can run directly on the value from SplitWithReadonlySpan;
            /// the copy advances while the original stays at the start.
            /// </summary>
            public SplitEnumerator GetEnumerator() => this;

            public bool MoveNext()
            {
                var span = str;
                // An empty remainder ends the enumeration, so empty input yields no parts at all,
                // and a trailing separator gives no final empty part: "a," split on ',' yields
                // only "a".
                if (span.Length == 0)
                {
                    return false;
                }

                var index = span.IndexOf(_char);

                if (index == -1)
                {
                    // last line in the string
                    str = ReadOnlySpan<char>.Empty;
                    Current = new LineSplitEntry(span, ReadOnlySpan<char>.Empty);
                }
                else
                {
                    // The part is the text before the separator and Separator is that one
                    // character; for "a,,b" on ',' the parts are "a", "" and "b", so empty parts
                    // between adjacent separators are kept.
                    Current = new LineSplitEntry(span.Slice(start: 0, length: index), span.Slice(start: index, length: 1));
                    // advance to next line
                    str = span.Slice(start: index + 1);
                }

                return true;
            }
            /// <summary>
            /// Gets the element at the current position of the enumerator.
            /// </summary>
            public LineSplitEntry Current { get; private set; }
        }

        /// <summary>
        /// Enumerator for the lines of a string.
        /// </summary>
        public ref struct LineSplitEnumerator
        {
            ReadOnlySpan<char> str;
            public LineSplitEnumerator(ReadOnlySpan<char> str)
            {
                this.str = str;
                Current = default;
            }
            public LineSplitEnumerator GetEnumerator() => this;

            public bool MoveNext()
            {
                var span = str;
                if (span.Length == 0)
                {
                    return false;
                }

                // Finds whichever break character comes first; the branches below decide whether
                // it is a lone \r, a lone \n or the pair \r\n, and the index < Length - 1 test
                // keeps the look-ahead at span[index + 1] inside the span, so a \r as the last
                // character is a one-character break. Example: "a\r\nb" yields ("a", "\r\n") then
                // ("b", empty separator).
                var index = span.IndexOfAny('\r', '\n');

                if (index == -1)
                {
                    // last line in the string
                    str = ReadOnlySpan<char>.Empty;
                    // Text after the last break comes back with an empty Separator, which is how a
                    // caller can tell the input did not end with a break.
                    Current = new LineSplitEntry(span, ReadOnlySpan<char>.Empty);
                }
                else if (index < span.Length - 1 && span[index] == '\r' && span[index + 1] == '\n')
                {
                    // treat \r\n as a single line break
                    Current = new LineSplitEntry(span.Slice(start: 0, length: index), span.Slice(start: index, length: 2));
                    // advance to next line
                    str = span.Slice(start: index + 2);
                }
                else
                {
                    // A lone \r or \n is consumed as a one-character break, so "a\n\rb" gives "a",
                    // then an empty line, then "b", because \n\r is not treated as a pair.
                    Current = new LineSplitEntry(span.Slice(start: 0, length: index), span.Slice(start: index, length: 1));
                    // advance to next line
                    str = span.Slice(start: index + 1);
                }

                return true;
            }
            /// <summary>
            /// Gets the element at the current position of the enumerator.
            /// </summary>
            public LineSplitEntry Current { get; private set; }
        }

        /// <summary>
        /// A line in a string.
        /// </summary>
        public readonly ref struct LineSplitEntry
        {
            /// <summary>
            /// the complete line, where <see cref="string.ToString()" /> returns the line without the line break
            /// </summary>
            public ReadOnlySpan<char> Line { get; }

            /// <summary>
            /// the line break for this line, can be empty
            /// </summary>
            public ReadOnlySpan<char> Separator { get; }

            public LineSplitEntry(ReadOnlySpan<char> line, ReadOnlySpan<char> separator)
            {
                Line = line;
                Separator = separator;
            }

            /// <summary>
            /// Lets foreach deconstruct each entry, as in foreach (var (line, separator) in
            /// text.SplitLines()).
            /// </summary>
            public void Deconstruct(out ReadOnlySpan<char> line, out ReadOnlySpan<char> separator)
            {
                line = Line;
                separator = Separator;
            }

            /// <summary>
            /// Lets an entry be passed wherever a ReadOnlySpan&lt;char&gt; is expected; the
            /// conversion keeps only Line and drops the separator.
            /// </summary>
            public static implicit operator ReadOnlySpan<char>(LineSplitEntry entry) =>
                entry.Line;
        }
    }
}
