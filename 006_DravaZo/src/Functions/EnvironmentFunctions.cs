/*
 * Holds the single host-supplied IEnvironmentFunctions that library code reaches through Instance.
 * SetInstance must be called before any member is used, or Instance throws. The derived paths
 * prefer optional interfaces on the registered object and otherwise fall back to paths built from
 * ProgramDataPath.
 */
using DravaZo.Workflow;
using DravaZo.Functions.Settings;
using System;
using System.IO;
using DravaZo.Workflow.MessageTypeOptions;

namespace DravaZo.Functions
{
    public static class EnvironmentFunctions
    {
        /// <summary>
        /// Volatile so that every thread reads the latest registered instance without locking; a
        /// later SetInstance replaces it.
        /// </summary>
        private static volatile IEnvironmentFunctions instance;

        public static void SetInstance(IEnvironmentFunctions windowsFunctions)
        {
            instance = windowsFunctions;
        }

        public static IEnvironmentFunctions Instance
        {
            get
            {
                if (instance == null)
                {
                    throw new Exception("The EnvironmentFunctions class has not been set. This is required for using the WelleDor.dll in an application. You can use .  A WPF client use WorkflowFunctionsWithUI for basic functionality, but use EnvironmentFunctionsForWPF if this is a WPF app, or EnviromentFunctionsAzure for Azure.  Contact DravaZo support if you see this message, it is a bug");
                }
                return instance;
            }
        }

        public static string TableProgramDataPath
        {
            get
            {
                // Uses the shared table path only when the registered environment implements
                // ISharedTableEnvironment; otherwise it uses ProgramDataPath.
                return Instance is ISharedTableEnvironment sharedTableEnvironment ?
                    sharedTableEnvironment.TableProgramDataPath :
                    Instance.ProgramDataPath;
            }
        }

        internal static string ExtensionProviderDirectory
        {
            get
            {
                // Without IExtensionProcessEnvironment, the directory is
                // ProgramDataPath/Landario/IntegrationSoup/ExtensionProviders.
                return Instance is IExtensionProcessEnvironment extensionProcessEnvironment ?
                    extensionProcessEnvironment.ExtensionProviderDirectory :
                    Path.Combine(Instance.ProgramDataPath, "Landario", "IntegrationSoup", "ExtensionProviders");
            }
        }

        /// <summary>How the host's private stores (the MCP credentials and keys) are protected on this system.</summary>
        public static HostStorageProtectionPlatform StorageProtectionPlatform =>
            OperatingSystem.IsWindows() ? HostStorageProtectionPlatform.Windows : HostStorageProtectionPlatform.Linux;
    }

    /// <summary>
    /// Every non-Windows system maps to Linux.
    /// </summary>
    public enum HostStorageProtectionPlatform
    {
        Windows,
        Linux
    }
}
