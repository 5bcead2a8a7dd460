/*
 * Runs assistant "support" commands on MainWindow: previewing or reprocessing peaks that meet a
 * result condition, waiting until background and screen work settles, starting or waiting on
 * training jobs, opening a time-series window and refreshing concentration-judgement displays. A
 * condition command is checked and flagged in ExecuteSupportConditionAsync. Its core resolves the
 * targets, and ReadSupportConditionAsync evaluates them off the UI thread with
 * ReadSupportPrimaryMeasurement. DescribeSupportCondition then builds the text. Reprocessing
 * re-picks only the matching targets, recalculates the Report and reads the condition back. The
 * flags supportDataOperationRunning, scenarioRunning and importInProgress are shared by these
 * entry points, so only one import, analysis or training start runs at a time.
 */
using AvalonDock;
using AvalonDock.Layout;
using AvalonDock.Themes;
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Annotations;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.SeriesXY;
using Arction.Wpf.Charting.Views.ViewXY;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using TextBox = System.Windows.Controls.TextBox;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace ComponentAnalysisEditor
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        private AutomationHostSession automationSession;
        /// <summary>
        /// Set only while a conditional preview or reprocess runs, or while training is being
        /// started. Both support entry points refuse to start while it is true.
        /// </summary>
        private bool supportDataOperationRunning;
        private bool peakFlowLoadChecked;
        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(
            nint hwnd,
            int attr,
            ref int attrValue,
            int attrSize);

        [DllImport("Rockey2.dll")]
        private static extern int RY2_Find();
        [DllImport("Rockey2.dll")]
        private static extern int RY2_Open(int mode, int uid, ref int hid);
        /// <summary>
        /// Desktop Window Manager attribute ids for immersive dark mode, for use with
        /// DwmSetWindowAttribute: 20 on newer Windows builds and 19 on builds before 20H1.
        /// </summary>
        const int DwmwaUseImmersiveDarkMode = 20;
        const int DwmwaUseImmersiveDarkModeBefore20h1 = 19;
        const string SamplesContentId = "mcat.samples";
        const string PeaksContentId = "mcat.peaks";
        const string ChromatogramContentId = "mcat.chromatogram";
        const string EditSheetContentId = "mcat.editSheet";
        const string ReportSheetContentId = "mcat.reportSheet";
        const string CalibrationCurveContentId = "mcat.calibrationCurve";
        const string InitialPlacementVersion = "edit-menu-v1";
        DockingManager dockingManager;
        Grid chromatogramWorkspace;
        string dockingLayoutPath;
        string legacyDockingLayoutPath;
        Window2 editSheetWindow;
        Window4 reportSheetWindow;
        CalibrationCurveWindow calibrationCurveWindow;
        FrameworkElement editSheetView;
        FrameworkElement reportSheetView;
        FrameworkElement calibrationCurveView;
        /// <summary>
        /// While true, WaitForPendingSupportUiWorkAsync does not treat the screen as settled and
        /// goes on to another round.
        /// </summary>
        bool sheetSynchronizationQueued;
        bool calibrationCurveRequested;
        bool calibrationCurveAdviceRequested;
        bool calibrationSelectionRefreshQueued;
        HashSet<CompoundData> pendingKnownSheetChanges;
        bool trainingShutdownPending;
        ResourceDictionary dockChromeResources;
        const string DockChromeBackground = "McatDockChromeBackground";
        const string DockChromeForeground = "McatDockChromeForeground";
        const string DockChromeBorder = "McatDockChromeBorder";
        const string DockChromeHover = "McatDockChromeHover";
        const string DockChromePressed = "McatDockChromePressed";

        bool demonstrationRunning;
        int demonstrationCycle;
        int demonstrationCompound;
        string demonstrationSummaryDirectory;

        Grid chromatogramPlots;
        DockPanel frontChromatogramHost;
        TextBlock frontChromatogramHeader;
        TextBlock overlayChromatogramHeader;
        GridSplitter chromatogramSplitDivider;
        LightningChart frontSampleChart;
        bool splitChromatogramEnabled;
        bool splitChromatogramInitialized;
        bool synchronizingSplitTimeRange;
        string restoredSplitChartStyle;
        AxisBase.RangeChangedEventHandler overlayTimeRangeChanged;
        AxisBase.RangeChangedEventHandler frontTimeRangeChanged;
        Band frontPeakRangeBand;
        double frontPeakRangeStartTime;
        bool frontPeakRangeDragging;
        CompoundData[] frontPeakRangeTargets;
        Sample frontPeakRangeSample;
        int frontPeakRangeGestureVersion;

        bool isDragged;
        double dragValue = 0;
        bool dragChartSingle = false;
        bool dragChartMoveSingle = false;
        AxisX axisXSingle;
        AxisY axisYSingle;
        Band areaBandSingle;
        LineSeriesCursor cursorSingle0, cursorSingle1;
        List<PointLineSeries> lineSeriesSingle;
        bool licenseFreeAccessActive;

        /// <summary>
        /// Checked by both support entry points; a running scenario blocks conditional reprocessing
        /// and training.
        /// </summary>
        bool scenarioRunning = false;
        CancellationTokenSource scenarioCancellationSource;
        bool scenarioPaused;
        TaskCompletionSource<bool> scenarioPauseResumeSource;
        FileSystemWatcher autoPilotWatcher;
        string autoPilotWatchFolder;
        Window4 autoPilotReportWindow;
        CopilotWindow autoPilotCatWindow;
        bool closingAutoPilotCatWindow;
        bool autoPilotCatDragging;
        Point autoPilotCatDragStart;
        double autoPilotCatDragStartX;
        double autoPilotCatDragStartY;
        bool showChromatogramRangeMode;
        bool showChromatogramRangeDragging;
        bool suppressNextRangeMouseUp;
        /// <summary>
        /// When true, conditional reprocessing is refused before any target is resolved.
        /// </summary>
        bool peakRangeSelectionLocked;
        Point showChromatogramRangeStartPoint;
        double showChromatogramRangeStartX;
        double showChromatogramRangeStartY;
        PolygonSeries showChromatogramRangePolygon;
        bool suppressSwitchStyleComboSelectionChanged;
        Window1 configWindow;
        /// <summary>
        /// Another busy flag read by the support entry points; an import in progress makes them
        /// refuse.
        /// </summary>
        bool importInProgress;
        int copilotHoverRequestVersion;
        string lastCopilotHoverMessageKey;
        DateTime lastCopilotHoverMessageTimeUtc;
        string savedProjectStateSignature;
        DateTime? licenseCheckLocalTime;

        /// <summary>
        /// A null collection means "refresh everything". An empty one means nothing changed and
        /// returns at once. Nothing is refreshed while the window is hidden or the dispatcher is
        /// shutting down.
        /// </summary>
        internal void RefreshPeakConcentrationJudgementDisplays(IReadOnlyCollection<CompoundData> changed = null)
        {
            if (!IsVisible || Dispatcher.HasShutdownStarted)
                return;
            if (changed != null && changed.Count == 0)
                return;
            var compoundView = UIManager.Instance.CompoundView as WpfCompoundView;
            // The targeted refresh is possible only when the compound view is a WpfCompoundView
            // and specific compounds were given. Otherwise, if any compound view exists, the whole
            // compound list parameters are updated.
            if (changed != null && compoundView != null)
                compoundView.RefreshConcentrationJudgementDisplays(changed);
            else if (UIManager.Instance.CompoundView != null)
                UIManager.Instance.UpdateCompoundListParam();
            // The edit sheet, when open, is reloaded in full for a null set, or only for the
            // changed compounds.
            if (changed == null)
                editSheetWindow?.RefreshAnalysisDataFromModel();
            else
                editSheetWindow?.RefreshAnalysisDataForChanges(changed);
        }

        /// <summary>
        /// Guards a condition command before running it. Because &amp;&amp; binds tighter than ||,
        /// the check reads "plan is null, or the action is neither preview_condition nor
        /// reprocess_condition". An unsupported action throws without publishing feedback. A busy
        /// refusal publishes "failed" with zero counts and -1 (remaining unknown).
        /// </summary>
        internal async Task<string> ExecuteSupportConditionAsync(
            AssistantPlan plan,
            IProgress<string> progress,
            CancellationToken token)
        {
            if (plan == null || plan.Action != "preview_condition" &&
                                plan.Action != "reprocess_condition")
                throw new InvalidOperationException("Unsupported result-condition action.");
            if (supportDataOperationRunning || scenarioRunning ||
                importInProgress || Window2.IsInteractivePickInProgress)
            {
                SupportOperationFeedback.Shared.Publish(plan.Action, "failed", 0, 0, -1);
                throw new InvalidOperationException("Another import or analysis is running. Try again after it finishes.");
            }
            supportDataOperationRunning = true;
            // The flag is cleared in finally, so a throw or cancellation in the core does not
            // block later commands.
            try { return await ExecuteSupportConditionCoreAsync(plan, progress, token); }
            finally { supportDataOperationRunning = false; }
        }

        async Task<string> ExecuteSupportConditionCoreAsync(
            AssistantPlan plan,
            IProgress<string> progress,
            CancellationToken token)
        {
            if (plan == null || plan.Action != "preview_condition" &&
                                plan.Action != "reprocess_condition")
                throw new InvalidOperationException("Unsupported result-condition action.");
            // matched and processed live outside the try so the outer catch can publish how far
            // the run got.
            bool reprocess = plan.Action == "reprocess_condition";
            int matched = 0, processed = 0;
            try
            {
            token.ThrowIfCancellationRequested();
            // An empty or blank scope is rejected rather than defaulting to all samples.
            if (String.IsNullOrWhiteSpace(plan.Target))
                throw new InvalidOperationException("Specify the sample scope explicitly.");
            SupportResultConditionOptions options =
                SupportResultConditionOptions.Parse(plan.Value, reprocess);
            // Reprocessing also goes through RequireSupportAnalysisLicense and the peak-range lock
            // before anything is changed; a preview needs neither.
            if (reprocess)
            {
                RequireSupportAnalysisLicense();
                if (peakRangeSelectionLocked)
                    throw new InvalidOperationException(
                        "Peak ranges are locked. Unlock them before conditional reprocessing.");
            }
            // Parsed as concentration OR (judgement AND judgement uses concentration). In those
            // cases the Report is recalculated first so that concentrations are current. The
            // report source and both selections are captured before the recalculation and compared
            // afterwards, and any change aborts before targets are resolved.
            if (options.Condition.UsesMetric("concentration") ||
                options.Condition.UsesMetric("judgement") && PeakJudgementSettings.Current.UsesConcentration)
            {
                AssistantSummaryState reportSource =
                    AssistantSummaryState.CaptureReportSource(DataManager.Instance.Samples);
                Sample[] selectedSamples = (UIManager.Instance.CurrentSelectedSamples ?? new List<Sample>()).ToArray();
                CompoundData[] selectedCompounds = (UIManager.Instance.CurrentSelectedCompounds ?? new List<CompoundData>()).ToArray();
                await CalculateSupportReportCoreAsync(progress, token);
                if (!reportSource.IsCurrent(DataManager.Instance.Samples) ||
                    !selectedSamples.SequenceEqual(UIManager.Instance.CurrentSelectedSamples ?? new List<Sample>()) ||
                    !selectedCompounds.SequenceEqual(UIManager.Instance.CurrentSelectedCompounds ?? new List<CompoundData>()))
                    throw new InvalidOperationException("Data, settings, or selection changed while Report was settling. No conditional reprocessing was started; try again.");
            }
            List<Sample> samples = ResolveSupportSamples(plan.Target);
            // Mode, defaulting to "auto", and compounds are turned into JSON and parsed by the
            // peak-pick option parser, so targets are resolved the same way as for peak picking.
            // Distinct keeps a chromatogram from being evaluated or reprocessed twice.
            List<CompoundData> targets = SupportPeakPickOptions.Parse(new JavaScriptSerializer().Serialize(
                    new { mode = options.Mode ?? "auto", compounds = options.Compounds }))
                .ResolveTargets(samples, UIManager.Instance.CurrentSelectedCompounds)
                .Distinct().ToList();
            if (targets.Count == 0)
                throw new InvalidOperationException("No chromatograms match the explicit sample and compound scope.");
            List<SupportConditionTargetResult> results = await ReadSupportConditionAsync(
                targets, options.Condition, token);
            List<SupportConditionTargetResult> matches = results.Where(item => item.Matches).ToList();
            matched = matches.Count;
            string preview = DescribeSupportCondition(results, matches);
            // Preview publishes the match count as the remaining count, or -1 when any comparison
            // was unavailable. For example, 10 results with 3 matches and 1 unavailable publish
            // ("previewed", 3, 0, -1).
            if (!reprocess)
            {
                SupportOperationFeedback.Shared.Publish(plan.Action, "previewed", matched, 0,
                    results.Any(item => item.Unavailable) ? -1 : matched);
                return preview;
            }
            // With no matches, reprocessing completes without touching peaks; the remaining count
            // is 0 unless a comparison was unavailable.
            if (matches.Count == 0)
            {
                SupportOperationFeedback.Shared.Publish(plan.Action, "completed", 0, 0,
                    results.Any(item => item.Unavailable) ? -1 : 0);
                return preview + "\nNo matching targets; no peaks were changed.";
            }
            progress?.Report("Conditional reprocessing: " + matched +
                " matching chromatograms; one pass only.");
            var matchedTargets = matches.Select(item => item.Target).ToList();
            // Only the matched targets are re-picked, once. processed is set after the call
            // returns, so if picking throws, the outer catch publishes processed as 0.
            await RunSupportPeakPickTargetsAsync(samples, matchedTargets, options.Mode, progress, token);
            processed = matches.Count;
            // From here on the peaks are already changed. A failure in Report recalculation or
            // read-back is therefore returned as text, reporting the committed count and an
            // unknown remaining count, instead of being thrown.
            try
            {
                await CalculateSupportReportCoreAsync(progress, token);
                // The read-back covers only the reprocessed targets. stillMatching counts those
                // that meet the condition even after re-picking, and any unavailable comparison
                // turns the published remaining count into -1.
                var readback = await ReadSupportConditionAsync(matchedTargets, options.Condition, token);
                int stillMatching = readback.Count(item => item.Matches);
                int unavailable = readback.Count(item => item.Unavailable);
                SupportOperationFeedback.Shared.Publish(plan.Action, "completed", matched, processed,
                    unavailable > 0 ? -1 : stillMatching);
                return preview + "\nReprocessed " + processed +
                    " matching chromatograms in one pass. Still matching: " + stillMatching +
                    ". Targets with an unavailable comparison: " + unavailable +
                    ". Report recalculation completed. " +
                    LastSupportPickExplanation;
            }
            catch (Exception finalizationError)
            {
                SupportOperationFeedback.Shared.Publish(plan.Action, "failed", matched, processed, -1);
                return preview + "\nReprocessing committed for " + processed +
                    " chromatograms. Report update / remaining-condition verification did not complete; remaining count is unknown. " +
                    (finalizationError is OperationCanceledException ? "Verification cancelled." : finalizationError.Message);
            }
            }
            catch
            {
                // Any failure before the commit, including cancellation, publishes "failed" with
                // the counts reached so far and is rethrown unchanged.
                SupportOperationFeedback.Shared.Publish(plan.Action, "failed", matched, processed, -1);
                throw;
            }
        }

        /// <summary>
        /// Evaluates the condition for each target against a snapshot. The interaction state, the
        /// snapshot and the display labels are captured on the calling thread; the measurements are
        /// computed on the thread pool. The results are returned only if nothing changed meanwhile.
        /// </summary>
        async Task<List<SupportConditionTargetResult>> ReadSupportConditionAsync(
            IList<CompoundData> targets,
            SupportResultCondition condition,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            SupportInteractionState interaction = SupportInteractionState.Capture(this);
            var snapshot = new AnalysisBatchSnapshot(DataManager.Instance.Samples, targets);
            var labels = targets.Select(target =>
                (target.OwnerSample?.Name ?? target.Samplename ?? "",
                 target.Compound?.Name ?? "",
                 target.Compound?.Id ?? -1)).ToArray();
            double[] baseline;
            // Baseline concentrations are read inside a stable-groups scope, and only when the
            // condition uses concentration. Otherwise each entry is NaN, and that value is never
            // consulted by a condition that does not use concentration.
            using (PeakJudgementCalculationScope.BeginStableGroups(DataManager.Instance.Samples))
                baseline = targets.Select(target => condition.UsesMetric("concentration")
                    ? PeakConcentrationStore.Get(target, 0)
                    : double.NaN).ToArray();
            // The store revision taken here is compared after evaluation to detect Report results
            // written meanwhile.
            long concentrationRevision = PeakConcentrationStore.Revision;
            var results = await Task.Run(() =>
            {
                var output = new List<SupportConditionTargetResult>();
                using (PeakJudgementCalculationScope.Begin())
                    for (int index = 0; index < snapshot.Targets.Count; index++)
                    {
                        token.ThrowIfCancellationRequested();
                        var measurement = ReadSupportPrimaryMeasurement(
                            snapshot.Targets[index], baseline[index], condition);
                        output.Add(new SupportConditionTargetResult
                        {
                            Target = targets[index],
                            Sample = labels[index].Item1,
                            Compound = labels[index].Item2,
                            Id = labels[index].Item3,
                            Measurement = measurement,
                            Matches = condition.Matches(measurement),
                            Unavailable = condition.HasUnavailableComparison(measurement),
                            Detail = condition.DescribeMeasurement(measurement)
                        });
                    }
                return output;
            }, token);
            token.ThrowIfCancellationRequested();
            // The interaction state, snapshot contents and concentration revision are rechecked
            // after the background work. Any difference throws, so stale results never drive
            // reprocessing.
            if (!interaction.IsCurrent() ||
                !snapshot.IsCurrent(DataManager.Instance.Samples, true, true) ||
                concentrationRevision != PeakConcentrationStore.Revision)
                throw new InvalidOperationException("Data, settings, selection, or Report results changed during condition evaluation. No conditional reprocessing was started; try again.");
            return results;
        }

        /// <summary>
        /// Measures only the primary peak: the first area, or, when there are no areas, an area
        /// built from the compound's own peak fields.
        /// </summary>
        internal static SupportResultMeasurement ReadSupportPrimaryMeasurement(
            CompoundData target,
            double concentration,
            SupportResultCondition condition)
        {
            var values = new Dictionary<string, double?>();
            AreaData area;
            if (target.Areas != null && target.Areas.Count > 0)
                area = target.Areas[0];
            else
                area = new AreaData
                {
                    TimeFrom = target.TimeFrom,
                    TimeTo = target.TimeTo,
                    Integral = target.Integral,
                    RT = target.RT,
                    Maxvalue = target.Maxvalue,
                    Peak_Width = target.Peak_Width,
                    RT_From = target.RT_From,
                    RT_To = target.RT_To
                };
            // A peak counts as present only with finite bounds, TimeTo strictly after TimeFrom,
            // and not marked unselected. For example, TimeFrom 2.0 and TimeTo 2.0 give no peak.
            // Then every metric is null rather than 0, so the condition can report the comparison
            // as unavailable.
            bool present = area != null &&
                SupportResultMeasurement.Finite(area.TimeFrom) &&
                SupportResultMeasurement.Finite(area.TimeTo) &&
                area.TimeTo > area.TimeFrom && !CompoundData.IsPeakUnselected(area);
            values["area"] = present ? area.Integral : null;
            values["height"] = present ? area.Maxvalue : null;
            values["rt"] = present ? area.RT : null;
            values["peak_width"] = present ? area.Peak_Width : null;
            values["concentration"] = present ? concentration : null;
            // Signal-to-noise is computed only when the condition uses it. The window is shifted
            // back by the alignment: bounds 5.2–5.8 with alignment 0.2 read the series points at
            // 5.0–5.6.
            values["snr"] = present && condition.UsesMetric("snr")
                ? PeakJudgementCalculationScope.GetMetrics(
                    target.SeriesPoints,
                    area.TimeFrom - target.Alignment,
                    area.TimeTo - target.Alignment).SignalToNoise
                : null;
            return new SupportResultMeasurement(values, target.Ja);
        }

        /// <summary>
        /// Builds a summary line with the examined, matched and unavailable counts, then one line
        /// per match for at most 50 matches. With 73 matches, 50 lines are listed and a note states
        /// that all 73 are included.
        /// </summary>
        static string DescribeSupportCondition(
            IList<SupportConditionTargetResult> all,
            IList<SupportConditionTargetResult> matches)
        {
            var output = new System.Text.StringBuilder()
                .Append("Local result-condition preview (primary peak / index 0): examined ")
                .Append(all.Count).Append(" chromatograms; matched ").Append(matches.Count)
                .Append("; unavailable comparisons ")
                .Append(all.Count(item => item.Unavailable)).Append('.');
            foreach (var item in matches.Take(50))
                output.Append('\n').Append(item.Sample).Append(" / ").Append(item.Compound)
                    .Append(" [id:").Append(item.Id).Append("] ").Append(item.Detail);
            if (matches.Count > 50)
                output.Append("\nShowing the first 50 matches; all ")
                    .Append(matches.Count).Append(" matching targets are included.");
            return output.ToString();
        }
        /// <summary>
        /// Repeats up to 8 rounds until the screen settles. A round yields to the dispatcher at
        /// ApplicationIdle, waits for tracked jobs started since the caller's mark, and waits for
        /// any pending live Report. It then yields again. A round with no new tracked job, no
        /// queued sheet sync and no pending Report ends the wait; eight unsettled rounds throw.
        /// </summary>
        internal async Task<string> WaitForPendingSupportUiWorkAsync(
            long mark, IProgress<string> progress, CancellationToken token)
        {
            string result = "";
            for (int round = 0; round < 8; round++)
            {
                token.ThrowIfCancellationRequested();
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle, token);
                long before = SupportOperationTracker.Shared.Mark();
                string interim = await SupportOperationTracker.Shared.WaitForJobsStartedSinceAsync(mark, progress, token);
                // The interim text is kept only when the tracker had moved past the caller's mark;
                // otherwise the result stays empty.
                if (before > mark) result = interim;
                // The field is read once into a local so the pending check and the await use the
                // same window.
                var report = reportSheetWindow;
                if (report?.IsLiveReportPending == true)
                    await report.WaitForPendingSupportReportAsync(token);
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle, token);
                if (SupportOperationTracker.Shared.Mark() == before && !sheetSynchronizationQueued && reportSheetWindow?.IsLiveReportPending != true)
                    return result;
            }
            throw new InvalidOperationException("The screen kept starting new background updates. Tracked work was retained; check job_status and retry after the screen settles.");
        }

        /// <summary>
        /// Handles job commands. job_status returns a tracker status synchronously and wait_jobs
        /// awaits tracked jobs; neither accepts a value. train_model is the only other action
        /// accepted.
        /// </summary>
        internal async Task<string> ExecuteSupportJobAsync(
            AssistantPlan plan, IProgress<string> progress, CancellationToken token)
        {
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            token.ThrowIfCancellationRequested();
            if (plan.Action == "job_status" || plan.Action == "wait_jobs")
            {
                if (!String.IsNullOrEmpty(plan.Value))
                    throw new InvalidOperationException("Job status/wait commands do not accept a value.");
                return plan.Action == "job_status"
                    ? SupportOperationTracker.Shared.Status(plan.Target)
                    : await SupportOperationTracker.Shared.WaitAsync(plan.Target, progress, token);
            }
            if (plan.Action != "train_model")
                throw new InvalidOperationException("This job command is not supported.");
            if (!String.IsNullOrEmpty(plan.Target) && plan.Target != "selected")
                throw new InvalidOperationException("Training uses the existing checked chromatograms; target must be selected or empty.");
            // The resume option is parsed before the license and busy checks, so a malformed value
            // fails first.
            string resume = SupportTrainingOptions.ParseResume(plan.Value);
            RequireSupportAnalysisLicense();
            if (supportDataOperationRunning || scenarioRunning || importInProgress || Window2.IsInteractivePickInProgress ||
                SupportOperationTracker.Shared.HasRunningTraining)
                throw new InvalidOperationException("Another import, analysis or training is running. Wait for it to finish.");
            // The busy flag covers only opening the edit sheet and starting training, and is
            // cleared before waiting. Training itself is then blocked by HasRunningTraining, not
            // by this flag.
            supportDataOperationRunning = true;
            SupportOperationJob job;
            try
            {
                ShowEditSheetDock();
                if (editSheetWindow == null)
                    throw new InvalidOperationException("Could not open Edit Sheet.");
                job = editSheetWindow.StartSupportTraining(resume, progress);
            }
            finally { supportDataOperationRunning = false; }
            progress?.Report("Training started. Job ID: " + job.Id + ". Checked chromatogram scope is unchanged. Cancelling waiting does not stop the trainer.");
            // The token is passed only to the wait, so cancelling it ends the wait and not the
            // started job.
            return await SupportOperationTracker.Shared.WaitAsync(job.Id, progress, token);
        }
        /// <summary>
        /// Builds the series synchronously on the calling thread from a copy of the sample list,
        /// the current compound selection and the optional classification. The token is checked
        /// again after the build, so a cancelled request opens no window. The lifetime is attached
        /// before Show, and the returned text depends on whether the axis is time or sample order.
        /// </summary>
        internal string ShowSupportTimeSeries(
            string target, string value, CancellationToken token,
            IList<LipidClassRule> classification = null)
        {
            token.ThrowIfCancellationRequested();
            var samples = DataManager.Instance.Samples.ToList();
            var result = SupportTimeSeries.Build(samples,
                UIManager.Instance.CurrentSelectedCompounds, classification,
                target, value, token);
            token.ThrowIfCancellationRequested();
            var window = new SupportTimeSeriesWindow(result);
            AttachSupportResultLifetime(window);
            window.Show();
            return (result.IsTime
                ? "A time-series chart of measured peak areas at the specified times"
                : "A peak-area chart in the specified sample order") +
                " is now open in a separate SpreadsheetGear window. " +
                result.Series.Count + " series. Missing values are blank.";
        }
    }
}
