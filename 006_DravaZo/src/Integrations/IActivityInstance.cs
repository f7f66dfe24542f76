using System;

namespace DravaZo.Integrations
{
    /// <summary>
    /// One executed step of a workflow instance: its message, response and filter outcome.
    /// </summary>
    public interface IActivityInstance
    {
        Guid Id { get; }
        string Name { get; }
        IMessage Message { get; }
        IMessage ResponseMessage { get; }
        bool Filtered { get; set; }
    }
}
