using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using DravaZo.Functions.WCF;

namespace DravaZo
{
    public static class SharedSettings
    {
        public const int DefaultMcpLoopbackPort = 22001;

        private static string settingPath = Path.Combine(DravaZo.Functions.EnvironmentFunctions.Instance.ProgramDataPath, $"Landario{Path.DirectorySeparatorChar}SharedSettings{Path.DirectorySeparatorChar}");

        private static Dictionary<string, string> CertificatesPinnedToExternalUrl = null;

        // Values read or set in this process, cached in memory.
        private static Dictionary<string, string> runtimeValues = new Dictionary<string, string>();

        /// <summary>
        /// Desktop-only host URL override.
        /// </summary>
        public static string DesktopHostUrlOverride { get; set; }

        /// <summary>
        /// URL of this machine running DravaZo for the Cloud portal.
        /// </summary>
        public static string HostUrl
        {
            get
            {
                return DesktopHostUrlOverride ?? GetSetting("HostUrl");
            }
            set { SetSetting("HostUrl", value); }
        }

        /// <summary>
        /// Shared MCP loopback port used by both the desktop MCP endpoint and code editor MCP servers.
        /// </summary>
        public static int McpLoopbackPort
        {
            get
            {
                if (!int.TryParse(GetSetting("McpLoopbackPort", DefaultMcpLoopbackPort.ToString(System.Globalization.CultureInfo.InvariantCulture)), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int value) ||
                    value < 1 || value > 65535)
                    throw new InvalidDataException("The shared MCP loopback port setting must be an integer from 1 through 65535.");

                return value;
            }

            set
            {
                if (value < 1 || value > 65535)
                    throw new ArgumentOutOfRangeException(nameof(value), "The MCP loopback port must be from 1 through 65535.");

                SetSetting("McpLoopbackPort", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// URL of the Azure Key Vault.
        /// </summary>
        public static string AzureVaultUrl
        {
            get { return GetSetting("AzureVaultUrl"); }
            set { SetSetting("AzureVaultUrl", value); }

        }

        
        /// <summary>
        /// Repository of HL7 DataTable setting.
        /// </summary>
        public static string HL7DataTableRepository
        {
            get { return GetSetting("HL7DataTableRepository"); }
            set { SetSetting("HL7DataTableRepository", value); }
        }

        /// <summary>
        /// Group of HL7 DataTable to display setting.
        /// </summary>
        public static string DataTableGroup
        {
            get { return GetSetting("DataTableGroup"); }
            set { SetSetting("DataTableGroup", value); }
        }

        /// <summary>
        /// Anonymizer replacements setting.
        /// </summary>
        public static string AnonymizerReplacements
        {
            get { return GetSetting("AnonymizerReplacements"); }
            set { SetSetting("AnonymizerReplacements", value); }
        }

        public static void DefaultSSLCertificateThumbprintRefresh()
        {
            DefaultSSLCertificateThumbprint = GetSettingFromFile("DefaultSSLCertificateThumbprint");
        }

        /// <summary>
        /// Thumbprint of the SSL certificate to use on all HTTPS senders and listeners.
        /// </summary>
        public static string DefaultSSLCertificateThumbprint
        {
            get { return GetSetting("DefaultSSLCertificateThumbprint"); }
            set { SetSetting("DefaultSSLCertificateThumbprint", value); }
        }

        /// <summary>
        /// Last error using the URL binder.
        /// </summary>
        public static string LastUrlBinderError
        {
            get { return GetSettingFromFile("LastUrlBinderError"); }
            set { SetSetting("LastUrlBinderError", value); }
        }

        /// <summary>
        /// Archive workflow instance state between messages.
        /// </summary>
        public static bool ArchiveWorkflows
        {
            get
            {
                bool toReturn = true;
                string setting = GetSettingFromFile("ArchiveWorkflows");
                if (setting != null)
                {
                    bool.TryParse(setting, out toReturn);
                }
                return toReturn;
            }
            set { SetSetting("ArchiveWorkflows", value.ToString()); }
        }

        /// <summary>
        /// The import behavior when automatically downloading source changes during a workflow directory run.
        /// </summary>
        public static string WorkflowDirectoryImportMode
        {
            get { return GetSettingFromFile("WorkflowDirectoryImportMode"); }
            set { SetSetting("WorkflowDirectoryImportMode", value); }
        }

        /// <summary>
        /// Indicate that user setting have been moved to ProgramData and the DravaZo.Workflow.Properties.Settings.Default.Upgrade has been called once.
        /// </summary>
        public static bool UserSettingsHaveBeenPreparedForUpgradedForCore
        {
            get
            {
                bool toReturn = false;
                string setting = GetSettingFromFile("UserSettingsHaveBeenPreparedForUpgradedForCore");
                if (setting != null)
                {
                    bool.TryParse(setting, out toReturn);
                }
                return toReturn;
            }
            set { SetSetting("UserSettingsHaveBeenPreparedForUpgradedForCore", value.ToString()); }
        }
        /// <summary>
        /// Indicate that user setting have been upgraded to .NET Core version.
        /// </summary>
        public static bool UserSettingsHaveBeenUpgradedForCore
        {
            get
            {
                bool toReturn = false;
                string setting = GetSettingFromFile("UserSettingsHaveBeenUpgradedForCore");
                if (setting != null)
                {
                    bool.TryParse(setting, out toReturn);
                }
                return toReturn;
            }
            set { SetSetting("UserSettingsHaveBeenUpgradedForCore", value.ToString()); }
        }


        /// <summary>
        /// Date of last update of global variables file, considered popup has been shown for that data.
        /// </summary>
        public static DateTime GlobalVaraiblesLastUpdated
        {
            get
            {
                DateTime toReturn = DateTime.MinValue;
                string setting = GetSettingFromFile("GlobalVaraiblesLastUpdated");
                if (setting != null)
                {
                    DateTime.TryParse(setting, out toReturn);
                }
                return toReturn;
            }
            set { SetSetting("GlobalVaraiblesLastUpdated", value.ToString()); }
        }

        /// <summary>
        /// Encoding used to convert from string to bytes.
        /// </summary>
        public static string Encoding
        {
            get { return GetSetting("Encoding"); }
            set { SetSetting("Encoding", value); }
        }

        /// <summary>
        /// Last process as user error.
        /// </summary>
        public static string LastProcessAsUserError
        {
            get { return GetSettingFromFile("LastProcessAsUserError"); }
            set { SetSetting("LastProcessAsUserError", value); }
        }
        /// <summary>
        /// Result of processing as user.
        /// </summary>
        public static string ProcessAsUserResult77
        {
            get { return GetSettingFromFile("ProcessAsUserResult77"); }
            set { SetSetting("ProcessAsUserResult77", value); }
        }
        /// <summary>
        /// Result of processing as user.
        /// </summary>
        public static string ProcessAsUserResult78
        {
            get { return GetSettingFromFile("ProcessAsUserResult78"); }
            set { SetSetting("ProcessAsUserResult78", value); }
        }
        /// <summary>
        /// Result of processing as user.
        /// </summary>
        public static string ProcessAsUserResult82
        {
            get { return GetSettingFromFile("ProcessAsUserResult82"); }
            set { SetSetting("ProcessAsUserResult82", value); }
        }
        /// <summary>
        /// Result of processing as user.
        /// </summary>
        public static string ProcessAsUserResult85
        {
            get { return GetSettingFromFile("ProcessAsUserResult85"); }
            set { SetSetting("ProcessAsUserResult85", value); }
        }

        /// <summary>
        /// Path to the code assistance editors covers the code editor, filters, and transformers.
        /// </summary>
        public static string CodeEditorPath
        {
            get { return GetSetting("CodeEditorPath"); }
            set { SetSetting("CodeEditorPath", value); }
        }

        /// <summary>
        /// Path to the integration workflow designer.
        /// </summary>
        public static string IntegrationWorkflowDesignerPath
        {
            get { return GetSetting("IntegrationWorkflowDesignerPath"); }
            set { SetSetting("IntegrationWorkflowDesignerPath", value); }
        }

        /// <summary>
        /// Which proxy server to use to contact Landario license server.
        /// </summary>
        public static DravaZo.Functions.Settings.Senders.ProxySettings LicenseUseProxy
        {
            get
            {
                string setting = GetSetting("LicenseUseProxy");
                if (string.IsNullOrEmpty(setting))
                    return DravaZo.Functions.Settings.Senders.ProxySettings.UseDefaultProxy;

                setting = setting.ToLower();
                if (setting == "usedefaultproxy" || setting == "true")
                    return DravaZo.Functions.Settings.Senders.ProxySettings.UseDefaultProxy;
                else if (setting == "none" || setting == "false")
                    return DravaZo.Functions.Settings.Senders.ProxySettings.None;
                else if (setting == "manualproxy")
                    return DravaZo.Functions.Settings.Senders.ProxySettings.ManualProxy;
                else
                    return DravaZo.Functions.Settings.Senders.ProxySettings.UseDefaultProxy;
            }
            set
            {
                SetSetting("LicenseUseProxy", Enum.GetName(typeof(DravaZo.Functions.Settings.Senders.ProxySettings), value));
            }
        }
        /// <summary>
        /// Proxy server address to contact Landario license server.
        /// </summary>
        public static string LicenseProxyAddress
        {
            get { return GetSetting("LicenseProxyAddress"); }
            set { SetSetting("LicenseProxyAddress", value); }
        }
        /// <summary>
        /// Proxy server user name to contact Landario license server.
        /// </summary>
        public static string LicenseProxyUserName
        {
            get { return GetSetting("LicenseProxyUserName"); }
            set { SetSetting("LicenseProxyUserName", value); }
        }
        /// <summary>
        /// Proxy server password to contact Landario license server.
        /// </summary>
        public static string LicenseProxyPassword
        {
            get { return GetSetting("LicenseProxyPassword"); }
            set { SetSetting("LicenseProxyPassword", value); }
        }
        /// <summary>
        /// Whether or not to use default proxy credentials to contact Landario license server.
        /// </summary>
        public static bool LicenseUseDefaultCredentials
        {
            get
            {
                bool toReturn = true;
                string setting = GetSetting("LicenseUseDefaultCredentials");
                if (setting != null)
                {
                    bool.TryParse(setting, out toReturn);
                }
                return toReturn;
            }
            set { SetSetting("LicenseUseDefaultCredentials", value.ToString()); }
        }

        /// <summary>
        /// Whether or not process JSON as XML when a JSON filter is found writing HL7 messages to SQL database.
        /// </summary>
        public static bool ProcessJsonAsXML
        {
            get
            {
                bool toReturn = false;
                string setting = GetSetting("ProcessJsonAsXML");
                if (setting != null)
                {
                    bool.TryParse(setting, out toReturn);
                }
                return toReturn;
            }
            set { SetSetting("ProcessJsonAsXML", value.ToString()); }
        }

        /// <summary>
        /// Whether or not to use regex CSV parsing.
        /// </summary>
        public static bool UseRegexCSVParsing
        {
            get {
                bool toReturn = false;
                string setting = GetSetting("UseRegexCSVParsing");
                if (setting != null)
                {
                    bool.TryParse(setting, out toReturn);
                }
                return toReturn;
            }
            set { SetSetting("UseRegexCSVParsing", value.ToString()); }
        }

        /// <summary>
        /// To allow workflow counters to be saved all the time as we develop rather than every stopped or run/complete exit path on the workflow executable
        /// </summary>
        public static bool SaveWorkflowInstanceCountersRegularly
        {
            get
            {
                bool toReturn = false;
                string setting = GetSetting("SaveWorkflowInstanceCountersRegularly");
                if (setting != null)
                {
                    bool.TryParse(setting, out toReturn);
                }
                return toReturn;
            }
            set { SetSetting("SaveWorkflowInstanceCountersRegularly", value.ToString()); }
        }

        /// <summary>
        /// Whether or not to allow HL7 files with more than 1000 lines.
        /// </summary>
        public static bool AllowHL7FilesWithMoreThan1000Lines
        {
            get
            {
                bool toReturn = false;
                string setting = GetSettingFromFile("AllowHL7FilesWithMoreThan1000Lines");
                if (setting != null)
                {
                    bool.TryParse(setting, out toReturn);
                }
                return toReturn;
            }
            set { SetSetting("AllowHL7FilesWithMoreThan1000Lines", value.ToString()); }
        }

        /// <summary>
        /// Whether or not to use the license file for the product activation.
        /// </summary>
        public static bool UseLicenseFile
        {
            get
            {
                bool toReturn = false;
                string setting = GetSettingFromFile("UseLicenseFile");
                if (setting != null)
                {
                    bool.TryParse(setting, out toReturn);
                }
                return toReturn;
            }
            set { SetSetting("UseLicenseFile", value.ToString()); }
        }

        /// <summary>
        /// Whether or not DataTable parsing hint is hidden.
        /// </summary>
        public static bool HideDataTablePopup
        {
            get
            {
                bool toReturn = false;
                string setting = GetSetting("HideDataTablePopup");
                if (setting != null)
                {
                    bool.TryParse(setting, out toReturn);
                }
                return toReturn;
            }
            set { SetSetting("HideDataTablePopup", value.ToString()); }
        }
        /// <summary>
        /// Whether or not editor inline popups are hidden.
        /// </summary>
        public static bool HideEditorInlinePopup
        {
            get
            {
                bool toReturn = false;
                string setting = GetSetting("HideEditorInlinePopup");
                if (setting != null)
                {
                    bool.TryParse(setting, out toReturn);
                }
                return toReturn;
            }
            set { SetSetting("HideEditorInlinePopup", value.ToString()); }
        }

        /// <summary>
        /// Which side editor inline popups should render on.
        /// </summary>
        public static string EditorInlinePopupSide
        {
            get
            {
                string setting = GetSetting("EditorInlinePopupSide");
                if (string.Equals(setting, "Auto", StringComparison.OrdinalIgnoreCase))
                    return "Auto";
                if (string.Equals(setting, "Left", StringComparison.OrdinalIgnoreCase))
                    return "Left";

                return "Right";
            }
            set
            {
                string side = "Right";
                if (string.Equals(value, "Auto", StringComparison.OrdinalIgnoreCase))
                    side = "Auto";
                else if (string.Equals(value, "Left", StringComparison.OrdinalIgnoreCase))
                    side = "Left";

                SetSetting("EditorInlinePopupSide", side);
            }
        }

        /// <summary>
        /// Whether or not statistics are shown in code editor drop down list items.
        /// </summary>
        public static bool ShowStatistics
        {
            get
            {
                bool toReturn = false;
                string setting = GetSetting("ShowStatistics");
                if (setting != null)
                {
                    bool.TryParse(setting, out toReturn);
                }
                return toReturn;
            }
            set { SetSetting("ShowStatistics", value.ToString()); }
        }

        /// <summary>
        /// Message Validation or no Message Validation.
        /// </summary>
        public static bool ValidateMessages
        {
            get
            {
                string setting = GetSetting("ValidateMessages");
                if (string.IsNullOrWhiteSpace(setting) == false
                    && bool.TryParse(setting, out bool toReturn))
                    return toReturn;

                return true; // Default value
            }
            set { SetSetting("ValidateMessages", value.ToString()); }
        }
        /// <summary>
        /// Force XPath to be used instead of .NET regex.
        /// </summary>
        public static bool ForceXPath
        {
            get
            {
                string setting = GetSetting("ForceXPath");
                if (string.IsNullOrWhiteSpace(setting) == false
                    && bool.TryParse(setting, out bool toReturn))
                    return toReturn;

                // Legacy fallback
                return false;
            }
            set { SetSetting("ForceXPath", value.ToString()); }
        }
        /// <summary>
        /// Message story font size.
        /// </summary>
        public static double MessageStoryFontSize
        {
            get
            {
                string setting = GetSetting("MessageStoryFontSize");
                if (string.IsNullOrWhiteSpace(setting) == false
                    && double.TryParse(setting, out double toReturn))
                    return toReturn;

                // Legacy fallback
                return 6;
            }
            set { SetSetting("MessageStoryFontSize", value.ToString()); }
        }
        public static string MessageListDescriptionField
        {
            get
            {
                string setting = GetSetting("MessageListDescriptionField");
                if (string.IsNullOrWhiteSpace(setting) == false)
                    return setting;

                // Legacy fallback
                return "MessageTypeDescription";
            }
            set { SetSetting("MessageListDescriptionField", value); }
        }
        /// <summary>
        /// Show fields with empty values in the message format.
        /// </summary>
        public static bool ShowFieldsWithEmptyValues
        {
            get
            {
                string setting = GetSetting("ShowFieldsWithEmptyValues");
                if (string.IsNullOrWhiteSpace(setting) == false
                    && bool.TryParse(setting, out bool toReturn))
                    return toReturn;

                // Legacy fallback
                return false;
            }
            set { SetSetting("ShowFieldsWithEmptyValues", value.ToString()); }
        }
        /// <summary>
        /// Load the full message edit in DravaZo Workflow Viewer into memory.
        /// </summary>
        public static bool EditorLoadsAllMessageIntoMemory
        {
            get
            {
                bool toReturn = false;
                string setting = GetSetting("EditorLoadsAllMessageIntoMemory");
                if (setting != null)
                {
                    bool.TryParse(setting, out toReturn);
                }
                return toReturn;
            }
            set { SetSetting("EditorLoadsAllMessageIntoMemory", value.ToString()); }
        }
        /// <summary>
        /// Copy files to temp to avoid blocking originals when opening files in DravaZo Workflow Viewer.
        /// </summary>
        public static bool EditorCopyFileToTempWhenOpened
        {
            get
            {
                bool toReturn = true;
                string setting = GetSetting("EditorCopyFileToTempWhenOpened");
                if (setting != null)
                {
                    bool.TryParse(setting, out toReturn);
                }
                return toReturn;
            }
            set { SetSetting("EditorCopyFileToTempWhenOpened", value.ToString()); }
        }
        /// <summary>
        /// Override normal halting behavior when running a workflow if the free license has expired or not been configured.
        /// </summary>
        public static bool OverrideDevLicenseHalting
        {
            get
            {
                bool toReturn = false;
                string setting = GetSetting("DevLicenseHalting");
                if (setting != null)
                {
                    bool.TryParse(setting, out toReturn);
                }
                return toReturn;
            }
            set { SetSetting("DevLicenseHalting", value.ToString()); }
        }
        /// <summary>
        /// Gap in window positioning when automatically bound to windows visual studio code.
        /// </summary>
        public static int AlignmentGap
        {
            get
            {
                int toReturn = 0;
                string setting = GetSetting("AlignmentGap");
                if (setting != null)
                {
                    int.TryParse(setting, out toReturn);
                }
                return toReturn;
            }
            set { SetSetting("AlignmentGap", value.ToString()); }
        }
        /// <summary>
        /// Gap in window positioning when automatically bound to windows visual studio code.
        /// </summary>
        public static int AlignmentGap2
        {
            get
            {
                int toReturn = 0;
                string setting = GetSetting("AlignmentGap2");
                if (setting != null)
                {
                    int.TryParse(setting, out toReturn);
                }
                return toReturn;
            }
            set { SetSetting("AlignmentGap2", value.ToString()); }
        }
        /// <summary>
        /// Whether or not message database log timeouts are displayed.
        /// </summary>
        public static bool HideNotificationsForLogDatabaseTimeout
        {
            get
            {
                bool toReturn = false;
                string setting = GetSetting("HideNotificationsForLogDatabaseTimeout");
                if (setting != null)
                {
                    bool.TryParse(setting, out toReturn);
                }
                return toReturn;
            }
            set { SetSetting("HideNotificationsForLogDatabaseTimeout", value.ToString()); }
        }
        /// <summary>
        /// Whether or not to run with the log cache to disk enabled.
        /// </summary>
        public static bool LogCacheToDiskEnabled
        {
            get
            {
                bool toReturn = true;
                string setting = GetSetting("LogCacheToDiskEnabled");
                if (setting != null)
                {
                    bool.TryParse(setting, out toReturn);
                }
                return toReturn;
            }
            set { SetSetting("LogCacheToDiskEnabled", value.ToString()); }
        }
        /// <summary>
        /// When a new variable is configured for XPath/Regex instead of using a script configure it on the 
        /// workflow instead of the module.
        /// </summary>
        public static bool AutoBindAddsVaraibleToCurrentActivityInsteadOfWorkflowVaraibles
        {
            get
            {
                bool toReturn = false;
                string setting = GetSetting("AutoBindAddsVaraibleToCurrentActivityInsteadOfWorkflowVaraibles");
                if (setting != null)
                {
                    bool.TryParse(setting, out toReturn);
                }
                return toReturn;
            }
            set { SetSetting("AutoBindAddsVaraibleToCurrentActivityInsteadOfWorkflowVaraibles", value.ToString()); }
        }
        /// <summary>
        /// Whether or not to purge the entire log if the database is full, default = true.
        /// </summary>
        public static bool PurgeEntireLogIfDatabaseIsFull
        {
            get
            {
                bool toReturn = true;
                string setting = GetSetting("PurgeEntireLogIfDatabaseIsFull");
                if (setting != null)
                {
                    bool.TryParse(setting, out toReturn);
                }
                return toReturn;
            }
            set { SetSetting("PurgeEntireLogIfDatabaseIsFull", value.ToString()); }
        }
        /// <summary>
        /// Whether or not to use the new Microsoft.Data.SqlClient library when writing messages to SQL log.
        /// </summary>
        public static bool LoggingUseNewSQLClient
        {
            get
            {
                bool toReturn = false;
                string setting = GetSetting("LoggingUseNewSQLClient");
                if (setting != null)
                {
                    bool.TryParse(setting, out toReturn);
                }
                return toReturn;
            }
            set { SetSetting("LoggingUseNewSQLClient", value.ToString()); }
        }
        /// <summary>
        /// Whether or not to use the old System.Data.SqlClient library when writing messages to SQL log.
        /// </summary>
        public static bool LoggingUseOldSQLClient
        {
            get
            {
                bool toReturn = false;
                string setting = GetSetting("LoggingUseOldSQLClient");
                if (setting != null)
                {
                    bool.TryParse(setting, out toReturn);
                }
                return toReturn;
            }
            set { SetSetting("LoggingUseOldSQLClient", value.ToString()); }
        }
        
        /// <summary>
        /// The maximum size of a batch of messages to be written to SQL log.
        /// </summary>
        public static int MaximumLogDatabaseBatchSize
        {
            get
            {
                int toReturn = 100;
                string setting = GetSetting("MaximumLogDatabaseBatchSize");
                if (setting != null)
                {
                    int.TryParse(setting, out toReturn);
                }
                return toReturn;
            }
            set { SetSetting("MaximumLogDatabaseBatchSize", value.ToString()); }
        }

        /// <summary>
        /// Checks the certificate of an external url pins it on first receipt and complains if ever different.
        /// </summary>
        public static void CheckCertificatesPinnedToExternalUrl(string url, X509Certificate2 certificate)
        {
            if (url == null || certificate == null)
                return;

            lock (CertificateValidator.UrlCertificateMessages)
            {
                PopulateCertificatesPinnedToExternalUrl();

                if (CertificatesPinnedToExternalUrl.ContainsKey(url))
                {
                    if (CertificatesPinnedToExternalUrl[url].Equals(certificate?.Thumbprint, StringComparison.OrdinalIgnoreCase) == false)
                    {
                        CertificatesPinnedToExternalUrl[url] = certificate?.Thumbprint;
                        CertificateValidator.UrlCertificateMessages.Add(url, certificate.Thumbprint);
                        CertificatesPinnedToExternalUrlSave();
                    }
                }
                else
                {
                    CertificatesPinnedToExternalUrl.Add(url, certificate.Thumbprint);
                    CertificatesPinnedToExternalUrlSave();
                }
            }
        }
        private static void CertificatesPinnedToExternalUrlSave()
        {
            StringBuilder serialized = new StringBuilder();
            foreach (string key in CertificatesPinnedToExternalUrl.Keys)
            {
                serialized.Append(key.Trim());
                serialized.Append(" ");
                serialized.Append(CertificatesPinnedToExternalUrl[key].Trim());
                serialized.Append(Environment.NewLine);
            }
            SetSetting("CertificatesPinnedToExternalUrl", serialized.ToString().Trim());
        }
        private static void PopulateCertificatesPinnedToExternalUrl()
        {
            if (CertificatesPinnedToExternalUrl == null)
            {
                string setting = GetSettingFromFile("CertificatesPinnedToExternalUrl");

                CertificatesPinnedToExternalUrl = new Dictionary<string, string>();

                if (setting != null)
                {
                    string[] allUrlCertificatePairs = setting.Trim().Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
                    if (allUrlCertificatePairs != null)
                    {
                        foreach (string urlCertificatePair in allUrlCertificatePairs)
                        {
                            if (urlCertificatePair != null)
                            {
                                string[] urlCertificateParts = urlCertificatePair.Trim().Split(new string[] { " " }, StringSplitOptions.None);
                                if (urlCertificateParts != null && urlCertificateParts.Length == 2
                                    && !string.IsNullOrEmpty(urlCertificateParts[0]) && !string.IsNullOrEmpty(urlCertificateParts[1]))
                                {
                                    CertificatesPinnedToExternalUrl.Add(urlCertificateParts[0], urlCertificateParts[1]);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Which directories to first process during a directory scan.
        /// </summary>
        public static string DirectoryScannerOrder
        {
            get { return GetSetting("DirectoryScannerOrder"); }
            set { SetSetting("DirectoryScannerOrder", value); }
        }
        /// <summary>
        /// Whether the process is running on Windows.
        /// </summary>
        public static bool IsRunningInWindows()
        {

            if (System.OperatingSystem.IsWindows())
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Enables a visible system prompt behavior control in the AI scaffolding window.
        /// </summary>
        public static bool ShowAiSystemPrompt
        {
            get
            {
                bool toReturn = false;
                string setting = GetSetting("ShowAiSystemPrompt", "false");
                if (setting != null)
                {
                    bool.TryParse(setting, out toReturn);
                }
                return toReturn;
            }
            set { SetSetting("ShowAiSystemPrompt", value.ToString()); }
        }

        /// <summary>
        /// The default AI provider: "ollama", "azure-openai", etc.
        /// </summary>
        public static string DefaultAiProvider
        {
            get
            {
                return GetSetting("DefaultAiProvider");
            }
            set { SetSetting("DefaultAiProvider", value); }
        }

        /// <summary>
        /// JSON array of AI provider configurations.
        /// </summary>
        public static string AiProviders
        {
            get
            {
                return GetSetting("AiProviders");
            }
            set { SetSetting("AiProviders", value); }
        }

        /// <summary>
        /// Enables the AI tab in the Integration Workflow Designer activity configuration panel.
        /// </summary>
        public static bool ShowAiTabInWorkflowDesigner
        {
            get
            {
                bool toReturn = false;
                string setting = GetSetting("ShowAiTabInWorkflowDesigner", "false");
                if (setting != null)
                {
                    bool.TryParse(setting, out toReturn);
                }
                return toReturn;
            }
            set { SetSetting("ShowAiTabInWorkflowDesigner", value.ToString()); }
        }

        public static bool AzureServiceBusAvailable
        {
            get
            {
                bool toReturn = false;
                string setting = GetSetting("AzureServiceBusAvailable", "false");
                if (setting != null)
                {
                    bool.TryParse(setting, out toReturn);
                }
                return toReturn;
            }
            set { SetSetting("AzureServiceBusAvailable", value.ToString()); }
        }

        public static string GetSetting(string name, string defaultValue = null)
        {
            lock (settingPath)
            {
                // If this value was already read or set in this process, use it.
                if (runtimeValues.ContainsKey(name) == true)
                {
                    return runtimeValues[name];
                }
                else
                {
                    // Otherwise, read from disk, cache in memory, and return it.
                    EnsureDirectoryExists();
                    string filePath = GetFilePath(name);
                    string returnValue = defaultValue;
                    if (File.Exists(filePath))
                    {
                        returnValue = File.ReadAllText(filePath);
                    }

                    runtimeValues[name] = returnValue;

                    return returnValue;
                }
            }
        }

        public static void UpgradeLegacyWorkflowSettings()
        {
            DravaZo.Workflow.Properties.Settings.Default.Upgrade();

            MigrateLegacyWorkflowSettingIfMissing("ValidateMessages", DravaZo.Workflow.Properties.Settings.Default.ValidateMessages.ToString());
            MigrateLegacyWorkflowSettingIfMissing("ForceXPath", DravaZo.Workflow.Properties.Settings.Default.ForceXPath.ToString());
            MigrateLegacyWorkflowSettingIfMissing("MessageStoryFontSize", DravaZo.Workflow.Properties.Settings.Default.MessageStoryFontSize.ToString());
            MigrateLegacyWorkflowSettingIfMissing("MessageListDescriptionField", DravaZo.Workflow.Properties.Settings.Default.MessageListDescriptionField);
            MigrateLegacyWorkflowSettingIfMissing("ShowFieldsWithEmptyValues", DravaZo.Workflow.Properties.Settings.Default.ShowFieldsWithEmptyValues.ToString());

            DravaZo.Workflow.Properties.Settings.Default.Save();
        }

        private static string GetSettingFromFile(string name)
        {
            lock (settingPath)
            {
                EnsureDirectoryExists();
                string filePath = GetFilePath(name);
                string returnValue = null;
                if (File.Exists(filePath))
                {
                    returnValue = File.ReadAllText(filePath);
                }

                return returnValue;
            }
        }

        private static void MigrateLegacyWorkflowSettingIfMissing(string name, string value)
        {
            if (GetSettingFromFile(name) == null)
            {
                SetSetting(name, value);
            }
        }

        private static string GetFilePath(string name)
        {
            return Path.Combine(settingPath, name + ".txt");
        }

        public static void SetSetting(string name, string value)
        {
            lock (settingPath)
            {
                runtimeValues[name] = value;

                EnsureDirectoryExists();
                File.WriteAllText(GetFilePath(name), value);
            }
        }

        private static void EnsureDirectoryExists()
        {
            if (!Directory.Exists(settingPath))
            {
                Directory.CreateDirectory(settingPath);
            }
        }
    }
}
