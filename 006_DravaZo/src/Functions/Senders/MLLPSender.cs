/*
 * Sends a workflow message to a TCP server inside an MLLP frame, optionally over TLS, and turns
 * any reply into the activity's response message. Depending on KeepConnectionOpen, the connection
 * is either opened once in FunctionPrepare and closed in FunctionClosed, or opened and closed
 * within each send; the client and stream fields carry it between these calls.
 * SendAndReturnResponse encodes the text, frames it with MLLPHelpers.WrapInFrame and writes it. It
 * can then read until a frame end or until the server closes the connection, logging to the
 * message log and the verbose trace as it goes. IOException, ArgumentNullException,
 * SocketException and Win32Exception are reported through Errored, while other exceptions
 * propagate to Sender.
 */
namespace DravaZo.Functions.Senders
{
    using System;
    using System.IO;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using DravaZo.Execution;
    using IntegrationHost.Types;

    /// <summary>
    /// Concrete Sender whose FunctionSendCore does the whole MLLP exchange; Sender supplies tracing
    /// around it and the final catch-all error handling.
    /// </summary>
    public class MLLPSender : Sender
    {
        /// <summary>
        /// Shared by FunctionPrepare, FunctionClosed and every send; with KeepConnectionOpen it
        /// holds one long-lived connection, otherwise each send replaces it with a fresh client and
        /// closes that client at the end.
        /// </summary>
        private TcpClient client;

        /// <summary>
        /// Either the raw network stream or an SslStream over it; with TLS and a kept-open
        /// connection it stays set across sends, so the TLS handshake happens only on the first
        /// send.
        /// </summary>
        private Stream? stream;

        /// <summary>
        /// Tracks the certificate warning now that processes can stay open for a while.
        /// </summary>
        private static bool WarnAboutInvalidCertificates = true;

        /// <summary>
        /// Required for deserialization.
        /// </summary>
        public MLLPSender() { }

        /// <summary>
        /// Provides the active TCP sender settings with their TCP-specific type.
        /// </summary>
        public virtual Functions.Settings.Senders.IMLLPSenderSetting Setting
        {
            get
            {
                // A null baseSetting comes back as null, which SendAndReturnResponse checks; a
                // setting of another type throws InvalidCastException here.
                return (Functions.Settings.Senders.IMLLPSenderSetting)this.baseSetting;
            }
        }

        /// <summary>
        /// Opens a persistent TCP socket before resend attempts when the setting needs one.
        /// </summary>
        /// <param name="workflowInstance">The current workflow instance.</param>
        protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {
            // The TcpClient constructor connects immediately, so an unreachable server fails
            // during prepare rather than on the first send.
            if (this.Setting.KeepConnectionOpen)
            {
                client = new TcpClient(this.Setting.Server, this.Setting.Port);
            }
        }

        /// <summary>
        /// Closes a persistent TCP socket when the setting keeps one open.
        /// </summary>
        protected override void FunctionClosed()
        {
            base.FunctionClosed();
            // The null check covers a prepare step that did not assign a client, for example
            // because connecting threw.
            if (this.Setting.KeepConnectionOpen && this.client != null)
            {
                client.Close();
            }
        }

        /// <summary>
        /// Sends the payload and records a reply when the setting waits for one.
        /// </summary>
        protected override void FunctionSendCore(WorkflowInstance workflowInstance, WorkflowExecutionTraceContext traceContext, WorkflowRuntimeExecutionRequest executionRequest)
        {
            SendAndReturnResponse(workflowInstance, traceContext, executionRequest);
        }

        /// <summary>
        /// Sends the framed message over the TCP connection and reads the reply.
        /// </summary>
        protected void SendAndReturnResponse(
            WorkflowInstance workflowInstance,
            WorkflowExecutionTraceContext traceContext,
            WorkflowRuntimeExecutionRequest executionRequest)
        {
            // Outside the try, so this exception is not turned into an Errored call and reaches
            // Sender's handling instead.
            if (this.Setting == null)
            {
                throw new NullReferenceException("Send connection setting must be provided,");
            }

            try
            {
                // Logged with Processing status before any connection attempt, so the message log
                // shows the send even when connecting fails.
                MessageLog.MessageLogger.Instance
                               .AddMessage(new MessageLog.MessageEvent(workflowInstance.Message?.Text, workflowInstance, this.Setting.Id, MessageLog.LogItemStatus.Processing, MessageLog.LogItemDataType.Sent));

                if (!this.Setting.KeepConnectionOpen)
                {
                    try
                    {
                        // Per-message connection; it overwrites whatever client a previous send
                        // left in the field.
                        client = new TcpClient(this.Setting.Server, this.Setting.Port);
                    }
                    catch (SocketException exc)
                    {
                        //https://docs.microsoft.com/en-us/windows/desktop/winsock/windows-sockets-error-codes-2
                        if (exc.ErrorCode == 10048)
                        {
                            // Only one usage of each socket address (protocol/network address/port) is normally permitted."
                            this.Errored(workflowInstance, "You have exceeded the number of simultaneous TCP connection sockets allowed by the operating system.\r\n\r\n" +
                                "To Fix:\r\n" +
                                "- Set the TCP Receiver to NOT \"Keep TCP Connections open between messages\"\r\n\r\n" +
                                "or \r\n- Set the TCP Sender to keep them open.\r\n\r\n" +
                                "or \r\n- Don't send so fast.\r\n\r\n" +
                                "This happens if you send more that 16000 messages in two minutes while keeping the connections open on the server and creating a new connection each time on the client.  \r\n" +
                                "See https://www.vendor.example/InAppTutorials/TCPKeepingConnectionOpen.html for details on 16000 messages OS limit. ", exc);
                            // The instance is already marked errored, so the message is neither
                            // framed nor written.
                            return;
                        }

                        // Any other socket error is rethrown and lands in the outer
                        // SocketException handler, which traces it and calls Errored.
                        throw;
                    }
                }
                // UTF-8 is used whenever no encoding name is configured.
                Encoding encoding = Encoding.UTF8;
                if (!string.IsNullOrEmpty(this.Setting.Encoding))
                {
                    encoding = Encoding.GetEncoding(this.Setting.Encoding);
                    if (encoding == null)
                        encoding = Encoding.UTF8;
                }

                // A global setting decides whether surrounding whitespace is stripped before
                // encoding; a null text stays null either way.
                var message = DravaZo.Workflow.Properties.Settings.Default.TrimMessageBeforeSending
                    ? workflowInstance.Message?.Text?.Trim()
                    : workflowInstance.Message?.Text;

                // if we are the editor processes variables
                if (this.Setting is Settings.IEditorSendingBehaviourSetting editorSetting && editorSetting.ProcessVariables)
                {
                    // Substitution happens before encoding, so the bytes on the wire carry the
                    // substituted text.
                    message = workflowInstance.ProcessVariables(message);
                    workflowInstance.MoveUtilizedDataTablesForward();

                }

                byte[] outBytes;
                if (message != null)
                {
                    outBytes = encoding.GetBytes(message);
                }
                else
                {
                    // A null message becomes an empty array, so WrapInFrame always receives a
                    // non-null payload.
                    outBytes = new byte[0] { };
                }


                var mllpMessage = MLLPHelpers.WrapInFrame(outBytes, this.Setting);

                // With a per-message connection the client was just created, so this exit is
                // reached only when a kept-open connection was never set up; nothing is written or
                // marked completed.
                if (this.client == null)
                    return;

                if (Setting.UseSsl)
                {
                    // A per-message connection gets a new TLS session on every send; a kept-open
                    // one is authenticated only while stream is still null.
                    if (stream == null ||
                        !this.Setting.KeepConnectionOpen)
                    {
                        // A client certificate is offered only when the type is Certificate and a
                        // thumbprint is configured; otherwise the server is authenticated without
                        // one.
                        if (Setting.AuthenticationType == DravaZo.Workflow.Functions.AuthenticationType.Certificate && !String.IsNullOrEmpty(this.Setting.AuthenticationCertificateThumbprint))
                        {
                            var certificate = EnvironmentFunctions.Instance.GetCertificateFromCertificateStore(Setting.AuthenticationCertificateThumbprint);
                            if (certificate == null)
                            {
                                throw new InvalidOperationException($"Client certificate not found.");
                            }

                            // leaveInnerStreamOpen is false in this branch, so disposing the
                            // SslStream also closes the network stream; the branch without a
                            // client certificate passes true.
                            var sslStream = new SslStream(this.client.GetStream(), false, new RemoteCertificateValidationCallback(MLLPSender.ServerCertificateValidationCallbackHandler), null);
                            this.stream = sslStream;

                            // The server name is the target host that the server certificate is
                            // checked against; the final false turns off revocation checking.
                            sslStream.AuthenticateAsClient(Setting.Server, new X509CertificateCollection() { certificate }, false);
                        }
                        else
                        {
                            var sslStream = new SslStream(this.client.GetStream(), true, new RemoteCertificateValidationCallback(MLLPSender.ServerCertificateValidationCallbackHandler));
                            stream = sslStream;
                            sslStream.AuthenticateAsClient(Setting.Server);
                        }
                    }
                }
                else
                {
                    // Without TLS the network stream is fetched again on every send, replacing any
                    // stream kept from earlier.
                    stream = client.GetStream();
                }

                // Record the MLLP write boundary just before bytes are handed to the socket.
                if (traceContext != null && traceContext.IsEnabled(WorkflowExecutionTraceLevel.Verbose))
                {
                    traceContext.Record(
                        WorkflowExecutionTraceLevel.Verbose,
                        executionRequest,
                        workflowInstance,
                        "mllp.frame.write.started",
                        "started",
                        "bytes=" + mllpMessage.Length);
                }

                try
                {
                    // The whole frame goes out in one Write; the byte count in both trace records
                    // is the framed length, not the payload length.
                    stream.Write(mllpMessage, 0, mllpMessage.Length);
                    if (traceContext != null && traceContext.IsEnabled(WorkflowExecutionTraceLevel.Verbose))
                    {
                        traceContext.Record(
                            WorkflowExecutionTraceLevel.Verbose,
                            executionRequest,
                            workflowInstance,
                            "mllp.frame.write.completed",
                            "completed",
                            "bytes=" + mllpMessage.Length);
                    }
                }
                catch (Exception exc)
                {
                    // The failure is traced before rethrowing; an IOException or SocketException
                    // is then turned into Errored by the handlers below, while other types reach
                    // Sender.
                    if (traceContext != null && traceContext.IsEnabled(WorkflowExecutionTraceLevel.Verbose))
                    {
                        traceContext.Record(
                            WorkflowExecutionTraceLevel.Verbose,
                            executionRequest,
                            workflowInstance,
                            "mllp.frame.write.failed",
                            "failed",
                            exc.Message);
                    }

                    // Rethrow so the workflow and outer send flow still fail the operation normally.
                    throw;
                }

                // Converts seconds to milliseconds; a 5-second setting gives 5000, the value the
                // checks below treat as never changed.
                var readTimeout = this.Setting.TimeoutSeconds * 1000;
                if (this.Setting is Settings.IEditorSendingBehaviourSetting)
                {
                    var editorTcpReceiveTimeout = 8000;
                    int.TryParse(DravaZo.Workflow.Properties.Settings.Default.DefaultEditorTCPSendTimeout, out editorTcpReceiveTimeout);
                    // Example: with a 5000 ms read timeout and a configured editor default of
                    // 15000, reads wait 15000 ms; any other timeout, or a configured default of
                    // 8000, keeps the setting's own value.
                    if (editorTcpReceiveTimeout != 8000 && readTimeout == 5000)
                    {
                        // they haven't changed the read timeout
                        // likely this came from an older version of the editor
                        readTimeout = editorTcpReceiveTimeout;
                    }
                    // Applies only to the Read calls below; when it runs out, the read throws
                    // IOException, which is reported as an incomplete response.
                    stream.ReadTimeout = readTimeout;
                }
                else
                {
                    var defaultTcpReceiveTimeout = 20000;
                    int.TryParse(DravaZo.Workflow.Properties.Settings.Default.DefaultTCPSendTimeout, out defaultTcpReceiveTimeout);
                    // Same rule for non-editor settings, with 20000 as the reference: 5000 is
                    // replaced only when the configured default differs from 20000.
                    if (defaultTcpReceiveTimeout != 20000 && readTimeout == 5000)
                    {
                        // they haven't changed the read timeout
                        // likely this came from an older version of the editor
                        readTimeout = defaultTcpReceiveTimeout;
                    }
                    stream.ReadTimeout = readTimeout;
                }



                // Logs the original text, not the trimmed or substituted version that was actually
                // sent.
                Log.Instance.Debug("Sent: " + Environment.NewLine + workflowInstance.Message?.Text);

                // Stays empty when no reply is awaited, so the response message built at the end
                // comes from an empty string.
                string messageString = string.Empty;
                if (this.Setting.WaitForResponse)
                {
                    if (traceContext != null && traceContext.IsEnabled(WorkflowExecutionTraceLevel.Verbose))
                    {
                        traceContext.Record(
                            WorkflowExecutionTraceLevel.Verbose,
                            executionRequest,
                            workflowInstance,
                            "mllp.response.read.started",
                            "started");
                    }

                    // The frame buffer is reused as a 25-byte read buffer, so the reply is
                    // consumed in chunks of at most 25 bytes.
                    mllpMessage = new byte[25];
                    int i = 0;
                    // The decoder keeps incomplete multi-byte sequences between calls, so a
                    // character split across two chunks still decodes correctly.
                    Decoder decoder = this.Setting.MessageEncoding.GetDecoder();
                    // Sized for the most characters that 25 bytes can decode to, so GetChars
                    // cannot overrun the array.
                    char[] chars = new char[this.Setting.MessageEncoding.GetMaxCharCount(mllpMessage.Length)];

                    if (DravaZo.Workflow.Properties.Settings.Default.HL7SenderAllowMultiMessageResponse)
                    {
                        // Multi-message mode reads until the server closes the connection (Read
                        // returns 0) or the read timeout throws, collecting every frame sent back.
                        while ((i = stream.Read(mllpMessage, 0, mllpMessage.Length)) != 0)
                        {
                            messageString += new string(chars, 0, decoder.GetChars(mllpMessage, 0, i, chars, 0));
                        }

                        // Every start marker is removed and every end marker becomes a carriage
                        // return, so several framed replies are joined into one text.
                        messageString = messageString
                            .Replace(new String(Setting.FrameStart), "")
                            .Replace(new String(Setting.FrameEnd), "\r");
                    }
                    else
                    {
                        // Single-message mode stops at the first frame end and does not wait for
                        // the connection to close.
                        bool receivedFrame = false;
                        while ((i = stream.Read(mllpMessage, 0, mllpMessage.Length)) != 0)
                        {
                            messageString += new string(chars, 0, decoder.GetChars(mllpMessage, 0, i, chars, 0));

                            // Text before the first start marker is dropped once the marker
                            // appears; receivedFrame stops later chunks from being cut at another
                            // start marker.
                            var fidxStart = MLLPHelpers.GetFrameIndex(messageString, 0, Setting.FrameStart);
                            if (fidxStart >= 0 && !receivedFrame)
                            {
                                messageString = messageString.Substring(fidxStart + Setting.FrameStart.Length);
                                receivedFrame = true;
                            }
                            // The end marker is searched in the whole accumulated text after each
                            // chunk, so a marker split across two reads is found on the next pass;
                            // text from the marker on is discarded. If the connection closes
                            // first, the partial text is kept.
                            var fidx = MLLPHelpers.GetFrameIndex(messageString, 0, Setting.FrameEnd);
                            if (fidx >= 0)
                            {
                                messageString = messageString.Substring(0, fidx);
                                break;
                            }
                        }
                    }

                    if (traceContext != null && traceContext.IsEnabled(WorkflowExecutionTraceLevel.Verbose))
                    {
                        traceContext.Record(
                            WorkflowExecutionTraceLevel.Verbose,
                            executionRequest,
                            workflowInstance,
                            "mllp.response.read.completed",
                            "completed",
                            "characters=" + messageString.Length);
                    }

                    Log.Instance.Debug("Received: " + Environment.NewLine + messageString);
                    MessageLog.MessageLogger.Instance
                               .AddMessage(new MessageLog.MessageEvent(messageString, workflowInstance, this.Setting.Id, MessageLog.LogItemStatus.Processing, MessageLog.LogItemDataType.Response));

                    // WaitForResponse is already true inside this block; an error is raised only
                    // when the reply is also used and is empty or whitespace, and processing then
                    // continues below.
                    if (Setting.WaitForResponse && Setting.UseResponse && string.IsNullOrWhiteSpace(messageString))
                    {
                        this.Errored(workflowInstance, "The server responded with an empty message or closed the connection without responding. This activity is configured to require a valid response.");
                    }
                }

                if (!this.Setting.KeepConnectionOpen)
                {
                    // Only per-message connections are closed here; a kept-open one is left for
                    // the next send and for FunctionClosed.
                    client.Close();
                }

                MessageLog.MessageLogger.Instance
                    .AddMessage(new MessageLog.MessageEvent(workflowInstance, this.Setting.Id, MessageLog.LogItemStatus.Completed));

                // Editor settings store the reply on the workflow instance and others on the
                // current activity instance; Sender checks these same two places to trace whether
                // a reply arrived.
                if (this.Setting is Functions.Settings.IEditorSendingBehaviourSetting eSetting)
                {
                    workflowInstance.SetReponseMessage(FunctionHelpers.GetFunctionMessage(messageString, Setting.MessageType, this.Setting.MessageTypeOptions));
                }
                else
                {
                    ((ActivityInstance)workflowInstance.CurrentActivityInstance).ResponseMessage = FunctionHelpers.GetFunctionMessage(messageString, Setting.MessageType, this.Setting.MessageTypeOptions);
                }
            }
            catch (IOException ioex)
            {
                if (traceContext != null && traceContext.IsEnabled(WorkflowExecutionTraceLevel.Verbose))
                {
                    traceContext.Record(
                        WorkflowExecutionTraceLevel.Verbose,
                        executionRequest,
                        workflowInstance,
                        "mllp.transport.failed",
                        "failed",
                        ioex.Message);
                }

                // Covers read timeouts as well as connections reset or closed during the write or
                // the read.
                this.Errored(workflowInstance, "The server did not respond with a complete message", ioex);
            }
            catch (ArgumentNullException ex)
            {
                this.Errored(workflowInstance, ex);
            }
            catch (SocketException ex)
            {
                if (traceContext != null && traceContext.IsEnabled(WorkflowExecutionTraceLevel.Verbose))
                {
                    traceContext.Record(
                        WorkflowExecutionTraceLevel.Verbose,
                        executionRequest,
                        workflowInstance,
                        "mllp.transport.failed",
                        "failed",
                        ex.Message);
                }

                this.Errored(workflowInstance, ex);
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // For Certificate authentication the message gains a hint about elevation; other
                // authentication types report the exception unchanged.
                if (Setting.AuthenticationType == DravaZo.Workflow.Functions.AuthenticationType.Certificate)
                {
                    this.Errored(workflowInstance, ex.Message + "\r\nWhen using certificate authentication, make sure the process is running elevated.", ex);
                }
                else
                {
                    this.Errored(workflowInstance, ex);
                }

            }
        }


        /// <summary>
        /// TLS validation callback for both SslStream branches: a certificate without policy errors
        /// is accepted, one with errors only if its thumbprint equals the shared default
        /// thumbprint, and any other is rejected, with a warning logged only for the first
        /// rejection in the process.
        /// </summary>
        public static Boolean ServerCertificateValidationCallbackHandler(Object send,
    X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // If there are no errors, we're good.
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }

            var certificateThumbprint = SharedSettings.DefaultSSLCertificateThumbprint;
            if (certificateThumbprint != null)
            {
                // An exact, case-sensitive string match; a certificate that is not an
                // X509Certificate2 yields null and never matches.
                if ((certificate as X509Certificate2)?.Thumbprint == certificateThumbprint)
                {
                    return true;
                }
            }
            //We only log once per startup because this is a big issue if you persist this instance of the process over multiple days.
            if (WarnAboutInvalidCertificates)
            {
                Log.Instance.Warn("The SSL certificate did not pass validation due to '" + sslPolicyErrors.ToString() + "' and was rejected. Set the default SSL certificate thumbprint if you trust the source of this service.");
                WarnAboutInvalidCertificates = false;
            }

            return false;
        }
    }
}
