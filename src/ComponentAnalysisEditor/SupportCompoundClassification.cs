/*
 * Checks and copies the list of compounds sent for classification, and tests whether a compound
 * name is only a placeholder. Snapshot runs every entry through PlainText and rejects the whole
 * list on the first bad entry. Unidentified is separate from that check and stands alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ComponentAnalysisEditor
{
    /// <summary>Validation and naming policy for compound classification requests.</summary>
    internal static class SupportCompoundClassification
    {
        internal const int BatchSize = 80;
        internal const int MaxCompounds = 10000;

        /// <summary>
        /// Returns new SupportCompoundIdentity objects that carry only Id and Name, so the result
        /// does not share instances with the input. The list must hold from 1 to MaxCompounds
        /// (10,000) entries, or the method throws.
        /// </summary>
        internal static List<SupportCompoundIdentity> Snapshot(IList<SupportCompoundIdentity> compounds)
        {
            if (compounds == null || compounds.Count == 0 || compounds.Count > MaxCompounds)
                throw new System.IO.InvalidDataException("Specify between 1 and 10,000 compounds to classify.");

            // Both sets use ordinal comparison, so "PC" and "pc" count as different ids or names,
            // but an exact repeat of either is rejected.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var names = new HashSet<string>(StringComparer.Ordinal);
            var result = new List<SupportCompoundIdentity>();
            foreach (var compound in compounds)
            {
                // Ids are limited to BatchSize (80) characters and names to 500. A null entry, a
                // blank or control-character field, or a repeated id or name makes the whole call
                // throw.
                if (compound == null || !PlainText(compound.Id, BatchSize) || !PlainText(compound.Name, 500) ||
                    !ids.Add(compound.Id) || !names.Add(compound.Name))
                    throw new System.IO.InvalidDataException("The classification identifiers or compound names contain blank, duplicate, or invalid entries.");
                result.Add(new SupportCompoundIdentity { Id = compound.Id, Name = compound.Name });
            }
            return result;
        }

        internal static bool PlainText(string value, int maximum)
        {
            // Rejects null, empty or whitespace-only text, text longer than maximum, and any
            // control character, including tab and newline.
            return !string.IsNullOrWhiteSpace(value) && value.Length <= maximum && value.All(c => !char.IsControl(c));
        }

        internal static bool Unidentified(string name)
        {
            var compact = (name ?? "").Trim();
            // The name is trimmed first, and null or blank counts as unidentified. A match means
            // one of three things. The name may start with a listed placeholder word followed by
            // the end, whitespace, _, :, #, - or a digit, so "peak_12" matches but "peakA" does
            // not. It may start with an m/z or mz prefix followed by a digit, as in "m/z 301.2".
            // Or the whole name may be a plain number such as "301.2".
            return compact.Length == 0 || Regex.IsMatch(compact,
                @"\A(?:(?:unknown|unidentified|unassigned|feature|peak|未同定|未知|未分類|不明|ピーク)(?:$|[\s_:#\-0-9])|(?:m\s*/\s*z|mz)\s*[:=]?\s*[0-9]|[0-9]+(?:\.[0-9]+)?\z)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
    }
}
