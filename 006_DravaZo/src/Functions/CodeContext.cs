using DravaZo.Integrations;

namespace DravaZo.Functions
{
    /// <summary>
    /// The globals a C# script of a Code activity or Code transformer sees: the workflow instance it runs in
    /// and the activity it runs for.
    /// </summary>
    public class CodeContext
    {
        public IWorkflowInstance workflowInstance;

        public IActivityInstance activityInstance;
    }
}
