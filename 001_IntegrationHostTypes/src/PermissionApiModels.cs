/*
 * Requests and responses of the permission administration API (Admin/Permissions...) and of the
 * SSO administrator setup beside it.
 */
using System.Collections.Generic;

namespace IntegrationHost.Types
{
    public sealed class PermissionManagementResponse
    {
        /// <summary>
        /// Snapshot starts as an empty PermissionSnapshot, so it is not null unless set to null.
        /// </summary>
        public PermissionSnapshot Snapshot { get; set; } = new PermissionSnapshot();
        /// <summary>The resources an assignment can name: the server, its workflows and its tables.</summary>
        public List<PermissionResourceOption> Resources { get; set; } = new List<PermissionResourceOption>();
        public List<string> Capabilities { get; set; } = new List<string>();
        /// <summary>
        /// StorageProvider names where the policy is kept; FollowsSystemDatabase is a separate flag
        /// beside it.
        /// </summary>
        public string StorageProvider { get; set; } = string.Empty;
        public bool FollowsSystemDatabase { get; set; }
    }

    public sealed class PermissionSaveRequest
    {
        /// <summary>
        /// ExpectedRevision is a long, matching the Revision of PermissionSnapshot;
        /// PermissionConflictResponse reports the CurrentRevision as the same type.
        /// </summary>
        public long ExpectedRevision { get; set; }
        /// <summary>
        /// Snapshot has no initializer here, unlike in PermissionManagementResponse, so an omitted
        /// snapshot arrives as null.
        /// </summary>
        public PermissionSnapshot Snapshot { get; set; }
        /// <summary>
        /// ConfirmRecoveryAdministratorReset appears on the save, migration, system database
        /// preview and apply requests, false in each unless sent as true.
        /// </summary>
        public bool ConfirmRecoveryAdministratorReset { get; set; }
    }

    public sealed class PermissionConflictResponse
    {
        public long CurrentRevision { get; set; }
    }

    public sealed class PermissionCurrentAccessResponse
    {
        public string ServerId { get; set; } = string.Empty;
        /// <summary>
        /// IsAdministrator is reported as its own flag beside the Capabilities list.
        /// </summary>
        public bool IsAdministrator { get; set; }
        public List<string> Capabilities { get; set; } = new List<string>();
    }

    /// <summary>A user, with the groups it is taken to belong to, and the resource to evaluate.</summary>
    public sealed class PermissionInspectRequest
    {
        /// <summary>
        /// User and Resource have no initializer and are null when omitted, while Groups starts as
        /// an empty list.
        /// </summary>
        public PermissionPrincipalRef User { get; set; }
        public List<PermissionPrincipalRef> Groups { get; set; } = new List<PermissionPrincipalRef>();
        public PermissionResourceRef Resource { get; set; }
    }

    public sealed class PermissionInspectResponse
    {
        public PermissionResourceRef Resource { get; set; } = new PermissionResourceRef();
        /// <summary>
        /// HasServerAccess is reported apart from AllowedCapabilities.
        /// </summary>
        public bool HasServerAccess { get; set; }
        public List<string> AllowedCapabilities { get; set; } = new List<string>();
    }

    public sealed class PermissionStorageMigrationRequest
    {
        public string Provider { get; set; } = string.Empty;
        public string ConnectionString { get; set; } = string.Empty;
        /// <summary>
        /// ExpectedStoreId and ExpectedRevision are both sent with the migration; CreateStore is
        /// false unless sent as true.
        /// </summary>
        public string ExpectedStoreId { get; set; } = string.Empty;
        public bool CreateStore { get; set; }
        public long ExpectedRevision { get; set; }
        public bool ConfirmRecoveryAdministratorReset { get; set; }
    }

    /// <summary>Named by the retired storage migration route, which now always answers 400.</summary>
    public sealed class PermissionStorageMigrationPreview
    {
    }

    public sealed class PermissionSystemDatabasePreviewRequest
    {
        public string ConnectionString { get; set; } = string.Empty;
        public bool ConfirmRecoveryAdministratorReset { get; set; }
    }

    public sealed class PermissionSystemDatabasePreview
    {
        /// <summary>
        /// ConfirmationToken is the value the apply request sends back in its own ConfirmationToken
        /// field.
        /// </summary>
        public string ConfirmationToken { get; set; } = string.Empty;
        public bool ChangesStore { get; set; }
        /// <summary>
        /// ChangesStore, RequiresConfirmation and DestinationIsConfigured are three independent
        /// flags, with Message beside them.
        /// </summary>
        public bool RequiresConfirmation { get; set; }
        public bool DestinationIsConfigured { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>The new system database setting (its ConnectionString chooses the store) and the token of its preview.</summary>
    public sealed class PermissionSystemDatabaseApplyRequest
    {
        /// <summary>
        /// Setting is a full LogSetting; LogSettingValues.Validate with Guid.Empty rejects it when
        /// LogLocation is Database and ConnectionString is blank.
        /// </summary>
        public LogSetting Setting { get; set; }
        public string ConfirmationToken { get; set; } = string.Empty;
        public bool ConfirmRecoveryAdministratorReset { get; set; }
    }

    public sealed class PermissionSsoSetupStatus
    {
        public bool ProviderConfigured { get; set; }
        public bool SsoEnabled { get; set; }
        public bool HasVerifiedIdentity { get; set; }
        public bool CanStartSetup { get; set; }
        public bool LocalAccessWithoutSignInEnabled { get; set; }
        /// <summary>
        /// LocalAccessWithoutSignInEnabled and LocalAccessWithoutSignInActive are separate flags,
        /// so local access can be enabled and not active.
        /// </summary>
        public bool LocalAccessWithoutSignInActive { get; set; }
        public bool AdministratorVerified { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public bool CanDisableLocalAccess { get; set; }
        /// <summary>
        /// The start and complete requests each carry a CsrfToken field of the same type.
        /// </summary>
        public string CsrfToken { get; set; } = string.Empty;
        /// <summary>
        /// Error is a flag reported beside Message, which starts empty.
        /// </summary>
        public bool Error { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    public sealed class PermissionSsoSetupStartRequest
    {
        public string CsrfToken { get; set; } = string.Empty;
        /// <summary>
        /// VerifyOnly is false unless sent as true.
        /// </summary>
        public bool VerifyOnly { get; set; }
    }

    public sealed class PermissionSsoSetupStartResponse
    {
        /// <summary>
        /// RedirectUrl is an empty string, not null, until set.
        /// </summary>
        public string RedirectUrl { get; set; } = string.Empty;
    }

    public sealed class PermissionSsoSetupCompleteRequest
    {
        public string CsrfToken { get; set; } = string.Empty;
        /// <summary>
        /// DisableLocalAccess is false unless sent as true.
        /// </summary>
        public bool DisableLocalAccess { get; set; }
    }
}
