/*
 * Runs a TCP listener, optionally wrapped in TLS, that takes framed messages from a client and
 * feeds each one into a workflow. FunctionPrepare must run first: it resolves the address, loads
 * the server certificate and binds the listening socket. Each FunctionGetNext call accepts a
 * connection or reuses one, reads bytes into a shared character buffer until a complete
 * begin-to-end frame appears, strips the frame, raises MessageReceived and writes back a framed
 * response. The buffer, decoder, client socket and stream live in fields and carry over between
 * calls, so bytes after one frame become the start of the next call's search. FunctionCanceled
 * sets a flag that the loop checks and closes the sockets, and most transport failures end the
 * call with Pending set and the connection closed.
 */
using DravaZo.Execution;
using DravaZo.Functions.Settings.Receivers;
using DravaZo.GlobalVariables;
using DravaZo.Http;
using DravaZo.Integrations;
using DravaZo.MessageLog;
using DravaZo.Workflow.Functions;
using IntegrationHost.Types;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace DravaZo.Functions.Receivers
{

    /// <summary>
    /// Receiver that keeps one listening socket and at most one accepted client at a time, held in
    /// the handler and stream fields.
    /// </summary>
    public class MLLPReceiver : Receiver
    {
        /// <summary>
        /// Bound in FunctionPrepare and closed by FunctionCanceled or FunctionClosed;
        /// FunctionCanceled also sets it to null, and FunctionGetNext calls Accept on it.
        /// </summary>
        private Socket listener;
        /// <summary>
        /// Loaded in FunctionPrepare only when UseSsl is set, then passed to AuthenticateAsServer
        /// for each new TLS connection.
        /// </summary>
        private X509Certificate2 sslCertificate;

        // Error messages for consistent handling
        private const string ERROR_AUTHENTICATION_FAILED = "Failed to authenticate the incoming message. The sender needs to use a TLS/SSL stream to send to this TCP Receiver.";
        /// <summary>
        /// Both texts are also markers: the handshake code wraps failures in IOExceptions carrying
        /// these exact messages, and the catch blocks and IsSslHandshakeFailure identify them by
        /// comparing Message for equality.
        /// </summary>
        private const string ERROR_REQUIRES_ELEVATION = "Failed to receive TLS Stream. Listening on SSL/TLS requires running elevated. Please run as administrator.";

        // WIN32 error codes
        private const int WIN32_ERROR_CODE_REQUIRES_ELEVATION = -2146893043; // ERROR_REQUIRES_ELEVATION

        public MLLPReceiver()
        {
        }

        /// <summary>
        /// Casts the base setting on every access, so it throws InvalidCastException if the base
        /// setting is not an IMLLPReceiverSetting.
        /// </summary>
        public IMLLPReceiverSetting Setting { get { return (IMLLPReceiverSetting)baseSetting;} }

        /// <summary>
        /// Resets the receive state, resolves the address, loads the certificate and binds the
        /// listener. Any failure throws before FunctionGetNext can run.
        /// </summary>
        protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {
            // Clears the characters and any half-decoded byte sequence left by an earlier run, so
            // they cannot become the front of the first new message.
            _buffer.Clear();
            _decoder = Setting.MessageEncoding.GetDecoder();
            hasBeenCancelled = false;

            IPAddress address;
            // Global variable placeholders in Server are replaced first. If the result parses as
            // an IP literal it is used as is; otherwise the name goes through DNS and the first
            // returned address is taken, which also fixes the socket's address family.
            if (IPAddress.TryParse(GlobalVariables.GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVaraibleValues(Setting.Server), out address) == false)
            {
                var ipHostInfo = Dns.Resolve(GlobalVariables.GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVaraibleValues(Setting.Server));
                address = ipHostInfo.AddressList[0];
            }

            // Set up SSL certificate if enabled
            if (Setting.UseSsl)
            {
                string certThumbprint = Setting.CertificateThumbPrint;
                // With the default certificate, the configured thumbprint is ignored and replaced
                // by the shared default thumbprint after the helper call.
                if (Setting.UseDefaultSSLCertificate)
                {
                    MLLPHelpers.GetCertificateWithoutElevation(HttpHelpers.AssemblyGuid, SharedSettings.DefaultSSLCertificateThumbprint);
                    certThumbprint = SharedSettings.DefaultSSLCertificateThumbprint;
                }
                // A missing certificate throws here, before any socket is created, so a TLS
                // receiver cannot start without one.
                sslCertificate = EnvironmentFunctions.Instance.GetCertificateFromCertificateStore(certThumbprint);
                if (sslCertificate == null)
                {
                    throw new InvalidOperationException("SSL is enabled but no valid server certificate was found in the certificate store.  Make sure you have added it to the correct store.");
                }
            }
            var endpoint = new IPEndPoint(address, Setting.Port);
            try
            {
                // The socket family must match the resolved address, for example InterNetworkV6
                // for an IPv6 address, or Bind would fail.
                listener = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, 1);
                listener.Bind(endpoint);
                // A backlog of 10 pending connections; clients beyond that may be refused while
                // one connection is being served.
                listener.Listen(10);
            }
            catch (SocketException se)
            {
                // Closes the half-set-up socket so a failed bind does not hold the port. The
                // address-in-use case is recognised by its message text and rethrown with the
                // endpoint named, while other socket errors are rethrown unchanged.
                listener?.Close();
                if (se.Message.Contains("Only one usage of each socket address"))
                {
                    throw new Exception("The TCP address/port for this workflow (" + endpoint.ToString() + ") is already in use.  You probably have another workflow already running on this address.  Either stop the other workflow or change the address of this one before starting.",se);
                }
                throw;
            }
        }

        /// <summary>
        /// Raised once per extracted message, with the workflow instance passed by ref so handlers
        /// can replace it.
        /// </summary>
        public override event MessageReceivedEventHandler MessageReceived;
        /// <summary>
        /// Stateful decoder; because GetChars is called with flush false, a multi-byte character
        /// split across two reads is completed on the next read.
        /// </summary>
        Decoder _decoder;
        /// <summary>
        /// Decoded characters not yet consumed. It can hold junk before a frame, a partial frame,
        /// or data after a frame that is left for the next call.
        /// </summary>
        private StringBuilder _buffer = new StringBuilder();
        /// <summary>
        /// NetworkStream or SslStream over handler; null means it must be rebuilt for the current
        /// handler before reading.
        /// </summary>
        Stream stream;
        /// <summary>
        /// Written by FunctionCanceled on another thread and checked at each loop turn and before
        /// Accept in FunctionGetNext.
        /// </summary>
        bool hasBeenCancelled = false;
        /// <summary>
        /// Accepted client socket. It can also be closed and nulled by the connection timer
        /// callback, the cancel cleanup work item or SafeCloseConnection.
        /// </summary>
        Socket? handler;
        /// <summary>
        /// Compared against SocketException.ErrorCode to tell a cancelled blocking call from other
        /// socket failures.
        /// </summary>
        const int WSACancelBlockingCall = 10004;

        /// <summary>
        /// Sets the cancel flag, closes the listener at once and closes the client socket and
        /// stream on a pool thread.
        /// </summary>
        protected override void FunctionCanceled()
        {
            hasBeenCancelled = true;
            base.FunctionCanceled();

            // Capture and null out references first to prevent other threads from using them
            var listenerToClean = listener;
            // The field is nulled before closing, and the local copy is what gets closed.
            listener = null;

            // Close the listener
            if (listenerToClean != null && listenerToClean.IsBound)
            {
                // Closing the listener makes a blocked Accept in FunctionGetNext fail with a
                // SocketException, which FunctionGetNext's SocketException catch handles.
                try { listenerToClean.Close(); } catch { }
            }

            // Run cleanup in background thread to avoid blocking UI/service shutdown
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // Waits 500 ms before closing the client side; a Read still blocked in
                // FunctionGetNext then fails when the handler or stream closes under it.
                try { Thread.Sleep(500); } catch { }

                // Close the handler socket
                if (handler != null)
                {
                    // Shutdown and Close are each in their own try so a failing shutdown still
                    // lets the socket be closed.
                    try { handler.Shutdown(SocketShutdown.Both); } catch { }
                    try { handler.Close(); } catch { }
                    handler = null;
                }

                // Close the stream
                if (stream != null)
                {
                    // Disposing the stream after the handler is closed; the field is nulled so a
                    // later call rebuilds it.
                    try { stream.Dispose(); } catch { }
                    stream = null;
                }
            });
        }
        /// <summary>
        /// Closes only the listener; handler and stream are left to SafeCloseConnection or
        /// FunctionCanceled.
        /// </summary>
        protected override void FunctionClosed()
        {
            base.FunctionClosed();
            try
            {
                if (listener != null && listener.IsBound)
                {
                    listener.Close();
                }
            }
            catch(Exception ex)
            {
                EnvironmentFunctions.Instance.MessageBoxShow("FIX ME! This shouldn't happened, and was caused by adding the close here.  is was only in the cancel before, but was required here to close the connection after an error." + ex.ToString(), "Error", MyMessageBoxButton.OK, MyMessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Produces at most one message per call. It sets up tracing, gets a connection and stream,
        /// reads until one full frame is buffered, dispatches it, and writes the response.
        /// Transient transport problems end the call with Pending true and the connection closed.
        /// Other failures go to Errored, and cancellation sets Finished.
        /// </summary>
        protected override void FunctionGetNext(WorkflowInstance workflowInstance)
        {
            string partialMessage = null;
            bool isInTlsSetup = false;
            // True only when this call started the trace itself; the outer finally then completes
            // it.
            bool ownsExecutionTrace = false;
            var executionTraceContext = workflowInstance.ExecutionTraceContext;
            WorkflowRuntimeExecutionRequest? executionRequest = null;
            // If the instance already carries a trace, only a request object is built for
            // recording into it. Otherwise a new trace is started and owned here, but only when
            // the configured level is not Off.
            if (executionTraceContext == null)
            {
                var config = Manager.ExecutionTraceConfiguration;
                if (config.Level != WorkflowExecutionTraceLevel.Off)
                {
                    executionRequest = CreateExecutionRequest();
                    executionTraceContext = Manager.BeginWorkflowExecutionTrace(config, executionRequest, workflowInstance);
                    ownsExecutionTrace = true;
                }
            }
            else
            {
                executionRequest = CreateExecutionRequest();
            }

            // Pending starts false and is set true on each path that returns without dispatching a
            // message, such as cancel, peer close, timeout or a transient TLS failure.
            Pending = false;
            try
            {
                if (hasBeenCancelled)
                {
                    Pending = true;
                    return;
                }
                // Each Read takes at most 1000 bytes, so sizing the char array with
                // GetMaxCharCount(1000) lets one GetChars call decode a whole read without
                // overflow.
                var maxCharCount = Setting.MessageEncoding.GetMaxCharCount(1000);
                var initialBuffer = new byte[1000];
                var messageBuffer = new char[maxCharCount];

                System.Diagnostics.Debug.WriteLine("Waiting for a connection...");

                // Accept connection if needed
                if (Setting.KeepConnectionOpen == false || (handler == null || handler.IsBound == false))
                {
                    if (hasBeenCancelled)
                    {
                        Pending = true;
                        return;
                    }
                    // A new connection is needed when connections are per message or the previous
                    // client is gone. Any old stream and socket are closed first, then Accept
                    // blocks until a client connects or the listener is closed.
                    SafeCloseConnection();
                    handler = listener.Accept();

                    // A new client starts with an empty buffer and a fresh decoder, so bytes from
                    // the previous client cannot join the new client's first frame.
                    _buffer.Clear();
                    _decoder = Setting.MessageEncoding.GetDecoder();

                    if (Setting.KeepConnectionOpen == false)
                    {
                        // Timeouts apply only to per-message connections; an expired Read surfaces
                        // as an IOException wrapping a TimedOut SocketException, which the
                        // IOException catch turns into a quiet close.
                        handler.ReceiveTimeout = Setting.ConnectionTimeoutMilliseconds;
                        handler.SendTimeout = Setting.ConnectionTimeoutMilliseconds;
                    }
                    // If using SSL, reset the stream so it can be re-created on the next iteration
                    if (Setting.UseSsl && stream != null)
                    {
                        // The old TLS stream is bound to the previous socket, so it is closed and
                        // nulled to force a new handshake on the new handler.
                        stream.Close();
                    }
                    stream = null;

                }

                // Create the appropriate stream (we must recreate stream after each new accepted handler)
                if (stream == null)
                {
                    if (Setting.UseSsl)
                    {                       

                        // leaveInnerStreamOpen is false, so disposing the SslStream also disposes
                        // the NetworkStream under it. ValidateClientCertificate decides whether
                        // the client's certificate is accepted.
                        SslStream sslStream = new SslStream(
                            new NetworkStream(handler),
                            false,
                            ValidateClientCertificate
                        );

                        bool handshakeSucceeded = false;
                        try
                        {
                            // isInTlsSetup is true only while the handshake runs, which lets the
                            // catch blocks treat disconnects and protocol errors during this step
                            // differently from the same errors during reads.
                            isInTlsSetup = true;
                            // Enforce mutual auth if setting is Certificate
                            sslStream.AuthenticateAsServer(
                                serverCertificate: sslCertificate,
                                clientCertificateRequired: Setting.AuthenticationType == AuthenticationType.Certificate,
                                checkCertificateRevocation: false);

                            isInTlsSetup = false;
                            handshakeSucceeded = true;
                        }
                        catch (IOException ex)
                        {
                            // Detect what appears to be a non-SSL connection trying to connect
                            if (ex.Message.IndexOf("unexpected packet format", 0, StringComparison.OrdinalIgnoreCase) > -1)
                            {
                                // The exact message text becomes the marker that the IOException
                                // catch compares against.
                                throw new IOException(ERROR_AUTHENTICATION_FAILED, ex.InnerException);
                            }
                            throw;
                        }
                        catch (System.ComponentModel.Win32Exception ex)
                        {
                            // The elevation failure is rewrapped as an IOException so the
                            // IOException catch can report it with the fixed text.
                            if (ex.NativeErrorCode == WIN32_ERROR_CODE_REQUIRES_ELEVATION)
                            {
                                throw new IOException(ERROR_REQUIRES_ELEVATION, ex);
                            }
                            throw;
                        }
                        // Dispose SslStream if handshake failed to prevent resource leak
                        finally
                        {
                            // On any handshake failure the SslStream and its NetworkStream are
                            // disposed here; only a successful handshake reaches the assignment
                            // below.
                            if (!handshakeSucceeded)
                            {
                                try { sslStream.Dispose(); } catch { }
                            }
                        }
                        stream = sslStream;
                    }
                    else
                    {
                        // Plain connections read directly from the socket with no handshake.
                        stream = new NetworkStream(handler);
                    }
                }
                // partialMessage stays null until a complete frame is cut out of the buffer, which
                // the catch blocks rely on to tell "nothing received" from "message already
                // taken".
                partialMessage = null;

                // Frame markers as strings for ordinal searches; with MLLP's usual 0x0B start and
                // 0x1C 0x0D end, beginFrame has one char and endFrame two.
                var beginFrame = new string(Setting.FrameStart);
                var endFrame = new string(Setting.FrameEnd);
                // searchStart is -1 until a begin marker is found. initialSearchStart and
                // endSearchStart are where the next begin and end searches resume, so
                // already-scanned text is not searched again.
                var searchStart = -1;
                var initialSearchStart = 0;
                var endSearchStart = 0;
                System.Timers.Timer? connectionTimer = null;

                if (Setting.KeepConnectionOpen == false)
                {
                    // One-shot timer (AutoReset false) for per-message connections: when it fires
                    // it closes the client socket, which makes a blocked Read fail, so the
                    // connection has a total time limit and not only a per-read one.
                    connectionTimer = new System.Timers.Timer(Setting.ConnectionTimeoutMilliseconds);
                    connectionTimer.Elapsed += (sender, e) =>
                    {
                        // Runs on a timer thread; it only acts while the handler is still
                        // connected, and it nulls the shared field so later checks see no
                        // connection.
                        if (handler != null && handler.Connected)
                        {
                            Log.Instance.Info("Connection timeout reached. Forcibly closing connection.");
                            try
                            {
                                handler.Shutdown(SocketShutdown.Both);
                                handler.Close();
                                handler = null;
                            }
                            catch (Exception timeoutException)
                            {
                                Log.Instance.Error("Error closing timed out connection: " + timeoutException.Message);
                            }
                        }
                    };
                    connectionTimer.AutoReset = false;
                    connectionTimer.Start();
                }

                try
                {
                    while (true)
                    {
                        // If we've been cancelled, bail out
                        if (hasBeenCancelled)
                        {
                            Pending = true;
                            return;
                        }

                        // Begin-marker search runs only until the first marker is found; after
                        // that only the end marker is looked for.
                        if (searchStart < 0)
                        {
                            searchStart = IndexOfOrdinal(_buffer, beginFrame, initialSearchStart);
                            if (searchStart >= 0)
                            {
                                endSearchStart = searchStart;
                            }
                            else
                            {
                                // Resumes the next begin search a few characters back so a marker
                                // split across two reads is still found: with 10 buffered chars
                                // and a 1-char marker it resumes at 10, and with a 2-char marker
                                // at 9.
                                initialSearchStart = Math.Max(0, _buffer.Length - beginFrame.Length + 1);
                            }
                        }

                        if (searchStart >= 0)
                        {
                            // The end search starts at the begin marker or later, so an end marker
                            // in junk before the frame is not matched.
                            var match = IndexOfOrdinal(_buffer, endFrame, endSearchStart);
                            if (match >= 0)
                            {
                                // For buffer "xx" + 0x0B + "ABC" + 0x1C 0x0D, searchStart is 2 and
                                // match is 6, so messageEnd is 8. The frame "0x0B ABC 0x1C 0x0D"
                                // is copied out and the first 8 chars are removed, leaving any
                                // following data for the next call.
                                var messageEnd = match + endFrame.Length;
                                partialMessage = _buffer.ToString(searchStart, messageEnd - searchStart);
                                _buffer.Remove(0, messageEnd);
                                break;
                            }

                            // Junk before the begin marker is dropped so the frame starts at index
                            // 0, which keeps the buffer from growing with leading junk while the
                            // frame is incomplete.
                            if (searchStart > 0)
                            {
                                _buffer.Remove(0, searchStart);
                                searchStart = 0;
                            }

                            // The next end search overlaps the old tail by endFrame.Length - 1
                            // chars, so a two-char end marker split across reads is still found,
                            // and it never starts before the frame start.
                            endSearchStart = Math.Max(searchStart, _buffer.Length - endFrame.Length + 1);
                        }
                        else if (_buffer.Length > 8192)
                        {
                            // With no begin marker in over 8192 chars, the buffer holds only junk
                            // and is discarded along with decoder state. A started frame is never
                            // cut here, so a long message can grow past this size.
                            _buffer.Clear();
                            _decoder.Reset();
                            initialSearchStart = 0;
                        }

                        // For keep-alive connections, check if client closed the connection before blocking on read
                        if (Setting.KeepConnectionOpen)
                        {
                            // With keep-alive there is no timeout, so before blocking on Read the
                            // socket is polled: readable with zero bytes available means the peer
                            // closed or reset the connection.
                            bool connectionClosed = false;
                            try
                            {
                                // Poll briefly to check if data is available or connection is closing
                                if (handler != null)
                                {
                                    connectionClosed = handler.Poll(1, SelectMode.SelectRead) && handler.Available == 0;
                                }
                                else
                                {
                                    // A missing handler, for example one nulled by the cancel
                                    // cleanup, counts as closed.
                                    connectionClosed = true;
                                }
                            }
                            catch (System.Net.Sockets.SocketException)
                            {
                                connectionClosed = true;
                            }

                            if (connectionClosed)
                            {
                                // Client closed the connection, exit the receive loop
                                if (handler != null)
                                {
                                    // These calls are not wrapped in try; an exception here falls
                                    // through to the outer catch blocks.
                                    handler.Shutdown(SocketShutdown.Both);
                                    handler.Close();
                                    handler = null;
                                }
                                Pending = true;
                                return;
                            }
                        }

                        // A fresh byte array is allocated for each read; Read returns between 1
                        // and 1000 bytes, or 0 at end of stream.
                        initialBuffer = new byte[1000];
                        // This is a blocking call.  It will only exit when the connection is unexpectedly closed, or the connction is closed by the client.
                        int droppedCharCount = stream.Read(initialBuffer, 0, initialBuffer.Length);
                        // Client closed connection (EOF) - this is normal when client disconnects
                        if (droppedCharCount == 0)
                        {
                            SafeCloseConnection();
                            Pending = true;
                            return;
                        }
                        // Decode the received bytes into the buffer
                        var decodedCharCount = _decoder.GetChars(initialBuffer, 0, droppedCharCount, messageBuffer, 0, false);
                        _buffer.Append(messageBuffer, 0, decodedCharCount);
                    }
                }
                finally
                {
                    // Dispose connection timer
                    if (connectionTimer != null)
                    {
                        // Runs on every exit from the loop, including cancel returns and
                        // exceptions, so the timer cannot fire against a later connection.
                        connectionTimer.Stop();
                        connectionTimer.Dispose();
                    }
                }
                // After this, partialMessage no longer starts with a FrameStart char, which
                // decides which IOException branch a later write failure lands in.
                partialMessage = TryToRemoveFrames(partialMessage);
                if (executionTraceContext != null && executionTraceContext.IsEnabled(WorkflowExecutionTraceLevel.Verbose))
                {
                    // Records only the unframed length, not the content.
                    executionTraceContext.Record(WorkflowExecutionTraceLevel.Verbose, executionRequest, workflowInstance, "mllp.frame.received", "received", "characters=" + (partialMessage?.Length ?? 0).ToString());
                }
                // Logs the unframed text as received before the workflow runs, so it is logged
                // even if processing throws.
                MessageLogger.Instance.AddMessage(new MessageEvent(partialMessage, workflowInstance, Setting.Id, LogItemStatus.Processing, LogItemDataType.Received));
                System.Diagnostics.Debug.WriteLine("Text received : {0}", partialMessage);

                // Converts the text into the configured message type and options.
                var message = FunctionHelpers.GetFunctionMessage(partialMessage, Setting.MessageType, Setting.MessageTypeOptions);

                try
                {
                    // The activity is attached before dispatch. Handlers may replace the instance
                    // through the ref parameter, and in the traced path the replacement is copied
                    // back from the captured local so the response is read from the instance the
                    // handlers produced.
                    workflowInstance.AddActivity(message, Setting.Id);
                    if (executionTraceContext == null)
                    {
                        if (MessageReceived != null)
                        {
                            MessageReceived.Invoke(this, ref workflowInstance);
                        }
                    }
                    else
                    {
                        var callbackWorkflowInstance = workflowInstance;
                        Manager.ExecuteWorkflowOperation(executionTraceContext, executionRequest, workflowInstance, () =>
                        {
                            if (MessageReceived != null)
                            {
                                MessageReceived.Invoke(this, ref callbackWorkflowInstance);
                            }
                            return callbackWorkflowInstance;
                        });
                        workflowInstance = callbackWorkflowInstance;
                    }
                }
                finally
                {
                    // The converted message is disposed even when a handler throws, and the
                    // exception still propagates to the outer catch blocks.
                    message?.Dispose();
                }

                // The handler check skips the reply when the timer or cancel cleanup already
                // closed the connection. A missing ResponseMessage gives an empty text, so the
                // client still gets an empty framed reply.
                if (Setting.ReturnNoResponse == false && handler != null)
                {
                    var returnmessage = workflowInstance.ResponseMessage==null ? "" : workflowInstance.ResponseMessage.Text;

                    var response = Setting.MessageEncoding.GetBytes(returnmessage);
                    // The encoded reply is wrapped in the configured frame bytes before logging
                    // and writing.
                    response = MLLPHelpers.WrapInFrame(response,Setting);
                    MessageLogger.Instance.AddMessage(new MessageEvent(returnmessage, workflowInstance, Setting.Id, LogItemStatus.Processing, LogItemDataType.Response));

                    if (executionTraceContext != null && executionTraceContext.IsEnabled(WorkflowExecutionTraceLevel.Standard))
                    {
                        executionTraceContext.Record(WorkflowExecutionTraceLevel.Standard, executionRequest, workflowInstance, "response.prepared", "prepared", "");
                    }
                    if (executionTraceContext != null && executionTraceContext.IsEnabled(WorkflowExecutionTraceLevel.Verbose))
                    {
                        executionTraceContext.Record(WorkflowExecutionTraceLevel.Verbose, executionRequest, workflowInstance, "mllp.frame.write.started", "started", "bytes=" + response.Length.ToString());
                    }

                    try
                    {
                        // A write failure is recorded and rethrown. An IOException then reaches
                        // the IOException catch with a non-empty, unframed partialMessage and
                        // takes the "message was processed" branch.
                        stream.Write(response, 0, response.Length);
                        if (executionTraceContext != null && executionTraceContext.IsEnabled(WorkflowExecutionTraceLevel.Verbose))
                        {
                            executionTraceContext.Record(WorkflowExecutionTraceLevel.Verbose, executionRequest, workflowInstance, "mllp.frame.write.completed", "completed", "bytes=" + response.Length.ToString());
                        }
                    }
                    catch (Exception ex)
                    {
                        if (executionTraceContext != null && executionTraceContext.IsEnabled(WorkflowExecutionTraceLevel.Verbose))
                        {
                            executionTraceContext.Record(WorkflowExecutionTraceLevel.Verbose, executionRequest, workflowInstance, "mllp.frame.write.failed", "failed", ex.Message);
                        }
                        throw;
                    }
                }
                // If we're not to stay connected, close the connection
                if (Setting.KeepConnectionOpen == false)
                {
                    // Per-message connections are closed after the reply; keep-alive connections
                    // stay open for the next call, together with any buffered data.
                    SafeCloseConnection();
                }
            }
            catch (IOException ioException)
            {
                // IOExceptions are sorted in order: timeout, cancel, the two marker messages, TLS
                // disconnect or handshake failure during setup, and finally by whether a message
                // had already been taken from the buffer.
                if (executionTraceContext != null && executionTraceContext.IsEnabled(WorkflowExecutionTraceLevel.Verbose))
                {
                    executionTraceContext.Record(WorkflowExecutionTraceLevel.Verbose, executionRequest, workflowInstance, "mllp.transport.failed", "failed", ioException.Message);
                }
                // Check for socket timeout in the inner exception
                if (ioException.InnerException is SocketException socketEx)
                {
                    // WSAETIMEDOUT = 10060, SocketError.TimedOut = 10060
                    if (socketEx.ErrorCode == 10060 || socketEx.SocketErrorCode == SocketError.TimedOut)
                    {
                        Log.Instance.Info("Connection timed out after " + Setting.ConnectionTimeoutMilliseconds + " ms. Closing connection.");
                        SafeCloseConnection();
                        Pending = true;
                        return;
                    }
                }

                // Check for canceled/interrupted operation
                if (ioException.InnerException is SocketException socketEx2 && socketEx2.ErrorCode == WSACancelBlockingCall)
                {
                    // Only a cancel requested through FunctionCanceled sets Finished; in both
                    // cases the socket and stream are left to the cancel cleanup.
                    if (hasBeenCancelled)
                    {
                        Finished = true;
                    }
                    Log.Instance.Info("Receive canceled by user during shutdown");
                }
                else if (ioException.Message == ERROR_AUTHENTICATION_FAILED)
                {
                    // Plain-text client on a TLS receiver: reported through Errored, then the
                    // connection is dropped so the next call accepts a new client.
                    Log.Instance.Error(ioException.Message);
                    Log.Instance.Error("Original error: " + ioException.ToString());
                    Errored(workflowInstance, ioException.Message, ioException);
                    SafeCloseConnection();
                    Pending = true;
                    return;
                }
                else if (ioException.InnerException is Win32Exception win32Ex
                      && win32Ex.NativeErrorCode == WIN32_ERROR_CODE_REQUIRES_ELEVATION)
                {
                    Log.Instance.Error(ioException.Message);
                    Log.Instance.Error("Original error: " + ioException.ToString());
                    Errored(workflowInstance, ioException.Message, ioException);
                    SafeCloseConnection();
                    Pending = true;
                    return;
                }
                else if (Setting.UseSsl && isInTlsSetup && IsTlsPeerDisconnect(ioException))
                {
                    // Client went away mid-handshake; treat as transient.
                    Log.Instance.Info("TLS client disconnected during authentication before sending an MLLP message. Treating as transient.");
                    SafeCloseConnection();
                    Pending = true;
                    return; // prevent onward propagation
                }
                else if (Setting.UseSsl && isInTlsSetup && IsSslHandshakeFailure(ioException))
                {
                    string sslMessage = "TLS/SSL error: The client appears to be using a non-secure connection when this receiver requires TLS/SSL. Please ensure the client is configured to use TLS/SSL. IO Error:" + ioException.Message;
                    Log.Instance.Error(sslMessage);
                    Log.Instance.Error("Original error: " + ioException.ToString());
                    Errored(workflowInstance, sslMessage, ioException);
                    SafeCloseConnection();
                    Pending = true;
                    return; // prevent onward propagation
                }
                else
                {
                    // If no message is pending
                    if (partialMessage == null || partialMessage.Length == 0)
                    {
                        // partialMessage is set only once a whole frame has been cut from the
                        // buffer, so a read that fails mid-frame also lands here and its buffered
                        // bytes are discarded on the next accept.
                        Log.Instance.Info("Connection closed with no data received. Error: " + ioException.Message);
                        SafeCloseConnection();
                        Pending = true;
                        return;
                    }
                    else if (partialMessage != null && partialMessage.Length > 0 && partialMessage[0] == Setting.FrameStart[0])
                    {
                        // We have data starting with MLLP frame but the read was interrupted
                        string dataInfo = "";
                        string debugInfo = "";

                        // Show more details about what data we received
                        string dataPreview = partialMessage.Length > 300 ? partialMessage.Substring(0, 300) + "..." : partialMessage;
                        dataInfo = $"\n\nPartially received data: [{dataPreview}]";

                        // Show hex values for non-printable characters (like \v and \r)
                        if (partialMessage.Any(c => c < 32 || c > 126))
                        {
                            string hexDump = BitConverter.ToString(Setting.MessageEncoding.GetBytes(dataPreview)).Replace("-", " ");
                            dataInfo += $"\n\nHex representation: {hexDump}";
                        }
                        if(partialMessage.Length < Setting.FrameEnd.Length || !partialMessage.EndsWith(new string(Setting.FrameEnd), StringComparison.Ordinal))
                        {
                            debugInfo = "\n\nERROR: Data is missing MLLP end frame characters.";
                        }
                        // Debug info to help diagnose frame issues
                        debugInfo += $"\n\nExpected MLLP frame: Start={(int)Setting.FrameStart[0]} (0x{((int)Setting.FrameStart[0]).ToString("X2")}), " +
                                $"End={string.Join(",", Setting.FrameEnd.Select(c => ((int)c).ToString()))} (0x{string.Join(",0x", Setting.FrameEnd.Select(c => ((int)c).ToString("X2")))})";

                        string log = "IO error while processing message: " + ioException.Message + dataInfo + debugInfo;
                        Log.Instance.Error(log);
                        Errored(workflowInstance, log, ioException);
                        SafeCloseConnection();
                        Pending = true;
                        return;
                    }
                    else
                    {
                        // If we actually received a message before the error (network error after processing)
                        // This is often due to client disconnecting before receiving acknowledgment
                        string networkErrorMsg = "Network error (client disconnected?): The message was processed, but a network error occurred. This is often a failure to send the acknowledgment (ACK). The sending system will likely resend this message.\n\nError: " + ioException.Message;

                        // Reached when a message was already dispatched and the reply write
                        // failed. Unlike the branches above, this one does not close the
                        // connection or set Pending.
                        if (partialMessage != null && partialMessage.Length > 0)
                        {
                            string dataPreview = partialMessage.Length > 300 ? partialMessage.Substring(0, 300) + "..." : partialMessage;
                            networkErrorMsg += "\n\nData being processed: [" + dataPreview + "]";

                            Log.Instance.Error(networkErrorMsg);
                            Errored(workflowInstance, networkErrorMsg, ioException);
                        }
                    }
                }
            }
            catch (SocketException se)
            {
                // Covers socket failures outside a stream, such as Accept failing after the
                // listener was closed.
                if (executionTraceContext != null && executionTraceContext.IsEnabled(WorkflowExecutionTraceLevel.Verbose))
                {
                    executionTraceContext.Record(WorkflowExecutionTraceLevel.Verbose, executionRequest, workflowInstance, "mllp.transport.failed", "failed", se.Message);
                }
                // Unlike the IOException cancel branch, Finished is set here without checking
                // hasBeenCancelled.
                if(se.ErrorCode == WSACancelBlockingCall)
                {
                    Finished = true;
                    Log.Instance.Info("Receive canceled by user");
                }
                else if (se.ErrorCode == 10060 || se.SocketErrorCode == SocketError.TimedOut)
                {
                    Log.Instance.Info("Connection timed out after " + Setting.ConnectionTimeoutMilliseconds + " ms. Closing connection.");
                    SafeCloseConnection();
                    Pending = true;
                    return;
                }
                else
                {
                    Log.Instance.Error(se.Message);
                    Errored(workflowInstance, se);
                }
            }
            catch (InvalidOperationException wsaEx) when (IsPortAlreadyInUseError(wsaEx))
            {
                Errored(workflowInstance, "Cannot start receiving on " + Setting.Details + " because another process is already listening on that port.", wsaEx);
            }
            catch (InvalidOperationException ioEx)
            {
                Errored(workflowInstance, ioEx.Message, ioEx);
            }
            catch (AuthenticationException authEx) when (authEx.InnerException is Win32Exception staleIo && staleIo.NativeErrorCode == unchecked((int)0x80090317))
            {
                // SEC_E_CONTEXT_EXPIRED — TLS handshake aborted/expired by peer, not a real error.
                Log.Instance.Info("TLS handshake aborted/expired by peer (SEC_E_CONTEXT_EXPIRED). Treating as transient.");
                SafeCloseConnection();
                Pending = true;
                return;
            }
            catch (Exception ex)
            {
                if (executionTraceContext != null && executionTraceContext.IsEnabled(WorkflowExecutionTraceLevel.Verbose))
                {
                    executionTraceContext.Record(WorkflowExecutionTraceLevel.Verbose, executionRequest, workflowInstance, "mllp.transport.failed", "failed", ex.Message);
                }
                // Check for certificate-specific errors
                if (Setting.UseSsl && Setting.AuthenticationType == AuthenticationType.Certificate)
                {
                    // Check for certificate validation errors in the exception
                    if (ex.Message.Contains("remote certificate") ||
                        ex.Message.Contains("certificate validation") ||
                        (ex.InnerException != null && ex.InnerException.Message.Contains("certificate")) ||
                        ex.ToString().Contains("RemoteCertificateValidationCallback"))
                    {
                        string certError = "TLS/SSL Certificate Error: The client certificate was rejected or not provided. This connection requires a valid client certificate that matches the expected thumbprint.";
                        Log.Instance.Error(certError);
                        Log.Instance.Error("Original error: " + ex.ToString());
                        Errored(workflowInstance, certError, ex);
                        SafeCloseConnection();
                        Pending = true;
                        return;
                    }
                }
                // The same disconnect test as for IOExceptions, here catching wrapper types such
                // as AuthenticationException that hold the socket error deeper in the chain.
                if (Setting.UseSsl && isInTlsSetup && IsTlsPeerDisconnect(ex))
                {
                    // Client went away mid-handshake; treat as transient.
                    Log.Instance.Info("TLS client disconnected during authentication before sending an MLLP message. Treating as transient.");
                    SafeCloseConnection();
                    Pending = true;
                    return;
                }
                // Check if this is an SSL/TLS handshake failure (client using wrong protocol.  IE trying Non-SSL to an SSL endpoint)
                if (Setting.UseSsl && isInTlsSetup && IsSslHandshakeFailure(ex))
                {
                    string sslMessage = "TLS/SSL error: The client appears to be using a non-secure connection when this receiver requires TLS/SSL. Please ensure the client is configured to use TLS/SSL. Error:" + ex.Message;
                    Log.Instance.Error(sslMessage);
                    Log.Instance.Error("Original error: " + ex.ToString());
                    Errored(workflowInstance, sslMessage, ex);
                    SafeCloseConnection();
                    Pending = true;
                    return;
                }
                // Anything unclassified is reported through Errored without closing the
                // connection.
                Errored(workflowInstance, "Unexpected error in MLLP receiver", ex);
            }
            finally
            {
                // executionTraceContext is non-null whenever ownsExecutionTrace is true, since
                // both are set together when the trace is started.
                if (ownsExecutionTrace)
                {
                    Manager.CompleteWorkflowExecutionTrace(executionTraceContext, executionTraceContext!.RootRequest, workflowInstance);
                }
            }
        }

        /// <summary>
        /// Each call builds a new request describing this receiver, used for trace records and
        /// operation dispatch.
        /// </summary>
        private WorkflowRuntimeExecutionRequest CreateExecutionRequest()
        {
            return new WorkflowRuntimeExecutionRequest
            {
                Direction = WorkflowExecutionDirection.Inbound,
                Transport = "mllp",
                SettingId = Setting.Id,
                SettingName = Setting.Name ?? string.Empty
            };
        }

        /// <summary>
        /// Detects the benign completion of a TLS handshake when the client sends nothing and closes.
        /// Covers the three shapes this condition arrives in across .NET / platform versions:
        ///   - SocketException (10054 ConnectionReset, 10053 ConnectionAborted,
        ///     10058 Shutdown, 10057 NotConnected) anywhere in the exception chain, or
        ///   - IOException with HResult 0x80131620 and no inner exception (the raw message
        ///     SslStream wraps as "Unable to read data from the transport connection: An
        ///     established connection was aborted by the software in your host machine."), or
        ///   - AuthenticationException / Win32Exception wrapping the above.
        /// </summary>
        private static bool IsTlsPeerDisconnect(Exception ex)
        {
            // Walk the inner-exception chain looking for a peer-disconnect marker.
            for (Exception? current = ex; current != null; current = current.InnerException)
            {
                if (current is SocketException se)
                {
                    if (se.SocketErrorCode == SocketError.ConnectionReset
                        || se.SocketErrorCode == SocketError.ConnectionAborted
                        || se.SocketErrorCode == SocketError.Shutdown
                        || se.SocketErrorCode == SocketError.NotConnected)
                        return true;
                }

                if (current is IOException ioe && ioe.InnerException == null && ioe.HResult == unchecked((int)0x80131620))
                {
                    return true;
                }
            }
            // No level in the chain matched, for example a chain whose only socket error is
            // TimedOut.
            return false;
        }


        /// <summary>
        /// Searches from startIndex by copying the tail into a string, so startIndex must lie
        /// between 0 and Length. For buffer "ab" + 0x0B + "cd", value 0x0B and start 1, the tail
        /// "b" + 0x0B + "cd" has the value at 1, so 2 is returned. A start equal to Length searches
        /// an empty tail and gives -1.
        /// </summary>
        private static int IndexOfOrdinal(StringBuilder buffer, string value, int startIndex)
        {
            var index = buffer.ToString(startIndex, buffer.Length - startIndex).IndexOf(value, StringComparison.Ordinal);
            return index >= 0 ? startIndex + index : -1;
        }

        /// <summary>
        /// Each close step has its own try so one failure does not skip the rest. Both fields are
        /// nulled, which makes the next FunctionGetNext accept a new connection.
        /// </summary>
        private void SafeCloseConnection()
        {
            try { stream?.Dispose(); } catch { }
            stream = null;

            if (handler != null)
            {
                try { handler.Shutdown(SocketShutdown.Both); } catch { }
                try { handler.Close(); } catch { }
                handler = null;
            }
        }

        /// <summary>
        /// Matches either an inner AddressAlreadyInUse socket error or one of two message texts, so
        /// it works whether the cause is attached or only described in the message.
        /// </summary>
        private bool IsPortAlreadyInUseError(InvalidOperationException ex)
        {
            if (ex == null)
            {
                return false;
            }

            if (ex.InnerException is SocketException socketEx
                && socketEx.SocketErrorCode == SocketError.AddressAlreadyInUse)
            {
                return true;
            }

            return ex.Message.IndexOf("already listening on that port", StringComparison.OrdinalIgnoreCase) >= 0
                || ex.Message.IndexOf("Only one usage of each socket address", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Checks run in order and the first match wins. The fixed-message cases are excluded first
        /// because they have their own branches. The later checks are broad (any stack trace
        /// through SslStream, listed codes, or words such as "tls" in the message), which is why
        /// callers also require isInTlsSetup. Any exception inside the checks returns false.
        /// </summary>
        private bool IsSslHandshakeFailure(Exception ex)
        {
            try
            {
                // First check if this is one of our handled cases
                if (ex.Message == ERROR_AUTHENTICATION_FAILED ||
                    ex.Message == ERROR_REQUIRES_ELEVATION ||
                    (ex.InnerException is Win32Exception win32Ex &&
                     win32Ex.NativeErrorCode == WIN32_ERROR_CODE_REQUIRES_ELEVATION))
                {
                    return false; // These are handled separately
                }

                // Check for exceptions from the SslStream class or SecureChannel
                if (ex.StackTrace != null && ex.StackTrace.Contains("SslStream"))
                {
                    return true;
                }

                // Check for specific SSL/TLS protocol errors
                if (ex.InnerException is AuthenticationException ||
                    ex is AuthenticationException ||
                    ex.InnerException is Win32Exception wEx &&
                    (wEx.NativeErrorCode == unchecked((int)0x8009030C) ||
                     wEx.NativeErrorCode == unchecked((int)0x80090308) ||
                     wEx.NativeErrorCode == unchecked((int)0x80090309) ||
                     wEx.NativeErrorCode == unchecked((int)0x8009030A)))
                {
                    return true;
                }

                // Check for error results that indicate an unencrypted connection attempt
                if (ex.HResult == unchecked((int)0x80131501) ||  // SystemException
                    ex.HResult == unchecked((int)0x80131620))    // IOException
                {
                    return true;
                }

                // Check message content for indication of SSL issues
                if (ex.Message.IndexOf("unexpected packet", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    ex.Message.IndexOf("Authentication", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    ex.Message.IndexOf("handshake", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    ex.Message.IndexOf("ssl", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    ex.Message.IndexOf("tls", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }

                if (ex.InnerException != null)
                {
                    if (ex.InnerException.Message.IndexOf("authen", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        ex.InnerException.Message.IndexOf("ssl", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        ex.InnerException.Message.IndexOf("tls", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }

                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// TLS callback. Without certificate authentication it accepts anything; otherwise it
        /// accepts only a client certificate whose normalised thumbprint equals the configured one,
        /// ignoring case.
        /// </summary>
        private bool ValidateClientCertificate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors sslPolicyErrors)
        {
            // If client certificate authentication is not required, accept all
            if (Setting.AuthenticationType != AuthenticationType.Certificate)
            {
                return true;
            }

            // If we have a client certificate, validate it
            if (certificate != null)
            {
                // Check it's the one we expect.
                var x509 = certificate as X509Certificate2;
                // An empty configured thumbprint normalises to "" and rejects every client
                // certificate, as does a certificate that is not an X509Certificate2.
                var expectedThumbprint = NormalizeThumbprint(Setting.ClientCertificateThumbPrint);
                if (x509 == null ||
                x509.Thumbprint == null ||
                expectedThumbprint.Length == 0 ||
                !string.Equals(NormalizeThumbprint(x509.Thumbprint), expectedThumbprint, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Instance.Error($"Client certificate thumbprint mismatch. Expected: {Setting.ClientCertificateThumbPrint}, Received: {x509?.Thumbprint}");
                    return false;
                }

                Log.Instance.Debug($"Client certificate validated successfully. Thumbprint: {x509.Thumbprint}");
                return true;
            }

            Log.Instance.Error("The MLLP Receiver '" + Setting.Name + "' did not receive the required client certificate.");
            return false;
        }

        /// <summary>
        /// Keeps only hex digits, so "ab cd:EF" becomes "abcdEF" and null becomes ""; case is left
        /// as is because the caller compares ignoring case.
        /// </summary>
        private static string NormalizeThumbprint(string? thumbprint)
        {
            // Thumbprints copied from certificate tools may contain spaces or invisible characters.
            return new string((thumbprint ?? string.Empty).Where(Uri.IsHexDigit).ToArray());
        }

        /// <summary>
        /// TrimStart removes every leading char that appears in FrameStart, however many there are,
        /// while the end marker is removed once and only as an exact suffix. For 0x0B "ABC" 0x1C
        /// 0x0D this gives "ABC", and a text without the end marker keeps its tail.
        /// </summary>
        private string TryToRemoveFrames(string partialMessage)
        {
            partialMessage = partialMessage.TrimStart(Setting.FrameStart);
            var endFrame = new string(Setting.FrameEnd);
            if (endFrame.Length > 0 && partialMessage.EndsWith(endFrame, StringComparison.Ordinal))
            {
                partialMessage = partialMessage.Substring(0, partialMessage.Length - endFrame.Length);
            }
            return partialMessage;
        }

        private string TryToRemoveFrames(string partialMessage, ref string reportText)
        {
            var returnChars = new List<char>();
            if (partialMessage.Length > Setting.FrameEnd.GetUpperBound(0))
            {
                if (partialMessage.EndsWith(new string(Setting.FrameEnd), StringComparison.Ordinal))
                {
                    reportText = "Message Succeded";
                    return partialMessage.TrimEnd(Setting.FrameEnd);
                }
                else
                {
                    reportText = string.Format(@"Couldn't find the end of the message.{2}It should have ended with {0}, but instead was {1}.{2}The final chars on this message have not been removed.  Please fix the source or{2}match the encoding to provide a complete message.", Setting.FrameEnd, CharArrayToAsciiString(partialMessage.Substring(partialMessage.Length - 2).ToCharArray()), Environment.NewLine);
                    return partialMessage;
                }

            }
            else
            {
                return partialMessage;
            }
        }

        private string CharArrayToAsciiString(char[] chars)
        {
            var res = "";
            foreach (var c in chars)
            {
                res += ((int)c).ToString() + ",";
            }
            return res.TrimEnd(",".ToCharArray());
        }


    }
}
