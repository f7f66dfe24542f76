/*
 * The MCP client credentials (WorkflowDesignerMcpClients.v1.json at the platform's credential store
 * path). Each connection has an id, a name, its two log settings and its secret, kept protected by
 * the platform's credential protector. A client presents "<client id>.<secret>" as its bearer
 * token; the token is shown once, when the connection is created. The MCP endpoint's
 * authentication handler turns a valid token into the claims WorkflowDesignerMcpClientClaims reads.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace IntegrationHost.Server;

/// <summary>
/// Keeps the credential list as one JSON file and rewrites the whole file on every change. Create,
/// List, Remove and Authenticate each read the file while holding the shared Gate lock, and Create
/// and Remove also write it inside that lock. Records handed to callers pass through Public, so the
/// protected secret stays in the file. Authenticate finds the record inside the lock, then
/// unprotects and compares the secret outside it. The handler below builds a new store for every
/// request, so nothing is cached between calls.
/// </summary>
internal sealed class WorkflowDesignerMcpClientStore
{
    /// <summary>
    /// Static, so every store instance in the process (the handler and the controller create one
    /// per request) shares one lock around each read-modify-write.
    /// </summary>
    private static readonly object Gate = new();

    internal sealed class ClientRecord
    {
        public string ClientId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public bool MayReadErrorMessages { get; set; }
        public bool MayAskForLogData { get; set; }
        public DateTime CreatedUtc { get; set; }
        /// <summary>
        /// Public copies leave this null, so when they are serialized the field is omitted
        /// entirely.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ProtectedSecret { get; set; }
    }

    /// <summary>Creates a connection; returns its record (without the secret) and its bearer token.</summary>
    internal (ClientRecord Client, string Token) Create(string name, bool mayReadErrorMessages, bool mayAskForLogData)
    {
        name = name?.Trim() ?? string.Empty;
        // For example, "  Ops  " trims to "Ops" and is accepted, a name of only spaces trims to
        // length 0 and is refused, and a name containing a tab fails char.IsControl.
        if (name.Length == 0 || name.Length > 100 || name.Any(char.IsControl))
            throw new ArgumentException("Enter a readable connection name of at most 100 characters.");
        // 32 random bytes give 64 lowercase hex characters. Hex has no '.', so the token splits
        // into exactly two parts in Authenticate.
        var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        var record = new ClientRecord
        {
            ClientId = Guid.NewGuid().ToString("N"),
            Name = name,
            MayReadErrorMessages = mayReadErrorMessages,
            MayAskForLogData = mayAskForLogData,
            CreatedUtc = DateTime.UtcNow,
            // Protected before the store is first written: the protector refuses to make new key
            // material once protected records exist.
            ProtectedSecret = WorkflowDesignerMcpStoragePlatform.CreateCredentialProtector().Protect(secret)
        };
        // Read, add and write happen under one lock so that two concurrent creates cannot each
        // write a list without the other's record.
        lock (Gate)
        {
            var clients = Read();
            clients.Add(record);
            Write(clients);
        }
        // The token is built from the raw secret. Only this return value ever carries it.
        return (Public(record), record.ClientId + "." + secret);
    }

    internal IReadOnlyList<ClientRecord> List()
    {
        lock (Gate)
            return Read().Select(Public).ToArray();
    }

    internal bool Remove(string clientId)
    {
        lock (Gate)
        {
            var clients = Read();
            // An unknown id removes nothing and leaves the file unwritten. Duplicate ids would all
            // be removed.
            if (clients.RemoveAll(client => client.ClientId == clientId) == 0)
                return false;
            Write(clients);
            return true;
        }
    }

    /// <summary>The connection a bearer token belongs to, or null.</summary>
    internal WorkflowDesignerMcpClientIdentity Authenticate(string token)
    {
        var parts = token?.Split('.');
        // "abc.def.ghi" gives three parts and ".x" has an empty client id, so both return null
        // before the store is read.
        if (parts is not { Length: 2 } || parts[0].Length == 0 || parts[1].Length == 0)
            return null;
        ClientRecord record;
        lock (Gate)
            record = Read().FirstOrDefault(client => client.ClientId == parts[0]);
        if (record == null)
            return null;
        var expected = Encoding.UTF8.GetBytes(WorkflowDesignerMcpStoragePlatform.CreateCredentialProtector().Unprotect(record.ProtectedSecret));
        // FixedTimeEquals returns false when the lengths differ, and its time does not depend on
        // where the bytes differ.
        if (!CryptographicOperations.FixedTimeEquals(expected, Encoding.UTF8.GetBytes(parts[1])))
            return null;
        return new WorkflowDesignerMcpClientIdentity
        {
            ClientId = record.ClientId,
            MayReadErrorMessages = record.MayReadErrorMessages,
            MayAskForLogData = record.MayAskForLogData
        };
    }

    private static ClientRecord Public(ClientRecord record) => new()
    {
        ClientId = record.ClientId,
        Name = record.Name,
        MayReadErrorMessages = record.MayReadErrorMessages,
        MayAskForLogData = record.MayAskForLogData,
        CreatedUtc = record.CreatedUtc
    };

    private static List<ClientRecord> Read()
    {
        var path = WorkflowDesignerMcpStoragePlatform.GetCredentialStorePath();
        // Disposed when Read returns, after the directory has been restricted and the file read.
        using var directory = OpenDirectory(path);
        // A missing file counts as an empty list. A file containing JSON null throws rather than
        // being treated as empty.
        return File.Exists(path)
            ? JsonConvert.DeserializeObject<List<ClientRecord>>(File.ReadAllText(path)) ?? throw new InvalidDataException("The MCP client store is invalid.")
            : new List<ClientRecord>();
    }

    /// <summary>Writes a new copy beside the store, owner-only, and moves it over the store.</summary>
    private static void Write(List<ClientRecord> clients)
    {
        var path = WorkflowDesignerMcpStoragePlatform.GetCredentialStorePath();
        using var directory = OpenDirectory(path);
        // Written beside the store so the move stays in the same directory. The GUID keeps
        // concurrent temp names apart, and CreateNew fails rather than reuse an existing file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        // Off Windows, the temporary file is created with owner read and write only, and the move
        // carries that mode to the store.
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var stream = new FileStream(temporary, options))
        {
            stream.Write(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(clients, Formatting.Indented)));
            // Forces the data to disk before the move replaces the store.
            stream.Flush(flushToDisk: true);
        }
        directory.VerifyHeldDirectories();
        File.Move(temporary, path, overwrite: true);
    }

    private static IWorkflowDesignerMcpSecureDirectoryPlatform OpenDirectory(string path)
    {
        var platform = WorkflowDesignerMcpStoragePlatform.CreateDirectoryPlatform();
        try
        {
            // If restricting the directory throws, the caller's using never receives the platform,
            // so it is disposed here before rethrowing.
            platform.EnsureRestrictedDirectory(Path.GetDirectoryName(path)!, true, Array.Empty<string>());
            return platform;
        }
        catch
        {
            platform.Dispose();
            throw;
        }
    }
}

/// <summary>Authenticates MCP requests that carry a client's bearer token.</summary>
internal sealed class WorkflowDesignerMcpClientAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var header = Request.Headers.Authorization.ToString();
        // A request without a bearer header gets NoResult, so other schemes may handle it. A
        // bearer header with an unknown or wrong token gets Fail.
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return Task.FromResult(AuthenticateResult.NoResult());
        var client = new WorkflowDesignerMcpClientStore().Authenticate(header["Bearer ".Length..].Trim());
        if (client == null)
            return Task.FromResult(AuthenticateResult.Fail("The MCP client credential is not valid."));
        // "true"/"false" values and this authentication type are exactly what RequireClient
        // matches with HasClaim and its identity filter.
        var identity = new ClaimsIdentity(new[]
        {
            new Claim(WorkflowDesignerMcpClientClaims.ClientIdClaim, client.ClientId),
            new Claim(WorkflowDesignerMcpClientClaims.ErrorMessagesClaim, client.MayReadErrorMessages ? "true" : "false"),
            new Claim(WorkflowDesignerMcpClientClaims.LogDataClaim, client.MayAskForLogData ? "true" : "false")
        }, WorkflowDesignerMcpClientClaims.AuthenticationType);
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name)));
    }
}
