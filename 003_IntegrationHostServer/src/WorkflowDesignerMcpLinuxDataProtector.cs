/*
 * Encrypts and decrypts MCP secret strings with AES-GCM under a process-wide lock. Each call reads
 * the protection mode from an environment variable and builds associated data from either the
 * Linux machine ID or a private installation identity file, plus the purpose and optionally the
 * user. It then reads a 32-byte key file named after the purpose. Protect may create missing
 * identity and key files, but only while no records or keys they would orphan exist; Unprotect
 * never creates them. Output is a mode prefix followed by Base64 of nonce, tag and ciphertext.
 */
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace IntegrationHost.Server;

/// <summary>
/// Protects MCP secrets on Linux with AES-GCM, using a key held in a private
/// file and the machine or container installation identity as associated data.
/// </summary>
internal sealed class WorkflowDesignerMcpLinuxDataProtector : IWorkflowDesignerMcpCredentialProtector, IWorkflowDesignerMcpSaveDispatchRecoveryProtector
{
    /// <summary>
    /// Each mode has its own prefix, and Unprotect accepts only the prefix of the mode currently
    /// configured.
    /// </summary>
    private const string Prefix = "linux-aesgcm-v1:";
    private const string ContainerPrefix = "linux-aesgcm-container-v1:";
    internal const string ProtectionModeEnvironmentVariable = "INTEGRATION_SOUP_MCP_PROTECTION_MODE";
    internal const string ContainerMode = "container-v1";
    internal const string InstallationIdentityFileName = "container-installation-id.v1";
    /// <summary>
    /// Static, so every instance in the process serialises key creation, key reads and
    /// cryptography.
    /// </summary>
    private static readonly object ProtectionGate = new();
    private readonly string purpose;
    private readonly bool userScoped;

    internal WorkflowDesignerMcpLinuxDataProtector(string purpose, bool userScoped)
    {
        // Purpose names the key file and enters the associated data, so each purpose has its own
        // key.
        if (purpose is not "ClientCredential" and not "SaveDispatchRecovery")
            throw new ArgumentException("Unsupported MCP protection purpose.");
        this.purpose = purpose;
        this.userScoped = userScoped;
    }

    public string Protect(string plaintext)
    {
        if (string.IsNullOrEmpty(plaintext))
            throw new ArgumentException("An MCP secret is required.");
        lock (ProtectionGate)
        {
            var containerMode = IsContainerMode();
            // The associated data is built before the key because in container mode it may create
            // the installation identity, and that creation is refused once the key directory holds
            // any entry, such as a freshly made key.
            var associatedData = AssociatedData(containerMode, allowCreate: true);
            var key = ReadKey(allowCreate: true);
            var payload = Encoding.UTF8.GetBytes(plaintext);
            try
            {
                // A fresh random 12-byte nonce gives different output on each call, even for the
                // same secret.
                var nonce = RandomNumberGenerator.GetBytes(12);
                var tag = new byte[16];
                var ciphertext = new byte[payload.Length];
                using var algorithm = new AesGcm(key, tagSizeInBytes: 16);
                algorithm.Encrypt(nonce, payload, ciphertext, tag, associatedData);
                // Layout is nonce (12 bytes), tag (16) and ciphertext; a 3-byte secret gives 31
                // bytes, or 44 Base64 characters after the prefix.
                return (containerMode ? ContainerPrefix : Prefix) + Convert.ToBase64String([.. nonce, .. tag, .. ciphertext]);
            }
            finally
            {
                // Clears the key and the UTF-8 copy of the secret whether encryption succeeds or
                // throws.
                CryptographicOperations.ZeroMemory(key);
                CryptographicOperations.ZeroMemory(payload);
            }
        }
    }

    public string Unprotect(string protectedPayload)
    {
        lock (ProtectionGate)
        {
            var containerMode = IsContainerMode();
            var expectedPrefix = containerMode ? ContainerPrefix : Prefix;
            // A record from the other mode is rejected rather than tried with that mode's
            // material.
            if (string.IsNullOrWhiteSpace(protectedPayload)
                || !protectedPayload.StartsWith(expectedPrefix, StringComparison.Ordinal))
                throw new CryptographicException("The MCP record does not match the configured Linux protection mode. Restore its original protected identity or explicitly re-enrol the connection.");

            var data = Convert.FromBase64String(protectedPayload[expectedPrefix.Length..]);
            // Offset 28 is where ciphertext starts; at least one ciphertext byte is required,
            // matching Protect's refusal of empty secrets.
            if (data.Length < 28 + 1)
                throw new CryptographicException("The protected MCP payload is incomplete.");
            var associatedData = AssociatedData(containerMode, allowCreate: false);
            var key = ReadKey(allowCreate: false);
            var plaintext = new byte[data.Length - 28];
            try
            {
                using var algorithm = new AesGcm(key, tagSizeInBytes: 16);
                // Decryption fails with a CryptographicException if the key, associated data,
                // nonce, tag or ciphertext differ from those used by Protect.
                algorithm.Decrypt(data.AsSpan(0, 12), data.AsSpan(28), data.AsSpan(12, 16), plaintext, associatedData);
                return Encoding.UTF8.GetString(plaintext);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(key);
                CryptographicOperations.ZeroMemory(plaintext);
            }
        }
    }

    /// <summary>
    /// Unset or empty means machine mode, exactly container-v1 (ordinal, case-sensitive) means
    /// container mode, and any other value throws.
    /// </summary>
    private static bool IsContainerMode()
    {
        var value = Environment.GetEnvironmentVariable(ProtectionModeEnvironmentVariable);
        if (string.IsNullOrEmpty(value))
            return false;
        if (string.Equals(value, ContainerMode, StringComparison.Ordinal))
            return true;
        throw new InvalidOperationException("The MCP protection mode is unsupported. No automatic machine/container fallback is permitted.");
    }

    private byte[] ReadKey(bool allowCreate)
    {
        return ReadPrivateMaterial(purpose + ".aes256.key", allowCreate, HasExistingProtectedRecords);
    }

    private byte[] ReadPrivateMaterial(string name, bool allowCreate, Func<bool> hasExistingProtectedMaterial)
    {
        if (!OperatingSystem.IsLinux())
            throw new PlatformNotSupportedException("Linux MCP protection requires Linux.");

        var root = WorkflowDesignerMcpStoragePlatform.GetLinuxRoot();
        var directory = Path.Combine(root, "Protection", "v1");
        using var directoryHandle = WorkflowDesignerMcpStoragePlatform.OpenLinuxPrivateDirectory(directory, false);
        SafeFileHandle keyHandle;
        try
        {
            // Only a failure with native error 2 while creation is allowed leads into generation;
            // every other failure propagates.
            keyHandle = directoryHandle.OpenPrivateFile(directory, name, create: false);
        }
        catch (System.ComponentModel.Win32Exception error) when (
            error.NativeErrorCode == 2 && allowCreate)
        {
            // New material while records or keys made with the old one still exist would leave
            // those unreadable, so that case throws.
            if (hasExistingProtectedMaterial())
                throw new CryptographicException("MCP protection material is missing while protected records or keys still exist. Restore the complete backup or explicitly re-enrol; it will not be regenerated.");

            // Write the complete key bytes to a temporary file in the private
            // directory first, then move it into place.
            var material = RandomNumberGenerator.GetBytes(32);
            var temporaryName = name + "." + Guid.NewGuid().ToString("N") + ".tmp";
            var temporaryPath = Path.Combine(directory, temporaryName);
            try
            {
                using (var temporaryHandle = directoryHandle.OpenPrivateFile(directory, temporaryName, create: true))
                using (var stream = new FileStream(temporaryHandle, FileAccess.Write))
                {
                    stream.Write(material);
                    stream.Flush(flushToDisk: true);
                }

                directoryHandle.VerifyHeldDirectories();
                try
                {
                    // The key appears under its final name only after all 32 bytes were written
                    // and flushed.
                    File.Move(temporaryPath, Path.Combine(directory, name));
                }
                catch (IOException) when (File.Exists(Path.Combine(directory, name)))
                {
                    // Another enrolment created the key concurrently. Never
                    // replace an existing key.
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(material);
                if (File.Exists(temporaryPath))
                {
                    directoryHandle.VerifyHeldDirectories();
                    File.Delete(temporaryPath);
                }
            }

            // Reopens by the final name, so the caller reads whichever key won a concurrent
            // creation.
            keyHandle = directoryHandle.OpenPrivateFile(directory, name, create: false);
        }

        using (keyHandle)
        using (var stream = new FileStream(keyHandle, FileAccess.Read))
        {
            var stat = LinuxMcpStorageNative.Info(keyHandle);
            // The file must hold exactly 32 bytes, whether an AES-256 key or an installation
            // identity; shorter or longer files throw.
            if (stat.Size != 32)
                throw new CryptographicException("The MCP protection material is incomplete or invalid.");
            var key = new byte[32];
            try
            {
                stream.ReadExactly(key);
                directoryHandle.VerifyHeldDirectories();
                return key;
            }
            catch
            {
                CryptographicOperations.ZeroMemory(key);
                throw;
            }
        }
    }

    private bool HasExistingProtectedRecords()
    {
        // userScoped selects which record directory is inspected: true checks credential records,
        // false checks save-dispatch recovery records.
        return HasProtectedRecords(userScoped);
    }

    private static bool HasProtectedRecords(bool credentials)
    {
        var root = WorkflowDesignerMcpStoragePlatform.GetLinuxRoot();
        // Any .json file counts as a credential record, while save-dispatch records must end in
        // .save-recovery.json.
        var recordDirectory = Path.Combine(root, credentials ? "Credentials" : "SaveDispatch", "v1");
        return Directory.Exists(recordDirectory)
            && Directory.EnumerateFiles(recordDirectory).Any(path => credentials
                ? path.EndsWith(".json", StringComparison.Ordinal)
                : path.EndsWith(".save-recovery.json", StringComparison.Ordinal));
    }

    private static bool HasAnyProtectedMaterial()
    {
        var root = WorkflowDesignerMcpStoragePlatform.GetLinuxRoot();
        // The installation identity serves both purposes, so any entry in the key directory or any
        // record of either kind blocks recreating it.
        var keyDirectory = Path.Combine(root, "Protection", "v1");
        return (Directory.Exists(keyDirectory) && Directory.EnumerateFileSystemEntries(keyDirectory).Any())
            || HasProtectedRecords(credentials: true)
            || HasProtectedRecords(credentials: false);
    }

    private byte[] AssociatedData(bool containerMode, bool allowCreate)
    {
        if (!OperatingSystem.IsLinux())
            throw new PlatformNotSupportedException("Linux MCP protection requires Linux.");

        if (containerMode)
        {
            var installation = ReadPrivateMaterial(InstallationIdentityFileName, allowCreate, HasAnyProtectedMaterial);
            try
            {
                // Binds the purpose, the 32-byte installation identity as 64 hex characters and,
                // when user-scoped, the current user; a mismatch in any part makes decryption
                // fail.
                return Encoding.UTF8.GetBytes(
                    $"DravaZo.WorkflowDesigner.MCP.{purpose}.linux.container.v1|"
                    + Convert.ToHexString(installation)
                    + (userScoped ? "|" + LinuxMcpStorageNative.User : ""));
            }
            finally
            {
                CryptographicOperations.ZeroMemory(installation);
            }
        }

        // /etc/machine-id must be exactly 32 hex characters after trimming; anything else throws.
        var machineIdentifier = File.ReadAllText("/etc/machine-id").Trim();
        if (machineIdentifier.Length != 32 || machineIdentifier.Any(character => !Uri.IsHexDigit(character)))
            throw new CryptographicException("A stable Linux machine identity is required for MCP protection.");
        return Encoding.UTF8.GetBytes(
            $"DravaZo.WorkflowDesigner.MCP.{purpose}.linux.v1|{machineIdentifier}"
            + (userScoped ? "|" + LinuxMcpStorageNative.User : ""));
    }
}
