/*
 * Captures the samples and chromatograms that AI/Meta Pick works on, so the worker can run on
 * copies and its results are applied only if nothing changed meanwhile. The constructor records
 * each sample's name, group, concentration, list instance and member order, plus a configuration
 * key and the current peak-judgement settings object. For each kept chromatogram it also stores an
 * untouched baseline copy and a working clone; the clones are exposed through Targets and live in
 * detached working samples. IsCurrent compares the live samples and settings against that record.
 * TryApply calls IsCurrent, then copies the changed working clones back into the originals,
 * restoring baselines if a copy fails. AssistantSummaryState reuses the snapshot with no targets
 * only for its staleness check.
 */
using Arction.Wpf.Charting;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text;

namespace ComponentAnalysisEditor
{
    /// <summary>Structurally reconstructible AI/Meta Pick input.</summary>
    internal sealed class AnalysisBatchSnapshot
    {
        /// <summary>
        /// Settable value-type and string properties of CompoundData, found by reflection, so that
        /// both copying and comparison pick up every such property; reference-typed members such as
        /// Areas, AdditionalComments and Compound are handled separately.
        /// </summary>
        private static readonly PropertyInfo[] Scalars = typeof(CompoundData).GetProperties().Where(p => p.CanRead && p.CanWrite && (p.PropertyType.IsValueType || p.PropertyType == typeof(string))).ToArray();
        /// <summary>
        /// Every settable AreaData property of any type; SameScalar compares these with Equals, so
        /// reference-typed ones match only when Equals considers them equal.
        /// </summary>
        private static readonly PropertyInfo[] AreaScalars = typeof(AreaData).GetProperties().Where(p => p.CanRead && p.CanWrite).ToArray();
        /// <summary>
        /// Display-only properties that IsCurrent can skip when comparePresentation is false;
        /// CopyResult still copies them.
        /// </summary>
        private static readonly HashSet<string> PresentationScalars = new HashSet<string>(StringComparer.Ordinal) { "IsChecked", "Chromato_color", "Chromato_line", "Alignment", "Alignmentt", "Y_Alignment", "Y_Alignmentt", "Name" };
        /// <summary>
        /// Sorted by name so the configuration key is built in a stable order across calls.
        /// </summary>
        private static readonly PropertyInfo[] Configuration = typeof(AppConfig).GetProperties(BindingFlags.Public | BindingFlags.Static)
            .Where(p => p.CanRead && p.Name.StartsWith("config_", StringComparison.Ordinal) && (p.PropertyType.IsValueType || p.PropertyType == typeof(string))).OrderBy(p => p.Name).ToArray();

        private readonly List<SourceSample> sources = new List<SourceSample>();
        private readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// settings holds the configuration key at capture, and flow the judgement settings
        /// instance, which IsCurrent compares by reference; checkTrace decides whether series
        /// points are compared.
        /// </summary>
        private readonly string settings; private readonly PeakJudgementEvaluator flow; private readonly bool checkTrace;
        internal List<CompoundData> Targets { get; }

        /// <summary>
        /// Defaults: every chromatogram is worked on, and traces are captured.
        /// </summary>
        internal AnalysisBatchSnapshot(IEnumerable<Sample> samples, IEnumerable<CompoundData> targets) : this(samples, targets, false) { }
        internal AnalysisBatchSnapshot(IEnumerable<Sample> samples, IEnumerable<CompoundData> targets, bool transitionGroupsOnly) : this(samples, targets, transitionGroupsOnly, true) { }
        internal AnalysisBatchSnapshot(IEnumerable<Sample> samples, IEnumerable<CompoundData> targets, bool transitionGroupsOnly, bool captureTraces)
        {
            checkTrace = captureTraces;
            // Null targets are dropped and duplicates removed, keeping first-seen order.
            var orderedTargets = (targets ?? Enumerable.Empty<CompoundData>()).Where(d => d != null).Distinct().ToList();
            // Comment base names of the targets, compared case-insensitively; null means no
            // transition-group filtering.
            var transitions = transitionGroupsOnly ? new HashSet<string>(orderedTargets.Select(TransitionSettings.CommentBaseName), StringComparer.OrdinalIgnoreCase) : null;
            var rt = AppConfig.GetRetentionTimeCorrectionOptions();
            // RT standard names are collected only when RT correction is enabled; otherwise no
            // reference chromatogram can be kept.
            var selectedStandards = rt?.Enabled == true ? new HashSet<string>(rt.Standards.Select(r => r.CompoundName.Trim()), StringComparer.OrdinalIgnoreCase) : null;
            // Passing rt keeps the key consistent with the options read just above.
            settings = ConfigurationKey(rt); flow = PeakJudgementSettings.Current;
            var map = new Dictionary<CompoundData, Entry>();
            foreach (var sample in samples ?? Enumerable.Empty<Sample>())
            {
                if (sample == null) continue;
                // The array fixes the member order at capture, while List keeps the live list
                // instance so IsCurrent can detect a replaced list as well as edited contents.
                var original = (sample.Data ?? new List<CompoundData>()).ToArray();
                sources.Add(new SourceSample { Source = sample, Name = sample.Name, Group = sample.GroupName, Concentration = sample.CalibrationConcentrationText, List = sample.Data, Members = original, GroupNames = transitionGroupsOnly ? original.Select(d => d == null ? null : TransitionSettings.CommentBaseName(d)).ToArray() : null });
                // A detached sample holding the clones, so the worker never edits the live sample;
                // null members keep a null slot.
                var working = new Sample(sample.Name, new List<CompoundData>()) { GroupName = sample.GroupName, CalibrationConcentrationText = sample.CalibrationConcentrationText };
                foreach (var item in original)
                {
                    if (item == null) { working.Data.Add(null); continue; }
                    // For example, with targets whose base name is "A", an item with base name "B"
                    // is a reference; it is skipped entirely unless it matches a selected RT
                    // standard.
                    bool isReference = transitions != null && !transitions.Contains(TransitionSettings.CommentBaseName(item));
                    // Transitions outside the selected groups are kept only as read-only RT standards.
                    if (isReference && (selectedStandards == null || !selectedStandards.Any(name => RetentionTimeCorrection.MatchesStandardName(item, name))))
                        continue;
                    // The map is keyed by chromatogram, so one appearing twice would make its
                    // source position ambiguous.
                    if (map.ContainsKey(item)) throw new InvalidOperationException("A chromatogram belongs to more than one source position.");
                    // The clone is made from the baseline so both start equal; the baseline stays
                    // untouched for comparison and rollback.
                    var baseline = item.CopyForAnalysis(captureTraces); var clone = baseline.CopyForAnalysis(false);
                    clone.OwnerSample = working; working.Data.Add(clone);
                    // The original owner is recorded so IsCurrent can detect reassignment to
                    // another sample.
                    var entry = new Entry { Original = item, Baseline = baseline, Working = clone, Owner = item.OwnerSample, ReadOnlyRtStandard = isReference };
                    entries.Add(entry); map.Add(item, entry);
                }
            }
            // Targets are translated to their working clones; a target absent from every sample
            // throws.
            Targets = orderedTargets.Select(d => map.ContainsKey(d) ? map[d].Working : throw new InvalidOperationException("The selected chromatogram is no longer loaded.")).ToList();
        }

        /// <summary>
        /// Same as the full overload, discarding the list of changed chromatograms.
        /// </summary>
        internal bool TryApply(IEnumerable<Sample> currentSamples, out string error)
            => TryApply(currentSamples, out error, out _);

        /// <summary>Copies worker results into the original chromatograms, revalidating first and rolling back on any exception.</summary>
        internal bool TryApply(IEnumerable<Sample> currentSamples, out string error, out IReadOnlyCollection<CompoundData> changes)
        {
            changes = Array.Empty<CompoundData>();
            // Preset so that a false result from the staleness check carries this message.
            error = "Analysis data or settings changed while AI/Meta Pick was running. No result was applied. Run Pick again to use the latest data.";
            if (!IsCurrent(currentSamples)) return false;
            // RT standards are fed to the worker for reference only, so any change to their state
            // or trace aborts with an exception instead of applying results.
            if (entries.Any(entry => entry.ReadOnlyRtStandard && (!SameState(entry.Working, entry.Baseline, true, true) || !SameTrace(entry.Working, entry.Baseline))))
                throw new InvalidOperationException("An internal RT standard was changed by the analysis worker. No result was applied.");
            // Only entries whose clone differs from the baseline are written back.
            var results = entries.Where(e => !e.ReadOnlyRtStandard && !SameState(e.Working, e.Baseline)).ToList();
            var copied = new List<Entry>();
            // Each entry is added before copying, so a partly copied entry is also restored; the
            // rollback writes baselines into the originals and rethrows.
            try { foreach (var entry in results) { copied.Add(entry); CopyResult(entry.Working, entry.Original); } }
            catch { foreach (var entry in copied) CopyResult(entry.Baseline, entry.Original); throw; }
            // The reported changes are the live chromatograms, not the clones.
            error = null; changes = results.Select(entry => entry.Original).ToArray(); return true;
        }

        internal bool IsCurrent(IEnumerable<Sample> currentSamples, bool comparePresentation = true, bool compareJudgement = true)
        {
            var current = (currentSamples ?? Enumerable.Empty<Sample>()).Where(s => s != null).ToArray();
            // A configuration read failure makes the snapshot stale instead of throwing.
            string key; try { key = ConfigurationKey(); } catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is SecurityException) { return false; }
            // The same sample objects in the same order, the same configuration key and the same
            // judgement settings instance are required.
            if (!current.SequenceEqual(sources.Select(s => s.Source)) || settings != key || !ReferenceEquals(flow, PeakJudgementSettings.Current)) return false;
            foreach (var s in sources)
            {
                // Each sample keeps its list instance and member sequence; metadata edits also
                // invalidate the snapshot.
                if (s.Name != s.Source.Name || s.Group != s.Source.GroupName || s.Concentration != s.Source.CalibrationConcentrationText || !ReferenceEquals(s.List, s.Source.Data) || !(s.Source.Data ?? new List<CompoundData>()).SequenceEqual(s.Members)) return false;
                // Base names are recomputed, because a comment edit can move a chromatogram
                // between transition groups.
                if (s.GroupNames != null && !s.GroupNames.SequenceEqual(s.Members.Select(d => d == null ? null : TransitionSettings.CommentBaseName(d)))) return false;
            }
            foreach (var e in entries) if (!ReferenceEquals(e.Owner, e.Original.OwnerSample) || !SameState(e.Original, e.Baseline, comparePresentation, compareJudgement) || (checkTrace && !SameTrace(e.Original, e.Baseline))) return false;
            return true;
        }

        private sealed class SourceSample { internal Sample Source; internal string Name; internal string Group; internal string Concentration; internal List<CompoundData> List; internal CompoundData[] Members; internal string[] GroupNames; }
        private sealed class Entry { internal CompoundData Original; internal CompoundData Baseline; internal CompoundData Working; internal Sample Owner; internal bool ReadOnlyRtStandard; }

        private static void CopyResult(CompoundData source, CompoundData target)
        {
            // In deferred mode Ja and Status are left as they are, and area Ja values come from
            // the target's deferred colours by index.
            bool deferred = target.BeginDeferredJudgementChange();
            // Without judgement input from the worker, deferral is dropped and pending colours
            // cleared, so Ja and Status are copied too.
            if (!source.HasPeakJudgementInput) { deferred = false; target.ClearDeferredJudgementColors(); }
            foreach (var property in Scalars) if (!deferred || (property.Name != nameof(CompoundData.Ja) && property.Name != nameof(CompoundData.Status))) property.SetValue(target, property.GetValue(source));
            target.PeakJudgementTouched = source.PeakJudgementTouched;
            // Areas are copied so the target never shares AreaData objects with the source.
            target.Areas = source.Areas?.Select(a => a?.CopyForAnalysis()).ToList();
            if (deferred && target.Areas != null) for (int i = 0; i < target.Areas.Count; i++) if (target.Areas[i] != null) target.Areas[i].Ja = target.GetDeferredJudgementColor(i);
            // A fresh list, so later edits to either side stay separate.
            target.AdditionalComments = source.AdditionalComments == null ? null : new List<string>(source.AdditionalComments);
        }

        private static bool SameState(CompoundData left, CompoundData right, bool comparePresentation = true, bool compareJudgement = true)
        {
            // Compound must be the same object, not merely equal.
            if (!ReferenceEquals(left.Compound, right.Compound) || left.PeakJudgementTouched != right.PeakJudgementTouched) return false;
            // Presentation and judgement properties are skipped only when their flags are false.
            foreach (var property in Scalars) if ((comparePresentation || !PresentationScalars.Contains(property.Name)) && (compareJudgement || (property.Name != nameof(CompoundData.Ja) && property.Name != nameof(CompoundData.Status))) && !SameScalar(property.GetValue(left), property.GetValue(right))) return false;
            if ((left.AdditionalComments == null) != (right.AdditionalComments == null) || (left.AdditionalComments != null && !left.AdditionalComments.SequenceEqual(right.AdditionalComments))) return false;
            if ((left.Areas == null) != (right.Areas == null)) return false;
            if (left.Areas == null) return true;
            if (left.Areas.Count != right.Areas.Count) return false;
            for (int i = 0; i < left.Areas.Count; i++)
            {
                var x = left.Areas[i]; var y = right.Areas[i];
                // A null area matches only a null at the same index.
                if (x == null || y == null) { if (!ReferenceEquals(x, y)) return false; continue; }
                foreach (var property in AreaScalars) if ((compareJudgement || property.Name != nameof(AreaData.Ja)) && !SameScalar(property.GetValue(x), property.GetValue(y))) return false;
            }
            return true;
        }
        /// <summary>
        /// Doubles are compared bitwise, so NaN equals NaN, but 0.0 and -0.0 differ.
        /// </summary>
        private static bool SameScalar(object a, object b) { return a is double && b is double ? BitConverter.DoubleToInt64Bits((double)a) == BitConverter.DoubleToInt64Bits((double)b) : Equals(a, b); }
        private static bool SameTrace(CompoundData left, CompoundData right)
        {
            SeriesPoint[] x = left.SeriesPoints, y = right.SeriesPoints;
            // Both null counts as equal; exactly one null does not.
            if (x == null || y == null) return x == y;
            if (x.Length != y.Length) return false;
            for (int i = 0; i < x.Length; i++)
                if (BitConverter.DoubleToInt64Bits(x[i].X) != BitConverter.DoubleToInt64Bits(y[i].X) ||
                    BitConverter.DoubleToInt64Bits(x[i].Y) != BitConverter.DoubleToInt64Bits(y[i].Y)) return false;
            return true;
        }
        private static string ConfigurationKey(RetentionTimeCorrectionOptions rtOptions = null)
        {
            var key = new StringBuilder();
            foreach (var p in Configuration)
            {
                var value = p.GetValue(null);
                // Doubles use round-trip format so no digits are lost; null becomes empty text.
                string text = value is double ? ((double)value).ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
                // Length prefixes keep values apart: "a|" then "b" gives "2:a||1:b|", while "a"
                // then "|b" gives "1:a|2:|b|".
                key.Append(text.Length).Append(':').Append(text).Append('|');
            }
            // When no options are passed, the current ones are read.
            rtOptions = rtOptions ?? AppConfig.GetRetentionTimeCorrectionOptions();
            string sourceFingerprint = rtOptions.ReferenceSourceFingerprint ?? "";
            key.Append(sourceFingerprint.Length).Append(':').Append(sourceFingerprint).Append('|');
            return key.ToString();
        }
    }

    /// <summary>Snapshot of the main-window inputs behind the AI Assistant summary.</summary>
    internal sealed class AssistantSummaryState
    {
        private readonly AnalysisBatchSnapshot snapshot;
        private readonly bool compareJudgement;
        private AssistantSummaryState(IEnumerable<Sample> samples, bool compareJudgement = true)
        {
            this.compareJudgement = compareJudgement;
            // No targets, no transition filter and no trace capture, so only the staleness check
            // is used.
            snapshot = new AnalysisBatchSnapshot(samples, Enumerable.Empty<CompoundData>(), false, false);
        }
        internal static AssistantSummaryState Capture(IEnumerable<Sample> samples) => new AssistantSummaryState(samples);
        internal static AssistantSummaryState CaptureReportSource(IEnumerable<Sample> samples) => new AssistantSummaryState(samples, false);
        /// <summary>
        /// Presentation properties are never compared; judgement is compared unless the state came
        /// from CaptureReportSource.
        /// </summary>
        internal bool IsCurrent(IEnumerable<Sample> samples) => snapshot.IsCurrent(samples, false, compareJudgement);
    }
}
