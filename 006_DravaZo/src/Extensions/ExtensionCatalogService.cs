/*
 * Keeps one running generation per installed provider, starts missing or faulted ones when a type
 * is acquired or the catalog is read, and hands out reference-counted leases on them. A single
 * semaphore guards the generations and the retry table. LoadAsync runs under it on every
 * AcquireAsync and GetCatalog call, so providers start lazily there. A start builds a pipe or HTTP
 * transport, launches the provider process when the manifest names neither HTTP nor a pipe, and
 * checks every catalog declaration before keeping the generation. A provider that fails to start
 * is skipped for thirty seconds. A faulted generation is replaced on the next load, while existing
 * leases keep it alive until released.
 */
using System.Diagnostics;
using DravaZo.Integrations.ExtensionBridge;
using IntegrationHost.Types;
using Newtonsoft.Json.Linq;

namespace DravaZo.Extensions;

/// <summary>
/// Owns the installed extension providers: reads their manifests, starts (or joins) each provider,
/// asks it for the activities and transformers it declares, and leases the provider generation that
/// serves a type. A faulted generation is retired when its last lease ends; the next acquire starts a new one.
/// </summary>
public sealed class ExtensionCatalogService
{
    /// <summary>
    /// The most declarations accepted from one provider's catalog.
    /// </summary>
    private const int MaximumDeclarations = 1024;
    /// <summary>
    /// After a failed start, the provider is not tried again for this long, so repeated acquires do
    /// not relaunch a broken provider every time.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(30);

    private readonly IExtensionProviderRegistry registry;
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// The current generation per provider id. A replaced generation is removed from here but lives
    /// on while leases hold it.
    /// </summary>
    private readonly Dictionary<string, ProviderGeneration> generations = new(StringComparer.Ordinal);
    /// <summary>
    /// The earliest UTC time at which a provider that failed to start may be started again.
    /// </summary>
    private readonly Dictionary<string, DateTime> retryAfter = new(StringComparer.Ordinal);
    /// <summary>
    /// Read from the registry on the first load only.
    /// </summary>
    private IReadOnlyList<ExtensionProviderManifest>? manifests;

    private ExtensionCatalogService(IExtensionProviderRegistry registry)
    {
        this.registry = registry;
        // The host owns the providers it started: stop them and remove their pipe folders when it exits.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            // Waits at most two seconds for the gate; if it is not free by then, nothing is
            // retired.
            if (!gate.Wait(TimeSpan.FromSeconds(2))) return;
            // Retiring drops the catalog's reference, so generations without leases stop their
            // process and remove their pipe folder now.
            foreach (var generation in generations.Values) generation.Retire();
            generations.Clear();
            gate.Release();
        };
    }

    public static ExtensionCatalogService Instance { get; } = new(new InstalledExtensionProviderRegistry());

    /// <summary>
    /// Finds the single declaration of the given kind whose type name, or one of its legacy names,
    /// matches once assembly qualification is stripped. It returns a lease after adding one
    /// reference to that declaration's generation.
    /// </summary>
    public async Task<ExtensionProviderLease> AcquireAsync(string kind, string typeName, CancellationToken cancellationToken = default)
    {
        // Normalizing lets 'Ns.Type, Assembly' match a declaration of 'Ns.Type'.
        var name = NormalizeTypeName(typeName);
        if (name.Length == 0) throw new InvalidOperationException("The extension type name is empty.");
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await LoadAsync(cancellationToken).ConfigureAwait(false);
            // LoadAsync has just removed faulted generations, so a provider waiting out its retry
            // delay contributes no matches.
            var matches = generations.Values.SelectMany(generation => generation.Declarations
                .Where(item => item.Descriptor.Kind == kind && Names(item).Any(id => NormalizeTypeName(id) == name))
                .Select(item => (Generation: generation, item.Descriptor))).ToList();
            // Both zero and several matches fail, so an ambiguous type name is not resolved to one
            // provider by chance.
            if (matches.Count != 1)
                throw new InvalidOperationException(matches.Count == 0
                    ? $"No installed extension provider declares the {kind} '{typeName}'."
                    : $"More than one installed extension provider declares the {kind} '{typeName}'.");
            // The reference is added while the gate is held, so no load can retire the generation
            // between matching it and creating the lease.
            matches[0].Generation.AddReference();
            return new ExtensionProviderLease(matches[0].Generation, matches[0].Descriptor);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>The designer catalog of every declaration the running providers made.</summary>
    public WorkflowDesignerExtensionCatalog GetCatalog()
    {
        // Runs synchronously: it blocks on the gate and on LoadAsync, which may start providers.
        gate.Wait();
        try
        {
            LoadAsync(CancellationToken.None).GetAwaiter().GetResult();
            var activities = new List<WorkflowDesignerCustomExtensionItem>();
            var transformers = new List<WorkflowDesignerCustomExtensionItem>();
            // Faulted generations are left out. Each remaining declaration's raw JSON is converted
            // to a designer item and sorted by its kind.
            foreach (var generation in generations.Values.Where(generation => !generation.IsFaulted))
            {
                try
                {
                    var items = generation.Declarations.Select(item => (item.Descriptor.Kind,
                        Item: item.Json.ToObject<WorkflowDesignerCustomExtensionItem>()!)).ToList();
                    activities.AddRange(items.Where(item => item.Kind == "Activity").Select(item => item.Item));
                    transformers.AddRange(items.Where(item => item.Kind == "Transformer").Select(item => item.Item));
                }
                catch (Exception ex) when (ex is Newtonsoft.Json.JsonException or ArgumentException or FormatException)
                {
                    // A provider whose declarations cannot be converted is logged and skipped; the
                    // other providers' items still appear.
                    Log.Instance.Warn($"Extension provider '{generation.Manifest.ProviderId}' declarations could not be shown: {ex.Message}");
                }
            }
            return new WorkflowDesignerExtensionCatalog { CustomActivities = activities, CustomTransformers = transformers };
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Rejects null entries, blank names, names over 256 characters, names with control characters
    /// or '${', names repeated ignoring case, and more than 256 entries. The count is checked
    /// before adding, so the 257th entry fails.
    /// </summary>
    public static void ValidateNamedValues(IEnumerable<ExtensionNamedValue>? values)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var value in values ?? [])
        {
            if (value is null || string.IsNullOrWhiteSpace(value.Name) || value.Name.Length > 256 || names.Count >= 256 ||
                value.Name.Any(char.IsControl) || value.Name.Contains("${", StringComparison.Ordinal) || !names.Add(value.Name))
                throw new InvalidOperationException("The extension named values are invalid.");
        }
    }

    /// <summary>Checks a response envelope belongs to the request; a failed one becomes an <see cref="ExtensionInvocationException"/>.</summary>
    public static void ValidateResponse(ExtensionResponseEnvelope response, string requestId)
    {
        // Request ids must match exactly, so a reply that belongs to a different request is
        // refused.
        if (response is null || !string.Equals(response.RequestId, requestId, StringComparison.Ordinal))
            throw new InvalidDataException("The extension response does not match the request.");
        var payload = ExtensionBridgeJson.ParseObject(response.PayloadJson);
        // The payload schema is checked for failed responses as well as successful ones.
        ExtensionBridgeJson.ValidateSchema(payload);
        if (response.Success) return;
        // Takes a property only when it is a JSON string within the length limit; anything else
        // falls back to the default text below.
        static string? Text(JObject value, string name, int limit) =>
            value[name] is JValue { Type: JTokenType.String } text && ((string)text!).Length <= limit ? (string)text! : null;
        throw new ExtensionInvocationException(
            Text(payload, "Code", 64) ?? "ExtensionFailed",
            Text(payload, "ExecutionState", 64) ?? "Unknown",
            Text(payload, "Message", 4096) ?? "The extension reported a failure.");
    }

    /// <summary>A type name without its assembly qualification (the text after the first top-level comma).</summary>
    public static string NormalizeTypeName(string? typeName)
    {
        // Commas inside brackets belong to generic arguments and are skipped. 'List`1[[Ns.T,
        // Asm]], mscorlib' gives 'List`1[[Ns.T, Asm]]', 'Ns.Type, Asm' gives 'Ns.Type', and a
        // blank or null name gives an empty string.
        if (string.IsNullOrWhiteSpace(typeName)) return string.Empty;
        var depth = 0;
        for (var index = 0; index < typeName.Length; index++)
        {
            var character = typeName[index];
            if (character == '[') depth++;
            else if (character == ']') depth--;
            else if (character == ',' && depth == 0) return typeName[..index].Trim();
        }
        return typeName.Trim();
    }

    /// <summary>
    /// The declared type name followed by any legacy names; AcquireAsync tries them all.
    /// </summary>
    private static IEnumerable<string> Names((ExtensionDescriptor Descriptor, JObject Json) item) =>
        new[] { item.Descriptor.TypeName }.Concat(item.Descriptor.LegacyTypeNames ?? []);

    /// <summary>
    /// Runs with the gate held. It reads the manifests once, then for each provider keeps a healthy
    /// generation, retires a faulted one, and starts a new one unless its retry time is still
    /// ahead.
    /// </summary>
    private async Task LoadAsync(CancellationToken cancellationToken)
    {
        if (manifests is null)
        {
            var problems = new List<string>();
            manifests = registry.Read(problems);
            foreach (var problem in problems) Log.Instance.Warn(problem);
        }
        foreach (var manifest in manifests)
        {
            if (generations.TryGetValue(manifest.ProviderId, out var current))
            {
                if (!current.IsFaulted) continue;
                generations.Remove(manifest.ProviderId);
                current.Retire();
            }
            // The retry check comes after retiring, so a faulted provider inside its delay has no
            // generation at all until the delay ends.
            if (retryAfter.TryGetValue(manifest.ProviderId, out var after) && after > DateTime.UtcNow) continue;
            try
            {
                // Providers start one after another while the gate is held, so a slow start holds
                // up every other caller.
                generations[manifest.ProviderId] = await StartAsync(manifest, cancellationToken).ConfigureAwait(false);
                retryAfter.Remove(manifest.ProviderId);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                // Any failure other than the caller's cancellation sets the retry time; a
                // cancelled start propagates and sets none.
                retryAfter[manifest.ProviderId] = DateTime.UtcNow + RetryDelay;
                Log.Instance.Warn($"Extension provider '{manifest.ProviderId}' is unavailable: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Chooses a transport: Http uses the manifest's endpoint, a pipe name joins a running
    /// provider, and otherwise the host starts the provider on a new pipe. The generation then asks
    /// for the catalog; on any failure it is retired, which also ends the process and removes the
    /// folder.
    /// </summary>
    private static async Task<ProviderGeneration> StartAsync(ExtensionProviderManifest manifest, CancellationToken cancellationToken)
    {
        Process? process = null;
        string? directory = null;
        IExtensionBridgeTransport transport;
        if (manifest.Transport == "Http")
            transport = new ExtensionHttpTransport(manifest);
        else if (!string.IsNullOrEmpty(manifest.PipeName))
            transport = new ExtensionPipeTransport(manifest.PipeName, manifest.TimeoutSeconds, null);
        else
        {
            string pipeName;
            // Windows gets a random pipe name. Elsewhere the pipe is a socket file named 'bridge'
            // in a newly created private folder, and directory keeps that folder's path.
            if (OperatingSystem.IsWindows()) pipeName = "is-ext-" + Guid.NewGuid().ToString("N");
            else pipeName = Path.Combine(directory = ExtensionUnixFileTrust.CreatePrivatePipeDirectory(), "bridge");
            try
            {
                process = Process.Start(ExtensionProcessPlatform.CreateStartInfo(manifest, pipeName))
                    ?? throw new InvalidOperationException("The extension provider process did not start.");
            }
            catch
            {
                // The folder is removed here because no generation exists yet to remove it; on
                // Windows directory is still null.
                ExtensionUnixFileTrust.RemovePrivatePipeDirectory(directory);
                throw;
            }
            transport = new ExtensionPipeTransport(pipeName, manifest.TimeoutSeconds, process);
        }
        // From here the generation owns the transport, the process and the folder, and its
        // reference count starts at 1 for the catalog.
        var generation = new ProviderGeneration(manifest, transport, process, directory);
        try
        {
            var request = new ExtensionRequestEnvelope
            {
                RequestId = Guid.NewGuid().ToString("N"),
                Operation = "extension.catalog",
                PayloadJson = ExtensionBridgeJson.Serialize(new { SchemaVersion = 1, manifest.ProviderId, manifest.Revision })
            };
            // The manifest's message size limit applies to both the catalog request and its reply.
            var response = await transport.SendAsync(request, manifest.MaxMessageBytes, cancellationToken).ConfigureAwait(false);
            ValidateResponse(response, request.RequestId);
            // The response is checked for the request id and schema, then parsed again with the
            // size limit and read into the generation.
            ReadCatalog(generation, ExtensionBridgeJson.ParseObject(response.PayloadJson, manifest.MaxMessageBytes));
            return generation;
        }
        catch
        {
            generation.Retire();
            throw;
        }
    }

    private static void ReadCatalog(ProviderGeneration generation, JObject payload)
    {
        // ProviderVersion must be a JSON string; a number or a missing value becomes null and
        // fails the check below.
        var version = payload["ProviderVersion"] is JValue { Type: JTokenType.String } text ? (string)text! : null;
        // The reply must carry the manifest's provider id, a non-blank version of at most 256
        // characters, and an Extensions array of at most 1024 entries.
        if (payload.Value<string>("ProviderId") != generation.Manifest.ProviderId || string.IsNullOrWhiteSpace(version) ||
            version.Length > 256 || payload["Extensions"] is not JArray extensions || extensions.Count > MaximumDeclarations)
            throw new InvalidDataException("The extension provider returned an invalid catalog.");
        var declarations = new List<(ExtensionDescriptor Descriptor, JObject Json)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var token in extensions)
        {
            var json = token as JObject;
            var descriptor = json?.ToObject<ExtensionDescriptor>();
            // Each entry must be an object of kind Activity or Transformer, with a type name of at
            // most 1024 characters that is not empty after normalizing, at most 256 parameters,
            // and a kind plus normalized name not seen before. One bad entry rejects the whole
            // catalog.
            if (descriptor is null || descriptor.Kind is not ("Activity" or "Transformer") || descriptor.TypeName is null ||
                descriptor.TypeName.Length > 1024 || NormalizeTypeName(descriptor.TypeName).Length == 0 ||
                (descriptor.Parameters?.Count ?? 0) > 256 || !seen.Add(descriptor.Kind + "\n" + NormalizeTypeName(descriptor.TypeName)))
                throw new InvalidDataException("The extension provider returned an invalid extension declaration.");
            declarations.Add((descriptor, json!));
        }
        // The version and declarations are set only after every entry has passed.
        generation.ProviderVersion = version;
        generation.Declarations = declarations;
    }

    /// <summary>One start (or join) of a provider: its transport, process and declarations, shared by its leases.</summary>
    public sealed class ProviderGeneration
    {
        private readonly Process? process;
        private readonly string? pipeDirectory;
        /// <summary>
        /// Starts at 1 for the catalog's own reference, and each lease adds one.
        /// </summary>
        private int references = 1;
        /// <summary>
        /// Either 0 or 1. It is read with Volatile and set with Interlocked, so the Exited event's
        /// thread and callers see the same value.
        /// </summary>
        private int faulted;

        internal ProviderGeneration(ExtensionProviderManifest manifest, IExtensionBridgeTransport transport, Process? process, string? pipeDirectory)
        {
            Manifest = manifest;
            Transport = transport;
            this.process = process;
            this.pipeDirectory = pipeDirectory;
            // Only a started process marks the generation faulted when it exits; joined pipe and
            // HTTP providers are marked only through MarkFaulted.
            if (process is null) return;
            process.EnableRaisingEvents = true;
            process.Exited += (_, _) => MarkFaulted();
        }

        public ExtensionProviderManifest Manifest { get; }

        public string ProviderVersion { get; internal set; } = string.Empty;

        public IExtensionBridgeTransport Transport { get; }

        internal IReadOnlyList<(ExtensionDescriptor Descriptor, JObject Json)> Declarations { get; set; } = [];

        internal bool IsFaulted => Volatile.Read(ref faulted) != 0;

        public void MarkFaulted() => Interlocked.Exchange(ref faulted, 1);

        internal void AddReference() => Interlocked.Increment(ref references);

        /// <summary>Drops the catalog's own reference; the generation ends with its last lease.</summary>
        internal void Retire()
        {
            // Marking it faulted makes LoadAsync replace it, and releasing ends it at once if no
            // lease holds it.
            MarkFaulted();
            Release();
        }

        public void Release()
        {
            // Only the call that brings the count to zero cleans up; earlier releases return at
            // once.
            if (Interlocked.Decrement(ref references) != 0) return;
            Transport.Dispose();
            try
            {
                // Kills the whole process tree if it is still running, and ignores these errors
                // when the process is already gone or cannot be killed.
                if (process is { HasExited: false }) process.Kill(true);
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
            {
            }
            process?.Dispose();
            // pipeDirectory is null on Windows and for joined or HTTP providers.
            ExtensionUnixFileTrust.RemovePrivatePipeDirectory(pipeDirectory);
        }
    }
}
