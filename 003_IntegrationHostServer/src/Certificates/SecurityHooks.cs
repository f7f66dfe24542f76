/*
 * The hooks through which the host's certificate management reaches the TLS code of listeners,
 * receivers and senders: which certificate the default receiver presents, how a managed
 * certificate reference ("soup-managed:server" / "soup-managed:client") resolves, how an imported
 * certificate is found and presented with its issuing authorities, and which evaluator decides
 * outbound trust. Each hook is a process-wide delegate the certificate service sets and clears.
 */
using System.Net;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using IntegrationHost.Certificates.Trust;

namespace DravaZo.Security;

internal enum ManagedCertificateReferenceUsage
{
    None,
    ReceiverServer,
    HttpClient
}

/// <summary>Certificate settings that name a host managed certificate instead of a thumbprint.</summary>
internal static class ManagedCertificateReferences
{
    internal const string Server = "soup-managed:server";
    internal const string Client = "soup-managed:client";

    /// <summary>Resolves a reference to the certificate it stands for now, or null.</summary>
    internal static Func<string, X509Certificate2?> Resolver { get; set; } = _ => null;

    internal static bool IsReference(string? value) => UsageOf(value) != ManagedCertificateReferenceUsage.None;

    internal static ManagedCertificateReferenceUsage UsageOf(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        Server => ManagedCertificateReferenceUsage.ReceiverServer,
        Client => ManagedCertificateReferenceUsage.HttpClient,
        _ => ManagedCertificateReferenceUsage.None
    };
}

/// <summary>The host's server certificate hooks for receivers.</summary>
internal static class HostServerCertificates
{
    /// <summary>The certificate receivers set to the default certificate present, or null when there is none to present.</summary>
    internal static Func<X509Certificate2?> DefaultReceiverCertificate { get; set; } = () => null;

    /// <summary>Registers a receiver listener (address, port, description) so its certificate is checked live; dispose to unregister.</summary>
    internal static Func<IPAddress, int, string, IDisposable>? RegisterDefaultReceiverListener { get; set; }

    /// <summary>The thumbprint of the managed HTTP.sys binding for a URL prefix and workflow, when bindings are managed.</summary>
    internal static Func<string, Guid, string>? AcquireHttpSysBinding { get; set; }

    /// <summary>Records that an existing HTTP.sys binding (prefix, workflow, thumbprint) was verified, so it can be adopted.</summary>
    internal static Action<string, Guid, string>? ConfirmExistingHttpSysBinding { get; set; }
}

/// <summary>Imported organisation certificates, found by thumbprint.</summary>
internal static class ProtectedCertificateLookup
{
    internal static Func<string, X509Certificate2?>? Resolver { get; set; }

    /// <summary>Why the imported certificate must not be used for the usage, or null when it may.</summary>
    internal static Func<string, ManagedCertificateReferenceUsage, string?>? UsageProblem { get; set; }

    /// <summary>The certificate with the authorities it is sent with.</summary>
    internal static Func<X509Certificate2, SslStreamCertificateContext?>? Presentation { get; set; }
}

internal sealed record OutboundTlsObservation(TlsTrustDecision Decision, Guid WorkflowId);

/// <summary>The outbound TLS trust in force.</summary>
internal static class OutboundTlsTrust
{
    internal static TlsTrustEvaluator Evaluator { get; set; } = TlsTrustEvaluator.Platform;

    /// <summary>Hears every decision with the workflow that connected.</summary>
    internal static Action<OutboundTlsObservation>? Observe { get; set; }
}

/// <summary>Presents a listener's certificate with its issuing authorities.</summary>
internal static class ListenerCertificatePresentation
{
    private static readonly ConditionalWeakTable<X509Certificate2, SslStreamCertificateContext> Contexts = new();

    /// <summary>
    /// Sets the certificate for this handshake; without one the handshake is refused, because presenting another
    /// certificate would hide the problem.
    /// </summary>
    internal static void Apply(SslServerAuthenticationOptions options, Func<X509Certificate2?> certificate, Func<X509Certificate2, SslStreamCertificateContext?> presentation)
    {
        X509Certificate2 current = certificate() ?? throw new System.Security.Authentication.AuthenticationException("No host certificate is available for this listener.");
        options.ServerCertificate = null;
        options.ServerCertificateContext = Contexts.GetValue(current, key => presentation(key) ?? SslStreamCertificateContext.Create(key, null, offline: true));
    }
}

/// <summary>Certificate client thumbprint lists as configured on receivers.</summary>
internal static class ClientCertificateThumbprints
{
    /// <summary>The complete SHA-1 (40) or SHA-256 (64 hex digit) thumbprints of a list separated by commas, semicolons or lines.</summary>
    internal static IReadOnlyList<string> Parse(string configured)
        => [.. configured.Split([',', ';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(entry => new string(entry.Where(character => !char.IsWhiteSpace(character) && character != ':').ToArray()).ToUpperInvariant())
            .Where(entry => entry.Length is 40 or 64 && entry.All(Uri.IsHexDigit)).Distinct()];
}

/// <summary>Public copies of the authority's certificate and revocation list.</summary>
internal static class PublicCertificateFile
{
    internal static void Write(string path, byte[] content)
    {
        if (File.Exists(path) && new FileInfo(path).LinkTarget != null) throw new IOException(path + " is a link.");
        string temporary = path + ".tmp";
        File.WriteAllBytes(temporary, content);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(temporary, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
        File.Move(temporary, path, true);
    }
}
