/*
 * Holds the string values a status report uses for the system database's overall state. Each value
 * comes from nameof, so it always equals its member name, and renaming a member changes the value
 * that is sent. Because the strings are const, they are compiled into their callers.
 */
namespace IntegrationHost.Types
{
    // String constants for <see cref="SystemDatabaseStatus.State"/>. A single
    // overall value answers "is the database safe to use?" after the database
    // provider's own inspection (connect + schema read + configured-write probe):
    // the management page shows Current exactly when the guarded operations are
    // permitted, and maps every non-Current value to interface-labelled remediation.
    //
    // NotConfigured and NotInstalled are safe-to-open informational states (no
    // saved configuration / no owned schema yet); Newer, Incomplete,
    // AccessDenied, InvalidConfiguration and Unavailable are still READ-ONLY
    // blocking states that refuse Save / Discard / Test;
    // UnresolvedVariable / PolicyRejected / CertificateUntrusted /
    // EncryptionUnsupported /
    // TimedOut are freshness outcomes surfaced as SystemDatabaseWriteOutcome /
    // SystemDatabaseTestConnectionResult rather than as the Status state. Change
    // from providers embedded validation/diagnostic values; do not infer schema
    // compatibility from file update timestamps.
    public static class SystemDatabaseStatusStates
    {
        public const string NotConfigured = nameof(NotConfigured);
        public const string Changed = nameof(Changed);
        /// <summary>
        /// States are plain strings, so the compiler does not catch a misspelt value; comparing
        /// against these constants rather than literals keeps checks in step with the producer.
        /// </summary>
        public const string Current = nameof(Current);
        public const string Outdated = nameof(Outdated);
        public const string NotInstalled = nameof(NotInstalled);
        public const string Newer = nameof(Newer);
        public const string Incomplete = nameof(Incomplete);
        public const string AccessDenied = nameof(AccessDenied);
        public const string InvalidConfiguration = nameof(InvalidConfiguration);
        /// <summary>
        /// The values from here to TimedOut, apart from Unavailable, are the ones the class comment
        /// names as write or test outcomes rather than status states.
        /// </summary>
        public const string UnresolvedVariable = nameof(UnresolvedVariable);
        public const string PolicyRejected = nameof(PolicyRejected);
        public const string CertificateUntrusted = nameof(CertificateUntrusted);
        public const string EncryptionUnsupported = nameof(EncryptionUnsupported);
        public const string Unavailable = nameof(Unavailable);
        public const string TimedOut = nameof(TimedOut);
    }
}
