/*
 * Defines a peak-judgement flow as a small graph of Start, Condition and Result nodes, checks that
 * it can be run, and walks it to turn peak measurements into a result code. PeakJudgementFlow
 * holds the nodes and a version number. Its Validate method rejects bad IDs, missing branch
 * targets, cycles and unreachable nodes, and features the version does not allow.
 * PeakJudgementEvaluator runs Validate once, keeps its own ID-keyed copies of the nodes, and then
 * walks from the Start node. At each condition it reads a metric value, compares it with the
 * threshold, and follows the Yes, No or Unavailable branch until it reaches a Result. The Result's
 * color becomes a code string, and a red Result also gets a reason built from the last condition
 * visited.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// A user-defined directed graph used to convert S/N into peak-judgement codes.
    /// </summary>
    [XmlRoot("PeakJudgementFlow")]
    public sealed class PeakJudgementFlow
    {
        /// <summary>Version 5 flows stay v5 (no calibration condition/Black result). Version 6 allows CalculatedConcentration condition. Version 7 allows IsCalibrationSample condition and Black result.</summary>
        public int Version { get; set; } = 5;
        /// <summary>
        /// Entries may be null or carry bad values after XML deserialization, so Validate checks
        /// each one rather than relying on how it was built.
        /// </summary>
        public List<PeakFlowNode> Nodes { get; set; } = new List<PeakFlowNode>();

        /// <summary>
        /// Null entries stay null, because each node is copied through n?.Copy(), so a copy of an
        /// invalid flow fails validation in the same way.
        /// </summary>
        public PeakJudgementFlow Copy()
        {
            return new PeakJudgementFlow
            {
                Version = Version,
                Nodes = Nodes.Select(n => n?.Copy()).ToList()
            };
        }

        /// <summary>
        /// Version keeps its default of 5. Traced with no data points, DATA sees 0 &gt;= 1 fail and
        /// takes No to GRAY, and a Gray result maps to code "4".
        /// </summary>
        public static PeakJudgementFlow CreateDefault()
        {
            return new PeakJudgementFlow
            {
                Nodes = new List<PeakFlowNode>
                {
                    new PeakFlowNode { Id="START", Label="Quantified peak", Kind=PeakFlowNodeKind.Start, Yes="DATA", X=25, Y=110 },
                    new PeakFlowNode { Id="DATA", Label="Data in selected range", Kind=PeakFlowNodeKind.Condition, Metric=PeakFlowMetric.NonZeroDataPointCount, Comparison=PeakFlowComparison.GreaterOrEqual, Threshold=1, Yes="WIDTH80", No="GRAY", Unavailable="GRAY", Comment="At least one finite, non-zero Intensity point", X=350, Y=110 },
                    new PeakFlowNode { Id="WIDTH80", Label="80%-height width", Kind=PeakFlowNodeKind.Condition, Metric=PeakFlowMetric.Width80PercentOfRange, Comparison=PeakFlowComparison.LessOrEqual, Threshold=90, Yes="APEX", No="RED", Unavailable="RED", Comment="Percent of selected integration range", X=675, Y=110 },
                    new PeakFlowNode { Id="APEX", Label="Quantifier / Qualifier apex", Kind=PeakFlowNodeKind.Condition, Metric=PeakFlowMetric.QuantifierQualifierApexDifferenceMinutes, Comparison=PeakFlowComparison.LessOrEqual, Threshold=0.05, Yes="SN10", No="RED", Unavailable="RED", Comment="Maximum apex RT difference in minutes; not applicable when no Qualifier exists", X=1000, Y=110 },
                    new PeakFlowNode { Id="SN10", Label="High S/N", Kind=PeakFlowNodeKind.Condition, Metric=PeakFlowMetric.SignalToNoise, Threshold=10, Yes="GREEN", No="SN3", Unavailable="RED", X=1325, Y=110 },
                    new PeakFlowNode { Id="GREEN", Label="Accepted", Kind=PeakFlowNodeKind.Result, Color=PeakFlowColor.Green, X=1650, Y=10 },
                    new PeakFlowNode { Id="SN3", Label="Low S/N", Kind=PeakFlowNodeKind.Condition, Metric=PeakFlowMetric.SignalToNoise, Threshold=3, Yes="YELLOW", No="RED", Unavailable="RED", X=1650, Y=210 },
                    new PeakFlowNode { Id="YELLOW", Label="Review", Kind=PeakFlowNodeKind.Result, Color=PeakFlowColor.Yellow, X=1975, Y=110 },
                    new PeakFlowNode { Id="RED", Label="Rejected", Kind=PeakFlowNodeKind.Result, Color=PeakFlowColor.Red, X=1975, Y=285 },
                    new PeakFlowNode { Id="GRAY", Label="No data / all Intensity zero", Kind=PeakFlowNodeKind.Result, Color=PeakFlowColor.Gray, X=675, Y=400 }
                }
            };
        }

        /// <summary>
        /// Returns a list of user-facing validation errors if the graph is not
        /// executable. Every reachable non-result node must have its branches,
        /// referenced nodes must exist and no cycle is allowed.
        /// </summary>
        public List<string> Validate()
        {
            // Messages collect so the user sees every problem at once, but some checks return
            // early because later steps depend on earlier ones passing.
            var errors = new List<string>();
            if (Version != 5 && Version != 6 && Version != 7) errors.Add("Unsupported flow version.");
            // Version 7 flows may hold 102 nodes and versions 5 and 6 may hold 100; the early
            // return means an empty or null list never reaches the ID loop.
            int maxNodes = Version == 7 ? 102 : 100;
            if (Nodes == null || Nodes.Count == 0 || Nodes.Count > maxNodes) { errors.Add("A flow must contain 1 to " + maxNodes + " nodes."); return errors; }
            var byId = new Dictionary<string, PeakFlowNode>(StringComparer.Ordinal);
            foreach (var n in Nodes)
            {
                // Bad entries are skipped and never enter byId, so the Start count and target
                // checks below ignore them. n.Id != n.Id.Trim() rejects an ID such as " A".
                if (n == null || string.IsNullOrWhiteSpace(n.Id) || n.Id.Length > 64 || n.Id != n.Id.Trim()) { errors.Add("Every node needs a unique ID (1 to 64 characters, no leading/trailing spaces)."); continue; }
                // The first node with a given ID is kept; each later duplicate only adds an error.
                if (byId.ContainsKey(n.Id)) { errors.Add("Duplicate ID: " + n.Id); continue; }
                byId[n.Id] = n;
                // Enum fields can hold undefined numbers, for example from XML, so each one is
                // checked against the declared members.
                if (!Enum.IsDefined(typeof(PeakFlowNodeKind), n.Kind) || !Enum.IsDefined(typeof(PeakFlowMetric), n.Metric) || !Enum.IsDefined(typeof(PeakFlowComparison), n.Comparison) || !Enum.IsDefined(typeof(PeakFlowColor), n.Color)) errors.Add(n.Id + ": invalid node type, metric, comparison or color.");
                // Newer metrics and the Black color are version-gated. A version 5 flow that uses
                // any of them fails here instead of being upgraded silently.
                if (n.Kind == PeakFlowNodeKind.Condition && n.Metric == PeakFlowMetric.CalculatedConcentration && Version < 6)
                    errors.Add(n.Id + ": calculated concentration requires flow version 6.");
                if (n.Kind == PeakFlowNodeKind.Condition && n.Metric == PeakFlowMetric.IsCalibrationSample && Version < 7)
                    errors.Add(n.Id + ": CC sample condition requires flow version 7.");
                if (n.Kind == PeakFlowNodeKind.Result && n.Color == PeakFlowColor.Black && Version < 7)
                    errors.Add(n.Id + ": Black result requires flow version 7.");
                // Layout coordinates must be finite and lie within 0..20000 on both axes.
                if (!Finite(n.X) || !Finite(n.Y) || n.X < 0 || n.Y < 0 || n.X > 20000 || n.Y > 20000) errors.Add(n.Id + ": position must be between 0 and 20000.");
                // Only Condition nodes use Threshold, so a NaN or negative threshold on Start or
                // Result nodes is not reported.
                if (n.Kind == PeakFlowNodeKind.Condition && (!Finite(n.Threshold) || n.Threshold < 0)) errors.Add(n.Id + ": condition threshold must be a finite, non-negative number.");
                if ((n.Label?.Length ?? 0) > 200 || (n.Comment?.Length ?? 0) > 1000) errors.Add(n.Id + ": label or comment is too long.");
            }
            var starts = byId.Values.Where(n => n.Kind == PeakFlowNodeKind.Start).ToList();
            // starts[0] is used in the walk below, so this must pass before the cycle check runs.
            if (starts.Count != 1) errors.Add("Exactly one Start node is required.");
            // Every target that Targets yields must name an existing node; a null target is shown
            // as "(empty)".
            foreach (var n in byId.Values)
                foreach (var t in Targets(n).Where(t => string.IsNullOrWhiteSpace(t) || !byId.ContainsKey(t)))
                    errors.Add(n.Id + ": missing branch target " + (t ?? "(empty)") + ".");
            // Returning here guarantees that byId[id] lookups in visit cannot fail and that there
            // is exactly one start.
            if (errors.Count > 0) return errors;
            // This is a depth-first search. visiting holds the nodes on the current branch, so
            // meeting one of them again means a cycle, while visited holds finished nodes so
            // shared sub-branches are walked only once.
            var visiting = new HashSet<string>(); var visited = new HashSet<string>();
            Action<string> visit = null;
            visit = id =>
            {
                // The search keeps going after a cycle is found, so several cycles can each be
                // reported.
                if (visiting.Contains(id)) { errors.Add("Cycle detected at " + id + ". Every branch must end in a result."); return; }
                if (visited.Contains(id)) return;
                visiting.Add(id);
                foreach (var t in Targets(byId[id])) visit(t);
                visiting.Remove(id); visited.Add(id);
            };
            // Recursion depth is limited by the node cap of at most 102.
            visit(starts[0].Id);
            // Any node the walk from Start never reached is reported, including unused Result
            // nodes.
            foreach (var unreachable in byId.Values.Where(n => !visited.Contains(n.Id))) errors.Add("Unreachable node: " + unreachable.Id + ". Connect or delete it.");
            return errors;
        }

        internal static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        /// <summary>
        /// A Result yields no targets, a Start yields only Yes, and a Condition yields Yes, No and
        /// Unavailable in that order.
        /// </summary>
        internal static IEnumerable<string> Targets(PeakFlowNode n) { if (n.Kind != PeakFlowNodeKind.Result) yield return n.Yes; if (n.Kind == PeakFlowNodeKind.Condition) yield return n.No; if (n.Kind == PeakFlowNodeKind.Condition) yield return n.Unavailable; }
    }

    /// <summary>Evaluation outcome: the code and, when the red branch occurred, the reason that caused it.</summary>
    public sealed class PeakJudgementResult
    {
        /// <summary>
        /// A null code becomes "4" and a null reason becomes "", so callers never see null.
        /// </summary>
        public PeakJudgementResult(string code, string reason = null)
        {
            Code = code ?? "4";
            Reason = reason ?? "";
        }

        /// <summary>Result code string: "1" red, "2" yellow, "3" green, "4" no judgement, "5" black.</summary>
        public string Code { get; private set; }

        /// <summary>Human-readable detail; non-empty only when Code is "1" (red).</summary>
        public string Reason { get; private set; }
    }

    /// <summary>A validated, immutable evaluator of a peak-judgement flow.</summary>
    public sealed class PeakJudgementEvaluator
    {
        /// <summary>
        /// The map holds Copy() results keyed by ID, not the caller's node objects, so edits made
        /// to the flow after construction are not seen here.
        /// </summary>
        private readonly Dictionary<string, PeakFlowNode> nodes;
        private readonly string start;
        /// <summary>
        /// These flags are worked out once in the constructor and report whether any Condition uses
        /// the matching metric.
        /// </summary>
        internal bool UsesApexComparison { get; private set; }
        internal bool UsesConcentration { get; private set; }
        internal bool UsesCalibrationSample { get; private set; }
        public PeakJudgementEvaluator(PeakJudgementFlow flow)
        {
            // Every validation message is joined into a single ArgumentException.
            var errors = flow.Validate(); if (errors.Count > 0) throw new ArgumentException(string.Join(Environment.NewLine, errors));
            // ToDictionary cannot meet duplicate or null IDs here, because Validate has already
            // rejected them.
            nodes = flow.Nodes.ToDictionary(n => n.Id, n => n.Copy(), StringComparer.Ordinal);
            // Single() cannot throw here, because Validate required exactly one Start node.
            start = nodes.Values.Single(n => n.Kind == PeakFlowNodeKind.Start).Id;
            UsesApexComparison = nodes.Values.Any(n => n.Kind == PeakFlowNodeKind.Condition && n.Metric == PeakFlowMetric.QuantifierQualifierApexDifferenceMinutes);
            UsesConcentration = nodes.Values.Any(n => n.Kind == PeakFlowNodeKind.Condition && n.Metric == PeakFlowMetric.CalculatedConcentration);
            UsesCalibrationSample = nodes.Values.Any(n => n.Kind == PeakFlowNodeKind.Condition && n.Metric == PeakFlowMetric.IsCalibrationSample);
        }

        /// <summary>
        /// The overloads fill in width 0, count 1 and apex 0. In the default flow these pass
        /// WIDTH80 (0 &lt;= 90), DATA (1 &gt;= 1) and APEX (0 &lt;= 0.05).
        /// </summary>
        public string Evaluate(double snr, IList<string> path = null) { return Evaluate(snr, 0.0, 1.0, 0.0, path); }
        public string Evaluate(double snr, double width80PercentOfRange, IList<string> path = null) { return Evaluate(snr, width80PercentOfRange, 1.0, 0.0, path); }
        public string Evaluate(double snr, double width80PercentOfRange, double nonZeroDataPointCount, IList<string> path = null) { return Evaluate(snr, width80PercentOfRange, nonZeroDataPointCount, 0.0, path); }
        public string Evaluate(double snr, double width80PercentOfRange, double nonZeroDataPointCount, double quantifierQualifierApexDifferenceMinutes, IList<string> path = null)
        {
            return EvaluateDetailed(snr, width80PercentOfRange, nonZeroDataPointCount, quantifierQualifierApexDifferenceMinutes, path).Code;
        }

        /// <summary>
        /// Same traversal as Evaluate(), additionally returning the reason when the
        /// red branch is taken.
        /// </summary>
        public PeakJudgementResult EvaluateDetailed(double snr, double width80PercentOfRange, double nonZeroDataPointCount, double quantifierQualifierApexDifferenceMinutes, IList<string> path = null)
        {
            // Here concentration is always NaN, so any CalculatedConcentration condition takes its
            // Unavailable branch. The CC-sample value is 0, meaning the sample is not a CC sample.
            double CalculatedConcentration() { return double.NaN; } double IsCalibrationSample() { return 0; }
            // Any metric not named in this mapping, including SignalToNoise, receives snr.
            return EvaluateDetailed(new Func<PeakFlowMetric, double>(metric => metric == PeakFlowMetric.CalculatedConcentration ? CalculatedConcentration() : (metric == PeakFlowMetric.IsCalibrationSample ? IsCalibrationSample() : (metric == PeakFlowMetric.NonZeroDataPointCount ? nonZeroDataPointCount : (metric == PeakFlowMetric.Width80PercentOfRange ? width80PercentOfRange : (metric == PeakFlowMetric.QuantifierQualifierApexDifferenceMinutes ? quantifierQualifierApexDifferenceMinutes : snr))))), path);
        }

        /// <summary>
        /// This is the core walk that every public evaluation reaches. metricValue supplies the
        /// value for each condition's metric, and path, if given, records each node ID visited, the
        /// final Result included.
        /// </summary>
        internal PeakJudgementResult EvaluateDetailed(Func<PeakFlowMetric, double> metricValue, IList<string> path = null)
        {
            if (metricValue == null) throw new ArgumentNullException("metricValue");
            // The last condition, its value and the branch taken are kept only to explain a red
            // result.
            string id = start; PeakFlowNode lastCondition = null; double lastValue = double.NaN; string lastResult = "";
            // A validated acyclic walk visits at most nodes.Count nodes, so this limit only guards
            // against an endless loop; if it runs out, the code is "4".
            for (int i = 0; i <= nodes.Count; i++)
            {
                var node = nodes[id]; if (path != null) path.Add(id);
                if (node.Kind == PeakFlowNodeKind.Result)
                {
                    // Gray, and any other color not listed, maps to "4", meaning no judgement.
                    string code = node.Color == PeakFlowColor.Green ? "3" : node.Color == PeakFlowColor.Yellow ? "2" : node.Color == PeakFlowColor.Red ? "1" : node.Color == PeakFlowColor.Black ? "5" : "4";
                    return new PeakJudgementResult(code, code == "1" ? BuildRedReason(lastCondition, lastValue, lastResult) : "");
                }
                // The Start node tests nothing and just moves to its Yes branch.
                if (node.Kind == PeakFlowNodeKind.Start) { id = node.Yes; continue; }
                double value = metricValue(node.Metric);
                lastCondition = node; lastValue = value;
                // A NaN or infinite value takes Unavailable, without any comparison, and is
                // recorded as "N/A".
                if (!PeakJudgementFlow.Finite(value)) { lastResult = "N/A"; id = node.Unavailable; continue; }
                // Any comparison other than GreaterOrEqual, Greater or LessOrEqual is treated as
                // Less. With a value and threshold of 10, GreaterOrEqual gives Yes and Greater
                // gives No.
                bool ok = node.Comparison == PeakFlowComparison.GreaterOrEqual ? value >= node.Threshold : (node.Comparison == PeakFlowComparison.Greater ? value > node.Threshold : (node.Comparison == PeakFlowComparison.LessOrEqual ? value <= node.Threshold : value < node.Threshold));
                lastResult = ok ? "Yes" : "No";
                id = ok ? node.Yes : node.No;
            }
            return new PeakJudgementResult("4", "");
        }

        /// <summary>
        /// Returns true only when the result depends solely on whether the sample is a CC sample.
        /// Every condition between Start and the Result must test IsCalibrationSample.
        /// </summary>
        internal bool TryEvaluateSampleClassification(bool isCalibrationSample, out PeakJudgementResult result)
        {
            // If the flow has no CC-sample condition, no result can be decided from the sample
            // type alone.
            result = null; if (!UsesCalibrationSample) return false;
            double value = isCalibrationSample ? 1.0 : 0.0; string id = start;
            for (int i = 0; i <= nodes.Count; i++)
            {
                var node = nodes[id];
                if (node.Kind == PeakFlowNodeKind.Result)
                {
                    // All other metrics are NaN, but the route just walked contains only CC-sample
                    // conditions. The full walk therefore follows the same route and also yields
                    // the red reason.
                    result = EvaluateDetailed(metric => metric == PeakFlowMetric.IsCalibrationSample ? value : double.NaN);
                    return true;
                }
                if (node.Kind == PeakFlowNodeKind.Start) { id = node.Yes; continue; }
                // Returns false as soon as any other metric is tested, because the outcome then
                // depends on peak data.
                if (node.Metric != PeakFlowMetric.IsCalibrationSample) return false;
                // The value is always 0 or 1, so it is never non-finite and the Unavailable branch
                // is never taken here.
                bool ok = node.Comparison == PeakFlowComparison.GreaterOrEqual ? value >= node.Threshold : (node.Comparison == PeakFlowComparison.Greater ? value > node.Threshold : (node.Comparison == PeakFlowComparison.LessOrEqual ? value <= node.Threshold : value < node.Threshold));
                id = ok ? node.Yes : node.No;
            }
            return false;
        }

        private static string BuildRedReason(PeakFlowNode condition, double value, string branch)
        {
            // condition is null when Start leads straight to a red Result.
            if (condition == null) return "Peak judgement was rejected.";
            string metric = MetricName(condition.Metric);
            if (branch == "N/A") return metric + " could not be calculated.";
            string comparison = condition.Comparison == PeakFlowComparison.GreaterOrEqual ? ">=" : (condition.Comparison == PeakFlowComparison.Greater ? ">" : (condition.Comparison == PeakFlowComparison.LessOrEqual ? "<=" : "<"));
            string actual = FormatMetricValue(condition.Metric, value);
            string required = FormatMetricValue(condition.Metric, condition.Threshold);
            // For S/N 2 against a threshold of 3 with GreaterOrEqual, the No branch gives "S/N was
            // 2; required >= 3.". When the Yes branch led to red, the message says the red branch
            // matched instead.
            return branch == "No"
                ? metric + " was " + actual + "; required " + comparison + " " + required + "."
                : metric + " was " + actual + "; the red branch matched " + comparison + " " + required + ".";
        }

        private static string MetricName(PeakFlowMetric metric)
        {
            // Names shown in red reasons; SignalToNoise, and any metric not listed, falls back to
            // "S/N".
            if (metric == PeakFlowMetric.Width80PercentOfRange) return "80%-height width";
            if (metric == PeakFlowMetric.NonZeroDataPointCount) return "Non-zero data points";
            if (metric == PeakFlowMetric.QuantifierQualifierApexDifferenceMinutes) return "Quantifier/Qualifier apex difference";
            if (metric == PeakFlowMetric.CalculatedConcentration) return "Calculated concentration (standard units)";
            if (metric == PeakFlowMetric.IsCalibrationSample) return "CC sample (1 = CC, 0 = other)";
            return "S/N";
        }

        private static string FormatMetricValue(PeakFlowMetric metric, double value)
        {
            // The format gives up to six decimals with trailing zeros dropped, using invariant
            // culture, so 90 prints as "90", 0.05 as "0.05" and 1/3 as "0.333333".
            string number = value.ToString("0.######", CultureInfo.InvariantCulture);
            // Only width, apex difference and concentration get units; S/N, counts and the CC flag
            // print as bare numbers.
            if (metric == PeakFlowMetric.Width80PercentOfRange) return number + "%";
            if (metric == PeakFlowMetric.QuantifierQualifierApexDifferenceMinutes) return number + " min";
            if (metric == PeakFlowMetric.CalculatedConcentration) return number + " (standard units)";
            return number;
        }
    }
}
