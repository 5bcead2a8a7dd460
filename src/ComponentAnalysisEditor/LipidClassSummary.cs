/*
 * Builds per-sample lipid class area summaries from compound peak data and writes them to CSV.
 * CreateRules groups every compound entry by its Comment base name, guesses a class from a name
 * prefix and marks names that match an ISTD reference as excluded. The rule table, possibly
 * edited, is then passed to Summarize, which requires every compound name in the samples to appear
 * exactly once in it. Summarize picks each group's response by role suffix or by a representative
 * transition shared across all samples, sums areas per class, and computes percentages of each
 * sample's total valid area. SaveCsv writes the result, quoting every text field through Csv.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ComponentAnalysisEditor
{
    internal static class LipidClassSummary
    {
        /// <summary>
        /// Describes the rules that SelectRepresentatives and Summarize apply to groups without
        /// role suffixes; if their selection or tie-break order changes, this text no longer
        /// matches them.
        /// </summary>
        internal const string DefaultAggregationDefinition =
            "Classification and summary names use Comment, falling back to the compound name only when Comment is empty. " +
            "When no quan/qual or other role is specified, the lowest-ID representative transition for each Comment name is used across all samples. " +
            "ID ties are resolved by compound name, Q1, Q2, and Q3 in string order. Multiple peaks of the representative are summed. " +
            "Samples lacking that representative are treated as missing. Explicit role suffixes in Comment retain their existing aggregation rules.";
        /// <summary>
        /// Matches a role suffix only at the end of the trimmed Comment, for example "_quan",
        /// "_qual2", "_quanplus", or "_qualbetween" followed by two numbers with non-numeric text
        /// between them. The matched text, including its underscore, is what CommentRole receives;
        /// "PC 34:1_quan" yields "_quan", while "PC 34:1" has no match and counts as Auto.
        /// </summary>
        private static readonly Regex SummaryRoleSuffix = new Regex(
            "_(?:qualbetween(?:\\d+(?:\\.\\d+)?|\\.\\d+)[^0-9.]+(?:\\d+(?:\\.\\d+)?|\\.\\d+)|qualplus\\d*|qual\\d*|quanplus\\d*|quanmin\\d*|quanmax\\d*|quansubt\\d*|quan\\d*)$",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// The lookahead requires the class abbreviation to be followed by the end, whitespace,
        /// "_", "(", ":", "-" or a digit, so "PC(34:1)" and "PE 36:2" match but "PEG" does not.
        /// IgnoreCase lets "pc 34:1" match; GuessClass upper-cases the result.
        /// </summary>
        private static readonly Regex Prefix = new Regex(
            "^(?<c>LPC|LPE|LPG|LPI|LPS|LPA|PC|PE|PG|PI|PS|PA|SM|Cer|HexCer|Hex2Cer|LacCer|GlcCer|GalCer|GM1|GM2|GM3|GD1|GD2|GD3|TG|TAG|DG|DAG|MG|MAG|CE|Chol|CL|FA|FFA)(?=$|[\\s_(:\\-]|\\d)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// A null Comment is treated as empty, and any Comment without a recognised suffix is Auto,
        /// the case that uses the shared representative.
        /// </summary>
        private static TransitionRole SummaryRole(CompoundData data)
        {
            Match match = SummaryRoleSuffix.Match((data.Comment ?? string.Empty).Trim());
            return match.Success ? TransitionSettings.CommentRole(match.Value) : TransitionRole.Auto;
        }

        /// <summary>
        /// Identity is compared against TransitionSettings.Identity in Summarize, Description is
        /// quoted in notes, and Candidates counts the distinct identities found for the name across
        /// all samples.
        /// </summary>
        private sealed class RepresentativeTransition
        {
            internal string Identity;
            internal string Description;
            internal int Candidates;
        }

        /// <summary>
        /// Pools only Auto-role entries from every sample, groups them by Comment base name and
        /// keeps one transition per name, so every sample is measured on the same transition.
        /// Example: Ids 7 and 3 in sample 1 and Id 5 in sample 2 select Id 3, and sample 2 is then
        /// reported as missing it. A name whose entries all carry suffixes gets no key; Summarize
        /// only looks keys up when every role is Auto.
        /// </summary>
        private static Dictionary<string, RepresentativeTransition> SelectRepresentatives(IList<Sample> samples)
        {
            return samples
                .Where(sample => sample?.Data != null)
                .SelectMany(sample => sample.Data)
                .Where(data => data?.Compound != null && SummaryRole(data) == TransitionRole.Auto)
                .GroupBy(TransitionSettings.CommentBaseName, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group =>
                {
                    // The lowest Compound.Id wins, and ties fall back to ordinal Identity order so
                    // the choice does not depend on sample order.
                    List<CompoundData> ordered = group.OrderBy(data => data.Compound.Id)
                        .ThenBy(TransitionSettings.Identity, StringComparer.Ordinal)
                        .ToList();
                    CompoundData selected = ordered[0];
                    return new RepresentativeTransition
                    {
                        Identity = TransitionSettings.Identity(selected),
                        Description = "ID " + selected.Compound.Id.ToString(CultureInfo.InvariantCulture) + " / " + TransitionSettings.TransitionLabel(selected),
                        Candidates = ordered.Select(TransitionSettings.Identity).Distinct(StringComparer.Ordinal).Count()
                    };
                }, StringComparer.Ordinal);
        }

        /// <summary>
        /// Maps the matched prefix to one canonical spelling: "tag 52:2" becomes "TAG" and then
        /// "TG", "hexcer d18:1" becomes "HexCer", and "pc 34:1" stays "PC". A name with no
        /// recognised prefix gets a fixed fallback label.
        /// </summary>
        internal static string GuessClass(string name)
        {
            Match match = Prefix.Match((name ?? string.Empty).Trim());
            if (!match.Success) return "未分類";
            string key = match.Groups["c"].Value.ToUpperInvariant();
            switch (key)
            {
                case "TAG": return "TG";
                case "DAG": return "DG";
                case "MAG": return "MG";
                case "FFA": return "FA";
                case "CER": return "Cer";
                case "HEXCER": return "HexCer";
                case "HEX2CER": return "Hex2Cer";
                case "LACCER": return "LacCer";
                case "GLCCER": return "GlcCer";
                case "GALCER": return "GalCer";
                case "CHOL": return "Chol";
                default: return key;
            }
        }

        /// <summary>
        /// Produces one rule per distinct Comment base name, sorted ordinally, so the table passes
        /// Summarize's blank/duplicate check for the same samples.
        /// </summary>
        internal static List<LipidClassRule> CreateRules(IList<Sample> samples)
        {
            List<CompoundData> all = samples.Where(s => s != null && s.Data != null).SelectMany(s => s.Data).Where(d => d?.Compound != null).ToList();
            // ISTD references are gathered from every entry and matched case-insensitively;
            // references that are blank after normalisation are dropped.
            HashSet<string> standards = new HashSet<string>(all.Select(d => NormalizeIstdReference(d.ISTD)).Where(x => x.Length > 0), StringComparer.OrdinalIgnoreCase);
            return all
                .GroupBy(TransitionSettings.CommentBaseName, StringComparer.Ordinal)
                .Select(g =>
                {
                    // A group counts as a standard if its key, or any member's trimmed compound
                    // name, report comment or group name, matches a reference; such groups start
                    // with Include false.
                    bool standard = standards.Contains(g.Key) ||
                        g.Any(d => standards.Contains((d.Compound.Name ?? "").Trim()) || standards.Contains(TransitionSettings.ReportComment(d)) || standards.Contains(TransitionSettings.GroupName(d.Compound.Name)));
                    return new LipidClassRule
                    {
                        Compound = g.Key,
                        LipidClass = GuessClass(g.Key),
                        Include = !standard,
                        Basis = standard
                            ? "Matches an ISTD reference name: excluded by default (review required)"
                            : (g.Any(d => !string.IsNullOrWhiteSpace(TransitionSettings.ReportComment(d)))
                                ? "Tentative classification from the preferred Comment name (review required)"
                                : "Tentative classification from the compound name because Comment is empty or a legacy XIC format label (review required)")
                    };
                })
                .OrderBy(r => r.Compound, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Cuts the text from "##" onward, then removes a leading "_self_" marker. Example: "_self_
        /// PC 34:1 ## note" becomes "_self_ PC 34:1" and then "PC 34:1".
        /// </summary>
        private static string NormalizeIstdReference(string reference)
        {
            string normalized = (reference ?? string.Empty).Trim();
            int comment = normalized.IndexOf("##", StringComparison.Ordinal);
            if (comment >= 0) normalized = normalized.Substring(0, comment).Trim();
            if (normalized.StartsWith("_self_", StringComparison.Ordinal)) normalized = normalized.Substring(6).Trim();
            return normalized;
        }

        internal static LipidSummaryResult Summarize(IList<Sample> samples, IList<LipidClassRule> rules)
        {
            Dictionary<string, LipidClassRule> byCompound = new Dictionary<string, LipidClassRule>(StringComparer.Ordinal);
            foreach (LipidClassRule r in rules)
            {
                // Names are compared ordinally, so "PC" and "pc" are separate entries; any blank
                // or duplicate name aborts before anything is computed.
                if (r == null || string.IsNullOrWhiteSpace(r.Compound) || string.IsNullOrWhiteSpace(r.LipidClass) || byCompound.ContainsKey(r.Compound))
                    throw new InvalidDataException("The classification table contains blank or duplicate compound names.");
                byCompound.Add(r.Compound, r);
            }
            LipidSummaryResult result = new LipidSummaryResult();
            Dictionary<string, RepresentativeTransition> representatives = SelectRepresentatives(samples);
            // The result keeps its own copies of the rules, so later edits to the caller's list do
            // not alter the stored classification.
            result.Classification = rules.Select(r => new LipidClassRule { Compound = r.Compound, LipidClass = r.LipidClass, Include = r.Include, Basis = r.Basis }).ToList();
            for (int sampleIndex = 0; sampleIndex < samples.Count; sampleIndex++)
            {
                Sample sample = samples[sampleIndex];
                if (sample?.Data == null) continue;
                // The 1-based position is part of the label, so samples with identical names still
                // produce distinct rows.
                string sampleLabel = (sampleIndex + 1).ToString(CultureInfo.InvariantCulture) + ": " + sample.Name;
                Dictionary<string, LipidClassRow> rows = new Dictionary<string, LipidClassRow>(StringComparer.Ordinal);
                foreach (IGrouping<string, CompoundData> group in sample.Data.Where(d => d?.Compound != null).GroupBy(TransitionSettings.CommentBaseName, StringComparer.Ordinal))
                {
                    LipidClassRule rule;
                    // A group name absent from the rules aborts the whole summary rather than
                    // being skipped.
                    if (!byCompound.TryGetValue(group.Key, out rule)) throw new InvalidDataException("Compound missing from the classification table: " + group.Key);
                    if (!rule.Include) { result.Notes.Add(sampleLabel + " / " + group.Key + ": marked for exclusion"); continue; }
                    List<CompoundData> data = group.ToList();
                    List<TransitionRole> roles = data.Select(SummaryRole).ToList();
                    if (roles.All(TransitionSettings.IsQualifier)) { result.Notes.Add(sampleLabel + " / " + group.Key + ": no quantitative transition"); continue; }
                    // Only a group in which every entry is Auto uses the representative; a mix of
                    // Auto and suffixed entries goes through MergeResponses with all entries.
                    bool unannotated = roles.All(r => r == TransitionRole.Auto);
                    if (unannotated)
                    {
                        RepresentativeTransition representative = representatives[group.Key];
                        List<CompoundData> selected = data.Where(d => TransitionSettings.Identity(d) == representative.Identity).ToList();
                        // No other transition is substituted, and because the compound adds
                        // nothing to the rows it also drops out of this sample's denominator.
                        if (selected.Count == 0)
                        {
                            result.Notes.Add(sampleLabel + " / " + group.Key + ": missing shared representative for unspecified roles (" + representative.Description + "); treated as missing and excluded from the denominator. No other transition was substituted.");
                            continue;
                        }
                        // The note is added only when there was a real choice: several candidate
                        // identities overall or several entries in this sample.
                        if (representative.Candidates > 1 || data.Count > 1)
                            result.Notes.Add(sampleLabel + " / " + group.Key + ": no explicit roles; using the lowest-ID representative across all samples (" + representative.Description + "). Multiple peaks of this representative are summed; other transitions are not added.");
                        data = selected;
                    }
                    // An entry without Areas contributes its Integral at peak 0 only. Example:
                    // entry A with areas [10, 4] and entry B with no Areas and Integral 6 give
                    // peak 0 responses [10, 6] and peak 1 responses [4, 0], so an unannotated
                    // group totals 16 + 4 = 20.
                    int peakCount = Math.Max(1, data.Max(d => d.Areas != null ? d.Areas.Count : 0));
                    double area = 0;
                    bool invalid = false;
                    for (int i = 0; i < peakCount; i++)
                    {
                        int peak = i;
                        List<double> responses = data.Select(d => d.Areas != null && d.Areas.Count > 0
                            ? (peak < d.Areas.Count && d.Areas[peak] != null ? d.Areas[peak].Integral : 0)
                            : (peak == 0 ? d.Integral : 0)).ToList();
                        // One negative or non-finite response discards the whole compound, not
                        // just that peak.
                        if (responses.Any(v => double.IsNaN(v) || double.IsInfinity(v) || v < 0))
                        {
                            invalid = true;
                            break;
                        }
                        double value = unannotated ? responses.Sum() : TransitionSettings.MergeResponses(roles, responses);
                        if (value < 0 || double.IsNaN(value) || double.IsInfinity(value))
                        {
                            invalid = true;
                            break;
                        }
                        area += value;
                    }
                    // Finite peak values can still overflow to infinity when added, so the total
                    // is checked again here.
                    if (invalid || double.IsInfinity(area))
                    {
                        result.Notes.Add(sampleLabel + " / " + group.Key + ": entire compound excluded because of negative or non-finite values");
                        continue;
                    }
                    string cls = rule.LipidClass.Trim();
                    LipidClassRow row;
                    // Classes are keyed by trimmed name, so " PC" and "PC" share one row;
                    // Compounds counts groups, not transitions.
                    if (!rows.TryGetValue(cls, out row)) { row = new LipidClassRow { Sample = sampleLabel, LipidClass = cls }; rows.Add(cls, row); }
                    row.Area += area; row.Compounds++;
                    // Status text does not exclude data; it only adds a note listing the distinct
                    // statuses.
                    if (data.Any(d => !string.IsNullOrWhiteSpace(d.Status))) result.Notes.Add(sampleLabel + " / " + group.Key + ": judgement notes present (included in the summary): " + string.Join("; ", data.Select(d => d.Status).Distinct()));
                }
                // The denominator is the sum of included, valid compounds in this sample only, so
                // excluded and missing compounds lower it.
                double total = rows.Values.Sum(r => r.Area);
                if (double.IsNaN(total) || double.IsInfinity(total)) throw new InvalidDataException("The total area exceeds the numeric range.");
                // With a zero total, Percent stays null and the CSV leaves that cell empty.
                if (total <= 0) result.Notes.Add(sampleLabel + ": proportions cannot be calculated because total valid area is zero.");
                // Rows are listed with the largest area first, ties broken by class name.
                foreach (LipidClassRow row in rows.Values.OrderByDescending(r => r.Area).ThenBy(r => r.LipidClass))
                {
                    row.Denominator = total;
                    row.Percent = total > 0 ? row.Area / total * 100 : null;
                    result.Rows.Add(row);
                }
            }
            return result;
        }

        /// <summary>
        /// Writes three blocks in order (definition with the data table, Notes, Classification),
        /// replacing any existing file and writing UTF-8 with a byte order mark.
        /// </summary>
        internal static void SaveCsv(string path, LipidSummaryResult result)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(Csv(result.Definition));
            sb.AppendLine("Sample,LipidClass,PeakArea,Denominator,AreaPercent,CompoundCount");
            foreach (LipidClassRow row in result.Rows)
                sb.AppendLine(string.Join(",", Csv(row.Sample), Csv(row.LipidClass), Number(row.Area), Number(row.Denominator), row.Percent.HasValue ? Number(row.Percent.Value) : string.Empty, row.Compounds.ToString(CultureInfo.InvariantCulture)));
            sb.AppendLine("Notes");
            foreach (string note in result.Notes) sb.AppendLine(Csv(note));
            sb.AppendLine("Classification");
            sb.AppendLine("Compound,LipidClass,Included,Basis");
            foreach (LipidClassRule r in result.Classification) sb.AppendLine(string.Join(",", Csv(r.Compound), Csv(r.LipidClass), r.Include ? "true" : "false", Csv(r.Basis)));
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>
        /// When the first non-space character is =, +, - or @, an apostrophe is prepended so
        /// spreadsheet applications show the text instead of evaluating it. The value is always
        /// quoted with inner quotes doubled, so "-5" becomes "'-5" inside quotes.
        /// </summary>
        internal static string Csv(string value)
        {
            string text = value ?? string.Empty;
            if (text.TrimStart().Length > 0 && "=+-@".IndexOf(text.TrimStart()[0]) >= 0) text = "'" + text;
            return "\"" + text.Replace("\"", "\"\"") + "\"";
        }
        /// <summary>
        /// "G17" with the invariant culture gives digits that parse back to the same double and
        /// always uses "." as the decimal point.
        /// </summary>
        private static string Number(double n)
        {
            return n.ToString("G17", CultureInfo.InvariantCulture);
        }
    }
}
