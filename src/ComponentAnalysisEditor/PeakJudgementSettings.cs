/*
 * Keeps one shared peak-judgement flow, loads it from XML, and exposes an evaluator built from it,
 * plus the metric calculations that flow conditions use. Current and GetEditableCopy call
 * EnsureLoaded, which reads the file once or falls back to a default flow. Read chains the
 * UpgradeVersion steps, each of which edits a copy, bumps Version and rewires node links.
 * SaveAndActivate writes through a temporary file and swaps the flow and its evaluator together
 * under Gate. PeakSignalToNoise, PeakDataAvailability and PeakApexComparison compute values from
 * chart points and compound areas.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace ComponentAnalysisEditor
{
    public static class PeakJudgementSettings
    {
        /// <summary>
        /// Guards current, evaluator and LoadWarning; the load and save paths each hold it while
        /// replacing them.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// A null value marks the flow as not yet loaded; EnsureLoaded tests it as its only flag.
        /// </summary>
        private static PeakJudgementFlow current;
        private static PeakJudgementEvaluator evaluator;

        public static string FilePath { get { return ConfigFilePaths.GetPath("PeakJudgementFlow.xml"); } }
        public static string LoadWarning { get; private set; }

        public static PeakJudgementEvaluator Current { get { EnsureLoaded(); lock (Gate) { return evaluator; } } }

        /// <summary>
        /// Callers edit a copy, so the active flow and evaluator stay unchanged until
        /// SaveAndActivate.
        /// </summary>
        public static PeakJudgementFlow GetEditableCopy() { EnsureLoaded(); lock (Gate) { return current.Copy(); } }

        private static void EnsureLoaded()
        {
            lock (Gate)
            {
                // Once loaded, the flow is never reread from disk; later file changes take effect
                // only through SaveAndActivate.
                if (current != null) return;
                try
                {
                    // A missing file is not an error: the default flow is used and no warning is
                    // set.
                    current = File.Exists(FilePath) ? Read(FilePath) : PeakJudgementFlow.CreateDefault();
                }
                catch (Exception ex)
                {
                    // Any exception from Read, including a placement failure during an upgrade,
                    // lands here; LoadWarning is cleared only by SaveAndActivate.
                    LoadWarning = "The saved peak flow could not be loaded. Default width (90%) and S/N thresholds (10 / 3) are active. " + ex.Message;
                    current = PeakJudgementFlow.CreateDefault();
                }
                evaluator = new PeakJudgementEvaluator(current);
            }
        }

        public static PeakJudgementFlow Read(string path)
        {
            // DTDs are prohibited and no resolver is set, so no external entities are fetched;
            // input is capped at 1,048,576 characters.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 1048576L };
            using (var reader = XmlReader.Create(path, settings))
            {
                var serializer = new XmlSerializer(typeof(PeakJudgementFlow));
                var flow = UpgradeLegacyFlow((PeakJudgementFlow)serializer.Deserialize(reader));
                // The evaluator is discarded; it is built so that any exception its constructor
                // raises for this flow aborts the read.
                new PeakJudgementEvaluator(flow);
                return flow;
            }
        }

        private static PeakJudgementFlow UpgradeLegacyFlow(PeakJudgementFlow flow)
        {
            if (flow == null) return null;
            // Each step returns a copy with a higher Version, so these checks cascade: a version-1
            // file runs steps 1 through 4 in one call and ends at 5. No step exists for 5, so the
            // version-6 step runs only for files saved as 6.
            if (flow.Version == 1) flow = UpgradeVersionOne(flow);
            if (flow.Version == 2) flow = UpgradeVersionTwo(flow);
            if (flow.Version == 3) flow = UpgradeVersionThree(flow);
            if (flow.Version == 4) flow = UpgradeVersionFour(flow);
            if (flow.Version == 6) flow = UpgradeVersionSix(flow);
            return flow;
        }

        private static PeakJudgementFlow UpgradeVersionSix(PeakJudgementFlow flow)
        {
            // Returns the flow unchanged, still at version 6, when there are no nodes, more than
            // 100 nodes, no concentration condition, or a calibration-sample condition already
            // exists, so the check repeats on every read.
            if (flow.Nodes == null || flow.Nodes.Count > 100 || !flow.Nodes.Any(node => node != null && node.Kind == PeakFlowNodeKind.Condition && node.Metric == PeakFlowMetric.CalculatedConcentration) || flow.Nodes.Any(node => node != null && node.Kind == PeakFlowNodeKind.Condition && node.Metric == PeakFlowMetric.IsCalibrationSample)) return flow;
            var upgraded = flow.Copy(); var starts = upgraded.Nodes.Where(node => node != null && node.Kind == PeakFlowNodeKind.Start).ToList();
            // Needs exactly one Start and no null entries. If every other node has X at most
            // 19675, all of them shift right by 325, ending at most at 20000, to free the column
            // after Start; otherwise nothing moves and placement falls back to the grid search.
            if (starts.Count != 1 || upgraded.Nodes.Any(node => node == null)) return flow; var start = starts[0]; upgraded.Version = 7; if (upgraded.Nodes.All(node => node == start || node.X <= 19675)) foreach (var node in upgraded.Nodes.Where(node => node != start)) node.X += 325;
            // Threshold 1 with GreaterOrEqual makes this a yes/no test; No and Unavailable take
            // Start's former target, so non-CC samples keep the old path.
            var cc = new PeakFlowNode { Id = UniqueId(upgraded.Nodes, "CC_SAMPLE"), Label = "Calibration sample (CC)", Kind = PeakFlowNodeKind.Condition, Metric = PeakFlowMetric.IsCalibrationSample, Comparison = PeakFlowComparison.GreaterOrEqual, Threshold = 1, No = start.Yes, Unavailable = start.Yes, Comment = "Group = CC: Black. Other sample groups follow the existing concentration conditions." };
            // The preferred spot is the column right of Start that the shift above freed.
            PlaceCalibrationClassificationNode(upgraded.Nodes, cc, start.X + 325, start.Y); upgraded.Nodes.Add(cc);
            // An existing black Result node is reused; otherwise one is placed 160 below the CC
            // node.
            var black = upgraded.Nodes.FirstOrDefault(node => node.Kind == PeakFlowNodeKind.Result && node.Color == PeakFlowColor.Black); if (black == null) { black = new PeakFlowNode { Id = UniqueId(upgraded.Nodes, "CC_BLACK"), Label = "Calibration sample", Kind = PeakFlowNodeKind.Result, Color = PeakFlowColor.Black, Comment = "CC sample; calibration standard." }; PlaceCalibrationClassificationNode(upgraded.Nodes, black, cc.X, cc.Y + 160); upgraded.Nodes.Add(black); }
            // Links are set last, giving Start → CC → black on yes, or the former first step on
            // no.
            cc.Yes = black.Id; start.Yes = cc.Id; return upgraded;
        }

        // Place the node at the preferred position when it is free; otherwise
        // use the first unoccupied grid position.
        private static void PlaceCalibrationClassificationNode(IEnumerable<PeakFlowNode> nodes, PeakFlowNode node, double preferredX, double preferredY)
        {
            var occupied = nodes.ToList();
            // The occupied snapshot excludes the new node. A position is free only when it is
            // finite, inside 0..19750 by 0..19880, and less than 250 horizontally and 120
            // vertically from no existing node.
            Func<double, double, bool> free = (x, y) => PeakJudgementFlow.Finite(x) && PeakJudgementFlow.Finite(y) && x >= 0 && y >= 0 && x <= 19750 && y <= 19880 && !occupied.Any(other => Math.Abs(other.X - x) < 250 && Math.Abs(other.Y - y) < 120);
            if (free(preferredX, preferredY)) { node.X = preferredX; node.Y = preferredY; return; }
            // Scans rows 150 apart and columns 325 apart from (25, 25), taking the first free
            // slot; the exception propagates to Read and from there to EnsureLoaded's fallback.
            for (double y = 25; y <= 19880; y += 150) for (double x = 25; x <= 19750; x += 325) if (free(x, y)) { node.X = x; node.Y = y; return; }
            throw new InvalidDataException("No space is available for the CC classification nodes.");
        }

        private static PeakJudgementFlow UpgradeVersionOne(PeakJudgementFlow flow)
        {
            var upgraded = flow.Copy(); upgraded.Version = 2;
            var start = upgraded.Nodes == null ? null : upgraded.Nodes.FirstOrDefault(n => n != null && n.Kind == PeakFlowNodeKind.Start);
            // With no Start, or an 80%-width condition already present, only the version number
            // changes.
            if (start == null || upgraded.Nodes.Any(n => n != null && n.Kind == PeakFlowNodeKind.Condition && n.Metric == PeakFlowMetric.Width80PercentOfRange)) return upgraded;
            var success = start.Yes;
            // Nodes at least 100 to the right of Start move 260 further right to open a column for
            // the new condition.
            foreach (var node in upgraded.Nodes.Where(n => n != null && n != start && n.X >= start.X + 100)) node.X += 260;
            var id = UniqueId(upgraded.Nodes, "WIDTH80");
            // The first red Result node is reused as the failure target.
            var fail = upgraded.Nodes.FirstOrDefault(n => n != null && n.Kind == PeakFlowNodeKind.Result && n.Color == PeakFlowColor.Red);
            if (fail == null) { fail = new PeakFlowNode { Id = UniqueId(upgraded.Nodes, "WIDTH_RED"), Label = "Rejected", Kind = PeakFlowNodeKind.Result, Color = PeakFlowColor.Red, X = start.X + 520, Y = start.Y + 130 }; upgraded.Nodes.Add(fail); }
            // The limit is read from app config once, at upgrade time; afterwards it lives in the
            // saved flow.
            upgraded.Nodes.Add(new PeakFlowNode { Id = id, Label = "80%-height width", Kind = PeakFlowNodeKind.Condition, Metric = PeakFlowMetric.Width80PercentOfRange, Comparison = PeakFlowComparison.LessOrEqual, Threshold = AppConfig.GetPeakJudgement80WidthLimitPercent(), Yes = success, No = fail.Id, Comment = "Percent of selected integration range", X = start.X + 260, Y = start.Y });
            start.Yes = id; return upgraded;
        }

        private static PeakJudgementFlow UpgradeVersionTwo(PeakJudgementFlow flow)
        {
            var upgraded = flow.Copy(); upgraded.Version = 3;
            var gray = upgraded.Nodes.FirstOrDefault(n => n != null && n.Kind == PeakFlowNodeKind.Result && n.Color == PeakFlowColor.Gray);
            if (gray == null)
            {
                // Without any Result nodes the defaults 930 and 235 apply. X and Y maxima may come
                // from different nodes: results at (930,100) and (700,300) put gray at (930,425),
                // each clamped to 19000.
                var maxX = upgraded.Nodes.Where(n => n != null && n.Kind == PeakFlowNodeKind.Result).Select(n => n.X).DefaultIfEmpty(930).Max();
                var maxY = upgraded.Nodes.Where(n => n != null && n.Kind == PeakFlowNodeKind.Result).Select(n => n.Y).DefaultIfEmpty(235).Max();
                gray = new PeakFlowNode { Id = UniqueId(upgraded.Nodes, "GRAY"), Label = "Metric unavailable", Kind = PeakFlowNodeKind.Result, Color = PeakFlowColor.Gray, X = Math.Min(19000, maxX), Y = Math.Min(19000, maxY + 125) };
                upgraded.Nodes.Add(gray);
            }
            // Only empty Unavailable links are filled; existing targets are kept.
            foreach (var node in upgraded.Nodes.Where(n => n != null && n.Kind == PeakFlowNodeKind.Condition)) if (string.IsNullOrWhiteSpace(node.Unavailable)) node.Unavailable = gray.Id;
            return upgraded;
        }

        private static PeakJudgementFlow UpgradeVersionThree(PeakJudgementFlow flow)
        {
            var upgraded = flow.Copy(); upgraded.Version = 4;
            var start = upgraded.Nodes == null ? null : upgraded.Nodes.FirstOrDefault(n => n != null && n.Kind == PeakFlowNodeKind.Start);
            if (start == null) return upgraded;
            var red = upgraded.Nodes.FirstOrDefault(n => n != null && n.Kind == PeakFlowNodeKind.Result && n.Color == PeakFlowColor.Red);
            if (red == null) { red = new PeakFlowNode { Id = UniqueId(upgraded.Nodes, "RED"), Label = "Rejected", Kind = PeakFlowNodeKind.Result, Color = PeakFlowColor.Red, X = Math.Min(19000, start.X + 800), Y = Math.Min(19000, start.Y + 150) }; upgraded.Nodes.Add(red); }
            var gray = upgraded.Nodes.FirstOrDefault(n => n != null && n.Kind == PeakFlowNodeKind.Result && n.Color == PeakFlowColor.Gray);
            // An existing gray node keeps its Id and position but gets the new label.
            if (gray == null) { gray = new PeakFlowNode { Id = UniqueId(upgraded.Nodes, "GRAY"), Label = "No data / all Intensity zero", Kind = PeakFlowNodeKind.Result, Color = PeakFlowColor.Gray, X = Math.Min(19000, start.X + 400), Y = Math.Min(19000, start.Y + 250) }; upgraded.Nodes.Add(gray); }
            else gray.Label = "No data / all Intensity zero";
            // For signal-to-noise and 80%-width conditions, an unavailable metric now rejects,
            // overwriting any previous target.
            foreach (var node in upgraded.Nodes.Where(n => n != null && n.Kind == PeakFlowNodeKind.Condition && (n.Metric == PeakFlowMetric.DetectionSignalToNoise || n.Metric == PeakFlowMetric.Width80PercentOfRange))) node.Unavailable = red.Id;
            // Inserts the data check once: Start → data → former first step; no data or
            // unavailable goes to gray.
            if (!upgraded.Nodes.Any(n => n != null && n.Kind == PeakFlowNodeKind.Condition && n.Metric == PeakFlowMetric.NonZeroDataPointCount))
            {
                var first = start.Yes;
                // Shifted X is clamped at 19000, so nodes near the right edge can end up stacked.
                foreach (var node in upgraded.Nodes.Where(n => n != null && n != start && n.X >= start.X + 100)) node.X = Math.Min(19000, node.X + 200);
                var data = new PeakFlowNode { Id = UniqueId(upgraded.Nodes, "DATA"), Label = "Data in selected range", Kind = PeakFlowNodeKind.Condition, Metric = PeakFlowMetric.NonZeroDataPointCount, Comparison = PeakFlowComparison.GreaterOrEqual, Threshold = 1, Yes = first, No = gray.Id, Unavailable = gray.Id, Comment = "At least one finite, non-zero Intensity point", X = Math.Min(19000, start.X + 200), Y = start.Y };
                upgraded.Nodes.Add(data); start.Yes = data.Id;
            }
            return upgraded;
        }

        private static PeakJudgementFlow UpgradeVersionFour(PeakJudgementFlow flow)
        {
            var upgraded = flow.Copy();
            upgraded.Version = 5;
            // A null list is replaced so later lookups cannot fail, and the version is already
            // bumped before the early return.
            if (upgraded.Nodes == null) upgraded.Nodes = new List<PeakFlowNode>();
            var start = upgraded.Nodes.FirstOrDefault(n => n != null && n.Kind == PeakFlowNodeKind.Start);
            if (start == null) return upgraded;

            var red = upgraded.Nodes.FirstOrDefault(n => n != null && n.Kind == PeakFlowNodeKind.Result && n.Color == PeakFlowColor.Red);
            if (red == null)
            {
                red = new PeakFlowNode { Id = UniqueId(upgraded.Nodes, "RED"), Label = "Rejected", Kind = PeakFlowNodeKind.Result, Color = PeakFlowColor.Red, X = Math.Min(19000, start.X + 1000), Y = Math.Min(19000, start.Y + 150) };
                upgraded.Nodes.Add(red);
            }
            var alignment = upgraded.Nodes.FirstOrDefault(n => n != null && n.Kind == PeakFlowNodeKind.Condition && n.Metric == PeakFlowMetric.QuantifierQualifierApexDifferenceMinutes);
            // An existing apex condition only gets a missing Unavailable link; no node is added.
            if (alignment != null)
            {
                if (string.IsNullOrWhiteSpace(alignment.Unavailable)) alignment.Unavailable = red.Id;
                return upgraded;
            }

            // The new condition goes after the 80%-width condition if present, else after the data
            // check, else after Start.
            var predecessor = upgraded.Nodes.FirstOrDefault(n => n != null && n.Kind == PeakFlowNodeKind.Condition && n.Metric == PeakFlowMetric.Width80PercentOfRange) ?? upgraded.Nodes.FirstOrDefault(n => n != null && n.Kind == PeakFlowNodeKind.Condition && n.Metric == PeakFlowMetric.NonZeroDataPointCount) ?? start;
            var success = predecessor.Yes;
            foreach (var node in upgraded.Nodes.Where(n => n != null && n != predecessor && n.X >= predecessor.X + 100)) node.X = Math.Min(19000, node.X + 200);
            // A group without a qualifier scores 0 in PeakApexComparison, which passes this
            // LessOrEqual 0.05 test.
            var condition = new PeakFlowNode { Id = UniqueId(upgraded.Nodes, "APEX"), Label = "Quantifier / Qualifier apex", Kind = PeakFlowNodeKind.Condition, Metric = PeakFlowMetric.QuantifierQualifierApexDifferenceMinutes, Comparison = PeakFlowComparison.LessOrEqual, Threshold = 0.05, Yes = success, No = red.Id, Unavailable = red.Id, Comment = "Maximum apex RT difference in the transition group (min). No Qualifier: not applicable/pass.", X = Math.Min(19000, predecessor.X + 200), Y = predecessor.Y };
            upgraded.Nodes.Add(condition);
            // Rewires predecessor → apex → predecessor's former Yes target.
            predecessor.Yes = condition.Id;
            return upgraded;
        }

        private static string UniqueId(IEnumerable<PeakFlowNode> nodes, string preferred)
        {
            // Comparison is ordinal and case-sensitive. Example: with RED and RED2 present, the
            // loop returns RED3.
            var existing = new HashSet<string>((nodes ?? Enumerable.Empty<PeakFlowNode>()).Where(n => n != null).Select(n => n.Id), StringComparer.Ordinal);
            if (!existing.Contains(preferred)) return preferred;
            int index = 2;
            while (existing.Contains(preferred + index.ToString())) index++;
            return preferred + index.ToString();
        }

        // Writes through a temporary file so a failed write cannot leave a
        // truncated XML file in place of the existing one.
        public static void Write(string path, PeakJudgementFlow flow)
        {
            // Builds an evaluator before any file is touched, so a flow its constructor throws on
            // writes nothing.
            new PeakJudgementEvaluator(flow);
            // The temporary file sits beside the target; the "N" format gives 32 hex digits, and
            // CreateNew fails rather than reuse an existing name.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    new XmlSerializer(typeof(PeakJudgementFlow)).Serialize(stream, flow);
                    // Flush(true) also flushes operating-system buffers to disk before the file is
                    // swapped in.
                    stream.Flush(true);
                }
                // File.Replace keeps the previous file as .bak, overwriting an older .bak.
                if (File.Exists(path)) File.Replace(temp, path, path + ".bak");
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        public static void SaveAndActivate(PeakJudgementFlow flow)
        {
            // Copies the flow so the caller's later edits cannot change the active one, and builds
            // the evaluator before taking the lock.
            var clone = flow.Copy(); var newEvaluator = new PeakJudgementEvaluator(clone);
            // Writing inside the lock serializes concurrent saves; if Write throws, the in-memory
            // flow and evaluator stay as they were.
            lock (Gate) { Write(FilePath, clone); current = clone; evaluator = newEvaluator; LoadWarning = null; }
        }
    }

    public static class PeakSignalToNoise
    {
        // Returned when the estimated noise is zero but the peak rises above
        // the baseline.
        public const double ZeroNoiseSignalToNoise = 1.0e6;

        // Estimate the baseline from points immediately outside the selected
        // range (±2 range widths). If that outer context is sparse, use all
        // off-peak traced points.
        public static double Calculate(Arction.Wpf.Charting.SeriesPoint[] points, double from, double to)
        {
            // Returns NaN for null points or a range that is non-finite, empty or reversed.
            if (points == null || !PeakJudgementFlow.Finite(from) || !PeakJudgementFlow.Finite(to) || to <= from) return double.NaN;
            double range = Math.Max(to - from, 1e-9);
            double signal = double.NegativeInfinity;
            var outer = new List<double>(); var fallback = new List<double>();
            foreach (Arction.Wpf.Charting.SeriesPoint p in points)
            {
                if (!PeakJudgementFlow.Finite(p.X) || !PeakJudgementFlow.Finite(p.Y)) continue;
                // Signal is the highest Y inside the inclusive range. Every point outside goes to
                // fallback; those within two range widths go to outer as well, so from 5 to 6 the
                // outer window is 3..8.
                if (p.X >= from && p.X <= to) signal = Math.Max(signal, p.Y); else { fallback.Add(p.Y); if (p.X >= from - 2 * range && p.X <= to + 2 * range) outer.Add(p.Y); }
            }
            // At least 6 outer points are needed before the local window is trusted.
            var baselinePoints = outer.Count >= 6 ? outer : fallback;
            if (double.IsNegativeInfinity(signal) || baselinePoints.Count == 0) return double.NaN;
            baselinePoints.Sort();
            double baseline = Percentile(baselinePoints, 0.5);
            var deviations = baselinePoints.Select(y => Math.Abs(y - baseline)).OrderBy(y => y).ToList();
            // Noise is the median absolute deviation from the median baseline, scaled by 1.4826 to
            // match a normal standard deviation.
            double sigma = 1.4826 * Percentile(deviations, 0.5);
            // When over half the points equal the baseline, MAD is zero. The fallback uses the
            // 10th to 90th percentile span, about 2.563 sigma for normal data: for
            // [0,0,0,0,0,5,10], P90 is 7 and P10 is 0, giving sigma ≈ 2.73.
            if (sigma <= 1e-12) sigma = (Percentile(baselinePoints, 0.9) - Percentile(baselinePoints, 0.1)) / 2.563;
            double height = signal - baseline;
            // A completely flat baseline yields the fixed constant for a positive height and NaN
            // otherwise.
            if (sigma <= 1e-12) return height > 0 ? ZeroNoiseSignalToNoise : double.NaN;
            return height / sigma;
        }

        private static double Percentile(List<double> sorted, double fraction)
        {
            // Interpolates linearly between neighbouring ranks and needs a sorted, non-empty list;
            // with 4 values and 0.5, rank 1.5 averages the second and third values.
            double rank = (sorted.Count - 1) * fraction; int lo = (int)Math.Floor(rank), hi = (int)Math.Ceiling(rank); return sorted[lo] + (sorted[hi] - sorted[lo]) * (rank - lo);
        }
    }

    public static class PeakDataAvailability
    {
        /// <summary>
        /// Counts finite points inside the inclusive range whose Y is not zero, negatives included;
        /// invalid input returns 0, the same as no data.
        /// </summary>
        public static int CountNonZeroPoints(Arction.Wpf.Charting.SeriesPoint[] points, double from, double to)
        {
            if (points == null || !PeakJudgementFlow.Finite(from) || !PeakJudgementFlow.Finite(to) || to <= from) return 0;
            int count = 0;
            foreach (var p in points)
                if (PeakJudgementFlow.Finite(p.X) && PeakJudgementFlow.Finite(p.Y) && p.X >= from && p.X <= to && p.Y != 0) count++;
            return count;
        }
    }

    public static class PeakApexComparison
    {
        /// <summary>
        /// Returns 0 without sample data or without any qualifier that is still counted, and NaN
        /// without a non-qualifier member or when any apex RT is not finite. Otherwise it returns
        /// the largest quantifier–qualifier gap: RTs 5.00, 5.02 and 4.97 give 0.03.
        /// </summary>
        public static double Calculate(CompoundData target, AreaData targetArea, int areaIndex)
        {
            if (target == null || target.OwnerSample == null || target.OwnerSample.Data == null) return 0;
            var members = PeakJudgementCalculationScope.GetGroupMembers(target.OwnerSample, target);
            // The unsaved targetArea overrides stored areas only for the target itself.
            var qualifiers = members.Where(data => TransitionSettings.IsQualifier(TransitionSettings.EffectiveRole(data))
                && !IsIgnoredQualifier(data, data == target ? targetArea : null, areaIndex)).ToList();
            if (qualifiers.Count == 0) return 0;
            // The first non-qualifier in member order is treated as the quantifier.
            var quantifier = members.FirstOrDefault(data => !TransitionSettings.IsQualifier(TransitionSettings.EffectiveRole(data)));
            if (quantifier == null) return double.NaN; // Never select a qualifier as the Quantifier.
            double quantifierRT = GetApexRt(quantifier, target, targetArea, areaIndex);
            if (!PeakJudgementFlow.Finite(quantifierRT)) return double.NaN;
            double maxDifference = 0;
            foreach (var qualifier in qualifiers)
            {
                double qualifierRT = GetApexRt(qualifier, target, targetArea, areaIndex);
                // One unreadable qualifier apex makes the whole result NaN.
                if (!PeakJudgementFlow.Finite(qualifierRT)) return double.NaN;
                maxDifference = Math.Max(maxDifference, Math.Abs(quantifierRT - qualifierRT));
            }
            return maxDifference;
        }

        internal static bool IsIgnoredQualifier(CompoundData data, AreaData overrideArea, int areaIndex)
        {
            if (data == null) return false;
            var area = overrideArea;
            if (area == null && data.Areas != null && areaIndex >= 0 && areaIndex < data.Areas.Count) area = data.Areas[areaIndex];
            if (area == null)
            {
                if (areaIndex != 0) return false;
                area = new AreaData
                {
                    TimeFrom = data.TimeFrom, TimeTo = data.TimeTo, RT = data.RT,
                    Integral = data.Integral, Maxvalue = data.Maxvalue,
                    Peak_Width = data.Peak_Width, RT_From = data.RT_From,
                    RT_To = data.RT_To, Ja = data.Ja,
                    Intensity_threshold = data.Intensity_threshold
                };
            }
            // A TimeTo at or below about 1e-10 means no range was set; such a qualifier is ignored
            // only when Ja is "4".
            if (area.TimeTo <= 1.0000000000000002e-10) return area.Ja == "4";
            if (CompoundData.IsPeakUnselected(area)) return true;
            // The range is shifted by the compound's Alignment and swapped if reversed; a range
            // with no non-zero points is ignored.
            double from = area.TimeFrom - data.Alignment, to = area.TimeTo - data.Alignment;
            if (from > to) { var swap = from; from = to; to = swap; }
            return PeakJudgementCalculationScope.GetMetrics(data.SeriesPoints, from, to).NonZeroCount == 0;
        }

        private static double GetApexRt(CompoundData data, CompoundData target, AreaData targetArea, int areaIndex)
        {
            var area = data == target ? targetArea : null;
            if (area == null && data.Areas != null && areaIndex >= 0 && areaIndex < data.Areas.Count) area = data.Areas[areaIndex];
            // An area counts only with TimeTo above TimeFrom and a finite RT; index 0 then falls
            // back to the compound's own range and RT, and anything else gives NaN.
            if (area != null && area.TimeTo > area.TimeFrom && PeakJudgementFlow.Finite(area.RT)) return area.RT;
            if (areaIndex == 0 && data.TimeTo > data.TimeFrom && PeakJudgementFlow.Finite(data.RT)) return data.RT;
            return double.NaN;
        }
    }
}
