/*
 * Estimates one retention-time shift per sample from internal-standard chromatograms and hands it
 * to later peak work through a context object. The options class holds tolerances and the standard
 * rules, and validates them both in memory and when they pass through a bounded JSON array. Build
 * validates the options first. For each owning sample it then matches every rule to exactly one
 * chromatogram and finds one clear apex within a search window. It takes measured minus reference
 * RT as that standard's shift and stores the median of the largest unique group of agreeing
 * shifts. A sample that fails any step gets no shift and a progress message, while missing or
 * ambiguous standards from all samples are raised together as one warning exception at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// One internal standard: a compound name, optional Q1/Q3 masses that narrow which chromatogram
    /// matches, and the RT in minutes where it is expected.
    /// </summary>
    public sealed class RetentionTimeStandardRule
    {
        public string CompoundName { get; set; } = "";
        public string Q1 { get; set; } = "";
        public string Q3 { get; set; } = "";
        /// <summary>
        /// Because of ScriptIgnore, the JSON written by SerializeStandards leaves this out and the
        /// JSON read by ParseStandards cannot set it. When the primary Q1 does not match, Matches
        /// accepts this as a second Q1.
        /// </summary>
        [ScriptIgnore] public string AlternativeQ1 { get; set; } = "";
        public double ReferenceRtMinutes { get; set; }
    }

    /// <summary>
    /// Limits and standard rules for RT correction; all limits are in minutes.
    /// </summary>
    public sealed class RetentionTimeCorrectionOptions
    {
        public bool Enabled { get; set; }
        public double MaxShiftMinutes { get; set; } = 1.0;
        public double SearchToleranceMinutes { get; set; } = 0.25;
        public double StandardAgreementToleranceMinutes { get; set; } = 0.15;
        public List<RetentionTimeStandardRule> Standards { get; set; } = new List<RetentionTimeStandardRule>();
        /// <summary>
        /// ScriptIgnore leaves these two properties out of the JSON standard list.
        /// </summary>
        [ScriptIgnore] public string ReferenceSource { get; set; } = "Manual";
        [ScriptIgnore] public string ReferenceSourceFingerprint { get; set; } = "";

        /// <summary>
        /// Each limit must lie in (0, 60], and NaN fails the Finite check. The standards are
        /// checked even while correction is disabled, so an invalid list throws either way.
        /// </summary>
        public void Validate()
        {
            if (!Finite(MaxShiftMinutes) || MaxShiftMinutes <= 0 || MaxShiftMinutes > 60 ||
                !Finite(SearchToleranceMinutes) || SearchToleranceMinutes <= 0 || SearchToleranceMinutes > 60 ||
                !Finite(StandardAgreementToleranceMinutes) || StandardAgreementToleranceMinutes <= 0 || StandardAgreementToleranceMinutes > 60)
                throw new ArgumentException("RT correction limits must be finite positive minutes, at most 60.");
            ValidateStandards(Standards);
            if (Enabled && Standards.Count == 0)
                throw new ArgumentException("Add at least one internal RT standard before enabling RT correction.");
        }

        public static string SerializeStandards(IEnumerable<RetentionTimeStandardRule> standards)
        {
            // A null sequence serializes as an empty JSON array.
            List<RetentionTimeStandardRule> list = (standards ?? Enumerable.Empty<RetentionTimeStandardRule>()).ToList();
            // Validation runs before serializing, so an invalid list never becomes JSON.
            ValidateStandards(list);
            return Serializer().Serialize(list);
        }

        public static List<RetentionTimeStandardRule> ParseStandards(string text)
        {
            // Blank text means no standards and is not an error.
            if (string.IsNullOrWhiteSpace(text)) return new List<RetentionTimeStandardRule>();
            // This length check runs before trimming, so surrounding whitespace counts toward the
            // 65536-character cap.
            if (text.Length > 65536) throw new ArgumentException("The internal RT standard list is too large.");
            string value = text.Trim();
            if (!value.StartsWith("[", StringComparison.Ordinal) || !value.EndsWith("]", StringComparison.Ordinal))
                throw new ArgumentException("Internal RT standards must be a JSON array.");
            List<RetentionTimeStandardRule> standards;
            try
            {
                standards = Serializer().Deserialize<List<RetentionTimeStandardRule>>(value);
            }
            catch (Exception exception) when (exception is ArgumentException || exception is InvalidOperationException || exception is FormatException || exception is InvalidCastException)
            {
                // Every serializer failure becomes an ArgumentException, so callers have a single
                // exception type to handle for bad input.
                throw new ArgumentException("Internal RT standards must be a JSON array of compound, Q1, Q3 and reference RT rules.", exception);
            }
            ValidateStandards(standards);
            return standards;
        }

        private static JavaScriptSerializer Serializer()
        {
            // MaxJsonLength matches the 65536-character cap in ParseStandards. RecursionLimit
            // keeps nesting shallow, which is enough for a flat array of rules.
            return new JavaScriptSerializer { MaxJsonLength = 65536, RecursionLimit = 8 };
        }

        /// <summary>
        /// Allows at most 256 rules. Each needs a nonblank name of at most 512 characters with no
        /// control characters, a reference RT in (0, 10000] minutes, and masses that parse. A rule
        /// list that is itself null is also rejected.
        /// </summary>
        private static void ValidateStandards(IList<RetentionTimeStandardRule> standards)
        {
            if (standards == null || standards.Count > 256)
                throw new ArgumentException("Specify at most 256 internal RT standards.");
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (RetentionTimeStandardRule item in standards)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.CompoundName) || item.CompoundName.Length > 512 ||
                    item.CompoundName.Any(char.IsControl) || !Finite(item.ReferenceRtMinutes) ||
                    item.ReferenceRtMinutes <= 0 || item.ReferenceRtMinutes > 10000)
                    throw new ArgumentException("Each internal RT standard needs a compound name and a finite positive reference RT in minutes.");
                string q1 = NormalizeMass(item.Q1);
                string q3 = NormalizeMass(item.Q3);
                // AlternativeQ1 is checked for format but is not part of the duplicate key.
                string alternative = NormalizeMass(item.AlternativeQ1);
                if (q1.Length == 0 && alternative.Length > 0)
                    throw new ArgumentException("An alternative internal-standard Q1 requires a primary Q1 mass.");
                // The key is the trimmed name plus the normalized Q1 and Q3, joined with the
                // unit-separator character so fields cannot run together. The set ignores case, so
                // "Std " with Q1 "100.0" and "std" with Q1 "1e2" both give the key std/100 and
                // count as duplicates.
                string key = item.CompoundName.Trim() + "\u001F" + q1 + "\u001F" + q3;
                if (!seen.Add(key))
                    throw new ArgumentException("Duplicate internal RT standard: " + item.CompoundName.Trim());
            }
        }

        /// <summary>
        /// Returns a canonical text for a mass, used only for checks and keys; the rule's own
        /// strings are left as entered. Blank becomes empty, and a mass must parse in invariant
        /// culture and be finite and positive. Round-trip "R" formatting makes "100.0" and "1e2"
        /// both "100".
        /// </summary>
        private static string NormalizeMass(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            if (!double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double mass) ||
                !Finite(mass) || mass <= 0)
                throw new ArgumentException("Optional Q1 and Q3 values of internal RT standards must be positive masses.");
            return mass.ToString("R", CultureInfo.InvariantCulture);
        }

        internal static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }

    /// <summary>A missing or ambiguous internal RT standard: a warning, since existing peak results are kept.</summary>
    public sealed class RetentionTimeStandardWarningException : Exception
    {
        public RetentionTimeStandardWarningException(string message) : base(message) { }
    }

    /// <summary>
    /// Holds the per-sample shifts that Build produced. Its constructor is internal, so Build is
    /// where instances come from.
    /// </summary>
    public sealed class RetentionTimeCorrectionContext
    {
        private readonly Dictionary<Sample, double> sampleShifts;
        public bool Enabled { get; }

        internal RetentionTimeCorrectionContext(bool enabled, Dictionary<Sample, double> shifts)
        {
            Enabled = enabled;
            sampleShifts = shifts;
        }

        /// <summary>
        /// Returns false with a zero shift when correction is disabled or the data is null. It
        /// returns true with zero for time-aligned XIC data, whatever its sample. Otherwise it
        /// returns true only when the owning sample received a shift.
        /// </summary>
        public bool TryGetShift(CompoundData data, out double shiftMinutes)
        {
            shiftMinutes = 0;
            if (!Enabled || data == null) return false;
            // An already time-aligned axis needs no shift, so zero is returned together with true
            // to show that correction still applies.
            if (data.XicTimeAxisAligned) return true;
            return data.OwnerSample != null && sampleShifts.TryGetValue(data.OwnerSample, out shiftMinutes);
        }

        // Build reports on every chromatogram it is given while correction is enabled: a shift, or why raw RT is kept.
        public bool HasReport(CompoundData data) { return Enabled && data != null; }
    }

    public static class RetentionTimeCorrection
    {
        public static RetentionTimeCorrectionContext Build(IEnumerable<CompoundData> targets, RetentionTimeCorrectionOptions options,
            IProgress<string> progress, CancellationToken token)
        {
            // Checked before validation so a cancelled run does no work at all.
            token.ThrowIfCancellationRequested();
            if (options == null) throw new ArgumentNullException(nameof(options));
            options.Validate();
            Dictionary<Sample, double> shifts = new Dictionary<Sample, double>();
            // Disabled options are still validated above. The returned context makes TryGetShift
            // always false.
            if (!options.Enabled) return new RetentionTimeCorrectionContext(false, shifts);

            // Null targets become an empty list. Distinct removes entries that CompoundData treats
            // as equal, so a chromatogram is not counted twice.
            List<CompoundData> data = (targets ?? Enumerable.Empty<CompoundData>())
                .Where(item => item != null).Distinct().ToList();
            // Each of these two notices is reported at most once, however many chromatograms it
            // applies to.
            if (data.Any(item => item.OwnerSample == null && !item.XicTimeAxisAligned) && progress != null)
                progress.Report("RT correction unavailable for chromatograms without an owning sample; raw RT is retained.");
            if (data.Any(item => item.OwnerSample == null && item.XicTimeAxisAligned) && progress != null)
                progress.Report("RT correction: XIC chromatograms without an owning sample are already time-aligned; no additional shift or standard measurement is applied.");
            // Collects missing or ambiguous standards from every sample, for one warning at the
            // end.
            List<string> missingStandards = new List<string>();
            // Each owning sample is visited once. Standards are looked up in the sample's whole
            // Data list, so a standard need not be among the targets.
            foreach (Sample sample in data.Select(item => item.OwnerSample).Where(sample => sample != null).Distinct())
            {
                token.ThrowIfCancellationRequested();
                bool allTargetsAligned = data.Where(item => item.OwnerSample == sample).All(item => item.XicTimeAxisAligned);
                List<Observation> observations = new List<Observation>();
                HashSet<CompoundData> selected = new HashSet<CompoundData>();
                // Holds the reason the sample is rejected. In the first loop a later failing rule
                // overwrites an earlier reason, but every rule is still recorded in
                // missingStandards.
                string ambiguousRule = null;
                List<KeyValuePair<RetentionTimeStandardRule, CompoundData>> matches = new List<KeyValuePair<RetentionTimeStandardRule, CompoundData>>();
                foreach (RetentionTimeStandardRule rule in options.Standards)
                {
                    token.ThrowIfCancellationRequested();
                    List<CompoundData> sampleData = sample.Data ?? new List<CompoundData>();
                    // Take(2) is enough to tell none, one and many apart. Base names are tried
                    // only when no exact name matches, so an exact name always wins.
                    List<CompoundData> matched = sampleData.Where(item => Matches(item, rule, false)).Take(2).ToList();
                    if (matched.Count == 0)
                        matched = sampleData.Where(item => Matches(item, rule, true)).Take(2).ToList();
                    // A single match whose Comment2 marks a zero-filled XIC placeholder counts as
                    // missing, because it has no real signal to measure.
                    bool zeroFiltered = matched.Count == 1 && (matched[0].Comment2 ?? "")
                        .IndexOf("Mz2 XIC unavailable; zero-filled", StringComparison.Ordinal) >= 0;
                    if (matched.Count != 1 || zeroFiltered)
                    {
                        ambiguousRule = (matched.Count == 0 || zeroFiltered ? "missing" : "ambiguous") + " internal standard " + RuleLabel(rule);
                        missingStandards.Add("Sample: " + Label(sample.Name) + "; Standard: " + Label(rule.CompoundName.Trim())
                            + "; Q1 " + RuleQ1(rule) + " > Q3 " + rule.Q3 + "; "
                            + (zeroFiltered ? "not found (zero-filled XIC placeholder)" : (matched.Count == 0 ? "not found" : "multiple matching MRM chromatograms")));
                        // Uses continue rather than break, so every rule of every sample is
                        // checked and reported.
                        continue;
                    }
                    matches.Add(new KeyValuePair<RetentionTimeStandardRule, CompoundData>(rule, matched[0]));
                }
                // No progress message is sent here; these failures appear in the warning exception
                // after the loop.
                if (ambiguousRule != null) continue;
                // When every target of this sample is time-aligned, no shift is measured or
                // stored. TryGetShift still returns true with zero for those targets through their
                // aligned flag.
                if (allTargetsAligned)
                {
                    if (progress != null)
                        progress.Report("RT correction sample " + Label(sample.Name) + ": standard identities were found and XIC chromatograms are already time-aligned; no additional shift or standard measurement is applied.");
                    continue;
                }
                foreach (KeyValuePair<RetentionTimeStandardRule, CompoundData> pair in matches)
                {
                    token.ThrowIfCancellationRequested();
                    RetentionTimeStandardRule rule = pair.Key;
                    CompoundData item = pair.Value;
                    // The selected set catches two rules resolving to the same chromatogram. Any
                    // failure in this loop stops at the first bad rule.
                    if (!selected.Add(item)) { ambiguousRule = "multiple standard rules select the same chromatogram: " + RuleLabel(rule); break; }
                    if (item.XicTimeAxisAligned) { ambiguousRule = "raw chromatograms cannot use an already time-aligned internal standard " + RuleLabel(rule); break; }
                    if (!TryMeasureStandard(item, rule, options, token, out double actual, out string reason))
                    { ambiguousRule = RuleLabel(rule) + ": " + reason; break; }
                    // A positive shift means the standard eluted later than its reference. For
                    // example, reference 5.0 and apex 5.12 give +0.12.
                    observations.Add(new Observation { Rule = rule, Data = item, Actual = actual, Shift = actual - rule.ReferenceRtMinutes });
                }
                if (ambiguousRule != null)
                {
                    if (progress != null)
                        progress.Report("RT correction unavailable for sample " + Label(sample.Name) + ": " + ambiguousRule + "; raw RT is retained.");
                    continue;
                }
                if (!TryFindAgreement(observations, options.StandardAgreementToleranceMinutes, out List<Observation> agreement))
                {
                    if (progress != null)
                        progress.Report("RT correction unavailable for sample " + Label(sample.Name) + ": internal standards disagree ("
                            + string.Join(", ", observations.Select(item => RuleLabel(item.Rule) + " " + Signed(item.Shift))) + " min); raw RT is retained.");
                    continue;
                }
                // The median of only the agreeing shifts; Median sorts the fresh list it is given.
                double median = Median(agreement.Select(item => item.Shift).ToList());
                // Add cannot collide, because each sample is visited once.
                shifts.Add(sample, median);
                // Contains compares Observation objects by reference, so the outliers are the
                // observations left out of the chosen group.
                foreach (Observation outlier in observations.Where(item => !agreement.Contains(item)))
                    if (progress != null)
                        progress.Report("RT correction sample " + Label(sample.Name) + ": excluded disagreeing standard " + RuleLabel(outlier.Rule)
                            + " (" + Signed(outlier.Shift) + " min).");
                if (progress != null)
                    progress.Report("RT correction sample " + Label(sample.Name) + ": measured RT = reference RT " + Signed(median)
                        + " min; " + agreement.Count + "/" + observations.Count + " internal standards agree. Chromatogram data are unchanged.");
            }
            token.ThrowIfCancellationRequested();
            // Throwing here means no context is returned, even for samples whose shift was
            // computed above.
            if (missingStandards.Count > 0)
                throw new RetentionTimeStandardWarningException("RT correction warning: the standard MRM listed in the XIC sheet was not found or could not be selected uniquely."
                    + "\n" + string.Join("\n", missingStandards) + ".\nExisting peak results were retained.");
            return new RetentionTimeCorrectionContext(true, shifts);
        }

        /// <summary>
        /// Compares the trimmed name, ignoring case, with the compound name, its
        /// TransitionSettings.GroupName, or TransitionSettings.CommentBaseName. Returns false for a
        /// missing compound or a blank name.
        /// </summary>
        internal static bool MatchesStandardName(CompoundData data, string name)
        {
            if (data?.Compound == null || string.IsNullOrWhiteSpace(name)) return false;
            name = name.Trim();
            return string.Equals(data.Compound.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(TransitionSettings.GroupName(data.Compound.Name), name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(TransitionSettings.CommentBaseName(data), name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The name must match first, exactly or by base name depending on allowBaseName. Then Q1
        /// must match the primary mass, or the alternative one if the primary fails, and Q3 must
        /// match as well. Blank rule masses match any chromatogram.
        /// </summary>
        private static bool Matches(CompoundData data, RetentionTimeStandardRule rule, bool allowBaseName)
        {
            if (data?.Compound == null) return false;
            if (allowBaseName ? !MatchesStandardName(data, rule.CompoundName)
                : !string.Equals(data.Compound.Name?.Trim(), rule.CompoundName.Trim(), StringComparison.OrdinalIgnoreCase))
                return false;
            if (!MassMatches(rule.Q1, data.Q1) && (string.IsNullOrWhiteSpace(rule.AlternativeQ1) || !MassMatches(rule.AlternativeQ1, data.Q1)))
                return false;
            return MassMatches(rule.Q3, data.Q3);
        }

        /// <summary>
        /// A blank expected mass matches anything. Otherwise both values must parse in invariant
        /// culture and differ by at most 1e-6, and an actual value that fails to parse never
        /// matches.
        /// </summary>
        private static bool MassMatches(string expected, string actual)
        {
            if (string.IsNullOrWhiteSpace(expected)) return true;
            return double.TryParse(expected.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double wanted)
                && double.TryParse(actual?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                && RetentionTimeCorrectionOptions.Finite(value) && Math.Abs(wanted - value) <= 0.000001;
        }

        /// <summary>
        /// Finds the standard's apex RT within reference ± (MaxShift + SearchTolerance). With a 5.0
        /// reference, a 1.0 maximum shift and a 0.25 tolerance, the window is [3.75, 6.25]. The
        /// method fails with a reason instead of guessing when the peak is not clear.
        /// </summary>
        private static bool TryMeasureStandard(CompoundData data, RetentionTimeStandardRule rule, RetentionTimeCorrectionOptions options,
            CancellationToken token, out double actual, out string reason)
        {
            actual = 0; reason = null;
            var points = data.SeriesPoints;
            if (points == null || points.Length < 5) { reason = "insufficient chromatogram points"; return false; }
            double half = options.MaxShiftMinutes + options.SearchToleranceMinutes;
            double min = rule.ReferenceRtMinutes - half, max = rule.ReferenceRtMinutes + half;
            int start = -1, end = -1;
            for (int i = 0; i < points.Length; i++)
            {
                if ((i & 1023) == 0) token.ThrowIfCancellationRequested();
                // Every point must have a finite, strictly increasing X, even outside the window.
                // Since X only increases, the points inside the window form one contiguous run
                // from start to end.
                if (!RetentionTimeCorrectionOptions.Finite(points[i].X) || (i > 0 && points[i].X <= points[i - 1].X))
                { reason = "retention times must be finite and strictly increasing"; return false; }
                if (points[i].X < min || points[i].X > max) continue;
                if (!RetentionTimeCorrectionOptions.Finite(points[i].Y)) { reason = "non-finite standard intensity"; return false; }
                if (start < 0) start = i;
                end = i;
            }
            // Requires at least five points inside the window, because end - start must reach 4.
            if (start < 0 || end - start < 4) { reason = "insufficient points in the standard search window"; return false; }
            // The baseline is the lowest point in the window. The apex is the first maximum, since
            // the strict > keeps the earliest of equal values.
            int peak = start; double baseline = points[start].Y;
            for (int i = start + 1; i <= end; i++) { baseline = Math.Min(baseline, points[i].Y); if (points[i].Y > points[peak].Y) peak = i; }
            double intensity = points[peak].Y, prominence = intensity - baseline;
            // The signal is flat when prominence is at most 1e-12 or one part in 1e8 of the apex
            // height, whichever is larger.
            if (intensity <= 0 || prominence <= Math.Max(1e-12, Math.Abs(intensity) * 1e-8)) { reason = "non-positive or flat standard signal"; return false; }
            // An apex on a window edge might continue rising outside the window, so its RT could
            // not be trusted.
            if (peak == start || peak == end || peak == 0 || peak == points.Length - 1) { reason = "standard maximum is at the search/acquisition boundary"; return false; }
            // An equal neighbour means a plateau, which has no single apex.
            if (points[peak - 1].Y == intensity || points[peak + 1].Y == intensity) { reason = "flat-topped standard peak cannot establish an unambiguous RT"; return false; }
            // Ignore tiny bracketed fluctuations: count only a second increase and
            // decrease whose partial prominence is at least 20% of the primary peak.
            for (int i = start + 1; i < end; i++)
            {
                if ((i & 255) == 0) token.ThrowIfCancellationRequested();
                // A candidate must be a local maximum, rising from the left and not lower than its
                // right neighbour, and at least 80% of the primary prominence above baseline.
                if (i == peak || points[i].Y <= points[i - 1].Y || points[i].Y < points[i + 1].Y ||
                    points[i].Y - baseline < prominence * 0.8) continue;
                double partialLeft = points[i].Y, partialRight = points[i].Y;
                // Each walk moves outward to the nearest higher point, keeping the lowest value
                // passed, which is the valley on that side.
                for (int j = i - 1; j >= start; j--) { partialLeft = Math.Min(partialLeft, points[j].Y); if (points[j].Y > points[i].Y) break; }
                for (int j = i + 1; j <= end; j++) { partialRight = Math.Min(partialRight, points[j].Y); if (points[j].Y > points[i].Y) break; }
                // Measures the partial prominence above the higher valley. Example: baseline 0,
                // primary 100, candidate 85, valleys 60 and 70 gives 85 - 70 = 15, which is below
                // 20, so it is ignored.
                if (points[i].Y - Math.Max(partialLeft, partialRight) >= prominence * 0.20)
                { reason = "multiple comparable standard peaks in the search window"; return false; }
            }
            // The RT is the X of the apex point itself, with no interpolation.
            actual = points[peak].X;
            // The window is wider than MaxShift by SearchTolerance, so an apex can be found and
            // still rejected here. The 1e-9 margin absorbs rounding.
            if (Math.Abs(actual - rule.ReferenceRtMinutes) > options.MaxShiftMinutes + 1e-9)
            { reason = "standard shift exceeds the configured maximum"; return false; }
            return true;
        }

        /// <summary>
        /// A single observation agrees with itself. Otherwise the shifts are sorted, and from each
        /// start the group grows while it stays within tolerance of that start, keeping every group
        /// of the largest size. The winning group needs two or more members, a strict majority, and
        /// must be the only one of its size. With tolerance 0.15, the shifts -0.1, 0, 0.05, 0.4
        /// give {-0.1, 0, 0.05}, since 3 &gt; 4/2. The shifts 0, 0.1, 0.2 give two groups of size 2
        /// and fail.
        /// </summary>
        private static bool TryFindAgreement(List<Observation> values, double tolerance, out List<Observation> agreement)
        {
            agreement = null;
            if (values.Count == 1) { agreement = values; return true; }
            List<Observation> sorted = values.OrderBy(item => item.Shift).ToList();
            int bestSize = 0;
            List<List<Observation>> best = new List<List<Observation>>();
            for (int start = 0; start < sorted.Count; start++)
            {
                int end = start;
                while (end + 1 < sorted.Count && sorted[end + 1].Shift - sorted[start].Shift <= tolerance + 1e-9) end++;
                int size = end - start + 1;
                if (size > bestSize) { bestSize = size; best.Clear(); }
                if (size == bestSize) best.Add(sorted.GetRange(start, size));
            }
            if (bestSize < 2 || bestSize <= values.Count / 2 || best.Count != 1) return false;
            agreement = best[0];
            return true;
        }

        /// <summary>
        /// Sorts the list it is given in place and averages the two middle values when the count is
        /// even.
        /// </summary>
        private static double Median(List<double> values)
        {
            values.Sort(); int mid = values.Count / 2;
            return values.Count % 2 == 1 ? values[mid] : (values[mid - 1] + values[mid]) * 0.5;
        }

        /// <summary>
        /// The three format sections always show a sign and up to six decimals: 0.12 becomes
        /// "+0.12", -0.5 becomes "-0.5" and 0 becomes "+0".
        /// </summary>
        private static string Signed(double value) { return value.ToString("+0.######;-0.######;+0", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Line breaks are replaced so a name cannot split a progress or warning line.
        /// </summary>
        private static string Label(string value) { return (value ?? "(unnamed)").Replace("\r", " ").Replace("\n", " "); }
        /// <summary>
        /// Masses are appended only when the rule has a Q1 or a Q3.
        /// </summary>
        private static string RuleLabel(RetentionTimeStandardRule rule)
        {
            return Label(rule.CompoundName.Trim()) + (string.IsNullOrWhiteSpace(rule.Q1) && string.IsNullOrWhiteSpace(rule.Q3)
                ? "" : " [Q1 " + RuleQ1(rule) + ", Q3 " + rule.Q3 + "]");
        }
        private static string RuleQ1(RetentionTimeStandardRule rule)
        {
            return rule.Q1 + (string.IsNullOrWhiteSpace(rule.AlternativeQ1) ? "" : " (alternate " + rule.AlternativeQ1 + ")");
        }

        /// <summary>
        /// One measured standard in a sample: its rule, the chosen chromatogram, the apex RT, and
        /// that RT minus the reference RT.
        /// </summary>
        private sealed class Observation
        {
            internal RetentionTimeStandardRule Rule;
            internal CompoundData Data;
            internal double Actual;
            internal double Shift;
        }
    }
}
