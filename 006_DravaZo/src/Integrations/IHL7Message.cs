/*
 * Interfaces for reading and editing an HL7 v2 message one level at a time: the message holds
 * segments, a segment holds fields, a field holds components and a component holds sub-components.
 * Every level is an IHL7Part with its own Text and SetText. Each level reaches the next by a
 * numeric location, by a location code, or through the matching collection interface. Segment and
 * field lookups also have overloads that take a repeat index. IHL7Message is also an IMessage, so
 * one object serves code that knows only IMessage.
 */
using System.Collections.Generic;

namespace DravaZo.Integrations
{
    /// <summary>
    /// Any part of an HL7 v2 message: segment, field, component or sub-component.
    /// </summary>
    public interface IHL7Part
    {
        string Text { get; }
        void SetText(string text);
    }

    public interface IHL7SubComponent : IHL7Part
    {
        string LocationCode { get; }
        void SetTextEncoded(string text);
    }

    public interface IHL7Component : IHL7Part
    {
        string LocationCode { get; }
        void SetTextEncoded(string text);
        IHL7SubComponents GetSubComponents();
        IHL7SubComponent GetSubComponent(int subComponentLocation);
        IHL7SubComponent GetSubComponent(string locationCode);
        string GetSubComponentValue(int subComponentLocation);
    }

    public interface IHL7Field : IHL7Part
    {
        string LocationCode { get; }
        bool IsFieldRepeated { get; }
        void SetTextEncoded(string text);
        IHL7Components GetComponents();
        IHL7Component GetComponent(int componentLocation);
        /// <summary>
        /// The repeatIndex overload names one occurrence of a repeated field; the single-argument
        /// overload takes no index.
        /// </summary>
        IHL7Component GetComponent(int componentLocation, int repeatIndex);
        IHL7Component GetComponent(string locationCode);
        string GetComponentValue(int componentLocation);
        string GetSubComponentValue(int componentLocation, int subComponentLocation);
        ICollection<IHL7Field> GetRelatedRepeatFields();
        /// <summary>
        /// The bool overload states whether the field itself is left out of the returned fields.
        /// </summary>
        ICollection<IHL7Field> GetRelatedRepeatFields(bool excludeCurrent);
    }

    public interface IHL7Segment : IHL7Part
    {
        string Header { get; }
        string LocationCode { get; }
        string GetPath();
        IHL7Fields GetFields();
        IHL7Field GetField(int fieldLocation);
        IHL7Field GetField(int fieldLocation, int repeatIndex);
        IHL7Field GetField(string locationCode);
        string GetFieldValue(int fieldLocation);
        string GetFieldValue(int fieldLocation, int repeatIndex);
        string GetComponentValue(int fieldLocation, int componentLocation);
        /// <summary>
        /// The overloads with fieldRepeatIndex reach into one repetition of the field; those
        /// without it take no repeat index.
        /// </summary>
        string GetComponentValue(int fieldLocation, int fieldRepeatIndex, int componentLocation);
        string GetSubComponentValue(int fieldLocation, int componentLocation, int subComponentLocation);
        string GetSubComponentValue(int fieldLocation, int fieldRepeatIndex, int componentLocation, int subComponentLocation);
    }

    /// <summary>
    /// These four collection interfaces add no members to ICollection; each only gives its level's
    /// collection a type of its own.
    /// </summary>
    public interface IHL7Segments : ICollection<IHL7Segment> { }
    public interface IHL7Fields : ICollection<IHL7Field> { }
    public interface IHL7Components : ICollection<IHL7Component> { }
    public interface IHL7SubComponents : ICollection<IHL7SubComponent> { }

    /// <summary>
    /// An HL7 v2 message as the workflow and custom code see it.
    /// </summary>
    public interface IHL7Message : IHL7Part, IMessage
    {
        IHL7Segments GetSegments();
        IHL7Segments GetSegments(string header);
        IHL7Segment GetSegment(string locationCode);
        /// <summary>
        /// Returns the base IHL7Part, so code that needs a field or component members casts the
        /// result to the deeper interface.
        /// </summary>
        IHL7Part GetPart(string path);
        void AddSegment(IHL7Segment segment);
        void AddSegment(string segment);
        void RemoveSegment(IHL7Segment segment);
        void BeginUpdate();
        void EndUpdate();
    }
}
