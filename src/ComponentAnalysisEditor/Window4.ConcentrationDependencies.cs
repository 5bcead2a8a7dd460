/*
 * Works out, for each live-input source value, which other source values a concentration result
 * depends on. It matches the report's Summary and Calibration worksheet rows back to grouped raw
 * response rows and follows normalization references between Summary rows.
 * CreateConcentrationDependencyMap builds the lookup on each call, and
 * BuildConcentrationDependencies and GetConcentrationTargetsForCalibrationRows read it. Wherever a
 * row cannot be matched exactly, the code falls back to the full set of sources. The rest of the
 * partial class refreshes the report with saved settings, waits for pending and running report
 * work, opens PCA statistics for a sample selection, reads calibration curves and points, and
 * captures or restores the sheet viewport for docking.
 */
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Annotations;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.Titles;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Microsoft.Win32;
using NPOI.XSSF.UserModel;
using SpreadsheetGear;
using SpreadsheetGear.Charts;
using SpreadsheetGear.Windows.Controls;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Window = System.Windows.Window;

namespace ComponentAnalysisEditor
{
    public partial class Window4 : Window
    {
        /// <summary>
        /// Returns a map from each source value to the set of source values its concentration
        /// reads, starting with the value itself. Entries that cannot be resolved point at the
        /// map's one shared AllSources set, so a set taken from the result must not be mutated, and
        /// the loop below checks reference identity before adding to one.
        /// </summary>
        private static Dictionary<CompoundData, HashSet<CompoundData>>
            BuildConcentrationDependencies(IWorkbook workbook, LiveInput input)
        {
            var map = CreateConcentrationDependencyMap(workbook, input);
            var result = map.AllSources.ToDictionary(
                data => data,
                data => new HashSet<CompoundData>(new[] { data }));
            // Without a source index the map is empty, so this returns an empty dictionary.
            if (input?.SourceIndex == null)
                return result;

            IRange cells = workbook?.Worksheets[DefaultWorksheetName]?.Cells;
            // With no Summary sheet or no matched Summary rows nothing can be narrowed, so every
            // source is given the shared all-sources set.
            if (cells == null || map.SummaryGroups.Count == 0)
            {
                foreach (var source in map.AllSources)
                    result[source] = map.AllSources;
                return result;
            }

            foreach (var group in map.Groups)
            {
                if (!map.SummaryRows.TryGetValue(group, out int row))
                {
                    // A changed row header prevents exact mapping back to a raw response row.
                    AddUnmappedConcentrationDependencies(map, group, result);
                    continue;
                }

                // Starts as the group's own Summary row; a non-empty column 8 redirects it to
                // another row used as the normalization base.
                var effectiveGroup = row;
                string normalizedValue = Convert.ToString(cells[row, 8].Value, CultureInfo.InvariantCulture);
                if (!string.IsNullOrWhiteSpace(normalizedValue))
                {
                    // The cell holds a 1-based report row reference, so the 0-based row is the
                    // value minus one; a reference of 12 selects row 11, which must itself be a
                    // matched Summary row or the group falls back to all sources.
                    if (!TryReadReportRowIndex(cells[row, 8], out int normalizationRow)
                        || !map.SummaryGroups.ContainsKey(normalizationRow - 1))
                    {
                        AddUnmappedConcentrationDependencies(map, group, result);
                        continue;
                    }
                    // Normalized concentration is the ratio of this row's response-area relationship
                    // to that row's standard-only relationship; both halves are current dependencies.
                    effectiveGroup = normalizationRow - 1;
                }

                // Collects the sources of every standard column found through the normalization
                // base's effective rows; each position in this group receives all of them.
                var normalizedDependency = new HashSet<CompoundData>();
                foreach (int standard in map.Standards)
                    AddNormalizedConcentrationSources(map, effectiveGroup, standard, normalizedDependency);
                foreach (int sourceRow in group.SourceRows)
                {
                    if (!map.Sources.TryGetValue(sourceRow, out var positions))
                        continue;
                    foreach (var position in positions)
                    {
                        HashSet<CompoundData> destination = result[position.Data];
                        // A position whose entry was already replaced by the shared all-sources
                        // set, for example by an unmapped group on the same raw row, is skipped so
                        // the shared set is not enlarged.
                        if (ReferenceEquals(destination, map.AllSources))
                            continue;
                        destination.UnionWith(normalizedDependency);
                        // Adds the position's own sample column: a standard column is looked up
                        // through the normalization base row, any other sample through the group's
                        // own Summary row.
                        AddNormalizedConcentrationSources(
                            map,
                            map.Standards.Contains(position.SampleIndex) ? effectiveGroup : row,
                            position.SampleIndex,
                            destination);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Finds the source values feeding the given Calibration sheet rows. Returns null without a
        /// source index, the full set when rows is null or any row is not matched to a group, and
        /// otherwise the union of the data of every position on those groups' raw source rows.
        /// </summary>
        private static HashSet<CompoundData> GetConcentrationTargetsForCalibrationRows(
            IWorkbook workbook, LiveInput input, IEnumerable<int> rows)
        {
            if (input?.SourceIndex == null)
                return null;
            var map = CreateConcentrationDependencyMap(workbook, input);
            var result = new HashSet<CompoundData>();
            if (rows == null)
                return map.AllSources;
            // Distinct avoids rescanning a repeated row; one unmapped row returns the full set
            // because a partial answer would miss targets.
            foreach (int row in rows.Distinct())
            {
                if (!map.CalibrationGroups.TryGetValue(row, out var group))
                    return map.AllSources;
                foreach (int sourceRow in group.SourceRows)
                    if (map.Sources.TryGetValue(sourceRow, out var positions))
                        result.UnionWith(positions.Select(position => position.Data));
            }
            return result;
        }

        /// <summary>
        /// Builds a fresh map on each call; the order of steps matters because SummaryRows is the
        /// inverse of SummaryGroups and the normalization capture at the end reads SummaryGroups.
        /// </summary>
        private static ConcentrationDependencyMap CreateConcentrationDependencyMap(
            IWorkbook workbook, LiveInput input)
        {
            var map = new ConcentrationDependencyMap();
            if (input?.SourceIndex == null)
                return map;

            // Indexes every position under each raw row it occupies (Item1 of each locator), so
            // one raw row can list several positions.
            foreach (var position in input.SourceIndex.Positions.Values)
            {
                map.AllSources.Add(position.Data);
                foreach (var locatorRow in position.Rows)
                {
                    if (!map.Sources.TryGetValue(locatorRow.Item1, out var positions))
                        map.Sources.Add(locatorRow.Item1, positions = new List<LiveSourcePosition>());
                    positions.Add(position);
                }
            }
            var groups = map.Groups = BuildConcentrationReportGroups(input);
            MapConcentrationDependencyRows(workbook?.Worksheets[DefaultWorksheetName], groups, false, map.SummaryGroups);
            MapConcentrationDependencyRows(workbook?.Worksheets["Calibration"], groups, true, map.CalibrationGroups);
            // Inverts row-to-group into group-to-row for the lookup in
            // BuildConcentrationDependencies.
            foreach (var pair in map.SummaryGroups)
                map.SummaryRows.Add(pair.Value, pair.Key);
            // A sample column counts as a standard when its row-0 header on the Area input, offset
            // by two columns, resolves to a configured calibration concentration; sample 0 is read
            // from column 2.
            for (int column = 0; column < input.Samples; column++)
            {
                if (input.Cells.TryGetValue(new LiveCellKey { Sheet = "Area", Row = 0, Column = column + 2 },
                    out var cell)
                    && TryGetSnapshotCalibrationConcentration(
                        Convert.ToString(cell.Value), input.Concentrations, out _))
                {
                    map.Standards.Add(column);
                }
            }
            IWorksheet summary = workbook?.Worksheets[DefaultWorksheetName];
            // Without a Summary sheet NormalizedRows stays empty and every normalized lookup falls
            // back to all sources.
            if (summary != null) CaptureNormalizedConcentrationRows(summary, map);
            return map;
        }

        /// <summary>
        /// Pairs worksheet rows with report groups by their name-and-comment key and writes
        /// row-to-group entries into destination; keys that cannot be paired one to one are left
        /// out.
        /// </summary>
        private static void MapConcentrationDependencyRows(
            IWorksheet sheet, List<ConcentrationReportGroup> groups, bool calibration,
            Dictionary<int, ConcentrationReportGroup> destination)
        {
            if (sheet == null)
                return;
            IRange cells = sheet.Cells;
            var worksheetRows = new Dictionary<Tuple<string, string>, List<int>>();
            // UsedRange row plus row count is one past the last used row, so the loop bound is
            // exclusive.
            int lastRow = sheet.UsedRange.Row + sheet.UsedRange.RowCount;
            // The Calibration sheet is read from row 2 and filtered by IsCalibrationDataRow; the
            // Summary sheet is read from row 1 and keeps every row with a non-empty name cell.
            for (int row = calibration ? 2 : 1; row < lastRow; row++)
            {
                if (calibration ? !IsCalibrationDataRow(cells, row) : string.IsNullOrEmpty(cells[row, 0].Text))
                    continue;
                var key = ConcentrationRowKey(cells[row, 0].Text, cells[row, 1].Text);
                if (!worksheetRows.TryGetValue(key, out var rows))
                    worksheetRows.Add(key, rows = new List<int>());
                rows.Add(row);
            }

            foreach (var keyedGroups in groups.GroupBy(group => group.Key))
            {
                var ordered = keyedGroups.OrderBy(group => group.FirstRow).ToList();
                // A key is mapped only when all its groups share one identity and the sheet holds
                // exactly as many rows as there are groups; rows and groups are then paired in
                // order, so groups with FirstRow 3 and 10 against sheet rows 5 and 9 give row 5 to
                // the first and row 9 to the second.
                if (ordered.Select(group => group.Identity).Distinct(StringComparer.Ordinal).Count() == 1
                    && worksheetRows.TryGetValue(keyedGroups.Key, out var rows)
                    && rows.Count == ordered.Count)
                {
                    for (int index = 0; index < rows.Count; index++)
                        destination.Add(rows[index], ordered[index]);
                }
            }
        }

        /// <summary>
        /// Fills NormalizedRows with, for each Summary row, the Summary rows its normalized
        /// concentration depends on: itself, the row referenced in column 3, and the response rows
        /// found for rows sharing its name or comment.
        /// </summary>
        private static void CaptureNormalizedConcentrationRows(IWorksheet summary, ConcentrationDependencyMap map)
        {
            IRange cells = summary.Cells;
            var names = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            var comments = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            var rows = new List<int>();
            // Stops at the first row whose name cell is empty, so rows after a gap get no entry
            // and later fall back to all sources.
            for (int row = 1; cells[row, 0].Value != null; row++)
            {
                rows.Add(row);
                AddConcentrationAlias(names, cells[row, 0].Text.Trim(), row);
                AddConcentrationAlias(comments, cells[row, 1].Text.Trim(), row);
            }

            var responseRows = new Dictionary<int, int>();
            foreach (int row in rows)
            {
                // Column 2 names the row whose response is used; only the text before "##" is
                // kept, and otherwise a value containing "_self_" loses its first six characters.
                string name = cells[row, 2].Text.Trim();
                int formula = name.IndexOf("##", StringComparison.Ordinal);
                if (formula >= 0)
                    name = name.Substring(0, formula);
                else if (name.Contains("_self_") && name.Length > 6)
                    name = name.Substring(6).Trim();
                // The name is looked up among both names and comments; when several rows match,
                // the highest row wins, so matches at rows 2 and 7 give 7.
                var aliases = GetConcentrationAliases(names, comments, name.Trim());
                if (aliases.Count > 0)
                    responseRows[row] = aliases.Max();
            }

            foreach (int row in rows)
            {
                var effective = new HashSet<int> { row };
                // Column 3 holds a 1-based row reference, converted here to a 0-based row.
                if (TryReadReportRowIndex(cells[row, 3], out int previous))
                    effective.Add(previous - 1);
                var references = new HashSet<int>();
                // Rows sharing this row's name or comment contribute the response rows found for
                // them.
                if (names.TryGetValue(cells[row, 0].Text.Trim(), out var found))
                    references.UnionWith(found);
                if (comments.TryGetValue(cells[row, 1].Text.Trim(), out found))
                    references.UnionWith(found);
                foreach (int reference in references)
                    if (responseRows.TryGetValue(reference, out int response))
                        effective.Add(response);
                map.NormalizedRows.Add(row, effective);
            }
        }

        private static void AddConcentrationAlias(
            Dictionary<string, List<int>> aliases, string name, int row)
        {
            if (!aliases.TryGetValue(name, out var rows))
                aliases.Add(name, rows = new List<int>());
            rows.Add(row);
        }

        private static HashSet<int> GetConcentrationAliases(
            Dictionary<string, List<int>> names,
            Dictionary<string, List<int>> comments,
            string name)
        {
            var result = new HashSet<int>();
            if (names.TryGetValue(name, out var rows))
                result.UnionWith(rows);
            if (comments.TryGetValue(name, out rows))
                result.UnionWith(rows);
            return result;
        }

        /// <summary>
        /// Adds the data of positions in the given sample column that lie on the raw rows behind
        /// each effective row of the given Summary row. Any missing link, either no normalization
        /// entry or an effective row not matched to a group, adds every source and stops.
        /// </summary>
        private static void AddNormalizedConcentrationSources(
            ConcentrationDependencyMap map,
            int row,
            int sample,
            HashSet<CompoundData> destination)
        {
            if (!map.NormalizedRows.TryGetValue(row, out var effectiveRows))
            {
                destination.UnionWith(map.AllSources);
                return;
            }
            foreach (int effectiveRow in effectiveRows)
            {
                // A normalized concentration depends on both the response
                // calibration and its corresponding standard calibration.
                if (!map.SummaryGroups.TryGetValue(effectiveRow, out var group))
                {
                    destination.UnionWith(map.AllSources);
                    return;
                }
                foreach (int sourceRow in group.SourceRows)
                    if (map.Sources.TryGetValue(sourceRow, out var positions))
                        foreach (var position in positions)
                            if (position.SampleIndex == sample)
                                destination.Add(position.Data);
            }
        }

        /// <summary>
        /// Assigns the shared all-sources set itself to every position on the group's raw rows,
        /// which BuildConcentrationDependencies later recognises by reference.
        /// </summary>
        private static void AddUnmappedConcentrationDependencies(
            ConcentrationDependencyMap map,
            ConcentrationReportGroup group,
            Dictionary<CompoundData, HashSet<CompoundData>> dependencies)
        {
            foreach (int row in group.SourceRows)
            {
                if (!map.Sources.TryGetValue(row, out var positions))
                    continue;
                foreach (var position in positions)
                    dependencies[position.Data] = map.AllSources;
            }
        }

        #region Methode

        /// <summary>
        /// Republishes the report with the saved settings and waits until both the pending update
        /// and the worker have settled. Calls from other threads are forwarded to the dispatcher
        /// and awaited through Unwrap, so the caller observes the inner task's completion and
        /// exceptions.
        /// </summary>
        internal async Task ApplySavedSettingsToReportAsync()
        {
            if (!Dispatcher.CheckAccess())
            {
                await Dispatcher.InvokeAsync(() => ApplySavedSettingsToReportAsync()).Task.Unwrap();
                return;
            }
            if (liveReportClosed)
                return;
            RefreshSavedSettingsStatisticsAvailability();
            // A paused report is resumed for this run and paused again afterwards, unless it was
            // closed in the meantime.
            bool restorePaused = IsLiveReportPaused;
            try
            {
                if (restorePaused)
                {
                    // Resume intentionally clears the stale suspension before publishing the saved Report state.
                    IsLiveReportPaused = false;
                    ResetLiveReportState(false);
                }
                RequestLiveReportSynchronization();
                await WaitForPendingSupportReportAsync(CancellationToken.None);
            }
            finally
            {
                // The nested finally restores the pause state and button state even if waiting for
                // the worker throws.
                try
                {
                    await WaitForLiveReportWorkerIdleAsync();
                }
                finally
                {
                    if (restorePaused && !(liveReportClosed))
                    {
                        IsLiveReportPaused = true;
                        UpdateLiveReportControls();
                    }
                    RefreshSavedSettingsStatisticsAvailability();
                }
            }
        }
        /// <summary>
        /// Recomputes the PCA button state, then forces it off while statistics are being opened or
        /// the report is closed.
        /// </summary>
        private void RefreshSavedSettingsStatisticsAvailability()
        {
            RefreshPcaButtonEnabled();
            if (Button_PCA != null && (statisticsOpening || liveReportClosed))
                Button_PCA.IsEnabled = false;
        }

        /// <summary>
        /// Awaits the worker's settled task and repeats if a new one replaced it during the await;
        /// it returns only once the worker is not running and the task it saw is still current, and
        /// throws if the worker is running with no settled task.
        /// </summary>
        private async Task WaitForLiveReportWorkerIdleAsync()
        {
            Task<bool> worker;
            do
            {
                worker = liveReportWorkerSettled?.Task;

                if (worker != null)
                    await worker;
                if (!liveReportRunning && ReferenceEquals(worker, liveReportWorkerSettled?.Task))
                    return;
            }
            while (worker != null);
            throw new InvalidOperationException("The running Report worker has no completion record.");
        }

        internal async Task WaitForPendingSupportReportAsync(CancellationToken token)
        {
            if (!Dispatcher.CheckAccess())
            {
                await Dispatcher.InvokeAsync(() => WaitForPendingSupportReportAsync(token)).Task.Unwrap();
                return;
            }
            // Loops because another update may already be pending when one settles.
            while (IsLiveReportPending)
            {
                token.ThrowIfCancellationRequested();
                var pending = liveReportSettled?.Task
                    ?? throw new InvalidOperationException("The pending Report update has no completion record.");
                // RunContinuationsAsynchronously keeps continuations from running inline inside
                // the token callback.
                var cancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                using (token.Register(() => cancelled.TrySetResult(true)))
                {
                    // Cancellation only ends this wait; the update itself keeps running, as the
                    // message states.
                    if (!ReferenceEquals(await Task.WhenAny(pending, cancelled.Task), pending))
                        throw new OperationCanceledException(
                            "Waiting stopped; the Report update may still be running.",
                            token);
                }

                // A false result means the update failed; the recorded LiveReportError is used
                // when present.
                if (!(await pending))
                    throw new InvalidOperationException(
                        string.IsNullOrWhiteSpace(LiveReportError)
                            ? "Report update did not complete. Check the Report screen or tracked job status."
                            : LiveReportError);
            }
        }

        /// <summary>
        /// Opens a PCA window restricted to the requested samples and runs the requested action in
        /// it; statisticsOpening blocks a second concurrent call and is cleared in finally.
        /// </summary>
        internal async Task ShowSupportStatisticsAsync(
            string action,
            IList<Sample> samples,
            string compound,
            string options,
            CancellationToken token)
        {
            AppConfig.EnsureLoaded();
            if (!AppConfig.GetPcaEnabled())
                throw new InvalidOperationException("Enable statistical analysis (PCA) in Settings.");
            if (statisticsOpening)
                throw new InvalidOperationException("Statistical analysis is being prepared.");

            statisticsOpening = true;
            try
            {
                // The snapshot taken before the summary refresh is compared after it, so a change
                // to the sample list during the await cancels the display.
                AssistantSummaryState sourceState = AssistantSummaryState.CaptureReportSource(DataManager.Instance.Samples);
                await EnsureStatisticsSummaryAsync(token);
                token.ThrowIfCancellationRequested();
                if (!sourceState.IsCurrent(DataManager.Instance.Samples))
                    throw new InvalidOperationException("The data changed while statistical analysis was being prepared. The display was cancelled; try again.");

                PcaInput input;
                string error;
                // The workbook lock is held only while the Summary sheet is read into the PCA
                // input.
                wiz4.GetLock();
                try
                {
                    if (!TryBuildPcaInput(
                        wiz4.ActiveWorkbook.Worksheets[DefaultWorksheetName],
                        out input,
                        out error))
                        throw new InvalidOperationException(error);
                }
                finally
                {
                    wiz4.ReleaseLock();
                }

                // A raw column matches a sample by its name or its calibration report name,
                // ignoring case; indices follow raw column order, so raw S1, S2, S3 with a request
                // for S3 and S1 gives indices 0 and 2.
                var names = new HashSet<string>(samples.SelectMany(s => new[] { s.Name, s.CalibrationReportName }), StringComparer.OrdinalIgnoreCase);
                int[] selectedSampleIndices = Enumerable.Range(0, input.RawSampleNames.Count)
                    .Where(i => names.Contains(input.RawSampleNames[i])).ToArray();
                // The count check rejects a missing sample and also one that matches more than one
                // column.
                if (selectedSampleIndices.Length != samples.Count)
                    throw new InvalidOperationException("The samples in Report Summary do not match the requested selection. Update the summary.");
                // Copies only the selected columns, so entry [c, k] is the raw value of compound c
                // in the k-th selected sample.
                var values = new double[input.RawCompoundNames.Count, selectedSampleIndices.Length];
                for (int compoundIndex = 0; compoundIndex < input.RawCompoundNames.Count; compoundIndex++)
                    for (int sampleOffset = 0; sampleOffset < selectedSampleIndices.Length; sampleOffset++)
                        values[compoundIndex, sampleOffset] =
                            input.RawValuesByCompoundSample[compoundIndex, selectedSampleIndices[sampleOffset]];

                input.RawSampleNames = selectedSampleIndices.Select(i => input.RawSampleNames[i]).ToList();
                input.RawSampleGroupNames = selectedSampleIndices.Select(i => input.RawSampleGroupNames[i]).ToList();
                input.RawValuesByCompoundSample = values;
                // When scoring by compound the samples become the features; otherwise they are the
                // scored points and keep their group names.
                if (!input.ScoreByCompound)
                {
                    input.SampleNames = input.RawSampleNames;
                    input.ScoreGroupNames = input.RawSampleGroupNames;
                }
                else
                {
                    input.FeatureNames = input.RawSampleNames;
                }

                var window = CreatePcaScatterWindow(input, null, out _);
                // Shown without an owner, not topmost and in the taskbar, so it behaves as an
                // independent window.
                window.Owner = null;
                window.Topmost = false;
                window.ShowInTaskbar = true;
                window.Show();
                await window.RunSupportStatisticsAsync(action, compound, options, token);
            }
            finally
            {
                statisticsOpening = false;
            }
        }

        /// <summary>
        /// Refreshes the summary and reports how many CC standard concentrations were applied.
        /// Settings are read before the await and compared after it, so an edit or a new pending
        /// update during the refresh fails the call instead of describing stale results.
        /// </summary>
        internal async Task<string> CalculateRetentionTimeSupportReportAsync(
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (IsLiveReportClosed)
                throw new InvalidOperationException("Report Sheet is closed.");
            if (IsLiveReportPaused)
                throw new InvalidOperationException(
                    "Report update is paused. Click Resume in Report Sheet before calculating.");
            int quant = listbox_quan.SelectedIndex;
            int intercept = listbox_quan2.SelectedIndex;
            CalibrationWeightingMode weighting = GetSelectedCalibrationWeightingMode();
            string limit = TextBox_update3.Text;
            await EnsureStatisticsSummaryAsync(token);
            token.ThrowIfCancellationRequested();
            if (IsLiveReportPending ||
                quant != listbox_quan.SelectedIndex ||
                intercept != listbox_quan2.SelectedIndex ||
                weighting != GetSelectedCalibrationWeightingMode() ||
                limit != TextBox_update3.Text)
                throw new InvalidOperationException(
                    "Report calculation settings changed during processing. Run calculate_report again.");
            // Zero configured concentrations, including a missing applied input, gives the message
            // that results stay peak responses.
            int cc = appliedLiveInput?.Concentrations.Count ?? 0;
            if (cc == 0)
                return "Report Summary updated. No usable CC standard concentrations are configured; " +
                    "results remain peak responses and no concentrations were calculated.";
            return "Report Summary / Calibration updated using " + cc +
                " CC standards and the existing response, internal-standard, regression, weighting, " +
                "and point-exclusion settings. Review Calibration for unavailable or invalid curves.";
        }

        /// <summary>
        /// Fills model.SelectedSamples with a point for each selected sample found on the model's
        /// source row; SelectedSampleCount still counts every distinct selected sample, including
        /// skipped ones.
        /// </summary>
        private void PopulateSelectedCalibrationSamples(SpreadsheetGear.IWorksheet sheet, CalibrationCurveModel model)
        {
            model.SelectedSamples.Clear();
            var selected = (UIManager.Instance.CurrentSelectedSamples ?? new List<Sample>())
                .Where(s => s != null).Distinct().ToList();
            model.SelectedSampleCount = selected.Count;
            // Nothing is added when the row has no regression or its slope is effectively zero,
            // since the fallback concentration divides by the slope.
            if (!TryReadRegressionFromSheet(sheet.Cells, model.SourceRow, model.InterceptEnabled, out double slope, out double intercept, out double _)
                || Math.Abs(slope) <= 1e-20)
                return;
            int columnCount = sheet.UsedRange.Column + sheet.UsedRange.ColumnCount;
            foreach (var sample in selected)
            {
                string name = GetSampleReportName(sample).Trim();
                // A report name shared by more than one loaded sample is ambiguous and skipped.
                if (name.Length == 0 || DataManager.Instance.Samples.Count(s => s != null && string.Equals(GetSampleReportName(s).Trim(), name, StringComparison.Ordinal)) != 1)
                    continue;
                int responseColumn = -1, concentrationColumn = -1;
                bool duplicate = false;
                // From column 6, a response column has the sample name in row 0 and "X" or a
                // number in row 1; a concentration column has the name plus "_calc" in row 0 and
                // "calc" in row 1; finding either kind twice skips the sample.
                for (int col = 6; col < columnCount; col++)
                {
                    string raw = sheet.Cells[0, col].Text.Trim(), comment = sheet.Cells[1, col].Text.Trim();
                    bool isCalc = comment == "X", value = TryReadCalibrationDouble(sheet.Cells[1, col], out double _);
                    if (raw == name && (isCalc || value)) { if (responseColumn >= 0) duplicate = true; responseColumn = col; }
                    if (raw == name + "_calc" && comment == "calc") { if (concentrationColumn >= 0) duplicate = true; concentrationColumn = col; }
                }
                if (duplicate || responseColumn < 0 || !TryReadCalibrationDouble(sheet.Cells[model.SourceRow, responseColumn], out double response))
                    continue;
                double concentration;
                if (concentrationColumn >= 0)
                    { if (!TryReadCalibrationDouble(sheet.Cells[model.SourceRow, concentrationColumn], out concentration)) continue; }
                else concentration = (response - intercept) / slope;
                if (!double.IsNaN(concentration) && !double.IsInfinity(concentration))
                    model.SelectedSamples.Add(new CalibrationSamplePoint { SampleName = name, Concentration = concentration, Response = response, SourceRow = model.SourceRow, SourceColumn = responseColumn });
            }
        }

        /// <summary>
        /// Finds the single Calibration row whose trimmed name and comment match exactly and builds
        /// its curve model. Checks run in order, each with its own message; a missing sheet or no
        /// matching row returns false with the default message.
        /// </summary>
        internal bool TryCreateCalibrationCurveForCompound(
            string compoundName,
            string comment,
            out CalibrationCurveModel model,
            out string errorMessage)
        {
            model = null;
            errorMessage = "No calibration data for the selected compound. Run Calibration first.";
            if (!DataManager.Instance.Samples.Any(sample =>
                sample != null && sample.TryGetCalibrationConcentration(out _)))
            {
                errorMessage = "No CC samples. Calibration calculation was skipped.";
                return false;
            }
            if (!string.IsNullOrEmpty(LiveReportError))
            {
                errorMessage = LiveReportError;
                return false;
            }
            if (IsLiveReportPending)
            {
                errorMessage = "Updating Summary / Calibration...";
                return false;
            }
            if (string.IsNullOrWhiteSpace(compoundName))
            {
                errorMessage = "Select a compound in the Compound panel.";
                return false;
            }
            if (!ResolveNamedTransitionCalibration(ref compoundName, ref comment, out string resolveError))
            {
                errorMessage = resolveError;
                return false;
            }

            wiz4.GetLock();
            try
            {
                var sheet = wiz4.ActiveWorkbook.Worksheets["Calibration"];
                if (sheet == null)
                    return false;
                int matched = -1;
                int lastRow = sheet.UsedRange.Row + sheet.UsedRange.RowCount;
                for (int r = 2; r < lastRow; r++)
                {
                    if (!string.Equals(sheet.Cells[r, 0].Text.Trim(), compoundName.Trim(),
                        StringComparison.Ordinal))
                        continue;
                    // A null comment is matched as an empty comment.
                    if (!string.Equals(sheet.Cells[r, 1].Text.Trim(), (comment ?? "").Trim(),
                        StringComparison.Ordinal))
                        continue;
                    if (matched >= 0)
                    {
                        errorMessage = "Multiple calibration rows match the selected compound. Check the Calibration sheet.";
                        return false;
                    }
                    matched = r;
                }
                if (matched < 0)
                    return false;
                return TryBuildCalibrationCurveModel(sheet, matched, out model, out errorMessage);
            }
            catch (Exception ex)
            {
                // Any exception while reading the sheet becomes the error message; the lock is
                // still released in finally.
                errorMessage = ex.Message;
                return false;
            }
            finally
            {
                wiz4.ReleaseLock();
            }
        }

        internal SheetViewportState CaptureViewportForDocking()
        {
            return SheetViewportState.Capture(wiz4);
        }

        internal SheetViewportState CaptureLayoutForDocking()
        {
            return SheetViewportState.CaptureLayout(wiz4);
        }

        /// <summary>
        /// Restores to the worksheet that was active at capture time; a null state does nothing.
        /// </summary>
        internal void RestoreViewportForDocking(SheetViewportState state)
        {
            RestoreViewportForDocking(state, state?.ActiveWorksheetName);
        }

        internal void RestoreViewportForDocking(SheetViewportState state, string worksheetName)
        {
            if (state == null)
                return;
            state.Restore(wiz4, false);
            RestoreActiveWorksheetForDocking(worksheetName);
        }

        /// <summary>
        /// Returns the active worksheet's name only when it is visible, and null when there is no
        /// workbook view or reading it throws.
        /// </summary>
        public string GetActiveWorksheetNameForDocking()
        {
            if (wiz4 == null)
                return null;
            wiz4.GetLock();
            try
            {
                IWorksheet worksheet = wiz4.ActiveWorksheet;
                return worksheet != null && worksheet.Visible == SheetVisibility.Visible ? worksheet.Name : null;
            }
            catch
            {
                return null;
            }
            finally
            {
                wiz4.ReleaseLock();
            }
        }

        #endregion
    }
}
