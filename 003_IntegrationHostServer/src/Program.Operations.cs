/*
 * Holds one reference to each certificate service so callers can pass a single object instead of
 * many. Nine services arrive through the constructor and cannot be replaced afterward. The
 * imported store and intermediate cache can only be set in an object initializer, and they stay
 * null if the initializer omits them.
 */
using System.Collections.Generic;
using global::IntegrationHost.Certificates.Lifecycle.Authority;
using global::IntegrationHost.Certificates.Lifecycle.Outbound;
using global::IntegrationHost.Certificates.Lifecycle.Roles;
using global::IntegrationHost.Certificates.Lifecycle.Storage;

namespace IntegrationHost.Server {
    internal sealed class HostCertificateContext {
        internal HostCertificateContext(ICertificateStateFiles files, InstallationCertificateAuthority authority, ICertificateKeyProtector protector, ServerCertificateRoles roles, TlsListenerRegistry listeners, ServerCertificateActivator activator, OutboundTrustStore outboundTrust, OutboundObservationTracker outboundObservations, IReadOnlyDictionary<ServerCertificateRole, EligibleManagedCertificate> eligible) {
            // The dictionary reference is kept as given, so any later change to that dictionary is
            // seen through Eligible and ClientCertificate.
            Eligible = eligible;
            Files = files;
            Authority = authority;
            Protector = protector;
            Roles = roles;
            Listeners = listeners;
            Activator = activator;
            OutboundTrust = outboundTrust;
            OutboundObservations = outboundObservations;
        }
        internal OutboundTrustStore OutboundTrust { get; }
        internal IReadOnlyDictionary<ServerCertificateRole, EligibleManagedCertificate> Eligible { get; }
        /// <summary>
        /// Init-only, like IntermediateCache below, and nothing here checks that either was
        /// assigned.
        /// </summary>
        internal ImportedCertificateStore Imported { get; init; }
        internal ImportedIntermediateCache IntermediateCache { get; init; }
        /// <summary>
        /// The lookup runs on every read, so a map without the Client role throws
        /// KeyNotFoundException here rather than at construction.
        /// </summary>
        internal EligibleManagedCertificate ClientCertificate => Eligible[ServerCertificateRole.HttpClient];
        internal OutboundObservationTracker OutboundObservations { get; }
        internal ICertificateStateFiles Files { get; }
        internal InstallationCertificateAuthority Authority { get; }
        internal ICertificateKeyProtector Protector { get; }
        internal ServerCertificateRoles Roles { get; }
        internal TlsListenerRegistry Listeners { get; }
        internal ServerCertificateActivator Activator { get; }
    }
}
