/*
 * Runs peak picking over chromatogram entries (CompoundData) in three ways: ONNX model predictions
 * and model range metadata, a fixed-window AutoPick, and a node graph (DemonstrationFlow) that
 * routes entries through conditions and actions. It also launches a trainer executable with --help
 * and captures its output within a timeout. The batch methods run their updates inside a
 * PeakJudgementCalculationScope. The flow method works in a fixed order: it copies and validates
 * the flow, filters entries by retention-time correction, and builds per-entry search ranges. It
 * then visits nodes in topological order, passing entries along Yes/No edges.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Arction.Wpf.Charting;
using System;
using System.IO.Ports;
using System.Windows.Media;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Xml.Linq;
using System.Web.Script.Serialization;
using System.Windows.Controls.Primitives;
using System.Security.RightsManagement;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using System.Text;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System.Data;
using SpreadsheetGear;
using System.Collections.Concurrent;
using System.Collections;
using System.Diagnostics;  // Stopwatch を使うために必要
using System.Threading;
using System.Reflection.Emit;
using System.Diagnostics.Eventing.Reader;
using System.Diagnostics.Contracts;
using System.Windows.Forms;
using System.Windows.Controls.Ribbon;
using System.Windows.Documents;
using System.Data.OleDb;
using System.Windows.Media.Media3D;
using System.Security.Policy;
using System.Web.UI.WebControls;
using Window = System.Windows.Window;
using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;
using WpfApplication = System.Windows.Application;
using System.Net.Http;
using System.Windows.Threading;
using System.Security.Cryptography;
using System.Globalization;
using System.Windows.Controls.Ribbon.Primitives;
using Brushes = System.Windows.Media.Brushes;
using Point = Arction.Wpf.Charting.SeriesPoint;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Window2.xaml の相互作用ロジック
    /// </summary>
    public partial class Window2 : Window
    {
        /// <summary>
        /// Starts the trainer with --help, collects stdout and stderr through async handlers, and
        /// waits within one overall time budget. It first waits for the process to exit, then for
        /// both streams to report end of stream. It returns the combined text. It throws when the
        /// timeout is outside 1..15000 ms, when the process does not start, when either wait runs
        /// out of time, or when the exit code is non-zero, and the thrown message includes the
        /// captured output.
        /// </summary>
        private static string ProbeAiTrainerHelp(string trainerPath, int timeoutMilliseconds)
        {
            if (timeoutMilliseconds < 1 || timeoutMilliseconds > 15000) throw new ArgumentOutOfRangeException(nameof(timeoutMilliseconds));
            // Serves as both the lock around the builders and flags and the Monitor condition
            // object; the handlers call PulseAll so the waiting thread re-checks the completion
            // flags.
            var probeGate = new object();
            var stdout = new StringBuilder();
            var stderr = new StringBuilder();
            bool stdoutComplete = false, stderrComplete = false;
            bool stdoutTruncated = false, stderrTruncated = false;
            var startInfo = new ProcessStartInfo
            {
                FileName = trainerPath,
                Arguments = "--help",
                WorkingDirectory = Path.GetDirectoryName(trainerPath),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = new UTF8Encoding(false),
                StandardErrorEncoding = new UTF8Encoding(false)
            };
            using (var process = new Process { StartInfo = startInfo })
            {
                process.OutputDataReceived += (sender, args) =>
                {
                    lock (probeGate)
                    {
                        // A null Data value marks the end of the redirected stream, so it sets the
                        // completion flag instead of appending text.
                        if (args.Data == null) stdoutComplete = true;
                        else AppendTrainerProbeOutput(stdout, args.Data, 16 * 1024, ref stdoutTruncated);
                        Monitor.PulseAll(probeGate);
                    }
                };
                process.ErrorDataReceived += (sender, args) =>
                {
                    lock (probeGate)
                    {
                        if (args.Data == null) stderrComplete = true;
                        else AppendTrainerProbeOutput(stderr, args.Data, 16 * 1024, ref stderrTruncated);
                        Monitor.PulseAll(probeGate);
                    }
                };
                var started = false;
                // The stopwatch starts before Start, so the time spent starting the process counts
                // against the same budget as the waits.
                var timer = Stopwatch.StartNew();
                try
                {
                    started = process.Start();
                    if (!started) throw new InvalidOperationException("The Trainer help process could not start.");
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    // Subtracts the time already used from the budget but never waits less than 1
                    // ms; for example, with a 5000 ms timeout and a 5200 ms start, the wait is
                    // still 1 ms.
                    int waitDurationMilliseconds = Math.Max(1, timeoutMilliseconds - (int)timer.ElapsedMilliseconds);
                    // WaitForExit with a timeout can return before the async handlers have
                    // received all output, so the loop below still waits for both end-of-stream
                    // markers.
                    if (!process.WaitForExit(waitDurationMilliseconds))
                        throw new InvalidOperationException("The Trainer --help check timed out.");
                    lock (probeGate)
                    {
                        // Monitor.Wait may return on any pulse from either handler or on timeout,
                        // so the loop re-checks both flags and recalculates the remaining time on
                        // each pass.
                        while (!stdoutComplete || !stderrComplete)
                        {
                            int remainingDurationMilliseconds = timeoutMilliseconds - (int)timer.ElapsedMilliseconds;
                            if (remainingDurationMilliseconds <= 0)
                                throw new InvalidOperationException("The Trainer --help output did not close before the timeout.");
                            Monitor.Wait(probeGate, remainingDurationMilliseconds);
                        }
                        // Built while holding the lock, so no handler can append to the builders
                        // while the text is read.
                        var details = "stdout:\n" + stdout + (stdoutTruncated ? "\n[stdout truncated]" : "") + "\nstderr:\n" + stderr + (stderrTruncated ? "\n[stderr truncated]" : "");
                        if (process.ExitCode != 0)
                            throw new InvalidOperationException("The Trainer --help check failed with exit code " + process.ExitCode.ToString(CultureInfo.InvariantCulture) + ".\n" + details);
                        return details;
                    }
                }
                finally
                {
                    // Runs only for a started process. If it is still running, for example after a
                    // timeout, it is killed and given 1.5 s to exit. Exceptions for an already
                    // exited or unkillable process are ignored, and the async reads are cancelled
                    // afterwards.
                    if (started)
                    {
                        try
                        {
                            if (!process.HasExited)
                            {
                                process.Kill();
                                process.WaitForExit(1500);
                            }
                        }
                        catch (InvalidOperationException)
                        {
                        }
                        catch (System.ComponentModel.Win32Exception)
                        {
                        }
                        try { process.CancelOutputRead(); } catch (InvalidOperationException) { }
                        try { process.CancelErrorRead(); } catch (InvalidOperationException) { }
                    }
                }
            }
        }

        /// <summary>
        /// Appends one output line, with a trailing newline, while keeping the builder at or below
        /// limit characters. Once the cap is reached it sets truncated. Example with limit 16384
        /// and 16380 characters already stored: a 10-character line adds only 4 characters and sets
        /// the flag. A 3-character line fits and reaches 16383, then the newline brings it to
        /// 16384. After that, any line, even an empty one, adds nothing and sets the flag.
        /// </summary>
        private static void AppendTrainerProbeOutput(StringBuilder text, string line, int limit, ref bool truncated)
        {
            int remaining = limit - text.Length;
            if (line.Length >= remaining)
            {
                if (remaining > 0) text.Append(line, 0, remaining);
                truncated = true;
                return;
            }
            text.Append(line);
            remaining = limit - text.Length;
            if (remaining > 0) text.Append('\n');
            else truncated = true;
        }

        /// <summary>
        /// Keeps a rolling tail of recent lines. When the text grows past 6000 characters, the
        /// oldest part is removed so that the last 4000 remain; for example, 6100 characters lose
        /// the first 2100. The gap between the two limits means trimming happens only about once
        /// every 2000 new characters.
        /// </summary>
        private static void AppendTrainingTail(StringBuilder tail, string line)
        {
            tail.AppendLine(line);
            if (tail.Length > 6000) tail.Remove(0, tail.Length - 4000);
        }

        /// <summary>
        /// Updates the AutoPick button state, the AutoPick range display and the AI button state,
        /// in that order.
        /// </summary>
        internal void RefreshSupportPickAvailability()
        {
            RefreshAutoPickButtonAvailability();
            RefreshAutoPickRangeDisplay();
            RefreshAiButtonAvailability();
        }

        /// <summary>
        /// Picks peaks with ONNX models for the given entries. The AI pass runs first, and the
        /// metadata pass then handles only the entries the AI pass did not resolve. Both share one
        /// analyzed set. It throws unless every target ends with detected areas, and otherwise
        /// returns the number of targets analyzed.
        /// </summary>
        internal static int ApplyPreferredPickForSupport(
            List<CompoundData> targets, string mode, IProgress<string> progress,
            string threshold, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // Reloads settings on every call, so the enable flags and the model folder reflect the
            // current configuration.
            AppConfig.Load();
            // The mode and the configuration must both allow a pass; for example, mode "ai_meta"
            // with only MetaPick enabled runs only the metadata pass.
            bool enableAi = (mode == "ai" || mode == "ai_meta") && AppConfig.GetAiPickEnabled();
            bool enableMeta = (mode == "meta" || mode == "ai_meta") && AppConfig.GetMetaPickEnabled();
            if (!enableAi && !enableMeta)
                throw new InvalidOperationException("AI/MetaPick is not enabled in the settings.");
            string onnxDir = AppConfig.GetAiOnnxDirectory();
            if (!Directory.Exists(onnxDir))
                throw new DirectoryNotFoundException("The ONNX model folder does not exist.");
            string[] modelFiles = Directory.GetFiles(onnxDir, "unet1d_*.onnx", SearchOption.TopDirectoryOnly);
            if (modelFiles.Length == 0)
                throw new FileNotFoundException("No ONNX models were found.");

            // The retention-time correction is built only for the metadata pass and is null
            // otherwise; it is used only inside the enableMeta branch below.
            RetentionTimeCorrectionContext rtCorrection = enableMeta
                ? CreateRetentionTimeCorrection(targets, progress, token)
                : null;
            HashSet<CompoundData> analyzed = new HashSet<CompoundData>();
            using (PeakJudgementCalculationScope.Begin())
            {
            // The AI pass adds the entries it resolves to analyzed, which keeps the metadata pass
            // from processing them again.
            if (enableAi) ApplyOnnxPredictionsCore(targets, modelFiles, progress, false, threshold, token, analyzed);

            if (enableMeta)
            {
                foreach (string modelPath in modelFiles)
                {
                    token.ThrowIfCancellationRequested();
                    // Takes the compound part of the model file name after the prefix; for
                    // example, "unet1d_Caffeine.onnx" gives "Caffeine", which is then matched
                    // against the loaded compound names.
                    string compoundForFile = Path.GetFileNameWithoutExtension(modelPath).Substring("unet1d_".Length);
                    List<string> toml = targets.Select(d => d.Compound.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    string name = FindMatchingCompoundName(compoundForFile, toml);
                    // Selects the entries whose name matches the model and that have not yet been
                    // analyzed; if there are none, the model file is never opened.
                    List<CompoundData> groupTargets = targets.Where(d => !analyzed.Contains(d)
                        && string.Equals(d.Compound.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (groupTargets.Count == 0) continue;
                    using (var session = new InferenceSession(modelPath))
                    {
                        var metadata = GetOnnxMetadata(session);
                        string rangeText;
                        string startText, endText;
                        double startValue, endValue;
                        // A model is used only if its metadata has a non-blank Range_Start_End
                        // value, or Start and End values that parse as numbers with End greater
                        // than Start.
                        bool hasRangeText = TryGetOnnxTextMetadata(metadata, "Range_Start_End", out rangeText) && !string.IsNullOrWhiteSpace(rangeText);
                        bool hasSeparateRange = TryGetOnnxTextMetadata(metadata, "Start", out startText)
                            && TryGetOnnxTextMetadata(metadata, "End", out endText)
                            && TryParseDoubleFlexible(startText, out startValue)
                            && TryParseDoubleFlexible(endText, out endValue)
                            && endValue > startValue;
                        if (!hasRangeText && !hasSeparateRange)
                            continue;
                        foreach (CompoundData data in groupTargets)
                        {
                            token.ThrowIfCancellationRequested();
                            double appliedAlignmentPenalty;
                            // Entries for which the correction cannot be applied are skipped,
                            // remain unanalyzed, and so add to the count in the final error.
                            if (!CanApplyRetentionTimeCorrection(data, rtCorrection, progress, out appliedAlignmentPenalty))
                                continue;
                            // Existing areas are cleared before the metadata range is applied. The
                            // entry counts as analyzed only if at least one area results, and then
                            // the main intensity threshold is applied to it.
                            data.ClearAreas(threshold, data.Area_value);
                            ApplyOnnxTextMetadata(data, metadata, true, rtCorrection.Enabled, appliedAlignmentPenalty);
                            if (data.Areas != null && data.Areas.Count > 0)
                            {
                                ApplyMainIntensityThresholdToAreas(data, threshold);
                                analyzed.Add(data);
                            }
                        }
                    }
                }
            }
            }
            // Any shortfall is an error; for example, 10 targets with 8 analyzed throws with a
            // count of 2, even though the 8 entries keep their new areas.
            if (analyzed.Count != targets.Count)
                throw new InvalidOperationException("Number of chromatograms with no compatible model or detected range: " + (targets.Count - analyzed.Count) + ".");
            return analyzed.Count;
        }

        /// <summary>
        /// Places a fixed-width window around the peak apex found in [from, to] for each entry. The
        /// range must be finite, start at zero or later, and be non-empty, and the width must be
        /// positive and finite. The threshold must parse as a non-negative finite number in
        /// invariant culture.
        /// </summary>
        internal static int ApplyAutoPickForSupport(List<CompoundData> targets, double from, double to, double width, string threshold, IProgress<string> progress, CancellationToken token)
        {
            if (double.IsNaN(from) || double.IsNaN(to) || double.IsNaN(width) || double.IsInfinity(from) || double.IsInfinity(to) || double.IsInfinity(width) || from < 0 || to <= from || width <= 0)
                throw new InvalidOperationException("Check the AutoPick retention-time range and width in Settings.");
            double thresholdValue;
            if (!double.TryParse(threshold, NumberStyles.Float, CultureInfo.InvariantCulture, out thresholdValue) || thresholdValue < 0 || double.IsInfinity(thresholdValue) || double.IsNaN(thresholdValue))
                throw new InvalidOperationException("Check the intensity threshold.");

            int updated = 0;
            using (PeakJudgementCalculationScope.Begin())
            {
                foreach (CompoundData data in targets)
                {
                    token.ThrowIfCancellationRequested();
                    // An entry with fewer than two points stops the whole batch with an exception;
                    // entries processed before it keep their updates.
                    if (data?.SeriesPoints == null || data.SeriesPoints.Length < 2)
                        throw new InvalidOperationException("No chromatogram data is available for AutoPick.");
                    double baseline = data.CalculateBaseline(from, to, data.Area_value);
                    // CalculateAll fills this 11-element buffer, but only element 0, the peak
                    // position, is read here. It stays 0 when the intensity check fails, which
                    // leads to the unselected branch.
                    double[] rates = new double[11];
                    if (data.PassesIntensityThreshold(from, to, thresholdValue, baseline))
                        data.CalculateAll(from, to, CompoundData.GetAreaCalculationThreshold(data.Area_value, baseline), rates, data.Area_value, baseline);
                    data.ClearAreas(threshold, data.Area_value);
                    if (rates[0] > 0)
                    {
                        double halfWidth = width / 2.0;
                        // The window is centred on the apex and clipped to the search range. For
                        // example, with from 1, to 5, width 0.4 and an apex at 1.1, the area is
                        // 1.0 to 1.3.
                        double validFrom = Math.Max(from, rates[0] - halfWidth);
                        double validTo = Math.Min(to, rates[0] + halfWidth);
                        if (validTo > validFrom)
                            data.AddArea(validFrom, validTo, threshold, data.Area_value);
                    }
                    else
                    {
                        // When no apex is found, the entry is marked unselected and its peak
                        // judgements are recalculated.
                        data.SetUnselectedPeakJudgement();
                        data.ReevaluatePeakJudgements();
                    }
                    // Each entry is counted whether or not a peak was found, so the return value
                    // equals the number of targets.
                    updated++;
                    if (progress != null) progress.Report("AutoPick " + updated + "/" + targets.Count + ": " + data.Compound.Name);
                }
            }
            return updated;
        }

        /// <summary>
        /// Runs the flow graph over the entries and returns how many distinct entries an action
        /// updated, together with a " + " list of the methods used. Entries removed by
        /// retention-time correction, and entries that only pass through condition, wait or end
        /// nodes, keep their existing peaks and are not counted.
        /// </summary>
        internal static Window2.DemonstrationPickResult ApplyDemonstrationFlow(List<CompoundData> targets, string[] modelFiles, string threshold, double? preferredRetentionTime, DemonstrationFlow flow, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // The rest of the method uses the result of Copy() instead of the passed instance, and
            // that result is validated before use.
            flow = flow?.Copy();
            DemonstrationFlowSettings.EnsureValid(flow);
            // A null list counts as empty, and null and duplicate entries are removed. Model paths
            // are limited to existing files and deduplicated without regard to case.
            targets = (targets ?? new List<CompoundData>()).Where(data => data != null).Distinct().ToList();
            modelFiles = (modelFiles ?? new string[0]).Where(path => !String.IsNullOrEmpty(path) && File.Exists(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            threshold = NormalizeThreshold(threshold);
            // Holds the full input list before correction filtering; consensus retention times and
            // reference-sample checks are computed from it.
            List<CompoundData> requestedTargets = targets;
            var rtProgress = new DemonstrationRtProgress();
            var rtCorrection = CreateRetentionTimeCorrection(targets, rtProgress, token);
            // Each entry's search range and rule are computed once here, using the correction
            // shift, and are looked up from this dictionary in every later step.
            var options = targets.ToDictionary(data => data, data => GetDemonstrationRangeOptions(data, flow, rtCorrection));
            HashSet<CompoundData> analyzed = new HashSet<CompoundData>();
            List<string> methods = new List<string>();

            if (rtCorrection.Enabled)
            {
                // Entries without a valid correction shift are dropped. Entries whose rule depends
                // on reference samples that lack a valid shift are dropped as well. Neither group
                // is changed.
                targets = targets.Where(data =>
                {
                    double correction;
                    return rtCorrection.TryGetShift(data, out correction);
                }).ToList();
                int skipped = requestedTargets.Count - targets.Count;
                methods.Add("RT correction: " + targets.Count + " valid traces, missing/invalid standards skipped " + skipped);
                methods.AddRange(rtProgress.Messages);
                HashSet<DemonstrationCompoundRule> unavailableReferences = UnavailableDemonstrationRtReferenceRules(requestedTargets, targets, options, rtCorrection);
                int unavailableReferenceTargets = targets.Count(
                    data => options[data].Rule != null && unavailableReferences.Contains(options[data].Rule));
                if (unavailableReferenceTargets > 0)
                {
                    targets = targets.Where(
                        data => options[data].Rule == null || !unavailableReferences.Contains(options[data].Rule)).ToList();
                    methods.Add("RT correction: required RT reference samples have missing/invalid internal standards; scope skipped "
                                + unavailableReferenceTargets + ". Existing peaks retained.");
                }
                // If correction leaves nothing to process, the method returns zero updates with
                // only the correction messages.
                if (targets.Count == 0)
                {
                    token.ThrowIfCancellationRequested();
                    return new Window2.DemonstrationPickResult { Updated = 0, Method = string.Join(" + ", methods) };
                }
            }
            if (flow.RequireMatchingRule && targets.Any(data => options[data].Rule == null))
                throw new InvalidOperationException("The Demonstration profile has no matching rule for one or more loaded samples/transitions. Import a matching profile or edit the compound rules first.");
            ValidateDemonstrationReferenceSamples(
                rtCorrection.Enabled ? ActiveDemonstrationReferenceTargets(requestedTargets, targets, options) : targets,
                options);
            // Each node gets an ordinal-keyed bucket of waiting entries, and all targets start in
            // the bucket of the start node. Single throws unless exactly one start node exists.
            Dictionary<string, List<CompoundData>> activeDataByNode = flow.Nodes.ToDictionary(node => node.Id, node => new List<CompoundData>(), StringComparer.Ordinal);
            activeDataByNode[flow.Nodes.Single(node => node.Kind == DemonstrationFlowNodeKind.Start).Id].AddRange(targets);
            double? consensusRetentionTime = preferredRetentionTime;
            bool consensusAvailable = consensusRetentionTime.HasValue && IsFinite(consensusRetentionTime.Value);
            var consensusRetentionTimesByScope = new Dictionary<string, double?>(StringComparer.Ordinal);
            using (PeakJudgementCalculationScope.BeginStableGroups(targets.Select(data => data.OwnerSample)))
            {
            // Topological order makes sure every node that feeds a node has already added its
            // entries to that node's bucket before the node runs.
            foreach (DemonstrationFlowNode node in flow.TopologicalOrder())
            {
                token.ThrowIfCancellationRequested();
                List<CompoundData> activeData = activeDataByNode[node.Id];
                // Entries that reach an end node stay in its bucket and receive no further
                // processing.
                if (activeData.Count == 0 || node.Kind == DemonstrationFlowNodeKind.End) continue;
                // A condition node sends each entry to its Yes or No node, then uses continue so
                // that the forwarding step at the end of the loop does not run for it.
                if (node.Kind == DemonstrationFlowNodeKind.Condition)
                {
                    foreach (CompoundData data in activeData)
                    {
                        token.ThrowIfCancellationRequested();
                        bool condition = EvaluateDemonstrationCondition(data, options[data], node, modelFiles);
                        activeDataByNode[condition ? node.Yes : node.No].Add(data);
                    }
                    continue;
                }
                if (node.Kind == DemonstrationFlowNodeKind.Action)
                {
                    switch (node.Action)
                    {
                        // Entries without a rule use one global consensus retention time, taken
                        // from preferredRetentionTime or computed once from all requested targets.
                        // Entries with a rule use a consensus for each rule scope, computed from
                        // the requested targets in that scope and cached. consensusAvailable is
                        // set even when the result is null, so the search does not repeat.
                        case DemonstrationFlowAction.ConsensusAutoPick:
                            if (!consensusAvailable && activeData.Any(data => options[data].Rule == null))
                            {
                                consensusRetentionTime = FindDemonstrationFlowConsensusRetentionTime(requestedTargets, flow, token, rtCorrection);
                                consensusAvailable = true;
                            }
                            foreach (CompoundData data in activeData)
                            {
                                token.ThrowIfCancellationRequested();
                                double nodeThreshold;
                                string finalThreshold = DemonstrationThreshold(data, threshold);
                                string finalAreaValue = CompoundData.NormalizeAreaValueForUse(data.Area_value);
                                double? candidateRetentionTime = consensusRetentionTime;
                                if (options[data].Rule != null)
                                {
                                    string consensusScope = DemonstrationConsensusScope(options[data].Rule);
                                    if (!consensusRetentionTimesByScope.TryGetValue(consensusScope, out candidateRetentionTime))
                                    {
                                        List<CompoundData> scopeTargets = requestedTargets.Where(
                                            member => options[member].Rule != null
                                                      && DemonstrationConsensusScope(options[member].Rule) == consensusScope).ToList();
                                        candidateRetentionTime = FindDemonstrationFlowConsensusRetentionTime(scopeTargets, flow, token, rtCorrection);
                                        consensusRetentionTimesByScope[consensusScope] = candidateRetentionTime;
                                    }
                                }
                                // Consensus times are shifted by each entry's own correction
                                // offset when correction is enabled.
                                if (candidateRetentionTime.HasValue && rtCorrection.Enabled)
                                    candidateRetentionTime = candidateRetentionTime.Value + options[data].RtCorrectionOffset;
                                bool found = TryFindDemonstrationFlowPeakRange(
                                    data, options[data], candidateRetentionTime, flow.ConsensusToleranceMinutes,
                                    out nodeThreshold, out double nodeTo);
                                // Existing areas are always cleared. A found range becomes the
                                // only area; otherwise the entry is marked unselected. Either way
                                // it counts as analyzed.
                                data.ClearAreas(finalThreshold, finalAreaValue);
                                if (found) data.AddArea(nodeThreshold, nodeTo, finalThreshold, finalAreaValue);
                                else data.SetUnselectedPeakJudgement();
                                analyzed.Add(data);
                            }
                            methods.Add("Consensus AutoPick"); break;
                        // Every active entry is first cleared and marked unselected, so entries
                        // that no model covers end with no peak.
                        case DemonstrationFlowAction.AiPick:
                            foreach (CompoundData data in activeData)
                            {
                                token.ThrowIfCancellationRequested();
                                data.ClearAreas(DemonstrationThreshold(data, threshold), CompoundData.NormalizeAreaValueForUse(data.Area_value));
                                data.SetUnselectedPeakJudgement();
                                analyzed.Add(data);
                            }
                            // ONNX runtime errors and IO errors are not rethrown; they are
                            // recorded only in the method text, which leaves the entries cleared.
                            try
                            {
                                ApplyOnnxPredictions(activeData, modelFiles, null, false, threshold, token);
                                methods.Add("AI Pick");
                            }
                            catch (Microsoft.ML.OnnxRuntime.OnnxRuntimeException)
                            {
                                methods.Add("AI unavailable (model error)");
                            }
                            catch (IOException)
                            {
                                methods.Add("AI unavailable (model file)");
                            }
                            // Entries that have a selected peak outside their search range after
                            // prediction are cleared and marked unselected again.
                            foreach (CompoundData data in activeData.Where(d => HasDemonstrationSelectedPeak(d) && !SelectedPeaksInDemonstrationRange(d, options[d])))
                            {
                                data.ClearAreas(DemonstrationThreshold(data, threshold), CompoundData.NormalizeAreaValueForUse(data.Area_value));
                                data.SetUnselectedPeakJudgement();
                            }
                            break;
                        case DemonstrationFlowAction.ApplyPeakJudgement:
                            var judgement = PeakJudgementSettings.Current;
                            // Captures the state of the whole batch, then runs every calculation
                            // before any result is applied, so each calculation works from the
                            // captured state.
                            var updates = PeakJudgementUpdate.CaptureBatch(activeData, judgement);
                            foreach (PeakJudgementUpdate item in updates) { token.ThrowIfCancellationRequested(); item.Calculate(judgement); }
                            foreach (PeakJudgementUpdate item in updates) { token.ThrowIfCancellationRequested(); item.Apply(judgement); }
                            foreach (CompoundData data in activeData) analyzed.Add(data);
                            methods.Add("Peak Judgement"); break;
                        case DemonstrationFlowAction.Wait:
                            // WaitOne returns true only if the token is cancelled during the wait,
                            // which then throws; a wait changes no entry and is not counted.
                            if (flow.WaitMilliseconds > 0 && token.WaitHandle.WaitOne(flow.WaitMilliseconds)) token.ThrowIfCancellationRequested();
                            break;
                        case DemonstrationFlowAction.Skip:
                            foreach (CompoundData data in activeData)
                            {
                                token.ThrowIfCancellationRequested();
                                data.ClearAreas(DemonstrationThreshold(data, threshold), CompoundData.NormalizeAreaValueForUse(data.Area_value));
                                data.SetUnselectedPeakJudgement();
                                analyzed.Add(data);
                            }
                            methods.Add("No peak / gray");
                            break;
                    }
                }
                // After any action node, all of its entries move on to the node's Yes successor.
                activeDataByNode[node.Yes].AddRange(activeData);
            }
            }
            token.ThrowIfCancellationRequested();
            // A method name appears once in the text even if several nodes used it; Updated counts
            // each entry once.
            return new Window2.DemonstrationPickResult { Updated = analyzed.Count, Method = string.Join(" + ", methods.Distinct()) };
        }

        /// <summary>
        /// A non-blank threshold on the entry, normalised, takes precedence over the fallback.
        /// </summary>
        private static string DemonstrationThreshold(CompoundData data, string fallback)
        {
            return String.IsNullOrWhiteSpace(data.Intensity_threshold) ? fallback : Window2.NormalizeThreshold(data.Intensity_threshold);
        }

        private static bool EvaluateDemonstrationCondition(CompoundData data, DemonstrationRangeOptions range, DemonstrationFlowNode node, string[] modelFiles)
        {
            switch (node.Condition)
            {
                case DemonstrationFlowCondition.HasData:
                    // True if any point with finite, non-zero values has an aligned time (X plus
                    // Alignment) inside the entry's search range.
                    return data.SeriesPoints != null && data.SeriesPoints.Any(point => IsFinite(point.X) && IsFinite(point.Y) && point.Y != 0 && point.X + data.Alignment >= range.From && point.X + data.Alignment <= range.To);
                case DemonstrationFlowCondition.HasAiModel:
                    string name = data.Compound?.Name ?? "";
                    return modelFiles.Any(path =>
                    {
                        string basename = Path.GetFileNameWithoutExtension(path);
                        // A case-insensitive "unet1d_" prefix is removed before name matching; a
                        // file without the prefix is matched by its whole base name.
                        string compound = basename.StartsWith("unet1d_", StringComparison.OrdinalIgnoreCase) ? basename.Substring("unet1d_".Length) : basename;
                        return !String.IsNullOrEmpty(FindMatchingCompoundName(compound, new List<string> { name }));
                    });
                case DemonstrationFlowCondition.HasSelectedPeak:
                    return HasDemonstrationSelectedPeak(data);
                case DemonstrationFlowCondition.SignalToNoiseAtLeast:
                    // With no areas, the entry's own TimeFrom/TimeTo is checked. Otherwise every
                    // selected, non-empty area must reach the node threshold. Metrics use
                    // unaligned time, so Alignment is subtracted, and a non-finite signal-to-noise
                    // value fails.
                    if (!HasDemonstrationSelectedPeak(data)) return false;
                    IEnumerable<AreaData> areasToCheck = data.Areas == null || data.Areas.Count <= 0
                        ? new[] { new AreaData { TimeFrom = data.TimeFrom, TimeTo = data.TimeTo } }
                        : data.Areas.Where(area => area != null && area.TimeTo > area.TimeFrom && !CompoundData.IsPeakUnselected(area));
                    return areasToCheck.All(area =>
                    {
                        double value = PeakJudgementCalculationScope.GetMetrics(
                                data.SeriesPoints, area.TimeFrom - data.Alignment, area.TimeTo - data.Alignment)
                            .SignalToNoise;
                        return IsFinite(value) && value >= node.Threshold;
                    });
                default:
                    throw new InvalidOperationException("Unsupported Demonstration condition.");
            }
        }

        /// <summary>
        /// When areas exist, only areas are checked: one valid, selected area with a positive
        /// maximum is enough. Without areas, the entry-level peak fields are checked.
        /// </summary>
        private static bool HasDemonstrationSelectedPeak(CompoundData data)
        {
            if (data.Areas != null && data.Areas.Count > 0)
            {
                return data.Areas.Any(area => area != null && area.TimeTo > area.TimeFrom && IsFinite(area.RT) && IsFinite(area.Integral) && area.Maxvalue > 0 && !CompoundData.IsPeakUnselected(area));
            }
            return data.TimeTo > data.TimeFrom && IsFinite(data.RT) && IsFinite(data.Integral) && data.Maxvalue > 0;
        }

        private static bool SelectedPeaksInDemonstrationRange(CompoundData data, DemonstrationRangeOptions range)
        {
            // Without areas, the entry-level RT must lie inside the range. With areas, only those
            // with a positive maximum are checked; if none qualify, All returns true.
            if (data.Areas == null || data.Areas.Count <= 0) return data.RT >= range.From && data.RT <= range.To;
            return data.Areas.Where(area => area != null && area.Maxvalue > 0).All(area => area.RT >= range.From && area.RT <= range.To);
        }

        private static DemonstrationRangeOptions GetDemonstrationRangeOptions(CompoundData data, DemonstrationFlow flow, RetentionTimeCorrectionContext rtCorrection = null)
        {
            // The offset is the correction shift plus the entry's Alignment, and 0 when correction
            // is disabled or gives no shift for this entry.
            double correctionOffset = rtCorrection?.Enabled == true
                                      && rtCorrection.TryGetShift(data, out double correction)
                ? correction + data.Alignment : 0.0;
            var options = new DemonstrationRangeOptions
            {
                From = flow.SearchFromMinutes + correctionOffset,
                To = flow.SearchToMinutes + correctionOffset,
                Width = flow.IntegrationWidthMinutes,
                RtCorrectionOffset = correctionOffset,
                TargetMz = TryParseDoubleFlexible(string.IsNullOrWhiteSpace(data.Q3) ? data.Q1 : data.Q3, out double mz) ? mz : double.NaN,
                TransitionKey = new DemonstrationTransitionKey { DeclaredQ1 = data.Q1, DeclaredQ3 = data.Q3 }
            };
            DemonstrationCompoundRule rule = FindDemonstrationRule(data, flow);
            if (rule != null)
            {
                options.Rule = rule;
                // A matching rule narrows the range to its expected time plus or minus the half
                // width, shifted by the offset. For example, a flow range of 0 to 10, an offset of
                // 0.2, and a rule at 4 with a half width of 0.5 give 3.7 to 4.7.
                options.From = Math.Max(options.From, rule.ExpectedRetentionTimeMinutes + correctionOffset - rule.SearchHalfWidthMinutes);
                options.To = Math.Min(options.To, rule.ExpectedRetentionTimeMinutes + correctionOffset + rule.SearchHalfWidthMinutes);
                options.Width = rule.IntegrationWidthMinutes;
            }
            // A valid existing TimeFrom/TimeTo on the entry replaces both the flow range and the
            // rule range, and ExistingRange records this.
            if (IsFinite(data.TimeFrom) && IsFinite(data.TimeTo) && data.TimeTo > data.TimeFrom)
            {
                options.From = data.TimeFrom;
                options.To = data.TimeTo;
                options.ExistingRange = true;
            }
            return options;
        }
        /// <summary>
        /// A rule matches when the trimmed compound name equals the entry's group name without
        /// regard to case, both masses match, and the sample name matches, where an empty sample
        /// list matches any sample. The highest Specificity wins. OrderByDescending is stable, so
        /// ties go to the earlier rule in CompoundRules. It returns null when no rule matches.
        /// </summary>
        internal static DemonstrationCompoundRule FindDemonstrationRule(
            CompoundData data, DemonstrationFlow flow)
        {
            string name = TransitionSettings.GroupName(data.Compound?.Name);
            string sampleName = DemonstrationSampleName(data);
            IEnumerable<DemonstrationCompoundRule> candidates = flow.CompoundRules.Where(rule =>
                string.Equals(rule.CompoundName?.Trim(), name, StringComparison.OrdinalIgnoreCase)
                && DemonstrationMassMatches(rule.Q1, data.Q1)
                && DemonstrationMassMatches(rule.Q3, data.Q3)
                && (rule.SampleNames.Count == 0 || rule.SampleNames.Any(candidate =>
                    string.Equals(candidate.Trim(), sampleName, StringComparison.OrdinalIgnoreCase))));
            return candidates.OrderByDescending(DemonstrationFlow.Specificity).FirstOrDefault();
        }
    }
}
