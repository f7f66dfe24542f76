/*
 * A message document with text, ids, validity and receipt details. Its parts are looked up by
 * PathSplitter, either singly or as a list.
 */
using System;
using System.Collections.Generic;

namespace DravaZo
{
    public interface IDocumentManagerMessage
    {
        string Text { get; set; }

        int InternalID {  get; set; }

        int FastMessagePointer {  get; set; }

        BasePart GetPart(PathSplitter path);

        List<BasePart> GetParts(PathSplitter path);

        bool IsValid {  get; set; }

        DateTime ReceivedDate { get; set; }

        bool JustReceived { get; set; }
    }
}
