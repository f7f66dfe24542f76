/*
 * Turns a saved workflow JSON document into a documentation summary. The first WorkflowPattern
 * entry is the receiver, and its Activities id list picks the later stages in order. Each stage
 * gets a kind, a description, readable facts and structured endpoints, which come from shared
 * helpers (Host, Port, Route, HttpOrigin). Those helpers reduce each configured value to a
 * normalised form or a fixed placeholder phrase. Endpoint classification compares helper output
 * with the DynamicAddress and ConfiguredAddress constants, so facts and endpoints always agree.
 * BuildFull instead sanitizes the whole document, generates a documentation model and renders it
 * as HTML.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using IntegrationHost.Types;
using IntegrationHost.WorkflowDesigner.Core.Documentation;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.Server;

/// <summary>
/// Builds protected workflow documentation and safe endpoint classifications from a saved workflow document.
/// </summary>
internal static class SafeWorkflowDocumentationProjection
{
    /// <summary>
    /// Dot-separated labels of 1 to 63 letters, digits or hyphens that neither start nor end with a
    /// hyphen; total length is capped separately in Host.
    /// </summary>
    private static readonly Regex HostNamePattern = new(
        @"^[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?(?:\.[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?)*$",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// One or more segments of unreserved characters joined by single slashes, so an empty segment
    /// such as "a//b" fails; Route trims outer slashes before matching.
    /// </summary>
    private static readonly Regex RoutePattern = new(
        @"^[A-Za-z0-9._~-]+(?:/[A-Za-z0-9._~-]+)*$",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Compared after trimming and upper-casing, so " post " counts as POST; any other verb is left
    /// out of facts and endpoints.
    /// </summary>
    private static readonly string[] Methods = ["GET", "POST", "PUT", "DELETE", "PATCH", "HEAD", "OPTIONS"];
    /// <summary>
    /// Both phrases contain spaces, which Host rejects and neither regex matches, so a real host
    /// can never equal either sentinel.
    /// </summary>
    private const string DynamicAddress = "a dynamic address (resolved at runtime)";
    private const string ConfiguredAddress = "a configured address";

    internal static WorkflowDocumentationSummary Build(Guid workflowId, string? revision, JObject document)
    {
        // The summary sentence is fixed; only the stages vary with the document.
        var result = new WorkflowDocumentationSummary
        {
            WorkflowId = workflowId,
            Revision = revision ?? string.Empty,
            Summary = "The saved workflow receives input, processes its configured activities, and produces its configured response."
        };
        // A null document, a missing or non-array WorkflowPattern, and non-object entries all
        // reduce to fewer or no settings.
        var settings = (document?["WorkflowPattern"] as JArray)?.OfType<JObject>().ToArray() ?? [];
        var receiver = settings.FirstOrDefault();

        if (receiver is null)
            return result;
        // Added first, so the receiver always holds position 1.
        AddStage(result, receiver, receiver: true);
        var byId = new Dictionary<Guid, JObject>();
        // TryAdd keeps the first setting for a duplicated Id; settings without a parseable Id
        // can't be reached as stages.
        foreach (var setting in settings)
            if (Guid.TryParse(setting["Id"]?.ToString(), out var id))
                byId.TryAdd(id, setting);
        var visited = new HashSet<Guid>();
        // Only the receiver's direct Activities list is followed, in its own order; settings it
        // doesn't reference are not listed.
        foreach (var child in receiver["Activities"] as JArray ?? new JArray())
        {
            // Skips ids that don't parse, repeat an earlier entry, or name no setting.
            if (!Guid.TryParse(child.ToString(), out var id) || !visited.Add(id) || !byId.TryGetValue(id, out var setting)) continue;
            AddStage(result, setting, receiver: false);
        }
        return result;
    }

    internal static WorkflowDocumentationFull BuildFull(Guid workflowId, string? revision, JObject document)
    {
        // Sanitizing comes first so the generator and renderer only ever see the document with
        // protected values removed.
        var sanitized = WorkflowDocumentationSanitizer.Sanitize(document);
        var model = WorkflowDocumentationGenerator.Build(sanitized, new WorkflowDocumentationOptions());
        model = model with { Title = model.Title + " (protected values removed)" };
        var html = WorkflowDocumentationHtmlRenderer.Render(model);
        return new WorkflowDocumentationFull { WorkflowId = workflowId, Revision = revision ?? string.Empty, Html = html };
    }

    private static void AddStage(WorkflowDocumentationSummary result, JObject setting, bool receiver)
    {
        // Reduces an assembly-qualified $type to its bare class name, e.g.
        // "Some.Namespace.HttpSenderSetting, SomeAssembly" to "HttpSenderSetting"; a missing $type
        // gives an empty name and falls to the default arm.
        var type = setting["$type"]?.ToString().Split(',')[0].Split('.').LastOrDefault()?.Trim() ?? string.Empty;
        // Unrecognised types get a generic label chosen by whether the setting is the receiver.
        var (kind, description) = type switch
        {
            "HttpReceiverSetting" => ("HTTP receiver", "Receives requests over HTTP."),
            "MLLPReceiverSetting" => ("MLLP receiver", "Receives messages over MLLP."),
            "TcpReceiverSetting" => ("TCP receiver", "Receives messages over TCP."),
            "DirectoryScanReceiverSetting" => ("Directory receiver", "Reads incoming files."),
            "DatabaseReceiverSetting" => ("Database receiver", "Reads records from a configured database."),
            "TimerReceiverSetting" => ("Timer", "Begins processing on its configured timer."),
            "DicomReceiverSetting" => ("DICOM receiver", "Receives DICOM messages."),
            "AzureServiceBusReceiverSetting" => ("Service Bus receiver", "Receives messages from a configured Service Bus."),
            "HttpSenderSetting" => ("HTTP sender", "Sends a request to a configured HTTP service."),
            "MLLPSenderSetting" => ("MLLP sender", "Sends a message over MLLP."),
            "TcpSenderSetting" => ("TCP sender", "Sends a message over TCP."),
            "DatabaseSenderSetting" => ("Database activity", "Runs a configured database operation."),
            "FileWriterSenderSetting" => ("File writer", "Writes a configured file."),
            "CodeSenderSetting" => ("Code activity", "Runs configured code."),
            "DicomSenderSetting" => ("DICOM sender", "Sends a DICOM message."),
            "AzureServiceBusSenderSetting" => ("Service Bus sender", "Sends a message to a configured Service Bus."),
            "WebServiceReceiverSetting" => ("Web service receiver", "Receives web service requests."),
            "WebServiceSenderSetting" => ("Web service sender", "Calls a configured web service."),
            _ => receiver ? ("Receiver", "Receives input for this workflow.") : ("Activity", "Processes the message.")
        };
        result.Stages.Add(new WorkflowDocumentationStage
        {
            Position = result.Stages.Count + 1,
            Kind = kind,
            Description = description,
            Disabled = setting["Disabled"]?.Type == JTokenType.Boolean && setting["Disabled"]!.Value<bool>()
                       && (setting["DisableNotAvailable"]?.Type != JTokenType.Boolean || !setting["DisableNotAvailable"]!.Value<bool>()),
            Facts = ConnectionFacts(type, setting),
            Endpoints = ConnectionEndpoints(type, setting)
        });
    }

    /// <summary>
    /// Only the two MLLP and two HTTP types yield an endpoint; every other type returns an empty
    /// list.
    /// </summary>
    internal static List<WorkflowDocumentationEndpoint> ConnectionEndpoints(string type, JObject setting)
    {
        var result = new List<WorkflowDocumentationEndpoint>();
        switch (type)
        {
            case "MLLPReceiverSetting":
                // A missing or blank Server means the wildcard 0.0.0.0.
                var host = Host(setting["Server"], "0.0.0.0", out var dynamic);
                var endpoint = new WorkflowDocumentationEndpoint
                {
                    Direction = "In", Protocol = "MLLP", Tls = Tls(setting["UseSsl"]),
                    Port = PortNumber(setting["Port"], 22222)
                };
                // Only a specific host keeps its text; wildcard and loopback are carried by
                // HostKind alone. Host normalises IP text, so "0:0:0:0:0:0:0:0" becomes "::" and
                // is classified AllIPv6.
                if (dynamic) (endpoint.HostKind, endpoint.Host) = ("Dynamic", string.Empty);
                else if (host == ConfiguredAddress) (endpoint.HostKind, endpoint.Host) = ("Unresolved", string.Empty);
                else (endpoint.HostKind, endpoint.Host) = host switch
                {
                    "0.0.0.0" => ("AllIPv4", string.Empty),
                    "::" => ("AllIPv6", string.Empty),
                    "127.0.0.1" or "::1" or "localhost" => ("Loopback", string.Empty),
                    _ => ("Host", host)
                };
                result.Add(endpoint);
                break;
            case "MLLPSenderSetting":
                var destination = Host(setting["Server"], "127.0.0.1", out var destinationDynamic);
                result.Add(new WorkflowDocumentationEndpoint
                {
                    Direction = "Out", Protocol = "MLLP", Tls = Tls(setting["UseSsl"]),
                    HostKind = destinationDynamic ? "Dynamic" : destination == ConfiguredAddress ? "Unresolved" : "Host",
                    Host = destinationDynamic || destination == ConfiguredAddress ? string.Empty : destination,
                    Port = destinationDynamic ? null : PortNumber(setting["Port"], 22222)
                });
                break;
            case "HttpReceiverSetting":
                // Only a JSON boolean true selects the host's own address.
                var localServer = setting["UseIntegrationHostServiceAddress"]?.Type == JTokenType.Boolean
                                  && setting["UseIntegrationHostServiceAddress"]!.Value<bool>();
                result.Add(new WorkflowDocumentationEndpoint
                {
                    Direction = "In", Protocol = "HTTP", Path = Route(setting["ServiceName"]),
                    HostKind = localServer ? "IntegrationHost" : "AnyHostName",
                    Port = localServer ? null : PortNumber(setting["Port"], 8080),
                    Tls = localServer ? null : Tls(setting["UseSsl"])
                });
                break;
            case "HttpSenderSetting":
                var send = new WorkflowDocumentationEndpoint
                {
                    Direction = "Out", Protocol = "HTTP",
                    Method = setting["Method"]?.Type == JTokenType.String && Methods.Contains(setting["Method"]!.ToString().Trim().ToUpperInvariant())
                        ? setting["Method"]!.ToString().Trim().ToUpperInvariant() : string.Empty
                };
                var origin = HttpOrigin(setting["Server"]);
                if (origin == DynamicAddress)
                    send.HostKind = "Dynamic";
                else if (origin != ConfiguredAddress && Uri.TryCreate(origin, UriKind.Absolute, out var address))
                {
                    send.HostKind = "Host";
                    // IPv6 hosts are bracketed as in URLs; other hosts are lower-cased.
                    send.Host = address.HostNameType == UriHostNameType.IPv6 ? "[" + address.IdnHost.Trim('[', ']') + "]" : address.IdnHost.ToLowerInvariant();
                    send.Port = address.Port;
                    send.Tls = address.Scheme == Uri.UriSchemeHttps;
                }
                else send.HostKind = "Unresolved";
                result.Add(send);
                break;
        }
        return result;
    }

    /// <summary>
    /// Null unless the token is a JSON boolean, so a string "true" gives unknown TLS.
    /// </summary>
    private static bool? Tls(JToken? token) => token?.Type == JTokenType.Boolean ? token.Value<bool>() : null;
    /// <summary>
    /// Port returns either digits or a placeholder phrase; the phrase fails to parse and becomes
    /// null.
    /// </summary>
    private static int? PortNumber(JToken? token, int fallback) => int.TryParse(Port(token, fallback), NumberStyles.None, CultureInfo.InvariantCulture, out var port) ? port : null;

    /// <summary>
    /// Builds readable phrases with the same helpers and defaults as ConnectionEndpoints; unlisted
    /// types yield no facts.
    /// </summary>
    internal static List<string> ConnectionFacts(string type, JObject setting)
    {
        var facts = new List<string>();
        switch (type)
        {
            case "MLLPReceiverSetting":
                facts.Add(Listener(setting["Server"], setting["Port"]));
                AddTls(facts, setting["UseSsl"]);
                break;
            case "MLLPSenderSetting":
                facts.Add(Destination(setting["Server"], setting["Port"]));
                AddTls(facts, setting["UseSsl"]);
                break;
            case "HttpReceiverSetting":
                var route = Route(setting["ServiceName"]);
                if (setting["UseIntegrationHostServiceAddress"]?.Type == JTokenType.Boolean && setting["UseIntegrationHostServiceAddress"]!.Value<bool>())
                    facts.Add("Uses the Integration Host's own address, route " + route);
                else
                {
                    // The port text may be the placeholder "(a configured port)" instead of a
                    // number.
                    facts.Add("Listens on port " + Port(setting["Port"], 8080) + " for any host name, route " + route);
                    AddTls(facts, setting["UseSsl"]);
                }
                break;
            case "HttpSenderSetting":
                var method = setting["Method"]?.Type == JTokenType.String && Methods.Contains(setting["Method"]!.ToString().Trim().ToUpperInvariant())
                    ? setting["Method"]!.ToString().Trim().ToUpperInvariant() + " requests" : "requests";
                facts.Add("Sends " + method + " to " + HttpOrigin(setting["Server"]));
                break;
        }
        return facts;
    }

    private static void AddTls(List<string> facts, JToken? token)
    {
        // A missing or non-boolean UseSsl adds no TLS fact at all.
        if (token?.Type == JTokenType.Boolean) facts.Add(token.Value<bool>() ? "TLS on" : "TLS off");
    }

    /// <summary>
    /// Missing or null uses the fallback. An integer or digit-only string from 1 to 65535 is kept,
    /// so "0080" gives "80". NumberStyles.None rejects signs, spaces and decimals, so "-1", " 80"
    /// or 0 give the placeholder.
    /// </summary>
    private static string Port(JToken? token, int fallback)
    {
        if (token is null || token.Type == JTokenType.Null) return fallback.ToString(CultureInfo.InvariantCulture);
        return (token.Type == JTokenType.Integer || token.Type == JTokenType.String)
            && int.TryParse(token.ToString(), NumberStyles.None, CultureInfo.InvariantCulture, out var port)
            && port is >= 1 and <= 65535 ? port.ToString(CultureInfo.InvariantCulture) : "(a configured port)";
    }

    private static string Host(JToken? token, string fallback, out bool dynamic)
    {
        dynamic = false;
        // Absent, null or whitespace-only values use the caller's default address.
        if (token is null || token.Type == JTokenType.Null || (token.Type == JTokenType.String && token.ToString().Trim().Length == 0)) return fallback;
        // Non-string tokens such as numbers or objects become empty text and end as
        // ConfiguredAddress below.
        var text = token.Type == JTokenType.String ? token.ToString().Trim() : string.Empty;
        // Checked before the character filter, which would otherwise report a "${" expression as
        // merely configured.
        if (text.Contains("${", StringComparison.Ordinal)) { dynamic = true; return DynamicAddress; }
        // Over-long values and characters typical of URLs, credentials, paths or templates are not
        // shown.
        if (text.Length == 0 || text.Length > 253 || text.IndexOfAny(['{', '}', '$', '@', '/', '\\', '?', '#', ' ']) >= 0) return ConfiguredAddress;
        // Returns the parsed address's normalised text, not the raw input.
        if (IPAddress.TryParse(text, out var address)) return address.ToString();
        return HostNamePattern.IsMatch(text) ? text.ToLowerInvariant() : ConfiguredAddress;
    }

    private static string Listener(JToken? server, JToken? port)
    {
        // E.g. no Server and Port 2575 gives "Listens on all IPv4 interfaces, port 2575".
        var host = Host(server, "0.0.0.0", out var dynamic);
        var suffix = ", port " + Port(port, 22222);
        // Sentinel phrases are shown as they stand, without the interface wording.
        if (dynamic || host == ConfiguredAddress) return "Listens on " + host + suffix;
        return (host == "0.0.0.0" ? "Listens on all IPv4 interfaces" :
            host == "::" ? "Listens on all IPv6 interfaces" :
            host is "127.0.0.1" or "::1" or "localhost" ? "Listens on this machine only (loopback)" :
            "Listens on " + host) + suffix;
    }

    private static string Destination(JToken? server, JToken? port)
    {
        var host = Host(server, "127.0.0.1", out var dynamic);
        // A dynamic destination omits the port, matching the null port in ConnectionEndpoints.
        return dynamic ? "Sends to " + host : "Sends to " + host + ", port " + Port(port, 22222);
    }

    private static string Route(JToken? token)
    {
        // Only an absent or null value gets the default route; an empty or blank string gives the
        // placeholder instead.
        if (token is null || token.Type == JTokenType.Null) return "/DravaZo/";
        var text = token.Type == JTokenType.String ? token.ToString().Trim().Trim('/') : string.Empty;
        // E.g. " /orders/v1/ " gives "/orders/v1/"; non-strings and routes over 128 characters
        // give the placeholder.
        return text.Length > 0 && text.Length <= 128 && RoutePattern.IsMatch(text) ? "/" + text + "/" : "(a configured route)";
    }

    /// <summary>
    /// Keeps only scheme, host and non-default port, dropping any user info, path, query or
    /// fragment.
    /// </summary>
    private static string HttpOrigin(JToken? token)
    {
        var text = token?.Type == JTokenType.String ? token.ToString().Trim() : string.Empty;
        if (text.Contains("${", StringComparison.Ordinal)) return DynamicAddress;
        // Braces, non-absolute text and schemes other than http or https give the
        // ConfiguredAddress sentinel.
        if (text.IndexOfAny(['{', '}']) >= 0 || !Uri.TryCreate(text, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return ConfiguredAddress;
        var host = uri.HostNameType == UriHostNameType.IPv6 ? "[" + uri.IdnHost.Trim('[', ']') + "]" : uri.IdnHost.ToLowerInvariant();
        // DNS names must also match HostNamePattern in their IdnHost (punycode) form; other host
        // types are rejected.
        if (uri.HostNameType != UriHostNameType.IPv4 && uri.HostNameType != UriHostNameType.IPv6 && (uri.HostNameType != UriHostNameType.Dns || !HostNamePattern.IsMatch(uri.IdnHost))) return ConfiguredAddress;
        return uri.Scheme + "://" + host + (uri.IsDefaultPort ? string.Empty : ":" + uri.Port.ToString(CultureInfo.InvariantCulture));
    }
}
