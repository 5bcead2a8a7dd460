/*
 * Runs an automated demonstration that loads or checks samples, quantifies every compound
 * chromatogram with a chosen flow, and saves a Summary workbook, optionally repeated over several
 * cycles. RunDemonstrationAsync owns the run state: it sets the running flags, disables input, and
 * hooks thread messages so a key press can pause or resume, then hands each cycle to
 * RunDemonstrationOnceAsync through DemonstrationCycleRunner. Each cycle validates samples against
 * the flow, walks compound groups in RunDemonstrationQuantificationAsync, and writes the Summary
 * through the Report Sheet. Every long step checks the shared cancellation token and waits while
 * paused. A finally block restores the recorded enabled states and clears all run fields, whether
 * the run completes, is cancelled or fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace ComponentAnalysisEditor
{
    public partial class MainWindow
    {
        /// <summary>
        /// Checks the samples before any peak is changed and throws InvalidDataException to stop
        /// the cycle. It requires at least one chromatogram with a compound and, when the flow
        /// demands it, a matching method rule for each analysed target.
        /// </summary>
        private static void ValidateDemonstrationSamples(IEnumerable<Sample> source, DemonstrationFlow flow)
        {
            // A null source counts as empty, and samples with null Data are dropped, so both cases
            // end in the "no compound chromatograms" exception.
            var samples = (source ?? Enumerable.Empty<Sample>()).Where(sample => sample?.Data != null).ToList();
            if (!samples.Any(sample => sample.Data.Any(data => data?.Compound != null)))
                throw new InvalidDataException("No compound chromatograms were loaded for Demonstration. Previous samples were kept.");

            var targets = samples.SelectMany(sample => sample.Data).Where(data => data?.Compound != null).ToList();
            // The config is reloaded first so the retention time correction uses the options
            // currently saved, not ones cached earlier.
            AppConfig.Load();
            var rtCorrection = RetentionTimeCorrection.Build(targets, AppConfig.GetRetentionTimeCorrectionOptions(), null, CancellationToken.None);
            // With correction enabled, only targets that have a shift are checked against the
            // rules. Targets without a shift are left out of rule matching here.
            var analysisTargets = rtCorrection.Enabled
                ? targets.Where(data => rtCorrection.TryGetShift(data, out _)).ToList()
                : targets;
            if (flow.RequireMatchingRule)
            {
                // At most six distinct "sample / compound" labels go into the message, so a large
                // mismatch still gives a dialog of readable size.
                var unmatched = analysisTargets
                    .Where(data => Window2.FindDemonstrationRule(data, flow) == null)
                    .Select(data => data.OwnerSample?.Name + " / " + TransitionSettings.CommentBaseName(data))
                    .Distinct()
                    .Take(6)
                    .ToArray();
                if (unmatched.Length > 0)
                    throw new InvalidDataException("The data does not match the required method rules. No peak was changed.\n" +
                        "Review the compound, Q1/Q3 and exact sample names in Demonstration > Settings.\n\n" +
                        string.Join("\n", unmatched));
            }
            // Flow references are checked against every compound target, including those skipped
            // by retention time correction.
            Window2.ValidateDemonstrationFlowReferences(targets, flow);
        }

        /// <summary>
        /// Returns the chosen .xlsx path, or null when the dialog is cancelled. The default file
        /// name carries a timestamp formatted with the invariant culture, so it does not depend on
        /// regional settings.
        /// </summary>
        private string SelectDemonstrationSummaryPath(string inputDirectory)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save Demonstration Summary",
                Filter = "Excel workbook (*.xlsx)|*.xlsx",
                FilterIndex = 1,
                DefaultExt = ".xlsx",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = "MCAT_Summary_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".xlsx"
            };
            // The folder of the last saved Summary wins over the input folder. If neither exists,
            // the dialog keeps its own default folder.
            string initialDirectory = Directory.Exists(demonstrationSummaryDirectory)
                ? demonstrationSummaryDirectory : inputDirectory;
            if (Directory.Exists(initialDirectory)) dialog.InitialDirectory = initialDirectory;
            if (dialog.ShowDialog(this) != true) return null;
            // Stored only after the user confirms, so a cancelled dialog leaves the remembered
            // folder unchanged.
            demonstrationSummaryDirectory = Path.GetDirectoryName(dialog.FileName);
            return dialog.FileName;
        }

        /// <summary>
        /// Maps a selected path to the folder to browse from: a file gives its containing folder
        /// and a missing path gives null. A folder ending in .d or .raw is treated as a data item
        /// and gives its parent, so a folder named run1.d maps to the folder holding it, while any
        /// other folder maps to itself.
        /// </summary>
        private static string GetDemonstrationSelectionDirectory(string path)
        {
            if (File.Exists(path)) return Path.GetDirectoryName(Path.GetFullPath(path));
            if (!Directory.Exists(path)) return null;
            string extension = Path.GetExtension(path);
            return extension.Equals(".d", StringComparison.OrdinalIgnoreCase) ||
                   extension.Equals(".raw", StringComparison.OrdinalIgnoreCase)
                ? Path.GetDirectoryName(Path.GetFullPath(path))
                : Path.GetFullPath(path);
        }

        /// <summary>
        /// Runs with no input folder, so each cycle validates and quantifies the samples already
        /// loaded.
        /// </summary>
        private Task RunDemonstrationAsync(string summaryPath, DemonstrationFlow flow)
        {
            return RunDemonstrationAsync(summaryPath, flow, null);
        }

        private async Task RunDemonstrationAsync(string summaryPath, DemonstrationFlow flow, string inputFolder)
        {
            // A second start while a run is active is ignored without any message.
            if (scenarioRunning) return;
            // Refuses to start during an import, an interactive pick or a support data operation,
            // since the run replaces selections and may reload samples.
            if (importInProgress || Window2.IsInteractivePickInProgress || supportDataOperationRunning)
            {
                SetOperationStatus("Wait for the current data operation to finish before starting Demonstration.");
                return;
            }

            // The flags are set before the first await, so a start that arrives while this run is
            // awaiting hits the guard above.
            scenarioRunning = demonstrationRunning = true;
            scenarioPaused = false;
            demonstrationCycle = demonstrationCompound = 0;
            scenarioCancellationSource = new CancellationTokenSource();
            bool completed = false;
            int completedCycles = 0;
            // These locals feed BuildDemonstrationStopStatus, so a stop can report how many cycles
            // finished and whether a half-done cycle was dropped.
            bool currentCycleUnfinished = false;
            string lastSavedSummary = null;
            // Focus leaves the control that held it, because those controls are disabled next. The
            // main menu is made focusable so it can take focus instead.
            Keyboard.ClearFocus();
            SetDemonstrationInputState(true);
            MainMenu.Focusable = true;
            Keyboard.Focus(MainMenu);
            // Hooked for the whole run and removed in finally, so the pause key works only while a
            // demonstration runs.
            System.Windows.Interop.ComponentDispatcher.ThreadPreprocessMessage += Demonstration_PreprocessMessage;
            CopilotService.SetAutomationMessageSink(null);
            SetTaskbarIndeterminate();
            try
            {
                // The runner receives the repeat mode, count and delay, the per-cycle body, and
                // the pause and delay helpers, all tied to the one cancellation token.
                await DemonstrationCycleRunner.RunAsync(
                    flow.RepeatMode, flow.RepeatCount, flow.CycleDelayMilliseconds,
                    async (cycle, token) =>
                    {
                        demonstrationCycle = cycle;
                        // Set before the cycle runs and cleared only after its Summary is saved,
                        // so a stop in between is reported as an unfinished cycle.
                        currentCycleUnfinished = true;
                        await RunDemonstrationOnceAsync(summaryPath, flow, inputFolder, token);
                        completedCycles++;
                        // Every cycle writes the same path, so the last saved Summary is always
                        // summaryPath once any cycle completes.
                        lastSavedSummary = summaryPath;
                        currentCycleUnfinished = false;
                        SetOperationStatus("Demonstration: cycle " + cycle.ToString(CultureInfo.InvariantCulture) +
                            " complete. Summary saved: " + summaryPath);
                    },
                    WaitIfScenarioPausedAsync,
                    ScenarioDelayAsync,
                    scenarioCancellationSource.Token);
                completed = true;
            }
            catch (OperationCanceledException)
            {
                SetOperationStatus(BuildDemonstrationStopStatus("Demonstration stopped.", completedCycles,
                    currentCycleUnfinished, lastSavedSummary));
            }
            catch (Exception ex)
            {
                string stopped = BuildDemonstrationStopStatus("Demonstration stopped: " + ex.Message,
                    completedCycles, currentCycleUnfinished, lastSavedSummary);
                SetOperationStatus(stopped);
                if (IsVisible)
                    MessageBox.Show(this, stopped, "Demonstration",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // Cleanup runs on success, cancellation and error alike.
                System.Windows.Interop.ComponentDispatcher.ThreadPreprocessMessage -= Demonstration_PreprocessMessage;
                demonstrationRunning = scenarioRunning = scenarioPaused = false;
                // Completes any pending pause wait, so nothing stays awaiting a resume that can no
                // longer come.
                scenarioPauseResumeSource?.TrySetResult(true);
                scenarioPauseResumeSource = null;
                scenarioCancellationSource?.Dispose();
                scenarioCancellationSource = null;
                // Restores each control to the enabled state recorded when it was disabled, not
                // simply to enabled.
                SetDemonstrationInputState(false);
                HideScenarioCatComment();
                ClearTaskbarProgress();
                RefreshCopilotAdviceIfRunning();
            }
            // The success message is shown only after cleanup, so the window is usable again when
            // the dialog appears.
            if (completed)
            {
                SetOperationStatus("Demonstration complete (" +
                    completedCycles.ToString(CultureInfo.InvariantCulture) + " cycle(s)). Summary saved: " + summaryPath);
                CopilotService.ShowMessage("demonstration_summary_saved", this, "file", summaryPath);
                if (IsVisible)
                    MessageBox.Show(this, "Quantitation is complete (" +
                        completedCycles.ToString(CultureInfo.InvariantCulture) +
                        " cycle(s)) and the Summary workbook was saved.\n\n" + summaryPath, "Demonstration",
                        MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Composes the stop text. For example, with reason "Demonstration stopped.", 2 completed
        /// cycles, an unfinished cycle and a last Summary S, it gives "Demonstration stopped.
        /// Completed cycles: 2. Current quantitation results have been kept. The unfinished cycle
        /// was not saved. Last completed Summary: S".
        /// </summary>
        private static string BuildDemonstrationStopStatus(string reason, int completedCycles,
            bool currentCycleUnfinished, string lastSavedSummary)
        {
            return reason + " Completed cycles: " + completedCycles.ToString(CultureInfo.InvariantCulture) +
                   ". Current quantitation results have been kept." +
                   (currentCycleUnfinished ? " The unfinished cycle was not saved." : "") +
                   (lastSavedSummary == null ? " No Summary was saved by this run." : " Last completed Summary: " + lastSavedSummary);
        }

        /// <summary>
        /// Single-cycle entry for callers outside the cycle runner. It sets the cycle number to 1
        /// so the status labels read "cycle 1".
        /// </summary>
        private Task RunDemonstrationOnceAsync(string summaryPath, DemonstrationFlow flow,
            CancellationToken cancellationToken)
        {
            demonstrationCycle = 1;
            return RunDemonstrationOnceAsync(summaryPath, flow, null, cancellationToken);
        }

        /// <summary>
        /// Runs one cycle: it optionally reloads samples from inputFolder, validates them,
        /// quantifies every compound group, and saves the Summary to summaryPath.
        /// </summary>
        private async Task RunDemonstrationOnceAsync(string summaryPath, DemonstrationFlow flow, string inputFolder,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await WaitIfScenarioPausedAsync(cancellationToken);

            string cycleLabel = "Demonstration: cycle " + demonstrationCycle.ToString(CultureInfo.InvariantCulture);
            if (inputFolder != null)
            {
                SetOperationStatus(cycleLabel + " — collecting measurement data...");
                // Folder scanning runs on a worker thread so the UI stays responsive. An empty
                // result throws before the loaded samples are touched.
                string[] paths = await Task.Run(() => EnumerateDemonstrationDataPaths(inputFolder, cancellationToken), cancellationToken);
                if (paths.Length == 0)
                    throw new InvalidDataException("The selected folder contains no supported measurement data. Previous samples were kept.");
                await WaitIfScenarioPausedAsync(cancellationToken);
                SetOperationStatus(cycleLabel + " — loading " + paths.Length.ToString(CultureInfo.InvariantCulture) + " data path(s)...");
				// The validator runs as a callback, so a failed validation can stop the reload.
				// The message text says previous samples were kept in that case.
				await UIManager.Instance.SampleView.ReloadDemonstrationSamplesAsync(paths, cancellationToken,
					samples => ValidateDemonstrationSamples(samples, flow));
                cancellationToken.ThrowIfCancellationRequested();
                await WaitIfScenarioPausedAsync(cancellationToken);
            }
            else ValidateDemonstrationSamples(DataManager.Instance.Samples, flow);
            SetOperationStatus(cycleLabel + " — quantifying samples with " + flow.Name);
            demonstrationCompound = 0;
            // All samples are selected before quantification, and a short delay lets the view show
            // that selection.
            UIManager.Instance.SampleView.SelectAllSamples();
            await ScenarioDelayAsync(120, cancellationToken);
            await RunDemonstrationQuantificationAsync(cancellationToken, flow);

            cancellationToken.ThrowIfCancellationRequested();
            await WaitIfScenarioPausedAsync(cancellationToken);
            SetOperationStatus(cycleLabel + " — updating Report Sheet Summary...");
            ShowReportSheetDock();
            // Recorded in the input state map, so the finally block in RunDemonstrationAsync
            // restores the report sheet's enabled state.
            DisableDemonstrationInput(reportSheetView);
            // A Report Sheet that failed to open stops the cycle before any save is attempted.
            if (reportSheetWindow == null) throw new InvalidOperationException("Report Sheet could not be opened.");
            await reportSheetWindow.SaveDemonstrationSummaryAsync(summaryPath, cancellationToken);
        }

        /// <summary>
        /// Builds a sorted list of supported data paths from a mixed selection. Blank entries and
        /// paths that no longer exist are skipped, files are kept only if supported, and folders
        /// are scanned recursively. The set ignores case, so the same path selected twice is listed
        /// once.
        /// </summary>
        private static string[] ResolveDemonstrationDataPaths(IEnumerable<string> selectedPaths, CancellationToken cancellationToken)
        {
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string selectedPath in selectedPaths ?? Enumerable.Empty<string>())
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (string.IsNullOrWhiteSpace(selectedPath)) continue;
                string fullPath = Path.GetFullPath(selectedPath);
                if (File.Exists(fullPath))
                {
                    if (DataFactory.Instance.IsSupportedDataPath(fullPath))
                        paths.Add(DataFactory.NormalizeDataPath(fullPath));
                    continue;
                }
                if (!Directory.Exists(fullPath)) continue;
                foreach (string path in EnumerateDemonstrationDataPaths(fullPath, cancellationToken)) paths.Add(path);
            }
            return paths.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Walks the folder tree with an explicit stack rather than recursion. A vendor data
        /// folder, a .d folder or a Waters raw folder is added as one path and is not descended
        /// into, and other folders contribute their supported standalone files.
        /// </summary>
        private static string[] EnumerateDemonstrationDataPaths(string folder, CancellationToken cancellationToken)
        {
            // Fails if the folder vanished between selection and scan, which
            // RunDemonstrationOnceAsync reports as a stopped run.
            if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("The selected data folder is no longer available.");
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var pending = new Stack<string>();
            string normalized = Path.GetFullPath(folder);
            // Trailing separators are trimmed except on a root. For example, "D:\data\" becomes
            // "D:\data", while "D:\" has the same length as its root and stays unchanged.
            if (normalized.Length > Path.GetPathRoot(normalized).Length)
                normalized = normalized.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            pending.Push(normalized);
            while (pending.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string current = pending.Pop();
                string extension = Path.GetExtension(current);
                // A folder that matches one of these data layouts is kept only if DataFactory
                // supports it. Either way, its contents are not scanned further.
                if (BrukerTimsDataReader.TryResolveDataFolder(current) != null
                    || extension.Equals(".d", StringComparison.OrdinalIgnoreCase)
                    || WatersMassLynxRawDataReader.IsWatersRawFolder(current))
                {
                    if (DataFactory.Instance.IsSupportedDataPath(current))
                        paths.Add(DataFactory.NormalizeDataPath(current));
                    continue;
                }
                foreach (string file in Directory.EnumerateFiles(current))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (IsAutoPilotStandaloneDataExtension(Path.GetExtension(file)) &&
                        DataFactory.Instance.IsSupportedDataPath(file))
                        paths.Add(DataFactory.NormalizeDataPath(file));
                }
                foreach (string child in Directory.EnumerateDirectories(current))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Reparse points such as junctions and symbolic links are not followed. This
                    // keeps linked folders from being scanned twice or looping.
                    if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0) pending.Push(child);
                }
            }
            // Sorting ignoring case makes the load order stable from one cycle to the next.
            return paths.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Quantifies one analyte at a time. Chromatograms are grouped by comment base name,
        /// ignoring case, and groups run in order of their lowest compound Id. Each group is worked
        /// on a snapshot and applied back only if the loaded data has not changed meanwhile.
        /// </summary>
        private async Task RunDemonstrationQuantificationAsync(CancellationToken cancellationToken, DemonstrationFlow flow)
        {
            var samples = DataManager.Instance.Samples.Where(sample => sample?.Data != null).ToList();
            var analyteGroups = samples
                .SelectMany(sample => sample.Data.Where(data => data?.Compound != null)
                    .Select(data => new { Sample = sample, Data = data }))
                .GroupBy(item => TransitionSettings.CommentBaseName(item.Data), StringComparer.OrdinalIgnoreCase)
                .OrderBy(group => group.Min(item => item.Data.Compound.Id))
                .ToList();
            if (analyteGroups.Count == 0)
                throw new InvalidDataException("The loaded samples contain no compound chromatograms.");

            // Models are fetched once for all distinct compound names, off the UI thread, before
            // the per-group loop starts.
            string[] compoundNames = analyteGroups
                .SelectMany(group => group)
                .Select(item => item.Data.Compound.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            var models = await Task.Run(() => Window2.GetDemonstrationModels(compoundNames, cancellationToken), cancellationToken);

            int updated = 0;
            foreach (var analyteGroup in analyteGroups)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await WaitIfScenarioPausedAsync(cancellationToken);
                var analyteData = analyteGroup.Select(item => item.Data).ToList();

                // The sample selection is replaced only when it differs. SequenceEqual compares
                // order too, so the same samples in a different order also trigger a reset.
                var analyteSamples = analyteGroup.Select(item => item.Sample).Distinct().OrderBy(sample => sample.Name).ToList();
                if (!analyteSamples.SequenceEqual(listViewSamples.SelectedItems.Cast<Sample>()))
                {
                    listViewSamples.SelectedItems.Clear();
                    foreach (var sample in analyteSamples) listViewSamples.SelectedItems.Add(sample);
                }
                // The compound row is matched by the same base name as the group key. When no row
                // matches, the compound list selection is left as it is.
                var compoundRow = listViewCompound.Items.Cast<WpfCompoundView.CompoundViewData>().FirstOrDefault(row =>
                    row.TransitionModel != null && string.Equals(TransitionSettings.CommentBaseName(row.TransitionModel),
                        analyteGroup.Key, StringComparison.OrdinalIgnoreCase));
                if (compoundRow != null)
                {
                    listViewCompound.SelectedItems.Clear();
                    listViewCompound.SelectedItems.Add(compoundRow);
                    listViewCompound.ScrollIntoView(compoundRow);
                }
                UIManager.Instance.UpdateChartSingle();
                SetScenarioChartFullRange(analyteData);
                SetOperationStatus("Demonstration: cycle " + demonstrationCycle + ", compound " +
                    (demonstrationCompound + 1) + "/" + analyteGroups.Count + " — " + analyteGroup.Key);
                await ScenarioDelayAsync(80, cancellationToken);

                // Work is done on the snapshot. TryApply later writes it back only if the loaded
                // samples and settings still match it.
                var snapshot = new AnalysisBatchSnapshot(samples, analyteData, true);
                double? consensusRetentionTime = null;
                string threshold = GetThresholdText();
			// Each identity group is processed as one chromatogram row, using the models of its
			// first target's compound name. A compound with no models gets an empty file list.
			var chromatogramRows = snapshot.Targets
				.GroupBy(data => TransitionSettings.Identity(data), StringComparer.OrdinalIgnoreCase).ToList();
			var methods = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var chromatogramRow in chromatogramRows)
			{
				cancellationToken.ThrowIfCancellationRequested();
				var targets = chromatogramRow.ToList();
				string compoundName = targets[0].Compound.Name;
				string[] modelFiles;
				if (!models.TryGetValue(compoundName, out modelFiles)) modelFiles = new string[0];
				var result = await Task.Run(() => Window2.ApplyDemonstrationFlow(
					targets, modelFiles, threshold, consensusRetentionTime, flow, cancellationToken), cancellationToken);
				updated += result.Updated;
				// Method names are collected without duplicates for the status line. For example,
				// two rows using the same method show that name once.
				methods.Add(result.Method);
			}
			// Judgements are re-evaluated after every row of the group has been processed, before
			// the snapshot is applied.
			await Task.Run(() => ReevaluateDemonstrationJudgements(snapshot.Targets, cancellationToken), cancellationToken);

                cancellationToken.ThrowIfCancellationRequested();
                await WaitIfScenarioPausedAsync(cancellationToken);
                string changedComment;
                // If the data or settings changed during processing, the group is not applied and
                // the run stops with the change description.
                if (!snapshot.TryApply(DataManager.Instance.Samples, out changedComment))
                    throw new InvalidOperationException("Demonstration stopped because loaded data or settings changed. The pending compound was not applied. " + changedComment);

                // UI refresh is skipped while the dispatcher shuts down, so closing the window
                // mid-run does not touch dying controls.
                if (!Dispatcher.HasShutdownStarted)
                {
                    UIManager.Instance.UpdateCompoundListParam();
                    UIManager.Instance.UpdateChartSingle();
                }
                demonstrationCompound++;
                SetOperationStatus("Demonstration: cycle " + demonstrationCycle + ", " + demonstrationCompound + "/" +
                    analyteGroups.Count + " — " + analyteGroup.Key + " (" + string.Join(" + ", methods) + ")");
                // Yields at Background priority so pending rendering and input run before the next
                // compound starts.
                await Dispatcher.InvokeAsync(delegate { }, System.Windows.Threading.DispatcherPriority.Background,
                    cancellationToken);
                await ScenarioDelayAsync(40, cancellationToken);
            }
            // Analysis sheets are synchronised once after all groups, not after each compound.
            SynchronizeAnalysisSheets(null, null);
            SetOperationStatus("Demonstration: quantitation complete (" +
                updated + " chromatograms). Preparing Summary...");
        }

        private void MenuItemPauseDemonstration_Click(object sender, RoutedEventArgs e)
        {
            ToggleScenarioPause();
        }

        /// <summary>
        /// Captures updates for all targets, then calculates each, then applies each, using the
        /// same evaluator. A cancellation during the calculation pass stops before any Apply call
        /// runs.
        /// </summary>
        internal static void ReevaluateDemonstrationJudgements(List<CompoundData> targets,
            CancellationToken cancellationToken)
        {
            PeakJudgementEvaluator evaluator = PeakJudgementSettings.Current;
            List<PeakJudgementUpdate> updates = PeakJudgementUpdate.CaptureBatch(targets, evaluator);
            foreach (PeakJudgementUpdate update in updates)
            {
                cancellationToken.ThrowIfCancellationRequested();
                update.Calculate(evaluator);
            }
            foreach (PeakJudgementUpdate update in updates)
            {
                cancellationToken.ThrowIfCancellationRequested();
                update.Apply(evaluator);
            }
        }

        /// <summary>
        /// Thread message hook that toggles pause for one specific key-down message and marks it
        /// handled, so the key does not reach other controls. Messages already handled are left
        /// alone.
        /// </summary>
        private void Demonstration_PreprocessMessage(ref System.Windows.Interop.MSG message, ref bool handled)
        {
            if (handled || message.message != 0x0100) return;
            if (message.wParam.ToInt32() == 27)
            {
                // The flagged bit marks an auto-repeated key, so holding the key toggles pause
                // only once, although every repeat is still swallowed.
                bool isAutorepeat = (message.lParam.ToInt64() & 0x40000000L) != 0;
                if (!isAutorepeat) ToggleScenarioPause();
                handled = true;
            }
        }

        /// <summary>
        /// Start and Settings are disabled while running, and Pause and Stop are enabled only then.
        /// </summary>
        private void SetDemonstrationInputState(bool running)
        {
            MenuItemDemonstrationStart.IsEnabled = !running;
            MenuItemDemonstrationSettings.IsEnabled = !running;
            MenuItemDemonstrationPause.IsEnabled = MenuItemDemonstrationStop.IsEnabled = running;
            if (running)
            {
                // These menus, lists and views are disabled through DisableDemonstrationInput, so
                // their prior states are recorded for restoration.
                UIElement[] elements = new UIElement[] { MenuItemFile, MenuItemEdit, MenuItemSetting, listViewSamples,
                    listViewCompound, chromatogramWorkspace, editSheetView, reportSheetView, calibrationCurveView };
                foreach (var element in elements) DisableDemonstrationInput(element);
            }
            else
            {
                // Restores each recorded element, then clears the map so the next run records
                // fresh states.
                foreach (var pair in demonstrationInputStates) pair.Key.IsEnabled = pair.Value;
                demonstrationInputStates.Clear();
            }
        }

        /// <summary>
        /// Null elements are ignored. An element already in the map keeps its first recorded state,
        /// so disabling it again mid-run cannot cause it to be restored as disabled.
        /// </summary>
        private void DisableDemonstrationInput(UIElement element)
        {
            if (element == null) return;
            if (!demonstrationInputStates.ContainsKey(element)) demonstrationInputStates.Add(element, element.IsEnabled);
            element.IsEnabled = false;
        }

        /// <summary>
        /// Restores one element to its recorded state and forgets it. Elements never recorded are
        /// left unchanged.
        /// </summary>
        private void RestoreDemonstrationInput(UIElement element)
        {
            bool wasEnabled;
            if (element != null && demonstrationInputStates.TryGetValue(element, out wasEnabled))
            {
                element.IsEnabled = wasEnabled;
                demonstrationInputStates.Remove(element);
            }
        }
    }
}
