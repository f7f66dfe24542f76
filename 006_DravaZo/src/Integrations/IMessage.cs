using System;
using System.Collections.Generic;

namespace DravaZo.Integrations
{
    /// <summary>
    /// A message of any type as the workflow and custom code see it.
    /// </summary>
    public interface IMessage : IDisposable
    {
        string Text { get; }
        void SetText(string text);
        string GetValueAtPath(string path);
        void SetValueAtPath(string toPath, string fromValue);
        void SetStructureAtPath(string toPath, string fromValue);
    }

    /// <summary>
    /// A plain text message that lines can be added to.
    /// </summary>
    public interface ITextMessage : IMessage
    {
        new void SetText(string text);
        void AppendLine(string fromValue);
    }

    /// <summary>
    /// A JSON message whose raw structures can be read by path.
    /// </summary>
    public interface IJsonMessage : IMessage
    {
        string GetStructureAtPath(string path);
        List<string> GetChildStructuresAtPath(string path);
    }

    /// <summary>
    /// A DICOM message, readable as DICOM JSON or DICOM XML.
    /// </summary>
    public interface IDicomMessage : IJsonMessage
    {
        string GetJson();
        string GetXml();
    }
}
