/*
 * Wraps an IHttpSysCertificateProvisioner behind the IHttpSysBindingHelper contract. Each public
 * method forwards its identifiers and cancellation token to the matching provisioner call, awaits
 * it with ConfigureAwait(false), and rebuilds the answer as the helper's own record types. The
 * private Result, Leaf, Receipt and Observation mappers do the shared conversion: they turn null
 * strings into empty strings and keep missing binding states as null. The injected provisioner is
 * the only state, and the methods impose no call order of their own. Only ActivateAsync translates
 * exceptions, and only GetApprovalStatusAsync can reject a value it does not recognise.
 */
using DravaZo.RuntimePrivileges;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using IntegrationHost.Certificates.Lifecycle.HttpSys;

namespace IntegrationHost.Server;

internal sealed class HttpSysBindingHelperAdapter(IHttpSysCertificateProvisioner provisioner)
    : IHttpSysBindingHelper
{
    /// <summary>
    /// The null check makes a missing provisioner fail at construction rather than at the first
    /// forwarded call.
    /// </summary>
    private readonly IHttpSysCertificateProvisioner provisioner
        = provisioner ?? throw new ArgumentNullException(nameof(provisioner));

    public async Task<HttpSysHelperResult> ProposePolicyAsync(
        HttpSysPolicyProposal proposal,
        CancellationToken cancellation)
    {
        // The proposal is passed on field by field and in order. The spread expression builds a
        // new collection from the subject alternative names for the request.
        var result = await provisioner.ProposeRenewalPolicyAsync(
            new HttpSysCertificatePolicyRequest(
                proposal.EndpointPrefix,
                proposal.AuthoritySubjectPublicKeyInfoSha256,
                proposal.AuthorityCertificateSha256,
                [.. proposal.SubjectAlternativeNames],
                proposal.KeyAlgorithm,
                proposal.MaximumLeafLifetimeDays,
                proposal.AdoptExistingThumbprint,
                proposal.AdministratorAttestsNoExtendedBindingParameters,
                proposal.ReplacesPolicyId),
            cancellation).ConfigureAwait(false);
        // Status and Message are passed through as they arrive, without the empty-string
        // substitution that the Result mapper applies.
        return new(result.Succeeded, result.Status, result.Message, result.RequestId);
    }

    public async Task<HttpSysApprovalStatus> GetApprovalStatusAsync(
        Guid policyId, CancellationToken cancellation)
    {
        var status = await provisioner.GetApprovalStatusAsync(policyId, cancellation).ConfigureAwait(false);
        // The two enums are mapped one member at a time. Any value outside the five known members
        // throws InvalidOperationException, so an unrecognised review state can never be reported
        // as some other state.
        var state = status.State switch
        {
            HttpSysCertificateApprovalState.None => HttpSysApprovalState.None,
            HttpSysCertificateApprovalState.Pending => HttpSysApprovalState.Pending,
            HttpSysCertificateApprovalState.Approved => HttpSysApprovalState.Approved,
            HttpSysCertificateApprovalState.Denied => HttpSysApprovalState.Denied,
            HttpSysCertificateApprovalState.Expired => HttpSysApprovalState.Expired,
            _ => throw new InvalidOperationException(
                "The certificate helper reported an unknown review state.")
        };
        // A null message becomes an empty string. The policy id and expiry pass through unchanged.
        return new(status.PolicyId, state, status.ExpiresAt, status.Message ?? string.Empty);
    }

    public async Task<HttpSysHelperKey> CreateKeyAsync(
        Guid policyId,
        Guid operationId,
        CancellationToken cancellation)
    {
        var key = await provisioner.CreateKeyAsync(policyId, operationId, cancellation).ConfigureAwait(false);
        return new HttpSysHelperKey(
            key.PolicyId,
            key.KeyId,
            key.CertificateSigningRequestDer,
            key.SubjectPublicKeyInfoSha256,
            key.KeyAlgorithm,
            key.ExpiresAt);
    }

    public async Task<HttpSysHelperLeaf> InstallLeafAsync(
        Guid policyId,
        Guid keyId,
        byte[] leafDer,
        IReadOnlyList<byte[]> authorityChainDer,
        CancellationToken cancellation)
    {
        // The leaf and authority chain DER blobs go to the provisioner untouched. The installed
        // certificate it returns goes through the same Leaf mapper that GetStatusAsync uses for
        // each listed leaf.
        var leaf = await provisioner.InstallLeafAsync(
            policyId,
            keyId,
            leafDer,
            authorityChainDer,
            cancellation).ConfigureAwait(false);
        return Leaf(leaf);
    }

    public async Task<HttpSysHelperReceipt> ActivateAsync(
        Guid policyId,
        Guid activationId,
        string expectedCurrentThumbprint,
        string newThumbprint,
        DateTimeOffset? previousCertificateEligibleUntil,
        CancellationToken cancellation)
    {
        // Only a RuntimeProvisioningRequiredException whose message begins with DeniedPrefix is
        // caught here. Because the exception filter decides before any unwinding, every other
        // exception propagates unchanged.
        try
        {
            var receipt = await provisioner.ActivateAsync(
                policyId,
                activationId,
                expectedCurrentThumbprint,
                newThumbprint,
                previousCertificateEligibleUntil,
                cancellation).ConfigureAwait(false);
            return Receipt(receipt);
        }
        catch (RuntimeProvisioningRequiredException exception)
            when (exception.Message.StartsWith(DeniedPrefix, StringComparison.Ordinal))
        {
            // The refusal reason is fixed as "Denied", and the detail is the text after the prefix
            // with whitespace trimmed. For example, "Certificate helper Denied:  thumbprint
            // mismatch" yields the detail "thumbprint mismatch". The original exception is kept as
            // the inner exception.
            throw new HttpSysHelperRefusedException(
                "Denied",
                exception.Message[DeniedPrefix.Length..].Trim(),
                exception);
        }
    }

    public async Task<HttpSysHelperReceipt> CommitAsync(
        Guid policyId,
        Guid activationId,
        string activatedThumbprint,
        CancellationToken cancellation)
    {
        // Commit passes the thumbprint that was activated, and the provisioner's receipt goes
        // through the shared Receipt mapper.
        var receipt = await provisioner.CommitAsync(
            policyId,
            activationId,
            activatedThumbprint,
            cancellation).ConfigureAwait(false);
        return Receipt(receipt);
    }

    public async Task<HttpSysHelperReceipt> RollbackAsync(
        Guid policyId,
        Guid activationId,
        string activatedThumbprint,
        DateTimeOffset? previousCertificateEligibleUntil,
        DateTimeOffset? candidateCertificateEligibleUntil,
        CancellationToken cancellation)
    {
        // Both eligibility times are forwarded as given, including null, for the provisioner to
        // interpret.
        var receipt = await provisioner.RollbackAsync(
            policyId,
            activationId,
            activatedThumbprint,
            previousCertificateEligibleUntil,
            candidateCertificateEligibleUntil,
            cancellation).ConfigureAwait(false);
        return Receipt(receipt);
    }

    public async Task<HttpSysHelperResult> WithdrawEligibilityAsync(
        Guid policyId,
        Guid activationId,
        CancellationToken cancellation)
    {
        var result = await provisioner.WithdrawEligibilityAsync(
            policyId,
            activationId,
            cancellation).ConfigureAwait(false);
        return Result(result);
    }

    public async Task<HttpSysHelperResult> RetireLeafAsync(
        Guid policyId,
        string thumbprint,
        CancellationToken cancellation)
    {
        var result = await provisioner.RetireLeafAsync(
            policyId,
            thumbprint,
            cancellation).ConfigureAwait(false);
        return Result(result);
    }

    public async Task<HttpSysHelperStatus> GetStatusAsync(
        Guid policyId,
        CancellationToken cancellation)
    {
        // Every nullable part of the status is normalised in the same way. A missing owned binding
        // becomes a null observation, a missing origin and null activation text fields become
        // empty strings, and a null activation stays null. Thumbprints are passed as they are.
        var status = await provisioner.GetStatusAsync(policyId, cancellation).ConfigureAwait(false);
        var activation = status.Activation;
        return new HttpSysHelperStatus(
            status.PolicyId,
            Observation(status.OwnedBinding),
            status.OwnedBindingOrigin ?? string.Empty,
            activation is null
                ? null
                : new HttpSysHelperActivation(
                    activation.ActivationId,
                    activation.Stage ?? string.Empty,
                    activation.Status ?? string.Empty,
                    activation.PreviousThumbprint,
                    activation.NewThumbprint,
                    activation.Detail ?? string.Empty),
            (status.Leaves ?? Array.Empty<HttpSysInstalledCertificate>())
                .Select(Leaf)
                .ToArray(),
            status.ReadOnly);
    }

    /// <summary>
    /// The match is ordinal and case-sensitive, and the prefix includes the colon. A message such
    /// as "certificate helper denied: x" does not match.
    /// </summary>
    private const string DeniedPrefix = "Certificate helper Denied:";

    /// <summary>
    /// Substitutes empty strings for a null Status or Message. Succeeded and RequestId are copied
    /// directly.
    /// </summary>
    private static HttpSysHelperResult Result(HttpSysCertificateOperationResult result) =>
        new(result.Succeeded, result.Status ?? string.Empty, result.Message ?? string.Empty, result.RequestId);

    private static HttpSysHelperLeaf Leaf(HttpSysInstalledCertificate leaf) =>
        new(
            leaf.PolicyId,
            leaf.KeyId,
            leaf.Thumbprint,
            leaf.CertificateSha256,
            leaf.NotBefore,
            leaf.NotAfter,
            leaf.Status);

    /// <summary>
    /// The Before, After and Observed binding states are mapped independently, so any one of them
    /// can be null while the others are present.
    /// </summary>
    private static HttpSysHelperReceipt Receipt(HttpSysBindingChangeReceipt receipt) =>
        new(
            receipt.PolicyId,
            receipt.ActivationId,
            receipt.Outcome,
            Observation(receipt.Before),
            Observation(receipt.After),
            Observation(receipt.Observed),
            receipt.PreviousThumbprint,
            receipt.NewThumbprint,
            receipt.Detail ?? string.Empty);

    /// <summary>
    /// A null state stays null. Otherwise the IP:port, certificate hash, application id and digest
    /// are copied into a new observation.
    /// </summary>
    private static HttpSysBindingObservation? Observation(HttpSysBindingState? state) =>
        state is null
            ? null
            : new(state.IpPort, state.CertificateHash, state.ApplicationId, state.Digest);
}
