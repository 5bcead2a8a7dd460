/*
 * Connects the AI support session to the editor and builds the docked main layout. Support
 * requests list loaded samples and compounds, open result windows that close with the main window,
 * open the HTML manual, and run data plans. A data plan loads or reuses samples and can pass them
 * to a peak-picking run. That run validates its targets, runs a preferred pass with an AutoPick
 * fallback, checks that the threshold is unchanged, applies the batch and refreshes the views. A
 * shared busy flag and the scenario and import flags keep these runs from overlapping. The docking
 * setup moves the XAML controls into a DockingManager, restores the saved layout, and opens
 * visible sheet docks at background priority once the window has loaded.
 */
using AvalonDock;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// Shows the peak judgement load warning as an owned message box after the window first
        /// renders, so the dialog has a visible owner.
        /// </summary>
        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            // The flag limits the check to one pass per window instance.
            if (peakFlowLoadChecked) return;
            peakFlowLoadChecked = true;
            // Current is read and the value discarded, so LoadWarning is only checked after that
            // access has happened.
            _ = PeakJudgementSettings.Current;
            if (!string.IsNullOrEmpty(PeakJudgementSettings.LoadWarning))
            {
                MessageBox.Show(this,
                    PeakJudgementSettings.LoadWarning +
                    "\n\nThe original file has not been overwritten. Open Help → Setting → Flowchart → Peak Judgement to inspect or repair the flow.",
                    "Peak judgement flow", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        #region ChatGPT support

        internal string ListSupportData(string action)
        {
            List<Sample> samples = ReadSupportSampleOrder().ToList();
            if (action == "list_samples")
            {
                return samples.Count == 0 ? "No samples are loaded." : "Samples (" + samples.Count + ")\n" + string.Join("\n",
                    samples.Take(100).Select((s, i) => (i + 1) + ": " + s.Name + " / Group: " + s.GroupName));
            }
            // A null Data list counts as empty, and entries without a Compound are skipped.
            // Distinct compares the whole formatted line, so the same ID only collapses when its
            // name and comment-based name also match.
            List<string> compounds = samples.SelectMany(s => s.Data ?? new List<CompoundData>()).Where(d => d?.Compound != null)
                .Select(d => "ID " + d.Compound.Id + ": " + d.Compound.Name + " / Classification and summary name (Comment preferred): " + TransitionSettings.CommentBaseName(d))
                .Distinct().ToList();
            return compounds.Count == 0 ? "No compounds are available." : "Compounds (" + compounds.Count + " total, showing up to 100). Classification and summaries use the Comment name.\n" + string.Join("\n", compounds.Take(100));
        }

        /// <summary>
        /// Opens the sheet without a recalculation callback.
        /// </summary>
        internal string ShowSupportLipidClassSheet(LipidSummaryResult result)
        {
            return ShowSupportLipidClassSheet(result, null);
        }

        /// <summary>
        /// Refuses to open when there are neither summary rows nor classification candidates. A
        /// result with only classification candidates still opens, and it gets its own return
        /// message.
        /// </summary>
        internal string ShowSupportLipidClassSheet(LipidSummaryResult result, Func<IList<LipidClassRule>, LipidSummaryResult> recalculate, Action<LipidSummaryResult> applied = null, bool showClassification = false)
        {
            if (result == null || (result.Rows.Count == 0 && result.Classification.Count == 0))
                throw new InvalidOperationException("No class summary or classification candidates are available. Load the measured data first.");
            var window = new SupportLipidClassWindow(result, recalculate, applied, showClassification);
            // Attaching before Show means a sheet opened while the main window is closing still
            // gets closed with it.
            AttachSupportResultLifetime(window);
            window.Show();
            if (result.Rows.Count == 0)
                return "Opened " + result.Classification.Count + " classification candidates in a separate SpreadsheetGear window. No compounds are currently included. Review the classifications and exclusion reasons, then recalculate if you change the inclusion settings.";
            // The sample and class counts are distinct values taken from the summary rows, not
            // from the classification list.
            return "The class summary and share charts are now open in a separate SpreadsheetGear window. " +
                result.Rows.Select(r => r.Sample).Distinct().Count() + " samples and " +
                result.Rows.Select(r => r.LipidClass).Distinct().Count() +
                " classes. Shares are relative to valid peak area in each sample. The classification table includes the classification basis and exclusion reasons.";
        }

        /// <summary>
        /// A trimmed, case-insensitive "selected" is replaced by the name resolved from the current
        /// compound selection. Any other text, including null, goes to the search unchanged.
        /// </summary>
        internal async Task<string> ShowSupportCompoundDetailsAsync(string target, System.Threading.CancellationToken token)
        {
            if (string.Equals((target ?? "").Trim(), "selected", StringComparison.OrdinalIgnoreCase))
                target = SupportCompoundQuery.ResolveSelected(UIManager.Instance.CurrentSelectedCompounds);
            PubChemSearchResult result;
            // The client is disposed as soon as the search returns, before any window is created.
            using (var client = new PubChemClient()) result = await client.SearchAsync(target, token);
            // Checked again after the await so a search cancelled late does not open a window.
            token.ThrowIfCancellationRequested();
            // When nothing is found, no window opens, but the same spoken summary is still
            // returned.
            if (result.Compounds.Count == 0) return result.SpokenSummary();
            var window = new SupportCompoundWindow(result);
            AttachSupportResultLifetime(window);
            window.Show();
            return result.SpokenSummary();
        }

        /// <summary>
        /// Has the same precondition as showing the sheet and returns the path that the workbook
        /// export reports.
        /// </summary>
        internal string ExportSupportLipidClassSheet(LipidSummaryResult result, string target)
        {
            if (result == null || (result.Rows.Count == 0 && result.Classification.Count == 0))
                throw new InvalidOperationException("No class summary or classification candidates are available. Load the measured data first.");
            string path = SupportLipidWorkbook.Export(result, target);
            return "Saved the class summary and classification table as an Excel workbook: " + path;
        }

        /// <summary>
        /// Closes the child window when the main window closes. Once the child closes on its own,
        /// the handler is removed, so the main window no longer references it or calls Close on it
        /// a second time.
        /// </summary>
        private void AttachSupportResultLifetime(Window window)
        {
            EventHandler onHostClosed = (sender, args) => window.Close();
            Closed += onHostClosed;
            window.Closed += (sender, args) => Closed -= onHostClosed;
        }

        /// <summary>
        /// Gives history popups the same close-with-host behaviour as result windows.
        /// </summary>
        internal void AttachSupportHistoryLifetime(Window popup)
        {
            AttachSupportResultLifetime(popup);
        }

        /// <summary>
        /// If a session is still running, it is brought forward instead of creating a second one. A
        /// session that has stopped is disposed before it is replaced. Start-up failures go to the
        /// status bar instead of propagating.
        /// </summary>
        private void MenuItemChatGpt_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (automationSession != null && automationSession.IsRunning) { automationSession.Activate(); return; }
                automationSession?.Dispose(); automationSession = new AutomationHostSession(this);
                SetOperationStatus("AI support started.");
            }
            catch (Exception ex) { SetOperationStatus("Could not start AI support: " + ex.Message); }
        }

        private void MenuItemStopAiSupport_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the field lets the next ChatGPT menu click create a new session.
            automationSession?.Dispose(); automationSession = null;
            SetOperationStatus("AI support stopped. Cancellation has been requested for any operation in progress.");
        }

        /// <summary>
        /// Puts the English context advice and the formatted "workspace" message into one reply,
        /// separated by a blank line.
        /// </summary>
        internal string GetSupportAdvice()
        {
            var messages = new[]
            {
                BuildCopilotAdvice("en"),
                CopilotService.FormatMessage(CopilotService.GetMessage("workspace", ""))
            };
            return string.Join(Environment.NewLine + Environment.NewLine, messages);
        }

        internal string GetSupportMemorySummary()
        {
            return CopilotWindow.GetMemorySummary();
        }

        internal IDisposable SubscribeSupportGuidance(Action<string> sink)
        {
            return CopilotService.SubscribeSupportGuidance(sink);
        }

        internal string SearchSupportGuidance(string query)
        {
            return CopilotService.SearchSupportGuidance(query);
        }

        /// <summary>
        /// Maps the fixed guidance action strings to their handlers, and any unknown action throws.
        /// </summary>
        internal string ExecuteSupportGuidanceAction(string action)
        {
            switch (action)
            {
                case "explain_current": return GetSupportAdvice();
                case "show_memory": return GetSupportMemorySummary();
                case "open_manual":
                    string result = OpenSupportManual();
                    // Success is detected by exact text match, so this literal must stay identical
                    // to the success string that OpenSupportManual returns. Every other message
                    // becomes an exception.
                    if (result != "Opened the configured HTML manual.") throw new InvalidOperationException(result);
                    return result;
                default: throw new InvalidOperationException("This guidance action is not supported.");
            }
        }

        /// <summary>
        /// Reports problems as returned messages instead of exceptions. The checks run in order:
        /// the path must be configured and exist, and its extension must be .html or .htm, compared
        /// case-insensitively. Only then is the file opened.
        /// </summary>
        internal string OpenSupportManual()
        {
            string path = AppConfig.GetCopilotManualPath();
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return "The HTML manual was not found. Set HTML manual in Setting.";

            string extension = Path.GetExtension(path);
            if (!extension.Equals(".html", StringComparison.OrdinalIgnoreCase) &&
                !extension.Equals(".htm", StringComparison.OrdinalIgnoreCase))
                return "Select an HTML file for HTML manual.";

            try
            {
                // UseShellExecute lets the OS open the file with the application registered for
                // HTML.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                return "Opened the configured HTML manual.";
            }
            catch { return "Could not open the HTML manual. Check the file path and its default application."; }
        }

        /// <summary>
        /// Refuses to start while another support operation, scenario, import or interactive pick
        /// is active. The busy flag is cleared in finally, so an exception or cancellation does not
        /// leave it set.
        /// </summary>
        internal async Task<List<Sample>> ExecuteChatGptPlanAsync(AssistantPlan plan, string folder, IProgress<string> progress, System.Threading.CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (supportDataOperationRunning || scenarioRunning || importInProgress || Window2.IsInteractivePickInProgress)
                throw new InvalidOperationException("Another import or analysis is running. Try again after it finishes.");
            supportDataOperationRunning = true;
            try { return await ExecuteSupportDataPlanAsync(plan, folder, progress, token); }
            finally { supportDataOperationRunning = false; }
        }
        /// <summary>
        /// Handles four plan actions: summarize_current, analyze_current, load_folder and
        /// analyze_folder. Only the two analyze actions need the license flag. The current-sample
        /// actions return the loaded samples, while the folder actions load new sources first.
        /// </summary>
        private async Task<List<Sample>> ExecuteSupportDataPlanAsync(AssistantPlan plan, string folder, IProgress<string> progress, System.Threading.CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (scenarioRunning) throw new InvalidOperationException("Another automated operation is running.");
            if (plan.Action == "analyze_folder" || plan.Action == "analyze_current")
            {
                if (!lisencefile)
                    throw new InvalidOperationException("MCAT is currently read-only. Analysis requires an active MCAT license or trial.");
            }
            if (plan.Action == "summarize_current" || plan.Action == "analyze_current")
            {
                if (DataManager.Instance.Samples.Count == 0) throw new InvalidOperationException("No samples are loaded.");
                // A copy is taken so that the returned list does not follow later changes to the
                // shared sample collection.
                var current = DataManager.Instance.Samples.ToList();
                if (plan.Action == "analyze_current") await AnalyzeChatGptSamplesAsync(current, progress, token, "ai_meta");
                else progress.Report("Using the existing peak areas of the current samples without reanalysis.");
                return current;
            }
            if (plan.Action != "analyze_folder" && plan.Action != "load_folder") throw new InvalidOperationException("This action is not supported.");
            AppConfig.EnsureLoaded();
            if (UIManager.Instance.SampleView == null) throw new InvalidOperationException("The Sample view has not been initialized.");
            // Only an existing absolute path is accepted. This keeps relative paths from being
            // resolved against the process working directory.
            if (string.IsNullOrWhiteSpace(folder) || !Path.IsPathRooted(folder) || !Directory.Exists(folder)) throw new DirectoryNotFoundException("Check the absolute path of the configured folder.");
            string root = Path.GetFullPath(folder);
            progress.Report("Target folder: " + root + " (top-level entries only)");
            // Runs the enumeration on the thread pool and looks only at top-level entries,
            // checking cancellation for each one. Reparse points such as links are skipped.
            // Folders are kept only with a .d or .raw extension, and files only with a supported
            // standalone extension. The case-insensitive sort gives a stable load order.
            string[] paths = await Task.Run(() => Directory.EnumerateFileSystemEntries(root)
                .Select(p => { token.ThrowIfCancellationRequested(); return p; })
                .Where(p => (File.GetAttributes(p) & FileAttributes.ReparsePoint) == 0)
                .Where(p => Directory.Exists(p) ? new[] { ".d", ".raw" }.Contains(Path.GetExtension(p).ToLowerInvariant())
                    : IsAutoPilotStandaloneDataExtension(Path.GetExtension(p))).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray(), token);
            token.ThrowIfCancellationRequested();
            if (paths.Length == 0) throw new InvalidDataException("No supported measurement data were found directly in the configured folder.");
            // Limits one request to 1,000 entries.
            if (paths.Length > 1000) throw new InvalidDataException("Up to 1,000 data entries can be loaded at once. Split them into separate folders.");
            var view = UIManager.Instance.SampleView;
            // Sources that are already loaded are skipped, so repeating a request does not add
            // duplicate samples.
            string[] newPaths = paths.Where(p => !view.IsSampleSourceLoaded(p)).ToArray();
            progress.Report(paths.Length + " data entries to process. New entries to load: " + newPaths.Length + ".");
            await view.LoadSamplesForAssistantAsync(newPaths, token);
            token.ThrowIfCancellationRequested();
            // Every path is checked again after loading, including paths loaded earlier. Any path
            // without a loaded sample stops the plan, but the samples that did load are kept.
            string[] failedPaths = paths.Where(p => !view.IsSampleSourceLoaded(p)).ToArray();
            if (failedPaths.Length > 0)
                throw new InvalidDataException("The summary was stopped because some entries could not be loaded. Loaded samples have been retained.\n" + string.Join("\n", failedPaths));
            // One source can yield several samples, and Distinct removes a sample that more than
            // one path returns.
            List<Sample> samples = paths.SelectMany(p => view.GetSamplesForSourcePath(p)).Where(s => s != null).Distinct().ToList();
            if (plan.Action == "analyze_folder") await AnalyzeChatGptSamplesAsync(samples, progress, token, "ai_meta");
            else progress.Report("Loading complete: " + samples.Count + " samples. No new analysis has been run yet.");
            return samples;
        }
        /// <summary>
        /// Each sample needs at least one compound trace, and every trace needs a compound and
        /// series points, before peak picking runs. The targets are all traces of those samples.
        /// </summary>
        private async Task AnalyzeChatGptSamplesAsync(List<Sample> samples, IProgress<string> progress, System.Threading.CancellationToken token, string requestedMode = "ai_meta")
        {
            if (samples == null || samples.Any(s => s?.Data == null || s.Data.Count == 0 || s.Data.Any(d => d?.Compound == null || d.SeriesPoints == null || d.SeriesPoints.Length == 0)))
                throw new InvalidDataException("Some samples are missing chromatograms. The summary will not run.");
            await RunSupportPeakPickTargetsAsync(samples, samples.SelectMany(s => s.Data).Distinct().ToList(), requestedMode, progress, token);
        }

        /// <summary>
        /// Runs peak picking on the given traces and applies the results only if every consistency
        /// check passes. It then sets LastSupportPickExplanation, which callers can read to learn
        /// which engine was used.
        /// </summary>
        internal async Task RunSupportPeakPickTargetsAsync(IList<Sample> samples, IList<CompoundData> targets, string requestedMode, IProgress<string> progress, System.Threading.CancellationToken token)
        {
            // Cleared first so that a run which fails does not leave the previous explanation
            // behind.
            LastSupportPickExplanation = "";
            token.ThrowIfCancellationRequested();
            if (scenarioRunning || importInProgress || Window2.IsInteractivePickInProgress)
                throw new InvalidOperationException("AI support analysis was stopped because another analysis started. Try again after it finishes.");
            RequireSupportAnalysisLicense();
            AppConfig.EnsureLoaded();
            string mode = SupportOperationArguments.PickMode(requestedMode);
            // Copies with duplicates removed, so changes to the caller's lists during the awaits
            // do not affect this run. Every sample must still be in the loaded sample collection.
            List<Sample> captured = samples?.Distinct().ToList();
            List<CompoundData> capturedTargets = targets?.Distinct().ToList();
            if (captured == null || captured.Count == 0 || captured.Any(s => s == null || !DataManager.Instance.Samples.Contains(s)))
                throw new InvalidOperationException("The target samples are no longer loaded.");
            // Any target that does not belong to one of the captured samples is rejected, as is a
            // trace without points.
            var available = new HashSet<CompoundData>(captured.SelectMany(s => s.Data ?? new List<CompoundData>()));
            if (capturedTargets == null || capturedTargets.Count == 0)
                throw new InvalidDataException("No chromatograms are available for analysis.");
            if (capturedTargets.Any(d => d?.Compound == null || !available.Contains(d) || d.SeriesPoints == null || d.SeriesPoints.Length == 0))
                throw new InvalidDataException("A requested chromatogram is missing or no longer belongs to the target samples.");
            progress?.Report(capturedTargets.Count + " target chromatograms are being analyzed with the existing peak-picking engine...");
            targets = capturedTargets;
            // In "auto" mode both passes share one snapshot object. Any other mode gives the
            // preferred pass its own snapshot built from the same samples and targets.
            var fallbackBatch = new AnalysisBatchSnapshot(DataManager.Instance.Samples, targets);
            var preferredBatch = mode == "auto"
                ? fallbackBatch
                : new AnalysisBatchSnapshot(DataManager.Instance.Samples, targets);
            // Captured before the run and compared after it, so results computed with an older
            // threshold are never applied.
            string threshold = GetThresholdText();
            double autoFrom = AppConfig.GetAutoPickFromMin(), autoTo = AppConfig.GetAutoPickToMin();
            // Puts the AutoPick window in ascending order. For example, a from value of 12 and a
            // to value of 3 become 3 and 12.
            if (autoFrom > autoTo) { var swap = autoFrom; autoFrom = autoTo; autoTo = swap; }
            double autoWidth = AppConfig.GetAutoPickWidthMin();
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // Starting at -200 lets the first message through immediately, because at 0 ms the gap
            // is exactly 200. After that, a message arriving less than 200 ms after the last one
            // that was reported is dropped. The final summary lines use the unthrottled progress
            // instead.
            long lastReport = -200;
            IProgress<string> throttledProgress = new DelegateProgress<string>(message =>
            {
                if (clock.ElapsedMilliseconds - lastReport < 200) return;
                lastReport = clock.ElapsedMilliseconds;
                progress?.Report(message);
            });
            // The sequence receives the preferred pick delegate and the AutoPick fallback
            // delegate. It returns the batch to apply, the number of updated traces and whether
            // AutoPick was used.
            var run = await SupportPickSequence.RunAsync(
                mode, fallbackBatch, preferredBatch,
                (working, cancellation) => Window2.ApplyPreferredPickForSupport(working, mode, throttledProgress, threshold, cancellation),
                (working, cancellation) => Window2.ApplyAutoPickForSupport(working, autoFrom, autoTo, autoWidth, threshold, throttledProgress, cancellation),
                progress, token); var batch = run.Batch; int updated = run.Updated;
            token.ThrowIfCancellationRequested();
            // Zero updated traces stops the run before anything is applied.
            if (updated == 0) throw new InvalidOperationException("No analysis results were updated. Check the peak-picking settings and target compounds. The summary will not run.");
            if (!string.Equals(threshold, GetThresholdText(), StringComparison.Ordinal))
                throw new InvalidOperationException("The intensity threshold changed during analysis, so the results were not applied. Run the analysis again with the current settings.");
            // The batch is applied against the current sample collection, and any refusal reason
            // is raised as an exception.
            if (!batch.TryApply(DataManager.Instance.Samples, out string error)) throw new InvalidOperationException(error);
            LastSupportPickExplanation = run.UsedAutoPick
                ? (mode == "auto" ? "Processed with AutoPick." : "AI/MetaPick was unavailable, so AutoPick was used.")
                : "Processed with AI/MetaPick.";
            // From here the peaks are already applied, so a refresh error is not rethrown. It is
            // appended to the explanation and reported, and a failure while reporting it is
            // ignored.
            try
            {
                progress?.Report("Peak-picking results applied (updated " + updated + " / target traces " + targets.Count + "). Refreshing views...");
                UIManager.Instance.UpdateCompoundListParam(); UIManager.Instance.UpdateChartSingle(); SynchronizeAnalysisSheets();
                progress?.Report("Analysis complete (updated " + updated + " / target traces " + targets.Count + ").");
            }
            catch (Exception uiException)
            {
                LastSupportPickExplanation += " Peaks already applied; view refresh incomplete: " + uiException.Message;
                try { progress?.Report(LastSupportPickExplanation); } catch { }
            }
        }
        #endregion

        /// <summary>
        /// Rebuilds the main window content around an AvalonDock DockingManager, reusing the
        /// controls declared in XAML.
        /// </summary>
        private void InitializeDockingWorkspace()
        {
            dockingLayoutPath = ConfigFilePaths.GetPath("layout.txt");
            legacyDockingLayoutPath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MCAT60_float", "docking-layout.xml");
            // A WPF element can have only one parent, so each reused control is removed from its
            // XAML container before it is placed again.
            DetachFromParent(listViewSamples);
            DetachFromParent(CompoundWorkspace);
            DetachFromParent(chartSingle);
            DetachFromParent(RightControlScrollViewer);
            DetachFromParent(AutoPilotCatBubble);

            listViewSamples.Margin = new Thickness(0);
            CompoundWorkspace.Margin = new Thickness(0);
            listViewCompound.Margin = new Thickness(0);
            chartSingle.Margin = new Thickness(1);
            // The chromatogram area gives the plots a star-sized column and the right-hand
            // controls a fixed 220-pixel column.
            chromatogramWorkspace = new Grid();
            chromatogramWorkspace.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
            chromatogramWorkspace.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
            var plots = CreateChromatogramPlots();
            Grid.SetColumn(plots, 0);
            Grid.SetColumn(RightControlScrollViewer, 1);
            chromatogramWorkspace.Children.Add(plots);
            chromatogramWorkspace.Children.Add(RightControlScrollViewer);
            // The root grid is emptied, including its row and column definitions, so the docking
            // manager fills it as its only layout child.
            MainRootGrid.Children.Clear();
            MainRootGrid.ColumnDefinitions.Clear();
            MainRootGrid.RowDefinitions.Clear();
            dockingManager = new DockingManager();
            dockingManager.AnchorableContextMenu = CreateDockPositionMenu();
            dockingManager.DocumentContextMenu = CreateDockPositionMenu();
            dockingManager.AnchorableHiding += DockingManager_AnchorableHiding;
            InitializeDockChromeTheme();
            MainRootGrid.Children.Add(dockingManager);
            // The bubble is added after the docking manager with a high Z-index, so it floats over
            // the top-right of every docked pane.
            AutoPilotCatBubble.HorizontalAlignment = HorizontalAlignment.Right;
            AutoPilotCatBubble.VerticalAlignment = VerticalAlignment.Top;
            Panel.SetZIndex(AutoPilotCatBubble, 1000);
            MainRootGrid.Children.Add(AutoPilotCatBubble);

            // Order matters here. The default layout is built first, the saved layout is restored
            // over it, missing supplementary panes are recreated, titles are normalised, and the
            // permanent panes are forced visible.
            BuildDefaultDockLayout();
            RestoreDockLayout();
            EnsureSupplementaryDockContentsExist();
            NormalizeDockTitles();
            EnsurePermanentDockContentsVisible();
            Loaded += MainWindow_RestoredDockContentsLoaded;
            listViewCompound.SelectionChanged += CalibrationSelectionChanged;
            listViewSamples.SelectionChanged += CalibrationSelectionChanged;
            Closing += MainWindow_DockingClosing;
            Closed += (sender, args) => { reportSheetWindow?.StopLiveReportSynchronization(); };
        }

        /// <summary>
        /// Unsubscribes itself so it runs once. The work is then deferred to Background priority so
        /// restored panes have been laid out first. It does nothing if the window is hidden,
        /// unlicensed or shutting down.
        /// </summary>
        private void MainWindow_RestoredDockContentsLoaded(object sender, RoutedEventArgs e)
        {
            Loaded -= MainWindow_RestoredDockContentsLoaded;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!IsVisible || !lisencefile || Dispatcher.HasShutdownStarted) return;
                bool showEditSheet = FindDockContent(EditSheetContentId)?.IsHidden == false;
                bool showReportSheet = FindDockContent(ReportSheetContentId)?.IsHidden == false;
                bool showCalibrationCurve = FindDockContent(CalibrationCurveContentId)?.IsHidden == false;
                // Records which sheet panes the restored layout left visible.
                foreach (string contentId in new[] { EditSheetContentId, ReportSheetContentId, CalibrationCurveContentId })
                {
                    if (FindDockContent(contentId)?.IsHidden == false)
                        initiallyPlacedDockContents.Add(contentId);
                }
                if (showEditSheet && editSheetWindow == null) RefreshEditSheetDock();
                calibrationCurveRequested = showCalibrationCurve;
                // The report sheet is refreshed whenever the calibration curve is shown, and this
                // happens before the curve dock is displayed.
                if (showReportSheet || showCalibrationCurve) RefreshReportSheetDock();
                if (showCalibrationCurve) ShowCalibrationCurveDock(activate: false);
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Builds the shared context menu for anchorable and document panes. Opening it also shows
        /// the Copilot "dock_position_menu" message.
        /// </summary>
        private static ContextMenu CreateDockPositionMenu()
        {
            var menu = new ContextMenu();
            menu.Opened += (sender, args) => CopilotService.ShowMessage(
                "dock_position_menu", Application.Current?.MainWindow);
            menu.Items.Add(CreateDockPositionMenuItem("Float", "FloatCommand"));
            menu.Items.Add(CreateDockPositionMenuItem("Dock", "DockCommand"));
            menu.Items.Add(CreateDockPositionMenuItem("Auto Hide", "AutoHideCommand"));
            menu.Items.Add(new Separator());
            menu.Items.Add(CreateDockPositionMenuItem("Hide", "HideCommand"));
            return menu;
        }
        private static MenuItem CreateDockPositionMenuItem(string title, string command)
        {
            var item = new MenuItem { Header = title };
            // Command is bound by property name on the menu's data context, so the name must match
            // a command property exposed there.
            item.SetBinding(MenuItem.CommandProperty, new Binding(command));
            return item;
        }

        /// <summary>
        /// SelectionChanged is a routed event. Events bubbling up from nested selectors are
        /// ignored, and only the two lists' own changes count.
        /// </summary>
        private void CalibrationSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!ReferenceEquals(e.OriginalSource, sender)) return;
            // Merges a burst of selection changes into one queued refresh, and only while the
            // calibration curve is requested.
            if (!calibrationCurveRequested || calibrationSelectionRefreshQueued) return;
            calibrationSelectionRefreshQueued = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The flag is reset before the refresh, so a change made during it queues another
                // refresh.
                calibrationSelectionRefreshQueued = false;
                ShowCalibrationCurveDock(activate: false);
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
    }
}
