/*
 * Finds installed extension providers, checks their manifests and builds the process launch for
 * local runners. On Windows, Read walks the subkeys of a fixed key in the 64-bit local-machine
 * registry view, where each subkey gives a manifest path; on other platforms it reads *.json files
 * from a configured directory. ReadManifest limits each manifest's size, checks its schema,
 * deserializes it, runs Validate and requires the provider id to match the registration name.
 * Failures for a single provider are added to the errors collection instead of being thrown, and
 * disabled manifests are dropped. ExtensionProcessPlatform supplies the executable rules that
 * Validate uses and turns a NamedPipe runner manifest into a ProcessStartInfo, with extra file
 * checks on non-Windows hosts.
 */
using Microsoft.Win32;
using System.Diagnostics;
using Newtonsoft.Json;
using DravaZo.Integrations.ExtensionBridge;

namespace DravaZo.Extensions
{
    internal static class ExtensionProcessPlatform
    {
        /// <summary>
        /// The path must be fully qualified, must not start with a double backslash and must
        /// contain no NUL. On Windows it must also end in .exe, compared case-insensitively; other
        /// platforms accept any extension. For example, "C:\x\run.exe" passes, while "run.exe" and
        /// "\\srv\run.exe" fail.
        /// </summary>
        internal static bool IsExecutablePath(string? path) => !string.IsNullOrWhiteSpace(path) && Path.IsPathFullyQualified(path) &&
            !path.StartsWith(@"\\", StringComparison.Ordinal) && path.IndexOf('\0') < 0 &&
            (!OperatingSystem.IsWindows() || string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// Only the file name is compared, so a dotnet host in any directory counts. The comparison
        /// ignores case on Windows and is ordinal elsewhere.
        /// </summary>
        private static bool IsDotnetHost(string path) => string.Equals(Path.GetFileName(path), OperatingSystem.IsWindows() ? "dotnet.exe" : "dotnet", OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

        /// <summary>
        /// These rules apply only when the executable is the dotnet host, and then its first
        /// argument must be an absolute, non-UNC .dll path with no NUL. Null or empty Arguments
        /// gives a null app and throws. Any other executable passes unchecked.
        /// </summary>
        internal static void ValidateManagedArguments(ExtensionProviderManifest manifest)
        {
            if (!IsDotnetHost(manifest.ExecutablePath)) return;
            var app = manifest.Arguments?.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(app) || !Path.IsPathFullyQualified(app) ||
                !string.Equals(Path.GetExtension(app), ".dll", StringComparison.OrdinalIgnoreCase) || app.IndexOf('\0') >= 0 ||
                app.StartsWith(@"\\", StringComparison.Ordinal))
                throw new InvalidDataException("A registered dotnet host requires an absolute application DLL as its first argument.");
        }

        internal static ProcessStartInfo CreateStartInfo(ExtensionProviderManifest manifest, string pipeName)
        {
            if (!IsExecutablePath(manifest.ExecutablePath))
                throw new InvalidDataException("An installed extension runner requires an absolute executable path.");
            ValidateManagedArguments(manifest);
            // For a dotnet-host manifest, the trust checks and the working directory use the
            // application DLL instead of the host.
            var executable = IsDotnetHost(manifest.ExecutablePath) ? manifest.Arguments![0] : manifest.ExecutablePath!;
            // On non-Windows hosts, the launched file, the resolved executable and every entry
            // under the executable's directory pass through ExtensionUnixFileTrust before launch.
            // None of these checks run on Windows.
            if (!OperatingSystem.IsWindows())
            {
                ExtensionUnixFileTrust.ValidatePath(manifest.ExecutablePath!, false, true);
                ExtensionUnixFileTrust.ValidatePath(executable, false, false);
                ValidateUnixBundle(Path.GetDirectoryName(executable)!);
            }
            // FileName remains the manifest's executable, which is the host for managed runners,
            // while the working directory follows the resolved executable.
            var startInfo = new ProcessStartInfo
            {
                FileName = manifest.ExecutablePath!, WorkingDirectory = Path.GetDirectoryName(executable),
                UseShellExecute = false, CreateNoWindow = true
            };
            if (OperatingSystem.IsWindows()) startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // Manifest arguments come first, in order, followed by the bridge switches. Validate
            // rejects manifest arguments that begin with --pipe-name, --parent-pid or
            // --bridge-version, so those values come only from here.
            foreach (var argument in manifest.Arguments ?? new List<string>()) startInfo.ArgumentList.Add(argument);
            startInfo.ArgumentList.Add("--server"); startInfo.ArgumentList.Add("--pipe-name"); startInfo.ArgumentList.Add(pipeName);
            startInfo.ArgumentList.Add("--parent-pid"); startInfo.ArgumentList.Add(Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            startInfo.ArgumentList.Add("--bridge-version"); startInfo.ArgumentList.Add(1.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return startInfo;
        }

        /// <summary>
        /// Walks the tree depth-first with an explicit stack, validating each directory when it is
        /// popped and each entry as it is enumerated. The counter covers the whole tree, so the
        /// 16385th entry anywhere throws.
        /// </summary>
        private static void ValidateUnixBundle(string directory)
        {
            var stack = new Stack<string>(); stack.Push(directory); var entries = 0;
            while (stack.Count > 0)
            {
                var current = stack.Pop(); ExtensionUnixFileTrust.ValidatePath(current, true, false);
                foreach (var entry in Directory.EnumerateFileSystemEntries(current))
                {
                    if (++entries > 16384) throw new InvalidDataException("The installed extension bundle exceeds its entry limit.");
                    // The attribute decides both how the entry is validated and whether it is
                    // pushed for descent.
                    var isDirectory = (File.GetAttributes(entry) & FileAttributes.Directory) != 0;
                    ExtensionUnixFileTrust.ValidatePath(entry, isDirectory, false);
                    if (isDirectory) stack.Push(entry);
                }
            }
        }
    }

    public sealed class InstalledExtensionProviderRegistry : IExtensionProviderRegistry
    {
        /// <summary>
        /// On non-Windows platforms the whole read goes to ReadUnixManifests. On Windows a missing
        /// registration key yields an empty list, and each subkey name is the provider id that the
        /// manifest must declare.
        /// </summary>
        public IReadOnlyList<ExtensionProviderManifest> Read(ICollection<string> errors)
        {
            var result = new List<ExtensionProviderManifest>();
            if (!OperatingSystem.IsWindows()) return ReadUnixManifests(errors);
            using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var registrations = localMachine.OpenSubKey(@"SOFTWARE\Landario\IntegrationSoup\ExtensionProviders", false);
            if (registrations is null) return result;
            foreach (var providerId in registrations.GetSubKeyNames())
            {
                try
                {
                    using var key = registrations.OpenSubKey(providerId, false);
                    // DoNotExpandEnvironmentNames keeps %VAR% text literal, so such a value fails
                    // ReadManifest's absolute-path check instead of being expanded.
                    var manifestPath = key?.GetValue("ManifestPath", null,
                        RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                    // A subkey with no ManifestPath gives a null path, which ReadManifest rejects
                    // with an InvalidOperationException caught below.
                    result.Add(ReadManifest(providerId, manifestPath));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or
                    InvalidOperationException or Newtonsoft.Json.JsonException or System.Text.Json.JsonException)
                {
                    // Only the provider id and the exception type name are recorded. Exception
                    // types not listed propagate and abort the whole read.
                    errors?.Add($"Extension provider '{providerId}' registration is invalid or unavailable ({ex.GetType().Name}).");
                }
            }
            // Disabled manifests are still read and validated before this filter, so an invalid
            // disabled registration still reports an error.
            return result.Where(static item => item.Enabled).ToList();
        }

        /// <summary>
        /// A missing directory yields an empty list with no error. A failure at the directory level
        /// is reported once, with its own message.
        /// </summary>
        private static IReadOnlyList<ExtensionProviderManifest> ReadUnixManifests(ICollection<string> errors)
        {
            var result = new List<ExtensionProviderManifest>();
            try
            {
                var directory = Functions.EnvironmentFunctions.ExtensionProviderDirectory;
                if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathFullyQualified(directory))
                    throw new InvalidOperationException("The extension registration directory must be absolute.");
                if (!Directory.Exists(directory)) return result;
                ExtensionUnixFileTrust.ValidatePath(directory, true, false);
                // Take(257) stops enumerating one file past the limit. Up to 256 files are
                // accepted; a 257th throws, which rejects every registration in the directory.
                var files = Directory.EnumerateFiles(directory, "*.json", SearchOption.TopDirectoryOnly).Take(257).ToArray();
                if (files.Length > 256) throw new InvalidOperationException("Too many installed extension registrations.");
                // Ordinal sorting gives an order that depends on neither enumeration nor culture.
                // The provider id is the file name without .json, so "my.provider.json" expects
                // "my.provider".
                foreach (var file in files.OrderBy(static item => item, StringComparer.Ordinal))
                {
                    var providerId = Path.GetFileNameWithoutExtension(file);
                    // The per-file message omits the file name and the id.
                    try { var manifest = ReadManifest(providerId, file); if (manifest.Enabled) result.Add(manifest); }
                    catch (Exception ex) when (IsRegistrationFailure(ex)) { errors?.Add($"An extension provider registration is invalid or unavailable ({ex.GetType().Name})."); }
                }
            }
            catch (Exception ex) when (IsRegistrationFailure(ex)) { errors?.Add($"The extension registration directory is unavailable ({ex.GetType().Name})."); }
            return result;
        }

        private static bool IsRegistrationFailure(Exception ex) => ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or
            PlatformNotSupportedException or Newtonsoft.Json.JsonException or System.Text.Json.JsonException;

        public static ExtensionProviderManifest ReadManifest(string providerId, string? path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
                throw new InvalidOperationException("An installed provider requires an absolute manifest path.");
            // Windows opens the file directly; other platforms go through
            // ExtensionUnixFileTrust.OpenManifest.
            using var stream = OperatingSystem.IsWindows() ? File.OpenRead(path) : ExtensionUnixFileTrust.OpenManifest(path);
            // This check rejects empty files and files over 64 KiB up front. The loop below still
            // checks the bytes actually read, because Length is only a snapshot.
            if (stream.Length <= 0 || stream.Length > 65536) throw new InvalidOperationException("Provider manifest exceeds its size limit.");
            using var bounded = new MemoryStream();
            var buffer = new byte[4096]; int read;
            // Each read asks for at most 65537 minus the bytes already buffered. With 65536 bytes
            // buffered, the next read asks for one byte, and if that byte arrives the length
            // becomes 65537 and the method throws.
            while ((read = stream.Read(buffer, 0, Math.Min(buffer.Length, 65537 - (int)bounded.Length))) > 0)
            {
                bounded.Write(buffer, 0, read);
                if (bounded.Length > 65536) throw new InvalidOperationException("Provider manifest exceeds its size limit.");
            }
            // A leading byte-order mark is trimmed after decoding. The schema is checked on the
            // parsed object before the typed deserialize runs.
            var json = ExtensionBridgeJson.Decode(bounded.ToArray(), 65536).TrimStart('\uFEFF');
            ExtensionBridgeJson.ValidateSchema(ExtensionBridgeJson.ParseObject(json, 65536));
            var manifest = ExtensionBridgeJson.Deserialize<ExtensionProviderManifest>(json, 268435456)
                ?? throw new InvalidOperationException("Provider manifest is empty.");
            Validate(manifest);
            // The check runs after Validate and rejects a manifest whose ProviderId differs from
            // its registry subkey or file name.
            if (!string.Equals(manifest.ProviderId, providerId, StringComparison.Ordinal))
                throw new InvalidOperationException("Provider identity does not match its installed registration.");
            return manifest;
        }

        /// <summary>
        /// allowHostCredential lets AuthHeaderName alone count as a credential. The id must be
        /// 1–160 characters of lowercase letters, digits, dots or hyphens and start with a letter
        /// or digit. The revision must be 1–256 characters, TimeoutSeconds 1–3600 and
        /// MaxMessageBytes 1 KiB–256 MiB.
        /// </summary>
        public static void Validate(ExtensionProviderManifest manifest, bool allowHostCredential = false)
        {
            if (manifest is null || manifest.SchemaVersion != 1 || string.IsNullOrWhiteSpace(manifest.ProviderId) ||
                manifest.ProviderId.Length > 160 || !System.Text.RegularExpressions.Regex.IsMatch(manifest.ProviderId, "^[a-z0-9][a-z0-9.-]*$", System.Text.RegularExpressions.RegexOptions.CultureInvariant) ||
                string.IsNullOrWhiteSpace(manifest.Revision) || manifest.Revision.Length > 256)
                throw new InvalidOperationException("Provider identity, revision or schema is invalid.");
            if (manifest.TimeoutSeconds is < 1 or > 3600 || manifest.MaxMessageBytes is < 1024 or > 256 * 1024 * 1024)
                throw new InvalidOperationException("Provider transport bounds are invalid.");
            // The Transport comparison is case-sensitive, so "namedpipe" falls through to the Http
            // branch and fails there.
            if (manifest.Transport == "NamedPipe")
            {
                // A manifest that names a pipe may carry no executable, endpoint or arguments. The
                // pipe name may be at most 180 characters of letters, digits, underscores, dots or
                // hyphens.
                if (!string.IsNullOrEmpty(manifest.PipeName))
                {
                    if (manifest.PipeName.Length > 180 || !System.Text.RegularExpressions.Regex.IsMatch(manifest.PipeName, "^[a-zA-Z0-9_.-]+$") ||
                        !string.IsNullOrEmpty(manifest.ExecutablePath) || !string.IsNullOrEmpty(manifest.Endpoint) || (manifest.Arguments?.Count ?? 0) != 0)
                        throw new InvalidOperationException("The local pipe connection is invalid.");
                    return;
                }
                // Without a pipe name the manifest needs a valid executable and no endpoint, and
                // may have at most 32 arguments. Each argument must be non-null, at most 4096
                // characters long and must not start with a reserved bridge switch, compared
                // case-insensitively.
                if (!ExtensionProcessPlatform.IsExecutablePath(manifest.ExecutablePath) || !string.IsNullOrEmpty(manifest.Endpoint) ||
                    (manifest.Arguments?.Count ?? 0) > 32 || manifest.Arguments?.Any(argument => argument is null || argument.Length > 4096 ||
                        argument.StartsWith("--pipe-name", StringComparison.OrdinalIgnoreCase) ||
                        argument.StartsWith("--parent-pid", StringComparison.OrdinalIgnoreCase) ||
                        argument.StartsWith("--bridge-version", StringComparison.OrdinalIgnoreCase)) == true)
                    throw new InvalidOperationException("Local provider activation is invalid.");
                ExtensionProcessPlatform.ValidateManagedArguments(manifest);
                return;
            }
            // The Http branch needs an absolute URI without user info, query or fragment, and the
            // manifest must set neither an executable nor a pipe name.
            if (manifest.Transport != "Http" || !Uri.TryCreate(manifest.Endpoint, UriKind.Absolute, out var endpoint) ||
                !string.IsNullOrEmpty(endpoint.UserInfo) || !string.IsNullOrEmpty(endpoint.Fragment) || !string.IsNullOrEmpty(endpoint.Query) ||
                !string.IsNullOrEmpty(manifest.ExecutablePath) || !string.IsNullOrEmpty(manifest.PipeName))
                throw new InvalidOperationException("Provider transport endpoint is invalid.");
            // Only IP literals count as loopback, with the brackets of an IPv6 host such as [::1]
            // stripped first. A host name such as localhost is not loopback here.
            var loopback = System.Net.IPAddress.TryParse(endpoint.Host.Trim('[', ']'), out var ipAddress) && System.Net.IPAddress.IsLoopback(ipAddress);
            if (endpoint.Scheme != Uri.UriSchemeHttps && !(endpoint.Scheme == Uri.UriSchemeHttp && loopback))
                throw new InvalidOperationException("Remote extension providers require HTTPS.");
            // A non-loopback endpoint needs a credential. With a credential, the header must be
            // exactly Authorization or x-functions-key; without one, no header name may be set, so
            // a loopback endpoint with neither passes.
            var hasCredential = !string.IsNullOrWhiteSpace(manifest.CredentialEnvironmentVariable) ||
                (allowHostCredential && !string.IsNullOrEmpty(manifest.AuthHeaderName));
            if (!hasCredential && !loopback) throw new InvalidOperationException("Remote extension provider authentication is required.");
            if ((hasCredential && manifest.AuthHeaderName is not ("Authorization" or "x-functions-key")) ||
                (!hasCredential && !string.IsNullOrEmpty(manifest.AuthHeaderName)))
                throw new InvalidOperationException("Provider authentication configuration is invalid.");
        }
    }
}
