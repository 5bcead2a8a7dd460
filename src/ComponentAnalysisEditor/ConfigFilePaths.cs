/*
 * Resolves settings file paths inside the config folder under the application base directory.
 * GetPath builds such a path and creates its folder. If the file is missing there, it moves the
 * first existing root-folder copy, under the same name or a listed legacy name, into the folder.
 * EnsureMigrated runs GetPath for a fixed list of files. The Autopilot helpers send either default
 * Autopilot.txt location to the config copy. ChildPath rejects names that would resolve outside
 * their parent folder.
 */
namespace ComponentAnalysisEditor {
    using System;
    using System.IO;

    internal static class ConfigFilePaths {
        // Runtime settings live in {AppRoot}/config. A settings file that is
        // still only in the application root is moved into the config folder
        // the first time it is requested.
        internal static string DirectoryPath {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config"); }
        }

        private static readonly object Gate = new object();

        internal static string GetPath(string relativeName, params string[] legacyRelativePaths) {
            lock (Gate) {
                string appRoot = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
                string appRootPath = ChildPath(DirectoryPath, relativeName);
                // Subfolders in the name are created too, so "a/b.txt" creates config/a.
                Directory.CreateDirectory(Path.GetDirectoryName(appRootPath));

                // The config subfolder is the only location for runtime settings.
                if (File.Exists(appRootPath)) return appRootPath;

                // Migrate any settings that are still in the app root.
                foreach (string legacyRelativeName in legacyRelativePaths.Length == 0
                    ? new[] { relativeName }
                    : legacyRelativePaths) {
                    // With no legacy names, the same relative name is looked up in the root:
                    // GetPath("layout.txt") checks {AppRoot}/layout.txt.
                    string legacyPath = ChildPath(appRoot, legacyRelativeName);
                    if (File.Exists(legacyPath)
                        && !string.Equals(legacyPath, appRootPath, StringComparison.OrdinalIgnoreCase)) {
                        // If the move throws IOException but the target exists by then, the target
                        // is used; otherwise the exception propagates.
                        try { File.Move(legacyPath, appRootPath); break; }
                        catch (IOException) when (File.Exists(appRootPath)) { break; }
                    }
                }
                // Returned even when no copy exists anywhere, so callers may get a path to a file
                // that does not exist.
                return appRootPath;
            }
        }

        internal static void EnsureMigrated() {
            // No legacy names are passed, so only a root-folder file with the same name is
            // migrated.
            foreach (string settingsFile in new[] {
                "config.txt",
                "license.txt",
                "layout.txt",
                "Autopilot.txt",
                "PeakJudgementFlow.xml",
                "PeakJudgementFlow.Concentration.ppb.xml",
                "DemonstrationFlow.xml"
            }) GetPath(settingsFile);
        }

        internal static string ResolveAutopilotPath(string path) {
            // A relative path is resolved against the base directory, so "Autopilot.txt" matches
            // appRootDefault and becomes config/Autopilot.txt through GetPath, moving the file if
            // needed.
            string candidate = Path.GetFullPath(Path.IsPathRooted(path)
                ? path
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path));
            string appRootDefault = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Autopilot.txt");
            string configDefault = Path.Combine(DirectoryPath, "Autopilot.txt");
            bool usesDefault = string.Equals(candidate, Path.GetFullPath(appRootDefault), StringComparison.OrdinalIgnoreCase)
                || string.Equals(candidate, Path.GetFullPath(configDefault), StringComparison.OrdinalIgnoreCase);
            return usesDefault ? GetPath("Autopilot.txt") : candidate;
        }

        internal static string AutopilotBaseDirectory(string path) {
            string defaultPath = Path.Combine(DirectoryPath, "Autopilot.txt");
            // For the config default, relative references resolve against the application root
            // rather than the config folder; any other path uses its own folder.
            return string.Equals(Path.GetFullPath(path), Path.GetFullPath(defaultPath), StringComparison.OrdinalIgnoreCase)
                ? AppDomain.CurrentDomain.BaseDirectory
                : Path.GetDirectoryName(Path.GetFullPath(path));
        }

        private static string ChildPath(string parent, string relative) {
            if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative)) {
                throw new ArgumentException("A relative settings filename is required.");
            }
            // The trailing separator stops the prefix check from accepting a sibling folder such
            // as "config2".
            string parentPath = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string combined = Path.GetFullPath(Path.Combine(parentPath, relative));
            // The check ignores case, so "..\x.txt", which resolves outside the parent folder,
            // throws.
            if (!combined.StartsWith(parentPath, StringComparison.OrdinalIgnoreCase)) {
                throw new ArgumentException("The settings filename must remain inside its directory.");
            }
            return combined;
        }
    }
}
