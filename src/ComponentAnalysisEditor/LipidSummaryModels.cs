/*
 * Plain data holders for a lipid class summary: a per-compound rule saying which class a compound
 * belongs to, whether it is included and on what basis, and a per-sample, per-class row with area,
 * denominator, compound count and an optional percent. The internal result bundles the rows,
 * free-text notes and the classification list with a fixed definition text. Percent is nullable,
 * so a row can carry no ratio.
 */
using System.Collections.Generic;
namespace ComponentAnalysisEditor {
    public sealed class LipidClassRule { public string Compound { get; set; } public string LipidClass { get; set; } public bool Include { get; set; } public string Basis { get; set; } }
    public sealed class LipidClassRow { public string Sample { get; set; } public string LipidClass { get; set; } public double Area { get; set; } public double Denominator { get; set; } public double? Percent { get; set; } public int Compounds { get; set; } }
    internal sealed class LipidSummaryResult {
        internal List<LipidClassRow> Rows = new List<LipidClassRow>();
        internal List<string> Notes = new List<string>();
        internal List<LipidClassRule> Classification = new List<LipidClassRule>();
        /// <summary>
        /// Fixed explanatory text that every result instance carries; none of these classes
        /// performs the calculation it describes.
        /// </summary>
        internal string Definition = "Peak-area ratio (%) = valid peak area summed for a class / total included area in the same sample x 100. Unclassified compounds are included in the denominator. Excluded compounds and negative or non-finite values are omitted. This is not a concentration, molar, or mass ratio. Classification and summary names use Comment, falling back to the compound name only when Comment is empty. When no quan/qual or other role is specified, the lowest-ID representative transition for each Comment name is used across all samples. ID ties are resolved by compound name, Q1, Q2, and Q3 in string order. Multiple peaks of the representative are summed. Samples lacking that representative are treated as missing. Explicit role suffixes in Comment retain their existing aggregation rules.";
    }
}
