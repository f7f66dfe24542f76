/*
 * Error handling choices; StopWorkflow is first and so the default.
 */
namespace DravaZo.Functions.Settings
{
    public enum ErrorActions
    {
        StopWorkflow,
        Retry,
        MoveToDirectory,
        Delete
    }
}
