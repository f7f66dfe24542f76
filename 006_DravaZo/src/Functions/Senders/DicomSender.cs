/*
 * Sends a DICOM message to a remote node as a single C-STORE request and records the result. The
 * workflow message must be a DicomMessage with non-empty bytes. Those bytes are parsed into a
 * DICOM file, queued on a client and sent synchronously, and only a Success status from the remote
 * side counts as delivery. On success the activity's response becomes a text message describing
 * the status, and any failure is passed to Errored.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using FellowOakDicom;
using FellowOakDicom.Network;
using FellowOakDicom.Network.Client;
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.Senders;
using DravaZo.MessageLog;
using DravaZo.Execution;

namespace DravaZo.Functions.Senders
{
	public class DicomSender : Sender
	{
		public IDicomSenderSetting Setting
		{
			get
			{
				return (IDicomSenderSetting)baseSetting;
			}
		}

		protected override void FunctionSendCore(WorkflowInstance workflowInstance, WorkflowExecutionTraceContext traceContext, WorkflowRuntimeExecutionRequest executionRequest)
		{
			var message = workflowInstance.Message;
			string logMessage = message?.Text;

			MessageLogger.Instance.AddMessage(new MessageEvent(
				logMessage,
				workflowInstance,
				Setting.Id,
				LogItemStatus.Processing,
				LogItemDataType.Sent));

			try
			{
				var dicomMessage = message as DicomMessage;
				if (dicomMessage == null)
				{
					throw new InvalidOperationException("The message passed to the DICOM Sender is not a DicomMessage object. This indicates a workflow configuration error.");
				}

				byte[] dicomBytes = dicomMessage.DicomBytes;
				if (dicomBytes == null || dicomBytes.Length == 0)
				{
					throw new InvalidDataException("The DICOM message contains no data to send.");
				}

				FellowOakDicomBootstrap.EnsureInitialized();
				DicomCStoreRequest request;
				using (var ms = new MemoryStream(dicomBytes))
				{
					// ReadAll loads the whole dataset while the stream is open, so the request no
					// longer needs the memory stream that is disposed right after.
					request = new DicomCStoreRequest(DicomFile.Open(ms, FileReadOption.ReadAll));
				}

				DicomStatus responseStatus = null;

				// The boolean argument turns TLS off for this association.
				var client = DicomClientFactory.Create(Setting.RemoteHost, Setting.RemotePort, false, Setting.OurAET, Setting.RemoteAET);

				// The handler has to be attached before SendAsync to capture the status. The
				// status stays null if no response arrives, and is then reported as "No Response".
				request.OnResponseReceived += (req, res) =>
				{
					responseStatus = res.Status;
				};

				client.AddRequestAsync(request).GetAwaiter().GetResult();
				client.SendAsync().GetAwaiter().GetResult();

				if (responseStatus == null || responseStatus != DicomStatus.Success)
				{
					throw new Exception($"Failed to send DICOM file. The remote host returned status: '{responseStatus?.ToString() ?? "No Response"}'");
				}

				string resultMessage = $"DICOM C-STORE operation completed successfully with status: {responseStatus}";
				var responseMessage = FunctionHelpers.GetFunctionMessage(resultMessage, MessageTypes.Text);
				((ActivityInstance)workflowInstance.CurrentActivityInstance).ResponseMessage = responseMessage;

				MessageLogger.Instance.AddMessage(new MessageEvent(resultMessage, workflowInstance, Setting.Id, LogItemStatus.Completed, LogItemDataType.Response));
			}
			catch (Exception ex)
			{
				Errored(workflowInstance, ex);
			}
		}
	}
}
