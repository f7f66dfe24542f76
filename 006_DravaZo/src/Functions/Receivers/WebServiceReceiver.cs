/*
 * Receives messages through a handshake between two threads that share a
 * WebServiceReceiverService. SendMessage stores the inbound text, sets Status to receivedMessage,
 * and spins until Status becomes responded or two minutes pass. Meanwhile the receiver's
 * FunctionGetNext polls that Status and feeds the message into the workflow. It then stores the
 * response text in OutboundMessage and sets responded to release the caller. HttpRequestExtensions
 * adds helpers for reading an ASP.NET Core request body as a string or as bytes.
 */
using System;
using System.Text;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Threading;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json.Linq;


using DravaZo.Functions.Settings;
using DravaZo.Integrations;
using DravaZo.Functions; using DravaZo.Functions.Settings.Receivers;

using DravaZo.MessageLog;
using DravaZo.Execution;
using IntegrationHost.Types;

namespace DravaZo.Functions.Receivers
{
    public class WebServiceReceiver : Receiver
    {

        WebServiceReceiverService webServiceReceiverService;

        public WebServiceReceiver()
        {

        }

        public Settings.Receivers.IWebServiceReceiverSetting Setting { get { return (Settings.Receivers.IWebServiceReceiverSetting)this.baseSetting; } }

        #region Public Event Implementation     
        public override event MessageReceivedEventHandler MessageReceived;
        #endregion

        #region Protected Abstract Function Implementation    
        protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {
            throw new UnsupportedWcfReceiverException(
                UnsupportedWcfReceiverGuard.BuildMessage(Setting?.Name));
        }


        protected override void FunctionCanceled()
        {
            base.FunctionCanceled();
        }

        protected override void FunctionClosed()
        {
            base.FunctionClosed();
        }

        /// <summary>
        /// Called repeatedly. While no message has arrived it only sets Pending, and the trace is
        /// begun only once a message is in hand.
        /// </summary>
        protected override void FunctionGetNext(WorkflowInstance workflowInstance)
        {
            WorkflowRuntimeExecutionRequest executionRequest = null;
            WorkflowExecutionTraceContext traceContext = null;
            bool ownsTrace = false;

            try
            {
                if (webServiceReceiverService.Status != WebServiceReceiverService.WebServiceReceiverServiceStatus.receivedMessage)
                {
                    Pending = true;
                }
                else
                {
                    Pending = false;

                    traceContext = this.BeginReceiverExecutionTrace(workflowInstance, out executionRequest, out ownsTrace);

                    MessageLogger.Instance.AddMessage(new MessageEvent(webServiceReceiverService.InboundMessage, workflowInstance, Setting.Id, LogItemStatus.Processing, LogItemDataType.Received));
                    // The function message is disposed after the MessageReceived handlers return,
                    // so handlers must not hold it past that point.
                    using (IMessage functionMessage = FunctionHelpers.GetFunctionMessage(webServiceReceiverService.InboundMessage, Setting.MessageType, Setting.MessageTypeOptions))
                    {
                        workflowInstance.AddActivity(functionMessage, Setting.Id);

                        // Raise MessageReceived function
                        if (traceContext == null)
                        {
                            MessageReceived?.Invoke(this, ref workflowInstance);
                        }
                        else
                        {
                            this.InvokeMessageReceived(MessageReceived, ref workflowInstance, traceContext, executionRequest);
                        }
                    }
 
                    // Set In and Out Messages for logging and integration tests
                    if (!Setting.ReturnNoResponse)
                    {
                        // A workflow without a response message sends back an empty string.
                        string outboundMessage = workflowInstance.ResponseMessage == null ? "" : workflowInstance.ResponseMessage.Text;


                        MessageLogger.Instance.AddMessage(new MessageEvent(outboundMessage, workflowInstance, Setting.Id, LogItemStatus.Processing, LogItemDataType.Response));
                        webServiceReceiverService.OutboundMessage = outboundMessage;

                        traceContext?.Record(WorkflowExecutionTraceLevel.Summary, executionRequest, workflowInstance, "response.prepared", "prepared");
                        traceContext?.Record(WorkflowExecutionTraceLevel.Summary, executionRequest, workflowInstance, "receiver.disposition.requested", "queued", "web-service.response");
                        // Set last, after OutboundMessage is assigned, because this is what
                        // releases the waiting SendMessage call.
                        webServiceReceiverService.Status = WebServiceReceiverService.WebServiceReceiverServiceStatus.responded;
                    }

                }                
            }
            catch (Exception ex)
            {
                // The failure is recorded on the trace before Errored is called, and the finally
                // block still completes the trace.
                traceContext?.Record(WorkflowExecutionTraceLevel.Summary, executionRequest, workflowInstance, "receiver.disposition.failed", "failed", ex.Message);
                this.Errored(workflowInstance, ex.Message, ex);  
            }
            finally
            {
                this.CompleteReceiverExecutionTrace(traceContext, executionRequest, workflowInstance, ownsTrace);
            }
        }





        #endregion
    }

    /// <summary>
    /// Mailbox shared by the web service call and the receiver's polling loop. Status moves from
    /// waiting to receivedMessage to responded and back to waiting.
    /// </summary>
    public class WebServiceReceiverService : IWebServiceReceiverService
    {
        public enum WebServiceReceiverServiceStatus
        {
            waiting,
            receivedMessage,
            responded
        }

        

        public string SendMessage(string message)
        {
            // Cleared first, so a timed-out wait returns an empty string rather than an earlier
            // reply.
            OutboundMessage = "";
            this.InboundMessage = message;
            this.Status = WebServiceReceiverServiceStatus.receivedMessage;

            // SpinUntil returns after at most 120000 ms whether or not the receiver responded, and
            // its result is ignored.
            System.Threading.SpinWait.SpinUntil(() => { return this.Status == WebServiceReceiverServiceStatus.responded; }, (60 * 2) * 1000); //wait a maximum of 2 mins.
        
            // Reset to waiting in both cases, so the receiver's next poll sees no pending message.
            this.Status = WebServiceReceiverServiceStatus.waiting;

            return OutboundMessage;
        }

        public string InboundMessage { get; set; }
        public string OutboundMessage { get; set; }
        public WebServiceReceiverServiceStatus Status { get; set; }
    }

    public static class HttpRequestExtensions
    {
        /// <summary>
        /// Defaults to UTF-8. Disposing the reader also disposes request.Body, so the body is
        /// consumed by this call.
        /// </summary>
        public static async Task<string> GetRawBodyStringAsync(this Microsoft.AspNetCore.Http.HttpRequest request, Encoding encoding = null)
        {
            if (encoding == null)
                encoding = Encoding.UTF8;

            using (StreamReader reader = new StreamReader(request.Body, encoding))
                return await reader.ReadToEndAsync();
        }

        public static async Task<byte[]> GetRawBodyBytesAsync(this Microsoft.AspNetCore.Http.HttpRequest request)
        {
            // ToArray returns a new array sized to the bytes copied, not to the stream's initial
            // capacity.
            using (MemoryStream ms = new MemoryStream(20048))
            {
                await request.Body.CopyToAsync(ms);
                return ms.ToArray();
            }
        }
    }
}
