// Stand-in for fo-dicom, written for this project from its callers (not the fo-dicom library):
// the client side (DicomClientFactory). A stand-in of the network layer, NOT a DICOM Upper Layer / DIMSE implementation:
// it speaks the framing of DicomNetwork.cs over TCP, which only this stand-in's own server (DicomServerFactory) speaks.
using System.Net.Sockets;

namespace FellowOakDicom.Network.Client
{
	public interface IDicomClient
	{
		Task AddRequestAsync(DicomRequest request);
		Task SendAsync(CancellationToken cancellationToken = default);
	}

	public class DicomAssociationRejectedException : Exception
	{
		public DicomAssociationRejectedException(DicomRejectResult result, DicomRejectSource source, DicomRejectReason reason)
			: base($"Association rejected [result: {result}; source: {source}; reason: {reason}]") { }
	}

	public static class DicomClientFactory
	{
		public static IDicomClient Create(string host, int port, bool useTls, string callingAe, string calledAe)
		{
			// TLS is refused here, while fo-dicom's client factory opens a TLS connection when
			// useTls is true.
			if (useTls)
				throw new NotSupportedException("TLS is not supported by the fo-dicom stand-in.");
			return new DicomClient(host, port, callingAe, calledAe);
		}
	}

	/// <summary>Sends the queued requests in one association: associate, each request and its response, release.</summary>
	internal sealed class DicomClient : IDicomClient
	{
		private readonly string _host;
		private readonly int _port;
		private readonly string _callingAe;
		private readonly string _calledAe;
		private readonly List<DicomRequest> _requests = new List<DicomRequest>();

		public DicomClient(string host, int port, string callingAe, string calledAe)
		{
			_host = host;
			_port = port;
			_callingAe = callingAe;
			_calledAe = calledAe;
		}

		public Task AddRequestAsync(DicomRequest request)
		{
			lock (_requests)
			{
				_requests.Add(request);
			}
			return Task.CompletedTask;
		}

		public async Task SendAsync(CancellationToken cancellationToken = default)
		{
			DicomRequest[] requests;
			lock (_requests)
			{
				requests = _requests.ToArray();
				_requests.Clear();
			}
			if (requests.Length == 0)
				return;

			// One presentation context for each SOP class and transfer syntax of the requests.
			List<DicomPresentationContext> contexts = new List<DicomPresentationContext>();
			foreach (DicomRequest request in requests)
			{
				if (FindContext(contexts, request) == null)
					contexts.Add(new DicomPresentationContext((byte)(contexts.Count * 2 + 1), request.SOPClassUID, request.TransferSyntax));
			}

			using TcpClient tcp = new TcpClient();
			await tcp.ConnectAsync(_host, _port, cancellationToken).ConfigureAwait(false);
			Stream stream = tcp.GetStream();
			await Framing.WriteAsync(stream, Pdu.AssociateRq, w =>
			{
				w.Write(_callingAe);
				w.Write(_calledAe);
				w.Write((byte)contexts.Count);
				foreach (DicomPresentationContext context in contexts)
				{
					w.Write(context.ID);
					w.Write(context.AbstractSyntax.UID);
					w.Write(context.TransferSyntax);
				}
			}, cancellationToken).ConfigureAwait(false);

			var reply = await Framing.ReadAsync(stream, cancellationToken).ConfigureAwait(false)
				?? throw new IOException("The DICOM server closed the connection during association.");
			BinaryReader body = reply.Body;
			if (reply.Type == Pdu.AssociateRj)
				throw new DicomAssociationRejectedException((DicomRejectResult)body.ReadByte(), (DicomRejectSource)body.ReadByte(), (DicomRejectReason)body.ReadByte());
			if (reply.Type != Pdu.AssociateAc)
			{
				throw new IOException($"Unexpected answer {reply.Type} to an association request: the peer does not speak the framing of the fo-dicom stand-in (no DICOM Upper Layer here).");
			}
			for (int count = body.ReadByte(); count > 0; count--)
			{
				byte id = body.ReadByte();
				DicomPresentationContextResult result = (DicomPresentationContextResult)body.ReadByte();
				contexts.FirstOrDefault(c => c.ID == id)?.SetResult(result);
			}

			try
			{
				foreach (DicomRequest request in requests)
				{
					DicomPresentationContext context = FindContext(contexts, request)!;
					if (context.Result != DicomPresentationContextResult.Accept)
					{
						request.Respond(DicomStatus.SOPClassNotSupported);
						continue;
					}
					await Framing.WriteAsync(stream, request.RequestPdu, w =>
					{
						w.Write(request.MessageID);
						w.Write(context.ID);
						request.WriteBody(w);
					}, cancellationToken).ConfigureAwait(false);
					var response = await Framing.ReadAsync(stream, cancellationToken).ConfigureAwait(false)
						?? throw new IOException("The DICOM server closed the connection before it answered.");
					if (response.Body.ReadUInt16() != request.MessageID)
						throw new IOException("The DICOM server answered another message.");
					request.Respond(DicomStatus.FromCode(response.Body.ReadUInt16()));
				}
				await Framing.WriteAsync(stream, Pdu.ReleaseRq, _ => { }, cancellationToken).ConfigureAwait(false);
				await Framing.ReadAsync(stream, cancellationToken).ConfigureAwait(false);
			}
			catch (Exception)
			{
				try
				{
					await Framing.WriteAsync(stream, Pdu.Abort, w => { w.Write((byte)DicomAbortSource.ServiceUser); w.Write((byte)DicomAbortReason.NotSpecified); }, CancellationToken.None).ConfigureAwait(false);
				}
				catch (IOException) { }
				throw;
			}
		}

		private static DicomPresentationContext? FindContext(List<DicomPresentationContext> contexts, DicomRequest request) =>
			contexts.FirstOrDefault(c => c.AbstractSyntax.UID == request.SOPClassUID && c.TransferSyntax == request.TransferSyntax);
	}
}
