/*
 * Runs integration workflows for a host. Background workers pull messages from a receiver or push
 * messages through an automatic sender, and single messages can also be run on demand by
 * injection, reprocessing, one-off sends and traced executions. Each path builds a
 * WorkflowInstance with an id from a shared per-setting counter, runs filters, variable
 * transformers and activities on it, and builds any reply. It then commits or rolls back every
 * function recorded for the message and clears the dictionaries inherited from FunctionHost.
 * Received text reaches MessageReceived through a response queue that its own worker drains. When
 * the reply must go out first, activities are deferred to a second queue and worker. Optional
 * execution tracing and a trace simulation policy wrap these same steps and record events and
 * provenance on the instance's trace context.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;
using DravaZo.Functions.Receivers;
using DravaZo.Functions.Settings;
using DravaZo.Functions;
using DravaZo.Workflow.MessageTypeOptions;
using DravaZo.Integrations;

namespace DravaZo
{
    /// <summary>
    /// hasErrored, ErroredFunction, FunctionsProcessedForCurrentMessage, ClearDictionaries and
    /// DictionaryOfSettings come from FunctionHost and are shared by every path below. Each entry
    /// point resets the processed-function list before a message, reads the error flag after it,
    /// and clears the dictionaries when it ends.
    /// </summary>
    public class SendReceiveManager : FunctionHost, ISendReceiveManager
    {
        /// <summary>
        /// Created once in the constructor and used for every run, traced or not. It also balances
        /// the Retain and Complete calls made for contexts whose activities are queued.
        /// </summary>
        readonly Execution.WorkflowExecutionCoordinator executionCoordinator;
        /// <summary>
        /// Set only by ConfigureTraceExecution. While it is null there is no simulation policy: the
        /// trace result properties return empty lists, IsSimulationOnlyTrace is false, and senders
        /// run normally.
        /// </summary>
        Execution.WorkflowTraceRuntimePolicyContext traceRuntimePolicy;
        /// <summary>
        /// Decides whether ExecuteTraceMessage builds a provenance recorder for the instance it
        /// creates.
        /// </summary>
        bool captureTraceProvenance;
        /// <summary>
        /// Holds the provenance of the last ExecuteTraceMessage run. It is written in that method's
        /// finally block and cleared by each ConfigureTraceExecution call.
        /// </summary>
        IntegrationHost.Types.WorkflowTraceProvenance traceProvenance;

        /// <summary>
        /// Each worker field is null while that role is idle. The receiver and sender start methods
        /// create a worker only when the field is null, and their completion handlers set it back
        /// to null so a later start can run again.
        /// </summary>
        private BackgroundWorker receiverWorker;
        private BackgroundWorker autoSenderWorker;
        private BackgroundWorker activityProcessorWorker;
        private BackgroundWorker responseProcessorWorker;

        /// <summary>
        /// Locked on itself for every enqueue and dequeue. The count checks outside the lock are
        /// rechecked inside it before dequeuing.
        /// </summary>
        private Queue<string> ResponseQueue = new Queue<string>();
        /// <summary>
        /// Guards the check-and-create of responseProcessorWorker, so two callers cannot both see
        /// no busy worker and start two drainers.
        /// </summary>
        private readonly object responseCreationLock = new object();
        /// <summary>
        /// Holds instances whose reply was already produced and whose activities still have to run.
        /// Only the activity worker dequeues and disposes them.
        /// </summary>
        private Queue<WorkflowInstance> ActivityQueue = new Queue<WorkflowInstance>();
        /// <summary>
        /// Plays the same role for activityProcessorWorker as responseCreationLock does for the
        /// response worker.
        /// </summary>
        private readonly object activityProcessorWorkerLock = new();
        /// <summary>
        /// Written by the sending loop on its worker thread and read by StopSendingAutomatically on
        /// the caller's thread, so cancellation can reach the provider doing the current send.
        /// </summary>
        private Functions.SourceProviders.ISourceProvider CurrentSourceProvider;
        /// <summary>
        /// Set by RunReceiverLoop and read by StopReceiving from another thread to cancel the
        /// receiver directly.
        /// </summary>
        IReceiver CurrentReceiver;
        /// <summary>
        /// Starts as the shared Off configuration. It is only replaced as a whole object through
        /// Volatile.Write, so worker threads reading it see either the old or the new
        /// configuration, never a half-built one.
        /// </summary>
        Execution.WorkflowExecutionTraceConfiguration executionTraceConfiguration = Execution.WorkflowExecutionTraceConfiguration.Off;
        public System.Text.Encoding MessageEncoding = Helpers.GetEncoding(true);
        /// <summary>
        /// Used by the development-license check in RunReceiverLoop, which halts receiving once 28
        /// days have passed since this value. It defaults to the time the manager was constructed.
        /// </summary>
        public DateTime StartTime { get; set; } = DateTime.Now;

        /// <summary>
        /// Constructor
        /// </summary>
        public SendReceiveManager()
        {
            executionCoordinator = new Execution.WorkflowExecutionCoordinator();
        }

        /// <summary>
        /// Gets/Sets the Receiver Connection.
        /// </summary>
        public IReceiverSetting ReceiveConnection { get; set; }

        /// <summary>
        /// Gets/Sets the Send Connection.
        /// </summary>
        public IEditorSendingBehaviourSetting AutomaticSendClientBehaviourSettings { get; set; }

        /// <summary>
        /// Gets/Sets the Document Manager for this editor.
        /// </summary>
        public DocumentManager DocumentManager { get; set; }

        /// <summary>
        /// Raised when a message is received correctly.
        /// </summary>
        public event MessageEventHandler MessageReceived;

        /// <summary>
        /// Raised when a message is automatically send via the defined send connection.
        /// </summary>
        public event MessageEventHandler MessageSentAutomatically;

        /// <summary>
        /// Raised when the engine has initialized the AutomaticSenderConnection and has begun sending.
        /// </summary>
        public event EventHandler SendAutomaticallyStarted;

        /// <summary>
        /// Raised when the engine is has stopped automatically sending messages.
        /// </summary>
        public event EventHandler SendAutomaticallyStopped;

        /// <summary>
        /// Raised when the engine has started receiving messages.
        /// </summary>
        public event EventHandler ReceivingStarted;

        /// <summary>
        /// Raised when the we stop receiving messages.
        /// </summary>
        public event EventHandler<Guid> ReceivingStopped;

        /// <summary>
        /// Called whenever a receiving workflow is started.  This does not get called when messages are injected, only recieve.
        /// </summary>
        public event EventHandler ReceivingStartedWorkflow;

        /// <summary>
        /// Raised when the workflow engine raises a message.
        /// </summary>
        public event RaiseMessageEventHandler RaiseMessage;

        /// <summary>
        /// Raised when the workflow engine raises an error message.
        /// </summary>
        public event RaiseErrorEventHandler RaiseError;

        /// <summary>
        /// Typically used in C# webservices to determine if the StopWorkflow() C# method has been called.
        /// </summary>
        public bool StopWorkflowRequestedByWorkflow { get; set; }

        /// <summary>
        /// Indicates if we are currently sending messages automatically.
        /// </summary>
        public bool IsSendingAutomatically { get; set; }

        /// <summary>
        /// A null sink turns tracing Off. Any other sink turns on Detailed tracing with the default
        /// capacity, so assigning here throws away any level set earlier through
        /// ConfigureExecutionTracing.
        /// </summary>
        public Execution.IWorkflowExecutionTraceSink ExecutionTraceSink {
            get => ExecutionTraceConfiguration.Sink;
            set => ConfigureExecutionTracing(value is null ? IntegrationHost.Types.WorkflowExecutionTraceLevel.Off : IntegrationHost.Types.WorkflowExecutionTraceLevel.Detailed, value);
        }

        /// <summary>
        /// Read with Volatile.Read to pair with the write in ConfigureExecutionTracing, because
        /// worker threads read the configuration while callers may replace it.
        /// </summary>
        public Execution.WorkflowExecutionTraceConfiguration ExecutionTraceConfiguration =>
            Volatile.Read(ref executionTraceConfiguration);

        /// <summary>
        /// Level Off ignores the sink and the capacity and installs the shared Off instance. Any
        /// other level builds a new configuration. Runs already under way keep the configuration
        /// they captured at their start.
        /// </summary>
        public void ConfigureExecutionTracing(
            IntegrationHost.Types.WorkflowExecutionTraceLevel level,
            Execution.IWorkflowExecutionTraceSink sink,
            int capacity = 4096)
        {
            var configuration = level == IntegrationHost.Types.WorkflowExecutionTraceLevel.Off
                ? Execution.WorkflowExecutionTraceConfiguration.Off
                : new Execution.WorkflowExecutionTraceConfiguration(level, sink, capacity);
            Volatile.Write(ref executionTraceConfiguration, configuration);
        }
        /// <summary>
        /// Delegates to the current configuration. A configuration swapped in later is not the one
        /// being waited on.
        /// </summary>
        public bool WaitForExecutionTraceDrain(TimeSpan timeout) =>
            ExecutionTraceConfiguration.WaitForDrain(timeout);

        /// <summary>
        /// Replaces the policy context and provenance choice for later ExecuteTraceMessage runs. It
        /// also clears the last captured provenance, so TraceProvenance is null until the next
        /// traced run finishes.
        /// </summary>
        public void ConfigureTraceExecution(
            IntegrationHost.Types.WorkflowTraceSimulationPolicy policy,
            bool captureProvenance = false,
            System.Threading.CancellationToken cancellationToken = default,
            IntegrationHost.Types.IWorkflowTraceRestrictedCodeExecutor restrictedCodeExecutor = null)
        {
            traceRuntimePolicy = new Execution.WorkflowTraceRuntimePolicyContext(
                policy,
                cancellationToken,
                restrictedCodeExecutor);
            captureTraceProvenance = captureProvenance;
            traceProvenance = null;
        }

        /// <summary>
        /// Falls back to an empty array when no policy is configured, so callers never get null.
        /// </summary>
        public IReadOnlyList<IntegrationHost.Types.WorkflowTraceCapturedSideEffect> TraceCapturedSideEffects =>
            traceRuntimePolicy?.CapturedSideEffects ?? Array.Empty<IntegrationHost.Types.WorkflowTraceCapturedSideEffect>();
        /// <summary>
        /// Null before the first traced run and after each ConfigureTraceExecution.
        /// </summary>
        public IntegrationHost.Types.WorkflowTraceProvenance TraceProvenance => traceProvenance;
        public IReadOnlyList<IntegrationHost.Types.WorkflowTraceRestrictedCodeOutcome>
            TraceRestrictedCodeOutcomes => traceRuntimePolicy?.RestrictedCodeOutcomes
                ?? Array.Empty<IntegrationHost.Types.WorkflowTraceRestrictedCodeOutcome>();
        /// <summary>
        /// True only when a policy exists and it enforces simulation. In that mode queued
        /// activities run inline, and any sender activity without an explicit simulation policy
        /// throws.
        /// </summary>
        internal bool IsSimulationOnlyTrace => traceRuntimePolicy?.EnforceSimulationOnly == true;

        /// <summary>
        /// Starts sending messages automatically as defined in the supplied send connection.
        /// </summary>
        /// <param name="connection">The connection containing the setting that define how the client should automatically send messages.</param>
        public void StartSendingAutomatically(IEditorSendingBehaviourSetting connection, DocumentManager documentManger)
        {
            // Both arguments are checked before either property is assigned, so a failed call
            // leaves the earlier settings in place.
            if (connection == null)
            {
                throw new NullReferenceException("Send connection setting must be provided.");
            }
            if (documentManger == null)
            {
                throw new NullReferenceException("Document Manager must be provided.");
            }

            // Stored on the instance because the sending loop reads
            // AutomaticSendClientBehaviourSettings and DocumentManager from its worker thread, not
            // from parameters.
            AutomaticSendClientBehaviourSettings = connection;
            DocumentManager = documentManger;
            StartSendingAutomatically();
        }

        /// <summary>
        /// Starts sending messages automatically.
        /// </summary>
        public void StartSendingAutomatically()
        {
            // The setting is the only state this overload needs, because the loop resolves
            // everything else from its Id.
            if (AutomaticSendClientBehaviourSettings == null)
            {
                throw new NullReferenceException("Send connection setting must be set.");
            }

            // A call while a sender worker is already running does nothing. The worker field is
            // cleared only by autoSenderWorker_RunWorkerCompleted.
            if (autoSenderWorker == null)
            {
                autoSenderWorker = new BackgroundWorker();
                autoSenderWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(autoSenderWorker_RunWorkerCompleted);
                autoSenderWorker.WorkerReportsProgress = true;
                autoSenderWorker.WorkerSupportsCancellation = true;
                // The loop shown never calls ReportProgress on this worker. The handler turns any
                // reported UserState text into a Message for MessageSentAutomatically subscribers.
                autoSenderWorker.ProgressChanged += new ProgressChangedEventHandler((sender, eventArgs) =>
                {
                    if (MessageSentAutomatically != null)
                        MessageSentAutomatically(this, new Message((string)eventArgs.UserState, false));
                });
                autoSenderWorker.DoWork += new System.ComponentModel.DoWorkEventHandler((sender, e) =>
                {
                    RunAutomaticSendingLoop();
                });

                autoSenderWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler((sender, eventArgs) =>
                {
                });

                // The worker starts before IsSendingAutomatically is set. A loop that ends at once
                // can therefore run its completion handler, which clears the flag, before this
                // line sets it again.
                autoSenderWorker.RunWorkerAsync();

                IsSendingAutomatically = true;
                if (SendAutomaticallyStarted != null)
                    SendAutomaticallyStarted.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// Runs on completion, whether the loop returned, was cancelled or threw. It frees the
        /// field so a later StartSendingAutomatically can create a new worker.
        /// </summary>
        private void autoSenderWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            autoSenderWorker = null;
            IsSendingAutomatically = false;
            if (SendAutomaticallyStopped != null)
                SendAutomaticallyStopped.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Tells the engine to stop sending messages automatically.
        /// </summary>
        public void StopSendingAutomatically()
        {
            // The provider is cancelled first, so its current send can stop. CancelAsync then sets
            // CancellationPending, which the sending loop checks at the top of each pass. The stop
            // takes effect only when the loop returns.
            if (autoSenderWorker != null)
            {
                if(CurrentSourceProvider != null)
                {
                    CurrentSourceProvider.Cancel();
                }
                autoSenderWorker.CancelAsync();
            }
        }

        private void RunAutomaticSendingLoop()
        {
            try
            {
                // Resolves the automatic-send timing settings, the behaviour setting and its
                // behaviour object once. Every iteration reuses them, so changes made to the
                // settings while sending are not picked up until a restart.
                IAutomaticSendSetting automaticSendSettings = SystemSettings.Instance.GetAutomaticSendConnectionBySendConnection(AutomaticSendClientBehaviourSettings);
                IEditorSendingBehaviourSetting editorSendingBehaviour = FunctionHelpers.GetEditorSendingBehaviourSettingById(AutomaticSendClientBehaviourSettings.Id);
                // The instance id comes from the shared per-setting counter, so ids keep rising
                // across restarts of the same behaviour.
                WorkflowInstance workflowInstance = new WorkflowInstance(editorSendingBehaviour.Id, GetNextWorkflowInstanceID(editorSendingBehaviour.Id));

                Functions.EditorSendingBehaviours.IEditorSendingBehaviour sendingBehavior = FunctionHelpers.GetEditorSendingBehaviourInstance(editorSendingBehaviour, this, workflowInstance);

                // Starting at now makes the first send happen on the first pass without waiting
                // for Delay.
                DateTime NextSendTime = DateTime.Now;
                // Polls every 10 ms. With a Delay of 5 seconds, a send at 12:00:00 sets the next
                // due time to 12:00:05, and the passes in between only sleep.
                while (!autoSenderWorker.CancellationPending)
                {
                    if (NextSendTime <= DateTime.Now)
                    {
                        // The next due time is counted from when this send starts, not from when
                        // it ends, so a slow send shortens the wait before the next one.
                        NextSendTime = DateTime.Now + automaticSendSettings.Delay;
                        // Starts a fresh list for this send, so the commit or rollback below only
                        // affects the functions this send used.
                        FunctionsProcessedForCurrentMessage = new List<IFunctionProvider>();

                        // Stored in the field before it is inspected, so StopSendingAutomatically
                        // can cancel this provider while it is still pending.
                        CurrentSourceProvider = sendingBehavior.AutomaticSend(workflowInstance);

                        if (CurrentSourceProvider != null)
                        {
                            // Functions are committed or rolled back only once the provider is no
                            // longer pending. A pending send keeps its instance and is checked
                            // again on a later pass.
                            if (!CurrentSourceProvider.Pending)
                            {
                                RootFunctionFinishedProcessing(workflowInstance, CurrentSourceProvider);
                            }

                            // A finished provider ends the loop unless the send settings ask for
                            // an endless loop. Returning still runs the finally block and then the
                            // worker's completion handler.
                            if (CurrentSourceProvider.Finished && !automaticSendSettings.InfinateLoop)
                            {
                                return;
                            }
                        }

                        //Catch Errors
                        if (hasErrored)
                        {
                            // Used when the error flag is set but no errored function was
                            // recorded, so subscribers and the log still get text.
                            string message = "ErroredFunction not set.  Please contact support.";
                            if (ErroredFunction != null)
                            {
                                message = ErroredFunction.ErrorMessage;
                            }
                            if (RaiseError != null)
                            {
                                RaiseError(this, message);
                            }
                            MessageLog.MessageLogger.Instance.AddMessage(new MessageLog.MessageEvent(message, workflowInstance, editorSendingBehaviour.Id, MessageLog.LogItemStatus.Errored, MessageLog.LogItemDataType.Error));
                            // Any error stops automatic sending entirely after it is reported and
                            // logged. It is not retried on the next pass.
                            return;
                        }

                        if (CurrentSourceProvider != null && CurrentSourceProvider.Pending)
                        {
                            Thread.Sleep(10); //Shouldn't need this, but just to be sure
                        }
                        else
                        {
                            // A new instance and id are made only after the current send
                            // completes. A pending send keeps the same instance, so its id is not
                            // used up twice.
                            workflowInstance = new WorkflowInstance(editorSendingBehaviour.Id, GetNextWorkflowInstanceID(editorSendingBehaviour.Id));
                        }
                    }
                    else
                    {
                        Thread.Sleep(10);
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged here and then rethrown, so the BackgroundWorker hands it to
                // the completion handlers through the event arguments.
                DravaZo.Log.Instance.Error(ex.ToString());
                throw;
            }
            finally
            {
                // Runs on every exit, whether a normal return, an error return, cancellation or an
                // exception.
                ClearDictionaries();
            }
            return;
        }

        public bool IsReceiving { get; set; }
        public bool IsHosted { get; set; }
        public bool IsDevelopmentLicense { get; set; }
        /// <summary>
        /// Starts receiving messages using the supplied receive connection.  
        /// You can add event handler to the MessageReceived event to process messages received.
        /// </summary>
        public void StartReceiving(IReceiverSetting connection)
        {
            // The connection is stored before the worker starts because RunReceiverLoop reads
            // ReceiveConnection, not a parameter.
            ReceiveConnection = connection;
            // Keeps the shared gap above the activity count. With 12 activities and a gap of 10
            // the gap becomes 13. With 8 activities it stays 10, and it never shrinks.
            if (connection.Activities != null && connection.Activities.Count > SharedSettings.AlignmentGap)
            {
                SharedSettings.AlignmentGap = connection.Activities.Count + 1;
            }
            StartReceiving();
        }

        /// <summary>
        /// Starts receiving messages using the supplied receive connection.  
        /// You can add event handler to the MessageReceived event to process messages received.
        /// </summary>
        public void StartReceiving()
        {
            if (ReceiveConnection == null)
            {
                throw new NullReferenceException("Receive connection setting must be provided,");
            }

            // Only one receiver worker runs at a time. Starting again while one runs does nothing,
            // even if a different connection was just assigned.
            if (receiverWorker == null)
            {
                receiverWorker = new BackgroundWorker();
                receiverWorker.WorkerReportsProgress = true;
                receiverWorker.WorkerSupportsCancellation = true;
                // ReportProgress hands message text from the activity paths to this handler. The
                // text is queued only when MessageReceived has subscribers, so with no subscribers
                // reported messages are dropped, not stored.
                receiverWorker.ProgressChanged += new ProgressChangedEventHandler((sender, eventArgs) =>
                {
                    if (MessageReceived != null)
                    {
                        QueueResponseEvents((string)eventArgs.UserState);
                    }
                });
                receiverWorker.DoWork += new System.ComponentModel.DoWorkEventHandler((sender, e) =>
                {
                    RunReceiverLoop();
                });
                // Runs after RunReceiverLoop returns for any reason, including the
                // disabled-connection early exit. It reports the Id of whatever ReceiveConnection
                // is current at that moment.
                receiverWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler((sender, eventArgs) =>
                {
                    ClearDictionaries();
                    receiverWorker = null;
                    IsReceiving = false;
                    if (ReceivingStopped != null)
                        ReceivingStopped(this, ReceiveConnection.Id);
                });
                
                
                receiverWorker.RunWorkerAsync();


                // Set after RunWorkerAsync, so a loop that stops immediately can clear the flag
                // before this line sets it.
                IsReceiving = true;
                if (ReceivingStarted != null)
                    ReceivingStarted(this, new EventArgs());
            }
        }

        /// <summary>
        /// The base work runs first, then subscribers are told. RunReceiverLoop calls this only
        /// when the receiver was created without error, and InjectMessage calls it on every
        /// injection.
        /// </summary>
        public override void WorkflowStarted()
        {
            base.WorkflowStarted();

            //This kicks off the start of capturing all events, since this only happens when a receiver is started, or a manual injection
            if (ReceivingStartedWorkflow != null)
                ReceivingStartedWorkflow(this, new EventArgs());
        }
        

        /// <summary>
        /// Stops receiving messages.
        /// </summary>
        public void StopReceiving()
        {
            // The receiver is cancelled directly so that a GetNext that is waiting can return.
            // CancelAsync then lets the loop see CancellationPending. The worker field stays set
            // until its completion handler runs.
            if (receiverWorker != null)
            {
                if(CurrentReceiver != null)
                {
                    CurrentReceiver.Cancel();
                }

                if(receiverWorker != null)
                {
                    receiverWorker.CancelAsync();
                } 
            }
        }

        private void RunReceiverLoop()
        {
            // A disabled connection is reported and the worker cancels itself. The return still
            // triggers RunWorkerCompleted, which resets IsReceiving and raises ReceivingStopped.
            if (ReceiveConnection.Disabled)
            {
                if (RaiseError != null)
                {
                    RaiseError(this, "Cannot start receiving because " + ReceiveConnection.Name + " is not enabled.  Please edit it and set it to enabled.");
                }
                receiverWorker.CancelAsync();
                return;
            }

            IReceiverSetting receivingSettings = ReceiveConnection;
            // The loop always holds one current instance. It is replaced after each completed
            // message and disposed on every exit path below.
            WorkflowInstance workflowInstance = new WorkflowInstance(receivingSettings.Id, GetNextWorkflowInstanceID(receivingSettings.Id));

            // Building the receiver can set the inherited error flag. That is checked right away,
            // before any message is requested.
            CurrentReceiver = FunctionHelpers.GetReceiverInstance(receivingSettings, this, workflowInstance);

            if (!hasErrored)
            {
                WorkflowStarted();
            }
            else
            {
                if (RaiseError != null)
                {
                    RaiseError(this, ErroredFunction.ErrorMessage);
                }
                workflowInstance.Dispose();
                return;
            }

            bool waiting = false;
            int waitingCount = 0;
            try
            {
				// Unsubscribing first keeps the handler attached only once if the same receiver
				// object is reused by a later start. The finally block detaches it again.
				CurrentReceiver.MessageReceived -= new MessageReceivedEventHandler(receiver_MessageReceived);
				CurrentReceiver.MessageReceived += new MessageReceivedEventHandler(receiver_MessageReceived);
				bool logLicenseHalt = false;

				while (!receiverWorker.CancellationPending)
				{
					// Once 28 days have passed since StartTime, a development license stops
					// pulling messages. The error is raised only once, and the loop then idles in
					// 500 ms steps until cancelled.
					if (IsDevelopmentLicense)
					{
						if (this.StartTime.Add(new TimeSpan(28, 0, 0, 0)) < DateTime.Now)
						{
							// The override clears IsDevelopmentLicense, so the check is skipped
							// for the rest of this manager's life and the override is used up.
							if (SharedSettings.OverrideDevLicenseHalting)
							{
								// Marked as not a Development License to prevent repeated use of this override.
								IsDevelopmentLicense = false; 
							}
							else
							{
								if (!logLicenseHalt && RaiseError != null)
								{
									RaiseError(this, "Halted because of Development License restrictions. Please restart this workflow or upgrade to a Production License to resume.");
									logLicenseHalt = true;
								}
								Thread.Sleep(500);
								continue;
							}
						}
					}
					// A fresh list per message, so the commit or rollback after it covers only the
					// functions this message used.
					FunctionsProcessedForCurrentMessage = new List<IFunctionProvider>();


					// Asks the receiver for the next message into the current instance. A message
					// that arrives is handled through receiver_MessageReceived, which runs
					// ProcessReceivedMessage.
					CurrentReceiver.GetNext(workflowInstance);

					// Not pending means the receiver finished with this instance, either by
					// handling a message or with nothing to do. Its functions are committed or
					// rolled back before the log entry is written.
					if (!CurrentReceiver.Pending)
					{
						waiting = false;
						RootFunctionFinishedProcessing(workflowInstance, CurrentReceiver);

						// When cancelling, the open log entry is force-completed instead of being
						// marked as errored or completed, so no entry stays open.
						if (!receiverWorker.CancellationPending)
						{
							if (workflowInstance.HasErrored)
								MessageLog.MessageLogger.Instance.AddMessage(new MessageLog.MessageEvent(workflowInstance.ErrorMessage, workflowInstance, receivingSettings.Id, MessageLog.LogItemStatus.Errored, MessageLog.LogItemDataType.Error));
							else
								workflowInstance.MarkReceiverAsCompleted(receivingSettings);
						}
						else
						{
							MessageLog.MessageLogger.Instance.ForceCompleteIfOpen(receivingSettings.Id, workflowInstance.InstanceId, workflowInstance, receivingSettings.Id);
						}
					}
					else if (waiting)
					{
						waitingCount++;
						Thread.Sleep(1);
					}
					else
					{
						waiting = true;
					}

					// A finished receiver, such as one with a single batch, ends the loop after
					// disposing the current instance.
					if (CurrentReceiver.Finished)
					{
						workflowInstance.Dispose();
						return;
					}

					// The inherited error flag ends receiving after the error is logged and
					// raised. Errors stored only on the instance were already logged above and do
					// not stop the loop.
					if (hasErrored)
					{
						MessageLog.MessageLogger.Instance.AddMessage(new MessageLog.MessageEvent(ErroredFunction.ErrorMessage, workflowInstance, receivingSettings.Id, MessageLog.LogItemStatus.Errored, MessageLog.LogItemDataType.Error));
						if (RaiseError != null)
						{
							RaiseError(this, ErroredFunction.ErrorMessage);
						}
						workflowInstance.Dispose();
						return;
					}

					//This should only kick in when hasErrored is false, but there isn't a message yet.
					if (!CurrentReceiver.Pending)
					{
						if (!workflowInstance.IsOnActivityQueue)
						{
							workflowInstance.Dispose();
						}
						workflowInstance = new WorkflowInstance(receivingSettings.Id, GetNextWorkflowInstanceID(receivingSettings.Id));
					}
				}
			}
			finally
            {
                // Waits up to about 60 seconds for the activity worker to empty the queue: 6001
                // passes of 10 ms. If the queue is still not empty after that, i is 6001, a
                // notification is created, and the loop stops anyway. If it empties after 50
                // passes, i is 50 and no notification is made.
                if (ActivityQueue.Count > 0) //This only triggers if we are cancelled and there are messages in the queue we haven't processed yet.  This will finish processing them before we continue out to clearing.
                {
                    int i = 0;
                    while (ActivityQueue.Count > 0 && i <= 6000)
                    {
                        i++;
                        Thread.Sleep(10);
                    }

                    if (i > 6000)
                    {
                        Notifications.NotificationsManager.Instance.CreateNotification($"The workflow took over 60 seconds to stop running activities queued up.  Stopping anyway. Change the repsponse priority to 'After all Processing' if this occurs often as your workflow is running too slow. ", workflowInstance.Id, "CouldNotStopWorkflow");
                    }
                    Thread.Sleep(200); //Last buffer, incase the last one takes just a little longer to finish up.
                }


                // The dictionaries are cleared only after the wait, because queued activities may
                // still be using them.
                ClearDictionaries();
                CurrentReceiver.MessageReceived -= new MessageReceivedEventHandler(receiver_MessageReceived);
            }
            return;
        }
        
        /// <summary>
        /// Commits through AllFunctionsSucceded when no error flag is set. Otherwise every recorded
        /// function rolls back. The outcome is all-or-nothing for the message, and the provider
        /// argument plays no part in it.
        /// </summary>
        private void RootFunctionFinishedProcessing(WorkflowInstance workflowInstance, IFunctionProvider provider)
        {
            if (!hasErrored)
            {
                foreach (var functionProvider in FunctionsProcessedForCurrentMessage)
                {
                    functionProvider.AllFunctionsSucceded(workflowInstance);
                }
            }
            else
            {
                foreach (var functionProvider in FunctionsProcessedForCurrentMessage)
                {
                    functionProvider.RollBack(workflowInstance);
                }
            }
        }

        /// <summary>
        /// Always uses the current ReceiveConnection, not the sender, and reports incoming text
        /// through the receiver worker.
        /// </summary>
        private void receiver_MessageReceived(object sender, ref WorkflowInstance workflowInstance)
        {
            ProcessReceivedMessage(ReceiveConnection, workflowInstance);
        }
        /// <summary>
        /// The traced inbound path. It builds the request from the setting and runs
        /// ProcessReceivedMessage without the progress report that goes through receiverWorker.
        /// </summary>
        public Execution.WorkflowRuntimeExecutionResult ExecuteReceivedMessage(
            IReceiverSetting receiverSetting,
            WorkflowInstance workflowInstance)
        {
            if (receiverSetting is null)
            {
                throw new ArgumentNullException(nameof(receiverSetting));
            }

            return ExecuteWorkflowOperation(
                new Execution.WorkflowRuntimeExecutionRequest
                {
                    Direction = Execution.WorkflowExecutionDirection.Inbound,
                    Transport = GetExecutionTransport(receiverSetting),
                    SettingId = receiverSetting.Id,
                    SettingName = receiverSetting.Name ?? string.Empty
                },
                workflowInstance,
                () => ProcessReceivedMessage(receiverSetting, workflowInstance, false));
        }

        /// <summary>
        /// The trace configuration is read once, so one run stays consistent even if it is
        /// reconfigured mid-run. With tracing Off the coordinator runs the action untraced.
        /// Otherwise a context is begun, the action is wrapped to return the instance, and the
        /// context is completed in finally even when the action throws.
        /// </summary>
        public Execution.WorkflowRuntimeExecutionResult ExecuteWorkflowOperation(
            Execution.WorkflowRuntimeExecutionRequest request,
            WorkflowInstance workflowInstance,
            Action operation)
        {
            var configuration = ExecutionTraceConfiguration;
            if (configuration.Level == IntegrationHost.Types.WorkflowExecutionTraceLevel.Off)
            {
                return executionCoordinator.ExecuteWithoutTrace(workflowInstance, operation);
            }

            var context = BeginWorkflowExecutionTrace(configuration, request, workflowInstance);
            try
            {
                return executionCoordinator.Execute(
                    context,
                    request,
                    workflowInstance,
                    () =>
                    {
                        operation();
                        return workflowInstance;
                    });
            }
            finally
            {
                CompleteWorkflowExecutionTrace(context, request, workflowInstance);
            }
        }

        /// <summary>
        /// For callers that already hold a context. Unlike the overload above, it does not begin or
        /// complete the context.
        /// </summary>
        public Execution.WorkflowRuntimeExecutionResult ExecuteWorkflowOperation(
            Execution.WorkflowExecutionTraceContext context,
            Execution.WorkflowRuntimeExecutionRequest request,
            WorkflowInstance workflowInstance,
            Func<WorkflowInstance> operation) =>
            executionCoordinator.Execute(context, request, workflowInstance, operation);

        /// <summary>
        /// Begin, Retain and Complete expose the coordinator's lifecycle. Each Begin or Retain here
        /// is matched by a Complete on the same context.
        /// </summary>
        public Execution.WorkflowExecutionTraceContext BeginWorkflowExecutionTrace(
            Execution.WorkflowExecutionTraceConfiguration configuration,
            Execution.WorkflowRuntimeExecutionRequest request,
            WorkflowInstance workflowInstance) =>
            executionCoordinator.Begin(configuration, request, workflowInstance);

        /// <summary>
        /// Used before handing a context to work that outlives the current call, such as the
        /// activity queue.
        /// </summary>
        public void RetainWorkflowExecutionTrace(Execution.WorkflowExecutionTraceContext context) =>
            executionCoordinator.Retain(context);

        public void CompleteWorkflowExecutionTrace(
            Execution.WorkflowExecutionTraceContext context,
            Execution.WorkflowRuntimeExecutionRequest request,
            WorkflowInstance workflowInstance) =>
            executionCoordinator.Complete(context, request, workflowInstance);

        /// <summary>
        /// The first matching pattern wins. A setting that is not one of the listed types falls
        /// back to its own ConnectionTypeName, and a null setting matches no pattern and gives an
        /// empty string.
        /// </summary>
        internal static string GetExecutionTransport(ISetting setting) =>
            setting switch
            {
                Functions.Settings.Receivers.IMLLPReceiverSetting or Functions.Settings.Senders.IMLLPSenderSetting => "mllp",
                Functions.Settings.Receivers.IHttpReceiverSetting or Functions.Settings.Senders.IHttpSenderSetting => "http",
                Functions.Settings.Receivers.IWebServiceReceiverSetting or Functions.Settings.Senders.IWebServiceSenderSetting => "web-service",
                Functions.Settings.Receivers.IDirectoryScanReceiverSetting => "directory",
                Functions.Settings.Receivers.IDatabaseReceiverSetting or Functions.Settings.Senders.IDatabaseSenderSetting => "database",
                Functions.Settings.Receivers.ITimerReceiverSetting => "timer",
                Functions.Settings.Receivers.IDicomReceiverSetting or Functions.Settings.Senders.IDicomSenderSetting => "dicom",
                Functions.Settings.Receivers.IAzureServiceBusReceiverSetting or Functions.Settings.Senders.IAzureServiceBusSenderSetting => "azure-service-bus",
                Functions.Settings.Senders.IFileWriterSenderSetting => "file",
                Functions.Settings.Senders.ICodeSenderSetting => "code",
                Functions.Settings.Activities.CustomActivityContainerSetting => "custom-activity",
                _ => setting?.ConnectionTypeName ?? string.Empty
            };

        /// <summary>
        /// A null setting gives Guid.Empty, an empty name and, through GetExecutionTransport, an
        /// empty transport.
        /// </summary>
        internal static Execution.WorkflowRuntimeExecutionRequest CreateExecutionRequest(
            ISetting setting,
            Execution.WorkflowExecutionDirection direction) =>
            new()
            {
                Direction = direction,
                Transport = GetExecutionTransport(setting),
                SettingId = setting?.Id ?? Guid.Empty,
                SettingName = setting?.Name ?? string.Empty
            };

        /// <summary>
        /// Checkpoints inside a run inherit the root's direction, except senders, which are always
        /// Outbound. For a null setting the root's transport and setting id are copied in place of
        /// the empty values, and the name stays empty.
        /// </summary>
        internal static Execution.WorkflowRuntimeExecutionRequest CreateTraceCheckpointRequest(
            Execution.WorkflowExecutionTraceContext context,
            ISetting setting)
        {
            var root = context.RootRequest;
            var direction = setting is ISenderSetting
                ? Execution.WorkflowExecutionDirection.Outbound
                : root.Direction;
            var request = CreateExecutionRequest(setting, direction);
            if (setting is null)
            {
                request.Transport = root.Transport;
                request.SettingId = root.SettingId;
            }
            return request;
        }

        void ProcessReceivedMessage(
            IReceiverSetting receiverSetting,
            WorkflowInstance workflowInstance,
            bool reportIncomingMessage = true)
        {
            // The received event records only the text length. With no message or no text the
            // length is recorded as 0.
            var executionContext = workflowInstance.ExecutionTraceContext;
            if (executionContext?.IsEnabled(
                    IntegrationHost.Types.WorkflowExecutionTraceLevel.Events) == true)
            {
                executionContext.Record(
                    IntegrationHost.Types.WorkflowExecutionTraceLevel.Events,
                    executionContext.RootRequest,
                    workflowInstance,
                    "inbound.received",
                    "received",
                    "characters=" + (workflowInstance.Message?.Text?.Length ?? 0));
            }
            var responseSetting = receiverSetting as IReceiverWithResponseSetting;
            // A message that is not well formed, on a connection that replies, gets an error reply
            // at once, and nothing else runs for it. Without a reply setting, processing goes on.
            if ((!((FunctionMessage)workflowInstance.Message).IsWellFormed) && (responseSetting != null))
            {
                workflowInstance.SetReponseMessage(
                    ((FunctionMessage)workflowInstance.Message).GenerateErrorMessage(responseSetting));
                return;
            }

            // Upon-arrival replies are built before any filter or transformer runs. The activities
            // are then deferred to the activity worker, so this path never runs the receiver's
            // filters or variable transformers.
            if ((responseSetting != null) && (responseSetting.ReponsePriority == ReturnResponsePriority.UponArrival))
            {
                GetResponseMessage(workflowInstance, responseSetting);

                QueueProcessingActivities(workflowInstance);

                return;
            }

            // The return value is ignored. Only the Filtered flag on the current activity decides
            // whether processing stops.
            ProcessFilters(receiverSetting.Filters, workflowInstance);

            if (workflowInstance.CurrentActivityInstance.Filtered)
            {
                // A filtered message gets a reject reply when the connection replies. Otherwise
                // the message stops without a reply.
                if (responseSetting != null)
                {
                    workflowInstance.SetReponseMessage(
                        ((FunctionMessage)workflowInstance.Message).GenerateRejectMessage("Message rejected by receiving activity"));
                }

                return;
            }

            ProcessTransformers(receiverSetting.VariableTransformers, workflowInstance);
            if (responseSetting != null)
            {
                // After-validation replies run only when nothing earlier set a reply. Then the
                // reply is built and activities are queued, just as on arrival. If a reply already
                // exists, activities run inline below.
                if (responseSetting.ReponsePriority == ReturnResponsePriority.AfterValidation)
                {
                    // A downstream sender may already have supplied the response.  Only
                    // validation should do so automatically when a response is still absent.
                    if (workflowInstance.ResponseMessage is null)
                    {
                        GetResponseMessage(workflowInstance, responseSetting);
                        QueueProcessingActivities(workflowInstance);

                        return;
                    }
                }
            }

            // Trace runs pass false, so no text is reported to MessageReceived subscribers. For
            // live receiving, the text is reported only when the connection adds messages to the
            // current tab or the manager is hosted.
            if (reportIncomingMessage
                && (receiverSetting.AddIncomingMessageToCurrentTab || IsHosted))
            {
                receiverWorker.ReportProgress(0, workflowInstance.Message?.Text);
            }
            
            ProcessActivities(receiverSetting.Activities, workflowInstance);

            // A reply is built when none exists yet or when the connection asks for an error,
            // reject or custom reply, even if an activity already set one. GetResponseMessage does
            // nothing for a null setting.
            if ((workflowInstance.ResponseMessage is null) 
                || responseSetting.ReturnApplicationError 
                || responseSetting.ReturnApplicationReject 
                || responseSetting.ReturnCustomResponse)
            {
                GetResponseMessage(workflowInstance, responseSetting);
            }
        }

        /// <summary>
        /// Gets the next message id to be used for the specified receive connection.
        /// </summary>
        public int GetNextWorkflowInstanceID(Guid rootFunctionId)
        {
            // The shared dictionary is locked so managers on different threads never hand out the
            // same id. For a new id the entry is created as 1, the call returns 1 and stores 2,
            // and the next call returns 2.
            lock (SystemSettings.Instance.WorkflowInstanceIdDictionary)
            {
                if (!SystemSettings.Instance.WorkflowInstanceIdDictionary.ContainsKey(rootFunctionId))
                {
                    SystemSettings.Instance.WorkflowInstanceIdDictionary.Add(rootFunctionId, 1);
                }
                return SystemSettings.Instance.WorkflowInstanceIdDictionary[rootFunctionId]++;
            }
        }

        private void QueueResponseEvents(string message)
        {
            // A null message only restarts draining without adding anything. This is how the
            // completion handler retriggers.
            if (ResponseQueue == null)
                throw new NullReferenceException("ResponseQueue is null.");

            if (message != null)
            {
                lock (ResponseQueue)
                {
                    ResponseQueue.Enqueue(message);
                }
            }

            lock (responseCreationLock)
            {
                // A new worker is made only when none exists or the old one has stopped. A busy
                // worker will pick up the message just enqueued on its next pass.
                if (responseProcessorWorker == null || !responseProcessorWorker.IsBusy)
                {
                    responseProcessorWorker = new BackgroundWorker();
                    responseProcessorWorker.WorkerReportsProgress = true;
                    responseProcessorWorker.WorkerSupportsCancellation = true;
                    responseProcessorWorker.DoWork += new System.ComponentModel.DoWorkEventHandler((sender, e) =>
                    {
                        try
                        {
                            // Marks draining as in progress for WaitForResponseQueueToEmpty. The
                            // completion handler clears it in finally.
                            processingResponseQueue = true;
                            if (Thread.CurrentThread.Name != "QueueThreadWorker")
                            {
                                Thread.CurrentThread.Name = "QueueThreadWorker";
                            }
                            while (ResponseQueue.Count > 0)
                            {
                                string dequeuedMessage = "";
                                lock (ResponseQueue)
                                {
                                    if (ResponseQueue.Count == 0)
                                        break;
                                    dequeuedMessage = ResponseQueue.Dequeue();
                                }

                                IDocumentManagerMessage receivedMessage = null;
                                // Under WPF the message object is built through
                                // EnvironmentFunctions.Invoke. In other hosts it is built on this
                                // worker thread.
                                if (EnvironmentFunctions.Instance.IsRunningInWPF())
                                {
                                    EnvironmentFunctions.Instance.Invoke(new Action(() =>
                                    {
                                        // Text over 100,000 characters that does not start with
                                        // "MSH" becomes a plain DocumentManagerTextMessage.
                                        // Everything else becomes a Message, so a long text
                                        // starting with "MSH" is still a Message.
                                        if (dequeuedMessage.Length > 100000 && !dequeuedMessage.StartsWith("MSH", StringComparison.Ordinal)) //pick 100,000 as about how long we want to see if the file is too long for HL7 but won't always be HL7.
                                        {
                                            receivedMessage = new DocumentManagerTextMessage(dequeuedMessage, 0);
                                        }
                                        else
                                        {
                                            receivedMessage = new Message(dequeuedMessage, false);
                                        }
                                    }));
                                }
                                else
                                {
                                    if (dequeuedMessage.Length > 100000 && !dequeuedMessage.StartsWith("MSH", StringComparison.Ordinal)) //pick 100,000 as about how long we want to see if the file is too long for HL7 but won't always be HL7.
                                    {
                                        receivedMessage = new DocumentManagerTextMessage(dequeuedMessage, 0);
                                    }
                                    else
                                    {
                                        receivedMessage = new Message(dequeuedMessage, false);
                                    }
                                }

                                // Subscribers run on this worker thread, not the thread that
                                // queued the text.
                                if (MessageReceived != null)
                                {
                                    MessageReceived(this, receivedMessage);
                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            throw new Exception("An error occured in the ResponseProcessor.DoWork", ex);
                        }
                    });

                    // Clears the worker under the same lock used to create one. If text arrived
                    // after the drain loop's last check, it restarts draining with a null message
                    // so that text is not left in the queue.
                    responseProcessorWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler((sender, eventArgs) =>
                    {
                        try
                        {
                            lock (responseCreationLock)
                            {
                                responseProcessorWorker = null;
                            }

                            if (ResponseQueue.Count > 0) //let's say we there is a message right away that was being planned after the isBusy check, so retrigger
                            {
                                QueueResponseEvents(null);
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new Exception("An error occured in the ResponseProcessor.RunWorkerCompleted", ex);
                        }
                        finally 
                        {
                            processingResponseQueue = false;
                        }
                    });

                    // Rechecked under the queue lock so the worker is not started twice, since
                    // RunWorkerAsync throws on a worker that is already busy.
                    lock (ResponseQueue)
                    {
                        if (!responseProcessorWorker.IsBusy)
                        {
                            responseProcessorWorker.RunWorkerAsync();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// True from the start of a drain until its completion handler finishes, which covers the
        /// gap between the last dequeue and the worker clearing.
        /// </summary>
        bool processingResponseQueue = false;
        /// <summary>
        /// Blocks the caller, polling every 10 ms, until nothing is queued and no drain is running.
        /// It has no timeout.
        /// </summary>
        public void WaitForResponseQueueToEmpty()
        {
            while (ResponseQueue.Count > 0 || processingResponseQueue)
            {
                Thread.Sleep(10);
            }
        }
        private void QueueProcessingActivities(WorkflowInstance workflowInstance)
        {
            // A simulation-only trace must finish inside the traced call, so activities run inline
            // here and the queue and its worker are skipped.
            if (IsSimulationOnlyTrace)
            {
                ProcessActivities(ReceiveConnection.Activities, workflowInstance);
                return;
            }
            // A null instance means only restart the worker if the queue still holds work. The
            // completion handler uses this.
            if (workflowInstance != null)
            {
                // The context is retained before queuing because the caller's run completes it
                // when it returns. The worker's finally completes it again after the deferred
                // activities. If enqueue throws, the catch completes it at once and rethrows.
                var context = workflowInstance.ExecutionTraceContext;
                if (context is not null)
                    executionCoordinator.Retain(context);

                // Marked before enqueue so RunReceiverLoop does not dispose an instance the worker
                // will still use.
                workflowInstance.IsOnActivityQueue = true;
                try
                {
                    lock (ActivityQueue)
                    {
                        ActivityQueue.Enqueue(workflowInstance);
                    }
                }
                catch
                {
                    if (context is not null)
                        executionCoordinator.Complete(context, context.RootRequest, workflowInstance);
                    throw;
                }
            }

            lock (activityProcessorWorkerLock)
            {
                if (activityProcessorWorker == null || !activityProcessorWorker.IsBusy)
                { 
                    activityProcessorWorker = new BackgroundWorker();
                    activityProcessorWorker.WorkerReportsProgress = true;
                    activityProcessorWorker.WorkerSupportsCancellation = true;
                    activityProcessorWorker.DoWork += new System.ComponentModel.DoWorkEventHandler((sender, e) =>
                    {
                        if (Thread.CurrentThread.Name != "QueueThreadWorker")
                        {
                            Thread.CurrentThread.Name = "QueueThreadWorker";
                        }

                        while (ActivityQueue.Count > 0)
                        {
                            WorkflowInstance workflowInstance;
                            lock (ActivityQueue)
                            {
                                if (ActivityQueue.Count == 0)
                                    break;

                                workflowInstance = ActivityQueue.Dequeue();
                            }
                            var context = workflowInstance.ExecutionTraceContext;
                            try
                            {
                                // The text is reported through receiverWorker, the same way as on
                                // the inline path, before the deferred activities run.
                                if (ReceiveConnection.AddIncomingMessageToCurrentTab || IsHosted)
                                {
                                    receiverWorker.ReportProgress(0, workflowInstance.Message.Text);
                                }
                                ProcessActivities(ReceiveConnection.Activities, workflowInstance);

                                // Logging or completing can fail once the workflow is already
                                // closed. Such failures are swallowed so the context is still
                                // completed and the instance disposed.
                                try
                                {
                                    if (workflowInstance.HasErrored)
                                    {
                                        MessageLog.MessageLogger.Instance.AddMessage(new MessageLog.MessageEvent(workflowInstance.ErrorMessage, workflowInstance, ReceiveConnection.Id, MessageLog.LogItemStatus.Errored, MessageLog.LogItemDataType.Error));
                                    }
                                    else
                                    {
                                        workflowInstance.MarkReceiverAsCompleted(ReceiveConnection);
                                    }
                                }
                                catch
                                {
                                    //Sometimes gets called after the workflow is already closed due to multi-threading, but shouldn't be an issue because the patch is already in the database and we are just trying to clean up the loose ends.
                                }
                            }
                            finally
                            {
                                // Completes the context that was retained at enqueue, even when
                                // the activities throw.
                                if (context is not null)
                                    executionCoordinator.Complete(
                                        context,
                                        context.RootRequest,
                                        workflowInstance);
                            }
                            // Each dequeued instance is disposed here, which is why
                            // RunReceiverLoop skips disposing instances that are on the queue.
                            workflowInstance.Dispose();
                        }
                    });

                    activityProcessorWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler((sender, eventArgs) =>
                    {
                        // Same retrigger pattern as the response worker: the field is cleared
                        // under its lock, and a null call restarts the worker if work arrived
                        // late.
                        lock (activityProcessorWorkerLock)
                        {
                            activityProcessorWorker = null; 
                        }

                        if (ActivityQueue.Count > 0) //let's say we there is a message right away that was being planned after the isBusy check, so retrigger
                        {
                            QueueProcessingActivities(null);
                        }
                    });

                    lock (ActivityQueue)
                    {
                        if (!activityProcessorWorker.IsBusy)
                        {
                            activityProcessorWorker.RunWorkerAsync();
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Returns true if the filters will allow the activity to proceed.
        /// False if one of the filters will cause the activity to be skipped.
        /// </summary>
        /// <param name="filterId"></param>
        /// <param name="workflowInstance"></param>
        public bool ProcessFilters(Guid filterId, WorkflowInstance workflowInstance)
        {
            // Runs the trace execution check before anything else, even when there is no filter.
            workflowInstance.CheckTraceExecution();

            // An empty id means no filter is set up, so the message passes without anything being
            // loaded.
            if (filterId != Guid.Empty)
            {
                var filterSetting = FunctionHelpers.GetFilterSettingById(filterId, this);

                if (filterSetting is null)
                {
                    throw new Exception("Cannot find filter " + filterId.ToString());
                }
                else
                {
                    var filter = FunctionHelpers.GetFilterInstance(filterSetting, this, workflowInstance);
                    // The provenance checkpoint is recorded whether or not event tracing is on.
                    // Event records are written only when the Events level is enabled.
                    var provenance = workflowInstance.BeginTraceProvenanceCheckpoint(
                        filterSetting.Id, "filter", filterSetting.Name ?? "Filters", 0);
                    var engineContext = workflowInstance.ExecutionTraceContext;
                    Execution.WorkflowRuntimeExecutionRequest traceRequest = null;
                    if (engineContext is not null
                        && engineContext.IsEnabled(IntegrationHost.Types.WorkflowExecutionTraceLevel.Events))
                    {
                        traceRequest = CreateTraceCheckpointRequest(engineContext, filterSetting);
                    engineContext.Record(IntegrationHost.Types.WorkflowExecutionTraceLevel.Events,
                        traceRequest, workflowInstance, "filter.started", "started",
                        filterSetting.Name ?? string.Empty);
                    }
                    try
                    {
                        var success = filter.FilterMessage(workflowInstance);
                        workflowInstance.CompleteTraceProvenanceCheckpoint(
                            provenance, !success ? "failed" : workflowInstance.CurrentActivityInstance.Filtered ? "filtered" : "completed");
                        if (traceRequest is not null)
                        {
                            engineContext.Record(IntegrationHost.Types.WorkflowExecutionTraceLevel.Events,
                                traceRequest, workflowInstance, "filter.completed",
                                success ? "completed" : "failed",
                                workflowInstance.CurrentActivityInstance.Filtered ? "filtered" : string.Empty);
                        }
                        return success;
                    }
                    catch (Exception ex)
                    {
                        // On an exception both records are closed as failed with the exception
                        // message, and the exception is then rethrown to the caller.
                        workflowInstance.CompleteTraceProvenanceCheckpoint(provenance, "failed", ex.Message);
                        if (traceRequest is not null)
                        {
                            engineContext.Record(IntegrationHost.Types.WorkflowExecutionTraceLevel.Events,
                                traceRequest, workflowInstance, "filter.completed", "failed", ex.Message);
                        }
                        throw;
                    }
                }
            }

            return true;
        }
        
        /// <summary>
        /// Executes all activities defined with the supplied ids.
        /// </summary>
        /// <param name="activities"></param>
        /// <param name="workflowInstance"></param>
        public void ProcessActivities(List<Guid> activities, WorkflowInstance workflowInstance)
        {
            // Activities run in list order on the same instance, so later activities see changes
            // made by earlier ones.
            foreach (Guid activitySettingId in activities)
            {
                // The trace execution check runs before each activity, so a trace can be stopped
                // between activities.
                workflowInstance.CheckTraceExecution();
                var activitySetting = FunctionHelpers.GetActivitySettingById(activitySettingId, this);

                // An id with no setting is skipped without any message or record.
                if (activitySetting is not null)
                {
                    var tracePolicy = traceRuntimePolicy;
                    // A sender chosen for simulation by the policy runs through the simulated path
                    // in place of its real activity object.
                    if (tracePolicy is not null
                        && activitySetting is ISenderSetting simulationSender
                        && tracePolicy.ShouldSimulate(simulationSender))
                    {
                        ProcessSimulatedSenderActivity(simulationSender, workflowInstance);
                        continue;
                    }

                    // Never facilitate accidental production I/O from trace simulation.
                    if (IsSimulationOnlyTrace && activitySetting is ISenderSetting)
                    {
                        throw new Execution.WorkflowTracePolicyException(
                            "This activity requires an explicit simulation policy before preparation.");
                    }

                    // The activity object is created before the disabled check, so even a disabled
                    // activity is built.
                    var activity = FunctionHelpers.GetActivityInstance(activitySetting, this, workflowInstance);

                    // A disabled activity is skipped only when its setting allows disabling. The
                    // skip is recorded as a trace event, and the loop moves on to the next
                    // activity.
                    if (activitySetting is ISettingCanBeDisabled settingCanBeDisabled && settingCanBeDisabled.DisableNotAvailable == false && settingCanBeDisabled.Disabled)
                    {
                        var context = workflowInstance.ExecutionTraceContext;
                        if (context is not null
                            && context.IsEnabled(IntegrationHost.Types.WorkflowExecutionTraceLevel.Events))
                        {
                            var traceRequest = CreateTraceCheckpointRequest(
                                context,
                                activitySetting);
                            context.Record(
                                IntegrationHost.Types.WorkflowExecutionTraceLevel.Events,
                                traceRequest,
                                workflowInstance,
                                "activity.skipped",
                                "disabled",
                                activitySetting.Name ?? string.Empty);
                        }
                    }
                    else if (!string.IsNullOrEmpty(activity.ErrorMessage))
                    {
                        var traceContext = workflowInstance.ExecutionTraceContext;
                        if (traceContext is not null
                            && traceContext.IsEnabled(IntegrationHost.Types.WorkflowExecutionTraceLevel.Events))
                        {
                            var traceRequest = CreateTraceCheckpointRequest(
                                traceContext,
                                activitySetting);
                            traceContext.Record(
                                IntegrationHost.Types.WorkflowExecutionTraceLevel.Events,
                                traceRequest,
                                workflowInstance,
                                "activity.failed",
                                "prepare-failed",
                                activity.ErrorMessage);
                        }
                        return;
                    }
                    else
                    {
                        var context = workflowInstance.ExecutionTraceContext;
                        Execution.WorkflowRuntimeExecutionRequest traceRequest = null;
                        if (context is not null
                            && context.IsEnabled(IntegrationHost.Types.WorkflowExecutionTraceLevel.Events))
                        {
                            traceRequest = CreateTraceCheckpointRequest(
                                context,
                                activitySetting);
                            context.Record(
                                IntegrationHost.Types.WorkflowExecutionTraceLevel.Events,
                                traceRequest,
                                workflowInstance,
                                "activity.started",
                                "started",
                                activitySetting.Name ?? string.Empty);
                        }

                        try
                        {
                            // Errors the activity stores on the instance are reported as "failed"
                            // in the completed record. Thrown exceptions are recorded and then
                            // rethrown.
                            activity.ProcessActivity(workflowInstance);
                            if (traceRequest is not null)
                            {
                                context.Record(
                                    IntegrationHost.Types.WorkflowExecutionTraceLevel.Events,
                                    traceRequest,
                                    workflowInstance,
                                    "activity.completed",
                                    workflowInstance.HasErrored ? "failed" : "completed",
                                    workflowInstance.CurrentActivityInstance.Filtered
                                        ? "filtered"
                                        : string.Empty);
                            }
                        }
                        catch (Exception ex)
                        {
                            if (traceRequest is not null)
                            {
                                context.Record(
                                    IntegrationHost.Types.WorkflowExecutionTraceLevel.Events,
                                    traceRequest,
                                    workflowInstance,
                                    "activity.failed",
                                    "failed",
                                    ex.Message);
                            }
                            throw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Executes all transformers with the supplied ids.
        /// </summary>
        /// <param name="transformerId"></param>
        /// <param name="workflowInstance"></param>
        public bool ProcessTransformers(Guid transformerId, WorkflowInstance workflowInstance)
        {
            // Like ProcessFilters, the trace check runs even when no transformer is set.
            workflowInstance.CheckTraceExecution();
            // An empty id counts as success without loading anything.
            if (transformerId == Guid.Empty)
            {
                return true;
            }
            var transformerSetting = FunctionHelpers.GetTransformerSettingById(transformerId, this);

            if (transformerSetting is null)
            {
                throw new Exception("Cannot find transformer " + transformerId.ToString());
            }
            else
            {
                var transformer = FunctionHelpers.GetTransformerInstance(transformerSetting, this, workflowInstance);
                var context = workflowInstance.ExecutionTraceContext;
                Execution.WorkflowRuntimeExecutionRequest traceRequest = null;
                if (context is not null && context.IsEnabled(IntegrationHost.Types.WorkflowExecutionTraceLevel.Events))
                {
                    traceRequest = CreateTraceCheckpointRequest(context, transformerSetting);
                    context.Record(IntegrationHost.Types.WorkflowExecutionTraceLevel.Events, traceRequest, workflowInstance,
                        "transformer.started", "started", transformerSetting.Name ?? string.Empty);
                }
                try
                {
                    // The result is returned to the caller. Transformer events record only
                    // completed or failed, with no filtered state.
                    var success = transformer.Transform(workflowInstance);
                    if (traceRequest is not null)
                    {
                        context.Record(IntegrationHost.Types.WorkflowExecutionTraceLevel.Events, traceRequest,
                            workflowInstance, "transformer.completed", success ? "completed" : "failed");
                    }
                    return success;
                }
                catch (Exception transformerException)
                {
                    if (traceRequest is not null)
                    {
                        context.Record(IntegrationHost.Types.WorkflowExecutionTraceLevel.Events, traceRequest,
                            workflowInstance, "transformer.completed", "failed", transformerException.Message);
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Executes the sender with the supplied id.
        /// </summary>
        /// <param name="senderId"></param>
        /// <param name="workflowInstance"></param>
        public void ProcessSender(Guid senderId, WorkflowInstance workflowInstance)
        {
            // Resolves the id to a setting and then takes the same path as a direct setting.
            var sender = FunctionHelpers.GetSenderSettingById(senderId, this);
            ProcessSender(sender, workflowInstance);
        }

        /// <summary>
        /// Executes the supplied sender.  The sender is not created using an id, but rather a Sender Connection object.
        /// </summary>
        /// <param name="senderSetting"></param>
        /// <param name="workflowInstance"></param>
        public void ProcessSender(ISenderSetting senderSetting, WorkflowInstance workflowInstance)
        {
            SendMessage(senderSetting, workflowInstance);
        }
        public void SendMessage(ISenderSetting senderSetting, WorkflowInstance workflowInstance)
        {
            // The policy is copied to a local so one send uses a single policy even if
            // ConfigureTraceExecution replaces it mid-call.
            var tracePolicy = traceRuntimePolicy;
            // When the trace policy handles the sender, the real sender object is never created,
            // so no send takes place.
            if (tracePolicy is not null
                && tracePolicy.TryHandleSender(senderSetting, workflowInstance))
                return;

            var sender = FunctionHelpers.GetSenderInstance(senderSetting, this, workflowInstance);
            sender.Send(workflowInstance);
        }

        void ProcessSimulatedSenderActivity(ISenderSetting setting, WorkflowInstance workflowInstance)
        {
            Execution.WorkflowTraceCheckpointScope rootScope = null;
            // Simulated senders keep the disabled-activity rule, and a skipped sender records only
            // the skipped event.
            if (setting is ISettingCanBeDisabled disabled
                && disabled.DisableNotAvailable == false
                && disabled.Disabled)
            {
                RecordTraceActivityCheckpoint(
                    setting, workflowInstance, "activity.skipped", "disabled");
                return;
            }

            RecordTraceActivityCheckpoint(
                setting, workflowInstance, "activity.started", "started");
            try
            {
                // The template is recorded before and after runtime resolution, so provenance
                // shows both the raw template and its resolved text.
                workflowInstance.BeginTraceTemplateResolution(
                    setting.Id,
                    setting.MessageTemplate ?? string.Empty,
                    false,
                    "MessageTemplate");
                var runtimeMessage = setting.MessageTemplateRuntimeValue(workflowInstance);
                workflowInstance.CompleteTraceTemplateResolution(
                    runtimeMessage,
                    setting.MessageType);
                // A message object is built only when the resolved text is non-empty or the type
                // is Text. An empty result of any other type adds the activity with a null
                // message.
                var message = runtimeMessage != string.Empty || setting.MessageType == MessageTypes.Text
                    ? Functions.FunctionHelpers.GetFunctionMessage(
                        runtimeMessage,
                        setting.MessageType,
                        setting.MessageTypeOptions)
                    : null;
                workflowInstance.AddActivity(message, setting.Id);
                // The root provenance scope is opened after the activity is added, so it belongs
                // to this sender's activity instance.
                rootScope = workflowInstance.BeginTraceProvenanceCheckpoint(
                    setting.Id, "activity", setting.Name ?? "Activity");

                // A filter that fails or flags the activity ends the simulation before
                // transformers or the send. Both records say filtered or failed.
                if (!ProcessFilters(setting.Filters, workflowInstance)
                    || workflowInstance.CurrentActivityInstance.Filtered)
                {
                    RecordTraceActivityCheckpoint(setting, workflowInstance,
                        "activity.completed",
                        workflowInstance.CurrentActivityInstance.Filtered ? "filtered" : "failed");
                    workflowInstance.CompleteTraceProvenanceCheckpoint(rootScope,
                        workflowInstance.CurrentActivityInstance.Filtered ? "filtered" : "failed");
                    return;
                }

                if (setting.Transformers != Guid.Empty
                    && !ProcessTransformers(setting.Transformers, workflowInstance))
                {
                    RecordTraceActivityCheckpoint(setting, workflowInstance,
                        "activity.completed", "failed");
                    workflowInstance.CompleteTraceProvenanceCheckpoint(rootScope, "failed");
                    return;
                }

                // Variables are resolved in the message text itself, and that step is recorded as
                // a second template resolution.
                if (workflowInstance.Message is FunctionMessage functionMessage)
                {
                    workflowInstance.BeginTraceTemplateResolution(
                        setting.Id, functionMessage.Text ?? string.Empty, true, "");
                    functionMessage.ProcessVariables(workflowInstance);
                    workflowInstance.CompleteTraceTemplateResolution(
                        functionMessage.Text, functionMessage.MessageType);
                }

                var sendScope = workflowInstance.BeginTraceProvenanceCheckpoint(
                    setting.Id, "send", "Simulated send");
                // Goes through SendMessage, so the trace policy gets the chance to capture the
                // send in place of a real one.
                SendMessage(setting, workflowInstance);
                workflowInstance.CompleteTraceProvenanceCheckpoint(sendScope,
                    workflowInstance.HasErrored ? "failed" : "completed");
                RecordTraceActivityCheckpoint(setting, workflowInstance,
                    "activity.completed",
                    workflowInstance.HasErrored ? "failed" : "completed");

                workflowInstance.CompleteTraceProvenanceCheckpoint(rootScope,
                    workflowInstance.HasErrored ? "failed" : "completed");
            }
            catch (Exception ex)
            {
                // Both the provenance scope and the trace event are closed as failed before the
                // exception is rethrown.
                workflowInstance.CompleteTraceProvenanceCheckpoint(rootScope, "failed", ex.Message);
                RecordTraceActivityCheckpoint(setting, workflowInstance,
                    "activity.failed", "failed", ex.Message);
                throw;
            }
        }

        static void RecordTraceActivityCheckpoint(
            ISetting setting,
            WorkflowInstance workflowInstance,
            string phase,
            string outcome,
            string detail = "")
        {
            // Does nothing when there is no trace context or the Events level is off.
            var context = workflowInstance.ExecutionTraceContext;
            if (context is null
                || !context.IsEnabled(IntegrationHost.Types.WorkflowExecutionTraceLevel.Events))
                return;
            context.Record(IntegrationHost.Types.WorkflowExecutionTraceLevel.Events,
                CreateTraceCheckpointRequest(context, setting),
                workflowInstance, phase, outcome, detail);
        }
        public Execution.WorkflowRuntimeExecutionResult ExecuteTraceMessage(IReceiverSetting receiverSetting, string message, int workflowInstanceId = 1)
        {
            if (receiverSetting is null)
            {
                throw new ArgumentNullException(nameof(receiverSetting));
            }
            // The scope from EnterExecution lasts until this method returns. Both policy calls are
            // skipped when no policy is configured.
            using var scope = traceRuntimePolicy?.EnterExecution();
            traceRuntimePolicy?.CheckExecution();
            // Sets the manager's ReceiveConnection, and that setting stays in place after the
            // trace run.
            ReceiveConnection = receiverSetting;
            FunctionsProcessedForCurrentMessage = new List<IFunctionProvider>();

            IMessage functionMessage = FunctionHelpers.GetFunctionMessage(message ?? string.Empty, receiverSetting.MessageType, receiverSetting.MessageTypeOptions);
            // The caller supplies the id, default 1, so a trace run does not advance the shared
            // per-setting counter.
            WorkflowInstance workflowInstance = new WorkflowInstance(receiverSetting.Id, workflowInstanceId);
            var provenanceRecorder = captureTraceProvenance
                ? new Execution.WorkflowTraceProvenanceRecorder(IsSimulationOnlyTrace)
                : null;
            // The instance gets the shared settings dictionary, the current policy and the
            // optional recorder before the received message is added as its first activity.
            workflowInstance.ConfigureTraceExecution(
                DictionaryOfSettings,
                traceRuntimePolicy,
                provenanceRecorder
            );
            workflowInstance.AddActivity(functionMessage, receiverSetting.Id);
            workflowInstance.RecordTraceMessageAcquired(
                receiverSetting.Name ?? "Receiving activity");
            try
            {
                return ExecuteReceivedMessage(receiverSetting, workflowInstance);
            }
            finally
            {
                // Provenance is kept even when execution throws, so a failed trace can still be
                // inspected through TraceProvenance.
                traceProvenance = workflowInstance.TraceProvenance;
            }
        }
        void GetResponseMessage(WorkflowInstance workflowInstance, IReceiverWithResponseSetting receiveAndRespondConnectionSetting)
        {
            if (receiveAndRespondConnectionSetting != null)
            {
                // The custom reply is built from the response template, run through the reply
                // transformers when they are set and available, and then has its variables
                // resolved. The branches below can still replace it.
                if (receiveAndRespondConnectionSetting.ReturnCustomResponse)
                {
                    // Locks the activity list while the reply is built. The flag is set only
                    // during this block and is cleared in finally even if the template or the
                    // transformers throw.
                    lock (workflowInstance.Activities)
                    {
                        try
                        {
                            workflowInstance.ForceCurrentActivityToTheReceiver = true;

                            workflowInstance.SetReponseMessage(FunctionHelpers.GetFunctionMessage(receiveAndRespondConnectionSetting.ResponseMessageTemplateRuntimeValue(workflowInstance), receiveAndRespondConnectionSetting.MessageType, receiveAndRespondConnectionSetting.MessageTypeOptions));

                            if (receiveAndRespondConnectionSetting.Transformers != Guid.Empty && !receiveAndRespondConnectionSetting.TransformersNotAvailable)
                            {
                                ProcessTransformers(receiveAndRespondConnectionSetting.Transformers, workflowInstance);
                            }

                            ((FunctionMessage)workflowInstance.ResponseMessage).ProcessVariables(workflowInstance);
                        }
                        finally
                        {
                            workflowInstance.ForceCurrentActivityToTheReceiver = false;
                        }
                    }
                }

                // The chain is checked in order: an error flag on the instance beats every
                // setting, then accept, reject, error, and finally the reply taken from an
                // activity. Each reply is built from Activities[0].Message, the first activity
                // added to the instance.
                if (workflowInstance.HasErrored)
                {
                    workflowInstance.SetReponseMessage(((FunctionMessage)workflowInstance.Activities[0].Message).GenerateErrorMessage(workflowInstance.ErrorMessage));
                }
                else if (receiveAndRespondConnectionSetting.ReturnApplicationAccept)
                {
                    // With accept set, a message that every activity filtered out gets a reject
                    // reply, not an accept.
                    var activitiesAfterFiltered = workflowInstance.CheckActivitiesAfterReceiverFiltered();
                    IMessage responseMessage = null;
                    if (activitiesAfterFiltered)
                    {
                        responseMessage = ((FunctionMessage)workflowInstance.Activities[0].Message).GenerateRejectMessage("Rejected because all activities filtered this message");
                    }
                    else
                    {
                        responseMessage = ((FunctionMessage)workflowInstance.Activities[0].Message).GenerateAcceptMessage(receiveAndRespondConnectionSetting);
                    }
                    workflowInstance.SetReponseMessage(responseMessage);
                }
                else if (receiveAndRespondConnectionSetting.ReturnApplicationReject)
                {
                    workflowInstance.SetReponseMessage(((FunctionMessage)workflowInstance.Activities[0].Message).GenerateRejectMessage(receiveAndRespondConnectionSetting));
                }
                else if (receiveAndRespondConnectionSetting.ReturnApplicationError)
                {
                    workflowInstance.SetReponseMessage(((FunctionMessage)workflowInstance.Activities[0].Message).GenerateErrorMessage(receiveAndRespondConnectionSetting));
                }
                else if (receiveAndRespondConnectionSetting.ReturnResponseFromActivity)
                {
                    // Uses the chosen activity's own reply. If that activity never ran, for
                    // example because it was filtered, a reject reply explains why.
                    var activityInstance = workflowInstance.GetActivityInstance(receiveAndRespondConnectionSetting.ReturnResponseFromActivityId);
                    if (activityInstance != null)
                    {
                        workflowInstance.SetReponseMessage(activityInstance.ResponseMessage);
                    }
                    else
                    {
                        workflowInstance.SetReponseMessage(((FunctionMessage)workflowInstance.Activities[0].Message).GenerateRejectMessage("Invalid response type.  Could not return value from the activity '" + receiveAndRespondConnectionSetting.ReturnResponseFromActivityName + "' because it was not executed.  This probably is because the activity was filtered out."));
                    }
                }
            }
        } //End method GetResponseMessage

        /// <summary>
        /// Forwards text to RaiseMessage subscribers and does nothing when there are none.
        /// </summary>
        private void Log(string p)
        {
            if (RaiseMessage != null)
            {
                RaiseMessage(this, p);
            }
        }

        /// <summary>
        /// Forwards text to RaiseError subscribers in the same way.
        /// </summary>
        private void Error(string p)
        {
            if (RaiseError != null)
            {
                RaiseError(this, p);
            }
        }

        private bool ValidateMessage(Message m)
        {
            bool parsingResults = true;
            return parsingResults;
        }

        /// <summary>
        /// Runs the workflow as if the supplied send connection was the only connection used to send a the given message.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="message"></param>
        /// <param name="messageTypeOptions"></param>
        public void RunSingleMessageSend(ISenderSetting connection, string message, IMessageTypeOptions messageTypeOptions)
        {
            try
            {
                // Resets the function list so only this send's functions are committed or rolled
                // back.
                FunctionsProcessedForCurrentMessage = new List<IFunctionProvider>();

                // The sender connection's Id is used to look up an editor sending behaviour, and
                // that behaviour's Id names the instance.
                var editorSendingBehaviour = FunctionHelpers.GetEditorSendingBehaviourSettingById(connection.Id);

                WorkflowInstance workflowInstance = new WorkflowInstance(editorSendingBehaviour.Id, GetNextWorkflowInstanceID(editorSendingBehaviour.Id));

                // The text is always wrapped as HL7V2MessageType with the given options, whatever
                // message type the connection declares.
                workflowInstance.AddActivity(new HL7V2MessageType(message, messageTypeOptions), editorSendingBehaviour.Id);

                if (workflowInstance.Message is not null)
                {
                    // Variables are resolved only when the behaviour asks for it, and only then
                    // are the data tables it used moved forward.
                    if (editorSendingBehaviour != null && editorSendingBehaviour.ProcessVariables == true)
                    {
                        ((FunctionMessage)workflowInstance.Message).ProcessVariables(workflowInstance);
                        workflowInstance.MoveUtilizedDataTablesForward();
                    }
                }

                var editorSenderBehaviour = Functions.FunctionHelpers.GetEditorSendingBehaviourInstance(editorSendingBehaviour, this, workflowInstance);
                editorSenderBehaviour.Send(workflowInstance);

                // Commits or rolls back after a synchronous send. An error is then logged and
                // raised, and the dictionaries are cleared in finally either way.
                RootFunctionFinishedProcessing(workflowInstance, editorSenderBehaviour);

                if (hasErrored)
                {
                    MessageLog.MessageLogger.Instance.AddMessage(new MessageLog.MessageEvent(ErroredFunction.ErrorMessage, workflowInstance, editorSendingBehaviour.Id, MessageLog.LogItemStatus.Errored, MessageLog.LogItemDataType.Error));
                    if (RaiseError != null)
                    {
                        RaiseError(this, ErroredFunction.ErrorMessage);
                    }
                }
            }
            finally
            {
                ClearDictionaries();
            }
            return;
        }
        /// <summary>
        /// Reprocesses the given message as if it was received by the supplied receive connection.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="message"></param>
        public void ReprocessMessage(IReceiverSetting connection, string message)
        {
            try
            {
                FunctionsProcessedForCurrentMessage = new List<IFunctionProvider>();

                // The receiver setting is reloaded by Id, so a stale connection object passed in
                // does not drive the run.
                var receiverSetting = FunctionHelpers.GetReceiverSettingById(connection.Id);

                IMessage functionMessage = FunctionHelpers.GetFunctionMessage(message, receiverSetting.MessageType, receiverSetting.MessageTypeOptions);

                WorkflowInstance workflowInstance = new WorkflowInstance(receiverSetting.Id, GetNextWorkflowInstanceID(receiverSetting.Id));
                workflowInstance.AddActivity(functionMessage, receiverSetting.Id);
                // The receiver object is built only so its functions take part in the final commit
                // or rollback. No message is pulled from it.
                var receiver = FunctionHelpers.GetReceiverInstance(receiverSetting, this, workflowInstance, true);

                // The received entry is logged before processing, so the log shows the message
                // even if processing fails.
                MessageLog.MessageLogger.Instance.AddMessage(new MessageLog.MessageEvent(message, workflowInstance, receiverSetting.Id, MessageLog.LogItemStatus.Processing, MessageLog.LogItemDataType.Received));

                // Reprocessing runs the activities directly, without the receiver's filters or
                // variable transformers and without calling WorkflowStarted.
                ProcessActivities(receiverSetting.Activities, workflowInstance);

                if (receiverSetting is IReceiverWithResponseSetting responderSetting)
                {
                    GetResponseMessage(workflowInstance, responderSetting);
                    MessageLog.MessageLogger.Instance.AddMessage(new MessageLog.MessageEvent(workflowInstance.ResponseMessage.Text, workflowInstance, receiverSetting.Id, MessageLog.LogItemStatus.Processing, MessageLog.LogItemDataType.Response));
                }

                // The completed entry is written before the commit or rollback and before the
                // error check, so an errored run logs both completed and errored entries.
                MessageLog.MessageLogger.Instance.AddMessage(new MessageLog.MessageEvent(workflowInstance, receiverSetting.Id, MessageLog.LogItemStatus.Completed));

                RootFunctionFinishedProcessing(workflowInstance, receiver);

                if (hasErrored)
                {
                    MessageLog.MessageLogger.Instance.AddMessage(new MessageLog.MessageEvent(ErroredFunction.ErrorMessage, workflowInstance, receiverSetting.Id, MessageLog.LogItemStatus.Errored, MessageLog.LogItemDataType.Error));
                    if (RaiseError != null)
                    {
                        RaiseError(this, ErroredFunction.ErrorMessage);
                    }
                }
            }
            finally
            {
                ClearDictionaries();
            }
            return;
        }

        /// <summary>
        /// Injects the supplied message into the given receive connection.
        /// </summary>
        /// <param name="connection">The receive connection that contains the settings to define how the message should be processed.</param>
        /// <param name="message">The message to process.</param>
        /// <returns>The response message text, or null if none was returned.</returns>
        public string InjectMessage(IReceiverSetting connection, string message)
        {
            try
            {
                DravaZo.Log.Instance.Debug("Message Injected");
                // Sets ReceiveConnection, which stays set after the injection. Filters below are
                // read from this passed-in object, while transformers and activities come from the
                // setting reloaded by Id.
                ReceiveConnection = connection;
                WorkflowStarted();
                FunctionsProcessedForCurrentMessage = new List<IFunctionProvider>();

                var receiverSetting = FunctionHelpers.GetReceiverSettingById(connection.Id);
                
                IMessage functionMessage = FunctionHelpers.GetFunctionMessage(message, receiverSetting.MessageType, receiverSetting.MessageTypeOptions);

                WorkflowInstance workflowInstance = new WorkflowInstance(receiverSetting.Id, GetNextWorkflowInstanceID(receiverSetting.Id));
                workflowInstance.AddActivity(functionMessage, receiverSetting.Id);
                if (MessageReceived != null)
                {
                    // Subscribers get a null message here as a signal that an injection started,
                    // not the text itself.
                    MessageReceived(this, null);
                }

                var receiver = FunctionHelpers.GetReceiverInstance(receiverSetting, this, workflowInstance, true);

                MessageLog.MessageLogger.Instance.AddMessage(new MessageLog.MessageEvent(message, workflowInstance, receiverSetting.Id, MessageLog.LogItemStatus.Processing, MessageLog.LogItemDataType.Received));

                ProcessFilters(ReceiveConnection.Filters, workflowInstance);

                // A filtered injection returns early with the reject text, or null when the
                // connection does not reply. The finally block still clears the dictionaries.
                if (workflowInstance.CurrentActivityInstance.Filtered)
                {
                    if (ReceiveConnection is IReceiverWithResponseSetting receivingClientResponseSetting)
                    {
                        workflowInstance.SetReponseMessage(
                            ((FunctionMessage)workflowInstance.Message).GenerateRejectMessage("Message rejected by receiving activity"));
                    }
                    return workflowInstance.ResponseMessage?.Text;
                }

                ProcessTransformers(receiverSetting.VariableTransformers, workflowInstance);
                
                ProcessActivities(receiverSetting.Activities, workflowInstance);

                if (receiverSetting is IReceiverWithResponseSetting responderSetting)
                {
                    GetResponseMessage(workflowInstance, responderSetting);
                    if (workflowInstance.ResponseMessage is not null)
                        MessageLog.MessageLogger.Instance.AddMessage(new MessageLog.MessageEvent(workflowInstance.ResponseMessage.Text, workflowInstance, receiverSetting.Id, MessageLog.LogItemStatus.Processing, MessageLog.LogItemDataType.Response));
                }

                MessageLog.MessageLogger.Instance.AddMessage(new MessageLog.MessageEvent(workflowInstance, receiverSetting.Id, MessageLog.LogItemStatus.Completed));

                RootFunctionFinishedProcessing(workflowInstance, receiver);

                // When the inherited error flag is set, the error text is returned in place of any
                // reply. A caller cannot tell that text apart from a normal reply by the return
                // value alone.
                if (hasErrored)
                {
                    MessageLog.MessageLogger.Instance.AddMessage(new MessageLog.MessageEvent(ErroredFunction.ErrorMessage, workflowInstance, receiverSetting.Id, MessageLog.LogItemStatus.Errored, MessageLog.LogItemDataType.Error));
                    if (RaiseError != null)
                    {
                        RaiseError(this, ErroredFunction.ErrorMessage);
                    }
                    return ErroredFunction.ErrorMessage;
                }
                return workflowInstance.ResponseMessage?.Text;
            }
            finally
            {
                ClearDictionaries();
            }
        }

        /// <summary>
        /// Raises the MessageReceived event with the given message.
        /// </summary>
        /// <param name="ack"></param>
        public void RaiseMessageReceived(Message ack)
        {
            // Raises the event on the caller's thread with the given message, without going
            // through the response queue.
            if (MessageReceived != null)
            {
                MessageReceived.Invoke(this, ack);
            }
        }

    }
}
