/*
 * Defines asynchronous loading of all logs or of one workflow's logs by ID, and clearing them.
 */
using System;

namespace IntegrationHost.Types
{
    public interface IMessageLogViewer
    {
        System.Threading.Tasks.Task LoadLogs();
        System.Threading.Tasks.Task LoadLogs(Guid workflowID);
        System.Threading.Tasks.Task ClearLogs();
    }
}
