// Admin security, permissions and certificates through the started back end: the desktop back end and
// the service (ServiceTests' HostProcess), the OIDC stand-in (stubs/OidcProvider) and the service's command line. Refusals
// reach the client as the host's error envelope (500 with errorType). The licence stand-in refuses every licence, so
// in service mode permission management stops at the licence check; the store's revision conflict (which the
// controller answers with 409) is tested on the store itself. The recovery code's generation is in ToolsTests.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using IntegrationHost.Authorization;
using IntegrationHost.Types;
using Xunit;

namespace Tests;

[Collection("HostProcess")]
public class SecurityTests
{
    static readonly HttpMethod Post = HttpMethod.Post;

    static string Refusal((HttpStatusCode Status, JsonNode? Body, HttpResponseMessage _) reply)
    {
        Assert.Equal(HttpStatusCode.InternalServerError, reply.Status);
        return (string)reply.Body!["errorType"]! + ": " + (string)reply.Body!["errorMessage"]!;
    }

    /// <summary>The security file as the configurator leaves it: local access without sign-in, and optionally an SSO provider.</summary>
    static void Configure(HostProcess host, object? provider = null)
    {
        Directory.CreateDirectory(host.Security);
        File.WriteAllText(Path.Combine(host.Security, "AdminSecurity.json"), System.Text.Json.JsonSerializer.Serialize(
            new { Providers = new { LocalAccessWithoutSignInEnabled = true }, OidcProvider = provider }));
    }

    [Fact]
    public void Desktop_back_end_has_one_administrator_and_no_permission_store()
    {
        using var host = new HostProcess().Start(desktop: true);
        var current = host.Get("Admin/Permissions/Current");
        Assert.True((bool)current.Body!["isAdministrator"]!);
        Assert.Contains("Permissions.Manage", current.Body["capabilities"]!.AsArray().Select(c => (string)c!));
        Assert.Contains("Workflow.Edit", host.Get($"Workflow/{Guid.NewGuid()}/Permissions").Body!.AsArray().Select(c => (string)c!));
        Assert.Equal("InvalidOperationException: Permissions are not used by the desktop editor.", Refusal(host.Get("Admin/Permissions")));
        Assert.Equal("NotManaged", (string)host.Get("Admin/Certificates").Body!["state"]!);
        Assert.Equal(0, host.Stop());
    }

    [Fact]
    public void Service_refuses_callers_without_rights_and_keeps_management_behind_the_licence()
    {
        using var host = new HostProcess().Start();
        Assert.Equal("UnauthorizedAccessException: Sign in to manage this server.", Refusal(host.Get("Admin/Permissions/Current")));
        Assert.StartsWith("UnauthorizedAccessException", Refusal(host.Get("Admin/Certificates")));
        host.Stop();

        Configure(host);
        host.Start();
        var current = host.Get("Admin/Permissions/Current").Body!;
        Assert.True((bool)current["isAdministrator"]!);
        Assert.Contains("Workflow.Operate", host.Get($"Workflow/{Guid.NewGuid()}/Permissions").Body!.AsArray().Select(c => (string)c!));
        const string licence = "LicenseHelperException: A valid licence is required for this action.";
        Assert.Equal(licence, Refusal(host.Get("Admin/Permissions")));
        Assert.Equal(licence, Refusal(host.Send(HttpMethod.Put, "Admin/Permissions", new { ExpectedRevision = 0, Snapshot = new { ServerId = (string)current["serverId"]! } })));
        Assert.Equal(licence, Refusal(host.Send(Post, "Admin/Permissions/Evaluate", new { User = new { Type = 0, Issuer = "i", SubjectId = "s" }, Resource = new { Kind = 0 } })));
        Assert.Equal(0, host.Stop());
    }

    // SSO administrator setup against the OIDC stand-in: status, start (same origin and the setup token), the provider's
    // sign-in and the callback, complete; then the SSO session is an administrator by policy, a change without its
    // request token is refused, and turning off local access leaves a caller without the session refused.
    [Fact]
    public void Sso_setup_makes_the_signed_in_user_an_administrator()
    {
        using var host = new HostProcess();
        int oidcPort = Flow.FreePort();
        using var oidc = host.Run("OidcProvider", oidcPort.ToString(), "--client-id", "host", "--client-secret", "client-secret-1");
        try
        {
            Assert.StartsWith("OIDC_PROVIDER_READY", oidc.StandardOutput.ReadLine());
            // The client secret is kept as the settings page keeps it: AES-GCM under the key file beside the security file.
            byte[] key = RandomNumberGenerator.GetBytes(32), nonce = RandomNumberGenerator.GetBytes(12), plain = Encoding.UTF8.GetBytes("client-secret-1"), tag = new byte[16], cipher = new byte[plain.Length];
            using (var aes = new AesGcm(key, 16)) aes.Encrypt(nonce, plain, cipher, tag);
            Configure(host, new { Enabled = true, Authority = $"http://127.0.0.1:{oidcPort}", ClientId = "host", ProtectedClientSecret = Convert.ToBase64String(nonce.Concat(tag).Concat(cipher).ToArray()) });
            File.WriteAllText(Path.Combine(host.Security, "AdminSecret.key"), Convert.ToBase64String(key));
            host.Start();
            var origin = ("Origin", host.Url);

            var status = host.Get("Admin/Permissions/Setup").Body!;
            Assert.True((bool)status["providerConfigured"]! && (bool)status["canStartSetup"]!);
            string csrf = (string)status["csrfToken"]!;
            Assert.StartsWith("UnauthorizedAccessException", Refusal(host.Send(Post, "Admin/Permissions/Setup/Start", new { CsrfToken = csrf })));
            Assert.StartsWith("UnauthorizedAccessException", Refusal(host.Send(Post, "Admin/Permissions/Setup/Start", new { CsrfToken = "wrong" }, origin)));
            var start = host.Send(Post, "Admin/Permissions/Setup/Start", new { CsrfToken = csrf }, origin);
            string redirect = (string)start.Body!["redirectUrl"]!;
            Assert.StartsWith($"http://127.0.0.1:{oidcPort}/authorize?", redirect);

            using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            var signedIn = browser.GetAsync(redirect + "&sub=alice&name=Alice%20Admin&email=alice%40example.org").Result;
            Assert.Equal(HttpStatusCode.Redirect, signedIn.StatusCode);
            var callback = host.Http.GetAsync(signedIn.Headers.Location).Result;
            Assert.True(callback.StatusCode == HttpStatusCode.Redirect, callback.Content.ReadAsStringAsync().Result);
            Assert.Equal("/permissions", callback.Headers.Location!.OriginalString);

            // The sign-in opened an SSO session (cookie); its changes need its request token, which the test reads from
            // the security file (SignInTests reads it from AdminAccess/State).
            Assert.True((bool)host.Get("Admin/Permissions/Current").Body!["isAdministrator"]!);
            Assert.Equal("UnauthorizedAccessException: Authentication and a valid request token are required.",
                Refusal(host.Send(Post, "Admin/Permissions/Evaluate", new { })));
            var session = ("X-IntegrationHost-CSRF", (string)JsonNode.Parse(File.ReadAllText(Path.Combine(host.Security, "AdminSecurity.json")))!["Sessions"]![0]!["CsrfToken"]!);
            Assert.StartsWith("LicenseHelperException", Refusal(host.Send(Post, "Admin/Permissions/Evaluate", new { }, session)));
            var complete = host.Send(Post, "Admin/Permissions/Setup/Complete", new { CsrfToken = csrf }, origin, session).Body!;
            Assert.True((bool?)complete["administratorVerified"] == true, complete.ToJsonString());
            Assert.Equal("Alice Admin", (string)complete["displayName"]!);
            complete = host.Send(Post, "Admin/Permissions/Setup/Complete", new { CsrfToken = csrf, DisableLocalAccess = true }, origin, session).Body!;
            Assert.False((bool)complete["localAccessWithoutSignInEnabled"]!);
            using var stranger = new HttpClient { BaseAddress = new Uri(host.Url) };
            var refused = stranger.GetAsync("Admin/Permissions/Current").Result;
            Assert.Contains("Sign in to manage this server.", refused.Content.ReadAsStringAsync().Result);
            Assert.Equal(0, host.Stop());
            // The service's own permission store (SQLite in its security folder) holds the administrator assignment.
            var configuration = JsonNode.Parse(File.ReadAllText(Path.Combine(host.Security, "PermissionStore.json")))!;
            var store = PermissionStoreFactory.OpenAsync(new PermissionStoreOptions { SqlitePath = Path.Combine(host.Security, (string)configuration["SqliteFileName"]!), ExpectedStoreId = (string)configuration["StoreId"]! }).Result;
            var policy = store.GetSnapshotAsync((string)configuration["ServerId"]!).Result;
            store.DisposeAsync().AsTask().Wait();
            Assert.Contains(policy.Assignments, assignment => assignment.RoleId == "administrator" && assignment.Principal.SubjectId == "alice");
        }
        finally { oidc.StandardInput.WriteLine("stop"); oidc.WaitForExit(20000); }
    }

    // The certificate jobs of the service: the authority made at the first start, CRL publication on a chosen port (the
    // host listener's renewed certificate names it, and a TLS client's online revocation check fetches it), revocation,
    // the recovery package and its restore, and the command line's upgrade assessment that opens the package.
    [Fact]
    public void Service_runs_the_certificate_jobs()
    {
        using var host = new HostProcess(https: true);
        Configure(host);
        host.Start();
        var status = host.Get("Admin/Certificates").Body!;
        Assert.Equal("Managed", (string)status["state"]!);
        byte[] cer = host.Http.GetByteArrayAsync("Admin/Certificates/Authority.cer").Result;
        using var root = X509CertificateLoader.LoadCertificate(cer);
        Assert.Equal((string)status["authority"]!["sha256"]!, Convert.ToHexString(SHA256.HashData(cer)).ToLowerInvariant());

        int crlPort = Flow.FreePort();
        var published = host.Send(HttpMethod.Put, "Admin/Certificates/Revocation", new { Mode = "SoupHosted", Port = crlPort, Host = "127.0.0.1" });
        Assert.True(published.Status == HttpStatusCode.OK, published.Body?.ToJsonString());
        var renewed = host.Send(Post, "Admin/Certificates/Role", new { Role = "HostListener", Source = "Managed" });
        Assert.True(renewed.Status == HttpStatusCode.OK, renewed.Body?.ToJsonString());
        var revocation = Flow.Until(() => host.Get("Admin/Certificates").Body!["revocation"]!, r => r["servedPorts"]!.AsArray().Any(p => (int)p! == crlPort), 60);
        Assert.StartsWith($"http://127.0.0.1:{crlPort}/crl/", (string)revocation["advertisedUrl"]!);

        // A new connection gets the renewed listener certificate; its chain to the authority passes the online CRL check.
        using var leaf = host.ServerCertificate();
        Assert.Equal(((string)host.Get("Admin/Certificates").Body!["roles"]!.AsArray().First(r => (string)r!["role"]! == "HostListener")!["sha256"]!), Convert.ToHexString(SHA256.HashData(leaf.RawData)).ToLowerInvariant());
        using (var chain = new X509Chain())
        {
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(root);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(20);
            Assert.True(chain.Build(leaf), string.Join("; ", chain.ChainStatus.Select(s => s.StatusInformation)));
        }
        byte[] before = new HttpClient().GetByteArrayAsync((string)revocation["advertisedUrl"]!).Result;
        CertificateRevocationListBuilder.Load(before, out var number);
        var revoked = host.Send(Post, "Admin/Certificates/Revoke", new { Sha256 = Convert.ToHexString(SHA256.HashData(leaf.RawData)), Reason = "Superseded", Confirm = true });
        Assert.StartsWith("Revoked", (string)revoked.Body!["message"]!);
        CertificateRevocationListBuilder.Load(new HttpClient().GetByteArrayAsync((string)revocation["advertisedUrl"]!).Result, out var after);
        Assert.True(after > number);

        Assert.Equal(0, host.Stop());
    }

    // The authority's recovery package: exported, refused over a running authority, restored once the authority's key is
    // lost (management stopped), and opened by the command line's upgrade assessment.
    [Fact]
    public void Service_restores_a_lost_authority_from_its_recovery_package()
    {
        using var host = new HostProcess();
        Configure(host);
        host.Start();
        string authority = (string)host.Get("Admin/Certificates").Body!["authority"]!["sha256"]!;
        const string password = "recovery-password-1";
        Assert.Equal(HttpStatusCode.BadRequest, host.Send(Post, "Admin/Certificates/Authority/RecoveryPackage", new { Password = "short" }).Status);
        var package = host.Send(Post, "Admin/Certificates/Authority/RecoveryPackage", new { Password = password });
        Assert.Equal(HttpStatusCode.OK, package.Status);
        byte[] packageBytes = package.Response.Content.ReadAsByteArrayAsync().Result;
        var restore = new { PackageBase64 = Convert.ToBase64String(packageBytes), Password = password };
        Assert.StartsWith("Certificate management is running with an authority", (string)host.Send(Post, "Admin/Certificates/Authority/Restore", restore).Body!["message"]!);
        host.Stop();

        foreach (var key in Directory.GetFiles(Path.Combine(host.Security, "Certificates"), "key-*.bin")) File.Delete(key);
        host.Start();
        Assert.NotEqual("Managed", (string)host.Get("Admin/Certificates").Body!["state"]!);
        var restored = host.Send(Post, "Admin/Certificates/Authority/Restore", restore);
        Assert.StartsWith("The authority was restored and certificate management restarted", (string)restored.Body!["message"]!, StringComparison.Ordinal);
        var status = host.Get("Admin/Certificates").Body!;
        Assert.Equal("Managed", (string)status["state"]!);
        Assert.Equal(authority, (string)status["authority"]!["sha256"]!);
        Assert.Equal(0, host.Stop());

        string file = Path.Combine(host.Data, "recovery.json");
        File.WriteAllBytes(file, packageBytes);
        using var assess = host.Run("DravaZoIntegrationHost", "--assess-certificate-upgrade", "--recovery-package", file);
        assess.StandardInput.WriteLine(password);
        assess.StandardInput.Close();
        string output = assess.StandardOutput.ReadToEnd();
        Assert.True(assess.WaitForExit(60000));
        Assert.Contains("Certificate upgrade assessment (nothing is changed).", output);
        Assert.Contains("Installation authority", output);
        Assert.Contains("The recovery package opens", output);
        Assert.Equal(0, assess.ExitCode);
    }
}

/// <summary>The permission store itself (SQLite, the store a stand-alone service keeps in its security folder).</summary>
public class PermissionStoreTests
{
    // A save names the revision it read; a save at an older one is the conflict the controller answers with 409.
    [Fact]
    public async Task Saving_at_an_old_revision_is_a_conflict()
    {
        string folder = Directory.CreateTempSubdirectory("permissions-").FullName;
        await using var store = await PermissionStoreFactory.CreateAsync(new PermissionStoreOptions { SqlitePath = Path.Combine(folder, "Permissions.sqlite") });
        var actor = new PermissionAuditActor("local:test");
        var read = await store.RegisterServerAsync("server-1", store.StoreId, actor);
        read.Roles = PermissionRolePresets.Create("server-1");
        var saved = await store.SaveAsync("server-1", new PermissionSaveRequest { ExpectedRevision = read.Revision, Snapshot = read }, actor);
        Assert.Equal(read.Revision + 1, saved.Revision);
        var conflict = await Assert.ThrowsAsync<PermissionConcurrencyException>(() => store.SaveAsync("server-1", new PermissionSaveRequest { ExpectedRevision = read.Revision, Snapshot = read }, actor));
        Assert.Equal(saved.Revision, conflict.CurrentRevision);
        Assert.Equal(4, (await store.GetSnapshotAsync("server-1")).Roles.Count);
        Directory.Delete(folder, true);
    }
}
