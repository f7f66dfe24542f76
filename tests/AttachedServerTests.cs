// The attached-server subsystem (AdminSecurityService.Attachments, ServerOverviewController) as the program joins them:
// this test process is the attaching server (its data folder a temporary one) and a started desktop back end (BackEnd)
// the attached one on loopback. The attachment is stored in the security directory, requests are relayed over HTTP
// with its credential, a table is copied to the peer and undone, and a renewed attachment makes earlier snapshots stale.
using System.Text;
using DravaZo.Functions;
using IntegrationHost.Server;
using IntegrationHost.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests;

[Collection("HostProcess")]
public class AttachedServerTests
{
    static JToken Relay(AttachmentSnapshot target, string method, string path, string query = "", object body = null)
    {
        var response = AdminSecurityService.RelayToAttachedServerAsync(target, new AdminRelayRequest
        {
            Method = method, Path = path, QueryString = query, Accept = "application/json",
            BodyBytes = body == null ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body)), ContentType = body == null ? null : "application/json"
        }, null).GetAwaiter().GetResult();
        var text = Encoding.UTF8.GetString(response.ContentBytes);
        Assert.True(response.StatusCode == 200, response.StatusCode + " " + text);
        return JToken.Parse(text);
    }

    [Fact]
    public void Attached_server_is_stored_relayed_to_and_goes_stale_when_its_trust_is_renewed()
    {
        using var peer = new BackEnd(false, folder =>
        {
            Directory.CreateDirectory(Path.Combine(folder, "Landario", "LookupTables"));
            File.WriteAllText(Path.Combine(folder, "Landario", "LookupTables", "Codes.csv"), "Key,Value\nA,Alpha\n");
            File.WriteAllText(Path.Combine(folder, ".desktop-experiment"), "");
        });
        EngineFixture.Ensure();
        var environment = EnvironmentFunctions.Instance;
        string saved = environment.ProgramDataPath, data = Directory.CreateTempSubdirectory("attaching-").FullName;
        environment.ProgramDataPath = data;
        try
        {
            var stored = AdminSecurityService.SaveAttachment(new AttachmentExchangeResponse { AttachmentCredential = "peer-credential", RemoteServerName = "Peer", RemoteServerUrl = peer.Http.BaseAddress!.ToString() });
            Assert.DoesNotContain("peer-credential", File.ReadAllText(Path.Combine(data, "Landario", "AdminSecurity", "AttachedServers.json")));
            var target = AdminSecurityService.GetAttachmentSnapshot(stored.Id);
            Assert.Equal(1, target.TrustGeneration);

            var names = Relay(target, "GET", "ServerOverview/TableNames", "?kind=LookupTable");
            Assert.Contains("Codes", names["names"]!.Select(name => (string)name!));
            var content = Relay(target, "GET", "ServerOverview/TableContent", "?kind=LookupTable&name=Codes");
            var fingerprint = Relay(target, "POST", "ServerOverview/TableFingerprints", body: new ServerOverviewTableFingerprintRequest { Kind = "LookupTable", Names = new() { "Codes" } })[0]!;
            Assert.Equal((string)content["hash"]!, (string)fingerprint["hash"]!);

            // A copy written to the peer, then undone: the created table is removed again.
            var files = new Dictionary<string, string> { ["Copied.csv"] = Convert.ToBase64String(Encoding.UTF8.GetBytes("Key,Value\nB,Beta\n")) };
            var copy = new ServerOverviewTableTransferRequest { Kind = "LookupTable", Name = "Copied", SourceServerName = "self", Files = files };
            // The hash the tables are fingerprinted with: SHA-256 of the files (by name) as JSON.
            copy.ExpectedSourceHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(files.OrderBy(file => file.Key))))).ToLowerInvariant();
            var transferred = Relay(target, "POST", "ServerOverview/TableTransfer", body: copy);
            Assert.Equal("Created", (string)transferred["outcome"]!);
            Assert.Equal("Key,Value\nB,Beta\n", File.ReadAllText(Path.Combine(peer.Folder, "Landario", "LookupTables", "Copied.csv")));
            var undone = Relay(target, "POST", "ServerOverview/TableUndo", body: new ServerOverviewTableUndoRequest { Kind = "LookupTable", Name = "Copied", ExpectedCurrentHash = copy.ExpectedSourceHash, ExpectedUndoToken = (string)transferred["undoToken"]! });
            Assert.Equal("Removed", (string)undone["outcome"]!);
            Assert.False(File.Exists(Path.Combine(peer.Folder, "Landario", "LookupTables", "Copied.csv")));

            // Attaching the same peer again renews its trust: the earlier snapshot no longer relays.
            Assert.Equal(2, AdminSecurityService.SaveAttachment(new AttachmentExchangeResponse { AttachmentCredential = "renewed", RemoteServerName = "Peer", RemoteServerUrl = peer.Http.BaseAddress!.ToString() }).TrustGeneration);
            Assert.Throws<InvalidOperationException>(() => AdminSecurityService.RequireAttachmentStillCurrent(target));
            Assert.Throws<InvalidOperationException>(() => Relay(target, "GET", "ServerOverview/Status"));
            Assert.Equal("ExactTableResolution", (string)Relay(AdminSecurityService.GetAttachmentSnapshot(stored.Id), "GET", "ServerOverview/Status")["features"]![0]!);
        }
        finally
        {
            environment.ProgramDataPath = saved;
            try { Directory.Delete(data, true); } catch (IOException) { }
        }
    }
}
