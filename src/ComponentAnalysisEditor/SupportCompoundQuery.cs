/*
 * Reduces a selection to exactly one compound name. Null entries, entries without a compound and
 * blank names are dropped, and names are trimmed and deduplicated ignoring case, so " Aspirin" and
 * "aspirin" count once. Zero or several distinct names throw InvalidOperationException with a
 * message asking for a name or CID.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ComponentAnalysisEditor
{
    internal static class SupportCompoundQuery
    {
        internal static string ResolveSelected(IList<CompoundData> selected)
        {
            List<string> names = (selected ?? new List<CompoundData>())
                .Where(d => d != null && d.Compound != null)
                .Select(d => (d.Compound.Name ?? "").Trim())
                .Where(name => name.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (names.Count != 1)
            {
                throw new InvalidOperationException(names.Count == 0
                    ? "Select a compound to search for, or specify its name or PubChem CID."
                    : "Multiple compounds are selected. Specify the compound name or PubChem CID to search for.");
            }
            return names[0];
        }
    }
}
