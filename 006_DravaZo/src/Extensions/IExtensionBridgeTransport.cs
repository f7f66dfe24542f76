/*
 * Sends extension request envelopes with a byte limit, and cancels an earlier request by its id
 * and session, both asynchronously; instances are disposable.
 */
using DravaZo.Integrations.ExtensionBridge;

namespace DravaZo.Extensions;

public interface IExtensionBridgeTransport : IDisposable
{
    Task<ExtensionResponseEnvelope> SendAsync(
        ExtensionRequestEnvelope request,
        int maximumBytes,
        CancellationToken cancellationToken);

    Task<ExtensionResponseEnvelope> CancelAsync(
        string targetRequestId,
        string sessionId,
        CancellationToken cancellationToken);
}
