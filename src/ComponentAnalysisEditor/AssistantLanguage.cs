    /*
     * Maps a language setting to one of two codes and turns it into prompt text that tells the
     * model which language to answer in. Normalize treats "ja", "Japanese" or "ja-JP" in any
     * letter case as Japanese, and everything else, null included, as English. Instructions runs
     * Normalize first and names the chosen language throughout its text.
     */
    using System;

    namespace ComponentAnalysisEditor
    {
        internal static class AssistantLanguage
        {
            internal const string English = "en";
            internal const string Japanese = "ja";

            internal static string Normalize(string value)
            {
                return String.Equals(value, Japanese, StringComparison.OrdinalIgnoreCase)
                    || String.Equals(value, "Japanese", StringComparison.OrdinalIgnoreCase)
                    || String.Equals(value, "ja-JP", StringComparison.OrdinalIgnoreCase)
                    ? Japanese : English;
            }

            internal static string Instructions(string value)
            {
                string language = Normalize(value) == Japanese ? "Japanese" : "English";
                // The text ends with a space, so further instructions can be appended directly.
                return "The user's configured response language is " + language + ". " +
                    "Use " + language + " by default for every user-facing answer, explanation, clarification question and classification reason. " +
                    "This explicit language preference replaces the English defaults in the operation and reference guidance. " +
                    "Honor an explicit request in the latest user instruction for another response language. " +
                    "Preserve operation names, JSON fields, enum values, control IDs, filenames, paths, compound names and conventional chemical abbreviations exactly; do not translate these identifiers. ";
            }
        }
    }
