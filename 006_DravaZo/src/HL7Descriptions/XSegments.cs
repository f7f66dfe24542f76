/*
 * Builds XSegment objects from the segments schema held by an XsdManager and caches them.
 * GetByName keeps every successful lookup in one dictionary. LoadAllSegmentsWithoutMessageType
 * scans all top-level schema elements once and keeps a separate dictionary, so the same code can
 * have two distinct objects. GetFieldsBelongingToSegment combines a lookup with the segment's
 * child parts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace DravaZo.HL7Descriptions
{
    public class XSegments
    {
        Dictionary<string, XSegment> segments = new Dictionary<string, XSegment>();
        Dictionary<string, XSegment> segmentsWithoutMessageType = new Dictionary<string, XSegment>();

        static XNamespace aw = XNamespace.Get("http://www.w3.org/2001/XMLSchema");

        public XSegments(XsdManager xsdManager)
        {
            XsdManager = xsdManager;
            Fields = new XFields(xsdManager);
        }

        public XsdManager XsdManager { get; set; }

        public XFields Fields;

        public XSegment GetByName(string name)
        {
            // Only segments that are found are cached. The name is used as given, with no caret
            // replacement.
            if (!segments.ContainsKey(name))
            {
                var segment = GetByName(XsdManager, name);
                if (segment != null)
                    segments[name] = segment;
                else
                    return null;
            }
            return segments[name];
        }
        public static XSegment GetByName(XsdManager xsdManager, string name)
        {
            var element = Helper.GetElementByName(xsdManager.SegmentRootElement, name);
            if (element != null)
            {
                return new XSegment(xsdManager, element, 0, 0);
            }
            return null;
        }
        
        public List<XBasePart> GetFieldsBelongingToSegment(string segmentName)
        {
            var segment = GetByName(segmentName);
            return segment != null ? segment.GetChildParts() : null;
        }


        private bool allSegmentsLoaded = false;
        public List<XSegment> LoadAllSegmentsWithoutMessageType()
        {

            // The scan runs once. Later calls only copy the cached values into a new list, whose
            // order follows the dictionary and is not guaranteed.
            if (!allSegmentsLoaded)
            {
                var elements = from el in XsdManager.SegmentRootElement.Elements(aw + "element") select el;

                foreach (var element in elements)
                {
                    var segment = new XSegment(XsdManager, element, int.MinValue, int.MinValue);
                    // When two top-level elements give the same Name, the first one is kept.
                    if (!segmentsWithoutMessageType.ContainsKey(segment.Name))
                    {
                        segmentsWithoutMessageType[segment.Name] = segment;
                    }
                }
                allSegmentsLoaded = true;
            }
            return segmentsWithoutMessageType.Values.ToList();
        }

        public List<XSegment> GetLoadedSegments()
        {
            return segments.Values.ToList();
        }
    }
}
