/*
 * Pairs one RT sheet entry with the compound targets it matched, plus text labels and a numeric
 * from/to/width range; it holds data only.
 */
using System.Collections.Generic;

namespace ComponentAnalysisEditor;

/// <summary>
/// RT 情報の一行と、開いている解析対象の対応。
/// </summary>
internal sealed class RetentionTimeMatch
{
    internal RetentionTimeEntry Entry;
    internal readonly List<CompoundData> Targets = new List<CompoundData>();
    internal string GroupName;
    internal string MatchKind;
    internal string Problem;
    internal double From, To, Width;
}
