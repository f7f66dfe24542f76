/*
 * Declares a positional record whose four values are fixed at construction.
 */
using IntegrationHost.Authorization;
namespace IntegrationHost.Server;
/// <summary>
/// Equality also compares Initiator, using AdminRequestIdentity's own equality.
/// </summary>
internal sealed record OidcTestBinding(string AttemptId, string BrowserToken, string ActivationToken, AdminRequestIdentity Initiator);
