/*
 * Finds a companion executable by checking an ordered list of folders and returning the first full
 * path that exists, or null when none does. Candidate folders start at the running application's
 * base folder and its parent, then the install folders under both Program Files locations. Each
 * folder is normalized and duplicates are dropped before the file name is appended. The sequences
 * are lazy, so checking stops at the first match.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DravaZo
{
    public static class InstalledExecutableLocator
    {
        public static string FindUrlBinderPath()
        {
            return FindExecutablePath("UrlBinderForDravaZo.exe");
        }

        public static string FindIntegrationHostConfiguratorPath()
        {
            return FindExecutablePath("IntegrationHost.Configurator.exe");
        }

        public static string FindIntegrationHostServicePath()
        {
            return FindExecutablePath("DravaZoIntegrationHost.exe");
        }

        /// <summary>
        /// First match wins, so a copy beside the running application takes precedence over an
        /// installed one.
        /// </summary>
        public static string FindExecutablePath(string executableName)
        {
            foreach (var candidatePath in GetCandidateExecutablePaths(executableName))
            {
                if (File.Exists(candidatePath))
                {
                    return candidatePath;
                }
            }

            return null;
        }

        private static IEnumerable<string> GetCandidateExecutablePaths(string executableName)
        {
            var seenDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var directory in GetCandidateDirectories())
            {
                if (string.IsNullOrWhiteSpace(directory))
                {
                    continue;
                }

                string normalizedDirectory;
                try
                {
                    // Trimming trailing separators after GetFullPath, except on a root, makes
                    // "C:\App\" and "C:\App" compare equal; a path that GetFullPath rejects is
                    // skipped rather than ending the search.
                    normalizedDirectory = Path.GetFullPath(directory);
                    if (!string.Equals(normalizedDirectory, Path.GetPathRoot(normalizedDirectory), StringComparison.OrdinalIgnoreCase))
                    {
                        normalizedDirectory = normalizedDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    }
                }
                catch
                {
                    continue;
                }

                // The comparison ignores case, so the same folder reached through two candidate
                // entries is checked only once.
                if (!seenDirectories.Add(normalizedDirectory))
                {
                    continue;
                }

                yield return Path.Combine(normalizedDirectory, executableName);
            }
        }

        private static IEnumerable<string> GetCandidateDirectories()
        {
            var appBase = AppDomain.CurrentDomain.BaseDirectory;
            yield return appBase;
            yield return Path.Combine(appBase, "Tools");

            var directory = new DirectoryInfo(appBase);
            var parentDirectory = directory.Parent;
            if (parentDirectory != null)
            {
                yield return parentDirectory.FullName;
                yield return Path.Combine(parentDirectory.FullName, "Tools");
                yield return Path.Combine(parentDirectory.FullName, "Integration Host Server");
                yield return Path.Combine(parentDirectory.FullName, "Integration Host Server", "Tools");
            }

            var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            if (!string.IsNullOrWhiteSpace(programFilesX86))
            {
                yield return Path.Combine(programFilesX86, "Landario", "Integration Host Server");
                yield return Path.Combine(programFilesX86, "Landario", "Integration Host Server", "Tools");
            }

            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // Skipped when both special folders resolve to the same path, as they do for a 32-bit
            // process, so the same folders are not listed twice.
            if (!string.IsNullOrWhiteSpace(programFiles) &&
                !string.Equals(programFiles, programFilesX86, StringComparison.OrdinalIgnoreCase))
            {
                yield return Path.Combine(programFiles, "Landario", "Integration Host Server");
                yield return Path.Combine(programFiles, "Landario", "Integration Host Server", "Tools");
            }
        }
    }
}
