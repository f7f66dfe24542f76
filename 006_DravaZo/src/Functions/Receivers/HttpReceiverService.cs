/*
 * Receives HTTP requests for one receiver setting, either through its own HttpListener or as
 * callbacks from ExternalHttpReceiverService, and turns each request into a QueueItem. A handler
 * checks credentials and client certificate, enqueues the item on InboundMessageQueue and pulses
 * syncLock to wake WaitForInboundMessage. It then blocks in WaitForOutboundMessage until
 * ReturnResponseMessage supplies an item with the same Id, and writes that item's ResponseMessage
 * back. Failures are also enqueued inbound, with ErrorMessage set. Start opens or registers the
 * endpoint, while Cancel and Close stop or unregister it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using NLog;

namespace DravaZo.Functions.Receivers
{
	public class HttpReceiverService
	{
		/// <summary>
		/// Number of GetContextAsync accepts kept outstanding, so up to two requests are handled at
		/// once; each handler posts a replacement accept in its finally block.
		/// </summary>
		private const int HandlerThread = 2;

		private readonly HttpListener listener;

		private DravaZo.Functions.Settings.Receivers.IHttpReceiverSetting Setting;

		private bool UseExternalListener = true;

		private bool isCancelling;

		private bool isClosing;

		/// <summary>
		/// Guarded by locking the queue object itself; syncLock is only for wait and pulse
		/// signalling.
		/// </summary>
		internal Queue<QueueItem> InboundMessageQueue = new Queue<QueueItem>();

		/// <summary>
		/// Responses are matched by Id, but only the item at the head is ever examined.
		/// </summary>
		internal Queue<QueueItem> OutboundMessageQueue = new Queue<QueueItem>();

		private int nid;

		/// <summary>
		/// Lock object for nid.
		/// </summary>
		private string idlock = "";

		private readonly object syncLock = new object();

		private readonly object syncLockOutbound = new object();

		/// <summary>
		/// Registry mode: no listener is opened, and requests arrive only after Start registers
		/// ServiceName.
		/// </summary>
		public HttpReceiverService(DravaZo.Functions.Settings.Receivers.IHttpReceiverSetting setting)
		{
			UseExternalListener = true;
			Setting = setting;
			Setting.GetURL(true);
			Log.Instance.Info($"The Http Reciever '{Setting.Name}' will start listening to WorkflowHost on '{setting.ServiceName}'.");
		}

		/// <summary>
		/// Listener mode: the URL from the setting becomes the listener prefix and Basic
		/// authentication is enabled when the setting asks for it; listening begins in Start.
		/// </summary>
		public HttpReceiverService(HttpListener listener, DravaZo.Functions.Settings.Receivers.IHttpReceiverSetting setting)
		{
			UseExternalListener = false;
			Setting = setting;
			this.listener = listener;
			string uRL = Setting.GetURL(true);
			Log.Instance.Info($"The Http Reciever '{Setting.Name}' will start listening on '{uRL}'.");
			if (Setting.Authentication)
			{
				listener.AuthenticationSchemes = AuthenticationSchemes.Basic;
			}
			listener.Prefixes.Add(uRL);
		}

		public void Start()
		{
			if (UseExternalListener)
			{
				// A name held by a different setting Id is refused. Restarting with the same Id
				// passes and only swaps the callback.
				if (ExternalHttpReceiverService.Instance.ContainsAlreadyRunningService(Setting.ServiceName, Setting.Id))
				{
					throw new Exception("Service '" + Setting.ServiceName + "' is already used by another workflow.");
				}
				// Adapts the registry's Action to the HttpContext overload of the handler.
				ExternalHttpReceiverService.Instance.AddExternalListener(Setting.ServiceName, new RunningExtenalHttpReciever(Setting.Id, delegate(HttpContext x, string y)
				{
					ProcessRequestHandler(x, y);
				}));
			}
			else
			{
				// Calling Start again on a running listener does nothing.
				if (listener.IsListening)
				{
					return;
				}
				try
				{
					listener.Start();
				}
				catch (HttpListenerException ex)
				{
					// Only an "Access is denied" failure is rewrapped with a hint about address
					// registration; other listener errors are rethrown unchanged.
					if (ex.Message == "Access is denied")
					{
						throw new Exception("You need to either run as admininstrator or register this address by editing the workflow and clicking 'Register' at address registration?\r\n\r\n" + ex.Message, ex);
					}
					throw;
				}
				for (int i = 0; i < HandlerThread; i++)
				{
					listener.GetContextAsync().ContinueWith(ProcessRequestHandler);
				}
			}
		}

		public void Cancel()
		{
			// The flag makes listener-mode handlers abort new connections; in registry mode the
			// name is also removed at once.
			isCancelling = true;
			if (UseExternalListener)
			{
				ExternalHttpReceiverService.Instance.RemoveExternalListener(Setting.ServiceName, Setting.Id);
			}
		}

		/// <summary>
		/// Registry mode only unregisters. Listener mode stops the listener, which ends the accept
		/// chain in ProcessRequestHandler.
		/// </summary>
		public void Close()
		{
			if (UseExternalListener)
			{
				ExternalHttpReceiverService.Instance.RemoveExternalListener(Setting.ServiceName, Setting.Id);
				return;
			}
			if (listener != null)
			{
				if (listener.IsListening)
				{
					listener.Stop();
				}
				isClosing = true;
			}
		}

		/// <summary>
		/// Continuation for each completed accept in listener mode.
		/// </summary>
		private void ProcessRequestHandler(Task<HttpListenerContext> result)
		{
			// This return happens before the try block, so no new accept is posted and the accept
			// loop winds down after Stop or Cancel.
			if (!listener.IsListening || isCancelling)
			{
				if (listener.IsListening && result.Status == TaskStatus.RanToCompletion)
				{
					result.Result.Response.Abort();
				}
				return;
			}
			int queueId = GetNextQueueId();
			QueueItem queueItem = new QueueItem(queueId);
			try
			{
				HttpListenerContext context = result.Result;
				// A wrong Basic username or password gets 401 and a missing or mismatched client
				// certificate gets 403, each with an empty body. These returns are inside try, so
				// finally still posts the next accept.
				if (Setting.UseSsl || Setting.Authentication)
				{
					if (Setting.Authentication)
					{
						HttpListenerBasicIdentity httpListenerIdentity = (HttpListenerBasicIdentity)context.User.Identity;
						if (httpListenerIdentity.Name != Setting.AuthenticationUserName || httpListenerIdentity.Password != Setting.AuthenticationPassword)
						{
							context.Response.StatusCode = 401;
							ReturnEmptyContent(context);
							Log.Instance.Error("The Http Reciever '" + Setting.Name + "' was called with an Incorrect Username or Password.");
							return;
						}
					}
					if (Setting.UseSsl && Setting.RequireClientCertificate)
					{
						X509Certificate2 clientCertificate = context.Request.GetClientCertificate();
						if (clientCertificate == null || !ThumbprintMatches(clientCertificate, Setting.ClientCertificateThumbPrint))
						{
							context.Response.StatusCode = 403;
							ReturnEmptyContent(context);
							Log.Instance.Error("The Http Reciever '" + Setting.Name + "' did not recieve the required client certificate.");
							return;
						}
					}
				}
				// The whole body is read as text before the method is checked.
				string message = new StreamReader(context.Request.InputStream).ReadToEnd();
				queueItem.HttpMethod = context.Request.HttpMethod;
				queueItem.ClientIP = context.Request.RemoteEndPoint?.ToString();
				// A HEAD request is a ping: it gets 200 with an empty body and is not enqueued,
				// though it has already used an Id.
				if (queueItem.HttpMethod == "HEAD")
				{
					Log.Instance.Debug("Received a ping.");
					context.Response.StatusCode = 200;
					ReturnEmptyContent(context);
					return;
				}
				queueItem.InboundParameters = new Dictionary<string, string>();
				if (Setting.ExtractParameters)
				{
					foreach (string key in context.Request.QueryString)
					{
						if (key != null)
						{
							queueItem.InboundParameters.Add(key, context.Request.QueryString[key]);
						}
					}
				}
				if (Setting.ExtractUrlSections)
				{
					// Example for service "orders": "/orders/42/items?x=1" loses "/orders/" (7+1
					// chars) to give "42/items?x=1", is cut at '?' to give "42/items", and yields
					// ["42","items"]. Math.Min keeps a bare "/orders" from overrunning and leaves
					// an empty string.
					string rawUrl = context.Request.RawUrl;
					string servicePath = "/" + Setting.ServiceName;
					if (rawUrl.StartsWith(servicePath, StringComparison.InvariantCultureIgnoreCase))
					{
						rawUrl = rawUrl.Substring(Math.Min(servicePath.Length + 1, rawUrl.Length));
					}
					else if (rawUrl.StartsWith("/", StringComparison.Ordinal))
					{
						rawUrl = rawUrl.Substring(1);
					}
					int queryStart = rawUrl.IndexOf("?", StringComparison.Ordinal);
					// A '?' at index 0 is not cut, so "/orders/?a" gives the single section "?a".
					if (queryStart > 0)
					{
						rawUrl = rawUrl.Substring(0, queryStart);
					}
					queueItem.UrlSections = rawUrl.Split('/');
				}
				queueItem.Message = message;
				ProcessInboundMessageWithSendReceiveManager(queueItem);
				// 120000 ms is two minutes per wait, but WaitForOutboundMessage calls itself again
				// after each timeout, so the handler waits until its own Id reaches the head of
				// the queue.
				queueItem = WaitForOutboundMessage(queueId, 120000);
				byte[] bytes = null;
				// For Binary the response must be Base64 text; for other types it is sent as
				// UTF-8. A null ResponseMessage becomes an empty body in both cases.
				if (Setting.MessageType == DravaZo.Functions.MessageTypes.Binary)
				{
					bytes = Convert.FromBase64String(queueItem.ResponseMessage ?? "");
				}
				else
				{
					bytes = System.Text.Encoding.UTF8.GetBytes(queueItem.ResponseMessage ?? "");
				}
				context.Response.ContentLength64 = bytes.Length;
				Stream outputStream = context.Response.OutputStream;
				outputStream.Write(bytes, 0, bytes.Length);
				outputStream.Close();
			}
			catch (System.Exception ex)
			{
				Log.Instance.Error(ex, "HTTP Receiver service error");
				// The error item is enqueued directly, without pulsing syncLock, so a waiter sees
				// it on its next check or timeout.
				queueItem.ErrorMessage = ex.Message;
				lock (InboundMessageQueue)
				{
					InboundMessageQueue.Enqueue(queueItem);
				}
				try
				{
					// Sends the exception text as the body. Write failures are ignored because the
					// response may already be closed.
					ReturnEmptyContent(result.Result, ex.Message);
				}
				catch (System.Exception)
				{
				}
			}
			finally
			{
				// Runs for every request that entered the try block, keeping HandlerThread accepts
				// pending.
				listener.GetContextAsync().ContinueWith(ProcessRequestHandler);
			}
		}

		/// <summary>
		/// Registry-mode handler, where the body arrives already read as message. The certificate
		/// check depends only on RequireClientCertificate and also accepts the admin thumbprint.
		/// There is no Basic credential check and no accept loop.
		/// </summary>
		private void ProcessRequestHandler(HttpContext context, string message)
		{
			int queueId = GetNextQueueId();
			QueueItem queueItem = new QueueItem(queueId, message);
			try
			{
				if (Setting.RequireClientCertificate)
				{
					X509Certificate2 clientCertificate = context.Connection.ClientCertificate;
					if (clientCertificate == null || (!ThumbprintMatches(clientCertificate, Setting.ClientCertificateThumbPrint) && !ThumbprintMatches(clientCertificate, ExternalHttpReceiverService.Instance.AdminClientCertificate)))
					{
						context.Response.StatusCode = 403;
						ReturnEmptyContent(context, "HTTP ERROR 403.7. Failed client certificate authentication with Integration Host");
						Log.Instance.Error($"The Http Reciever '{Setting?.Name}' did not recieve the required client certificate. The recieved certificate was {clientCertificate?.Thumbprint}.");
						return;
					}
				}
				queueItem.HttpMethod = context.Request.Method;
				queueItem.ClientIP = context.Request.HttpContext.Connection?.RemoteIpAddress?.ToString();
				if (queueItem.HttpMethod == "HEAD")
				{
					Log.Instance.Debug("Received a ping.");
					context.Response.StatusCode = 200;
					ReturnEmptyContent(context);
					return;
				}
				queueItem.InboundParameters = new Dictionary<string, string>();
				if (Setting.ExtractParameters)
				{
					foreach (KeyValuePair<string, StringValues> item in context.Request.Query.ToList())
					{
						if (item.Key != null)
						{
							queueItem.InboundParameters.Add(item.Key, item.Value);
						}
					}
				}
				if (Setting.ExtractUrlSections)
				{
					// ASP.NET Core's Path carries no query string, so the '?' cut below normally
					// finds nothing.
					string path = context.Request.Path;
					string servicePath = "/" + Setting.ServiceName;
					if (path.StartsWith(servicePath, StringComparison.InvariantCultureIgnoreCase))
					{
						path = path.Substring(Math.Min(servicePath.Length + 1, path.Length));
					}
					else if (path.StartsWith("/", StringComparison.Ordinal))
					{
						path = path.Substring(1);
					}
					int queryStart = path.IndexOf("?", StringComparison.Ordinal);
					if (queryStart > 0)
					{
						path = path.Substring(0, queryStart);
					}
					queueItem.UrlSections = path.Split('/');
				}
				ProcessInboundMessageWithSendReceiveManager(queueItem);
				queueItem = WaitForOutboundMessage(queueId, 120000);
				byte[] bytes = null;
				if (Setting.MessageType == DravaZo.Functions.MessageTypes.Binary)
				{
					bytes = Convert.FromBase64String(queueItem.ResponseMessage ?? "");
				}
				else
				{
					bytes = System.Text.Encoding.UTF8.GetBytes(queueItem.ResponseMessage ?? "");
				}
				context.Response.ContentLength = bytes.Length;
				Stream body = context.Response.Body;
				// Blocks on the async write so the body is complete before the stream closes.
				body.WriteAsync(bytes, 0, bytes.Length).GetAwaiter().GetResult();
				body.Close();
			}
			catch (System.Exception ex)
			{
				Log.Instance.Error(ex, "HTTP Receiver service error");
				queueItem.ErrorMessage = ex.Message;
				lock (InboundMessageQueue)
				{
					InboundMessageQueue.Enqueue(queueItem);
				}
				try
				{
					ReturnEmptyContent(context, ex.Message);
				}
				catch (System.Exception)
				{
				}
			}
		}

		/// <summary>
		/// An empty or null expected thumbprint never matches, so an unset AdminClientCertificate
		/// admits nothing. Case is ignored.
		/// </summary>
		private static bool ThumbprintMatches(X509Certificate2 certificate, string expectedThumbprint)
		{
			return certificate != null && !string.IsNullOrEmpty(expectedThumbprint) && string.Equals(certificate.Thumbprint, expectedThumbprint, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Ids start at 1 and rise by one for every request, including pings and rejected ones.
		/// </summary>
		private int GetNextQueueId()
		{
			lock (idlock)
			{
				nid++;
				return nid;
			}
		}

		/// <summary>
		/// Enqueues first and then pulses under syncLock, so every thread in WaitForInboundMessage
		/// wakes and finds the item.
		/// </summary>
		private void ProcessInboundMessageWithSendReceiveManager(QueueItem message)
		{
			lock (InboundMessageQueue)
			{
				InboundMessageQueue.Enqueue(message);
			}
			lock (syncLock)
			{
				Monitor.PulseAll(syncLock);
			}
		}

		/// <summary>
		/// Returns true if an item is queued or a pulse arrives within the timeout, and false on
		/// timeout; it never dequeues. The second check under syncLock covers an enqueue and pulse
		/// that happen between the first check and Wait.
		/// </summary>
		public bool WaitForInboundMessage(int timeout)
		{
			lock (InboundMessageQueue)
			{
				if (InboundMessageQueue.Count > 0)
				{
					return true;
				}
			}
			lock (syncLock)
			{
				Queue<QueueItem> inboundMessageQueue = InboundMessageQueue;
				lock (inboundMessageQueue)
				{
					if (InboundMessageQueue.Count > 0)
					{
						return true;
					}
				}
				return Monitor.Wait(syncLock, timeout);
			}
		}

		/// <summary>
		/// Each wake or timeout leads to a fresh recursive check. An item with a different Id at
		/// the head blocks this caller until its own handler dequeues it.
		/// </summary>
		public QueueItem WaitForOutboundMessage(int queueId, int timeout)
		{
			QueueItem queueItem = IsMyOutboundMessageReady(queueId);
			if (queueItem != null)
			{
				return queueItem;
			}
			lock (syncLockOutbound)
			{
				QueueItem readyItem = IsMyOutboundMessageReady(queueId);
				if (readyItem != null)
				{
					return readyItem;
				}
				Monitor.Wait(syncLockOutbound, timeout);
				return WaitForOutboundMessage(queueId, timeout);
			}
		}

		/// <summary>
		/// Dequeues only when the head item carries queueId; otherwise returns null and leaves the
		/// queue untouched.
		/// </summary>
		private QueueItem IsMyOutboundMessageReady(int queueId)
		{
			lock (OutboundMessageQueue)
			{
				if (OutboundMessageQueue.Count > 0 && OutboundMessageQueue.Peek().Id == queueId)
				{
					QueueItem result = OutboundMessageQueue.Dequeue();
					return result;
				}
				return null;
			}
		}

		/// <summary>
		/// Every waiter is pulsed because only the handler whose Id is at the head can take the
		/// item.
		/// </summary>
		internal void ReturnResponseMessage(QueueItem message)
		{
			lock (OutboundMessageQueue)
			{
				OutboundMessageQueue.Enqueue(message);
			}
			lock (syncLockOutbound)
			{
				Monitor.PulseAll(syncLockOutbound);
			}
		}

		private static void ReturnEmptyContent(HttpListenerContext context)
		{
			ReturnEmptyContent(context, "");
		}

		/// <summary>
		/// Writes data as UTF-8 with a matching ContentLength64 and then closes the output stream,
		/// which ends the response.
		/// </summary>
		private static void ReturnEmptyContent(HttpListenerContext context, string data)
		{
			byte[] bytes = System.Text.Encoding.UTF8.GetBytes(data);
			context.Response.ContentLength64 = bytes.Length;
			Stream outputStream = context.Response.OutputStream;
			outputStream.WriteAsync(bytes, 0, bytes.Length).GetAwaiter().GetResult();
			outputStream.Close();
		}

		private static void ReturnEmptyContent(HttpContext context)
		{
			ReturnEmptyContent(context, "");
		}

		private static void ReturnEmptyContent(HttpContext context, string data)
		{
			byte[] bytes = System.Text.Encoding.UTF8.GetBytes(data);
			context.Response.ContentLength = bytes.Length;
			Stream body = context.Response.Body;
			body.WriteAsync(bytes, 0, bytes.Length).GetAwaiter().GetResult();
			body.Close();
		}
	}
}
