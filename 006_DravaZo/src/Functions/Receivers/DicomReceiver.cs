/*
 * Runs a fo-dicom listener on the configured port and feeds each received C-STORE instance into
 * the workflow. FunctionPrepare creates the server and passes this receiver as user state. Each
 * association gets a DicomScpService that finds the receiver through UserState, checks the calling
 * AE title, and for each stored file enqueues a DicomMessage and pulses QueueLock. FunctionGetNext
 * dequeues one message per call, raises MessageReceived and disposes the message. When the queue
 * is empty it waits on QueueLock for up to 200 ms. Cancel and close both pulse any waiter and
 * dispose the server.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using FellowOakDicom;
using FellowOakDicom.Network;
using DravaZo.Functions.Settings.Receivers;
using NLog;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Text;
using DravaZo.MessageLog;
using DravaZo.Execution;
using IntegrationHost.Types;



namespace DravaZo.Functions.Receivers
{
    public class DicomReceiver : Receiver
    {
        private IDicomServer? _server;
        

        /// <summary>
        /// Network threads fill this queue and the workflow thread drains it; the queue holds the
        /// data, while QueueLock is used only for Wait and PulseAll signalling.
        /// </summary>
        public readonly ConcurrentQueue<DicomMessage> MessageQueue = new ConcurrentQueue<DicomMessage>();
        public readonly object QueueLock = new object();

        
        public IDicomReceiverSetting Setting => (IDicomReceiverSetting)baseSetting;
        public override event MessageReceivedEventHandler? MessageReceived;

        protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {
            try
            {
                FellowOakDicomBootstrap.EnsureInitialized();
                // Passing this as userState is how each DicomScpService instance finds its
                // receiver; any startup failure is rethrown with the port in the message.
                _server = DicomServerFactory.Create<DicomScpService>(Setting.Port, userState: this);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to start DICOM server on port {Setting.Port}. Ensure the port is not in use. Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Pulsing first wakes a FunctionGetNext blocked in Monitor.Wait, and the null check makes
        /// the second call harmless, since both cancel and close call this method.
        /// </summary>
        private void StopServer()
        {
            if (_server != null)
            {
                lock (QueueLock)
                {
                    Monitor.PulseAll(QueueLock);
                }

                _server.Dispose();
                _server = null;
            }
        }

        protected override void FunctionGetNext(WorkflowInstance workflowInstance)
        {
            if (MessageQueue.TryDequeue(out var dicomMsg))
            {
                Pending = false;
                MessageLogger.Instance.AddMessage(new MessageEvent(dicomMsg.Text, workflowInstance, Setting.Id, LogItemStatus.Processing, LogItemDataType.Received));

                // Dispose of DicomMessage after processing to avoid holding onto file handles and memory
                using (dicomMsg)
                {
                    workflowInstance.AddActivity(dicomMsg, Setting.Id);
                    WorkflowRuntimeExecutionRequest executionRequest;
                    bool completeTraceAfterDisposition;
                    WorkflowExecutionTraceContext? executionTraceContext = BeginReceiverExecutionTrace(workflowInstance, out executionRequest, out completeTraceAfterDisposition);

                    try
                    {
                        // Recorded as accepted before the workflow runs because
                        // OnCStoreRequestAsync has already answered the sender with Success when
                        // it queued the file, so workflow failures are not reported back to the
                        // sender.
                        executionTraceContext?.Record(
                            WorkflowExecutionTraceLevel.Information,
                            executionRequest,
                            workflowInstance,
                            "receiver.disposition.completed",
                            "accepted-before-workflow",
                            "dicom.c-store");

                        if (executionTraceContext is null)
                        {
                            MessageReceived?.Invoke(this, ref workflowInstance);
                        }
                        else
                        {
                            InvokeMessageReceived(MessageReceived, ref workflowInstance, executionTraceContext, executionRequest);
                        }
                    }
                    finally
                    {
                        CompleteReceiverExecutionTrace(executionTraceContext, executionRequest, workflowInstance, completeTraceAfterDisposition);
                    }
                }
            }
            else
            {
                // IsEmpty is checked again under the lock, and producers enqueue and pulse under
                // that same lock, so a file that arrives after TryDequeue cannot be missed while
                // the thread waits.
                lock (QueueLock)
                {
                    if (MessageQueue.IsEmpty)
                    {
                        Monitor.Wait(QueueLock, TimeSpan.FromMilliseconds(200));
                    }
                }
                // Set true so the caller keeps calling FunctionGetNext.
                Pending = true;
            }
        }

        protected override void FunctionCanceled()
        {
            base.FunctionCanceled();
            StopServer();
        }

        protected override void FunctionClosed()
        {
            base.FunctionClosed();
            StopServer();
        }
        
        public class DicomScpService : DicomService, IDicomServiceProvider, IDicomCStoreProvider, IDicomCEchoProvider
        {
            private readonly DicomReceiver? _parentReceiver;
            public DicomScpService(INetworkStream stream, Encoding fallbackEncoding, Microsoft.Extensions.Logging.ILogger logger, DicomServiceDependencies dependencies)
                : base(stream, fallbackEncoding, logger, dependencies)
            {
                // UserState is the receiver passed to DicomServerFactory.Create; if it is not a
                // DicomReceiver this is null, and associations are then rejected and stores fail.
                _parentReceiver = base.UserState as DicomReceiver;
            }

            public Task OnReceiveAssociationRequestAsync(DicomAssociation association)
            {
                if (_parentReceiver == null) return SendAssociationRejectAsync(DicomRejectResult.Permanent, DicomRejectSource.ServiceUser, DicomRejectReason.NoReasonGiven);

                // Check Calling AET
                string[] acceptedAets = _parentReceiver.Setting.AcceptedCallingAETs.Split(',');
                string callingAET = association.CallingAE.Trim();
                
                // A "*" anywhere in the comma-separated list accepts every caller; otherwise
                // titles are trimmed and compared ignoring case, so "PACS1, MODALITY" accepts a
                // caller named "modality ". Every proposed presentation context is then accepted
                // as proposed.
                if (acceptedAets.Any(aet => aet.Trim() == "*") || acceptedAets.Any(aet => aet.Trim().Equals(callingAET, StringComparison.OrdinalIgnoreCase)))
                {
                    foreach (var pc in association.PresentationContexts)
                    {
                        pc.SetResult(DicomPresentationContextResult.Accept);
                    }
                    return SendAssociationAcceptAsync(association);
                }
                else
                {
                    Logger?.LogWarning("Association rejected: Calling AET '{CallingAET}' is not in the accepted list for receiver on port {Port}.", callingAET, _parentReceiver.Setting.Port);
                    return SendAssociationRejectAsync(DicomRejectResult.Permanent, DicomRejectSource.ServiceUser, DicomRejectReason.CallingAENotRecognized);
                }
            }


            public Task<DicomCStoreResponse> OnCStoreRequestAsync(DicomCStoreRequest request)
            {
                // Without a parent receiver there is no queue for the file, so the store is
                // answered with ProcessingFailure.
                if (_parentReceiver == null) return Task.FromResult(new DicomCStoreResponse(request, DicomStatus.ProcessingFailure));

                var dicomMsg = new DicomMessage(request.File, _parentReceiver.Setting.MessageTypeOptions);

                // The enqueue and the pulse happen under the lock that FunctionGetNext waits on,
                // so a waiting workflow thread wakes at once.
                lock (_parentReceiver.QueueLock)
                {
                    _parentReceiver.MessageQueue.Enqueue(dicomMsg);
                    Monitor.PulseAll(_parentReceiver.QueueLock);
                }

                return Task.FromResult(new DicomCStoreResponse(request, DicomStatus.Success));
            }

            /// <summary>
            /// Answers every verification request with Success, no matter which receiver settings
            /// apply.
            /// </summary>
            public Task<DicomCEchoResponse> OnCEchoRequestAsync(DicomCEchoRequest request)
            {
                return Task.FromResult(new DicomCEchoResponse(request, DicomStatus.Success));
            }
            public Task OnReceiveAssociationReleaseRequestAsync()
            {
                return SendAssociationReleaseResponseAsync();
            }
            public void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason) { }
            public void OnConnectionClosed(Exception exception) { }


            public Task OnCStoreRequestExceptionAsync(string tempFileName, Exception e)
            {
                return Task.CompletedTask;
            }

        }

    }
}
