using DravaZo.Functions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;

namespace DravaZo.LicenseService
{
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
}
