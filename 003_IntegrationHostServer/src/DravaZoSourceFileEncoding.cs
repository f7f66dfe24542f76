/*
 * Rewrites a file in place as UTF-8 without a byte-order mark. ConvertToUtf8 reads the file's
 * first 64 KiB and asks Hl7FileEncoding.DetectUnicode for a code page and preamble length. When
 * there is no mark and UTF-8 results, a strict pass over the whole file can end the work without
 * touching it. Otherwise a declared code page is tried with the same strict pass, with Latin-1 as
 * the fallback. Transcode then streams the file into a sibling temporary file and moves that over
 * the original.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using IntegrationHost.Types;

namespace IntegrationHost.Server;

internal static class DravaZoSourceFileEncoding
{
    // Latin-1 maps every byte to a character, so it decodes any stream.
    private const int Latin1CodePage = 28591;

    // Encoding detection only inspects the start of a file, so a bounded prefix is all the read needs.
    private const int PrefixBytes = 1 << 16;

    static DravaZoSourceFileEncoding()
    {
        // Windows-1252, Windows-1250 and the like live in this extended code-page set and must be registered before they can be resolved by number.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Rewrites a source file as UTF-8 without a byte-order mark, unless it already is exactly that.
    /// </summary>
    /// <remarks>
    /// Only a bounded prefix is inspected for a byte-order mark; a file without one that decodes as UTF-8 throughout is left untouched.
    /// </remarks>
    public static void ConvertToUtf8(string filePath, CancellationToken cancellationToken, out int codePage, out bool hadByteOrderMark)
    {
        // 1 << 16 is 65536 bytes; a shorter file leaves the rest unfilled, so prefixLength, not
        // the array length, marks the valid bytes.
        byte[] prefix = new byte[PrefixBytes];
        int prefixLength;
        using (FileStream stream = File.OpenRead(filePath))
            prefixLength = ReadUpTo(stream, prefix);

        // A byte-order mark states its own encoding outright; everything else is a guess from the byte patterns that can be wrong.
        codePage = Hl7FileEncoding.DetectUnicode(prefix, prefixLength, out int preambleLength);
        // A non-zero preamble length is both the flag reported to the caller and the byte count
        // Transcode skips.
        hadByteOrderMark = preambleLength > 0;

        // With no byte-order mark, the file stays as it is when all of it decodes as UTF-8.
        if (codePage == Encoding.UTF8.CodePage && preambleLength == 0)
        {
            // A 200 KiB file is read here as three full 64 KiB chunks, then one of 8192 bytes,
            // then an empty read that flushes the decoder.
            if (IsValidUtf8(filePath, cancellationToken))
                return;

            // Otherwise it is taken to be in a single-byte code page.
            codePage = ChooseSingleByteCodePage(filePath, prefix, prefixLength, cancellationToken);
        }

        // With a UTF-8 byte-order mark the file is still rewritten, which drops the mark.
        Transcode(filePath, codePage, preambleLength, cancellationToken);
    }

    /// <summary>
    /// Picks the code page the file declares when the whole file decodes strictly in it, and Latin-1 otherwise.
    /// </summary>
    private static int ChooseSingleByteCodePage(string filePath, byte[] prefix, int prefixLength, CancellationToken cancellationToken)
    {
        // Latin-1 turns each byte into exactly one character, so the prefix can be scanned for a
        // declaration whatever its real encoding.
        int declared = Hl7FileEncoding.GetDeclaredCodePage(Encoding.Latin1.GetString(prefix, 0, prefixLength));
        // A non-positive result counts as no declaration, and UTF-8 is skipped because its strict
        // pass has already failed before this point.
        if (declared > 0 && declared != Encoding.UTF8.CodePage
            && DecodesStrictly(filePath, declared, cancellationToken))
        {
            return declared;
        }

        // Latin-1 decodes any byte, so it always succeeds.
        return Latin1CodePage;
    }

    private static bool IsValidUtf8(string filePath, CancellationToken cancellationToken)
    {
        return DecodesStrictly(filePath, Encoding.UTF8.CodePage, cancellationToken);
    }

    /// <summary>
    /// Returns whether the whole file decodes in the given code page without any invalid byte sequence.
    /// </summary>
    private static bool DecodesStrictly(string filePath, int codePage, CancellationToken cancellationToken)
    {
        // An unknown or unsupported code page cannot decode the file at all.
        Encoding encoding;
        try
        {
            // Exception fallbacks make a bad byte throw DecoderFallbackException instead of
            // becoming a replacement character, which the strict test relies on.
            encoding = Encoding.GetEncoding(codePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (NotSupportedException)
        {
            return false;
        }

        // Reading a chunk at a time (no whole document allocated), the decoder is flushed by the final empty read.
        Decoder decoder = encoding.GetDecoder();
        byte[] buffer = new byte[PrefixBytes];
        char[] characters = new char[encoding.GetMaxCharCount(buffer.Length)];
        try
        {
            using (FileStream stream = File.OpenRead(filePath))
            {
                int bytesRead;
                do
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    bytesRead = stream.Read(buffer, 0, buffer.Length);
                    // The decoded characters are thrown away, because only whether decoding throws
                    // matters. The decoder carries a sequence split across chunk edges into the
                    // next call, and flush makes a sequence still incomplete at end of file throw.
                    decoder.GetChars(buffer, 0, bytesRead, characters, 0, flush: bytesRead == 0);
                } while (bytesRead != 0);

                return true;
            }
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
    }

    private static void Transcode(string filePath, int codePage, int preambleLength, CancellationToken cancellationToken)
    {
        // The temporary sits beside the source so the trailing move stays on one volume and so is atomic.
        string temporaryPath = filePath + ".utf8";

        // With its default fallback this encoding replaces bad bytes rather than throwing, so
        // decoding does not stop the rewrite.
        Encoding source = Encoding.GetEncoding(codePage);
        Decoder decoder = source.GetDecoder();
        byte[] buffer = new byte[PrefixBytes];
        char[] characters = new char[source.GetMaxCharCount(buffer.Length)];

        using (FileStream stream = File.OpenRead(filePath))
        using (StreamWriter writer = new StreamWriter(temporaryPath, false, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
        {
            // Skipping the preamble, such as the two bytes of a UTF-16 mark, keeps the mark out of
            // the text; on the single-byte paths the length is zero.
            stream.Seek(preambleLength, SeekOrigin.Begin);

            int bytesRead;
            do
            {
                cancellationToken.ThrowIfCancellationRequested();

                bytesRead = stream.Read(buffer, 0, buffer.Length);
                int charCount = decoder.GetChars(buffer, 0, bytesRead, characters, 0, flush: bytesRead == 0);
                writer.Write(characters, 0, charCount);
            } while (bytesRead != 0);
        }

        // The move runs only after the writer has been disposed, so the temporary file holds the
        // fully flushed output.
        File.Move(temporaryPath, filePath, overwrite: true);
    }

    // Stream.Read is free to return whatever it has so far rather than fill the request, so the prefix is gathered until the buffer is full or the file ends.
    private static int ReadUpTo(Stream stream, byte[] buffer)
    {
        int total = 0;
        while (total < buffer.Length)
        {
            int read = stream.Read(buffer, total, buffer.Length - total);
            if (read == 0)
                break;

            total += read;
        }
        return total;
    }
}
