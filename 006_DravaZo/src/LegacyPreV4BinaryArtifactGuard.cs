/*
 * Detects settings files left by pre-4.0 releases in a fixed legacy folder under the program data
 * path, and stops the caller with an exception that carries upgrade instructions. Three artifacts
 * are refused on existence alone, checked in a fixed order so the first one present is reported.
 * The license cache check is narrower and throws only for a file that neither decrypts to JSON nor
 * reads as plain text. The message and the exception both carry the offending path so callers can
 * show it or act on it.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace DravaZo
{
    public static class LegacyPreV4BinaryArtifactGuard
    {
        public const string NotificationUniquenessCode = "LegacyPreV4BinaryUpgradeRequired";

        /// <summary>
        /// Rebuilt on every access from the program data path, with platform separators inserted
        /// between the folder names.
        /// </summary>
        public static string OldConfigDirectoryPath =>
            Path.Combine(
                DravaZo.Functions.EnvironmentFunctions.Instance.ProgramDataPath,
                $"landario{Path.DirectorySeparatorChar}temp{Path.DirectorySeparatorChar}OldConfig");

        public static string WorkflowInstanceCountersPath =>
            Path.Combine(
                OldConfigDirectoryPath,
                $"IntegrationHost.Server{Path.DirectorySeparatorChar}WorkflowInstanceCounters.dat");

        public static string ServerLogsPath =>
            Path.Combine(
                OldConfigDirectoryPath,
                $"IntegrationHost.Server{Path.DirectorySeparatorChar}ServerLogs.dat");

        public static string LegacyLicenseTempPath =>
            Path.Combine(
                OldConfigDirectoryPath,
                $"DravaZoIntegrationHost.ex_Url_6ydf2bfls3ryzlcurixpdffg1v4tenpui{Path.DirectorySeparatorChar}ytr.hrl");

        /// <summary>
        /// Stops at the first file found, so only one artifact is named per exception even if
        /// several exist.
        /// </summary>
        public static void ThrowIfAnyUnsupportedMigrationArtifactsExist()
        {
            ThrowIfUnsupportedArtifactExists(WorkflowInstanceCountersPath);
            ThrowIfUnsupportedArtifactExists(ServerLogsPath);
            ThrowIfUnsupportedArtifactExists(LegacyLicenseTempPath);
        }

        public static void ThrowIfUnsupportedArtifactExists(string artifactPath)
        {
            if (string.IsNullOrWhiteSpace(artifactPath) || !File.Exists(artifactPath))
            {
                return;
            }

            throw CreateUpgradeRequiredException(artifactPath);
        }

        /// <summary>
        /// Throws only when the file exists, is not encrypted JSON and looks binary; a readable
        /// text file that is not JSON is left alone, and so is an empty file, since it has no bytes
        /// to flag.
        /// </summary>
        public static void ThrowIfLegacyBinaryLicenseCacheExists(string artifactPath)
        {
            if (string.IsNullOrWhiteSpace(artifactPath) || !File.Exists(artifactPath))
            {
                return;
            }

            if (IsEncryptedJsonFile(artifactPath))
            {
                return;
            }

            if (!LooksLikeBinaryFile(artifactPath))
            {
                return;
            }

            throw CreateUpgradeRequiredException(artifactPath);
        }

        public static LegacyPreV4UpgradeRequiredException CreateUpgradeRequiredException(string artifactPath)
        {
            return new LegacyPreV4UpgradeRequiredException(GetUpgradeRequiredMessage(artifactPath), artifactPath);
        }

        /// <summary>
        /// Names the found file and, for a clean start, the whole legacy folder; lines are joined
        /// with Environment.NewLine.
        /// </summary>
        public static string GetUpgradeRequiredMessage(string artifactPath)
        {
            return
                "This version of DravaZo / Integration Host no longer upgrades pre-4.0 binary settings files automatically." + Environment.NewLine +
                Environment.NewLine +
                "Found legacy file:" + Environment.NewLine +
                artifactPath + Environment.NewLine +
                Environment.NewLine +
                "To continue, either:" + Environment.NewLine +
                "1. Install DravaZo / Integration Host 4.0, run it once so it upgrades this file, then run your current version again." + Environment.NewLine +
                "2. Delete this file if you no longer need the old data." + Environment.NewLine +
                Environment.NewLine +
                "If you are intentionally starting fresh, you can instead delete this folder:" + Environment.NewLine +
                OldConfigDirectoryPath;
        }

        /// <summary>
        /// True only when the text decrypts to a non-blank string that Json.NET can parse; any
        /// exception while reading, decrypting or parsing counts as false.
        /// </summary>
        private static bool IsEncryptedJsonFile(string artifactPath)
        {
            try
            {
                var encrypted = File.ReadAllText(artifactPath);
                if (string.IsNullOrWhiteSpace(encrypted))
                {
                    return false;
                }

                var decrypted = Helpers.DecryptString(encrypted);
                if (string.IsNullOrWhiteSpace(decrypted))
                {
                    return false;
                }

                // The parsed object is discarded; the call only checks that the text is valid
                // JSON.
                JsonConvert.DeserializeObject<object>(decrypted);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Flags a file as binary at its first byte outside printable ASCII (32 to 126) and tab, LF
        /// and CR; a zero byte or a byte of 200 both count, so UTF-8 text with non-ASCII characters
        /// is treated as binary too. Unlike the JSON check, a read failure here is not caught and
        /// reaches the caller.
        /// </summary>
        private static bool LooksLikeBinaryFile(string artifactPath)
        {
            var bytes = File.ReadAllBytes(artifactPath);
            foreach (var value in bytes)
            {
                if (value == 0)
                {
                    return true;
                }

                var isPrintableAscii = value >= 32 && value <= 126;
                var isCommonWhitespace = value == 9 || value == 10 || value == 13;
                if (!isPrintableAscii && !isCommonWhitespace)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Derives from InvalidOperationException, so existing handlers for that type also catch it;
    /// ArtifactPath keeps the file that triggered it.
    /// </summary>
    public sealed class LegacyPreV4UpgradeRequiredException : InvalidOperationException
    {
        public LegacyPreV4UpgradeRequiredException(string message, string artifactPath)
            : base(message)
        {
            ArtifactPath = artifactPath;
        }

        public string ArtifactPath { get; }
    }
}
