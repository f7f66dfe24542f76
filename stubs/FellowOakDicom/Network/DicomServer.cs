// Stand-in for fo-dicom, written for this project from its callers (not the fo-dicom library):
// the server side (DicomServerFactory, DicomService and its provider interfaces). A stand-in of the network layer,
// NOT a DICOM Upper Layer / DIMSE implementation: it speaks the framing of DicomNetwork.cs over TCP, which only this
// stand-in's own client (DicomClientFactory) speaks.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace FellowOakDicom.Network
{
	public interface INetworkStream : IDisposable
	{
		Stream AsStream();
	}

	public sealed class DicomServiceDependencies
	{
		public DicomServiceDependencies(ILoggerFactory loggerFactory) { LoggerFactory = loggerFactory; }

		public ILoggerFactory LoggerFactory { get; }

		/// <summary>The user state of the server, handed to each service it starts.</summary>
		internal object? UserState { get; init; }
	}

	public interface IDicomServiceProvider
	{
		Task OnReceiveAssociationRequestAsync(DicomAssociation association);
		Task OnReceiveAssociationReleaseRequestAsync();
		void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason);
		void OnConnectionClosed(Exception? exception);
	}

	public interface IDicomCStoreProvider
	{
		Task<DicomCStoreResponse> OnCStoreRequestAsync(DicomCStoreRequest request);
		Task OnCStoreRequestExceptionAsync(string tempFileName, Exception e);
	}

	public interface IDicomCEchoProvider
	{
		Task<DicomCEchoResponse> OnCEchoRequestAsync(DicomCEchoRequest request);
	}

	/// <summary>One association on one connection: the server makes one for each connection it accepts.</summary>
	public abstract class DicomService
	{
		private readonly Stream _stream;
		private DicomAssociation? _association;
		private bool _accepted;

		protected DicomService(INetworkStream stream, Encoding fallbackEncoding, ILogger logger, DicomServiceDependencies dependencies)
		{
			_stream = stream.AsStream();
			Logger = logger;
			UserState = dependencies.UserState;
		}

		public object? UserState { get; set; }
		public ILogger Logger { get; }

		protected Task SendAssociationAcceptAsync(DicomAssociation association)
		{
			_accepted = true;
			return Framing.WriteAsync(_stream, Pdu.AssociateAc, w =>
			{
				w.Write((byte)association.PresentationContexts.Count);
				foreach (DicomPresentationContext context in association.PresentationContexts)
				{
					w.Write(context.ID);
					w.Write((byte)context.Result);
				}
			}, CancellationToken.None);
		}

		protected Task SendAssociationRejectAsync(DicomRejectResult result, DicomRejectSource source, DicomRejectReason reason)
		{
			_accepted = false;
			return Framing.WriteAsync(_stream, Pdu.AssociateRj, w => w.Write(new[] { (byte)result, (byte)source, (byte)reason }), CancellationToken.None);
		}

		protected Task SendAssociationReleaseResponseAsync()
		{
			return Framing.WriteAsync(_stream, Pdu.ReleaseRp, _ => { }, CancellationToken.None);
		}

		internal async Task RunAsync(CancellationToken cancellationToken)
		{
			IDicomServiceProvider provider = (IDicomServiceProvider)this;
			Exception? failure = null;
			try
			{
				var request = await Framing.ReadAsync(_stream, cancellationToken);
				if (request?.Type != Pdu.AssociateRq)
				{
					Logger.LogWarning("Connection closed: the peer does not speak the framing of the fo-dicom stand-in (no DICOM Upper Layer here).");
					return;
				}
				BinaryReader body = request.Value.Body;
				_association = new DicomAssociation(body.ReadString(), body.ReadString());
				for (int count = body.ReadByte(); count > 0; count--)
					_association.PresentationContexts.Add(new DicomPresentationContext(body.ReadByte(), body.ReadString(), body.ReadString()));
				await provider.OnReceiveAssociationRequestAsync(_association);

				while (_accepted)
				{
					var frame = await Framing.ReadAsync(_stream, cancellationToken);
					if (frame == null)
						throw new IOException("The peer closed the connection without releasing the association.");
					body = frame.Value.Body;
					switch (frame.Value.Type)
					{
						case Pdu.CStoreRq:
						case Pdu.CEchoRq:
							ushort messageId = body.ReadUInt16();
							byte contextId = body.ReadByte();
							DicomStatus status = frame.Value.Type == Pdu.CStoreRq
								? await StoreAsync(messageId, contextId, body.ReadBytes(body.ReadInt32()))
								: this is IDicomCEchoProvider echo && IsAccepted(contextId)
									? (await echo.OnCEchoRequestAsync(new DicomCEchoRequest { MessageID = messageId })).Status
									: DicomStatus.SOPClassNotSupported;
							Pdu responseType = frame.Value.Type == Pdu.CStoreRq ? Pdu.CStoreRsp : Pdu.CEchoRsp;
							await Framing.WriteAsync(_stream, responseType, w => { w.Write(messageId); w.Write(status.Code); }, cancellationToken);
							break;
						case Pdu.ReleaseRq:
							await provider.OnReceiveAssociationReleaseRequestAsync();
							return;
						case Pdu.Abort:
							provider.OnReceiveAbort((DicomAbortSource)body.ReadByte(), (DicomAbortReason)body.ReadByte());
							return;
						default:
							throw new IOException($"Unexpected message {frame.Value.Type} in an association.");
					}
				}
			}
			catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
			{
				failure = ex;
				Logger.LogWarning(ex, "DICOM connection failed.");
			}
			catch (Exception) { }
			finally
			{
				provider.OnConnectionClosed(failure);
			}
		}

		private async Task<DicomStatus> StoreAsync(ushort messageId, byte contextId, byte[] part10)
		{
			if (this is not IDicomCStoreProvider store || !IsAccepted(contextId))
				return DicomStatus.SOPClassNotSupported;
			try
			{
				using MemoryStream stream = new MemoryStream(part10);
				DicomCStoreRequest request = new DicomCStoreRequest(DicomFile.Open(stream)) { MessageID = messageId };
				return (await store.OnCStoreRequestAsync(request)).Status;
			}
			catch (Exception ex)
			{
				Logger.LogWarning(ex, "C-STORE request failed.");
				await store.OnCStoreRequestExceptionAsync(string.Empty, ex);
				return DicomStatus.ProcessingFailure;
			}
		}

		private bool IsAccepted(byte contextId) =>
			_association!.PresentationContexts.Any(c => c.ID == contextId && c.Result == DicomPresentationContextResult.Accept);
	}

	public interface IDicomServer : IDisposable
	{
		int Port { get; }
	}

	public static class DicomServerFactory
	{
		/// <summary>Listens on the port (all interfaces) at once; each connection gets a new T.</summary>
		public static IDicomServer Create<T>(int port, object? userState = null) where T : DicomService, IDicomServiceProvider
		{
			return new DicomServer<T>(port, userState);
		}
	}

	internal sealed class DicomServer<T> : IDicomServer where T : DicomService, IDicomServiceProvider
	{
		private readonly TcpListener _listener;
		private readonly CancellationTokenSource _stop = new CancellationTokenSource();
		private readonly ConcurrentDictionary<TcpClient, bool> _connections = new();
		private readonly DicomServiceDependencies _dependencies;
		private readonly ILogger _logger;

		public DicomServer(int port, object? userState)
		{
			ILoggerFactory loggers = (DicomSetupBuilder.Services?.GetService(typeof(DicomServiceDependencies)) as DicomServiceDependencies)?.LoggerFactory
				?? NullLoggerFactory.Instance;
			_dependencies = new DicomServiceDependencies(loggers) { UserState = userState };
			_logger = loggers.CreateLogger(typeof(T).FullName ?? typeof(T).Name);
			Port = port;
			_listener = new TcpListener(IPAddress.Any, port);
			_listener.Start();
			_ = AcceptAsync();
		}

		public int Port { get; }

		private async Task AcceptAsync()
		{
			while (!_stop.IsCancellationRequested)
			{
				TcpClient client;
				try
				{
					client = await _listener.AcceptTcpClientAsync(_stop.Token);
				}
				catch (Exception) when (_stop.IsCancellationRequested)
				{
					return;
				}
				_connections[client] = true;
				_ = Task.Run(() => ServeAsync(client));
			}
		}

		private async Task ServeAsync(TcpClient client)
		{
			using NetworkStreamOfClient stream = new NetworkStreamOfClient(client);
			try
			{
				T service = (T)Activator.CreateInstance(typeof(T), stream, Encoding.Latin1, _logger, _dependencies)!;
				await service.RunAsync(_stop.Token);
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "DICOM service on port {Port} failed.", Port);
			}
			finally
			{
				_connections.TryRemove(client, out _);
			}
		}

		public void Dispose()
		{
			_stop.Cancel();
			_listener.Stop();
			foreach (TcpClient client in _connections.Keys)
				client.Dispose();
		}

		private sealed class NetworkStreamOfClient : INetworkStream
		{
			private readonly TcpClient _client;

			public NetworkStreamOfClient(TcpClient client) { _client = client; }

			public Stream AsStream() => _client.GetStream();
			public void Dispose() => _client.Dispose();
		}
	}
}
