/*
 * Runs the actions that the AI-support pipe sends to the main window. ExecuteSupportOperationAsync
 * routes on the action name to compound selection and zoom, data loading, peak picking, statistics
 * windows and RT-worksheet quantitation. ExecuteSupportFileOperationAsync handles XIC setup, the
 * threshold, project save and load, and area import and export, and holds
 * supportDataOperationRunning while it runs. Actions that change data capture the data or
 * selection state before any background work and check it again afterwards. If anything moved,
 * they throw before applying results, and committed changes go through
 * AnalysisBatchSnapshot.TryApply.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Axes;

using AvalonDock;
using AvalonDock.Layout;
using AvalonDock.Layout.Serialization;


using System.Windows.Controls;


using Color = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;
using ColorConverter = System.Windows.Media.ColorConverter;
using Point = System.Windows.Point;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds a normal HTML support heatmap report of quantitated peak areas.
        /// </summary>
        internal string ShowSupportHeatmap(string target, string value, CancellationToken token, IList<LipidClassRule> classification = null)
        {
            // Checks for cancellation before building the report rows, which draws on every loaded
            // sample and the current compound selection.
            token.ThrowIfCancellationRequested();
            var built = SupportHtmlReport.Build(DataManager.Instance.Samples.ToList(), UIManager.Instance.CurrentSelectedCompounds, classification, target, value, token);
            // Checks cancellation again after the HTML is generated, so a cancelled request never
            // opens a window.
            string html = SupportHtmlReport.CreateHtml(built, token);
            token.ThrowIfCancellationRequested();
            var window = new SupportHtmlReportWindow(html);
            // The window is passed to AttachSupportResultLifetime before it is shown.
            AttachSupportResultLifetime(window);
            window.Show();
            // The reply reports the built row and sample counts and names the colour scale that
            // the builder chose through RowZScore.
            return "A heatmap of measured peak areas is now open in a separate HTML window. "
                + built.Rows.Count + " rows and " + built.Samples.Count + " samples. "
                + "The x-axis follows sample order, and missing values are blank. "
                + (built.RowZScore ? "Colors show within-row z-scores. " : "Colors show peak area. ")
                + "Close the window at any time using the X in the upper-right corner.";
        }

        /// <summary>
        /// Guard for actions that change analysis results. It throws instead of returning a flag,
        /// so callers stop before any state is touched.
        /// </summary>
        private void RequireSupportAnalysisLicense()
        {
            if (!lisencefile)
            {
                throw new InvalidOperationException("The application is currently read-only. "
                    + "Activate the MCAT license to perform this operation.");
            }
        }

        /// <summary>
        /// Resolves a selector against the samples in the order the list view shows them, together
        /// with the current selection. Other code here passes "all" to it.
        /// </summary>
        internal List<Sample> ResolveSupportSamples(string selector)
        {
            return SupportOperationArguments.Samples(ReadSupportSampleOrder().ToList(),
                UIManager.Instance.CurrentSelectedSamples, selector);
        }

        private void SelectSupportSamples(IList<Sample> samples)
        {
            // Replaces the list-view selection with the given samples. It scrolls only when the
            // list is non-empty, because indexing samples[0] on an empty list would fail.
            listViewSamples.SelectedItems.Clear();
            foreach (var sample in samples) listViewSamples.SelectedItems.Add(sample);
            if (samples.Count > 0) listViewSamples.ScrollIntoView(samples[0]);
        }

        /// <summary>
        /// Returns one compound name for a report, or "" when the target is blank or exactly "all".
        /// Only "selected" is compared without regard to case.
        /// </summary>
        private string ResolveSupportCompoundReportName(string target,
            bool allowReportLabel = false)
        {
            if (string.IsNullOrWhiteSpace(target) || target == "all") return "";
            if (target.Equals("selected", StringComparison.OrdinalIgnoreCase))
            {
                var selected = UIManager.Instance.CurrentDisplayedCompound;
                if (selected?.Compound == null)
                    throw new InvalidOperationException("Select a compound in MCAT first.");
                // With allowReportLabel and a non-blank comment, the displayed compound is named
                // as "Name [Comment]". For example, compound Foo with comment " IS " becomes "Foo
                // [IS]".
                return allowReportLabel && !string.IsNullOrWhiteSpace(selected.Comment)
                    ? selected.Compound.Name + " [" + selected.Comment.Trim() + "]"
                    : selected.Compound.Name;
            }
            // Gathers compound data from every loaded sample, treating a null Data list as empty
            // and skipping entries without a Compound.
            var compounds = DataManager.Instance.Samples
                .SelectMany(s => s.Data ?? new System.Collections.Generic.List<CompoundData>())
                .Where(d => d?.Compound != null).ToList();
            // With allowReportLabel, a target that equals some "Name [Comment]" label, ignoring
            // case, is returned as given after trimming. For example, " foo [IS] " matches
            // compound Foo with comment "IS" and returns "foo [IS]".
            if (allowReportLabel && compounds.Any(d =>
                    !string.IsNullOrWhiteSpace(d.Comment)
                    && string.Equals(d.Compound.Name + " [" + d.Comment.Trim() + "]",
                        target.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                return target.Trim();
            }
            // Otherwise the target is matched through SupportOperationArguments.Compounds, and
            // names are deduplicated without regard to case. Zero or several distinct names are
            // errors, so a report always gets exactly one compound.
            var names = SupportOperationArguments.Compounds(compounds, target)
                .Select(d => d.Compound.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (names.Count != 1) throw new InvalidOperationException(names.Count == 0
                ? "The specified compound was not found. Check its name or ID."
                : "This ID matches multiple compounds. Specify the compound name.");
            return names[0];
        }

        /// <summary>
        /// Selects the compound rows that match a target in the compound list. When zoom is set, it
        /// also fits the chromatogram X axis to those compounds and shows the chromatogram dock.
        /// </summary>
        private string SelectSupportCompound(string target, bool zoom, string range)
        {
            // With no sample selection, every sample is selected first so there is a selection
            // before compound rows are looked up.
            if (UIManager.Instance.CurrentSelectedSamples == null
                || UIManager.Instance.CurrentSelectedSamples.Count == 0)
                SelectSupportSamples(ResolveSupportSamples("all"));

            // A blank target or "selected" keeps whatever compounds are already selected.
            bool matchAll = string.IsNullOrWhiteSpace(target)
                || target.Equals("selected", StringComparison.OrdinalIgnoreCase);
            string selectedName = null;
            if (!matchAll)
            {
                var available = DataManager.Instance.Samples
                    .Where(sample => sample != null)
                    .SelectMany(sample => sample.Data ?? new List<CompoundData>()).ToList();
                var targets = SupportOperationArguments.Compounds(available, target);
                // The reply uses the comment base name of the first matched entry.
                selectedName = TransitionSettings.CommentBaseName(targets[0]);
                // Selects every visible row that matches any of the targets, replacing the
                // previous selection. It fails when the matched compounds are absent from the rows
                // shown.
                var rows = listViewCompound.Items.OfType<WpfCompoundView.CompoundViewData>()
                    .Where(row => SupportOperationArguments.MatchesCompoundRow(row, targets)).ToList();
                if (rows.Count == 0)
                    throw new InvalidOperationException("The specified compound is not present in the selected samples.");
                listViewCompound.SelectedItems.Clear();
                foreach (var row in rows) listViewCompound.SelectedItems.Add(row);
                listViewCompound.ScrollIntoView(rows[0]);
            }

            // Reads the compound selection after the list-view change above. An empty selection
            // means there is nothing to report or zoom.
            var visible = UIManager.Instance.CurrentSelectedCompounds;
            if (visible == null || visible.Count == 0)
                throw new InvalidOperationException("Specify a compound name or ID.");
            if (zoom)
            {
                double from, to;
                // An explicit range from the plan value is parsed and used exactly as given, with
                // no margin added.
                if (!string.IsNullOrWhiteSpace(range))
                    SupportOperationArguments.Range(range, out from, out to);
                else
                {
                    // Without a range, the span comes from entries whose time window is valid
                    // (TimeTo > TimeFrom). When there are none, it falls back to the X extent of
                    // the chromatogram points, which needs at least two points.
                    var timed = visible.Where(d => d.TimeTo > d.TimeFrom).ToList();
                    if (timed.Count == 0)
                    {
                        var points = visible.SelectMany(d => d.SeriesPoints ?? new SeriesPoint[0]).ToList();
                        if (points.Count < 2)
                            throw new InvalidOperationException("No chromatograms are available to display.");
                        from = points.Min(p => p.X); to = points.Max(p => p.X);
                    }
                    else
                    {
                        from = timed.Min(d => d.TimeFrom); to = timed.Max(d => d.TimeTo);
                    }
                    // Pads each side by 20% of the span, but by at least 0.02, and keeps the start
                    // at or above zero. For example, 5 to 6 becomes 4.8 to 6.2, and 0.01 to 0.05
                    // becomes 0 to 0.07.
                    double margin = Math.Max((to - from) * 0.2, 0.02);
                    from = Math.Max(0, from - margin); to += margin;
                }
                // Sets the X range and turns on automatic Y fitting, so the intensity axis follows
                // the new window.
                chartSingle.ViewXY.XAxes[0].SetRange(from, to);
                chartSingle.ViewXY.ZoomPanOptions.AutoYFit.Enabled = true;
                ShowDockContent(ChromatogramContentId);
            }
            return "Compound '" + (selectedName ?? TransitionSettings.CommentBaseName(visible[0])) + "' has been " + (zoom ? "zoomed in" : "selected") + ".";
        }

        /// <summary>
        /// Loads one measurement path and returns its samples. A plain folder is handed to the
        /// folder-loading plan and returns that plan's result.
        /// </summary>
        private async Task<List<Sample>> LoadSupportPathAsync(string path, IProgress<string> progress, CancellationToken token)
        {
            // The path must be absolute as supplied. Surrounding spaces and quotes are then
            // stripped, and the path is normalised before the existence check.
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
                throw new InvalidOperationException("Specify the absolute path of the file or folder to load.");
            path = Path.GetFullPath(path.Trim().Trim('"'));
            if (!File.Exists(path) && !Directory.Exists(path))
                throw new FileNotFoundException("The specified file or folder does not exist.", path);
            // Rejects links and junctions (reparse points), so only the actual data location is
            // loaded.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("Specify the actual data path rather than a link.");
            string extension = Path.GetExtension(path).ToLowerInvariant();
            // Directories named .raw or .d are handled as single measurements. Any other directory
            // runs as a load_folder plan with Folder "1".
            if (Directory.Exists(path) && extension != ".raw" && extension != ".d")
                return await ExecuteSupportDataPlanAsync(new AssistantPlan
                {
                    Action = "load_folder",
                    Folder = "1",
                    Message = ""
                }, path, progress, token);
            // Files must have an extension accepted by IsAutoPilotStandaloneDataExtension.
            // Projects and Excel files are refused here because they have their own commands.
            if (File.Exists(path) ? !IsAutoPilotStandaloneDataExtension(extension)
                : extension != ".raw" && extension != ".d")
                throw new InvalidOperationException("Specify supported measurement data for this operation. "
                    + "Use the dedicated import commands for projects and Excel files.");
            var view = UIManager.Instance.SampleView;
            if (view == null) throw new InvalidOperationException("The Sample view has not been initialized.");
            progress?.Report("Loading measurement data: " + path);
            // Loads the source only if it is not already loaded. It then checks again, because the
            // load call can finish without the source being registered.
            if (!view.IsSampleSourceLoaded(path))
                await view.LoadSamplesForAssistantAsync(new[] { path }, token);
            token.ThrowIfCancellationRequested();
            if (!view.IsSampleSourceLoaded(path))
                throw new InvalidDataException("Could not load the data. Check the file and its format.");
            // Returns the distinct, non-null samples that the view links to this source path.
            return view.GetSamplesForSourcePath(path).Where(s => s != null).Distinct().ToList();
        }

        /// <summary>
        /// Runs an AI-support operation that is neither a job nor a result-condition action (pipe method execute_operation).
        /// </summary>
        internal async Task<string> ExecuteSupportOperationAsync(AssistantPlan plan, string registeredFolder, IProgress<string> progress, CancellationToken token)
        {
            // Dispatches on the plan's action name. Unknown names throw, so nothing runs for them.
            token.ThrowIfCancellationRequested();
            switch (plan.Action)
            {
                case "preview_rt_sheet":
                case "quantify_rt_sheet":
                    // Both RT actions share one method, which checks the action again and only
                    // changes data for quantify_rt_sheet.
                    return await ExecuteRetentionTimeSupportAsync(plan, progress, token);
                case "calculate_report":
                    return await CalculateSupportReportAsync(plan, progress, token);
                case "select_compound":
                case "zoom_compound":
                    // For zoom_compound, the plan's Value carries the optional time range.
                    return SelectSupportCompound(plan.Target, plan.Action == "zoom_compound", plan.Value);
                case "load_path":
                    return (await LoadSupportPathAsync(plan.Target, progress, token)).Count + " samples are loaded from " + plan.Target + ".";
                case "pick_peaks":
                    // Samples come from the Target selector and options from Value. Target
                    // compounds are resolved against those samples and the current compound
                    // selection. The reply is the text held in LastSupportPickExplanation once the
                    // run completes.
                    var samples = ResolveSupportSamples(plan.Target);
                    var options = SupportPeakPickOptions.Parse(plan.Value);
                    await RunSupportPeakPickTargetsAsync(samples, options.ResolveTargets(samples, UIManager.Instance.CurrentSelectedCompounds), options.Mode, progress, token);
                    return LastSupportPickExplanation;
                case "show_boxplot":
                case "show_pca":
                case "show_dendrogram":
                case "show_opls":
                case "show_volcano":
                    // Only the boxplot needs one compound, and it accepts the "Name [Comment]"
                    // label. The other charts get "".
                    string compound = plan.Action == "show_boxplot" ? ResolveSupportCompoundReportName(plan.Target, true) : "";
                    ShowReportSheetDock();
                    if (reportSheetWindow == null)
                        throw new InvalidOperationException("Could not open Report Sheet.");
                    // Statistics always run over all samples in list order, whatever the current
                    // selection.
                    await reportSheetWindow.ShowSupportStatisticsAsync(plan.Action, ResolveSupportSamples("all"), compound, plan.Value, token);
                    return "The statistical analysis is now open in a separate window.";
                default:
                    throw new InvalidOperationException("This MCAT operation is not supported.");
            }
        }

        /// <summary>
        /// Matches an RT worksheet to the loaded chromatograms. The preview action returns the
        /// match description without changing anything. The quantify action integrates, commits
        /// through a batch snapshot, then refreshes the views and the report.
        /// </summary>
        internal async Task<string> ExecuteRetentionTimeSupportAsync(AssistantPlan plan, IProgress<string> progress, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (plan == null || (plan.Action != "preview_rt_sheet" && plan.Action != "quantify_rt_sheet"))
                throw new InvalidOperationException("Unsupported RT worksheet operation.");
            // Only quantify needs the license and unlocked peak ranges, so previews work in
            // read-only mode.
            bool quantify = plan.Action == "quantify_rt_sheet";
            if (quantify)
            {
                RequireSupportAnalysisLicense();
                if (peakRangeSelectionLocked)
                    throw new InvalidOperationException("Peak ranges are locked. Unlock them before RT-directed quantitation.");
            }

            // Config is loaded first because the default auto-pick minimum width feeds option
            // parsing.
            AppConfig.EnsureLoaded();
            var options = RetentionTimeSupportOptions.Parse(plan.Value, AppConfig.GetAutoPickWidthMin());
            string path = SupportFilePaths.Existing(plan.Target, new[] { ".xlsx", ".xls" });
            var samples = ResolveSupportSamples(options.Samples);
            // Captures the data and selection state before the awaited read, so later checks can
            // detect edits made meanwhile.
            var interaction = SupportInteractionState.Capture(this);
            string initialHash = null;
            // Reads the workbook on a background thread and hashes it before and after the read. A
            // different hash means the file changed mid-read. initialHash is kept for the check
            // after calculation.
            var table = await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                initialHash = HashRetentionTimeSheet(path);
                var read = RetentionTimeSheetReader.Read(path, options.SheetName);
                token.ThrowIfCancellationRequested();
                if (initialHash != HashRetentionTimeSheet(path))
                    throw new InvalidOperationException("The Excel file changed while it was being read. Try again.");
                return read;
            }, token);
            token.ThrowIfCancellationRequested();
            // Back on the calling context, the selection must still match the captured state
            // before any matching uses it.
            if (!interaction.IsCurrent())
                throw new InvalidOperationException("The data or selection changed while reading the RT worksheet. Try again.");
            var quantitation = RetentionTimeQuantitation.Build(table, samples, options);
            string preview = quantitation.Describe(samples.Count);
            // A preview stops here and leaves all analysis results untouched.
            if (!quantify) return preview;
            // Ambiguous matches, or no matched targets, stop quantitation before any snapshot is
            // taken.
            if (quantitation.HasAmbiguities)
                throw new InvalidOperationException("RT matching is ambiguous. No analysis results were changed.\n" + preview);
            if (quantitation.Targets.Count == 0)
                throw new InvalidOperationException("No RT rows match the loaded target chromatograms. No analysis results were changed.\n" + preview);

            // The snapshot covers the matched targets across all loaded samples. The calculation
            // works on batch.Targets, and the data is only changed when TryApply succeeds.
            var batch = new AnalysisBatchSnapshot(DataManager.Instance.Samples, quantitation.Targets);
            // The threshold text is captured so a change during the background run can be
            // detected.
            string threshold = ReadSupportThreshold();
            progress?.Report(preview);
            var result = await Task.Run(() =>
            {
                var run = RetentionTimeQuantitation.Calculate(quantitation, batch.Targets, threshold, progress, token);
                token.ThrowIfCancellationRequested();
                // The workbook hash is checked again after the calculation, so results from a
                // sheet that changed are never applied.
                if (initialHash != HashRetentionTimeSheet(path))
                    throw new InvalidOperationException("The RT worksheet changed during analysis. No results were applied.");
                return run;
            }, token);
            token.ThrowIfCancellationRequested();
            // Lock, selection and threshold are all checked again just before the commit. A change
            // in any of them discards the run.
            if (peakRangeSelectionLocked || !interaction.IsCurrent() || threshold != ReadSupportThreshold())
                throw new InvalidOperationException("Data, selection, threshold, or range-lock settings changed during RT analysis. No results were applied.");
            // TryApply commits the batch or returns an error message. changedTargets limits the
            // later sheet synchronisation.
            if (!batch.TryApply(DataManager.Instance.Samples, out string error, out var changedTargets))
                throw new InvalidOperationException(error);
            string completed = "RT-directed integration committed: " + samples.Count + " samples; "
                + result.Detected + " detected chromatograms; " + result.NotDetected
                + " not detected (old peaks cleared). Unmatched Excel rows: "
                + quantitation.Rows.Count(row => row.Targets.Count == 0) + ".";
            // Lists at most 50 not-detected entries to keep the reply short.
            if (result.Missing.Count > 0)
                completed += "\nNot detected:\n" + string.Join("\n", result.Missing.Take(50));
            // By this point results are committed, so a cancelled or failed refresh or report
            // becomes part of the returned text instead of an exception.
            try
            {
                progress?.Report(completed + "\nIntegration is complete. Starting Report Summary / Calibration update.");
                UIManager.Instance.UpdateCompoundListParam();
                UIManager.Instance.UpdateChartSingle();
                SynchronizeAnalysisSheets(null, changedTargets);
                return completed + "\n" + await CalculateSupportReportCoreAsync(progress, token);
            }
            catch (OperationCanceledException)
            {
                return completed + "\nDisplay / Report update was cancelled after integration. Concentration update completion was not confirmed.";
            }
            catch (Exception ex)
            {
                return completed + "\nDisplay / Report update failed after integration. Concentration results are not confirmed current: " + ex.Message;
            }
        }

        /// <summary>
        /// Accepts only a blank or "all" target with an empty value, because the report is always
        /// recalculated in full. It needs the license.
        /// </summary>
        internal Task<string> CalculateSupportReportAsync(AssistantPlan plan, IProgress<string> progress, CancellationToken token)
        {
            if (plan == null || plan.Action != "calculate_report"
                || (!string.IsNullOrWhiteSpace(plan.Target) && plan.Target != "all")
                || !string.IsNullOrWhiteSpace(plan.Value))
                throw new InvalidOperationException("calculate_report updates the complete Report Sheet. Use target all and an empty value.");
            RequireSupportAnalysisLicense();
            return CalculateSupportReportCoreAsync(progress, token);
        }

        /// <summary>
        /// Recalculates the whole Report Sheet. It rejects the result if the samples' source state
        /// differs from the state captured before the awaited calculation.
        /// </summary>
        private async Task<string> CalculateSupportReportCoreAsync(IProgress<string> progress, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var samples = DataManager.Instance.Samples;
            if (samples.Count == 0)
                throw new InvalidOperationException("Load samples before calculating Report Sheet.");
            var sourceState = RetentionTimeReportSourceState.Capture(DataManager.Instance.Samples);
            ShowReportSheetDock();
            if (reportSheetWindow == null)
                throw new InvalidOperationException("Could not open Report Sheet.");
            progress?.Report("Updating the complete Summary / Calibration using the existing quantitation settings...");
            string result = await reportSheetWindow.CalculateRetentionTimeSupportReportAsync(token);
            token.ThrowIfCancellationRequested();
            if (!sourceState.IsCurrent(DataManager.Instance.Samples))
                throw new InvalidOperationException("The analysis data changed while Report Sheet was being calculated. Run calculate_report again.");
            return result;
        }

        /// <summary>
        /// Hashes the workbook for change detection. The share flags let the file open even while
        /// another process has it open for writing or deletion.
        /// </summary>
        private static string HashRetentionTimeSheet(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                // Files over 64 MiB (67,108,864 bytes) are rejected before hashing. The Base64
                // SHA-256 digest is only compared for equality.
                if (stream.Length > 64L * 1024 * 1024)
                    throw new InvalidDataException("The RT workbook exceeds the supported 64 MiB file size.");
                return Convert.ToBase64String(sha.ComputeHash(stream));
            }
        }

        /// <summary>
        /// Reads the exact threshold value through the established MainWindow text box.
        /// </summary>
        internal string ReadSupportThreshold() => GetThresholdText();

        /// <summary>
        /// Returns the samples in the current sample list order.
        /// </summary>
        internal Sample[] ReadSupportSampleOrder() => listViewSamples.Items.OfType<Sample>().ToArray();

        /// <summary>
        /// Runs file-level support actions. supportDataOperationRunning blocks overlapping runs and
        /// is cleared in the finally block whatever the outcome.
        /// </summary>
        internal async Task<string> ExecuteSupportFileOperationAsync(AssistantPlan plan, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // Refuses to start while any import, scenario, interactive pick or other support
            // operation is active.
            if (supportDataOperationRunning || scenarioRunning || importInProgress || Window2.IsInteractivePickInProgress)
                throw new InvalidOperationException("Another import or analysis is running. Try again after it finishes.");
            // Loading a project is the one file action allowed without the license.
            if (plan.Action != "load_project") RequireSupportAnalysisLicense();
            supportDataOperationRunning = true;
            try
            {
                // XIC setup takes no options and needs an empty batch, because chromatograms that
                // are already loaded are not extracted again. "current" reuses the configured
                // sheet path.
                if (plan.Action == "set_xic_file")
                {
                    if (!string.IsNullOrEmpty(plan.Value))
                        throw new InvalidOperationException("XIC file configuration accepts no additional options.");
                    if (DataManager.Instance.Samples.Count != 0)
                        throw new InvalidOperationException("Start with no loaded samples before choosing an XIC file. Existing chromatograms cannot be re-extracted by this command.");
                    AppConfig.EnsureLoaded();
                    string target = plan.Target == "current" ? AppConfig.GetXicSheetPath() : plan.Target;
                    if (string.IsNullOrWhiteSpace(target))
                        throw new InvalidOperationException("No XIC file is configured. Choose an XIC CSV before starting automatic analysis.");
                    string path = SupportFilePaths.Existing(target, new[] { ".csv" });
                    var interaction = SupportInteractionState.Capture(this);
                    // Reads the CSV off the UI thread, then verifies it again. Sample count and
                    // interaction state are checked after each step, and the session setting is
                    // written only when both checks pass.
                    var input = await Task.Run(() => SupportXicSheetInput.Read(path, token), token);
                    token.ThrowIfCancellationRequested();
                    if (DataManager.Instance.Samples.Count != 0 || !interaction.IsCurrent())
                        throw new InvalidOperationException("MCAT data, selection or settings changed while checking the XIC file. The XIC configuration was not changed.");
                    await Task.Run(() => input.VerifyUnchanged(token), token);
                    token.ThrowIfCancellationRequested();
                    if (DataManager.Instance.Samples.Count != 0 || !interaction.IsCurrent())
                        throw new InvalidOperationException("MCAT changed while checking the XIC file. The XIC configuration was not changed.");
                    AppConfig.SetSessionXicSheet(path);
                    return "XIC extraction enabled for this MCAT session: " + input.TargetCount + " targets; "
                        + AppConfig.config_XicTraceType + " mode. The next measurement import will use: " + path;
                }
                if (plan.Action == "set_threshold")
                {
                    double value;
                    // Parses with the invariant culture and rejects NaN, infinities and negatives.
                    // "G17" writes the value back so it round-trips exactly; for example, "1e3" is
                    // stored as "1000".
                    if (!double.TryParse(plan.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) || double.IsNaN(value) || double.IsInfinity(value) || value < 0)
                        throw new InvalidOperationException("Enter an intensity threshold of zero or greater.");
                    threshold.Text = value.ToString("G17", System.Globalization.CultureInfo.InvariantCulture);
                    return "Intensity threshold set to " + threshold.Text + ". Request peak picking again if you want to reanalyze existing peaks.";
                }

                var current = DataManager.Instance.Samples;
                if (plan.Action == "save_project")
                {
                    // The project and state signature are built on the calling context before the
                    // background write. Cancellation is checked before and after SaveToFile.
                    var project = ProjectIO.BuildFromApp(current, axisXSingle, axisYSingle);
                    string savedState = BuildCurrentProjectStateSignature();
                    string saved = await Task.Run(() => SupportFilePaths.WriteNew(plan.Target, ".mcatproj", "MCAT-project", p => { token.ThrowIfCancellationRequested(); ProjectIO.SaveToFile(project, p); token.ThrowIfCancellationRequested(); }), token);
                    // When RegisterSavedProjectSnapshot returns false, the reply adds a note that
                    // newer changes remain unsaved.
                    bool hasChangesAfterSave = RegisterSavedProjectSnapshot(savedState);
                    return "Project saved to: " + saved
                        + (hasChangesAfterSave ? "" : "\nNew changes remain unsaved.");
                }
                if (plan.Action == "load_project")
                {
                    string path = SupportFilePaths.Existing(plan.Target, new[] { ".mcatproj", ".xml" });
                    // Captures the sample state, loads the file in the background, and aborts if
                    // samples changed during the load.
                    var state = AssistantSummaryState.Capture(current);
                    var project = await Task.Run(() => ProjectIO.LoadFromFile(path), token);
                    token.ThrowIfCancellationRequested();
                    if (!state.IsCurrent(DataManager.Instance.Samples))
                        throw new InvalidOperationException("Import cancelled because the data changed while the project was loading.");
                    // Applies the project into an empty list first, so name collisions are found
                    // before anything is merged. Nothing is added if any name collides.
                    var incoming = new List<Sample>();
                    ProjectIO.ApplyToApp(project, incoming, null, null);
                    var collisions = FindProjectSampleNameCollisions(current, incoming);
                    if (collisions.Count > 0)
                        throw new InvalidOperationException("No samples were added because these sample names already exist: "
                            + string.Join(", ", collisions.Take(10)) + ". Choose a project with different sample names.");
                    // Only when the batch was empty are the project's axis ranges restored (each
                    // only if min < max) and the state marked as saved.
                    bool replacesCurrentBatch = current.Count == 0;
                    MergeProjectSamples(current, incoming);
                    if (replacesCurrentBatch)
                    {
                        if (axisXSingle != null && project.AxisXMin < project.AxisXMax) { axisXSingle.Minimum = project.AxisXMin; axisXSingle.Maximum = project.AxisXMax; }
                        if (axisYSingle != null && project.AxisYMin < project.AxisYMax) { axisYSingle.Minimum = project.AxisYMin; axisYSingle.Maximum = project.AxisYMax; }
                        MarkCurrentProjectStateSaved();
                    }
                    UIManager.Instance.UpdateSampleList();
                    UIManager.Instance.UpdateCompoundListParam();
                    UIManager.Instance.UpdateChartSingle();
                    SynchronizeAnalysisSheets(null, null);
                    return "Added " + incoming.Count + " samples from the project.";
                }

                // The remaining actions need loaded samples.
                if (current == null || current.Count == 0) throw new InvalidOperationException("Load samples first.");
                if (plan.Action == "import_areas")
                {
                    string path = SupportFilePaths.Existing(plan.Target, new[] { ".xlsx", ".xls" });
                    // Sample names must be unique under ordinal comparison, so each area row maps
                    // to one sample.
                    if (current.GroupBy(s => s.Name, StringComparer.Ordinal).Any(g => g.Count() > 1))
                        throw new InvalidOperationException("Duplicate sample names prevent an unambiguous import.");
                    // Snapshots every compound entry and reads areas into the distinct owner
                    // samples after each refreshes its map. A failed read, or zero matched rows,
                    // leaves the data untouched. TryApply performs the commit.
                    var batch = new AnalysisBatchSnapshot(current, current.SelectMany(s => s.Data ?? new System.Collections.Generic.List<CompoundData>()));
                    var working = batch.Targets.Select(d => d.OwnerSample).Distinct().ToList();
                    foreach (var sample in working) sample.UpdateMap();
                    int matchedRows = 0;
                    bool read = await Task.Run(() => new SimpleAreaReader().ReadAreaForSupport(ref working, path, out matchedRows), token);
                    token.ThrowIfCancellationRequested();
                    if (!read) throw new InvalidDataException("Could not read the area file. The current analysis results were not changed.");
                    if (matchedRows == 0)
                        throw new InvalidDataException("The area file has no rows matching the current samples and compounds. The analysis results were not changed.");
                    if (!batch.TryApply(DataManager.Instance.Samples, out string error)) throw new InvalidOperationException(error);
                    UIManager.Instance.UpdateCompoundListParam();
                    UIManager.Instance.UpdateChartSingle();
                    SynchronizeAnalysisSheets(null, null);
                    return "Area file imported. Legacy above_baseline values are converted to above_zero according to the existing import rules.";
                }
                if (plan.Action == "export_areas")
                {
                    // Value selects the samples to export and Target names the output file. A
                    // false return from WriteArea becomes an exception, so no success reply is
                    // sent.
                    var selected = ResolveSupportSamples(plan.Value);
                    var batch = new AnalysisBatchSnapshot(selected, selected.SelectMany(s => s.Data ?? new System.Collections.Generic.List<CompoundData>()));
                    var working = batch.Targets.Select(d => d.OwnerSample).Distinct().ToList();
                    string saved = await Task.Run(() => SupportFilePaths.WriteNew(plan.Target, ".xlsx", "MCAT-areas", p => { token.ThrowIfCancellationRequested(); if (!DataFactory.Instance.WriteArea(working, p)) throw new InvalidDataException("Could not export the area file."); token.ThrowIfCancellationRequested(); }), token);
                    return selected.Count + " samples exported to an Excel area file: " + saved;
                }
                throw new InvalidOperationException("Unsupported file operation.");
            }
            finally { supportDataOperationRunning = false; }
        }
    }
}
