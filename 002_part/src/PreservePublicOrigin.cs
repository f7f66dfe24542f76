using Yarp.ReverseProxy.Forwarder;

/// <summary>
/// Forwards a request to the backend with the Host the browser used on the public port, so the
/// backend's same-origin checks (Origin against Request.Scheme://Request.Host) see the public
/// origin rather than the backend's own port.
/// </summary>
internal sealed class PreservePublicOrigin : HttpTransformer
{
    public override async ValueTask TransformRequestAsync(HttpContext context, HttpRequestMessage request, string destinationPrefix, CancellationToken cancellationToken)
    {
        await base.TransformRequestAsync(context, request, destinationPrefix, cancellationToken);
        request.Headers.Host = context.Request.Host.Value;
    }
}
