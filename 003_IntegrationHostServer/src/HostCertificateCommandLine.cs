/*
 * Detects certificate lifecycle commands in the process arguments and hands them to
 * CertificateCommandLine.Run. Run also receives the security directory, a password reader and the
 * upgrade-input builder. The builder is passed as a method group, so it is not evaluated here.
 * Upgrade inputs come from function settings paths, trimmed text files in the shared settings
 * folder and, on Windows only, the local machine personal store.
 */
namespace IntegrationHost.Server;

using DravaZo.Functions;
using DravaZo.Security;
using IntegrationHost.Certificates.Lifecycle;
using IntegrationHost.Certificates.Lifecycle.Migration;
using System;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;

/// <summary>Host dispatch for certificate lifecycle commands.</summary>
public static class HostCertificateCommandLine
{
    /// <summary>The typo-safe reporting-only upgrade command.</summary>
    public const string UpgradeAssessmentVerb = "--assess-certificate-upgrade";

    private static string ReadSecret(TextWriter output)
    {
        // With redirected input, the first line is the password, and end of input gives an empty
        // string rather than null.
        if (Console.IsInputRedirected) return Console.In.ReadLine() ?? string.Empty;
        output.Write("Recovery package password: ");
        var secret = new System.Text.StringBuilder();
        while (true)
        {
            // Intercepting keeps keystrokes off the screen. Backspace removes the last character,
            // control characters are dropped and Enter ends input.
            var key = Console.ReadKey(intercept: true);
            if (key.Key == ConsoleKey.Enter) { output.WriteLine(); return secret.ToString(); }
            if (key.Key == ConsoleKey.Backspace) { if (secret.Length > 0) secret.Length--; continue; }
            if (!char.IsControl(key.KeyChar)) secret.Append(key.KeyChar);
        }
    }

    /// <summary>Runs certificate lifecycle commands before either external host can bind.</summary>
    public static bool TryRun(string[] args, TextWriter output, out int exitCode)
    {
        exitCode = 0;
        // When no command is present, exitCode stays 0 and the caller continues normal startup.
        if (!CertificateCommandLine.IsCommand(args)) return false;
        exitCode = CertificateCommandLine.Run(
            args,
            AdminSecurityService.SecurityDirectoryPath,
            HostUpgradeInputs,
            () => ReadSecret(output),
            output);
        return true;
    }

    private static CertificateUpgradeInputs HostUpgradeInputs()
    {
        var sharedSettings = Path.Combine(EnvironmentFunctions.Instance.ProgramDataPath, "Landario", "SharedSettings");
        return new CertificateUpgradeInputs
        {
            FunctionSettingsPath = FunctionSettings.FunctionSettingsFilePath("DravaZoIntegrationServer"),
            WorkflowsDirectory = FunctionSettings.WorkflowsDirectory("DravaZoIntegrationServer"),
            HostUrl = ReadSharedSetting(sharedSettings, "HostUrl"),
            LegacyDefaultThumbprint = ReadSharedSetting(sharedSettings, "DefaultSSLCertificateThumbprint"),
            FindMachineCertificate = OperatingSystem.IsWindows() ? FindMachineCertificate : null,
            CountClientThumbprints = configured =>
            {
                // Counts raw non-blank entries alongside the parsed count so both can be compared.
                // For example, "AA,,BB; " splits into "AA", "BB" and " ", giving supplied 2.
                var supplied = configured.Split([',', ';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                    .Count(entry => !string.IsNullOrWhiteSpace(entry));
                return (supplied, ClientCertificateThumbprints.Parse(configured).Count);
            }
        };
    }

    private static string? ReadSharedSetting(string directory, string name)
    {
        try
        {
            // A missing file or directory yields null, and other I/O errors propagate.
            return File.ReadAllText(Path.Combine(directory, name + ".txt")).Trim();
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    private static X509Certificate2? FindMachineCertificate(string thumbprint)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        // OpenExistingOnly makes opening fail rather than create a missing store.
        store.Open(OpenFlags.OpenExistingOnly);
        var found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
        // Loads a separate certificate from the raw bytes so every store match can be disposed in
        // finally, and the caller owns the result.
        try { return found.Count == 0 ? null : X509CertificateLoader.LoadCertificate(found[0].RawData); }
        finally { foreach (var certificate in found) certificate.Dispose(); }
    }
}
