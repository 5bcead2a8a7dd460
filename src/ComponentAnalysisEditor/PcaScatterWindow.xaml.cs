/*
 * Runs the window's statistics analyses (PCA, OPLS-DA, Volcano and Dendrogram) over a raw
 * compound-by-sample matrix and applies only the newest result. Each Run*Async method checks
 * preconditions with PrepareStatisticsAnalysis, snapshots the current selections into a
 * StatisticsRequest, then passes a calculation and a publish callback to ExecuteStatisticsAsync.
 * That method cancels any earlier run, tags the new one with a generation number, and publishes
 * only if the run is still the latest, the window is open and the data source is current. The
 * shared state is statisticsCancellation, statisticsGeneration, statisticsClosed and
 * statisticsLifetime, plus the busy flags set through SetStatisticsBusy. The constructor copies
 * its inputs; Loaded and Activated rebuild the group controls, and ApplySavedDisplaySettings
 * restyles existing plots from reloaded configuration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Annotations;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.SeriesXY;

namespace ComponentAnalysisEditor
{
    public partial class PcaScatterWindow : Window
    {
        /// <summary>
        /// Token source of the run in flight, or null when idle. Each ExecuteStatisticsAsync call
        /// replaces it, and its finally block clears it only if it still holds that run's instance.
        /// </summary>
        private CancellationTokenSource statisticsCancellation;
        /// <summary>
        /// Optional staleness check from the caller. Null counts as always current.
        /// </summary>
        private readonly Func<bool> statisticsSourceIsCurrent;
        /// <summary>
        /// Raised by every run start and every cancel. A run compares the value it captured against
        /// this field to tell whether it has been superseded.
        /// </summary>
        private long statisticsGeneration;
        /// <summary>
        /// Set once in the Closed handler. After that no status text or control state is written.
        /// </summary>
        private bool statisticsClosed;
        private readonly List<PcaScorePoint> scorePoints;
        private double pc1Variance;
        private double pc2Variance;
        private readonly string scoreLabel;
        private readonly string scoreLabelPlural;
        private readonly string quantMode;
        private readonly string preprocessDescription;
        private double configuredPointSize;
        private int configuredPointOpacity;
        private readonly List<string> rawSampleNames;
        private readonly List<string> rawCompoundNames;
        private readonly double[,] rawValuesByCompoundSample;
        private readonly List<string> rawSampleGroupNames;
        private readonly int preprocessMode;
        private readonly int missingValueMode;
        private readonly Func<IList<string>> sampleGroupProvider;
        /// <summary>
        /// PCA is delegated to the caller, which receives the selected compound indices and the
        /// run's token.
        /// </summary>
        private readonly Func<IList<int>, CancellationToken, Task<PcaExecutionResult>> pcaRunner;
        private readonly Func<StatisticsReportData, string> reportWriter;
        /// <summary>
        /// Raised around programmatic reconfiguration of the analysis controls.
        /// RefreshSampleGroupControls resets it in a finally block.
        /// </summary>
        private bool initializingControls;
        private AxisX xAxis;
        private AxisY yAxis;
        private PointLineSeries zeroHorizontalLine;
        private PointLineSeries zeroVerticalLine;
        private AxisX oplsXAxis;
        private AxisY oplsYAxis;
        private AxisX volcanoXAxis;
        private AxisY volcanoYAxis;
        private AxisX boxXAxis;
        private AxisY boxYAxis;
        private AnnotationXY selectedPointLabel;
        private PointLineSeries selectedBoxPlotHighlightSeries;
        private PointLineSeries selectedBoxPlotCenterLineSeries;
        private StatisticsReportData currentOplsReport;
        private StatisticsReportData currentVolcanoReport;
        private StatisticsReportData currentBoxPlotReport;
        private StatisticsReportData currentDendrogramReport;
        private DendrogramHeatMapData currentDendrogramHeatMap;
        private bool renderingDendrogramHeatMap;
        private bool pcaCalculated;
        private bool pcaRunInProgress;
        private bool pcaRenderQueued;
        private bool oplsRunInProgress;
        private bool volcanoRunInProgress;
        private bool dendrogramRunInProgress;
        private bool dendrogramRenderQueued;

        /// <summary>
        /// Exposes the staleness check to other code in the assembly.
        /// </summary>
        internal bool HasCurrentStatisticsSource
        {
            get { return IsStatisticsSourceCurrent(); }
        }

        /// <summary>
        /// Checks three stop conditions in order: the run's own token, the window lifetime token,
        /// then source staleness. A stale source is raised as OperationCanceledException, so
        /// ExecuteStatisticsAsync reports it as a cancellation rather than as a failure.
        /// </summary>
        private void ThrowIfStatisticsStopped(CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            statisticsLifetime.Token.ThrowIfCancellationRequested();
            if (!IsStatisticsSourceCurrent())
                throw new OperationCanceledException("Summary changed during analysis.", cancellation);
        }

        private void InitializeStatisticsCoordinator()
        {
            // The flag is set first so that CancelStatisticsWork and SetStatisticsBusy skip all
            // control updates. The null message suppresses the status line. Cancelling the
            // lifetime source then also cancels every linked run source.
            Closed += delegate
            {
                statisticsClosed = true;
                CancelStatisticsWork(null);
                statisticsLifetime.Cancel();
            };
            // Edits to the fold or p threshold boxes re-enter the volcano group handler with null
            // event args.
            VolcanoFoldBox.TextChanged += (sender, args) => VolcanoGroup_SelectionChanged(sender, null);
            VolcanoPBox.TextChanged += (sender, args) => VolcanoGroup_SelectionChanged(sender, null);
        }

        /// <summary>
        /// Returns false once the window has closed, and also when the caller's callback throws, so
        /// a failing check blocks analysis instead of propagating.
        /// </summary>
        private bool IsStatisticsSourceCurrent()
        {
            if (statisticsClosed) return false;
            try { return statisticsSourceIsCurrent == null || statisticsSourceIsCurrent(); }
            catch { return false; }
        }

        private void CancelStatisticsButton_Click(object sender, RoutedEventArgs args)
        {
            CancelStatisticsWork("Analysis cancelled. The last completed plot has been retained.");
        }

        /// <summary>
        /// Bumping the generation first makes any run in flight stale, so neither its success path
        /// nor its catch blocks will overwrite the status set here. Busy state is cleared at once.
        /// The run's finally block still finds its own source in statisticsCancellation and clears
        /// it.
        /// </summary>
        private void CancelStatisticsWork(string message)
        {
            statisticsGeneration++;
            if (statisticsCancellation != null) statisticsCancellation.Cancel();
            SetStatisticsBusy(null);
            if (!statisticsClosed && message != null) StatusText.Text = message;
        }

        /// <summary>
        /// A known analysis name sets exactly one busy flag; null or any other string clears all
        /// four. Report buttons are enabled only when idle, the source is current, a writer exists
        /// and that analysis already has a report.
        /// </summary>
        private void SetStatisticsBusy(string analysis)
        {
            pcaRunInProgress = analysis == "PCA";
            oplsRunInProgress = analysis == "OPLS-DA";
            volcanoRunInProgress = analysis == "Volcano";
            dendrogramRunInProgress = analysis == "Dendrogram";
            if (statisticsClosed) return;
            CancelStatisticsButton.IsEnabled = analysis != null;
            Cursor = analysis == null ? null : Cursors.Wait;
            bool reportsEnabled = analysis == null
                && IsStatisticsSourceCurrent() && reportWriter != null;
            OplsReportButton.IsEnabled = reportsEnabled && currentOplsReport != null;
            VolcanoReportButton.IsEnabled = reportsEnabled && currentVolcanoReport != null;
            DendrogramReportButton.IsEnabled = reportsEnabled && currentDendrogramReport != null;
        }

        /// <summary>
        /// Snapshots the group of every raw sample and the sample indices that match each chosen
        /// group, ignoring case. For example, groups ["A", "a", "B"] with group1 "A" give
        /// Group1Indices [0, 1]. The background calculations read this fixed copy instead of live
        /// controls.
        /// </summary>
        private StatisticsRequest CaptureStatisticsRequest(string group1, string group2)
        {
            var groups = Enumerable.Range(0, rawSampleNames.Count)
                .Select(GetRawSampleGroupName).ToList();
            return new StatisticsRequest
            {
                SelectedCompounds = GetSelectedCompoundIndices().ToList(),
                SampleGroups = groups,
                Group1 = group1,
                Group2 = group2,
                Group1Indices = Enumerable.Range(0, groups.Count)
                    .Where(index => string.Equals(
                        groups[index], group1, StringComparison.OrdinalIgnoreCase)).ToList(),
                Group2Indices = Enumerable.Range(0, groups.Count)
                    .Where(index => string.Equals(
                        groups[index], group2, StringComparison.OrdinalIgnoreCase)).ToList()
            };
        }

        /// <summary>
        /// The order matters. The staleness check comes first, so a closed or outdated window stops
        /// before touching controls. Groups are then refreshed and the box plot selection committed
        /// before the matrix and the compound minimum are checked.
        /// </summary>
        private bool PrepareStatisticsAnalysis(int minimum, string name)
        {
            if (!IsStatisticsSourceCurrent())
            {
                if (!statisticsClosed)
                    StatusText.Text = "Summary changed or is updating. Reopen Stats after the update.";
                return false;
            }
            RefreshSampleGroupControls();
            CommitBoxPlotSelection();
            if (!HasRawMatrix())
            {
                StatusText.Text = "Summary data is not available.";
                return false;
            }
            return EnsureSelectedCompounds(minimum, name);
        }

        /// <summary>
        /// Shared driver for every analysis. It returns true only when the result was published. It
        /// returns false on rejection, cancellation by the window or by the user, supersession or
        /// failure, and it throws only when the caller's own token is cancelled.
        /// </summary>
        private async Task<bool> ExecuteStatisticsAsync<T>(
            string name,
            Func<CancellationToken, Task<T>> calculate,
            Action<T> publish,
            CancellationToken externalCancellation)
        {
            // Cancellation requested by the caller before starting propagates to the caller
            // instead of returning false.
            externalCancellation.ThrowIfCancellationRequested();
            if (!IsStatisticsSourceCurrent()) return false;
            // The previous run is asked to stop. Even if it finishes anyway, its stale generation
            // keeps its result from being published.
            if (statisticsCancellation != null) statisticsCancellation.Cancel();
            // Linking means either the caller's token or closing the window cancels this run.
            var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
                externalCancellation, statisticsLifetime.Token);
            statisticsCancellation = cancellation;
            long generation = ++statisticsGeneration;
            SetStatisticsBusy(name);
            StatusText.Text = "Running " + name + "... Cancel is available.";
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, so publish and the status updates
                // below can touch controls.
                T result = await calculate(cancellation.Token).ConfigureAwait(true);
                // Re-checked because a calculation may complete without observing the token.
                cancellation.Token.ThrowIfCancellationRequested();
                // A superseded or closed run is dropped silently, so it cannot overwrite the newer
                // run's status.
                if (statisticsClosed || generation != statisticsGeneration) return false;
                if (!IsStatisticsSourceCurrent())
                {
                    StatusText.Text = "Summary changed. The result was not applied; reopen Stats.";
                    return false;
                }
                // Publish callbacks throw InvalidOperationException for unusable results, which
                // the general catch turns into a "failed" status.
                publish(result);
                return true;
            }
            catch (OperationCanceledException)
            {
                // Rethrows when the caller's token caused the cancellation, so the caller sees it.
                // Otherwise only the latest run reports it.
                externalCancellation.ThrowIfCancellationRequested();
                if (!statisticsClosed && generation == statisticsGeneration)
                    StatusText.Text = "Analysis cancelled. The last completed plot has been retained.";
                return false;
            }
            catch (Exception ex)
            {
                if (!statisticsClosed && generation == statisticsGeneration)
                    StatusText.Text = name + " failed: " + ex.Message;
                return false;
            }
            finally
            {
                // Only the run that still owns the shared source clears it and resets busy state.
                // A newer run started meanwhile keeps its own. The linked source is always
                // disposed.
                if (ReferenceEquals(statisticsCancellation, cancellation))
                {
                    statisticsCancellation = null;
                    SetStatisticsBusy(null);
                }
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// The compound minimum comes from GetMinimumPcaCompoundCount. The selected indices are
        /// captured before awaiting. CommitReport runs only inside publish, after the result is
        /// known to be the latest and current, and its return value is stored as the report
        /// warning.
        /// </summary>
        private async Task<bool> RunPcaAnalysisAsync(CancellationToken cancellation)
        {
            if (!PrepareStatisticsAnalysis(GetMinimumPcaCompoundCount(), "PCA")) return false;
            if (pcaRunner == null)
            {
                StatusText.Text = "PCA runner is not available.";
                return false;
            }
            var selected = GetSelectedCompoundIndices();
            SelectAnalysisTab(PcaTab);
            return await ExecuteStatisticsAsync("PCA", token => pcaRunner(selected, token), execution =>
            {
                if (execution == null || !execution.Success)
                    throw new InvalidOperationException(
                        execution?.ErrorMessage ?? "No valid result was returned.");
                if (execution.CommitReport != null)
                    execution.ReportWarning = execution.CommitReport();
                PublishPca(execution);
            }, cancellation).ConfigureAwait(true);
        }

        /// <summary>
        /// Not async, so rejected preconditions return an already completed false task. The OPLS-DA
        /// build runs on a worker thread with the run token, and a false return is rethrown as an
        /// exception carrying its error text.
        /// </summary>
        private Task<bool> RunOplsAnalysisAsync(CancellationToken cancellation)
        {
            if (!PrepareStatisticsAnalysis(1, "OPLS-DA")) return Task.FromResult(false);
            var request = CaptureStatisticsRequest(
                OplsGroup1Combo.SelectedItem as string, OplsGroup2Combo.SelectedItem as string);
            if (!ValidateStatisticsGroups(request)) return Task.FromResult(false);
            SelectAnalysisTab(OplsTab);
            return ExecuteStatisticsAsync("OPLS-DA", token => Task.Run(() =>
            {
                OplsDaResult result;
                string error;
                if (!TryBuildOplsDaResultCore(request, token, out result, out error))
                    throw new InvalidOperationException(error);
                return result;
            }, token), result => PublishOplsDa(result, request.Group1, request.Group2), cancellation);
        }

        /// <summary>
        /// Thresholds are read on the UI thread into the request before the worker starts. Math.Abs
        /// makes the fold threshold non-negative, so -2 becomes 2.
        /// </summary>
        private Task<bool> RunVolcanoAnalysisAsync(CancellationToken cancellation)
        {
            if (!PrepareStatisticsAnalysis(1, "Volcano")) return Task.FromResult(false);
            var request = CaptureStatisticsRequest(
                VolcanoGroup1Combo.SelectedItem as string, VolcanoGroup2Combo.SelectedItem as string);
            if (!ValidateStatisticsGroups(request)) return Task.FromResult(false);
            request.FoldThreshold = Math.Abs(ParseTextBoxDouble(VolcanoFoldBox.Text, 1.0));
            // The p threshold is bounded between 1e-300 and 1.0, which keeps it strictly positive.
            request.PThreshold = Clamp(
                ParseTextBoxDouble(VolcanoPBox.Text, 0.05), 1e-300, 1.0);
            SelectAnalysisTab(VolcanoTab);
            return ExecuteStatisticsAsync("Volcano", token => Task.Run(() =>
                BuildVolcanoPointsCore(request, token), token), result =>
            {
                // An empty point list is treated as a failure, so the last completed volcano plot
                // is left in place.
                if (result.Count == 0)
                    throw new InvalidOperationException(
                        "No selected compound has valid values in both groups.");
                PublishVolcano(result, request);
            }, cancellation);
        }

        /// <summary>
        /// Needs at least two selected compounds and no groups. The worker builds the heat map
        /// data, clusters both the sample and compound matrices, and records each tree's leaf
        /// order, all under the same token.
        /// </summary>
        private Task<bool> RunDendrogramAnalysisAsync(CancellationToken cancellation)
        {
            if (!PrepareStatisticsAnalysis(2, "Dendrogram")) return Task.FromResult(false);
            var request = CaptureStatisticsRequest(null, null);
            SelectAnalysisTab(DendrogramTab);
            return ExecuteStatisticsAsync("Dendrogram", token => Task.Run(() =>
            {
                DendrogramHeatMapData data;
                string error;
                if (!TryBuildDendrogramHeatMapDataCore(request, token, out data, out error))
                    throw new InvalidOperationException(error);
                data.SampleRoot = BuildDendrogramCore(data.SampleMatrix, token);
                data.CompoundRoot = BuildDendrogramCore(data.CompoundMatrix, token);
                data.SampleOrder = GetDendrogramLeafOrder(data.SampleRoot);
                data.CompoundOrder = GetDendrogramLeafOrder(data.CompoundRoot);
                return data;
            }, token), PublishDendrogram, cancellation);
        }

        /// <summary>
        /// Rejects blank or identical group names, then groups that matched no sample. For example,
        /// choosing "B" when every sample is in "A" fails the second check.
        /// </summary>
        private bool ValidateStatisticsGroups(StatisticsRequest request)
        {
            if (string.IsNullOrWhiteSpace(request.Group1) ||
                string.IsNullOrWhiteSpace(request.Group2) ||
                request.Group1 == request.Group2)
            {
                StatusText.Text = "Select two different groups.";
                return false;
            }
            if (request.Group1Indices.Count == 0 || request.Group2Indices.Count == 0)
            {
                StatusText.Text = "The selected group has no sample.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Cancelled only when the window closes. Every run's token source is linked to it.
        /// </summary>
        private readonly CancellationTokenSource statisticsLifetime = new CancellationTokenSource();
        private readonly List<PointLineSeries> samplePointSeries = new List<PointLineSeries>();
        private readonly List<PointLineSeries> oplsPointSeries = new List<PointLineSeries>();
        private readonly List<AnnotationXY> sampleLabelAnnotations = new List<AnnotationXY>();
        private readonly List<AnnotationXY> oplsLabelAnnotations = new List<AnnotationXY>();
        private readonly List<AnnotationXY> volcanoLabelAnnotations = new List<AnnotationXY>();
        private List<OplsDaScorePoint> oplsDaPoints = new List<OplsDaScorePoint>();
        private List<VolcanoPoint> volcanoPoints = new List<VolcanoPoint>();
        private List<BoxPlotPoint> boxPlotPoints = new List<BoxPlotPoint>();
        private double initialXSpan = 1.0;
        private double initialYSpan = 1.0;
        private double oplsInitialXSpan = 1.0;
        private double oplsInitialYSpan = 1.0;

        private readonly Color[] palette = new[]
        {
            Colors.DodgerBlue,
            Colors.OrangeRed,
            Colors.SeaGreen,
            Colors.DarkViolet,
            Colors.Goldenrod,
            Colors.DeepPink,
            Colors.SteelBlue,
            Colors.Firebrick,
            Colors.DarkCyan,
            Colors.OliveDrab
        };

        /// <summary>
        /// The optional sourceIsCurrent callback lets the caller invalidate results when its data
        /// changes.
        /// </summary>
        public PcaScatterWindow(
            IEnumerable<PcaScorePoint> scores,
            double pc1Variance,
            double pc2Variance,
            string scoreLabel,
            string quantMode,
            string preprocessDescription,
            bool showLabels,
            IEnumerable<string> rawSampleNames,
            IEnumerable<string> rawCompoundNames,
            double[,] rawValuesByCompoundSample,
            IEnumerable<string> rawSampleGroupNames,
            int preprocessMode,
            int missingValueMode,
            Func<IList<string>> sampleGroupProvider,
            Func<IList<int>, CancellationToken, Task<PcaExecutionResult>> pcaRunner,
            Func<StatisticsReportData, string> reportWriter,
            Func<bool> sourceIsCurrent = null)
        {
            InitializeComponent();

            // Null sequences become empty lists, so later counts and loops never see null.
            scorePoints = (scores ?? Enumerable.Empty<PcaScorePoint>()).ToList();
            this.pc1Variance = pc1Variance;
            this.pc2Variance = pc2Variance;
            // A blank label defaults to "Sample". The plural is "compounds" only when the label is
            // "Compound" in any case; every other label gives "samples".
            this.scoreLabel = string.IsNullOrWhiteSpace(scoreLabel) ? "Sample" : scoreLabel.Trim();
            this.scoreLabelPlural = this.scoreLabel.Equals("Compound", StringComparison.OrdinalIgnoreCase)
                ? "compounds"
                : "samples";
            this.quantMode = string.IsNullOrWhiteSpace(quantMode) ? "" : quantMode.Trim();
            this.preprocessDescription = string.IsNullOrWhiteSpace(preprocessDescription) ? "" : preprocessDescription.Trim();
            this.configuredPointSize = AppConfig.GetPcaPointSize();
            this.configuredPointOpacity = AppConfig.GetPcaPointOpacity();
            this.rawSampleNames = (rawSampleNames ?? Enumerable.Empty<string>()).ToList();
            this.rawCompoundNames = (rawCompoundNames ?? Enumerable.Empty<string>()).ToList();
            // The matrix is cloned, so later changes to the caller's array do not affect analyses.
            this.rawValuesByCompoundSample = rawValuesByCompoundSample == null
                ? null
                : (double[,])rawValuesByCompoundSample.Clone();
            this.rawSampleGroupNames = (rawSampleGroupNames ?? Enumerable.Empty<string>()).ToList();
            this.preprocessMode = preprocessMode;
            this.missingValueMode = missingValueMode;
            this.sampleGroupProvider = sampleGroupProvider;
            this.pcaRunner = pcaRunner;
            this.reportWriter = reportWriter;
            this.statisticsSourceIsCurrent = sourceIsCurrent;
            InitializeStatisticsCoordinator();
            // Report buttons start disabled; SetStatisticsBusy enables them once a report exists.
            OplsReportButton.IsEnabled = false;
            VolcanoReportButton.IsEnabled = false;
            BoxReportButton.IsEnabled = false;
            DendrogramReportButton.IsEnabled = false;

            if (ScoresGrid.Columns.Count > 0)
                ScoresGrid.Columns[0].Header = this.scoreLabel;
            ScoresGrid.ItemsSource = scorePoints;
            LabelsCheck.IsChecked = showLabels;

            // Uses the constructor arguments, not the trimmed fields, for quant mode and
            // preprocessing.
            SummaryText.Text = string.Format(
                CultureInfo.InvariantCulture,
                "Pre-analysis check | {0} samples | {1} compounds | {2} | {3}",
                this.rawSampleNames.Count,
                this.rawCompoundNames.Count,
                quantMode ?? "",
                preprocessDescription ?? "");

            // Moves the box plot tab to the front. IndexOf returns -1 when the tab is absent and 0
            // when it is already first; both cases skip the move.
            int boxPlotTabIndex = AnalysisTabs.Items.IndexOf(BoxPlotTab);
            if (boxPlotTabIndex > 0)
            {
                AnalysisTabs.Items.RemoveAt(boxPlotTabIndex);
                AnalysisTabs.Items.Insert(0, BoxPlotTab);
            }

            Loaded += PcaScatterWindow_Loaded;
            Activated += PcaScatterWindow_Activated;
        }

        /// <summary>
        /// Group names are refreshed before the group combos are configured. Selecting index 0
        /// shows the box plot tab, which the constructor moved to the front.
        /// </summary>
        private void PcaScatterWindow_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshRawSampleGroups();
            initializingControls = true;
            ConfigureOplsDaControls();
            ConfigureVolcanoControls();
            ConfigureBoxPlot();
            AnalysisTabs.SelectedIndex = 0;
            initializingControls = false;
            FitBoxPlotToData();
            StatusText.Text = "Pre-analysis check: review warnings and select compounds before running an analysis.";
            ShowStatisticsPrecheckCopilotMessage();
        }

        /// <summary>
        /// Group assignments may change while the window is in the background, so they are re-read
        /// on each activation after loading.
        /// </summary>
        private void PcaScatterWindow_Activated(object sender, EventArgs e)
        {
            if (IsLoaded)
                RefreshSampleGroupControls();
        }

        /// <summary>
        /// Replaces the list contents in place. With no provider, the names given to the
        /// constructor remain.
        /// </summary>
        private void RefreshRawSampleGroups()
        {
            if (sampleGroupProvider == null) return;
            var groups = sampleGroupProvider();
            rawSampleGroupNames.Clear();
            rawSampleGroupNames.AddRange(groups);
        }

        /// <summary>
        /// Remembers the four combo selections, rebuilds the combos, and restores each previous
        /// choice that still exists. If "Control" was selected and remains a group, it stays
        /// selected; if it was removed, the rebuilt default is kept.
        /// </summary>
        private void RefreshSampleGroupControls()
        {
            RefreshRawSampleGroups();
            var combos = new[] { OplsGroup1Combo, OplsGroup2Combo, VolcanoGroup1Combo, VolcanoGroup2Combo };
            var selected = combos.Select(combo => combo.SelectedItem as string).ToArray();
            initializingControls = true;
            try
            {
                ConfigureOplsDaControls();
                ConfigureVolcanoControls();
                for (int i = 0; i < combos.Length; i++)
                    if (selected[i] != null && combos[i].Items.Contains(selected[i])) combos[i].SelectedItem = selected[i];
            }
            finally { initializingControls = false; }
        }

        /// <summary>
        /// Reloads configuration and restyles the existing PCA and OPLS-DA series without rerunning
        /// any analysis. The status text is saved and restored because these updates may change it.
        /// </summary>
        internal void ApplySavedDisplaySettings()
        {
            if (statisticsClosed) return;
            string previousStatus = StatusText.Text;
            AppConfig.Load();
            configuredPointSize = AppConfig.GetPcaPointSize();
            configuredPointOpacity = AppConfig.GetPcaPointOpacity();
            LabelsCheck.IsChecked = AppConfig.GetPcaShowLabels();
            PcaChart.BeginUpdate();
            try
            {
                for (int index = 0; index < samplePointSeries.Count; index++)
                {
                    var series = samplePointSeries[index];
                    // Recovers the score points from each series' point tags. If none carry one,
                    // it falls back to matching the series title against group names, where a
                    // blank group counts as "All".
                    var points = (series.Points ?? new SeriesPoint[0])
                        .Select(point => point.Tag as PcaScorePoint).Where(point => point != null).ToList();
                    if (points.Count == 0)
                        points = scorePoints.Where(point => string.Equals(
                            string.IsNullOrWhiteSpace(point.GroupName) ? "All" : point.GroupName,
                            series.Title.Text, StringComparison.Ordinal)).ToList();
                    // A configured sample group color overrides the computed one, but only when
                    // the scores are samples, the title is a configured group name, and the stored
                    // hex text parses.
                    Color color = GetGroupColor(points, index);
                    Color groupColor;
                    if (!scoreLabel.Equals("Compound", StringComparison.OrdinalIgnoreCase)
                        && IsConfiguredSampleGroupName(series.Title.Text)
                        && TryParseColor(AppConfig.GetSampleGroupColorHex(series.Title.Text), out groupColor))
                        color = groupColor;
                    Color finalColor = ApplyPointOpacity(color);
                    series.PointStyle.Color1 = finalColor;
                    series.PointStyle.Color2 = finalColor;
                    series.PointStyle.Width = GetConfiguredScatterPointSize();
                    series.PointStyle.Height = GetConfiguredScatterPointSize();
                }
                UpdatePointAndLabelScale();
            }
            finally { PcaChart.EndUpdate(); }
            OplsChart.BeginUpdate();
            try
            {
                // OPLS-DA series are colored by their title through GetSampleGroupDisplayColor,
                // then given the configured opacity and size.
                foreach (var series in oplsPointSeries)
                {
                    Color finalColor = ApplyPointOpacity(GetSampleGroupDisplayColor(series.Title.Text));
                    series.PointStyle.Color1 = finalColor;
                    series.PointStyle.Color2 = finalColor;
                    series.PointStyle.Width = GetConfiguredScatterPointSize();
                    series.PointStyle.Height = GetConfiguredScatterPointSize();
                }
                UpdateOplsPointAndLabelScale();
            }
            finally { OplsChart.EndUpdate(); }
            // One checkbox state sets label visibility for the PCA, OPLS-DA and volcano plots.
            bool visible = LabelsCheck.IsChecked == true;
            SetSampleLabelsVisible(visible);
            SetOplsDaLabelsVisible(visible);
            SetVolcanoLabelsVisible(visible);
            // Re-applies the grid's current selection so the highlighted point matches the new
            // styling.
            UpdateSelectedPoint(ScoresGrid.SelectedItem as PcaScorePoint, false);
            StatusText.Text = previousStatus;
        }
    }
}
