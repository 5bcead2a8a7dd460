using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Shared Comment-driven semantics for transitions and component peaks.
    /// Comment is the only role authority; Q1/Q2/Q3 remain the immutable SRM identity.
    /// </summary>
    public static class TransitionSettings
    {
        public const string MsModeValuePositive = "+";

        public static bool HasUsableStoredIntensityData(CompoundData data)
        {
            // False for null data or points. Otherwise true only when at least one Y is finite and
            // non-zero.
            return data?.SeriesPoints != null && data.SeriesPoints.Any(p => !double.IsNaN(p.Y) && !double.IsInfinity(p.Y) && p.Y != 0);
        }

        // One comparable machine-readable ratio range encoding.
        private const string PercentNumber = @"(?:\d+(?:\.\d+)?|\.\d+)";
        /// <summary>
        /// Any run of characters other than digits or dots separates min from max, so
        /// "_qualbetween20_80" and "_qualbetween20-80" both give 20 and 80.
        /// </summary>
        private static readonly Regex RatioRange = new Regex(
            @"_qualbetween(?<min>(?:\d+(?:\.\d+)?|\.\d+))[^0-9.]+(?<max>(?:\d+(?:\.\d+)?|\.\d+))",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Anchored at the end, so only a trailing role marker is removed. For example,
        /// "Caffeine_quan2" becomes "Caffeine".
        /// </summary>
        private static readonly Regex RoleSuffix = new Regex(
            @"_(?:qualbetween(?:\d+(?:\.\d+)?|\.\d+)[^0-9.]+(?:\d+(?:\.\d+)?|\.\d+)|qualplus\d*|qual\d*|quanplus\d*|quanmin\d*|quanmax\d*|quansubt\d*|quan\d*)$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Removes the "##" result identity suffix and the trailing role suffix so all sibling
        /// transitions (including _qual, _qualplus, and _quan) contribute to one reported component.
        /// </summary>
        public static string GroupName(string name)
        {
            string result = (name ?? "").Trim();
            // The "##" identity is cut first so that a role marker before it becomes trailing. For
            // example, "Caffeine_qual##2" becomes "Caffeine_qual", then "Caffeine".
            int reportIdentity = result.IndexOf("##", StringComparison.Ordinal);
            if (reportIdentity >= 0) { result = result.Substring(0, reportIdentity).Trim(); }
            return RoleSuffix.Replace(result, "").Trim();
        }

        public static TransitionRole CommentRole(string comment)
        {
            // Search-contains semantics make "_quanmin10" match both "_quanmin" and "_quan";
            // therefore Min/Max/Subtract must be checked before the Quantitative catch-all.
            string value = comment ?? "";
            // The same containment rule applies to qualifiers: "_qualplus" and "_qualbetween" both
            // contain "_qual".
            if (value.Contains("_qualplus")) { return TransitionRole.QualPlus; }
            if (value.Contains("_qualbetween")) { return TransitionRole.QualBetween; }
            if (value.Contains("_qual")) { return TransitionRole.Qual; }
            if (value.Contains("_quanplus")) { return TransitionRole.QuanPlus; }
            if (value.Contains("_quanmin")) { return TransitionRole.QuanMin; }
            if (value.Contains("_quanmax")) { return TransitionRole.QuanMax; }
            if (value.Contains("_quansubt")) { return TransitionRole.QuanSubtract; }
            if (value.Contains("_quan")) { return TransitionRole.Quan; }
            return TransitionRole.Auto;
        }

        public static TransitionRole EffectiveRole(CompoundData data)
        {
            return CommentRole(data.Comment);
        }

        public static bool IsQualifier(TransitionRole role)
        {
            return role == TransitionRole.Qual || role == TransitionRole.QualPlus || role == TransitionRole.QualBetween;
        }

        /// <summary>
        /// Removes the trailing comment role marker from the report-facing Comment.
        /// </summary>
        public static string CommentBaseName(CompoundData data)
        {
            return CommentBaseName(ReportComment(data), data.Compound?.Name);
        }

        /// <summary>
        /// Export-facing name: for MCAT-created dataset rows the fixed "NetCDF XIC" or
        /// "mzML XIC" result token is replaced by the compound's group name, keeping the role suffix.
        /// Other authored Comments are returned unchanged.
        /// </summary>
        public static string ReportComment(CompoundData data)
        {
            string comment = (data?.Comment ?? "").Trim();
            string stripped = RoleSuffix.Replace(comment, "").Trim();
            if (stripped != "NetCDF XIC" && stripped != "mzML XIC" &&
                stripped != "mzML XIC +" && stripped != "mzML XIC -" &&
                stripped != "mzML MS2 XIC" && stripped != "mzML MS2 XIC +" &&
                stripped != "mzML MS2 XIC -")
                return comment;

            // Because the comment is trimmed and only the suffix was removed, this is the role
            // suffix. For example, "NetCDF XIC_quan" gives "_quan", producing the group name plus
            // "_quan".
            string compoundPart = comment.Substring(stripped.Length);
            if (compoundPart.Length > 0) return GroupName(data?.Compound?.Name) + compoundPart;
            // A bare dataset token yields an empty comment, so CommentBaseName falls back to the
            // compound name.
            return "";
        }

        /// <summary>
        /// A complete semantic Comment keeps its user spelling through role-suffix separators.
        /// Compound.Name is consulted only when no compound identity remains in Comment.
        /// </summary>
        public static string CommentBaseName(string comment, string compoundName)
        {
            string result = RoleSuffix.Replace((comment ?? "").Trim(), "").Trim();
            return result.Length > 0 ? result : GroupName(compoundName);
        }

        /// <summary>
        /// Replaces the entire role suffix, without merging old and new semantics.
        /// A Comment containing a role that is not a supported suffix is rejected; never guess a base.
        /// </summary>
        public static string RewriteComment(CompoundData data, TransitionRole role, double minimum = 0.0, double maximum = 100.0)
        {
            string baseName = CommentBaseName(data);
            // Rejects a role found only by containment, such as "x_qual_old". Appending a new
            // suffix would leave two roles in the comment.
            if (CommentRole(data.Comment) != TransitionRole.Auto && !RoleSuffix.IsMatch((data.Comment ?? "").Trim()))
                throw new ArgumentException("The Comment contains an embedded role rather than a supported suffix. Edit Comment first.");
            switch (role)
            {
                case TransitionRole.Quan: return baseName + "_quan";
                case TransitionRole.QuanPlus: return baseName + "_quanplus";
                case TransitionRole.QuanMin: return baseName + "_quanmin";
                case TransitionRole.QuanMax: return baseName + "_quanmax";
                case TransitionRole.QuanSubtract: return baseName + "_quansubt";
                case TransitionRole.Qual: return baseName + "_qual";
                case TransitionRole.QualPlus: return baseName + "_qualplus";
                case TransitionRole.QualBetween:
                    // For example, 20 and 80 give "_qualbetween20_80", which RatioRange parses
                    // back.
                    return baseName + "_qualbetween" + FormatPercent(minimum) + "_" + FormatPercent(maximum);
                default: return baseName;
            }
        }

        public static string FormatPercent(double value)
        {
            // The invariant "." decimal separator matches the invariant parse in GetLimits.
            // Trailing zeros are dropped, so 80 gives "80" and 12.5 gives "12.5".
            return value.ToString("0.###############################", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the qualifier ratio range from the Comment; an unparsable range falls back to 0–100.
        /// </summary>
        public static void GetLimits(CompoundData data, out bool enabled, out double minimum, out double maximum)
        {
            Match match = RatioRange.Match(data.Comment ?? "");
            double parsedMinimum = 0.0, parsedMaximum = 100.0;
            // If either bound fails to parse, both revert to 0–100, even when min parsed.
            bool parsed = match.Success
                && double.TryParse(match.Groups["min"].Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out parsedMinimum)
                && double.TryParse(match.Groups["max"].Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out parsedMaximum);
            // Enabled follows the role, not the parse. A bare "_qualbetween" is therefore enabled
            // with 0–100.
            enabled = EffectiveRole(data) == TransitionRole.QualBetween;
            minimum = parsed ? parsedMinimum : 0.0;
            maximum = parsed ? parsedMaximum : 100.0;
        }

        public static string Identity(CompoundData data)
        {
            // The U+001F separator keeps adjacent fields from running together into the same key.
            return (data.Compound?.Name + "\u001F" + data.Q1 + "\u001F" + data.Q2 + "\u001F" + data.Q3);
        }

        public static string TransitionLabel(CompoundData data)
        {
            if (string.IsNullOrWhiteSpace(data.Q1) && string.IsNullOrWhiteSpace(data.Q3))
                return data.Compound?.Name ?? "";
            return "Q1 " + data.Q1 + " → Q3 " + data.Q3 + (string.IsNullOrWhiteSpace(data.Q2) ? "" : "  CE " + data.Q2);
        }

        public static double Response(CompoundData data, bool height)
        {
            return height ? data.Maxvalue : data.Integral;
        }

        /// <summary>
        /// Validates every peak independently when a transition exports multiple peaks.
        /// A peak in the qualifier's own area number is its numerator; all quantitative
        /// transitions in that same peak number form the denominator. Invalid comment syntax or
        /// an unusable qualifier denominator is an alert, never an exception that obscures export.
        /// </summary>
        public static string RatioAlert(CompoundData qualifier, IEnumerable<CompoundData> group, bool height)
        {
            bool enabled; double minimum, maximum;
            GetLimits(qualifier, out enabled, out minimum, out maximum);
            if (!enabled || !IsQualifier(EffectiveRole(qualifier))) return "";

            List<CompoundData> peers = group.ToList();
            List<CompoundData> quantitative = peers.Where(d => !IsQualifier(EffectiveRole(d))).ToList();
            // At least one peak is checked even when no transition has Areas. The count is capped
            // by the configured maximum.
            int peakCount = Math.Min(CompoundData.GetConfiguredMaxAreaCount(),
                Math.Max(1, peers.Select(d => d.Areas?.Count ?? 0).DefaultIfEmpty(0).Max()));
            List<string> alerts = new List<string>();
            for (int area = 0; area < peakCount; area++)
            {
                // Qualifiers are excluded from the denominator. Negative quantitative responses
                // count as 0 so they cannot cancel positive ones.
                double denominator = quantitative.Sum(d => Math.Max(0.0, AreaResponse(d, height, area)));
                string alert = RatioAlertText(AreaResponse(qualifier, height, area), denominator, minimum, maximum, height);
                if (alert.Length > 0) alerts.Add((peakCount > 1 ? "Peak " + (area + 1) + ": " : "") + alert);
            }
            return string.Join(Environment.NewLine, alerts);
        }

        private static double AreaResponse(CompoundData data, bool height, int area)
        {
            // Beyond its own Areas a transition contributes 0. Without Areas, only peak 0 uses the
            // whole-transition response.
            if (data.Areas != null && data.Areas.Count > 0)
                return area < data.Areas.Count ? (height ? data.Areas[area].Maxvalue : data.Areas[area].Integral) : 0.0;
            return area == 0 ? Response(data, height) : 0.0;
        }

        private static string RatioAlertText(double response, double denominator, double min, double max, bool height)
        {
            string metric = height ? "Height" : "Area";
            // Alerts instead of dividing by a zero, negative or non-finite total.
            if (denominator <= 0 || double.IsNaN(denominator) || double.IsInfinity(denominator))
                return metric + " ratio cannot be evaluated: no quantitative response.";
            double percent = 100.0 * response / denominator;
            // Invalid limits (min below 0 or max below min) always alert. For example, 30 / 150
            // gives 20%, which is outside 25–80.
            if (double.IsNaN(percent) || double.IsInfinity(percent) || min < 0 || max < min || percent < min || percent > max)
                return metric + " ratio " + percent.ToString("0.###", CultureInfo.InvariantCulture) + "% is outside " +
                       min.ToString("0.###", CultureInfo.InvariantCulture) + "–" +
                       max.ToString("0.###", CultureInfo.InvariantCulture) + "%.";
            return "";
        }

        /// <summary>
        /// Combines the non-qualifier responses in order: QuanPlus adds, QuanMin and QuanMax take
        /// the minimum or maximum, QuanSubtract subtracts, and other roles add only when both values
        /// are positive. Any non-positive QualPlus response zeroes the total.
        /// </summary>
        public static double MergeResponses(IList<TransitionRole> roles, IList<double> values)
        {
            bool seen = false;
            double merged = 0.0;
            for (int index = 0; index < roles.Count; index++)
            {
                if (IsQualifier(roles[index])) continue;
                double value = values[index];
                // The first non-qualifier seeds the total whatever its role, so a leading
                // QuanSubtract is not subtracted from 0.
                if (!seen) { merged = value; seen = true; continue; }
                switch (roles[index])
                {
                    case TransitionRole.QuanPlus: merged += value; break;
                    case TransitionRole.QuanMin: merged = Math.Min(merged, value); break;
                    case TransitionRole.QuanMax: merged = Math.Max(merged, value); break;
                    case TransitionRole.QuanSubtract: merged -= value; break;
                    // For Quan and Auto roles, a non-positive value on either side zeroes the
                    // total. For example, 5 then 0 gives 0, and 5 then 3 gives 8.
                    default: merged = (merged > 0 && value > 0) ? merged + value : 0.0; break;
                }
            }
            // Applied after merging, so a QualPlus veto holds wherever it sits. Values must be
            // indexed in parallel with roles.
            for (int index = 0; index < roles.Count; index++)
                if (roles[index] == TransitionRole.QualPlus && values[index] <= 0) merged = 0.0;
            return merged;
        }
    }
}
