using System.Collections.Generic;
using System.Linq;

namespace ComponentAnalysisEditor
{
    internal static partial class SupportOperationArguments
    {
        // A compound-list row matches when it shows the compound of one of the targets.
        internal static bool MatchesCompoundRow(WpfCompoundView.CompoundViewData row, List<CompoundData> targets)
        {
            // Matches the same instance, or an equal Id and Name, so a separate but equal Compound
            // still counts. A null row or row.Compound gives false.
            return row?.Compound != null && targets.Any(d => d.Compound == row.Compound
                || (d.Compound.Id == row.Compound.Id && d.Compound.Name == row.Compound.Name));
        }
    }
}
