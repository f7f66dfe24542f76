/*
 * Defines the small request and response shapes for inspecting, licensing and selecting an
 * attached server by base URL or id.
 */
using System;

namespace IntegrationHost.Types
{
    public sealed class AttachedServerInspectRequest
    {
        public string BaseUrl { get; set; } = string.Empty;
    }

    public sealed class AttachedServerLicenseRequest
    {
        public Guid LicenseNumber { get; set; }
        public string BaseUrl { get; set; } = string.Empty;
    }

    public sealed class AttachedServerRemoteState
    {
        public bool IsReachable { get; set; }
        public string BaseUrl { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public bool IsAlreadyAttached { get; set; }
        public bool IsCurrentTarget { get; set; }
        public bool HasStoredTrust { get; set; }
        /// <summary>
        /// Starts as a fresh instance, so a remote state is never built with a null onboarding
        /// state.
        /// </summary>
        public AdminOnboardingState OnboardingState { get; set; } = new AdminOnboardingState();
        /// <summary>
        /// Empty rather than null when no error text is set.
        /// </summary>
        public string LastError { get; set; } = string.Empty;
    }

    public sealed class AttachedServerSelectionRequest
    {
        public string AttachedServerId { get; set; } = string.Empty;
    }
}
