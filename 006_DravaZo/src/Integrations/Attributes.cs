using System;

namespace DravaZo.Integrations
{
    /// <summary>
    /// Leaves a member (or the named member) out of what the AI assistant is told about a setting.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class AiIgnoreAttribute : Attribute
    {
        public AiIgnoreAttribute() { }
        public AiIgnoreAttribute(string member) { Member = member; }
        public string Member { get; }
    }

    /// <summary>
    /// Describes a setting or member to the AI assistant.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class AiDescriptionAttribute : Attribute
    {
        public AiDescriptionAttribute(string description) { Description = description; }
        public string Description { get; }
    }

    /// <summary>
    /// An example value of a member for the AI assistant.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class AiExampleAttribute : Attribute
    {
        public AiExampleAttribute(string example) { Example = example; }
        public string Example { get; }
    }

    /// <summary>
    /// The allowed range of a numeric member for the AI assistant.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class AiRangeAttribute : Attribute
    {
        public AiRangeAttribute(int minimum, int maximum) { Minimum = minimum; Maximum = maximum; }
        public int Minimum { get; }
        public int Maximum { get; }
    }

    /// <summary>
    /// A parameter that a custom activity or transformer takes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ParameterAttribute : Attribute
    {
        public ParameterAttribute(string name, string description, bool isRequired)
        {
            Name = name;
            Description = description;
            IsRequired = isRequired;
        }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsRequired { get; set; }
    }

    /// <summary>
    /// The message a custom activity takes in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class InMessageAttribute : Attribute
    {
        public TypeOfMessages MessageType { get; set; }
        public string SampleTemplateMessage { get; set; }
        public bool UserCanEditTemplate { get; set; }
    }

    /// <summary>
    /// The response message a custom activity gives back.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class OutMessageAttribute : Attribute
    {
        public TypeOfMessages MessageType { get; set; }
        public TypeOfMessages DefaultMessageType { get; set; }
        public string SampleResponseMessage { get; set; }
    }
}
