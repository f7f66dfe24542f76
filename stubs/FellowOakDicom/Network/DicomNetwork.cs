// Stand-in for fo-dicom, written for this project from its callers (not the fo-dicom library):
// the message classes of the network layer (association, presentation contexts, C-STORE and C-ECHO requests and
// responses, statuses) and the framing that carries them. This is a stand-in of the network layer, NOT a DICOM Upper
// Layer / DIMSE implementation: each message goes as [type byte][int32 little endian length][body] over TCP, a framing
// of this stand-in's own, so this program's DicomSender and DicomReceiver talk to each other; real DICOM peers
// (dcmtk, PACS) can't talk to them.
using System.Buffers.Binary;
using System.Text;

namespace FellowOakDicom.Network
{
	/// <summary>
	/// Names only Accept and Proposed, where fo-dicom's enum also names the PS3.8 rejection results
	/// 1 to 4; the client here answers any result but Accept with SOP Class Not Supported.
	/// </summary>
	public enum DicomPresentationContextResult : byte { Accept = 0, Proposed = 255 }
	public enum DicomRejectResult : byte { Permanent = 1 }
	public enum DicomRejectSource : byte { ServiceUser = 1 }
	public enum DicomRejectReason : byte { NoReasonGiven = 1, CallingAENotRecognized = 3 }
	public enum DicomAbortSource : byte { ServiceUser = 0 }
	public enum DicomAbortReason : byte { NotSpecified = 0 }

	public sealed class DicomStatus : IEquatable<DicomStatus>
	{
		public static readonly DicomStatus Success = new DicomStatus(0x0000, "Success");
		public static readonly DicomStatus ProcessingFailure = new DicomStatus(0x0110, "Processing Failure");
		internal static readonly DicomStatus SOPClassNotSupported = new DicomStatus(0x0122, "SOP Class Not Supported");

		private DicomStatus(ushort code, string description) { Code = code; Description = description; }

		public ushort Code { get; }
		public string Description { get; }

		/// <summary>
		/// Knows three codes, and any other code becomes a new status described as Unknown Status;
		/// fo-dicom knows many more DICOM status codes.
		/// </summary>
		internal static DicomStatus FromCode(ushort code) =>
			new[] { Success, ProcessingFailure, SOPClassNotSupported }.FirstOrDefault(s => s.Code == code) ?? new DicomStatus(code, "Unknown Status");

		public bool Equals(DicomStatus? other) => other is not null && other.Code == Code;
		public override bool Equals(object? obj) => Equals(obj as DicomStatus);
		public override int GetHashCode() => Code;
		public static bool operator ==(DicomStatus? a, DicomStatus? b) => a is null ? b is null : a.Equals(b);
		public static bool operator !=(DicomStatus? a, DicomStatus? b) => !(a == b);
		public override string ToString() => Code == 0 ? Description : $"{Description} [0x{Code:X4}]";
	}

	public class DicomAssociation
	{
		internal DicomAssociation(string callingAE, string calledAE) { CallingAE = callingAE; CalledAE = calledAE; }

		public string CallingAE { get; }
		public string CalledAE { get; }
		public IList<DicomPresentationContext> PresentationContexts { get; } = new List<DicomPresentationContext>();
	}

	public class DicomPresentationContext
	{
		internal DicomPresentationContext(byte id, string abstractSyntax, string transferSyntax)
		{
			ID = id;
			AbstractSyntax = new DicomUID(abstractSyntax);
			TransferSyntax = transferSyntax;
		}

		public byte ID { get; }
		public DicomUID AbstractSyntax { get; }
		internal string TransferSyntax { get; }
		public DicomPresentationContextResult Result { get; private set; } = DicomPresentationContextResult.Proposed;

		public void SetResult(DicomPresentationContextResult result) => Result = result;
	}

	public abstract class DicomRequest
	{
		private static int _lastMessageId;

		protected DicomRequest() { MessageID = (ushort)Interlocked.Increment(ref _lastMessageId); }

		public ushort MessageID { get; internal set; }

		internal abstract Pdu RequestPdu { get; }
		internal abstract string SOPClassUID { get; }
		internal virtual string TransferSyntax => DicomUID.ImplicitVRLittleEndian;
		internal virtual void WriteBody(BinaryWriter writer) { }
		internal abstract void Respond(DicomStatus status);
	}

	public abstract class DicomResponse
	{
		protected DicomResponse(DicomRequest request, DicomStatus status) { RequestMessageID = request.MessageID; Status = status; }

		public ushort RequestMessageID { get; }
		public DicomStatus Status { get; }
	}

	public sealed class DicomCStoreRequest : DicomRequest
	{
		public delegate void ResponseDelegate(DicomCStoreRequest request, DicomCStoreResponse response);

		public DicomCStoreRequest(DicomFile file) { File = file; }

		public DicomFile File { get; }
		public ResponseDelegate? OnResponseReceived { get; set; }

		internal override Pdu RequestPdu => Pdu.CStoreRq;
		internal override string SOPClassUID => File.Dataset.GetSingleValueOrDefault(DicomTag.SOPClassUID, "");
		internal override string TransferSyntax => File.TransferSyntax;

		internal override void WriteBody(BinaryWriter writer)
		{
			using MemoryStream part10 = new MemoryStream();
			File.Save(part10);
			writer.Write((int)part10.Length);
			writer.Write(part10.ToArray());
		}

		internal override void Respond(DicomStatus status) => OnResponseReceived?.Invoke(this, new DicomCStoreResponse(this, status));
	}

	public sealed class DicomCStoreResponse : DicomResponse
	{
		public DicomCStoreResponse(DicomCStoreRequest request, DicomStatus status) : base(request, status) { }
	}

	public sealed class DicomCEchoRequest : DicomRequest
	{
		public delegate void ResponseDelegate(DicomCEchoRequest request, DicomCEchoResponse response);

		public ResponseDelegate? OnResponseReceived { get; set; }

		internal override Pdu RequestPdu => Pdu.CEchoRq;
		internal override string SOPClassUID => DicomUID.Verification;
		internal override void Respond(DicomStatus status) => OnResponseReceived?.Invoke(this, new DicomCEchoResponse(this, status));
	}

	public sealed class DicomCEchoResponse : DicomResponse
	{
		public DicomCEchoResponse(DicomCEchoRequest request, DicomStatus status) : base(request, status) { }
	}

	/// <summary>The message types of the stand-in's framing (not the PDU types of PS3.8).</summary>
	internal enum Pdu : byte { AssociateRq = 0x41, AssociateAc, AssociateRj, ReleaseRq, ReleaseRp, Abort, CStoreRq, CStoreRsp, CEchoRq, CEchoRsp }

	internal static class Framing
	{
		private const int MaxBody = 1 << 30;

		public static async Task WriteAsync(Stream stream, Pdu type, Action<BinaryWriter> body, CancellationToken cancellationToken)
		{
			using MemoryStream buffer = new MemoryStream();
			using (BinaryWriter writer = new BinaryWriter(buffer, Encoding.UTF8, true))
			{
				writer.Write((byte)type);
				writer.Write(0);
				body(writer);
			}
			byte[] frame = buffer.ToArray();
			BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(1), frame.Length - 5);
			await stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
			await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
		}

		/// <summary>The next frame, or null where the peer closed the connection before it.</summary>
		public static async Task<(Pdu Type, BinaryReader Body)?> ReadAsync(Stream stream, CancellationToken cancellationToken)
		{
			byte[] header = new byte[5];
			int read = await stream.ReadAtLeastAsync(header, header.Length, false, cancellationToken).ConfigureAwait(false);
			if (read == 0)
				return null;
			int length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(1));
			if (read < header.Length || length < 0 || length > MaxBody)
				throw new IOException("The peer does not speak the framing of the fo-dicom stand-in.");
			byte[] body = new byte[length];
			await stream.ReadExactlyAsync(body, cancellationToken).ConfigureAwait(false);
			return ((Pdu)header[0], new BinaryReader(new MemoryStream(body), Encoding.UTF8));
		}
	}
}
