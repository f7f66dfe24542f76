/*
 * Talks to a licence server over HTTP. The constructor builds one HttpClient with the proxy and
 * timeout choices from LicenseServiceClientOptions. Each public method wraps its arguments in a
 * request class and hands it to the private Post, which sends it as JSON and turns the JSON answer
 * into the requested type. Licence numbers arrive as strings and are parsed to Guid before
 * anything is sent. Every call blocks the calling thread until the answer is read, and the one
 * HttpClient serves all calls until Dispose.
 */
using DravaZo.Functions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;

namespace DravaZo.LicenseService
{
    /// <summary>
    /// Read once by the LicenseServiceClient constructor: Proxy takes precedence over
    /// UseDefaultProxy, and a null Timeout means 30 seconds.
    /// </summary>
    public class LicenseServiceClientOptions
    {
        public TimeSpan? Timeout { get; set; }
        public bool UseDefaultProxy { get; set; }
        public bool UseDefaultProxyCredentials { get; set; }
        public IWebProxy Proxy { get; set; }
        public ICredentials ProxyCredentials { get; set; }
    }

    public class Res
    {
        public Guid Result { get; set; }
        public string URL { get; set; }
        public bool Force { get; set; }
    }
    public class WorkflowHostRes
    {
        public Guid Result { get; set; }
        public string URL { get; set; }
        public List<Guid> Workflows { get; set; } = new List<Guid>();
    }
    public class Workflow
    {
        public string WorkflowId { get; set; }
        public string InstanceId { get; set; }
        public string Name { get; set; }
    }
    public class WFU
    {
        public int C { get; set; }     // Consumption
        public string WID { get; set; }     // WorkflowId
    }

    /// <summary>
    /// Request bodies for Post; with default Newtonsoft settings each public property is written
    /// under its own name as a JSON key, so renaming a property changes what the server receives.
    /// </summary>
    class LicenseCheckRequest
    {
        public Guid LicenseNumber { get; set; }
        public string Version { get; set; }
        public int? F { get; set; }
    }
    class WorkflowHostCheckRequest
    {
        public Guid LicenseNumber { get; set; }
        public string Version { get; set; }
        public string InstanceId { get; set; }
        public List<Workflow> Usage { get; set; }
    }
    class WorkflowHostWFUCheckRequest
    {
        public Guid LicenseNumber { get; set; }
        public string Version { get; set; }
        public string InstanceId { get; set; }
        public List<WFU> Usage { get; set; }
    }
    class UpdateWorkflowHostRequest
    {
        public Guid LicenseNumber { get; set; }
        public string InstanceId { get; set; }
        public string Name { get; set; }
    }
    class AddWorkflowRequest
    {
        public Guid LicenseNumber { get; set; }
        public string WorkflowId { get; set; }
        public string Name { get; set; }
        public string InstanceId { get; set; }
    }
    class RemoveWorkflowRequest
    {
        public Guid LicenseNumber { get; set; }
        public string WorkflowId { get; set; }
        public string InstanceId { get; set; }
    }
    class TrialLicenseRequest
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string EmailAddress { get; set; }
        public string Company { get; set; }
        public Guid ExistingDravaZoLicenseNumber { get; set; }
        public string RollingCode { get; set; }
        public int Instructions { get; set; }
        public string Phone { get; set; }
        public string Country { get; set; }
        public string City { get; set; }
        public string UserDescription { get; set; }
        public string Reason { get; set; }
    }
    class TrialLicenseResponse
    {
        public Guid License { get; set; }
    }

    /// <summary>
    /// Client of the licence server: each call POSTs its request as JSON to a path under the server address and
    /// reads the JSON answer. A refused or failed request throws, so nothing is taken as licensed without the
    /// server's answer.
    /// </summary>
    public class LicenseServiceClient : IDisposable
    {
        private readonly HttpClient httpClient;

        public LicenseServiceClient(Uri serverAddress, LicenseServiceClientOptions options)
        {
            var handler = new HttpClientHandler();
            if (options.Proxy != null)
            {
                // The credentials are written onto the caller's own proxy object, so a null
                // ProxyCredentials clears any credentials it already carried.
                options.Proxy.Credentials = options.ProxyCredentials;
                handler.Proxy = options.Proxy;
            }
            else if (options.UseDefaultProxy)
            {
                // The handler keeps the system proxy; with UseDefaultProxyCredentials false it
                // sends no credentials to that proxy.
                handler.DefaultProxyCredentials = options.UseDefaultProxyCredentials ? CredentialCache.DefaultCredentials : null;
            }
            else
            {
                // Neither a given proxy nor the default one was asked for, so requests go straight
                // to the server.
                handler.UseProxy = false;
            }
            // Relative paths such as "WorkflowHost/Check" are resolved against BaseAddress, so an
            // address with a path of its own needs a trailing slash, or its last segment is
            // replaced.
            httpClient = new HttpClient(handler) { BaseAddress = serverAddress, Timeout = options.Timeout ?? TimeSpan.FromSeconds(30) };
        }

        /// <summary>Checks the licence of a workflow host; the answer names the result and the workflows it may run.</summary>
        public WorkflowHostRes CheckWorkflowHostLicense(string licenseNumber, string version, string instanceId)
        {
            // Guid.Parse throws FormatException for a licence number that is not a GUID, before
            // any request is made; Usage is always sent as an empty list.
            return Post<WorkflowHostRes>("WorkflowHost/Check", new WorkflowHostCheckRequest { LicenseNumber = Guid.Parse(licenseNumber), Version = version, InstanceId = instanceId, Usage = new List<Workflow>() });
        }

        public void UpdateWorkflowHost(string licenseNumber, string instanceId, string name)
        {
            // The answer is read into object and dropped, so only a failure status matters here,
            // through the exception thrown in Post.
            Post<object>("WorkflowHost/Update", new UpdateWorkflowHostRequest { LicenseNumber = Guid.Parse(licenseNumber), InstanceId = instanceId, Name = name });
        }

        public bool RemoveWorkflowFromWorkflowHost(string licenseNumber, string workflowId, string instanceId)
        {
            // The answer body has to be a JSON boolean for Post<bool> to read it.
            return Post<bool>("WorkflowHost/RemoveWorkflow", new RemoveWorkflowRequest { LicenseNumber = Guid.Parse(licenseNumber), WorkflowId = workflowId, InstanceId = instanceId });
        }

        public bool AddWorkflowToWorkflowHost(string licenseNumber, Workflow workflow)
        {
            return Post<bool>("WorkflowHost/AddWorkflow", new AddWorkflowRequest { LicenseNumber = Guid.Parse(licenseNumber), WorkflowId = workflow.WorkflowId, Name = workflow.Name, InstanceId = workflow.InstanceId });
        }

        /// <summary>
        /// Serialises the request, POSTs it and blocks on both the send and the body read with
        /// GetAwaiter().GetResult(), which rethrows the original exception, such as the
        /// cancellation on timeout, rather than an AggregateException.
        /// </summary>
        private T Post<T>(string path, object request)
        {
            using var content = new StringContent(JsonConvert.SerializeObject(request), System.Text.Encoding.UTF8, "application/json");
            using var response = httpClient.PostAsync(path, content).GetAwaiter().GetResult();
            // The body is read before the status check so that a refusal can quote the server's
            // text in the exception.
            string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                // Example: a 403 on WorkflowHost/Check gives a message with the base address, the
                // path, "403 Forbidden" and the body, and the exception also carries the status
                // code.
                throw new HttpRequestException("The licence server at " + httpClient.BaseAddress + " refused " + path + ": " + (int)response.StatusCode + " " + response.ReasonPhrase + ". " + body, null, response.StatusCode);
            }
            return JsonConvert.DeserializeObject<T>(body);
        }

        /// <summary>
        /// The HttpClient was given its handler without asking to keep it, so disposing the client
        /// disposes the handler too.
        /// </summary>
        public void Dispose()
        {
            httpClient.Dispose();
        }
    }
}
