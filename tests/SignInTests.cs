// The admin pages' sign-in routes (AdminAccessController) and the host routes beside them (WorkflowHostController) through
// the started service (ServiceTests' HostProcess): onboarding and state, sign-in with a recovery code as the configurator
// makes it, sign-out, the licence number (the licence stand-in still refuses it) and a message posted into a workflow.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using DravaZo.Functions;
using IntegrationHost.Server;
using Xunit;

namespace Tests;

[Collection("HostProcess")]
public class SignInTests
{
    static readonly HttpMethod Post = HttpMethod.Post;

    /// <summary>
    /// The service reports a refused call as HTTP 500 with a JSON body carrying errorType and
    /// errorMessage; this asserts the status and joins the two as "Type: message", so each refusal
    /// can be checked with one string comparison.
    /// </summary>
    static string Refusal((HttpStatusCode Status, JsonNode? Body, HttpResponseMessage _) reply)
    {
        Assert.Equal(HttpStatusCode.InternalServerError, reply.Status);
        return (string)reply.Body!["errorType"]! + ": " + (string)reply.Body!["errorMessage"]!;
    }

    /// <summary>A recovery code as the configurator makes it on the server's machine (its data folder is the host's).</summary>
    static string RecoveryCode(HostProcess host)
    {
        // The engine must be set up before EnvironmentFunctions.Instance is read. ProgramDataPath
        // is pointed at the host's data folder, so the code's record lands in the store the
        // started host reads. The finally block restores it because the instance is shared by
        // every test in the process.
        EngineFixture.Ensure();
        var environment = EnvironmentFunctions.Instance;
        string saved = environment.ProgramDataPath;
        environment.ProgramDataPath = host.Data;
        try { return AdminSecurityService.GenerateRecoveryCodeFromLocalTool(); }
        finally { environment.ProgramDataPath = saved; }
    }

    [Fact]
    public void Recovery_code_opens_an_administrator_session_until_sign_out()
    {
        // Disposing the HostProcess at the end of the using scope tears the host down even when an
        // assertion fails.
        using var host = new HostProcess();
        int licencePort = Flow.FreePort();
        using var licence = host.Run("LicenseServer", licencePort.ToString());
        try
        {
            Assert.StartsWith("LICENSE_SERVER_READY", licence.StandardOutput.ReadLine());
            File.WriteAllText(Path.Combine(host.Settings, "LicenseServerUrl.txt"), $"http://127.0.0.1:{licencePort}/");
            host.Start();
            var onboarding = host.Get("AdminAccess/Onboarding").Body!;
            Assert.False((bool)onboarding["hasConfiguredAuthentication"]!);
            Assert.True((bool)onboarding["setupCodeRequired"]! && (bool)onboarding["oneTimeCodeLoginAvailable"]!);
            Assert.Equal("RecoveryCode", (string)onboarding["nextStep"]!);
            Assert.False((bool)onboarding["isLicenseValid"]!);
            var state = host.Get("AdminAccess/State").Body!;
            Assert.False((bool)state["isAuthenticated"]!);
            Assert.True((bool)state["bootstrapRequired"]!);
            // A made-up code in the right shape is refused with the same message that a used-up
            // code gets later, so a caller cannot tell an unknown code from a spent one.
            Assert.Equal("UnauthorizedAccessException: The code is not valid or has expired.", Refusal(host.Send(Post, "AdminAccess/Login", new { Code = "AAAA-BBBB-CCCC-DDDD-EEEE" })));

            string code = RecoveryCode(host);
            // The code is sent in lower case and still accepted, so matching ignores case.
            // RememberMe is false, so the session lasts only as long as the cookie.
            var login = host.Send(Post, "AdminAccess/Login", new { Code = code.ToLowerInvariant(), RememberMe = false });
            // On failure the reply body is shown as the assertion message, which makes the
            // server's refusal visible.
            Assert.True(login.Status == HttpStatusCode.OK, login.Body?.ToJsonString());
            Assert.True((bool)login.Body!["isAuthenticated"]! && (bool)login.Body["isRecoverySession"]! && (bool)login.Body["isAdministrator"]!);
            Assert.Equal("OneTimeCode", (string)login.Body["authenticationMode"]!);
            // The CSRF token from the login reply must match the one a later State call returns.
            // That shows the session is carried from request to request.
            string csrf = (string)login.Body["csrfToken"]!;
            Assert.NotEmpty(csrf);
            Assert.Equal(csrf, (string)host.Get("AdminAccess/State").Body!["csrfToken"]!);
            // The session cookie makes the caller an administrator; the code is used up.
            Assert.True((bool)host.Get("Admin/Permissions/Current").Body!["isAdministrator"]!);
            // A second login with the same code is refused, so the code works only once.
            Assert.Equal("UnauthorizedAccessException: The code is not valid or has expired.", Refusal(host.Send(Post, "AdminAccess/Login", new { Code = code })));

            // The licence number is kept and checked again; the stand-in refuses it, so management stays behind the licence.
            var token = ("X-IntegrationHost-CSRF", csrf);
            // Even with a session, a POST without the CSRF header is refused.
            Assert.StartsWith("UnauthorizedAccessException", Refusal(host.Send(Post, $"WorkflowHost/LicenseNumber/{Guid.NewGuid()}")));
            Assert.Equal("required", (string)host.Send(Post, $"WorkflowHost/LicenseNumber/{Guid.NewGuid()}", null, token).Body!["licenseState"]!);
            Assert.Equal("required", (string)host.Send(Post, "WorkflowHost/LicenseNumber", new { LicenseNumber = Guid.NewGuid() }, token).Body!["licenseState"]!);
            // The full permissions list needs a valid licence, while Permissions/Current above
            // needed only the session.
            Assert.Equal("LicenseHelperException: A valid licence is required for this action.", Refusal(host.Get("Admin/Permissions")));

            // Signing out also needs the CSRF header. Only the call that carries it returns OK
            // with isAuthenticated false.
            Assert.Equal("UnauthorizedAccessException: Authentication and a valid request token are required.", Refusal(host.Send(Post, "AdminAccess/Logout")));
            var logout = host.Send(Post, "AdminAccess/Logout", null, token);
            Assert.Equal(HttpStatusCode.OK, logout.Status);
            Assert.False((bool)logout.Body!["isAuthenticated"]!);
            // After sign-out the same Current route that succeeded above now asks the caller to
            // sign in.
            Assert.Equal("UnauthorizedAccessException: Sign in to manage this server.", Refusal(host.Get("Admin/Permissions/Current")));
            // Stop returns the host's exit code, and 0 means it shut down cleanly.
            Assert.Equal(0, host.Stop());
        }
        finally { licence.StandardInput.WriteLine("stop"); licence.WaitForExit(20000); }
    }

    // With local access without sign-in the caller is the administrator without a session; a message posted to a running
    // workflow goes through it as its MLLP receiver would take it, and its acknowledgement is the reply.
    [Fact]
    public void Local_access_state_and_a_message_posted_into_a_workflow()
    {
        using var host = new HostProcess();
        Directory.CreateDirectory(host.Security);
        // This settings file is written before Start, so the host comes up with local access
        // without sign-in enabled. That is why onboarding reports authentication as configured.
        File.WriteAllText(Path.Combine(host.Security, "AdminSecurity.json"), "{\"Providers\":{\"LocalAccessWithoutSignInEnabled\":true}}");
        Guid workflow = Flow.Id();
        // With ReturnApplicationAccept set, the MLLP receiver answers an HL7 v2 message with an
        // accept acknowledgement. That acknowledgement is what the POST below returns.
        var receiver = Flow.S<DravaZo.Functions.Settings.Receivers.MLLPReceiverSetting>(workflow,
            new { Server = "127.0.0.1", Port = Flow.FreePort(), MessageType = MessageTypes.HL7V2, ReturnApplicationAccept = true });
        Directory.CreateDirectory(Path.Combine(host.Workflows, workflow.ToString()));
        // The host loads the workflow from a file ending in .hl7Workflow, inside a folder named
        // after the workflow id. Its pattern holds just the receiver.
        File.WriteAllText(Path.Combine(host.Workflows, workflow.ToString(), "1.hl7Workflow"),
            new Newtonsoft.Json.Linq.JObject { ["Name"] = "Posted", ["WorkflowId"] = workflow.ToString(), ["WorkflowPattern"] = new Newtonsoft.Json.Linq.JArray(receiver) }.ToString());
        host.Start();

        var onboarding = host.Get("AdminAccess/Onboarding").Body!;
        Assert.True((bool)onboarding["hasConfiguredAuthentication"]! && (bool)onboarding["localAccessWithoutSignInActive"]!);
        Assert.Equal("Ready", (string)onboarding["nextStep"]!);
        var state = host.Get("AdminAccess/State").Body!;
        Assert.True((bool)state["isAuthenticated"]! && (bool)state["isAdministrator"]!);
        // Without a session, the state reports the NoAuthentication mode and still makes the
        // caller an administrator.
        Assert.Equal("NoAuthentication", (string)state["authenticationMode"]!);
        Assert.False((bool)state["oidcLoginAvailable"]!);
        Assert.Equal("InvalidOperationException: SSO sign-in is not set up on this server.", Refusal(host.Get("AdminAccess/Oidc/Login")));

        var posted = host.Http.PostAsync($"WorkflowHost/ProcessMessage/{workflow}", new StringContent(Flow.Hl7, Encoding.UTF8, "text/plain")).Result;
        Assert.Equal(HttpStatusCode.OK, posted.StatusCode);
        // The reply is the receiver's acknowledgement: MSA|AA followed by the control id of the
        // posted message.
        Assert.Contains("MSA|AA|MSG0001", posted.Content.ReadAsStringAsync().Result);
        // A workflow id that no running workflow has gets 404.
        Assert.Equal(HttpStatusCode.NotFound, host.Http.PostAsync($"WorkflowHost/ProcessMessage/{Guid.NewGuid()}", new StringContent(Flow.Hl7)).Result.StatusCode);
        Assert.Equal(0, host.Stop());
    }

    // SSO sign-in starts at the provider (the OIDC stand-in) and comes back through the callback; an SSO account that
    // permission policy does not admit gets no session.
    [Fact]
    public void Oidc_sign_in_goes_to_the_provider_and_back()
    {
        using var host = new HostProcess();
        int oidcPort = Flow.FreePort();
        using var oidc = host.Run("OidcProvider", oidcPort.ToString(), "--client-id", "host", "--client-secret", "secret-2");
        try
        {
            Assert.StartsWith("OIDC_PROVIDER_READY", oidc.StandardOutput.ReadLine());
            // The client secret is encrypted with AES-GCM: a 32-byte key, a 12-byte nonce and a
            // 16-byte tag. The ciphertext is as long as the plain text.
            byte[] key = RandomNumberGenerator.GetBytes(32), nonce = RandomNumberGenerator.GetBytes(12), plain = Encoding.UTF8.GetBytes("secret-2"), tag = new byte[16], cipher = new byte[plain.Length];
            using (var aes = new AesGcm(key, 16)) aes.Encrypt(nonce, plain, cipher, tag);
            Directory.CreateDirectory(host.Security);
            // The key is stored in base64 beside the security settings, so the host can decrypt
            // the protected secret.
            File.WriteAllText(Path.Combine(host.Security, "AdminSecret.key"), Convert.ToBase64String(key));
            File.WriteAllText(Path.Combine(host.Security, "AdminSecurity.json"), System.Text.Json.JsonSerializer.Serialize(new
            {
                Providers = new { LocalAccessWithoutSignInEnabled = true },
                OidcProvider = new { Enabled = true, Authority = $"http://127.0.0.1:{oidcPort}", ClientId = "host", ProtectedClientSecret = Convert.ToBase64String(nonce.Concat(tag).Concat(cipher).ToArray()) }
            }));
            host.Start();
            Assert.True((bool)host.Get("AdminAccess/Onboarding").Body!["oidcLoginAvailable"]!);
            var start = host.Get("AdminAccess/Oidc/Login?returnUrl=workflows");
            // Starting SSO sign-in answers with a redirect to the provider's authorize endpoint,
            // and the escaped callback URL is part of that redirect.
            Assert.Equal(HttpStatusCode.Redirect, start.Response.StatusCode);
            string redirect = start.Response.Headers.Location!.OriginalString;
            Assert.StartsWith($"http://127.0.0.1:{oidcPort}/authorize?", redirect);
            Assert.Contains(Uri.EscapeDataString(host.Url + "/AdminAccess/Oidc/Callback"), redirect);
            // Auto-redirect is off, so each redirect is caught and checked rather than followed.
            using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            var signedIn = browser.GetAsync(redirect + "&sub=bob&name=Bob").Result;
            Assert.Equal(HttpStatusCode.Redirect, signedIn.StatusCode);
            var callback = host.Http.GetAsync(signedIn.Headers.Location).Result;
            // The callback completes, but bob is admitted by no permission policy, so the host
            // answers 400 and opens no session.
            Assert.Equal(HttpStatusCode.BadRequest, callback.StatusCode);
            Assert.Contains("This SSO account has no access to this server.", callback.Content.ReadAsStringAsync().Result);
            Assert.Equal(0, host.Stop());
        }
        finally { oidc.StandardInput.WriteLine("stop"); oidc.WaitForExit(20000); }
    }
}
