/*
 * Serves a workflow from HTTP requests: FunctionPrepare starts an HttpReceiverService, on its own
 * HttpListener or on the host's service address, and the service fills a locked
 * InboundMessageQueue. Each FunctionGetNext waits briefly, dequeues one request, copies its
 * method, client address, query parameters and URL sections into workflow variables, raises
 * MessageReceived, and hands the item back to the service with any response text. Cancel and close
 * signal the service, then wait a bounded time for queued requests to drain.
 */
using DravaZo.Execution;
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.Receivers;
using DravaZo.Http;
using DravaZo.MessageLog;
using System;
using System.Net;
using System.Threading;

namespace DravaZo.Functions.Receivers
{
    public class HttpReceiver : Receiver
    {
        /// <summary>
        /// Created in FunctionPrepare; the cancel and close paths skip it when it was never
        /// created.
        /// </summary>
        private HttpReceiverService httpReceiverService;

        public override event MessageReceivedEventHandler MessageReceived;
        public IHttpReceiverSetting Setting { get { return (IHttpReceiverSetting)baseSetting; } }

        protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {
            try
            {

                // An own listener needs its URL reserved on Windows first, with the default
                // certificate or the configured thumbprint; elsewhere the listener is created
                // without a reservation.
                if (!Setting.UseIntegrationHostServiceAddress)
                {
                    // URL reservations (netsh, http.sys) exist only on Windows.
                    if (OperatingSystem.IsWindows() && Setting.UseDefaultSSLCertificate)
                    {
                        HttpHelpers.EnableUrlToBeOpenedWithoutElevation(Setting.GetURL(true), HttpHelpers.AssemblyGuid);
                    }
                    else if (OperatingSystem.IsWindows())
                    {
                        HttpHelpers.EnableUrlToBeOpenedWithoutElevation(Setting.GetURL(true), HttpHelpers.AssemblyGuid, Setting.CertificateThumbPrint);
                    }
                    HttpListener httpListener = new HttpListener();
                    httpReceiverService = new HttpReceiverService(httpListener, Setting);
                }
                else
                {
                    httpReceiverService = new HttpReceiverService(Setting);
                }
                httpReceiverService.Start();
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Signals cancellation, waits 100 ms, then polls up to 2 s for the inbound queue to empty,
        /// returning after 2 s even if requests remain.
        /// </summary>
        protected override void FunctionCanceled()
        {
            base.FunctionCanceled();
            if (httpReceiverService != null)
            {
                httpReceiverService.Cancel();
                Thread.Sleep(100);
                SpinWait.SpinUntil(() => httpReceiverService.InboundMessageQueue.Count == 0 && httpReceiverService.InboundMessageQueue.Count == 0, 2000);
            }
        }
        /// <summary>
        /// Same bounded drain as cancellation, after closing the service.
        /// </summary>
        protected override void FunctionClosed()
        {
            base.FunctionClosed();
            if (httpReceiverService != null)
            {
                httpReceiverService.Close();
                Thread.Sleep(100);
                SpinWait.SpinUntil(() => httpReceiverService.InboundMessageQueue.Count == 0 && httpReceiverService.InboundMessageQueue.Count == 0, 2000);
            }
        }

        /// <summary>
        /// One request per call; any exception is recorded on the trace and passed to Errored, and
        /// the trace is completed in every case.
        /// </summary>
        protected override void FunctionGetNext(WorkflowInstance workflowInstance)
        {
            WorkflowRuntimeExecutionRequest? executionRequest = null;
            WorkflowExecutionTraceContext? executionTrace = null;
            bool ownsExecutionRequest = false;
            try
            {
                httpReceiverService.WaitForInboundMessage(200);
                QueueItem lastMessage;
                // Locked because the service adds to the same queue; only the check and dequeue
                // are inside the lock.
                lock (httpReceiverService.InboundMessageQueue)
                {
                    if (httpReceiverService.InboundMessageQueue.Count == 0)
                    {
                        Pending = true;
                        return;
                    }
                    lastMessage = httpReceiverService.InboundMessageQueue.Dequeue();
                }
                Pending = false;
                executionTrace = BeginReceiverExecutionTrace(workflowInstance, out executionRequest, out ownsExecutionRequest);

                // A queue item carrying an ErrorMessage is thrown here, so it reaches Errored and
                // this call never returns a response for it.
                if (!string.IsNullOrEmpty(lastMessage.ErrorMessage))
                {
                    throw new Exception(lastMessage.ErrorMessage);
                }
                workflowInstance.SetVariable("HttpMethod", lastMessage.HttpMethod);
                if (!String.IsNullOrEmpty(lastMessage.ClientIP))
                {
                    workflowInstance.SetVariable("ClientIP", lastMessage.ClientIP);
                }
                // Configured parameters with a default sample value are set first; a non-empty
                // inbound value for a configured key then overwrites it, and unconfigured keys are
                // ignored.
                if (Setting.ExtractParameters)
                {
                    foreach (var item in Setting.QueryStringParameters)
                    {
                        if (item.Value.SampleValueIsDefaultValue)
                        {
                            workflowInstance.SetVariable(item.Key, item.Value.SampleVariableValue);
                        }
                    }
                    foreach (var item in lastMessage.InboundParameters)
                    {
                        if (Setting.QueryStringParameters.ContainsKey(item.Key) && item.Value != "")
                        {
                            workflowInstance.SetVariable(item.Key, item.Value);
                        }
                    }
                }
                if (Setting.ExtractUrlSections)
                {
                    foreach (var item in Setting.UrlSections)
                    {
                        if (item.SampleValueIsDefaultValue)
                        {
                            workflowInstance.SetVariable(item.VariableName, item.SampleVariableValue);
                        }
                    }
                    // Sections map by position up to the shorter list: with three configured
                    // sections and a request carrying two, only the first two come from the URL,
                    // each unescaped, and an empty section keeps its default.
                    for (int i = 0; i < Math.Min(Setting.UrlSections.Count, lastMessage.UrlSections.Length); i++)
                    {
                        if (lastMessage.UrlSections[i] != "")
                        {
                            workflowInstance.SetVariable(Setting.UrlSections[i].VariableName, Uri.UnescapeDataString(lastMessage.UrlSections[i]));
                        }
                    }
                }

                MessageLogger.Instance.AddMessage(new MessageEvent(lastMessage.Message, workflowInstance, Setting.Id, LogItemStatus.Processing, LogItemDataType.Received));
                // The function message is disposed after the handlers have run.
                using (var functionMessage = FunctionHelpers.GetFunctionMessage(lastMessage.Message, Setting.MessageType, Setting.MessageTypeOptions))
                {
                    workflowInstance.AddActivity(functionMessage, Setting.Id);

                    if (executionTrace == null)
                    {
                        MessageReceived?.Invoke(this, ref workflowInstance);
                    }
                    else
                    {
                        InvokeMessageReceived(MessageReceived, ref workflowInstance, executionTrace, executionRequest);
                    }
                }
                // The response text, or an empty string when the workflow set none, is logged and
                // stored on the queue item.
                if (!Setting.ReturnNoResponse)
                {
                    var responseaData = workflowInstance.ResponseMessage == null ? "" : workflowInstance.ResponseMessage.Text;
                    MessageLogger.Instance.AddMessage(new MessageEvent(responseaData, workflowInstance, Setting.Id, LogItemStatus.Processing, LogItemDataType.Response));
                    lastMessage.ResponseMessage = responseaData;
                    executionTrace?.Record(IntegrationHost.Types.WorkflowExecutionTraceLevel.Standard, executionRequest, workflowInstance, "response.prepared", "prepared");
                }

                executionTrace?.Record(IntegrationHost.Types.WorkflowExecutionTraceLevel.Standard, executionRequest, workflowInstance, "receiver.disposition.requested", "queued", "http.response");
                // The item is returned to the service even with ReturnNoResponse, then without a
                // response text set here.
                httpReceiverService.ReturnResponseMessage(lastMessage);
            }
            catch (Exception ex)
            {
                executionTrace?.Record(IntegrationHost.Types.WorkflowExecutionTraceLevel.Standard, executionRequest, workflowInstance, "receiver.disposition.failed", "failed", ex.Message);
                Errored(workflowInstance, ex.Message, ex);
            }
            finally
            {
                CompleteReceiverExecutionTrace(executionTrace, executionRequest, workflowInstance, ownsExecutionRequest);
            }
        }
    }
}
