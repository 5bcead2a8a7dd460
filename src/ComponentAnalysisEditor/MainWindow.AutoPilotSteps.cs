/*
 * Runs the AutoPilot steps of the main window. A batch of watched data files is loaded, AI peak
 * picking runs on the new samples, and, if the plan asks for it, a PCA trend comparison of the G1
 * and G2 groups runs and its report is saved. Per-compound scenario steps and project loading are
 * handled here too, along with helpers that find a compound by its list index. State shared across
 * calls lives in the window's autoPilot* fields and in scenarioSelectedCompoundIndex. Each AI Pick
 * run works on an AnalysisBatchSnapshot on a worker thread. The snapshot must be applied back to
 * the live samples before the UI is refreshed or the sheets are synchronized.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Arction.Wpf.Charting.Axes;
using System.IO;
using System.Linq;
using Arction.Wpf.Charting.SeriesXY;
using Microsoft.Win32;
using System.Globalization;
using System.Web.Script.Serialization;
using ICSharpCode.SharpZipLib.Zip;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
namespace ComponentAnalysisEditor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the normalized paths from this batch whose sample sources report as loaded. Null
        /// or blank input returns an empty set. Cancellation propagates to the caller. Any other
        /// failure during analysis is reported, and the paths loaded so far are still returned.
        /// </summary>
        private async Task<HashSet<string>> ProcessAutoPilotWatchedDataBatchAsync(
            IList<string> paths,
            ScenarioAutopilotPlan plan,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Case-insensitive, so two paths that differ only in letter case count as one source.
            HashSet<string> successfulPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Blank entries are dropped, and the rest are normalized, deduplicated without regard
            // to case and sorted. For example, "b", "a", "B" become "a", "b", with the first
            // spelling kept. This makes the load order and the joined display name the same from
            // run to run.
            List<string> batchPaths = (paths ?? new List<string>())
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(NormalizeAutoPilotDataPath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (batchPaths.Count == 0)
            {
                return successfulPaths;
            }

            // This check comes after the empty-batch return, so an empty batch succeeds even
            // before the sample view exists.
            if (UIManager.Instance.SampleView == null)
            {
                throw new InvalidOperationException("SampleView is not initialized.");
            }

            // Every path is prepared for reload before the sample snapshot is taken and before the
            // load starts.
            foreach (string path in batchPaths)
            {
                UIManager.Instance.SampleView.PrepareSampleSourceReload(path);
            }

            // The sample list is copied before the load so that the samples the load adds can be
            // found by difference afterwards.
            List<Sample> beforeSamples = DataManager.Instance.Samples == null
                ? new List<Sample>()
                : DataManager.Instance.Samples.ToList();

            foreach (string path in batchPaths)
            {
                CopilotService.ShowMessage("autopilot_file_detected", this, "file", GetAutoPilotDataDisplayName(path));
            }

            string batchDisplayName = string.Join(", ", batchPaths.Select(GetAutoPilotDataDisplayName));
            SetOperationStatus("AutoPilot: loading " + batchPaths.Count.ToString(CultureInfo.InvariantCulture) + " data files: " + batchDisplayName);

            // Cancellation is only checked once the whole batch load has finished.
            await UIManager.Instance.SampleView.LoadSamplesFromPathsAsync(batchPaths.ToArray(), false);
            cancellationToken.ThrowIfCancellationRequested();

            // Success is decided per path by asking the view, not by the load call. Loaded paths
            // are also added to the long-lived autoPilotLoadedDataSourcePaths, whose count feeds
            // the three-file PCA gate across batches.
            foreach (string path in batchPaths)
            {
                if (UIManager.Instance.SampleView.IsSampleSourceLoaded(path))
                {
                    successfulPaths.Add(path);
                    autoPilotLoadedDataSourcePaths.Add(path);
                    AssignAutoPilotGroupForSourcePath(path);
                }
            }

            List<Sample> currentSamples = DataManager.Instance.Samples == null
                ? new List<Sample>()
                : DataManager.Instance.Samples.ToList();
            // Group members that are no longer among the current samples (for example, replaced by
            // a reload) are dropped, so that the group indices computed below refer only to live
            // samples.
            autoPilotG1Samples.RemoveWhere(sample => sample == null || !currentSamples.Contains(sample));
            autoPilotG2Samples.RemoveWhere(sample => sample == null || !currentSamples.Contains(sample));
            HashSet<Sample> beforeSet = new HashSet<Sample>(beforeSamples);
            // New samples are those present now but absent from the snapshot taken before the
            // load.
            List<Sample> newSamples = currentSamples.Where(sample => sample != null && !beforeSet.Contains(sample)).ToList();

            // If nothing new appeared, or no path loaded, AI Pick and the trend analysis are
            // skipped.
            if (newSamples.Count == 0 || successfulPaths.Count == 0)
            {
                return successfulPaths;
            }
            // Group membership is turned into sorted, distinct positions in currentSamples. For
            // example, G1 samples at positions 4 and 1 give [1, 4]. A position of -1 (not found)
            // is filtered out.
            List<int> referenceSampleIndices = autoPilotG1Samples
                .Select(sample => currentSamples.IndexOf(sample))
                .Where(index => index >= 0)
                .Distinct()
                .OrderBy(index => index)
                .ToList();
            List<int> evaluationSampleIndices = autoPilotG2Samples
                .Select(sample => currentSamples.IndexOf(sample))
                .Where(index => index >= 0)
                .Distinct()
                .OrderBy(index => index)
                .ToList();

            CopilotService.ShowMessage("autopilot_file_loaded", this, "file", batchDisplayName, "samples", newSamples.Count.ToString(CultureInfo.InvariantCulture));

            // This count covers every batch since the set was filled, not just this one, so the
            // PCA gate can be met by files loaded over several batches.
            int loadedDataSourceCount = autoPilotLoadedDataSourcePaths.Count;

            // Failures from AI Pick or the trend analysis are caught below. Apart from
            // cancellation, they end the batch with a status message instead of an exception.
            try
            {
                // AI Pick covers only the newly added samples. It throws when they hold no
                // chromatograms, and that lands in the generic handler below.
                await RunAutoPilotAiPickForSamplesAsync(newSamples, cancellationToken);
                UIManager.Instance.SampleView.SelectAllSamples();
                UIManager.Instance.UpdateCompoundListParam();
                UIManager.Instance.UpdateChartSingle();

                if (plan.HasStep("trend_analysis"))
                {
                    // Only samples with at least one CompoundData entry count toward the gates.
                    // The group counts also recheck each index bound, because the indices were
                    // taken before AI Pick ran.
                    int loadedSampleCount = currentSamples.Count(sample => sample != null && sample.Data != null && sample.Data.Count > 0);
                    int group1SampleCount = referenceSampleIndices.Count(index => index >= 0 && index < currentSamples.Count && currentSamples[index] != null && currentSamples[index].Data != null && currentSamples[index].Data.Count > 0);
                    int group2SampleCount = evaluationSampleIndices.Count(index => index >= 0 && index < currentSamples.Count && currentSamples[index] != null && currentSamples[index].Data != null && currentSamples[index].Data.Count > 0);

                    // The first gate needs at least 3 loaded data files and at least 3 samples
                    // with data. The reported count is the smaller of the two: 5 files but only 2
                    // samples with data reports 2.
                    if (loadedDataSourceCount < 3 || loadedSampleCount < 3)
                    {
                        int loadedCount = Math.Min(loadedDataSourceCount, loadedSampleCount);
                        string waitMessage = string.Format(
                            CultureInfo.InvariantCulture,
                            "PCA will start after at least 3 data files have been loaded successfully. Current count: {0}.",
                            loadedCount);
                        SetOperationStatus("AutoPilot: " + waitMessage);
                        CopilotService.ShowMessage("autopilot_pca_waiting", this,
                            "count", loadedCount.ToString(CultureInfo.InvariantCulture),
                            "required", "3");
                    }
                    else if (group1SampleCount < Math.Max(2, plan.TrendMinimumReferenceSamples) || group2SampleCount == 0)
                    {
                        string reason = string.Format(CultureInfo.InvariantCulture,
                            "G1/G2 comparison is waiting for at least {0} G1 samples and 1 G2 sample. Current: G1={1}, G2={2}.",
                            Math.Max(2, plan.TrendMinimumReferenceSamples), group1SampleCount, group2SampleCount);
                        SetOperationStatus("AutoPilot: " + reason);
                        CopilotService.ShowMessage("autopilot_trend_unavailable", this, "reason", reason);
                    }
                    else
                    {
                        // The report window is reused if it is already open, so repeated batches
                        // update one window.
                        Window4 reportWindow = EnsureAutoPilotReportWindow();
                        AutoPilotTrendOptions options = new AutoPilotTrendOptions
                        {
                            SourcePath = string.Join(";", successfulPaths.OrderBy(path => path, StringComparer.OrdinalIgnoreCase)),
                            ReferenceSampleIndices = referenceSampleIndices,
                            EvaluationSampleIndices = evaluationSampleIndices,
                            PcaDistanceThreshold = plan.TrendDistanceThreshold,
                            CompoundZThreshold = plan.TrendCompoundZThreshold,
                            FocusedCompoundCount = plan.TrendCompoundCount,
                            MinimumReferenceSampleCount = plan.TrendMinimumReferenceSamples
                        };
                        ShowScenarioCatMessage("AutoPilot: PCA",
                            string.Format(CultureInfo.InvariantCulture,
                                "Comparing G1 ({0} samples) with G2 ({1} samples).",
                                group1SampleCount, group2SampleCount));
                        AutoPilotTrendReport trendReport = await reportWindow.ShowAutoPilotTrendAnalysisAsync(options, cancellationToken);

                        // A report that fails to save is only reported. The anomaly, normal or
                        // unavailable message below is still shown.
                        if (trendReport != null)
                        {
                            try
                            {
                                string savedReportFileName = reportWindow.SaveAutoPilotReport(plan.WatchFolder, trendReport.ExecutedAt);
                                SetOperationStatus("AutoPilot report saved: " + savedReportFileName);
                                ShowScenarioCatMessage("AutoPilot: Report", "Report saved to " + savedReportFileName);
                            }
                            catch (Exception reportSaveException)
                            {
                                SetOperationStatus("AutoPilot report save failed: " + reportSaveException.Message);
                                ShowScenarioCatMessage("AutoPilot: Report", "Report save failed: " + reportSaveException.Message);
                            }
                        }

                        // An anomaly takes precedence over Success. The modal MessageBox holds
                        // this batch until the user dismisses it.
                        if (trendReport != null && trendReport.IsAnomaly)
                        {
                            ShowScenarioCatMessage("AutoPilot WARNING", trendReport.StatusMessage);
                            CopilotService.ShowMessage("autopilot_trend_warning", this,
                                "file", batchDisplayName,
                                "distance", trendReport.MaximumPcaDistance.ToString("0.00", CultureInfo.InvariantCulture),
                                "threshold", trendReport.PcaDistanceThreshold.ToString("0.00", CultureInfo.InvariantCulture),
                                "compounds", trendReport.FocusedCompoundCount.ToString(CultureInfo.InvariantCulture));

                            MessageBox.Show(
                                trendReport.StatusMessage + Environment.NewLine +
                                "Focused PCA and Dendrogram were created from the compounds with the largest differences.",
                                "AutoPilot trend warning",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                        }
                        else if (trendReport != null && trendReport.Success)
                        {
                            CopilotService.ShowMessage("autopilot_trend_normal", this,
                                "file", batchDisplayName,
                                "distance", trendReport.MaximumPcaDistance.ToString("0.00", CultureInfo.InvariantCulture),
                                "threshold", trendReport.PcaDistanceThreshold.ToString("0.00", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            CopilotService.ShowMessage("autopilot_trend_unavailable", this,
                                "reason", trendReport == null ? "No result was returned." : trendReport.StatusMessage);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception analysisException)
            {
                SetOperationStatus("AutoPilot analysis failed: " + analysisException.Message);
                CopilotService.ShowMessage("autopilot_analysis_failed", this, "file", batchDisplayName, "error", analysisException.Message);
                return successfulPaths;
            }

            SetOperationStatus("AutoPilot: completed " + successfulPaths.Count.ToString(CultureInfo.InvariantCulture) + " data files. New samples: " + newSamples.Count.ToString(CultureInfo.InvariantCulture));
            return successfulPaths;
        }
        /// <summary>
        /// Predicts peaks for every chromatogram of the given samples. The distinct CompoundData
        /// entries that have series points are collected, and their compound names are counted
        /// without regard to case, with a null name counting as "". A count of zero throws before
        /// any work starts.
        /// </summary>
        private async Task RunAutoPilotAiPickForSamplesAsync(
            IList<Sample> samples,
            CancellationToken cancellationToken)
        {
            List<CompoundData> targets = samples == null
                ? new List<CompoundData>()
                : samples
                    .Where(sample => sample != null && sample.Data != null)
                    .SelectMany(sample => sample.Data)
                    .Where(data => data != null && data.Compound != null && data.SeriesPoints != null && data.SeriesPoints.Length > 0)
                    .Distinct()
                    .ToList();

            int compoundCount = targets
                .Select(data => data.Compound.Name ?? "")
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
            if (compoundCount == 0)
            {
                throw new InvalidOperationException("The newly loaded data contains no compound chromatograms.");
            }

            CopilotService.ShowMessage("autopilot_ai_pick_started", this, "compounds", compoundCount.ToString(CultureInfo.InvariantCulture));

            // Progress messages are throttled: one arriving within 400 ms of the last accepted
            // message is dropped. For example, messages at 0, 150 and 420 ms show only the first
            // and third. The first message always passes because lastProgressUtc starts at
            // DateTime.MinValue. The lock guards lastProgressUtc for callbacks raised off the UI
            // thread, and BeginInvoke moves the UI update onto the dispatcher.
            object progressGate = new object();
            DateTime lastProgressUtc = DateTime.MinValue;
            DelegateProgress<string> progress = new DelegateProgress<string>(message =>
            {
                DateTime now = DateTime.UtcNow;
                lock (progressGate)
                {
                    if ((now - lastProgressUtc).TotalMilliseconds < 400)
                    {
                        return;
                    }
                    lastProgressUtc = now;
                }

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    string status = string.IsNullOrWhiteSpace(message) ? "AI prediction is running." : message;
                    SetOperationStatus("AutoPilot: " + status);
                    ShowScenarioCatMessage("AutoPilot: AI Pick", status);
                }));
            });

            // The pause is honoured before the snapshot is taken, so the prediction works on data
            // as it stands after the pause.
            await WaitIfScenarioPausedAsync(cancellationToken);
            // The threshold text is read here on the UI thread and passed as a string into the
            // worker.
            string intensityThresholdText = GetThresholdText();
            // The prediction runs on the snapshot's Targets. TryApply then writes the result back
            // into the live samples, and an apply failure becomes an exception carrying
            // batchError.
            AnalysisBatchSnapshot predictionBatch = new AnalysisBatchSnapshot(DataManager.Instance.Samples, targets);
            int updated = await Task.Run(
                () => Window2.ApplyAiPickForScenario(predictionBatch.Targets, progress, intensityThresholdText, cancellationToken),
                cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            string batchError;
            if (!predictionBatch.TryApply(DataManager.Instance.Samples, out batchError))
            {
                throw new InvalidOperationException(batchError);
            }

            UIManager.Instance.UpdateCompoundListParam();
            UIManager.Instance.UpdateChartSingle();
            CopilotService.ShowMessage("autopilot_ai_pick_completed", this, "updated", updated.ToString(CultureInfo.InvariantCulture), "compounds", compoundCount.ToString(CultureInfo.InvariantCulture));

            // The prediction runs on a temporary copy of the batch. Perform the
            // UI-side sheet update only after that batch has been applied back.
            SynchronizeAnalysisSheets(null, null);
        }

        /// <summary>
        /// Keeps at most one report window tracked in autoPilotReportWindow. An existing window is
        /// shown again if hidden and brought to the front. A new window is owned by this window.
        /// </summary>
        private Window4 EnsureAutoPilotReportWindow()
        {
            if (autoPilotReportWindow != null)
            {
                if (!autoPilotReportWindow.IsVisible)
                {
                    autoPilotReportWindow.Show();
                }
                autoPilotReportWindow.Activate();
                return autoPilotReportWindow;
            }

            Window4 window = new Window4();
            window.Owner = this;
            // The field is cleared only if it still refers to this window, so an older window
            // closing cannot clear a newer one.
            window.Closed += delegate
            {
                if (autoPilotReportWindow == window)
                {
                    autoPilotReportWindow = null;
                }
            };
            autoPilotReportWindow = window;
            window.Show();
            return window;
        }

        /// <summary>
        /// Trailing separators are trimmed so that a folder path such as "C:\data\run1\" shows as
        /// "run1". If no name remains after the last separator, the trimmed path itself is shown,
        /// and null becomes an empty string.
        /// </summary>
        private static string GetAutoPilotDataDisplayName(string path)
        {
            string normalized = (path ?? "").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string name = Path.GetFileName(normalized);
            return string.IsNullOrWhiteSpace(name) ? normalized : name;
        }

        /// <summary>
        /// Returns true when the plan contains for_each_compound, or when any listed step qualifies
        /// to run per compound under the rules of ShouldRunScenarioStepInCompoundLoop.
        /// </summary>
        private static bool ShouldRunCompoundLoop(ScenarioAutopilotPlan plan)
        {
            return plan.HasStep("for_each_compound") ||
                   ShouldRunScenarioStepInCompoundLoop(plan, "ai_pick") ||
                   ShouldRunScenarioStepInCompoundLoop(plan, "peak_zoom") ||
                   ShouldRunScenarioStepInCompoundLoop(plan, "offsets") ||
                   ShouldRunScenarioStepInCompoundLoop(plan, "pan") ||
                   ShouldRunScenarioStepInCompoundLoop(plan, "switch_style") ||
                   ShouldRunScenarioStepInCompoundLoop(plan, "full_range") ||
                   ShouldRunScenarioStepInCompoundLoop(plan, "wait") ||
                   ShouldRunScenarioStepInCompoundLoop(plan, "comment");
        }

        /// <summary>
        /// A step absent from the plan never runs per compound. Without for_each_compound, a
        /// present step runs per compound only if it is a compound-action step. With
        /// for_each_compound, the plan decides whether the step sits inside the loop.
        /// </summary>
        private static bool ShouldRunScenarioStepInCompoundLoop(ScenarioAutopilotPlan plan, string step)
        {
            if (plan == null || !plan.HasStep(step))
            {
                return false;
            }

            // Compound-action steps keep the old behavior when for_each_compound is not present.
            if (!plan.HasStep("for_each_compound"))
            {
                return IsScenarioCompoundActionStep(step);
            }

            return plan.IsStepInsideCompoundLoop(step);
        }

        /// <summary>
        /// Matches after host normalization of the step name. switch_style is not in this list, so
        /// without for_each_compound it does not run per compound even when present.
        /// </summary>
        private static bool IsScenarioCompoundActionStep(string step)
        {
            string normalized = ScenarioAutopilotPlan.NormalizeStepNameForHost(step);
            return normalized == "ai_pick" ||
                   normalized == "peak_zoom" ||
                   normalized == "offsets" ||
                   normalized == "pan" ||
                   normalized == "full_range" ||
                   normalized == "wait" ||
                   normalized == "comment";
        }

        /// <summary>
        /// Runs one compound's pass. In order, it selects the compound, resets offsets, shows any
        /// comment, applies a style switch and full range, runs AI Pick and then the peak zoom,
        /// restores the display, synchronizes the sheets, and finishes with offset, pan and wait
        /// animations. The order matters because the peak zoom depends on the ranges AI Pick just
        /// produced.
        /// </summary>
        private async Task RunScenarioCompoundStepAsync(
            ScenarioAutopilotPlan plan,
            int compoundIndex,
            int compoundCount,
            CancellationToken cancellationToken)
        {
            string compoundName = GetScenarioCompoundName(compoundIndex);
            await AnimateCompoundSelectionForScenarioAsync(compoundIndex, cancellationToken);
            await WaitIfScenarioPausedAsync(cancellationToken);

            bool includeAiPick = ShouldRunScenarioStepInCompoundLoop(plan, "ai_pick");
            bool includePeakZoom = ShouldRunScenarioStepInCompoundLoop(plan, "peak_zoom");
            bool includeOffsets = ShouldRunScenarioStepInCompoundLoop(plan, "offsets");
            bool includePan = ShouldRunScenarioStepInCompoundLoop(plan, "pan");
            bool includeFullRange = ShouldRunScenarioStepInCompoundLoop(plan, "full_range");
            bool includeWait = ShouldRunScenarioStepInCompoundLoop(plan, "wait");
            bool includeComment = ShouldRunScenarioStepInCompoundLoop(plan, "comment");

            // Offsets are reset to zero first so that the later offset animation starts from a
            // known position.
            if (includeOffsets)
            {
                SetScenarioOffsets("0", "0");
            }

            // Keep the current selected chromatogram visible while AI Pick runs.
            ApplyScenarioDisplayStyle(compoundIndex);
            UIManager.Instance.UpdateCompoundListParam();
            UIManager.Instance.UpdateChartSingle();

            List<CompoundData> targets = GetScenarioCompoundDataByIndex(compoundIndex);

            ShowScenarioCatComment(targets, "AutoPilot: " + compoundName);
            if (includeComment && !string.IsNullOrWhiteSpace(plan.CommentText))
            {
                ShowScenarioCatMessage("AutoPilot", plan.CommentText);
            }

            // A compound with no chromatogram data is skipped after a short pause. The pause is
            // CompoundDelayMs capped at 450 ms, so 1000 gives 450 and 200 gives 200.
            if (targets.Count == 0)
            {
                SetOperationStatus("AutoPilot: chromatogram data is empty, skipped " + compoundName);
                await ScenarioDelayAsync(Math.Min(plan.CompoundDelayMs, 450), cancellationToken);
                return;
            }

            if (ShouldRunScenarioStepInCompoundLoop(plan, "switch_style"))
            {
                // A blank style name falls back to SwitchScenarioChartStyle. Otherwise the named
                // style is applied. Either way, the returned name is shown.
                string styleName = string.IsNullOrWhiteSpace(plan.ChartStyleName)
                    ? SwitchScenarioChartStyle()
                    : ApplyScenarioChartStyle(plan.ChartStyleName);
                SetOperationStatus("AutoPilot: chart style " + styleName + ".");
                ShowScenarioCatMessage("AutoPilot: chart style", "Style: " + styleName);
                await ScenarioDelayAsync(260, cancellationToken);
            }

            // The full range is set once before any zoom or pan, so those animations start from
            // the whole chromatogram.
            if (includePeakZoom || includePan || includeFullRange)
            {
                SetScenarioChartFullRange(targets);
                await ScenarioDelayAsync(plan.ScaleAnimationDelay(220), cancellationToken);
            }

            // Stays 0 when AI Pick is not part of the loop, and is reported in the final status.
            int updated = 0;
            List<ScenarioCompoundSnapshot> aiPickState = null;

            if (includeAiPick)
            {
                SetOperationStatus("AutoPilot: AI Pick " + (compoundIndex + 1) + "/" + compoundCount + " " + compoundName);
                await ScenarioDelayAsync(300, cancellationToken);

                // Progress<string> is created on the UI thread, so its callback is posted back
                // there. Unlike the batch path, these messages are not throttled.
                IProgress<string> progress = new Progress<string>(message =>
                {
                    SetOperationStatus("AutoPilot: " + message);
                });

                string intensityThresholdText = GetThresholdText();
                // Uses the same snapshot, predict and apply-back sequence as the batch path, so
                // the live samples change only after TryApply succeeds.
                AnalysisBatchSnapshot predictionBatch = new AnalysisBatchSnapshot(DataManager.Instance.Samples, targets);
                updated = await Task.Run(
                    () => Window2.ApplyAiPickForScenario(predictionBatch.Targets, progress, intensityThresholdText, cancellationToken),
                    cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                string batchError;
                if (!predictionBatch.TryApply(DataManager.Instance.Samples, out batchError))
                {
                    throw new InvalidOperationException(batchError);
                }

                // Keep the prediction result for later peak zooming, even if this scenario step later clears the visible peak range.
                aiPickState = CaptureScenarioCompoundSnapshots(targets);
            }

            // Without AI Pick, the zoom uses the peak ranges already stored. The zoom runs only if
            // at least one snapshot has a peak range.
            if (includePeakZoom)
            {
                if (aiPickState == null)
                {
                    aiPickState = CaptureScenarioCompoundSnapshots(targets);
                }

                if (HasScenarioPeakRange(aiPickState))
                {
                    // Ranges are cleared for the animation, and the finally block puts the
                    // captured state back even on cancellation or error, so the peak ranges are
                    // not lost.
                    try
                    {
                        ClearScenarioPeakRanges(targets);
                        UIManager.Instance.UpdateCompoundListParam();
                        UIManager.Instance.UpdateChartSingle();
                        ShowScenarioCatComment(targets, "AutoPilot: peak zoom");

                        await AnimateScenarioPeakZoomAsync(targets, aiPickState, plan, cancellationToken);
                    }
                    finally
                    {
                        RestoreScenarioCompoundSnapshots(aiPickState);
                    }
                    UIManager.Instance.UpdateCompoundListParam();
                    UIManager.Instance.UpdateChartSingle();
                    await ScenarioDelayAsync(plan.ScaleAnimationDelay(550), cancellationToken);
                }
            }

            // The display style is reapplied after the zoom so the selected chromatogram is shown
            // normally again.
            ApplyScenarioDisplayStyle(compoundIndex);
            UIManager.Instance.UpdateCompoundListParam();
            UIManager.Instance.UpdateChartSingle();
            // Sheets are synchronized only when AI Pick changed data in this pass.
            if (includeAiPick)
            {
                SynchronizeAnalysisSheets(null, null);
            }

            if (includeOffsets)
            {
                ShowScenarioCatComment(targets, "AutoPilot: offset");
                await AnimateScenarioOffsetsAsync(plan.OffsetX, plan.OffsetY, plan, cancellationToken);
            }

            if (includePan)
            {
                ShowScenarioCatComment(targets, "AutoPilot: pan");
                await AnimateScenarioPanLeftRightAsync(targets, plan, cancellationToken);
            }

            if (includeWait)
            {
                await ScenarioDelayAsync(plan.WaitMs, cancellationToken);
            }

            // The position is shown from 1: compoundIndex 2 of 10 reads "3/10".
            SetOperationStatus("AutoPilot: " + (compoundIndex + 1) + "/" + compoundCount + " " + compoundName + ", updated=" + updated);
            await ScenarioDelayAsync(plan.CompoundDelayMs, cancellationToken);
        }

        /// <summary>
        /// Loads a project file into the live samples. The file must exist, have an .mcatproj or
        /// .xml extension and be non-empty, and these are checked in that order. The token is
        /// checked only before the load, so a load that has started runs to completion.
        /// </summary>
        private async Task LoadScenarioProjectFileAsync(string projectPath, CancellationToken cancellationToken)
        {
            SetOperationStatus("AutoPilot: loading " + Path.GetFileName(projectPath));
            // Yields so that the status text set above can be processed by the dispatcher before
            // the checks and the load.
            await Task.Yield();
            cancellationToken.ThrowIfCancellationRequested();

            if (!File.Exists(projectPath))
            {
                throw new FileNotFoundException(projectPath);
            }

            string extension = Path.GetExtension(projectPath);
            if (!string.Equals(extension, ".mcatproj", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(extension, ".xml", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The AutoPilot project must be an .mcatproj or .xml file. Raw analytical data is loaded through folder monitoring.");
            }

            var fi = new FileInfo(projectPath);
            if (fi.Length == 0)
            {
                throw new InvalidDataException("The AutoPilot project file is empty: " + Path.GetFileName(projectPath));
            }

            ProjectData project;
            try
            {
                // An InvalidOperationException from the loader is rethrown as
                // InvalidDataException. The message names the file and adds the inner exception's
                // message if there is one.
                project = await Task.Run(() => ProjectIO.LoadFromFile(projectPath), cancellationToken);
            }
            catch (InvalidOperationException ex)
            {
                string detail = ex.InnerException == null ? ex.Message : ex.InnerException.Message;
                throw new InvalidDataException(
                    "The AutoPilot project file is not a valid Multi-ChromatoAnalysT project: " +
                    Path.GetFileName(projectPath) + "\n" + detail,
                    ex);
            }
            if (project == null)
            {
                throw new InvalidOperationException("Failed to load the project.");
            }

            int sampleCount = (project.Samples == null ? 0 : project.Samples.Count);
            int compoundCount = CountProjectCompounds(project);
            SetOperationStatus("AutoPilot: applying project. Samples: " + sampleCount + ", Compounds: " + compoundCount);
            await Task.Yield();

            var samples = DataManager.Instance.Samples;
            if (samples == null)
            {
                throw new InvalidOperationException("DataManager.Instance.Samples is null.");
            }

            // The project is applied to the existing sample collection and to the single-chart
            // axes, and only then are deprecated area values replaced in those samples.
            ProjectIO.ApplyToApp(project, samples, axisXSingle, axisYSingle);

            int replacedDeprecatedAreaCount = CompoundData.ReplaceDeprecatedAboveBaselineAreaValues(samples);
            if (replacedDeprecatedAreaCount > 0)
            {
                SetOperationStatus("AutoPilot: deprecated above_baseline changed to above_zero. Count: " + replacedDeprecatedAreaCount.ToString(CultureInfo.InvariantCulture));
            }

            // The state is marked saved, and the scenario selection is reset to -1, because the
            // compound list may now differ from what was selected.
            MarkCurrentProjectStateSaved();
            scenarioSelectedCompoundIndex = -1;
            UIManager.Instance.UpdateSampleList();
            UIManager.Instance.UpdateCompoundListParam();
            UIManager.Instance.UpdateChartSingle();
            SetOperationStatus("AutoPilot: loaded project. Samples: " + sampleCount + ", Compounds: " + compoundCount);
        }

        /// <summary>
        /// The count comes from the first sample that has data, so it assumes the other samples
        /// hold the same compounds. It returns 0 when no sample has data.
        /// </summary>
        private static int GetScenarioCompoundCount()
        {
            var samples = DataManager.Instance.Samples;
            if (samples == null || samples.Count == 0)
            {
                return 0;
            }

            var first = samples.FirstOrDefault(s => s != null && s.Data != null && s.Data.Count > 0);
            return first == null ? 0 : first.Data.Count;
        }

        /// <summary>
        /// Uses the first sample whose Data covers the index. A negative or out-of-range index, or
        /// a null compound, gives "(unknown)".
        /// </summary>
        private static string GetScenarioCompoundName(int compoundIndex)
        {
            var samples = DataManager.Instance.Samples;
            var sample = samples == null
                ? null
                : samples.FirstOrDefault(s => s != null && s.Data != null && compoundIndex >= 0 && compoundIndex < s.Data.Count);
            CompoundData data = sample == null ? null : sample.Data[compoundIndex];

            return data != null && data.Compound != null ? data.Compound.Name : "(unknown)";
        }

        /// <summary>
        /// Collects one CompoundData per sample for the compound at compoundIndex, as read from the
        /// first sample that has that index.
        /// </summary>
        private static List<CompoundData> GetScenarioCompoundDataByIndex(int compoundIndex)
        {
            var samples = DataManager.Instance.Samples;
            if (samples == null)
            {
                return new List<CompoundData>();
            }

            var seedSample = samples.FirstOrDefault(s => s?.Data != null && compoundIndex >= 0 && compoundIndex < s.Data.Count);
            if (seedSample == null)
            {
                return new List<CompoundData>();
            }

            // The selected compound identity is resolved against each sample's
            // current Data order.
            var selection = new CompoundIdentityMap(seedSample.Data).Capture(seedSample.Data[compoundIndex]);
            return samples
                .Where(s => s?.Data != null)
                .Select(s => new CompoundIdentityMap(s.Data).Resolve(selection))
                .Where(d => d != null && d.Compound != null && d.SeriesPoints != null && d.SeriesPoints.Length > 0)
                .ToList();
        }
        /// <summary>
        /// An out-of-range index, or a missing list, is ignored and leaves
        /// scenarioSelectedCompoundIndex unchanged. The selection is cleared first so that exactly
        /// one item ends up selected, then that item is scrolled into view and given logical and
        /// keyboard focus.
        /// </summary>
        private void SelectCompoundIndexForScenario(int compoundIndex)
        {
            if (listViewCompound == null || compoundIndex < 0 || compoundIndex >= listViewCompound.Items.Count)
            {
                return;
            }

            listViewCompound.SelectedItems.Clear();
            object item = listViewCompound.Items[compoundIndex];
            listViewCompound.SelectedItems.Add(item);
            listViewCompound.ScrollIntoView(item);
            listViewCompound.Focus();
            Keyboard.Focus(listViewCompound);
            scenarioSelectedCompoundIndex = compoundIndex;
        }
    }
}
