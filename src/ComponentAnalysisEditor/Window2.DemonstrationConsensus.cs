/*
 * Learns a consensus retention time from loaded chromatograms and checks that the Demonstration
 * flow's reference samples are loaded and unambiguous. ValidateDemonstrationFlowReferences and the
 * flow consensus search both build per-target range options, drop targets and rules that
 * retention-time correction cannot support when correction is enabled, and then run the same
 * reference-sample validation. The consensus search keeps the strongest apex per sample key,
 * groups apexes lying within a time tolerance, picks the heaviest log-weighted group and passes it
 * to WeightedMedian. A configuration-driven variant does the same over the auto-pick window but
 * ranks groups by size first. Peak-range narrowing around a consensus and ONNX model lookup by
 * compound name complete the set.
 */
using Arction.Wpf.Charting;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using Path = System.IO.Path;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Interaction logic for Window2.xaml
    /// </summary>
    public partial class Window2 : Window
    {
        private static string DemonstrationConsensusScope(DemonstrationCompoundRule rule)
        {
            return rule.ExpectedRetentionTimeMinutes.ToString("R", CultureInfo.InvariantCulture) + "\u001F" +
                   rule.SearchHalfWidthMinutes.ToString("R", CultureInfo.InvariantCulture) + "\u001F" +
                   string.Join("\u001F", rule.SampleNames.Select(name => name.Trim().ToUpperInvariant())
                       .OrderBy(name => name, StringComparer.Ordinal)) +
                   "\u001E" +
                   string.Join("\u001F", rule.ReferenceSampleNames.Select(name => name.Trim().ToUpperInvariant())
                       .OrderBy(name => name, StringComparer.Ordinal));
        }

        /// <summary>
        /// Falls back from the owner sample's name to Samplename and then to an empty string, so
        /// name comparisons never receive null.
        /// </summary>
        private static string DemonstrationSampleName(CompoundData data)
        {
            return data.OwnerSample?.Name ?? data.Samplename ?? "";
        }

        /// <summary>
        /// A rule counts as unavailable when a chromatogram matching one of its reference names has
        /// a correction report but no usable shift. That chromatogram must also pass the rule's
        /// sample filter, be a non-qualifier with a positive finite target m/z and stored intensity
        /// data, and match the rule's Q1/Q3. Every target in both lists must be a key in options.
        /// </summary>
        private static HashSet<DemonstrationCompoundRule> UnavailableDemonstrationRtReferenceRules(
            IList<CompoundData> allTargets,
            IList<CompoundData> activeTargets,
            IDictionary<CompoundData, DemonstrationRangeOptions> options,
            RetentionTimeCorrectionContext correction)
        {
            var unavailableRules = new HashSet<DemonstrationCompoundRule>();
            // Distinct visits each shared rule once, although the HashSet would also absorb
            // repeated adds.
            foreach (var rule in activeTargets.Select(data => options[data].Rule)
                         .Where(candidate => candidate != null)
                         .Distinct())
            {
                foreach (var name in rule.ReferenceSampleNames)
                {
                    if (allTargets.Any(data =>
                            correction.HasReport(data) &&
                            !correction.TryGetShift(data, out _) &&
                            rule.MatchesSampleName(DemonstrationSampleName(data)) &&
                            !TransitionSettings.IsQualifier(TransitionSettings.EffectiveRole(data)) &&
                            AutoPickRetentionTimeTarget(options[data].TargetMz) &&
                            TransitionSettings.HasUsableStoredIntensityData(data) &&
                            DemonstrationMassMatches(rule.Q1, data.TransitionMzQ1 ??
                                                              options[data].TransitionKey.DeclaredQ1) &&
                            DemonstrationMassMatches(rule.Q3, data.TransitionMzQ3 ??
                                                              options[data].TransitionKey.DeclaredQ3) &&
                            string.Equals(name.Trim(), DemonstrationSampleName(data),
                                StringComparison.OrdinalIgnoreCase)))
                    {
                        unavailableRules.Add(rule);
                    }
                }
            }

            return unavailableRules;
        }

        /// <summary>
        /// A rule with only failed/unusable active-workset targets is not evaluated by the pass. Its
        /// configured references are therefore also not evidence for another rule's timing annotation.
        /// </summary>
        private static List<CompoundData> ActiveDemonstrationReferenceTargets(
            IList<CompoundData> allTargets,
            IList<CompoundData> activeTargets,
            IDictionary<CompoundData, DemonstrationRangeOptions> options)
        {
            // Rules are collected only from active targets. Every target of those rules is then
            // returned, including reference chromatograms that themselves had no shift, so their
            // names still satisfy validation. Targets without a rule are left out.
            var rules = new HashSet<DemonstrationCompoundRule>(
                activeTargets.Select(data => options[data].Rule).Where(rule => rule != null));
            return allTargets.Where(data => options[data].Rule != null && rules.Contains(options[data].Rule)).ToList();
        }

        /// <summary>
        /// Reject ambiguous reference identities before any pending transition exists. Exact duplicate
        /// source dictionaries may collapse, but two distinct data objects sharing one sample identity
        /// cannot be selected without selecting both.
        /// </summary>
        internal static void ValidateDemonstrationFlowReferences(
            IEnumerable<CompoundData> source, DemonstrationFlow flow)
        {
            // Validation runs before any pending transition is applied. Its only effect is to
            // throw InvalidOperationException on invalid settings or on missing or ambiguous
            // references.
            DemonstrationFlowSettings.EnsureValid(flow);
            var allTargets = (source ?? Enumerable.Empty<CompoundData>()).Where(data => data != null)
                .Distinct().ToList();
            // The correction context is built once over all targets and is not cancellable here.
            var correction = CreateRetentionTimeCorrection(allTargets, null, CancellationToken.None);

            // Run reference-name/identity validation independently for each exact transition in the
            // shared workset; the target dictionary can contain unrelated rules and chromatograms.
            foreach (var transitionTargets in allTargets.GroupBy(TransitionSettings.Identity,
                         StringComparer.OrdinalIgnoreCase).Select(group => group.ToList()))
            {
                // Duplicates were removed above, so ToDictionary cannot meet the same key twice.
                // These options are computed without a correction context.
                var options = transitionTargets.ToDictionary(data => data,
                    data => GetDemonstrationRangeOptions(data, flow, null));
                // When correction is off, every target of this transition takes part in reference
                // validation.
                IList<CompoundData> referenceTargets = transitionTargets;
                if (correction.Enabled)
                {
                    // A rule with no supported uncorrected target is inactive for reference validation.
                    // Do not let loaded references for such a cancelled/failed rule reject another rule's
                    // valid transition (or report a reference error ahead of its per-rule failure message).
                    var correctionCandidates = transitionTargets.Where(
                        data => correction.TryGetShift(data, out _)).ToList();
                    // Rules with an unshifted reference chromatogram are dropped, so their targets
                    // no longer keep the rule active.
                    var unavailable = UnavailableDemonstrationRtReferenceRules(
                        transitionTargets, correctionCandidates, options, correction);
                    correctionCandidates = correctionCandidates.Where(
                        data => options[data].Rule == null || !unavailable.Contains(options[data].Rule))
                        .ToList();
                    referenceTargets = ActiveDemonstrationReferenceTargets(
                        transitionTargets, correctionCandidates, options);
                }
                // Runs per transition group, so a missing reference is reported against the
                // transition that needs it.
                ValidateDemonstrationReferenceSamples(referenceTargets, options);
            }
        }

        private static void ValidateDemonstrationReferenceSamples(
            IList<CompoundData> targets,
            IDictionary<CompoundData, DemonstrationRangeOptions> options)
        {
            // Each distinct non-null rule is checked against the same target list.
            foreach (var rule in targets.Select(data => options[data].Rule).Where(rule => rule != null).Distinct())
            {
                // Eligible chromatograms pass the rule's sample filter, are not qualifiers and
                // match Q1/Q3, where a null rule mass accepts any value.
                var eligible = targets.Where(data =>
                    rule.MatchesSampleName(DemonstrationSampleName(data)) &&
                    !TransitionSettings.IsQualifier(TransitionSettings.EffectiveRole(data)) &&
                    DemonstrationMassMatches(rule.Q1, data.TransitionMzQ1 ??
                        options[data].TransitionKey.DeclaredQ1) &&
                    DemonstrationMassMatches(rule.Q3, data.TransitionMzQ3 ??
                        options[data].TransitionKey.DeclaredQ3)).ToList();
                // Sample names are kept untrimmed, while reference names are trimmed before
                // lookup. Both comparisons ignore case.
                var eligibleNames = new HashSet<string>(eligible.Select(DemonstrationSampleName),
                    StringComparer.OrdinalIgnoreCase);
                var missing = rule.ReferenceSampleNames
                    .Where(name => !eligibleNames.Contains(name.Trim())).ToList();
                // The message lists at most six missing names to keep it readable.
                if (missing.Count > 0)
                    throw new InvalidOperationException(
                        "Reference samples required for retention-time learning are not loaded for " +
                        rule.CompoundName + " (Q1 " + (rule.Q1?.ToString(CultureInfo.InvariantCulture) ?? "any") +
                        " > Q3 " + (rule.Q3?.ToString(CultureInfo.InvariantCulture) ?? "any") + "): " +
                        string.Join("; ", missing.Take(6)) +
                        ". Load the named samples or edit Reference samples in the Demonstration flow. " +
                        "No pending transition was applied.");

                // Two eligible chromatograms with the same reference name are allowed only when
                // their transition identities differ. Two with the same identity (compared
                // ignoring case) cannot be told apart, so the run stops.
                foreach (var name in rule.ReferenceSampleNames)
                    if (eligible.Where(data => string.Equals(name.Trim(), DemonstrationSampleName(data),
                                                   StringComparison.OrdinalIgnoreCase))
                            .Select(TransitionSettings.Identity)
                            .GroupBy(identity => identity, StringComparer.OrdinalIgnoreCase).Any(group => group.Count() > 1))
                        throw new InvalidOperationException(
                            "Reference sample name is ambiguous for " + rule.CompoundName + ": " + name +
                            ". More than one loaded chromatogram has the same reference name and transition " +
                            "identity. Remove the duplicate selection or give the samples distinct names " +
                            "before running Demonstration.");
            }
        }

        // A reference chromatogram can give a retention time only when it has a target m/z (not a TIC/UV trace).
        private static bool AutoPickRetentionTimeTarget(double targetMz)
        {
            // Rejects NaN, infinities, zero and negative values.
            return IsFinite(targetMz) && targetMz > 0;
        }

        /// <summary>
        /// A null expected mass acts as a wildcard. Otherwise the text must parse in invariant
        /// culture to a finite value within 1e-6. For an expected 100.0, "100.0000004" matches,
        /// while "100.001", null or "abc" do not.
        /// </summary>
        private static bool DemonstrationMassMatches(double? expected, string value)
        {
            if (!expected.HasValue) return true;
            return double.TryParse(value, NumberStyles.Float,
                       CultureInfo.InvariantCulture, out var actual) &&
                   IsFinite(actual) &&
                   Math.Abs(actual - expected.Value) <= 1e-6;
        }

        /// <summary>
        /// Learn a data-driven consensus retention time for the Demonstration flow from the strongest
        /// apex of each sample. Returns null when no usable candidate exists.
        /// </summary>
        internal static double? FindDemonstrationFlowConsensusRetentionTime(
            IEnumerable<CompoundData> source, DemonstrationFlow flow, CancellationToken token)
        {
            // This entry creates the correction context with the caller's token, so building the
            // context can also be cancelled.
            var targets = (source ?? Enumerable.Empty<CompoundData>()).Where(data => data != null)
                .Distinct().ToList();
            return FindDemonstrationFlowConsensusRetentionTime(
                targets, flow, token, CreateRetentionTimeCorrection(targets, null, token));
        }

        private static double? FindDemonstrationFlowConsensusRetentionTime(
            IEnumerable<CompoundData> source, DemonstrationFlow flow, CancellationToken token,
            RetentionTimeCorrectionContext rtCorrection)
        {
            // Cancellation is checked before any work, and invalid flow settings throw before
            // options are built.
            token.ThrowIfCancellationRequested();
            DemonstrationFlowSettings.EnsureValid(flow);
            var allTargets = (source ?? Enumerable.Empty<CompoundData>())
                .Where(data => data != null).Distinct().ToList();
            // Unlike validation, options here receive the correction context, and their ranges and
            // RtCorrectionOffset are read below.
            var options = allTargets.ToDictionary(data => data,
                data => GetDemonstrationRangeOptions(data, flow, rtCorrection));

            // When correction is enabled, targets without a usable retention shift and rules whose
            // references are unavailable are removed from the shared search center.
            var targets = rtCorrection.Enabled
                ? allTargets.Where(data => rtCorrection.TryGetShift(data, out _)).ToList()
                : allTargets;
            if (rtCorrection.Enabled)
            {
                var unavailableRules = UnavailableDemonstrationRtReferenceRules(
                    allTargets, targets, options, rtCorrection);
                targets = targets.Where(data => options[data].Rule == null ||
                                                !unavailableRules.Contains(options[data].Rule)).ToList();
                // With correction on and nothing surviving the filters, there is no consensus
                // rather than an error.
                if (targets.Count == 0) return null;
            }

            // Reference validation throws before any apex is searched, so a missing reference is
            // reported instead of a weak consensus.
            ValidateDemonstrationReferenceSamples(
                rtCorrection.Enabled ? ActiveDemonstrationReferenceTargets(allTargets, targets, options) : allTargets,
                options);

            // When a rule names reference samples, only those samples contribute apexes. Rules
            // without references, and targets without a rule, contribute every loaded sample.
            var candidateTargets = targets.Where(data =>
                data.SeriesPoints != null && data.SeriesPoints.Length > 0 &&
                (options[data].Rule == null || options[data].Rule.ReferenceSampleNames.Count == 0 ||
                 options[data].Rule.ReferenceSampleNames.Any(name => string.Equals(
                     name.Trim(), DemonstrationSampleName(data), StringComparison.OrdinalIgnoreCase)))).ToList();

            var transitionTargets = candidateTargets
                .Where(data => !TransitionSettings.IsQualifier(TransitionSettings.EffectiveRole(data)))
                .ToList();
            // Qualifiers are used only when no non-qualifier candidate exists.
            if (transitionTargets.Count == 0) transitionTargets = candidateTargets;

            // One candidate per SampleKey keeps several transitions of one sample from being
            // counted more than once.
            var clusterCandidates = new Dictionary<object, DemonstrationApexCandidate>();
            foreach (var data in transitionTargets)
            {
                token.ThrowIfCancellationRequested();
                var range = options[data];
                // Each target searches its own From..To range, and targets without an apex there
                // are skipped.
                if (!TryCreateDemonstrationApexCandidate(data, range.From, range.To, out var candidate))
                    continue;
                // Each candidate's time is reduced by its target's RtCorrectionOffset before
                // comparison, so all candidates are clustered on one time scale.
                if (rtCorrection.Enabled) candidate.Time -= range.RtCorrectionOffset;
                // Cluster real samples by their strongest usable candidate, keyed by a lightweight sample key.
                if (!clusterCandidates.TryGetValue(candidate.SampleKey, out var existing) ||
                    candidate.Quality > existing.Quality)
                    clusterCandidates[candidate.SampleKey] = candidate;
            }

            // Sorting by time makes the scan order fixed: on equal weight and size, the
            // earliest-centred cluster is kept.
            var lightweightCandidates = clusterCandidates.Values.OrderBy(candidate => candidate.Time).ToList();
            if (lightweightCandidates.Count == 0)
            {
                // Configured references with no usable peak are an error, while an unreferenced
                // flow just yields no consensus.
                if (targets.Any(data => options[data].Rule?.ReferenceSampleNames.Count > 0))
                    throw new InvalidOperationException(
                        "The configured reference samples contain no usable peak for retention-time learning. " +
                        "Check their chromatograms, method window and Intensity threshold before running Demonstration.");
                return null;
            }

            // Starting at negative infinity guarantees the first cluster is accepted.
            List<DemonstrationApexCandidate> bestCluster = null;
            double bestWeight = double.NegativeInfinity;

            foreach (var candidate in lightweightCandidates)
            {
                token.ThrowIfCancellationRequested();
                // De-duplicated source samples close to this apex. Weight each sample at most once and
                // use a log rather than linear intensity weighting so a single very intense sample cannot
                // dominate the consensus; equal weights go to the larger cluster.
                var cluster = lightweightCandidates.Where(other =>
                    Math.Abs(other.Time - candidate.Time) <= flow.ConsensusToleranceMinutes).ToList();
                // Quality is capped at 1e9, so one sample adds at most about 9. Qualities of 99
                // and 999 give 2 + 3 = 5, and a single 1e12 apex adds only about 9.
                double weight = cluster.Sum(other => Math.Log10(1.0 + Math.Min(other.Quality, 1e9)));
                if (bestCluster == null || weight > bestWeight ||
                    (weight == bestWeight && cluster.Count > bestCluster.Count))
                {
                    bestCluster = cluster;
                    bestWeight = weight;
                }
            }
            // The candidate list is non-empty here, so bestCluster is always set.
            return WeightedMedian(bestCluster);
        }

        /// <summary>
        /// Find a peak range around the highest apex inside the requested range, narrowed to the consensus
        /// tolerance when a consensus is known and no existing range is kept. The result never exceeds
        /// the configured Width and stays inside the requested and loaded range.
        /// </summary>
        private static bool TryFindDemonstrationFlowPeakRange(
            CompoundData data, DemonstrationRangeOptions range, double? consensus, double tolerance,
            out double start, out double end)
        {
            // The outputs are zero whenever false is returned.
            start = end = 0;
            var points = data.GetProcessedChromatogramPoints();
            if (points == null || points.Length == 0) return false;

            double from = range.From, to = range.To;
            // Narrowing happens only for a new range whose consensus lies inside From..To. With
            // From 4, To 8, a consensus of 5.1 and a tolerance of 0.2, the apex is searched in
            // 4.9..5.3.
            if (!range.ExistingRange && consensus.HasValue && IsFinite(consensus.Value) &&
                consensus.Value >= from && consensus.Value <= to)
            {
                // Narrow the apex search to the consensus tolerance.
                from = Math.Max(from, consensus.Value - tolerance);
                to = Math.Min(to, consensus.Value + tolerance);
            }

            // The loaded span covers every finite point after alignment, whatever the search
            // window, and later bounds the result.
            double fullStart = double.PositiveInfinity, fullEnd = double.NegativeInfinity;
            SeriesPoint bestPoint = default;
            bool found = false;
            foreach (var point in points)
            {
                if (!IsFinite(point.X) || !IsFinite(point.Y)) continue;
                // Times are compared after adding the sample's Alignment, so windows refer to
                // aligned time.
                double rt = point.X + data.Alignment;
                fullStart = Math.Min(fullStart, rt);
                fullEnd = Math.Max(fullEnd, rt);
                // Non-positive intensities are never chosen as apex.
                if (rt < from || rt > to || point.Y <= 0) continue;
                // The strict comparison keeps the earliest point on equal intensity.
                if (!found || point.Y > bestPoint.Y)
                {
                    bestPoint = point;
                    found = true;
                }
            }
            // Fails when no positive point lies in the window or the data covers no time span.
            if (!found || fullEnd <= fullStart) return false;

            // Width is a hard maximum; the chromatogram only prevents spilling outside loaded data.
            start = Math.Max(Math.Max(fullStart, range.From), bestPoint.X + data.Alignment - range.Width * 0.5);
            // Clamping uses the unnarrowed From/To. With an aligned apex at 5.0, Width 0.6 and
            // loaded data 0..10, the result is 4.7..5.3.
            end = Math.Min(Math.Min(fullEnd, range.To), bestPoint.X + data.Alignment + range.Width * 0.5);
            // Rejects ranges that clamping collapsed to zero or negative width.
            return end > start;
        }

        /// <summary>
        /// Collect the ONNX models matching each compound by name, safe name or wildcard. Every compound
        /// gets an empty list when AI picking is disabled or the model directory is missing.
        /// </summary>
        internal static Dictionary<string, string[]> GetDemonstrationModels(
            IEnumerable<string> compoundNames, CancellationToken token)
        {
            // Names that differ only by case collapse to one entry, keeping the first spelling.
            var names = compoundNames.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var result = names.ToDictionary(name => name, name => new List<string>(), StringComparer.OrdinalIgnoreCase);
            string dir = AppConfig.GetAiOnnxDirectory();
            // Every requested name is still present, with an empty array.
            if (!AppConfig.GetAiPickEnabled() || !Directory.Exists(dir)) return result.ToDictionary(pair => pair.Key, pair => pair.Value.ToArray(), StringComparer.OrdinalIgnoreCase);
            var safeNames = names.ToDictionary(name => name, SafeNameFromCompound, StringComparer.OrdinalIgnoreCase);
            foreach (var file in Directory.GetFiles(dir, "unet1d_*.onnx"))
            {
                token.ThrowIfCancellationRequested();
                // The model basis is the file name without the "unet1d_" prefix and the extension.
                var modelBasis = Path.GetFileNameWithoutExtension(file).Substring("unet1d_".Length);
                var wildcard = WildcardRegexFromTarget(modelBasis);
                // One file may attach to several compounds, and a compound may collect several
                // files. It matches by exact name, safe name or the wildcard applied to either.
                foreach (var name in names)
                    if (string.Equals(name, modelBasis, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(safeNames[name], modelBasis, StringComparison.OrdinalIgnoreCase) ||
                        wildcard.IsMatch(name) || wildcard.IsMatch(safeNames[name]))
                        result[name].Add(file);
            }
            return result.ToDictionary(pair => pair.Key, pair => pair.Value.ToArray(), StringComparer.OrdinalIgnoreCase);
        }

        internal static double? FindDemonstrationConsensusRetentionTime(
            IEnumerable<CompoundData> targets, CancellationToken token)
        {
            // Null inputs and entries without series points are ignored, and an empty result means
            // no consensus.
            var loaded = (targets ?? Enumerable.Empty<CompoundData>()).Where(data =>
                data?.SeriesPoints != null && data.SeriesPoints.Length > 0).ToList();
            if (loaded.Count == 0) return null;

            // Prefer a real transition for its compound. If only qualifiers are loaded, still use them.
            var initial = loaded.Where(data => !TransitionSettings.IsQualifier(
                TransitionSettings.EffectiveRole(data))).ToList();
            if (initial.Count == 0) initial = loaded;

            // Ordering the configured bounds lets a reversed From/To setting still describe a
            // valid window.
            double minRt = Math.Min(AppConfig.GetAutoPickFromMin(), AppConfig.GetAutoPickToMin());
            double maxRt = Math.Max(AppConfig.GetAutoPickFromMin(), AppConfig.GetAutoPickToMin());
            // Keyed by SampleKey as in the flow search: only each sample's strongest apex is kept.
            var clusterCandidates = new Dictionary<object, DemonstrationApexCandidate>();
            foreach (var data in initial)
            {
                token.ThrowIfCancellationRequested();
                if (!TryCreateDemonstrationApexCandidate(data, minRt, maxRt, out var candidate))
                    continue;
                if (!clusterCandidates.TryGetValue(candidate.SampleKey, out var existing) ||
                    candidate.Quality > existing.Quality)
                    clusterCandidates[candidate.SampleKey] = candidate;
            }

            var apexes = clusterCandidates.Values.ToList();
            if (apexes.Count == 0) return null;
            double preferredWidth = AppConfig.GetAutoPickWidthMin();
            // The tolerance is half the preferred width, clamped to 0.05..0.5. A width of 0.4
            // gives 0.2, a width of 2 gives 0.5 and a width of 0.06 gives 0.05.
            double clusterTolerance = Math.Max(0.05, Math.Min(0.5, preferredWidth * 0.5));
            List<DemonstrationApexCandidate> bestCluster = null;
            double bestScore = double.NegativeInfinity;
            foreach (var candidate in apexes)
            {
                token.ThrowIfCancellationRequested();
                // Use one strongest candidate per sample and log-weight each sample at most once so a single
                // exceptionally intense sample cannot hijack the consensus.
                var cluster = apexes.Where(other =>
                    Math.Abs(other.Time - candidate.Time) <= clusterTolerance).ToList();
                // Scoring matches the flow search, but here it only breaks ties between clusters
                // of equal size.
                double score = cluster.Sum(other => Math.Log10(1.0 + Math.Min(other.Quality, 1e9)));
                // Prefer the larger cluster; equal sizes are decided by score.
                if (bestCluster == null || cluster.Count > bestCluster.Count || (cluster.Count == bestCluster.Count && score > bestScore))
                {
                    bestCluster = cluster;
                    bestScore = score;
                }
            }
            // The apex list is non-empty, so a cluster was chosen, and its members go to
            // WeightedMedian.
            return WeightedMedian(bestCluster ?? apexes);
        }
    }
}
