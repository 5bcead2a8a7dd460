/*
 * Keeps the assistant's language, which is always "ja" or "en", and looks up Japanese text for it.
 * Language is read lazily from AssistantLanguage.txt in the config folder and cached, while
 * SetLanguage writes that file and then updates the cache. GetTranslation parses
 * lib/Assistant.ja.txt into a cached dictionary and reparses it when the file's write time or
 * length changes. One lock guards all of this shared state. Normalize maps every value except a
 * case-insensitive "ja" to "en".
 */
namespace ComponentAnalysisEditor {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    internal static class AssistantLocalization {
        internal static string Language {
            get {
                lock (Gate) {
                    if (language == null) {
                        // The default is cached before the file is read, so a failed read leaves
                        // "en" in place and the file is never read again.
                        language = "en";
                        try {
                            string settingsPath = Path.Combine(ConfigFilePaths.DirectoryPath, "AssistantLanguage.txt");
                            // Trim removes the newline that SetLanguage writes, so "JA\r\n"
                            // becomes "ja", while "fr" or an empty file gives "en".
                            if (File.Exists(settingsPath)) language = Normalize(File.ReadAllText(settingsPath, Encoding.UTF8).Trim());
                        }
                        catch (IOException exception) { System.Diagnostics.Trace.TraceWarning(exception.Message); }
                        catch (UnauthorizedAccessException exception) { System.Diagnostics.Trace.TraceWarning(exception.Message); }
                    }
                    return language;
                }
            }
        }

        internal static void SetLanguage(string value) {
            lock (Gate) {
                string selected = Normalize(value);
                Directory.CreateDirectory(ConfigFilePaths.DirectoryPath);
                string settingsPath = Path.Combine(ConfigFilePaths.DirectoryPath, "AssistantLanguage.txt");
                // No byte-order mark is written, and Trim drops the trailing newline when the file
                // is read back.
                byte[] bytes = new UTF8Encoding(false).GetBytes(selected + Environment.NewLine);
                AtomicFile.Write(settingsPath, stream => stream.Write(bytes, 0, bytes.Length));
                // The cache changes only after the write returns, so if directory creation or the
                // write throws, the previous language stays cached.
                language = selected;
            }
        }

        /// <summary>
        /// Chooses between two inline strings: Text("JA", a, b) returns b, and Text(null, a, b)
        /// returns a.
        /// </summary>
        internal static string Text(string selectedLanguage, string english, string japanese) {
            return Normalize(selectedLanguage) == "ja" ? japanese : english;
        }

        // The optional lib/Assistant.ja.txt file holds key=value lines.
        // Missing files and missing keys fall back to the built-in English text.
        internal static string GetTranslation(string key, string english, string selectedLanguage) {
            // Non-Japanese requests and blank keys return English without taking the lock or
            // touching the disk.
            if (Normalize(selectedLanguage) != "ja" || string.IsNullOrWhiteSpace(key)) return english;
            lock (Gate) {
                try {
                    string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lib", "Assistant.ja.txt"); FileInfo info = new FileInfo(path);
                    // If the file is deleted after a load, info.Exists is false and the previously
                    // parsed dictionary stays in use.
                    if (info.Exists && (japaneseMessages == null || adviceWriteTimeUtc != info.LastWriteTimeUtc || adviceLength != info.Length)) {
                        // Assistant.ja.txt is one key=value per line; it is reloaded when it changes.
                        Dictionary<string, string> messages = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (string line in File.ReadAllLines(path, Encoding.UTF8)) {
                            string entry = line.Trim(); if (entry.Length == 0 || entry.StartsWith("#", StringComparison.Ordinal) || entry.StartsWith(";", StringComparison.Ordinal)) continue;
                            int separator = entry.IndexOf('=');
                            // Lines with no '=' or starting with '=' are skipped, and the split is
                            // at the first '=', so "a=b=c" gives key "a" and value "b=c".
                            if (separator <= 0) continue;
                            string id = entry.Substring(0, separator).Trim();
                            string value = entry.Substring(separator + 1).Trim();
                            // Keys ignore case, and a later duplicate overwrites an earlier one.
                            if (id.Length > 0 && value.Length > 0) messages[id] = value;
                        }
                        // The cache is swapped only after a full parse, so a read that fails
                        // partway keeps the old entries.
                        japaneseMessages = messages;
                        adviceWriteTimeUtc = info.LastWriteTimeUtc;
                        adviceLength = info.Length;
                    }
                }
                catch (IOException exception) { System.Diagnostics.Trace.TraceWarning(exception.Message); }
                catch (UnauthorizedAccessException exception) { System.Diagnostics.Trace.TraceWarning(exception.Message); }
                // The lookup runs even after a caught failure, serving whatever dictionary was
                // last loaded.
                string translated; return japaneseMessages != null && japaneseMessages.TryGetValue(key, out translated) ? translated : english;
            }
        }

        private static string Normalize(string value) { return string.Equals(value, "ja", StringComparison.OrdinalIgnoreCase) ? "ja" : "en"; }
        private static readonly object Gate = new object();
        private static string language;
        private static Dictionary<string, string> japaneseMessages;
        private static DateTime adviceWriteTimeUtc;
        private static long adviceLength = -1;
        }
}
