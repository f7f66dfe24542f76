using DravaZo.Functions.Senders;
using DravaZo.Functions.SourceProviders;

namespace DravaZo.Functions.EditorSendingBehaviours;

/// <summary>
/// Behaviour executed when a message is sent into the workflow via the editor
/// <seealso cref="ISender"/>
/// </summary>
public interface IEditorSendingBehaviour : IFunctionProvider, ISender
{
    /// <summary>
    /// The SourceProvider used to provide the next user message into
    /// the workflow, if there is one.
    /// </summary>
    ISourceProvider AutomaticSend(WorkflowInstance workflowInstance);
}
