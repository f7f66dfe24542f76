/*
 * Rebuilds the text of an HL7 file from an ordered list of edited messages and keeps the FHS/BHS
 * header and BTS/FTS trailer segments that travel with them. Each message's text is cut into
 * header, message and trailer parts. When any envelope is present, the parts are reordered, groups
 * whose messages were all left out are dropped, and BTS and FTS counts are rewritten. The result
 * is then written with CR between segments and CRLF after each message or closed group. The
 * remaining public helpers split, wrap and move envelope lines so the editor can keep them
 * attached to a neighbouring message when one is deleted or left out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace IntegrationHost.Types
{
    public static class Hl7BatchEnvelope
    {
        /// <summary>
        /// Text that KeepEnvelopeOnly returns as the message body, either alone or between the kept
        /// envelope lines.
        /// </summary>
        private const string LeftOutMessage = "MSH";

        /// <summary>
        /// Adapter for callers that only track saved state: each pair is a message's text and
        /// whether it is saved, and no message is marked deleted.
        /// </summary>
        public static string BuildSaveText(IEnumerable<KeyValuePair<string, bool>> messagesInOrder)
        {
            var items = new List<Hl7BatchSaveItem>();
            if (messagesInOrder != null)
            {
                foreach (KeyValuePair<string, bool> item in messagesInOrder)
                    items.Add(new Hl7BatchSaveItem(item.Key, item.Value, false));
            }
            return BuildSaveText(items);
        }

        /// <summary>
        /// The envelope branch runs in a fixed order. Messages left after the last trailer are
        /// first pulled into the group. Emptied groups are then dropped, which needs the final
        /// positions. Counts are recomputed last and only over the kept parts, so BTS/FTS values
        /// match what is written. Null input yields an empty string.
        /// </summary>
        public static string BuildSaveText(IEnumerable<Hl7BatchSaveItem> messagesInOrder)
        {
            if (messagesInOrder == null) return string.Empty;

            var parts = new List<Part>();
            bool hadEnvelope = false;
            // hadEnvelope becomes true if any single item has at least one envelope line, so one
            // wrapped message switches the whole save to the envelope path.
            foreach (Hl7BatchSaveItem item in messagesInOrder)
                hadEnvelope |= AddParts(parts, item.Text ?? string.Empty, item.Saved, item.Deleted);

            // Without any envelope, unsaved messages are skipped and each included one is ended by
            // CRLF; for example, saved "A" and "B" with an unsaved message between them give
            // "A\r\nB\r\n".
            if (!hadEnvelope)
            {
                var unwrapped = new StringBuilder();
                foreach (Part part in parts)
                {
                    if (!part.Included) continue;
                    unwrapped.Append(part.Text);
                    unwrapped.Append("\r\n");
                }
                return unwrapped.ToString();
            }

            MoveTrailersAfterLaterMessages(parts);
            // Only groups that had messages and lost all of them are removed; a group that had no
            // messages to begin with stays.
            List<Part> kept = DropEmptiedBatches(parts);
            UpdateCounts(kept);
            return Write(kept);
        }

        /// <summary>
        /// Envelope lines in the middle of the text stay part of the message and are dropped with
        /// it. When neither the first nor the last line is an envelope segment, there is nothing to
        /// keep and the body is returned alone.
        /// </summary>
        public static string KeepEnvelopeOnly(string text)
        {
            text = (text ?? string.Empty).TrimEnd('\r', '\n');
            if (!StartsWithEnvelopeSegment(text) && !EndsWithEnvelopeSegment(text))
                return LeftOutMessage;

            SplitEnvelope(text, out string leading, out string trailing);
            return Wrap(leading, LeftOutMessage, trailing);
        }

        private static bool StartsWithEnvelopeSegment(string text)
        {
            return GetEnvelopeTag(text, 0, IndexOfLineEnd(text, 0)) != null;
        }

        private static bool EndsWithEnvelopeSegment(string text)
        {
            int lineStart = LastLineStart(text);
            return GetEnvelopeTag(text, lineStart, text.Length - lineStart) != null;
        }

        /// <summary>
        /// Joins the pieces with a single CR between non-empty ones; with nothing to add, the text
        /// is returned untouched, including its line ends.
        /// </summary>
        public static string Wrap(string before, string text, string after)
        {
            if (string.IsNullOrEmpty(before) && string.IsNullOrEmpty(after))
                return text ?? string.Empty;

            string message = (text ?? string.Empty).TrimEnd('\r', '\n');
            return JoinSegments(JoinSegments(before, message), after);
        }

        /// <summary>
        /// The deleted message's own envelope lines and any lines it was already carrying
        /// (deletedBefore, deletedAfter) are combined in document order. They are appended after
        /// previousAfter or, when there is no previous message, put before nextBefore. Returns
        /// false, leaving both refs unchanged, when there was nothing to carry or no neighbour to
        /// take it. Example: deleting "BHS|..\rMSH|..\rBTS|.." with a previous message appends
        /// "BHS|..\rBTS|.." to previousAfter.
        /// </summary>
        public static bool CarryOnDelete(string deletedText, string deletedBefore, string deletedAfter, bool hasPrevious, bool hasNext, ref string previousAfter, ref string nextBefore)
        {
            SplitEnvelope(deletedText ?? string.Empty, out string leading, out string trailing);
            string text = JoinSegments(JoinSegments(JoinSegments(deletedBefore, leading), trailing), deletedAfter);
            if (text.Length == 0) return false;

            if (hasPrevious)
            {
                previousAfter = JoinSegments(previousAfter, text);
                return true;
            }
            if (hasNext)
            {
                nextBefore = JoinSegments(text, nextBefore);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the message text; the envelope lines before it go into leading and those after
        /// it into trailing, each joined by CR. Text made only of envelope lines has no message
        /// part, so every line goes to leading and the message is empty.
        /// </summary>
        public static string SplitEnvelope(string text, out string leading, out string trailing)
        {
            var parts = new List<Part>();
            AddParts(parts, text ?? string.Empty, true);
            var leadingText = new StringBuilder();
            var trailingText = new StringBuilder();
            string message = string.Empty;
            bool foundMessage = false;

            foreach (Part part in parts)
            {
                if (part.Kind == PartKind.Message)
                {
                    message = part.Text;
                    foundMessage = true;
                    continue;
                }
                StringBuilder target = foundMessage ? trailingText : leadingText;
                if (target.Length > 0) target.Append('\r');
                target.Append(part.Text);
            }

            leading = leadingText.ToString();
            trailing = trailingText.ToString();
            return message;
        }

        /// <summary>
        /// Null or empty pieces add no separator, so joining with an empty side never leaves a
        /// stray CR.
        /// </summary>
        private static string JoinSegments(string first, string second)
        {
            if (string.IsNullOrEmpty(first)) return second ?? string.Empty;
            if (string.IsNullOrEmpty(second)) return first;
            return first + "\r" + second;
        }

        /// <summary>
        /// Scans every line, not just the first and last, splitting on CR or LF; the empty line
        /// between a CR and an LF is too short for a tag and is skipped.
        /// </summary>
        public static bool ContainsEnvelopeSegment(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;

            int start = 0;
            while (start < text.Length)
            {
                int end = IndexOfLineEnd(text, start);
                if (GetEnvelopeTag(text, start, end - start) != null) return true;
                start = end + 1;
            }
            return false;
        }

        /// <summary>
        /// Peels envelope lines off the start, then off the end, of one message's text; lines in
        /// between stay in the message. Parts peeled from the start are still typed by tag, so a
        /// leading BTS is a trailer. The message part is omitted when deleted or when envelope
        /// lines took the whole text. Returns whether any envelope line was found.
        /// </summary>
        private static bool AddParts(List<Part> parts, string text, bool included, bool deleted = false)
        {
            string content = text.TrimEnd('\r', '\n');
            var headers = new List<Part>();
            var trailers = new List<Part>();

            while (content.Length > 0)
            {
                int lineEnd = IndexOfLineEnd(content, 0);
                string tag = GetEnvelopeTag(content, 0, lineEnd);
                if (tag == null) break;

                headers.Add(CreateEnvelopePart(content.Substring(0, lineEnd), tag));
                // SkipLineEnd treats CRLF as one break, so the next line does not begin with LF.
                content = lineEnd >= content.Length ? string.Empty : content.Substring(SkipLineEnd(content, lineEnd));
            }

            while (content.Length > 0)
            {
                int lineStart = LastLineStart(content);
                string tag = GetEnvelopeTag(content, lineStart, content.Length - lineStart);
                if (tag == null) break;

                trailers.Insert(0, CreateEnvelopePart(content.Substring(lineStart), tag));
                // Example: "M\r\nBTS|1" cuts at index 3, leaving "M\r\n", and trimming LF then CR
                // gives "M".
                content = content.Substring(0, lineStart).TrimEnd('\n').TrimEnd('\r');
            }

            parts.AddRange(headers);
            bool hadEnvelope = headers.Count > 0 || trailers.Count > 0;
            // Without envelope lines the original text is used, trimmed only at its end.
            if (!hadEnvelope) content = text.TrimEnd('\r', '\n');
            if (!deleted && (!hadEnvelope || content.Length > 0)) parts.Add(new Part { Kind = PartKind.Message, Text = content, Included = included });
            parts.AddRange(trailers);
            return hadEnvelope;
        }

        /// <summary>
        /// Tag is kept alongside the kind because grouping and recounting match on the exact tag.
        /// </summary>
        private static Part CreateEnvelopePart(string text, string tag)
        {
            bool isHeader = tag == "FHS" || tag == "BHS";
            return new Part { Kind = isHeader ? PartKind.Header : PartKind.Trailer, Text = text, Tag = tag };
        }

        /// <summary>
        /// When the parts end with messages that follow a trailer, moves those messages in front of
        /// that run of trailers so they join the last group. Example: [BHS, M1, BTS, M2] becomes
        /// [BHS, M1, M2, BTS]; [FHS, BHS, M1, BTS, FTS, M2] becomes [FHS, BHS, M1, M2, BTS, FTS].
        /// Nothing moves if the list ends in a non-message, is all messages, or the final messages
        /// follow a header.
        /// </summary>
        private static void MoveTrailersAfterLaterMessages(List<Part> parts)
        {
            int trailerStart = parts.Count;
            while (trailerStart > 0 && parts[trailerStart - 1].Kind == PartKind.Message)
                trailerStart--;
            if (trailerStart == parts.Count || trailerStart == 0 || parts[trailerStart - 1].Kind != PartKind.Trailer) return;

            int headerEnd = trailerStart;
            while (headerEnd > 0 && parts[headerEnd - 1].Kind == PartKind.Trailer)
                headerEnd--;

            List<Part> moved = parts.GetRange(trailerStart, parts.Count - trailerStart);
            parts.RemoveRange(trailerStart, parts.Count - trailerStart);
            parts.InsertRange(headerEnd, moved);
        }

        /// <summary>
        /// A message starts kept only when it is included; envelope parts start kept. Batch groups
        /// are checked before file groups, and both passes clear flags in the same array.
        /// </summary>
        private static List<Part> DropEmptiedBatches(List<Part> parts)
        {
            var keep = new bool[parts.Count];
            for (int i = 0; i < parts.Count; i++)
                keep[i] = parts[i].Kind != PartKind.Message || parts[i].Included;

            DropEmptied(parts, keep, "BHS", "BTS");
            DropEmptied(parts, keep, "FHS", "FTS");

            var kept = new List<Part>();
            for (int i = 0; i < parts.Count; i++)
            {
                if (keep[i])
                    kept.Add(parts[i]);
            }
            return kept;
        }

        /// <summary>
        /// For each part tagged headerTag, counts the messages up to its group end. If there were
        /// some and none is kept, it clears the header, everything inside and the closing trailer.
        /// When the group ends at something other than its trailer, that part is left alone.
        /// Scanning resumes at the group end, so a following header of the same tag is checked
        /// next. Example: [BHS, M1 excluded, BTS, BHS, M2, BTS] drops the first batch only.
        /// </summary>
        private static void DropEmptied(List<Part> parts, bool[] keep, string headerTag, string trailerTag)
        {
            int index = 0;
            while (index < parts.Count)
            {
                if (parts[index].Tag != headerTag)
                {
                    index++;
                    continue;
                }

                int endIndex = FindGroupEnd(parts, index, headerTag, trailerTag);
                int messages = 0;
                int included = 0;
                for (int i = index + 1; i < endIndex; i++)
                {
                    if (parts[i].Kind != PartKind.Message) continue;
                    messages++;
                    if (keep[i]) included++;
                }

                if (messages > 0 && included == 0)
                {
                    for (int i = index; i <= endIndex && i < parts.Count; i++)
                    {
                        if (i == endIndex && parts[i].Tag != trailerTag) break;
                        keep[i] = false;
                    }
                }
                index = endIndex;
            }
        }

        /// <summary>
        /// A group ends at its own trailer or at the next header of its kind; a batch also ends at
        /// any FHS or FTS, so it never spans file lines. Without any of these it runs to
        /// parts.Count, which the caller's loop bound allows for.
        /// </summary>
        private static int FindGroupEnd(List<Part> parts, int headerIndex, string headerTag, string trailerTag)
        {
            for (int i = headerIndex + 1; i < parts.Count; i++)
            {
                if (parts[i].Tag == trailerTag || parts[i].Tag == headerTag)
                    return i;
                if (headerTag == "BHS" && (parts[i].Tag == "FHS" || parts[i].Tag == "FTS"))
                    return i;
            }
            return parts.Count;
        }

        /// <summary>
        /// Walks the kept parts in order. Each BTS gets the number of messages since the last FHS,
        /// BHS or BTS; each FTS gets the number of BTS since the last FHS or FTS. Example: FHS,
        /// BHS, M, M, BTS, BHS, M, BTS, FTS sets the BTS counts to 2 and 1 and the FTS count to 2.
        /// </summary>
        private static void UpdateCounts(List<Part> parts)
        {
            int messages = 0;
            int groups = 0;
            foreach (Part part in parts)
            {
                if (part.Kind == PartKind.Message)
                {
                    messages++;
                    continue;
                }

                switch (part.Tag)
                {
                    case "FHS":
                        groups = 0;
                        messages = 0;
                        break;
                    case "BHS":
                        messages = 0;
                        break;
                    case "BTS":
                        part.Text = SetCount(part.Text, messages);
                        messages = 0;
                        groups++;
                        break;
                    case "FTS":
                        part.Text = SetCount(part.Text, groups);
                        groups = 0;
                        messages = 0;
                        break;
                }
            }
        }

        /// <summary>
        /// Replaces field 1 only when it is present and all digits after trimming, so surrounding
        /// spaces are replaced along with the number. Example: "BTS|5|note" with count 3 becomes
        /// "BTS|3|note", while "BTS||note" and "BTS|x|" stay as they are.
        /// </summary>
        private static string SetCount(string segment, int count)
        {
            if (segment.Length < 5) return segment;

            char separator = segment[3];
            int valueStart = 4;
            int valueEnd = segment.IndexOf(separator, valueStart);
            if (valueEnd < 0) valueEnd = segment.Length;

            string value = segment.Substring(valueStart, valueEnd - valueStart).Trim();
            if (value.Length == 0 || !IsDigits(value)) return segment;

            return segment.Substring(0, valueStart) + count.ToString(CultureInfo.InvariantCulture) + segment.Substring(valueEnd);
        }

        private static bool IsDigits(string value)
        {
            foreach (char current in value)
            {
                if (current < '0' || current > '9') return false;
            }
            return true;
        }

        /// <summary>
        /// openBatch means the last written part was a message or a trailer. A message after one of
        /// those starts with CRLF, a trailer joins the part before it with CR, and a header always
        /// ends with CR so the next part continues the segment run. Example: [FHS, BHS, M1, M2,
        /// BTS, FTS] writes "FHS\rBHS\rM1\r\nM2\rBTS\rFTS\r\n".
        /// </summary>
        private static string Write(List<Part> parts)
        {
            var builder = new StringBuilder();
            bool openBatch = false;

            foreach (Part part in parts)
            {
                switch (part.Kind)
                {
                    case PartKind.Header:
                        if (openBatch) builder.Append("\r\n");
                        builder.Append(part.Text);
                        builder.Append('\r');
                        openBatch = false;
                        break;
                    case PartKind.Message:
                        if (openBatch) builder.Append("\r\n");
                        builder.Append(part.Text);
                        openBatch = true;
                        break;
                    default:
                        if (openBatch) builder.Append('\r');
                        builder.Append(part.Text);
                        openBatch = true;
                        break;
                }
            }

            if (openBatch) builder.Append("\r\n");
            return builder.ToString();
        }

        /// <summary>
        /// A line counts as an envelope segment only when it has at least four characters, one of
        /// the four tags, and a fourth character that is neither a letter, a digit nor whitespace;
        /// "BTSX" and "FHS " do not match.
        /// </summary>
        private static string GetEnvelopeTag(string text, int start, int length)
        {
            if (length < 4) return null;
            char separator = text[start + 3];
            if (char.IsLetterOrDigit(separator) || char.IsWhiteSpace(separator)) return null;

            string tag = text.Substring(start, 3);
            return tag == "FHS" || tag == "BHS" || tag == "BTS" || tag == "FTS" ? tag : null;
        }

        /// <summary>
        /// Returns text.Length when no break follows, so the last line runs to the end.
        /// </summary>
        private static int IndexOfLineEnd(string text, int start)
        {
            int end = text.IndexOfAny(new[] { '\r', '\n' }, start);
            return end < 0 ? text.Length : end;
        }

        private static int SkipLineEnd(string text, int lineEnd)
        {
            int next = lineEnd + 1;
            if (text[lineEnd] == '\r' && next < text.Length && text[next] == '\n') next++;
            return next;
        }

        /// <summary>
        /// Returns 0 when the text has no line break.
        /// </summary>
        private static int LastLineStart(string text)
        {
            int lineEnd = text.LastIndexOfAny(new[] { '\r', '\n' });
            return lineEnd < 0 ? 0 : lineEnd + 1;
        }

        private enum PartKind { Header, Message, Trailer }

        /// <summary>
        /// One piece of the saved text: Tag is null for messages, and Included is set only for
        /// messages, from the item's Saved flag.
        /// </summary>
        private sealed class Part
        {
            public PartKind Kind;
            public string Text;
            public string Tag;
            public bool Included;
        }
    }

    /// <summary>
    /// Saved decides whether the message is written; Deleted removes the message itself, while any
    /// envelope lines in its text are still kept in the save.
    /// </summary>
    public struct Hl7BatchSaveItem
    {
        public Hl7BatchSaveItem(string text, bool saved, bool deleted)
        {
            Text = text;
            Saved = saved;
            Deleted = deleted;
        }

        public string Text { get; }
        public bool Saved { get; }
        public bool Deleted { get; }
    }
}
