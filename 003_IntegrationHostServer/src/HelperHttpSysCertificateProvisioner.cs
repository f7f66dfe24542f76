/*
 * Turns certificate renewal requests into commands for a privileged helper and maps the helper's
 * replies back into server-side records. Proposals and approval queries call the helper client
 * directly. Every other operation goes through SendAsync, which re-reads the policy request,
 * requires it to be an approved certificate renewal policy, and forwards the command with that
 * policy's digest. Replies are a status string plus JSON. Read and Receipt check them and
 * deserialize them before the Map overloads copy the fields into server records. One helper
 * client, created lazily on first use, is shared by all calls.
 */
using System.Text;
using System.Text.Json;
using DravaZo.RuntimePrivileges;
using IntegrationSoup.PrivilegedHelper;

namespace IntegrationHost.Server;
public sealed class HelperHttpSysCertificateProvisioner: IHttpSysCertificateProvisioner {
    /// <summary>
    /// ExecutionAndPublication runs the factory at most once, even when first calls race. If the
    /// factory throws, Lazy caches that exception and rethrows it on every later access.
    /// </summary>
    private readonly Lazy<WindowsProvisioningClient> installed;
    private WindowsProvisioningClient client=>installed.Value;
    /// <summary>
    /// Only the factory is checked here. The helper client is not created until the first operation
    /// reads client, so building this object never contacts the helper.
    /// </summary>
    public HelperHttpSysCertificateProvisioner(Func<WindowsProvisioningClient> clientFactory) {
        if(clientFactory==null)throw new ArgumentNullException(nameof(clientFactory));
        installed=new(clientFactory,LazyThreadSafetyMode.ExecutionAndPublication);
    }
    /// <summary>
    /// Calls the client directly rather than through SendAsync, because no approved policy can
    /// exist before it is proposed.
    /// </summary>
    public async Task<HttpSysCertificateOperationResult> ProposeRenewalPolicyAsync(HttpSysCertificatePolicyRequest request,CancellationToken cancellationToken) {
        if(request==null)throw new ArgumentNullException(nameof(request));
        // The subject alternative names are copied into a new array, and null becomes an empty
        // array.
        HelperResponse response=await client.ProposeCertificateRenewalPolicyAsync(request.EndpointPrefix,new HelperCertificatePolicy(request.AuthoritySubjectPublicKeyInfoSha256,request.AuthorityCertificateSha256,(request.SubjectAlternativeNames??Array.Empty<string>()).ToArray(),request.KeyAlgorithm,request.MaximumLeafLifetimeDays,request.AdoptExistingThumbprint,request.AdministratorAttestsNoExtendedBindingParameters,request.ReplacesPolicyId),cancellationToken).ConfigureAwait(false);
        // Surface the proposal's identifier when the helper returned it, so the
        // administrator can approve on this server.
        Guid? id=null;
        // MaxDepth 12 makes Parse throw on deeper JSON. A missing Id, or one that is not a GUID,
        // leaves id null, so no review command is appended and the result carries no ID.
        if(response.Success&&response.Json!=null){using JsonDocument document=JsonDocument.Parse(response.Json,new JsonDocumentOptions { MaxDepth=12 });if(document.RootElement.TryGetProperty("Id",out JsonElement value)&&value.TryGetGuid(out Guid guid))id=guid;}
        // For example, a helper message "Proposed." with an ID becomes "Proposed." followed by the
        // review command built for that ID.
        string message=response.Message+(id.HasValue?" An administrator approves it on this server with: "+HelperPaths.ReviewCommand(id.Value):"");
        return new HttpSysCertificateOperationResult(response.Success,response.Status,message,id);
    }
    /// <summary>
    /// Only the operation ID is set in the command. Any status other than KeyCreated throws. A
    /// malformed base64 signing request makes FromBase64String throw FormatException.
    /// </summary>
    public async Task<HttpSysCertificateKey> CreateKeyAsync(Guid policyId,Guid operationId,CancellationToken cancellationToken) {
        HelperResponse response=await SendAsync(HelperCommand.CreateCertificateKey,policyId,new HelperCertificateCommand(operationId,null,null,null,null,null,null,null,null),cancellationToken).ConfigureAwait(false);
        HelperCertificateKeyResult result=Read<HelperCertificateKeyResult>(response,"KeyCreated");
        return new HttpSysCertificateKey(result.PolicyId,result.KeyId,Convert.FromBase64String(result.CertificateSigningRequestDer),result.SubjectPublicKeyInfoSha256,result.KeyAlgorithm,result.ExpiresAt);
    }
    public async Task<HttpSysInstalledCertificate> InstallLeafAsync(Guid policyId,Guid keyId,byte[] leafDer,IReadOnlyList<byte[]> authorityChainDer,CancellationToken cancellationToken) {
        // When both arguments are null, leafDer is the one named in the exception.
        if(leafDer==null||authorityChainDer==null)throw new ArgumentNullException(leafDer==null?nameof(leafDer):nameof(authorityChainDer));
        // The leaf and each chain entry are base64-encoded, and the chain keeps the caller's
        // order.
        HelperCertificateCommand command=new(null,keyId,Convert.ToBase64String(leafDer),authorityChainDer.Select(Convert.ToBase64String).ToArray(),null,null,null,null,null);
        HelperResponse response=await SendAsync(HelperCommand.InstallCertificateLeaf,policyId,command,cancellationToken).ConfigureAwait(false);
        // Both Installed and AlreadyInstalled are accepted, so repeating an install returns the
        // certificate instead of throwing.
        HelperCertificateLeafResult result=Read<HelperCertificateLeafResult>(response,"Installed","AlreadyInstalled");
        return Map(result);
    }
    /// <summary>
    /// The expected current thumbprint goes in the fifth slot and the new one in the sixth. Receipt
    /// does not check Success, so a refused activation that still returns JSON comes back as a
    /// receipt, and its Outcome must be inspected.
    /// </summary>
    public async Task<HttpSysBindingChangeReceipt> ActivateAsync(Guid policyId,Guid operationId,string expectedCurrentThumbprint,string newThumbprint,DateTimeOffset? previousCertificateEligibleUntil,CancellationToken cancellationToken) {
        HelperResponse response=await SendAsync(HelperCommand.ActivateCertificateBinding,policyId,new HelperCertificateCommand(operationId,null,null,null,expectedCurrentThumbprint,newThumbprint,null,previousCertificateEligibleUntil,null),cancellationToken).ConfigureAwait(false);
        return Receipt(response);
    }
    /// <summary>
    /// The activated thumbprint uses the same sixth slot that ActivateAsync fills with the new
    /// thumbprint. The activation ID goes in the seventh.
    /// </summary>
    public async Task<HttpSysBindingChangeReceipt> CommitAsync(Guid policyId,Guid activationId,string activatedThumbprint,CancellationToken cancellationToken) {
        HelperResponse response=await SendAsync(HelperCommand.CommitCertificateBinding,policyId,new HelperCertificateCommand(null,null,null,null,null,activatedThumbprint,activationId,null,null),cancellationToken).ConfigureAwait(false);
        return Receipt(response);
    }
    /// <summary>
    /// The two eligibility deadlines fill the eighth and ninth slots. As with commit, a failed
    /// rollback is reported through the receipt rather than thrown.
    /// </summary>
    public async Task<HttpSysBindingChangeReceipt> RollbackAsync(Guid policyId,Guid activationId,string activatedThumbprint,DateTimeOffset? previousCertificateEligibleUntil,DateTimeOffset? candidateCertificateEligibleUntil,CancellationToken cancellationToken) {
        HelperResponse response=await SendAsync(HelperCommand.RollbackCertificateBinding,policyId,new HelperCertificateCommand(null,null,null,null,null,activatedThumbprint,activationId,previousCertificateEligibleUntil,candidateCertificateEligibleUntil),cancellationToken).ConfigureAwait(false);
        return Receipt(response);
    }

    /// <summary>
    /// Failure is not thrown. The helper's success flag, status and message are returned as they
    /// are, with the activation ID as the result ID.
    /// </summary>
    public async Task<HttpSysCertificateOperationResult> WithdrawEligibilityAsync(Guid policyId,
        Guid activationId,CancellationToken cancellationToken)
    {
        HelperResponse response=await SendAsync(HelperCommand.WithdrawCertificateEligibility,policyId,
            new HelperCertificateCommand(null,null,null,null,null,null,activationId,null,null),cancellationToken).ConfigureAwait(false);
        return new HttpSysCertificateOperationResult(response.Success,response.Status,response.Message,activationId);
    }

    /// <summary>
    /// Retirement counts as a lifecycle command in SendAsync, so it still runs after the policy is
    /// revoked. The result carries the policy ID, not a thumbprint.
    /// </summary>
    public async Task<HttpSysCertificateOperationResult> RetireLeafAsync(Guid policyId,string thumbprint,
        CancellationToken cancellationToken)
    {
        HelperResponse response=await SendAsync(HelperCommand.RetireCertificateLeaf,policyId,
            new HelperCertificateCommand(null,null,null,null,null,thumbprint,null,null,null),cancellationToken).ConfigureAwait(false);
        return new HttpSysCertificateOperationResult(response.Success,response.Status,response.Message,policyId);
    }
    /// <summary>
    /// Reads the request directly instead of through SendAsync, because SendAsync throws for any
    /// policy not yet approved, while this method must report pending and expired states.
    /// </summary>
    public async Task<HttpSysCertificateApprovalStatus> GetApprovalStatusAsync(Guid policyId,CancellationToken cancellationToken) {
        if(policyId==Guid.Empty)throw new ArgumentException("A proposal or policy ID is required.",nameof(policyId));
        HelperResponse response=await client.GetRequestAsync(policyId,cancellationToken).ConfigureAwait(false);
        if(!response.Success) {
            // The helper holds no pending or approved request with this id. A pending
            // request that outlived its review window is removed rather than reported.
            if(response.Status=="Unknown")
                return new HttpSysCertificateApprovalStatus(policyId,HttpSysCertificateApprovalState.Unknown,
                    null,"The helper holds no pending or approved request with this ID (an expired request is removed).");
            // Any failed status other than Unknown means the helper could not answer, so this
            // throws rather than reporting a state.
            throw new RuntimeProvisioningRequiredException("The certificate helper could not report the request: "+response.Status+": "+response.Message);
        }
        // A successful reply with a status other than Inspection, or with empty JSON, is treated
        // as unusable.
        if(response.Status!="Inspection"||string.IsNullOrEmpty(response.Json))throw new RuntimeProvisioningRequiredException("The certificate helper returned an unexpected inspection response.");
        using JsonDocument document=JsonDocument.Parse(response.Json,new JsonDocumentOptions { MaxDepth=12 });
        JsonElement root=document.RootElement;
        // GetProperty throws KeyNotFoundException if any step of this path is missing.
        string? kind=root.GetProperty("Operation").GetProperty("Intent").GetProperty("Kind").GetString();
        if(kind!="CertificateRenewalPolicy")throw new RuntimeProvisioningRequiredException("The referenced helper request is not a certificate renewal policy.");
        // Only the presence of ApprovedAt matters here, not its value. Revoked is optional and
        // counts as false when absent, but GetBoolean throws if Revoked is present and not a
        // boolean.
        if(root.TryGetProperty("ApprovedAt",out _)) {
            bool revoked=root.TryGetProperty("Revoked",out JsonElement revokedValue)&&revokedValue.GetBoolean();
            return new HttpSysCertificateApprovalStatus(policyId,revoked?HttpSysCertificateApprovalState.Revoked:HttpSysCertificateApprovalState.Approved,null,revoked?"The policy was revoked or replaced; its status remains readable.":"The policy is approved; renewal commands may proceed.");
        }
        // An ExpiresAt equal to the current time is reported as Expired. For example, an ExpiresAt
        // of 10:00 checked at exactly 10:00 fails the greater-than test.
        DateTimeOffset expiresAt=root.GetProperty("ExpiresAt").GetDateTimeOffset();
        return expiresAt>DateTimeOffset.UtcNow
            ?new HttpSysCertificateApprovalStatus(policyId,HttpSysCertificateApprovalState.Pending,expiresAt,"Awaiting administrator review on this server: "+HelperPaths.ReviewCommand(policyId))
            :new HttpSysCertificateApprovalStatus(policyId,HttpSysCertificateApprovalState.Expired,expiresAt,"The review window expired; propose the policy again.");
    }
    /// <summary>
    /// Status is a lifecycle command, so it stays readable after the policy is revoked. Leaves and
    /// outstanding keys are copied into new lists.
    /// </summary>
    public async Task<HttpSysCertificatePolicyStatus> GetStatusAsync(Guid policyId,CancellationToken cancellationToken) {
        HelperResponse response=await SendAsync(HelperCommand.GetCertificateStatus,policyId,new HelperCertificateCommand(null,null,null,null,null,null,null,null,null),cancellationToken).ConfigureAwait(false);
        HelperCertificateStatus status=Read<HelperCertificateStatus>(response,"CertificateStatus");
        IReadOnlyList<HttpSysInstalledCertificate> certificates=status.Leaves.Select(l=>new HttpSysInstalledCertificate(policyId,l.KeyId,l.Thumbprint,l.CertificateSha256,l.NotBefore,l.NotAfter,l.Status)).ToList();
        var outstanding=status.OutstandingKeys.Select(k=>new HttpSysOutstandingKey(k.KeyId,k.Status,k.SubjectPublicKeyInfoSha256,k.ExpiresAt)).ToList();
        CertificateActivationSummary? active=status.Activation;
        // An absent activation or transfer maps to null instead of an empty record.
        return new HttpSysCertificatePolicyStatus(policyId,Map(status.OwnedBinding),status.OwnedBindingOrigin,
            active==null?null:new HttpSysActivationState(active.ActivationId,active.Stage,active.Status,active.PreviousThumbprint,active.NewThumbprint,active.BeforeDigest,active.AfterDigest,active.PreviousEligibleUntil,active.CandidateEligibleUntil,active.Detail,active.UpdatedAt),
            outstanding,certificates,status.ReadOnly,
            status.Transfer==null?null:new HttpSysCertificatePolicyTransfer(status.Transfer.FromPolicyId,status.Transfer.ToPolicyId,status.Transfer.Endpoint,status.Transfer.BindingDigest,status.Transfer.TransferredAt,status.Transfer.NonRestorableCertificates));
    }
    /// <summary>
    /// The policy is fetched again on every call, so a revocation made between two commands blocks
    /// the next one. The check and the command are still two separate helper calls.
    /// </summary>
    private async Task<HelperResponse> SendAsync(HelperCommand command,Guid policyId,HelperCertificateCommand arguments,CancellationToken cancellationToken) {
        if(policyId==Guid.Empty)throw new ArgumentException("An approved policy ID is required.",nameof(policyId));
        HelperResponse policy=await client.GetRequestAsync(policyId,cancellationToken).ConfigureAwait(false);
        if(!policy.Success||string.IsNullOrEmpty(policy.Json))throw new RuntimeProvisioningRequiredException("The certificate renewal policy is not available from the helper: "+policy.Message);
        string digest;
        using(JsonDocument document=JsonDocument.Parse(policy.Json,new JsonDocumentOptions { MaxDepth=12 })) {
            JsonElement root=document.RootElement;
            // Only retirement and status reads may run against a revoked policy. An unapproved
            // policy is rejected for every command.
            bool lifecycle=command==HelperCommand.RetireCertificateLeaf
                ||command==HelperCommand.GetCertificateStatus;
            // For example, a policy with ApprovedAt and Revoked true lets RetireCertificateLeaf
            // proceed, but CreateCertificateKey throws.
            if(!root.TryGetProperty("ApprovedAt",out _)
                ||(root.TryGetProperty("Revoked",out JsonElement revokedValue)&&revokedValue.GetBoolean()&&!lifecycle))
                throw new RuntimeProvisioningRequiredException("The certificate renewal policy is not approved, or it was revoked or replaced. A server administrator must review it.");
            if(root.GetProperty("Operation").GetProperty("Intent").GetProperty("Kind").GetString()!="CertificateRenewalPolicy")throw new RuntimeProvisioningRequiredException("The referenced helper policy is not a certificate renewal policy.");
            // A missing Digest throws KeyNotFoundException. A JSON null gives a null string,
            // because the ! only silences the compiler.
            digest=root.GetProperty("Digest").GetString()!;
        }
        // The digest read above is sent with the command. The reply is returned unchecked, and
        // callers decide how to validate it.
        HelperResponse response=await client.CertificateLifecycleAsync(command,policyId,digest,arguments,cancellationToken).ConfigureAwait(false);
        return response;
    }
    /// <summary>
    /// The statuses act as an allow-list. For example, a successful reply with status Installed
    /// passed to Read with only KeyCreated still throws.
    /// </summary>
    private static T Read<T>(HelperResponse response,params string[] statuses) {
        if(!response.Success||!statuses.Contains(response.Status)||string.IsNullOrEmpty(response.Json))throw new RuntimeProvisioningRequiredException("Certificate helper "+response.Status+": "+response.Message);
        // The two numeric limits are passed to HelperJson.Read as they stand. Receipt uses 256 in
        // place of 2048.
        return HelperJson.Read<T>(Encoding.UTF8.GetBytes(response.Json!),65536,2048);
    }
    private static HttpSysBindingChangeReceipt Receipt(HelperResponse response) {
        // Unlike Read, this requires only JSON, so receipts for refused changes are still
        // returned.
        if(string.IsNullOrEmpty(response.Json))throw new RuntimeProvisioningRequiredException("Certificate helper "+response.Status+": "+response.Message);
        HttpSysBindingReceipt receipt=HelperJson.Read<HttpSysBindingReceipt>(Encoding.UTF8.GetBytes(response.Json!),65536,256);
        return new HttpSysBindingChangeReceipt(receipt.PolicyId,receipt.ActivationId,receipt.Outcome,Map(receipt.Before),Map(receipt.After),Map(receipt.Observed),receipt.PreviousThumbprint,receipt.NewThumbprint,receipt.Detail,receipt.RecordedAt);
    }
    /// <summary>
    /// Copies each leaf field one to one. GetStatusAsync builds the same record inline from status
    /// leaves.
    /// </summary>
    private static HttpSysInstalledCertificate Map(HelperCertificateLeafResult value)=>new(value.PolicyId,value.KeyId,value.Thumbprint,value.CertificateSha256,value.NotBefore,value.NotAfter,value.Status);
    /// <summary>
    /// A null snapshot yields null. Otherwise every binding field, including its digest, is copied
    /// unchanged.
    /// </summary>
    private static HttpSysBindingState? Map(HttpSysSslBindingSnapshot? value)=>value==null?null:new HttpSysBindingState(value.IpPort,value.CertificateHash,value.ApplicationId,value.StoreName,value.CertCheckMode,value.RevocationFreshnessTime,value.RevocationUrlRetrievalTimeout,value.SslCtlIdentifier,value.SslCtlStoreName,value.Flags,value.Digest);
}
