/*
 * Event delegate that passes the workflow instance by ref, so handlers can replace it.
 */
namespace DravaZo.Functions.Receivers;

public delegate void MessageReceivedEventHandler(object sender, ref WorkflowInstance workflowInstance );
