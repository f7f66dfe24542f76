/*
 * Holds one provider generation for one extension descriptor and sends designer-update and invoke
 * requests over that generation's transport. Each call counts itself in activeCalls under
 * invocationGate. Dispose marks the lease disposed, and generation.Release runs exactly once: in
 * Dispose if nothing is in flight, otherwise in whichever call finishes last. Calls started after
 * Dispose throw ObjectDisposedException. Certain "Unavailable" and session errors mark the
 * generation faulted before being rethrown.
 */
using System.Globalization;
using DravaZo.Integrations.ExtensionBridge;

namespace DravaZo.Extensions;

public sealed class ExtensionProviderLease : IDisposable
{
    private readonly ExtensionCatalogService.ProviderGeneration generation;
    /// <summary>
    /// disposed, released and activeCalls are read and written only under invocationGate, and
    /// released keeps Release from running twice.
    /// </summary>
    private bool disposed;
    private bool released;
    private int activeCalls;
    private readonly object invocationGate = new();
    /// <summary>
    /// Created once per lease and stamped on every invoke, so all calls through the same lease
    /// share one session.
    /// </summary>
    public string SessionId { get; } = Guid.NewGuid().ToString("N");
    internal ExtensionProviderLease(ExtensionCatalogService.ProviderGeneration generation, ExtensionDescriptor descriptor)
    {
        this.generation = generation;
        Descriptor = descriptor;
    }

    public ExtensionDescriptor Descriptor { get; }

    public async Task<ExtensionDesignerResult> UpdateDesignerAsync(
        ExtensionDesignerRequest payload,
        CancellationToken cancellationToken)
    {
        // The disposed check and the increment share one lock, so Dispose cannot release the
        // generation while this call is running.
        lock (invocationGate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            activeCalls++;
        }
        try
        {
            // Every mismatch gets the same refresh message, for example a payload built against an
            // older provider version.
            if (payload is null || payload.SchemaVersion != 1 ||
                Descriptor.Designer is null ||
                payload.ProviderId != generation.Manifest.ProviderId ||
                payload.ProviderVersion != generation.ProviderVersion ||
                payload.Kind != Descriptor.Kind || payload.TypeName != Descriptor.TypeName ||
                payload.Revision < 0)
            {
                throw new InvalidOperationException("Refresh the extension declaration before updating its fields.");
            }
            var parameters = Descriptor.Parameters ?? new List<ExtensionParameter>();
            var values = payload.Parameters ?? new List<ExtensionNamedValue>();
            // Rejects more than 256 values or more than 1 MiB of total characters. The lengths are
            // summed as long so that large inputs cannot overflow int.
            if (values.Count > 256 || values.Sum(v => (long)(v?.Value?.Length ?? 0)) > 1024 * 1024)
                throw new InvalidOperationException("The extension field values exceed their bounds.");
            ExtensionCatalogService.ValidateNamedValues(values);
            // Names must match a declared parameter exactly, with an ordinal comparison.
            if (values.Any(v => !parameters.Any(p => p.Name == v.Name)))
                throw new InvalidOperationException("Only declared extension parameters can be submitted.");
            // Three events are accepted: FieldChanged on a declared parameter, Initialize with no
            // control name, and Action with a declared action id. The first two also require the
            // descriptor's FieldChanges opt-in, while actions do not.
            bool parameterChanged = payload.EventType == "FieldChanged" &&
                parameters.Any(p => p.Name == payload.ControlName);
            bool initialize = payload.EventType == "Initialize" && string.IsNullOrEmpty(payload.ControlName);
            bool action = payload.EventType == "Action" &&
                Descriptor.Designer.Actions?.Any(a => a.Id == payload.ControlName) == true;
            if (!action && !((parameterChanged || initialize) && Descriptor.Designer.FieldChanges))
                throw new InvalidOperationException("This extension has not opted in to that designer event.");
            // The deadline is capped at 15 seconds, so a manifest timeout of 30 gives now plus 15
            // and a timeout of 5 gives now plus 5.
            payload.DeadlineUtc = DateTime.UtcNow.AddSeconds(Math.Min(15, generation.Manifest.TimeoutSeconds)).ToString("O", CultureInfo.InvariantCulture);
            var request = new ExtensionRequestEnvelope
            {
                RequestId = Guid.NewGuid().ToString("N"),
                Operation = "extension.designer",
                PayloadJson = ExtensionBridgeJson.Serialize(payload)
            };
            // The response size limit is the smaller of the manifest limit and 2 MiB.
            var response = await generation.Transport.SendAsync(request, Math.Min(generation.Manifest.MaxMessageBytes, 2 * 1024 * 1024), cancellationToken).ConfigureAwait(false);
            ExtensionCatalogService.ValidateResponse(response, request.RequestId);
            var result = ExtensionBridgeJson.Deserialize<ExtensionDesignerResult>(response.PayloadJson, 256 * 1024 * 1024);
            // The result must echo the request's revision, so a reply meant for a different
            // revision is rejected.
            if (result is null || result.SchemaVersion != 1 || result.Revision != payload.Revision || result.Fields is null || result.Fields.Count > 256)
                throw new InvalidOperationException("Invalid extension designer response.");
            // Each returned field must name a declared parameter, appear only once under an
            // ordinal comparison, and stay within the size bounds.
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var field in result.Fields)
                if (field is null || !parameters.Any(p=>p.Name==field.Name) || !names.Add(field.Name) ||
                    (field.Value?.Length ?? 0) > 1024*1024 || (field.ValidationMessage?.Length ?? 0) > 4096 ||
                    (field.Options?.Count ?? 0) > 256 || field.Options?.Any(o => o is null || o.Length > 4096) == true)
                    throw new InvalidOperationException("The extension returned an invalid field update.");
            return result;
        }
        catch (ExtensionBridgeTransportException ex) when (ex.Code == "Unavailable")
        {
            // Only a transport code of "Unavailable" faults the generation. Other exceptions
            // propagate without faulting it.
            generation.MarkFaulted();
            throw;
        }
        finally
        {
            // The release decision is made under the lock, while Release itself runs outside it.
            bool release;
            lock (invocationGate)
            {
                activeCalls--;
                release = disposed && activeCalls == 0 && !released;
                if (release) released = true;
            }
            if (release) generation.Release();
        }
    }

    public async Task<ExtensionInvokeResult> InvokeAsync(
        ExtensionInvokeRequest payload,
        CancellationToken cancellationToken = default,
        int? timeoutSeconds = null)
    {
        lock (invocationGate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            activeCalls++;
        }
        try
        {
            ArgumentNullException.ThrowIfNull(payload);
            // Identity fields are overwritten from the lease, so any values the caller set there
            // are ignored.
            payload.ProviderId = generation.Manifest.ProviderId;
            payload.TypeName = Descriptor.TypeName;
            payload.Kind = Descriptor.Kind;
            payload.SessionId = SessionId;
            if (payload.Phase == "Process" || payload.Phase == "Transform")
            {
                var input = payload.Parameters ?? new();
                ExtensionCatalogService.ValidateNamedValues(input);
                // The parameters are rebuilt from the declared list. A declared parameter is sent
                // if the caller supplied it, matched without regard to case, or if it has a
                // default, and the caller's entry wins even when its value is null. Undeclared
                // values are dropped and names take the declared casing, so caller "path"="b" with
                // declared "Path" defaulting to "a" sends Path="b".
                payload.Parameters = (Descriptor.Parameters ?? new())
                    .Where(parameter => parameter.DefaultValue is not null ||
                        input.Any(value => string.Equals(value.Name, parameter.Name, StringComparison.OrdinalIgnoreCase)))
                    .Select(parameter =>
                    {
                        var value = input.FirstOrDefault(value => string.Equals(value.Name, parameter.Name, StringComparison.OrdinalIgnoreCase));
                        var resolved = value is not null ? value.Value : parameter.DefaultValue;
                        return new ExtensionNamedValue { Name = parameter.Name, Value = resolved };
                    }).ToList();
            }
            // The caller's timeout can only shorten the deadline: with a manifest timeout of 30,
            // passing 60 gives 30 and passing 10 gives 10.
            payload.DeadlineUtc = DateTime.UtcNow.AddSeconds(Math.Min(
                timeoutSeconds ?? generation.Manifest.TimeoutSeconds,
                generation.Manifest.TimeoutSeconds)).ToString("O", CultureInfo.InvariantCulture);
            var request = new ExtensionRequestEnvelope
            {
                RequestId = Guid.NewGuid().ToString("N"),
                Operation = "extension.invoke",
                PayloadJson = ExtensionBridgeJson.Serialize(payload)
            };
            var response = await generation.Transport.SendAsync(
                request,
                generation.Manifest.MaxMessageBytes,
                cancellationToken).ConfigureAwait(false);
            ExtensionCatalogService.ValidateResponse(response, request.RequestId);
            var result = ExtensionBridgeJson.Deserialize<ExtensionInvokeResult>(response.PayloadJson, 256 * 1024 * 1024);
            if (result is null || result.SchemaVersion != 1)
                throw new ExtensionInvocationException(
                    "InvalidRequest",
                    "Unknown",
                    "Unsupported extension result version.");
            return result;
        }
        catch (ExtensionBridgeTransportException ex) when (ex.Code == "Unavailable")
        {
            generation.MarkFaulted();
            throw;
        }
        catch (ExtensionInvocationException ex) when (
            ex.Code == "Unavailable" ||
            ex.Code == "UnknownSession" ||
            ex.Code == "UnknownExtension" ||
            ex.Code == "VersionUnsupported")
        {
            // These error codes mean the provider lost the session or cannot serve the extension,
            // so the generation is faulted before the exception is rethrown.
            generation.MarkFaulted();
            throw;
        }
        finally
        {
            bool release;
            lock (invocationGate)
            {
                activeCalls--;
                release = disposed && activeCalls == 0 && !released;
                if (release) released = true;
            }
            if (release) generation.Release();
        }
    }
    /// <summary>
    /// Calling Dispose more than once is harmless. If calls are still in flight, the last one to
    /// finish performs the release.
    /// </summary>
    public void Dispose()
    {
        bool release;
        lock (invocationGate)
        {
            disposed = true;
            release = activeCalls == 0 && !released;
            if (release) released = true;
        }
        if (release) generation.Release();
    }
}
