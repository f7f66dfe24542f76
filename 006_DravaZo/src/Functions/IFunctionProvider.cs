/*
 * Common lifecycle contract for workflow functions. Prepare receives the setting, the send/receive
 * manager and the workflow instance, and separate methods handle success, rollback, cancel and
 * close.
 */
using DravaZo.Functions.Settings;

namespace DravaZo.Functions;

public interface IFunctionProvider
{
    void Prepare(ISetting setting, ISendReceiveManager manager, WorkflowInstance workflowInstance);

    void AllFunctionsSucceded(WorkflowInstance workflowInstance);

    void RollBack(WorkflowInstance workflowInstance);

    void Cancel();

    void Close();

    FunctionProviderStatuses Status { get; set; }

    string ErrorMessage { get; set; }

}
