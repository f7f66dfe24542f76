/*
 * Walks the saved workflow settings to answer three questions: which workflows present a given
 * certificate, which outbound TLS addresses can be checked ahead of time, and what certificate
 * findings an administrator should see. WorkflowsSelecting and OutboundDestinations each expand
 * every workflow into its activities and match them by setting type. Assess does the same walk and
 * counts receivers that use the default certificate. It then appends the default-certificate,
 * unverified-destination and imported-chain findings, in that order. AddUnverifiedDestinations
 * reuses OutboundDestinations and compares its targets with observed connections and stored probe
 * results. Every finding is built by Item, so severity and area are plain strings.
 */
using DravaZo;
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.Receivers;
using DravaZo.Functions.Settings.Senders;
using IntegrationHost.Certificates.Lifecycle;
using IntegrationHost.Certificates.Lifecycle.HttpSys;
using IntegrationHost.Certificates.Lifecycle.Migration;
using IntegrationHost.Certificates.Lifecycle.Outbound;
using IntegrationHost.Certificates.Lifecycle.Roles;
using IntegrationHost.Certificates.Trust;
using IntegrationHost.Types;
using DravaZo.Security;
using DravaZo.Workflow.Functions;

namespace IntegrationHost.Server;

/// <summary>
/// Holds no state of its own: each call rereads the global settings, the host certificate context
/// and the monitor, so a result reflects the configuration at the moment of the call.
/// </summary>
internal static class HostCertificateReadiness
{
    /// <summary>Names the workflow settings whose saved configuration currently
    /// presents the selected certificate, whether for inbound TLS or for outbound
    /// client authentication.</summary>
    internal static IReadOnlyList<string> WorkflowsSelecting(string thumbprint)
    {
        // Keeps only the hex digits, so separators in a pasted thumbprint are ignored; for example
        // 'AB:CD 12' becomes 'ABCD12'. A null or all-separator argument gives an empty string, and
        // the method then returns an empty list instead of comparing against fields that normalise
        // to empty.
        string exact = new(thumbprint?.Where(Uri.IsHexDigit).ToArray() ?? []);
        var names = new List<string>();
        if (exact.Length is 0) { return names; }
        // A missing settings instance, function settings or receiver list gives an empty loop
        // rather than an exception. Each receiver setting here stands for one workflow.
        foreach (var setting in SystemSettings.Instance?.FunctionSettings?.ReceiverSettings?.Cast<ISetting>()
                                 ?? Enumerable.Empty<ISetting>())
        {
            // Failures are caught per workflow, so one unreadable workflow does not hide the
            // others.
            try
            {
                // Receivers are matched on the certificate they present and senders on the client
                // certificate they authenticate with. Any other setting type never matches.
                if (Setting.GetAllSettingInstances(setting).Any(candidate => candidate switch
                    {
                        IMLLPReceiverSetting mllp => SelectsThumbprint(mllp.CertificateThumbPrint),
                        IHttpReceiverSetting http => SelectsThumbprint(http.CertificateThumbPrint),
                        IMLLPSenderSetting sender => SelectsThumbprint(sender.AuthenticationCertificateThumbprint),
                        IHttpSenderSetting http => SelectsThumbprint(http.AuthenticationCertificateThumbprint),
                        IWebServiceSenderSetting web => SelectsThumbprint(web.AuthenticationCertificateThumbprint),
                        _ => false
                    }))
                {
                    // A workflow selects the certificate once, even though several of
                    // its activities may name it.
                    names.Add(setting.Name);
                }
            }
            catch (Exception)
            {
                // The unreadable workflow is still listed, with a marker, because it cannot be
                // ruled out as a user of the certificate.
                names.Add($"{setting.Name} (could not be read)");
            }
        }
        return names;

        // Normalises the configured value the same way as the argument and compares
        // case-insensitively, so 'abcd' matches 'ABCD'. A value for which IsReference is true is
        // excluded even when its hex digits equal the thumbprint.
        bool SelectsThumbprint(string? value)
            => string.Equals(new string(value?.Where(Uri.IsHexDigit).ToArray() ?? []),
                   exact, StringComparison.OrdinalIgnoreCase)
               && !ManagedCertificateReferences.IsReference(value);
    }

    /// <summary>An outbound address that the host does not check in advance, with the
    /// reason; Scope names its endpoint when one is known.</summary>
    internal sealed record UnprobedDestination(
        Guid WorkflowId,
        string Activity,
        string Reason,
        string? Scope = null);

    /// <summary>
    /// Probed holds addresses that can be checked ahead of time, and NotProbed those that cannot,
    /// with the reason for each. UnknownWorkflows holds the unreadable workflows plus every
    /// workflow that has an unprobed destination without a Scope.
    /// </summary>
    internal sealed record OutboundDestinationInventory(
        IReadOnlyList<OutboundProbeTarget> Probed,
        IReadOnlyList<UnprobedDestination> NotProbed,
        IReadOnlyList<Guid> UnknownWorkflows);

    /// <summary>Every address a workflow's outbound transports call with their server
    /// certificates validated strictly. Addresses configured to come from message
    /// data cannot be resolved in advance, and settings that could not be read are
    /// reported rather than silently omitted.</summary>
    internal static OutboundDestinationInventory OutboundDestinations()
    {
        var probed = new List<OutboundProbeTarget>();
        var notProbed = new List<UnprobedDestination>();
        // This is a set, so a workflow that fails in several ways appears once.
        var unknownWorkflows = new HashSet<Guid>();
        // ToList takes a snapshot of the receiver list before the walk.
        foreach (var setting in SystemSettings.Instance?.FunctionSettings?.ReceiverSettings?.Cast<ISetting>().ToList()
                                 ?? new List<ISetting>())
        {
            // Activities inside disabled workflows are skipped like everything else
            // the engine does not run.
            if (setting is ReceiverSetting { Disabled: true }) { continue; }
            List<ISetting> activities;
            // A workflow that cannot be expanded is recorded as unknown and skipped, and the rest
            // of the inventory is still built.
            try { activities = Setting.GetAllSettingInstances(setting); }
            catch (Exception) { unknownWorkflows.Add(setting.Id); continue; }
            foreach (var activity in activities)
            {
                // Disabled activities inside an enabled workflow are skipped as well.
                if (activity is ActivitySetting { Disabled: true }) { continue; }
                switch (activity)
                {
                    // Only MLLP senders with TLS turned on are considered, because plain MLLP
                    // presents no certificate to check.
                    case IMLLPSenderSetting { UseSsl: true } sender:
                        // Null means the value was blank or still held a placeholder after global
                        // variables were substituted.
                        var server = ResolveGlobalVariables(sender.Server);
                        // Rejected when it is unresolved, when Uri.CheckHostName does not
                        // recognise it as a host name or IP address, or when the port is outside 1
                        // to 65535; for example, port 0 or 70000 lands here.
                        if (server is null || Uri.CheckHostName(server) is UriHostNameType.Unknown
                            || sender.Port is <= 0 or > 65535)
                        {
                            // No Scope is given, so the workflow is later counted as unknown.
                            notProbed.Add(new UnprobedDestination(setting.Id,
                                $"MLLP sender '{((ISetting)sender).Name}'",
                                "its server is set from message data or is not a valid address"));
                        }
                        else
                        {
                            // One target is added per activity, so the same endpoint can appear
                            // several times. Callers group the targets by scope key.
                            probed.Add(new OutboundProbeTarget(
                                TlsEndpoint.Create(TlsTransport.Mllp, server, sender.Port), setting.Id));
                        }
                        break;
                    // HTTP senders are passed on whatever their scheme, because AddHttps drops
                    // non-HTTPS addresses itself.
                    case IHttpSenderSetting http:
                        AddHttps(setting.Id, $"HTTP sender '{((ISetting)http).Name}'",
                            http.Server, http.UseProxy, probed, notProbed);
                        // With OAuth 2 authentication the token endpoint is a second TLS
                        // destination. It uses the sender's own proxy setting.
                        if (http.AuthenticationMode == HttpAuthenticationModes.OAuth2
                            && http.OAuthSettings is { } oauth)
                        {
                            AddHttps(setting.Id,
                                $"HTTP sender '{((ISetting)http).Name}' OAuth token endpoint",
                                oauth.TokenEndpoint, http.UseProxy, probed, notProbed);
                        }
                        break;
                    case IWebServiceSenderSetting web:
                        // The service address and the WSDL address are each classified under their
                        // own activity label.
                        AddHttps(setting.Id, $"Web service sender '{((ISetting)web).Name}'",
                            web.Server, web.UseProxy, probed, notProbed);
                        AddHttps(setting.Id, $"Web service sender '{((ISetting)web).Name}' WSDL",
                            web.Wsdl, web.UseProxy, probed, notProbed);
                        break;
                }
            }
        }

        // Unprobed items without a Scope are addresses that could not be resolved at all, so their
        // workflows become unknown. Proxied items whose endpoint could be built carry a scope and
        // leave their workflow known.
        unknownWorkflows.UnionWith(notProbed.Where(item => item.Scope is null).Select(item => item.WorkflowId));
        return new OutboundDestinationInventory(
            probed,
            notProbed,
            unknownWorkflows.ToArray());
    }

    /// <summary>
    /// Sorts one configured address into probed or notProbed, or drops it when it is empty or not
    /// HTTPS.
    /// </summary>
    private static void AddHttps(
        Guid workflowId, string activity, string? configured, ProxySettings proxy,
        List<OutboundProbeTarget> probed, List<UnprobedDestination> notProbed)
    {
        if (string.IsNullOrWhiteSpace(configured)
            || !IsHttps(configured) && !configured.TrimStart().StartsWith("${", StringComparison.Ordinal))
        { return; }
        // An unresolved placeholder or a value that is not an absolute URI is reported without a
        // Scope.
        var resolved = ResolveGlobalVariables(configured);
        if (resolved is null
            || !Uri.TryCreate(resolved, UriKind.Absolute, out var uri))
        {
            notProbed.Add(new UnprobedDestination(workflowId, activity,
                "its address is set from message data or is not a valid URL"));
            return;
        }
        // A placeholder that resolved to a non-HTTPS URL is dropped here, like a literal http
        // address.
        if (uri.Scheme != Uri.UriSchemeHttps) { return; }
        // By operator precedence this is Custom || (default proxy present && not bypassed). A
        // Deployment setting counts only when the process default proxy exists and does not bypass
        // this URI. Any other setting goes direct.
        if (proxy == ProxySettings.ManualProxy
            || (proxy == ProxySettings.UseDefaultProxy
                ? System.Net.WebRequest.DefaultWebProxy
                : null) is { } defaultProxy
            && !defaultProxy.IsBypassed(uri))
        {
            // No credentials or TLS session reach a proxy during readiness probing.
            TlsEndpoint.TryFromHttpsUri(uri, out var proxyEndpoint, out _);
            // Scope is the endpoint's scope key when the URI converts to a TLS endpoint; otherwise
            // it is null, which also marks the workflow unknown.
            notProbed.Add(new UnprobedDestination(workflowId, activity,
                "the workflow reaches it through a proxy", proxyEndpoint?.ScopeKey));
            return;
        }
        // A URI that TryFromHttpsUri rejects is dropped with no note.
        if (TlsEndpoint.TryFromHttpsUri(uri, out var probe, out _))
        { probed.Add(new OutboundProbeTarget(probe, workflowId)); }
    }

    /// <summary>Substitutes global variables; a value that still holds a placeholder
    /// afterwards comes from message data and cannot be resolved in advance.</summary>
    private static string? ResolveGlobalVariables(string? configured)
    {
        // Blank input is treated like a value that cannot be resolved.
        if (string.IsNullOrWhiteSpace(configured)) { return null; }
        var resolved = DravaZo.GlobalVariables.GlobalVariables.Instance
            .ReplaceVariablePlaceHoldersWithGlobalVaraibleValues(configured).Trim();
        return resolved.Contains("${", StringComparison.Ordinal) ? null : resolved;
    }

    /// <summary>
    /// Adds per-activity findings in workflow order, then the installation-wide findings once every
    /// workflow has been visited.
    /// </summary>
    internal static List<CertificateReadinessItem> Assess()
    {
        var items = new List<CertificateReadinessItem>();
        var context = HostCertificateService.Context;
        var workflows = SystemSettings.Instance?.FunctionSettings?.ReceiverSettings?.Cast<ISetting>().ToList()
                        ?? new List<ISetting>();
        // Counts TLS receivers using the default certificate across all workflows.
        // AddDefaultCertificate uses the total in its wording.
        var defaultCertificateReceivers = 0;

        // Unlike OutboundDestinations, this loop does not skip disabled workflows or activities.
        foreach (var receiverParent in workflows)
        {
            var workflowId = receiverParent.Id;
            List<ISetting> activities;
            // A read failure becomes a Warning carrying the exception message, and the assessment
            // continues with the next workflow.
            try { activities = Setting.GetAllSettingInstances(receiverParent); }
            catch (Exception ex)
            {
                items.Add(Item("Warning", "Workflow", workflowId,
                    $"Workflow '{receiverParent.Name}' could not be read for certificate readiness: {ex.Message}", string.Empty));
                continue;
            }

            foreach (var setting in activities)
            {
                switch (setting)
                {
                    case IMLLPReceiverSetting { UseSsl: true } mllp:
                        // An MLLP receiver with TLS on the default certificate adds to the count,
                        // and mutual TLS also checks its client thumbprints.
                        if (mllp.UseDefaultSSLCertificate) { defaultCertificateReceivers++; }
                        if (mllp.AuthenticationType == AuthenticationType.Certificate)
                        { AddClientCertificate(items, workflowId, $"MLLP receiver '{((ISetting)mllp).Name}'", mllp.ClientCertificateThumbPrint); }
                        break;
                    case IHttpReceiverSetting { UseSsl: true } http:
                        // Receivers not on the service address that use the default certificate or
                        // a managed reference get a binding report when the HTTP.sys lifecycle
                        // exists.
                        if (!http.UseIntegrationHostServiceAddress
                            && HostHttpSysBindings.Lifecycle is not null
                            && (http.UseDefaultSSLCertificate || ManagedCertificateReferences.IsReference(http.CertificateThumbPrint)))
                        {
                            if (http.UseDefaultSSLCertificate) { defaultCertificateReceivers++; }
                            items.Add(HttpSysBindingItem(http, workflowId));
                        }
                        else if (http.UseDefaultSSLCertificate && !http.UseIntegrationHostServiceAddress)
                        {
                            // Without the lifecycle, a receiver on the default certificate is
                            // still counted and warned about. A managed-reference receiver gets no
                            // binding item in that case.
                            defaultCertificateReceivers++;
                            items.Add(Item(
                                "Warning", "HttpSysBinding", workflowId,
                                $"HTTP receiver '{((ISetting)http).Name}' listens through HTTP.sys on port {http.Port} with the existing default certificate binding. " +
                                "That binding is not renewed or replaced automatically here: changing HTTP.sys bindings needs the lower-privilege (Restricted) service mode with the separately installed privileged helper, which this host is not running in.",
                                "Until then this binding keeps its current certificate and is monitored; plan its renewal with your administrator. Receivers on the Integration Host service address use the host's managed certificate."));
                        }
                        // Client certificate rules are checked whichever binding branch ran,
                        // including for receivers on the service address.
                        if (http.RequireClientCertificate)
                        { AddClientCertificate(items, workflowId, $"HTTP receiver '{((ISetting)http).Name}'", http.ClientCertificateThumbPrint); }
                        break;
                    // Outbound senders produce only informational notes.
                    case IMLLPSenderSetting { UseSsl: true } sender:
                        items.Add(Item("Info", "Outbound", workflowId,
                            $"MLLP sender '{((ISetting)sender).Name}' connects with TLS to {sender.Server}:{sender.Port}. Its certificate is now validated strictly.",
                            "If that server uses a private or self-signed certificate, approve its root or certificate for this address in Certificates."));
                        break;
                    // HTTP and web service senders are noted only when their literal server text
                    // starts with https:, so an address held in a placeholder gets no note here.
                    case IHttpSenderSetting http when IsHttps(http.Server):
                        items.Add(Item("Info", "Outbound", workflowId,
                            $"HTTP sender '{((ISetting)http).Name}' connects to {http.Server}. Its certificate is now validated strictly.",
                            "If that server uses a private or self-signed certificate, approve its root or certificate for this address in Certificates."));
                        break;
                    case IWebServiceSenderSetting web when IsHttps(web.Server):
                        items.Add(Item("Info", "Outbound", workflowId,
                            $"Web service sender '{((ISetting)web).Name}' connects to {web.Server}. Its certificate is now validated strictly.",
                            "If that server uses a private or self-signed certificate, approve its root or certificate for this address in Certificates."));
                        break;
                }
            }
        }

        // Called after the loop so that the receiver count is complete.
        AddDefaultCertificate(items, context, defaultCertificateReceivers);
        AddUnverifiedDestinations(items);
        AddImportedChainPresentation(items, context);
        return items;
    }

    /// <summary>An imported certificate is sent with the public authorities it was
    /// packaged with when an MLLP connection uses it. Without a protected cache the
    /// host still gives such a connection the authorities it already trusts, but an
    /// HTTP, SOAP or OAuth request then depends on the partner already holding those
    /// authorities. State that plainly before such a workflow does business.</summary>
    private static void AddImportedChainPresentation(
        List<CertificateReadinessItem> items, HostCertificateContext? context)
    {
        var cache = context?.IntermediateCache;
        // Nothing is reported when there is no context or cache, or when the cache status is
        // Available.
        if (cache is null || cache.Status.State == "Available") { return; }
        // The context is non-null here because a non-null cache was read from it. Only imported
        // certificates marked for client authentication are examined.
        foreach (var certificate in context!.Imported.Certificates.Where(item => item.ClientAuthentication))
        {
            // The certificates returned by ChainFor are disposed in the finally block, both when
            // the loop continues and when it goes on to report.
            var chain = context.Imported.ChainFor(certificate.Thumbprint);
            try
            {
                // Only chains that hold at least one public intermediate are reported.
                if (!chain.Any(ImportedIntermediateCache.IsPublicIntermediate)) { continue; }
            }
            finally
            {
                foreach (var item in chain) { item.Dispose(); }
            }
            // Guid.Empty marks a finding about the installation rather than a workflow. The
            // suggested remedy differs on Linux.
            items.Add(Item(
                "Warning", "ImportedClientChain", Guid.Empty,
                $"The imported certificate {certificate.Subject} ({certificate.Thumbprint}) is sent without its issuing authorities by HTTP, SOAP and OAuth requests: {cache.Status.Detail} " +
                "A partner that does not already hold those authorities refuses it there; MLLP connections send them.",
                OperatingSystem.IsLinux()
                    ? "Give the Integration Host service account a private profile (HOME owned by it, mode 0700), or ask the partner to install the issuing authorities."
                    : "Ask the partner to install the issuing authorities; this platform cannot supply them through the service's intermediate cache."));
        }
    }

    /// <summary>An outbound address whose certificate has never been seen is flagged,
    /// so a workflow that is about to be exercised for the first time is not its
    /// administrators' first warning that a partner is offline or refuses the
    /// certificate. Alert server certificates are listed too: they are only
    /// contacted when an alert is sent, so they are never dialled in advance.</summary>
    private static void AddUnverifiedDestinations(List<CertificateReadinessItem> items)
    {
        OutboundDestinationInventory inventory;
        // A failure to build the inventory drops every outbound finding, and the alert notes below
        // as well.
        try { inventory = OutboundDestinations(); }
        catch (Exception) { return; }
        // Each unresolvable or proxied destination becomes a warning tied to its workflow.
        foreach (var item in inventory.NotProbed)
        {
            items.Add(Item(
                "Warning", "OutboundNotVerified", item.WorkflowId,
                $"{item.Activity}: its server certificate is not verified in advance because {item.Reason}. " +
                "It is still validated strictly on every connection.",
                "Watch this workflow's notices for certificate refusals."));
        }

        // With no host context the observations are empty, so every probe target counts as never
        // seen.
        var observed = HostCertificateService.Context?.OutboundObservations.Snapshot()
            ?? Array.Empty<(string Scope, Guid WorkflowId, TlsTrustDecision Decision)>();
        // Keeps the latest evaluation time per scope; for example, decisions at 09:00 and 10:30
        // give 10:30.
        var lastSeen = observed
            .GroupBy(item => item.Scope, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Max(item => item.Decision.EvaluatedAtUtc), StringComparer.Ordinal);
        // Assumes one probe result per scope key, since ToDictionary throws on a duplicate key.
        var probeResults = HostCertificateMonitor.ProbeResults()
            .ToDictionary(result => result.Endpoint.ScopeKey, StringComparer.Ordinal);
        // Grouping by scope key assesses each endpoint once, even when several workflows use it.
        foreach (var endpoint in inventory.Probed.GroupBy(target => target.Endpoint.ScopeKey))
        {
            var haveSeen = lastSeen.TryGetValue(endpoint.Key, out var seen);
            probeResults.TryGetValue(endpoint.Key, out var probed);
            // A failed probe counts only if the endpoint was never seen or the failure is newer.
            // Seen at 10:30, a failure at 10:00 gives no finding, while a failure at 11:00 gives
            // one.
            var lastProbeFailed = probed is { Outcome: OutboundProbeOutcome.Unreachable }
                && (!haveSeen || probed.CheckedUtc > seen);
            // An endpoint that has been seen, with no newer failure, is treated as verified and
            // skipped.
            if (haveSeen && !lastProbeFailed) { continue; }
            // probed is non-null whenever lastProbeFailed is true. An endpoint that was never seen
            // and has no failed probe reads as not checked yet.
            var state = lastProbeFailed
                ? $"could not be reached when last checked ({probed!.Problem})"
                    + (haveSeen ? $"; its certificate was last seen {seen.UtcDateTime:yyyy-MM-dd HH:mm} UTC" : string.Empty)
                : "has not been checked yet";
            // One warning is added per distinct workflow, so a workflow that reaches the endpoint
            // from two activities gets it once.
            foreach (var workflowId in endpoint.Select(target => target.WorkflowId).Distinct())
            {
                items.Add(Item(
                    "Warning", "OutboundNotVerified", workflowId,
                    $"{endpoint.Key} {state}, so its certificate is not verified now.",
                    "It is checked again while idle and on every connection; no action is needed unless a refusal is reported."));
            }
        }

        List<Alert> alerts;
        // A failure to load alerts ends the method quietly; the workflow findings are already
        // added.
        try { alerts = WorkflowHost.Instance.GetAllAlerts(); }
        catch (Exception) { return; }
        // Only email alerts with a server set are listed, under Guid.Empty because they belong to
        // no workflow.
        foreach (var alert in alerts.Where(alert => alert.AlertMethod == AlertMethods.SmtpEmail
                                                    && !string.IsNullOrWhiteSpace(alert.SmtpServer)))
        {
            items.Add(Item(
                "Info", "OutboundNotVerified", Guid.Empty,
                $"The alert mail server {alert.SmtpServer.Trim()}:{alert.Port} is not checked in advance " +
                "(no mail or credentials are sent by checks). Its certificate is validated strictly whenever an alert is sent.",
                "Send a test alert after changing certificates or mail servers."));
        }
    }

    private static void AddDefaultCertificate(List<CertificateReadinessItem> items, HostCertificateContext? context, int defaultCertificateReceivers)
    {
        if (context is null) { return; }
        // Every server certificate role is checked, and only those whose selection source is
        // LegacyDefault count.
        var legacyRoles = Enum.GetValues<ServerCertificateRole>()
            .Where(role => context.Roles.Selection(role).Source == ServerCertificateSource.IntegrationHostDefault).ToList();
        if (legacyRoles.Count == 0) { return; }
        // The first legacy role's current certificate is loaded and described for all the legacy
        // roles.
        var legacyCertificate = context.Roles.Current(legacyRoles[0]);
        // The listener role becomes a fixed phrase and every other role the receiver count. A
        // listener plus one other role with 3 receivers joins both phrases with 'and'.
        var roleNoun = string.Join(" and ", legacyRoles.Select(role => role == ServerCertificateRole.HostListener
            ? "the Integration Host listener"
            : $"{defaultCertificateReceivers} TLS receiver(s) set to use the default certificate"));
        // A certificate that cannot be loaded gives an Action item, and the method stops before
        // classification.
        if (legacyCertificate is null)
        {
            items.Add(Item("Action", "DefaultCertificate", Guid.Empty,
                "The existing default certificate used by " + roleNoun + " cannot be loaded.",
                "Select a managed or organisation certificate for those roles in Certificates."));
            return;
        }
        var assessment = LegacyCertificateClassifier.Classify(legacyCertificate);
        // Any class not matched above, including a new value, is described as the organisation's
        // certificate.
        var fit = assessment.Classification switch
        {
            LegacyCertificateClass.GeneratedByIntegrationHost => "matches the certificate earlier versions generated (this is a match, not proof)",
            LegacyCertificateClass.GeneratedByIntegrationHostButDifferent => "is named like the generated certificate but differs from it, so it may be your organisation's",
            _ => "appears to be your organisation's certificate"
        };
        // Severity is Warning whenever the classifier returned any warning. The warnings and
        // evidence are joined into the message.
        items.Add(Item(assessment.Warnings.Count > 0 ? "Warning" : "Info", "DefaultCertificate", Guid.Empty,
            $"The existing default certificate ({legacyCertificate.Subject}, thumbprint {legacyCertificate.Thumbprint}) is still used by {roleNoun}. " +
            $"It {fit}. {string.Join(" ", assessment.Warnings)} Evidence: {string.Join(" ", assessment.Evidence)}",
            "To upgrade, select Review upgrade steps on the Certificates page. Arrange for clients and partners to trust " +
            "this installation's authority before choosing a managed certificate for each affected role. The existing " +
            "certificate stays in use until you switch."));
    }

    private static void AddClientCertificate(List<CertificateReadinessItem> items, Guid workflowId, string receiver, string? configured)
    {
        // Counts the raw entries split on commas, semicolons and line breaks, ignoring blank ones;
        // for example, 'AB12, ;' gives one entry.
        var listed = (configured ?? string.Empty)
            .Split([',', ';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Count(entry => !string.IsNullOrWhiteSpace(entry));
        // Parse counts the entries it accepts as complete. For 'X;AB12', if only X parses, listed
        // is 2 and complete is 1, so one entry is reported.
        var complete = ClientCertificateThumbprints.Parse(configured ?? string.Empty).Count;
        // Zero complete entries gives an Action item, whether the field is empty or holds only
        // partial values.
        if (complete is 0)
        {
            items.Add(Item("Action", "ClientCertificate", workflowId, receiver +
                " requires a client certificate but has no complete thumbprint configured, so every client is now refused (partial or empty values used to match more than intended).",
                "Enter each permitted client certificate's complete SHA-1 or SHA-256 thumbprint."));
        }
        else if (complete < listed)
        {
            // The word 'entry' or 'entries' is chosen from the difference, which is always at
            // least 1 in this branch.
            items.Add(Item("Action", "ClientCertificate", workflowId,
                $"{receiver} has {listed - complete} client certificate thumbprint entr{(listed - complete == 1 ? "y" : "ies")} that are not complete thumbprints and now match nothing.",
                "Replace partial thumbprints with each client certificate's complete SHA-1 or SHA-256 thumbprint."));
        }
    }

    /// <summary>
    /// A text test only: leading whitespace is allowed and the scheme is matched in any case. Null
    /// or a placeholder gives false.
    /// </summary>
    private static bool IsHttps(string? address)
        => address?.TrimStart().StartsWith("https:", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>What the installation actually knows about an HTTP.sys binding: the
    /// certificate bound to its endpoint, the renewal stage the host is at, and any
    /// reason the host refuses those receivers. A refused binding leaves its
    /// receivers stopped, so that state must be visible rather than left to a log.</summary>
    private static CertificateReadinessItem HttpSysBindingItem(IHttpReceiverSetting http, Guid workflowId)
    {
        var url = http.GetURL(true);
        // Maps the receiver URL to an HTTP.sys endpoint prefix. When the result is null, problem
        // holds the reason.
        var endpoint = HttpSysBindingLifecycle.EndpointFor(url, out var problem);
        if (endpoint is null)
        {
            return Item(
                "Action", "HttpSysBinding", workflowId,
                $"HTTP receiver '{((ISetting)http).Name}' ({url}) cannot use a managed HTTP.sys binding: {problem}",
                "Use a supported address, or the Integration Host service address.");
        }
        // Reports are matched by exact prefix string. No match means no check has run for this
        // endpoint yet.
        var report = HostHttpSysBindings.Reports.FirstOrDefault(item => item.EndpointPrefix == endpoint);
        if (report is null)
        {
            return Item(
                "Info", "HttpSysBinding", workflowId,
                $"HTTP receiver '{((ISetting)http).Name}' ({url}) is served through the HTTP.sys binding {endpoint}; it has not been checked yet.",
                "The next certificate check reports what it presents.");
        }
        var bound = report.Bound;
        // When Bound is set it is described by thumbprint, SHA-256, expiry date and names. That
        // description is used by both the accepted and the refused message.
        if (bound is not null)
        {
            var presented = $"the certificate {bound.Thumbprint} (SHA-256 {bound.CertificateSha256}, valid until "
                            + $"{bound.NotAfter:yyyy-MM-dd}) issued by this installation for "
                            + $"{string.Join(", ", bound.Names)}";
            // For an accepted binding, both severity and remedy follow NeedsAdministrator.
            if (!report.Refused)
            {
                return Item(
                    report.NeedsAdministrator ? "Warning" : "Info", "HttpSysBinding", workflowId,
                    $"HTTP receiver '{((ISetting)http).Name}' ({url}) is served through the HTTP.sys binding {endpoint}, which presents {presented}. " +
                    $"That certificate's key is held by the privileged helper for this endpoint only; it is not the managed server certificate used by the host listener and MLLP receivers. " +
                    $"{report.Stage}: {report.Detail}",
                    report.NeedsAdministrator ? "A server administrator must act on the stage shown." : "It is renewed automatically before it expires.");
            }
            // A refused binding is always a Warning, since its receivers are stopped.
            return Item(
                "Warning", "HttpSysBinding", workflowId,
                $"HTTP receiver '{((ISetting)http).Name}' ({url}): the HTTP.sys binding {endpoint} presents {presented}, which is refused; its receivers are stopped. " +
                $"{report.Detail}",
                "A server administrator approves the replacement policy if one is pending; the receivers start again once a replacement is bound.");
        }
        // With nothing bound, the endpoint still presents its earlier certificate, and severity
        // again follows NeedsAdministrator.
        return Item(
            report.NeedsAdministrator ? "Warning" : "Info", "HttpSysBinding", workflowId,
            $"HTTP receiver '{((ISetting)http).Name}' ({url}) is served through the HTTP.sys binding {endpoint}, which still presents its existing certificate; " +
            $"no certificate from this installation has been bound yet. {report.Stage}: {report.Detail}",
            report.NeedsAdministrator
                ? "A server administrator must act on the stage shown (for example approve the renewal policy on this server)."
                : "The binding is replaced automatically once its renewal policy is approved.");
    }

    /// <summary>
    /// Every finding is built here, so all items carry the same five fields.
    /// </summary>
    private static CertificateReadinessItem Item(string severity, string area, Guid workflowId, string message, string remediation)
        => new() { Severity = severity, Area = area, WorkflowId = workflowId, Message = message, Remediation = remediation };
}
