/*
 * The upgrade to managed certificates, seen from the command line. --assess-certificate-upgrade
 * reads (and changes nothing): the installation authority or the names a new one would carry, the
 * existing default certificate and whether it is the one earlier versions generated, and every
 * workflow that relies on that certificate or on client certificate thumbprints. With
 * --recovery-package <file> it also opens the authority's recovery package with its password, so
 * the package is known to work before anything is switched.
 */
using System.Security.Cryptography.X509Certificates;
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.Receivers;
using DravaZo.Functions.Settings.Senders;
using DravaZo.Workflow;
using IntegrationHost.Certificates.Lifecycle.Authority;
using IntegrationHost.Certificates.Lifecycle.Storage;

namespace IntegrationHost.Certificates.Lifecycle.Migration;

/// <summary>
/// Classify picks one of these: Organisation when the subject lacks the organisation attribute it
/// looks for, GeneratedByIntegrationHost only when all four generated traits also hold, and
/// GeneratedByIntegrationHostButDifferent for a named certificate that misses any of them.
/// </summary>
internal enum LegacyCertificateClass
{
    GeneratedByIntegrationHost,
    GeneratedByIntegrationHostButDifferent,
    Organisation
}

/// <summary>
/// Run joins the Warnings into the certificate's summary line and prints each Evidence item on its
/// own indented line.
/// </summary>
internal sealed record LegacyCertificateAssessment(LegacyCertificateClass Classification, IReadOnlyList<string> Warnings, IReadOnlyList<string> Evidence);

/// <summary>Tells the self-signed certificate earlier versions generated (CN=machine, O=DravaZo, ten years) from an organisation's.</summary>
internal static class LegacyCertificateClassifier
{
    internal static LegacyCertificateAssessment Classify(X509Certificate2 certificate)
    {
        var evidence = new List<string>();
        var warnings = new List<string>();
        // Self-signed here means the encoded subject and issuer names are byte-for-byte equal; the
        // signature itself is not verified.
        bool selfSigned = certificate.SubjectName.RawData.AsSpan().SequenceEqual(certificate.IssuerName.RawData);
        bool named = certificate.Subject.Contains("O=DravaZo", StringComparison.Ordinal);
        bool machine = string.Equals(certificate.GetNameInfo(X509NameType.SimpleName, false), Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        string[] names = [.. CertificateNames.DnsAndIp(certificate).Select(name => name.ToLowerInvariant()).Order()];
        bool generatedNames = names.SequenceEqual(new[] { "localhost", Environment.MachineName.ToLowerInvariant(), "127.0.0.1", "::1" }.Order());
        double years = (certificate.NotAfter - certificate.NotBefore).TotalDays / 365.25;
        evidence.Add(selfSigned ? "It is self-signed." : $"It is issued by {certificate.Issuer}.");
        evidence.Add($"Its subject is {certificate.Subject}.");
        evidence.Add($"It names {(names.Length == 0 ? "no DNS name or address" : string.Join(", ", names))}.");
        evidence.Add($"It is valid for {years:0.#} years.");
        // At most one of the two expiry warnings is added: an expired certificate never also gets
        // the 30-day warning.
        if (certificate.NotAfter <= DateTime.Now) warnings.Add($"It expired on {certificate.NotAfter:yyyy-MM-dd}.");
        else if (certificate.NotAfter <= DateTime.Now.AddDays(30)) warnings.Add($"It expires on {certificate.NotAfter:yyyy-MM-dd}.");
        if (selfSigned) warnings.Add("Being self-signed, every client must trust this exact certificate.");
        if (certificate.PublicKey.GetRSAPublicKey() is { KeySize: < 2048 }) warnings.Add("Its RSA key is shorter than 2048 bits.");
        // The SHA-1 warning is given only for certificates that are not self-signed.
        if (certificate.SignatureAlgorithm.FriendlyName?.Contains("sha1", StringComparison.OrdinalIgnoreCase) == true && !selfSigned) warnings.Add("It is signed with SHA-1.");
        // The organisation test comes first, so an unnamed certificate is Organisation even if it
        // matches every other trait.
        LegacyCertificateClass classification = !named ? LegacyCertificateClass.Organisation
            : selfSigned && machine && generatedNames && Math.Abs(years - 10) < 0.02 ? LegacyCertificateClass.GeneratedByIntegrationHost
            : LegacyCertificateClass.GeneratedByIntegrationHostButDifferent;
        return new LegacyCertificateAssessment(classification, warnings, evidence);
    }
}

/// <summary>What the assessment reads from the host's installation.</summary>
internal sealed class CertificateUpgradeInputs
{
    public string FunctionSettingsPath { get; init; } = "";
    public string WorkflowsDirectory { get; init; } = "";
    public string? HostUrl { get; init; }
    public string? LegacyDefaultThumbprint { get; init; }
    /// <summary>Finds a machine certificate by thumbprint (Windows only).</summary>
    public Func<string, X509Certificate2?>? FindMachineCertificate { get; init; }
    /// <summary>Counts the entries of a client thumbprint list and how many are complete thumbprints.</summary>
    public Func<string, (int Supplied, int Complete)> CountClientThumbprints { get; init; } = _ => (0, 0);
}

internal static class CertificateCommandLine
{
    internal const string AssessUpgrade = "--assess-certificate-upgrade";
    private const string RecoveryPackage = "--recovery-package";

    /// <summary>
    /// The flag may appear anywhere in args and is matched without regard to case.
    /// </summary>
    internal static bool IsCommand(string[] args) => args.Contains(AssessUpgrade, StringComparer.OrdinalIgnoreCase);

    /// <summary>Runs the command: 0 when nothing needs attention, 2 when something does, 1 when the assessment could not run.</summary>
    internal static int Run(string[] args, string securityDirectory, Func<CertificateUpgradeInputs> inputs, Func<string> readPassword, TextWriter output)
    {
        try
        {
            // Inputs are read inside the try, so the listed I/O, data and crypto failures while
            // gathering them end with exit code 1; other exception types reach the caller.
            CertificateUpgradeInputs upgrade = inputs();
            // Each item needing attention adds one, and any nonzero total makes the exit code 2.
            int attention = 0;
            output.WriteLine("Certificate upgrade assessment (nothing is changed).");
            var files = new ProtectedCertificateStateFiles(securityDirectory, () => []);
            // When no authority state is read, the else branch shows what a new authority would
            // name instead.
            InstallationCertificateAuthority.AuthorityState? authority = InstallationCertificateAuthority.ReadState(files);
            if (authority != null)
            {
                using X509Certificate2 root = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(authority.RootCertificate));
                output.WriteLine($"Installation authority {authority.InstallationId[..8]}: {root.Subject}, SHA-256 {CertificateNames.Sha256(root.RawData)}, valid until {root.NotAfter:yyyy-MM-dd}.");
                output.WriteLine("Managed certificates name: " + string.Join(", ", authority.ServiceIdentities));
            }
            else
            {
                var proposal = ServiceIdentityProposal.FromHostUrl(upgrade.HostUrl ?? "", Environment.MachineName, null);
                output.WriteLine("No installation authority exists yet. When the service starts it creates one whose certificates name: " +
                    string.Join(", ", proposal.Identities.Select(identity => identity.Name)));
                foreach (string note in proposal.Notes) output.WriteLine("  " + note);
            }

            // Only a configured thumbprint that the store cannot find counts toward attention. A
            // found certificate is reported but adds nothing, whatever its class or warnings.
            if (string.IsNullOrWhiteSpace(upgrade.LegacyDefaultThumbprint)) output.WriteLine("No default certificate is configured.");
            else if (upgrade.FindMachineCertificate is null) output.WriteLine($"The default certificate {upgrade.LegacyDefaultThumbprint} cannot be inspected here: this computer has no machine certificate store.");
            else
            {
                using X509Certificate2? legacy = upgrade.FindMachineCertificate(upgrade.LegacyDefaultThumbprint);
                if (legacy is null)
                {
                    attention++;
                    output.WriteLine($"The default certificate {upgrade.LegacyDefaultThumbprint} is not in the machine store: select a managed or organisation certificate for the roles that use it.");
                }
                else
                {
                    LegacyCertificateAssessment assessment = LegacyCertificateClassifier.Classify(legacy);
                    output.WriteLine($"Default certificate {legacy.Thumbprint}: {assessment.Classification}. {string.Join(" ", assessment.Warnings)}");
                    foreach (string line in assessment.Evidence) output.WriteLine("  " + line);
                }
            }

            // The settings file is only reported, never counted.
            if (File.Exists(upgrade.FunctionSettingsPath)) output.WriteLine($"Settings file: {upgrade.FunctionSettingsPath}.");
            attention += AssessWorkflows(upgrade, output);

            // The package file is the argument right after the flag, which is matched without
            // regard to case.
            int at = Array.FindIndex(args, arg => string.Equals(arg, RecoveryPackage, StringComparison.OrdinalIgnoreCase));
            if (at >= 0)
            {
                // This returns 1 after the earlier sections have already been printed. A package
                // file that cannot be read fails through the catch and also gives 1.
                if (at + 1 >= args.Length) { output.WriteLine(RecoveryPackage + " needs the package file."); return 1; }
                (X509Certificate2 root, InstallationCertificateAuthority.AuthorityState state) = InstallationCertificateAuthority.OpenRecoveryPackage(File.ReadAllBytes(args[at + 1]), readPassword());
                using (root)
                    output.WriteLine($"The recovery package opens: authority {state.InstallationId[..8]}, root SHA-256 {CertificateNames.Sha256(root.RawData)}" +
                        (authority != null && authority.InstallationId != state.InstallationId ? ". It is NOT the authority this installation uses." : "."));
                // A package for a different authority adds one item. When no authority exists yet,
                // any package that opens adds nothing.
                if (authority != null && authority.InstallationId != state.InstallationId) attention++;
            }
            output.WriteLine(attention == 0 ? "Nothing needs attention before the upgrade." : $"{attention} item(s) need attention before the upgrade.");
            return attention == 0 ? 0 : 2;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException)
        {
            output.WriteLine("The assessment could not run: " + exception.Message);
            return 1;
        }
    }

    /// <summary>Lists the workflows that use the default certificate, TLS senders and incomplete client thumbprints.</summary>
    private static int AssessWorkflows(CertificateUpgradeInputs upgrade, TextWriter output)
    {
        // A missing workflows folder is reported but needs no attention.
        if (!Directory.Exists(upgrade.WorkflowsDirectory)) { output.WriteLine("No workflows folder was found."); return 0; }
        int attention = 0;
        foreach (string folder in Directory.EnumerateDirectories(upgrade.WorkflowsDirectory))
        {
            // The newest workflow file is the one with the largest file name by ordinal
            // comparison, not the latest file time. Folders without such a file are skipped.
            string? newest = Directory.EnumerateFiles(folder, "*.hl7Workflow").OrderByDescending(path => Path.GetFileName(path), StringComparer.Ordinal).FirstOrDefault();
            if (newest is null) continue;
            List<ISetting> settings;
            // A workflow that cannot be read counts one item, and the scan continues with the next
            // folder.
            try { settings = WorkflowFile.GetWorkflowFile(File.ReadAllBytes(newest)).WorkflowPattern ?? []; }
            catch (Exception exception) { output.WriteLine($"Workflow {Path.GetFileName(folder)} could not be read: {exception.Message}"); attention++; continue; }
            // Workflows are labelled by their first receiver's name, or by the folder name when
            // they have no receiver.
            string workflow = settings.OfType<IReceiverSetting>().FirstOrDefault()?.Name ?? Path.GetFileName(folder);
            // Only TLS settings produce output. MLLP receivers always yield their thumbprint list,
            // HTTP receivers only when they require client certificates (a null list becomes ""),
            // and senders yield only a line. An HTTP sender counts as TLS when its server starts
            // with "https:" after leading whitespace is trimmed.
            foreach (ISetting setting in settings)
            {
                (string? line, string? thumbprints) = setting switch
                {
                    IMLLPReceiverSetting { UseSsl: true } mllp => (mllp.UseDefaultSSLCertificate ? $"MLLP receiver '{setting.Name}' uses the default certificate." : null, mllp.ClientCertificateThumbPrint),
                    IHttpReceiverSetting { UseSsl: true } http => (http.UseDefaultSSLCertificate ? $"HTTP receiver '{setting.Name}' uses the default certificate." : null, http.RequireClientCertificate ? http.ClientCertificateThumbPrint ?? "" : null),
                    IMLLPSenderSetting { UseSsl: true } sender => ($"MLLP sender '{setting.Name}' connects with TLS to {sender.Server}:{sender.Port}; its certificate is validated strictly after the upgrade.", null),
                    IHttpSenderSetting http when http.Server?.TrimStart().StartsWith("https:", StringComparison.OrdinalIgnoreCase) == true => ($"HTTP sender '{setting.Name}' connects to {http.Server}; its certificate is validated strictly after the upgrade.", null),
                    _ => (null, null)
                };
                if (line != null) output.WriteLine($"Workflow '{workflow}': {line}");
                // Because && binds tighter, a blank list is skipped only for MLLP receivers. An
                // HTTP receiver that requires client certificates with a blank list goes on to be
                // counted.
                if (thumbprints is null || string.IsNullOrWhiteSpace(thumbprints) && setting is IMLLPReceiverSetting) continue;
                var (supplied, complete) = upgrade.CountClientThumbprints(thumbprints);
                // Only a nonempty list whose entries are all complete passes. For example,
                // supplied 3 and complete 2 reports one entry that matches nothing, while supplied
                // 0 and complete 0 reports that every client is refused.
                if (complete == supplied && complete > 0) continue;
                attention++;
                // The entry count is supplied minus complete, and it picks "entry" or "entries"
                // from that same count.
                output.WriteLine($"Workflow '{workflow}': '{setting.Name}' has {supplied - complete} client certificate thumbprint entr{(supplied - complete == 1 ? "y" : "ies")} that " +
                    (complete == 0 ? "leave no complete thumbprint, so every client is refused after the upgrade." : "are not complete thumbprints and match nothing after the upgrade."));
            }
        }
        // Returns the sum of unreadable workflows and flagged thumbprint lists; TLS sender lines
        // are informational only.
        return attention;
    }
}
