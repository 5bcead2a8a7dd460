/*
 * Evaluates concentration-based peak judgements and projects them onto the live report workbook:
 * judgement colors go to the Area sheet and status text goes to the Peak_Width sheet.
 * RefreshConcentrationJudgements first calculates a whole batch of judgement updates and then
 * applies them, rolling the batch back on failure, before it repaints the report. Cleared
 * compounds are queued against the workbook that was active when they were queued, and are painted
 * later in a stricter clear-only mode. Painting runs under wiz4's lock, and each written cell is
 * mirrored into the captured LiveInput cells and appliedLiveOutput. The calibration path matches
 * Calibration sheet rows to report groups and requantifies each compound as (response − intercept)
 * / slope.
 */
using SpreadsheetGear;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using Color = SpreadsheetGear.Color;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Interaction logic for Window4.xaml
    /// </summary>
    public partial class Window4 : Window
    {
        /// <summary>
        /// Binds the cleared compounds to the live input and workbook that are current now, then
        /// tries an immediate flush. A flush that returns early because liveReportApplying is set
        /// leaves the queue intact for a later flush.
        /// </summary>
        private void QueueClearedConcentrationReportAppearance(
            IEnumerable<CompoundData> cleared)
        {
            // When appliedLiveInput is null, this falls back to the input captured by an earlier
            // queue call, so earlier clears can still be mapped through its source index.
            LiveInput input = appliedLiveInput ?? pendingConcentrationClearInput;
            if (liveReportClosed || wiz4 == null || input?.SourceIndex == null)
                return;

            // The workbook check and the queue mutation happen under wiz4's lock. The flush below
            // runs after the lock is released, and the core refresh takes the lock again.
            wiz4.GetLock();
            try
            {
                IWorkbook workbook = wiz4.ActiveWorkbook;
                if (workbook == null)
                    return;
                // A different active workbook makes the earlier queued entries refer to stale
                // cells, so they are discarded. If there was no applied input, the fallback input
                // has just been cleared as well, so nothing is left to bind the new clears to.
                if (pendingConcentrationClearWorkbook != null
                    && !ReferenceEquals(
                        pendingConcentrationClearWorkbook,
                        workbook))
                {
                    pendingConcentrationClears.Clear();
                    pendingConcentrationClearInput = null;
                    pendingConcentrationClearWorkbook = null;
                    if (appliedLiveInput == null)
                        return;
                }

                // Clears queued against the same workbook accumulate until the next successful
                // flush drains them.
                pendingConcentrationClearInput = input;
                pendingConcentrationClearWorkbook = workbook;
                foreach (CompoundData data in cleared)
                    pendingConcentrationClears.Add(data);
            }
            finally
            {
                wiz4.ReleaseLock();
            }

            // The flush runs outside the lock.
            FlushClearedConcentrationReportAppearance();
        }

        /// <summary>
        /// Drains the queue in three steps: it snapshots the compounds that still qualify, resets
        /// all three pending fields, and repaints only those compounds in clear-only mode against
        /// the workbook they were queued for.
        /// </summary>
        private void FlushClearedConcentrationReportAppearance()
        {
            // A judgement color must not be approved against the immediately
            // preceding user edit if the live worksheet has meanwhile started
            // another recalculation.
            if (liveReportApplying)
                return;

            LiveInput input = appliedLiveInput ?? pendingConcentrationClearInput;
            IWorkbook clearedWorkbook = pendingConcentrationClearWorkbook;
            // The filter is applied again at flush time, because state may have changed since
            // queueing. A compound that now has peak-judgement input, or whose Ja is no longer
            // "0", is dropped.
            CompoundData[] cleared = pendingConcentrationClears
                .Where(data => data != null
                    && !data.HasPeakJudgementInput && data.Ja == "0")
                .ToArray();
            // The pending state is reset before the early-return checks. Entries abandoned here,
            // for example because the report is closed or no workbook was bound, are not retried
            // by a later flush.
            pendingConcentrationClears.Clear();
            pendingConcentrationClearInput = null;
            pendingConcentrationClearWorkbook = null;
            if (liveReportClosed || cleared.Length == 0
                || clearedWorkbook == null
                || input?.SourceIndex == null)
            {
                return;
            }

            try
            {
                // Passing clearedWorkbook as the expected workbook makes the core refresh do
                // nothing if the active workbook was replaced after queueing.
                RefreshConcentrationReportAppearanceCore(
                    input, cleared, clearedWorkbook, true);
            }
            catch (Exception ex)
            {
                // Failures are logged with Trace and not rethrown.
                Trace.WriteLine(
                    "Cleared concentration appearance update failed: " + ex.Message);
            }
        }

        private void RefreshConcentrationJudgements(
            IReadOnlyCollection<CompoundData> affected)
        {
            // Peak Judgement is the sole owner of concentration colors. Compatibility
            // update events remain for scoped refreshes, but they are not merges or
            // second competing visuals.
            PeakJudgementEvaluator evaluator = PeakJudgementSettings.Current;
            // When judgements do not use concentration, the method only drops the deferred
            // judgements this window currently holds. Nothing is recalculated or repainted.
            if (!evaluator.UsesConcentration)
            {
                PeakConcentrationStore.ClearDeferredJudgements(this,
                    PeakConcentrationStore.PeekDeferredJudgements(this));
                return;
            }

            // A null affected collection means every compound of every sample that has data. The
            // original null is still passed to the repaint below, so in that case all positions
            // are repainted.
            IReadOnlyCollection<CompoundData> scope = affected ?? DataManager.Instance.Samples
                .Where(sample => sample?.Data != null)
                .SelectMany(sample => sample.Data)
                .ToArray();
            // Distinct stops a compound that is listed twice from getting two updates in the same
            // batch.
            CompoundData[] uniqueAffected = scope
                .Where(data => data != null)
                .Distinct()
                .ToArray();

            liveReportStage = "Evaluating peak judgements...";
            // Both scopes stay open while the batch is captured, calculated and applied, and they
            // are disposed before the report repaint. Every update is calculated before any update
            // is applied.
            using (PeakConcentrationStore.AllowJudgementCommit())
            using (PeakJudgementCalculationScope.BeginStableGroups(
                uniqueAffected.Select(data => data.OwnerSample)))
            {
                List<PeakJudgementUpdate> batch =
                    PeakJudgementUpdate.CaptureBatch(uniqueAffected, evaluator);
                foreach (PeakJudgementUpdate update in batch)
                    update.Calculate(evaluator);

                liveReportStage = "Applying judgement colors...";
                // If any Apply throws, Rollback is called on every update in the batch, last to
                // first, and the exception propagates. The repaint, the main-window refresh and
                // the clearing of deferred judgements below are then skipped.
                try
                {
                    foreach (PeakJudgementUpdate update in batch)
                        update.Apply(evaluator);
                }
                catch
                {
                    for (int i = batch.Count - 1; i >= 0; i--)
                        batch[i].Rollback();
                    throw;
                }
            }

            // A pending layout change forces a repaint of every position instead of only the
            // affected ones. The flag is reset after that single repaint.
            RefreshConcentrationReportAppearance(
                concentrationReportLayoutChanged ? null : affected);
            concentrationReportLayoutChanged = false;
            // The main window's judgement displays are refreshed only when it is a MainWindow and
            // at least one compound was evaluated.
            if (uniqueAffected.Length > 0)
            {
                (Application.Current?.MainWindow as MainWindow)
                    ?.RefreshPeakConcentrationJudgementDisplays(uniqueAffected);
            }
            // Only the deferred judgements of the compounds just evaluated are cleared.
            PeakConcentrationStore.ClearDeferredJudgements(this, uniqueAffected);
        }

        // A closed/timeout concentration worksheet cannot be written, but its validated
        // colors remain caller-owned truth for Peak_Width and Allpeak exports.
        private static bool HoldConcentrationReportColor(
            string sheet, int row, int column)
        {
            // Matches Area cells below the header row and from column 2 onward, where sample
            // columns start. For example, row 5, column 2 holds while concentration judgements are
            // on; row 0 never holds.
            return PeakJudgementSettings.Current.UsesConcentration && sheet == "Area"
                && row > 0 && column >= 2;
        }

        private static bool HoldConcentrationReportStatus(
            string sheet, int row, int column)
        {
            // Matches only Peak_Width column 6, the status column that the appearance refresh
            // writes, and only below the header row.
            return PeakJudgementSettings.Current.UsesConcentration
                && sheet == "Peak_Width" && row > 0 && column == 6;
        }

        /// <summary>
        /// The identity holds only when the cell was captured in input.Cells and its current value
        /// still equals the captured value under object.Equals. A null sheet or an uncaptured cell
        /// counts as a mismatch.
        /// </summary>
        private static bool ConcentrationReportIdentityMatches(
            LiveInput input, IWorksheet sheet, int row, int column)
        {
            LiveCell captured;
            return sheet != null
                && input.Cells.TryGetValue(new LiveCellKey
                {
                    Sheet = sheet.Name, Row = row, Column = column
                }, out captured)
                && Equals(sheet.Cells[row, column].Value, captured.Value);
        }

        /// <summary>
        /// The normal repaint uses the applied input, accepts whatever workbook is active, and
        /// paints in full mode rather than clear-only mode.
        /// </summary>
        private void RefreshConcentrationReportAppearance(
            IReadOnlyCollection<CompoundData> affected)
        {
            RefreshConcentrationReportAppearanceCore(
                appliedLiveInput, affected, null, false);
        }

        /// <summary>
        /// For each selected source position, paints the Area cell of every report row with the
        /// compound's judgement color. Where the compound is the row's last metadata source, it
        /// also writes the compound's status into Peak_Width. clearOnly adds guards so that nothing
        /// is painted unless the captured layout still points at the same compound.
        /// </summary>
        private void RefreshConcentrationReportAppearanceCore(
            LiveInput input,
            IReadOnlyCollection<CompoundData> affected,
            IWorkbook expectedWorkbook,
            bool clearOnly)
        {
            // The guards match the flush: nothing is painted while a live report is being applied.
            if (liveReportClosed || liveReportApplying
                || input?.SourceIndex == null || wiz4 == null)
            {
                return;
            }

            // The previous flag value, not false, is restored in finally, so a nested call leaves
            // an outer refresh's flag set.
            bool previousRefreshing = isRefreshingCalibrationQualityColors;
            isRefreshingCalibrationQualityColors = true;
            wiz4.GetLock();
            try
            {
                IWorkbook workbook = wiz4.ActiveWorkbook;
                // Because && binds tighter than ||, the refresh aborts if there is no workbook, or
                // if an expected workbook was given and the active one is a different instance.
                if (workbook == null
                    || expectedWorkbook != null
                    && !ReferenceEquals(workbook, expectedWorkbook))
                    return;
                IWorksheet areaSheet = workbook.Worksheets["Area"];
                IWorksheet peakWidthSheet = workbook.Worksheets["Peak_Width"];
                // Only the Area sheet is required. Without Peak_Width, only the colors are
                // painted.
                if (areaSheet == null)
                    return;

                IEnumerable<LiveSourcePosition> positions =
                    input.SourceIndex.Positions.Values;
                // Affected compounds that have no captured position are ignored. Distinct keeps a
                // compound from being painted twice.
                if (affected != null)
                {
                    positions = affected
                        .Where(data => data != null
                            && input.SourceIndex.Positions.ContainsKey(data))
                        .Distinct()
                        .Select(data => input.SourceIndex.Positions[data]);
                }

                foreach (LiveSourcePosition position in positions)
                {
                    // In clear-only mode a position is skipped if any of these holds: the compound
                    // regained judgement input or fails the Ja check; its owner sample has left
                    // DataManager; the compound no longer sits at its captured index in that
                    // sample; or the captured sample slot holds a different sample.
                    if (clearOnly && (position.Data.HasPeakJudgementInput
                        || position.Data.Ja != "0"
                        || position.Data.OwnerSample == null
                        || !DataManager.Instance.Samples.Contains(
                            position.Data.OwnerSample)
                        || position.Data.OwnerSample.Data == null
                        || position.CompoundIndex >=
                            position.Data.OwnerSample.Data.Count
                        || !ReferenceEquals(position.Data.OwnerSample.Data[
                                position.CompoundIndex], position.Data)
                        || !ReferenceEquals(input.SourceIndex.Samples[
                                position.SampleIndex].Sample,
                            position.Data.OwnerSample)))
                    {
                        continue;
                    }

                    foreach (Tuple<int, ReportRowInfo> rowInfo in position.Rows)
                    {
                        int row = rowInfo.Item1;
                        // Area sample columns begin after the name and comment columns. For
                        // example, SampleIndex 3 maps to column 5.
                        int column = position.SampleIndex + 2;
                        // In clear-only mode, the cell is left untouched unless the sample header
                        // in row 0 and the row's name and comment cells still equal their captured
                        // values.
                        if (clearOnly && (!ConcentrationReportIdentityMatches(
                                input, areaSheet, 0, column)
                            || !ConcentrationReportIdentityMatches(
                                input, areaSheet, row, 0)
                            || !ConcentrationReportIdentityMatches(
                                input, areaSheet, row, 1)))
                        {
                            continue;
                        }

                        IRange cell = areaSheet.Cells[row, column];
                        // The color comes from the judgement code of the area at this row's
                        // AreaIndex.
                        SetReportCellColor(cell, GetReportJudgementCode(
                            position.Data,
                            GetReportArea(position.Data, rowInfo.Item2.AreaIndex)));
                        // Only the color is mirrored here; replaceValue is false, so captured
                        // values stay unchanged.
                        UpdateConcentrationDisplaySnapshot(
                            input, "Area", row, column,
                            null, cell.Interior.Color, false);

                        CompoundData lastMetadataSource;
                        // Status is written only by the compound recorded as this row's last
                        // metadata source. This keeps a row shared by several compounds to a
                        // single status writer.
                        if (input.SourceIndex.LastMetadataSource.TryGetValue(
                                row, out lastMetadataSource)
                            && ReferenceEquals(lastMetadataSource, position.Data)
                            && peakWidthSheet != null)
                        {
                            if (clearOnly && (!ConcentrationReportIdentityMatches(
                                    input, peakWidthSheet, row, 0)
                                || !ConcentrationReportIdentityMatches(
                                    input, peakWidthSheet, row, 1)))
                            {
                                // This continue skips only the Peak_Width write. The Area color
                                // for the row has already been set.
                                continue;
                            }

                            // Writing Status stores a literal value in the cell. The snapshot
                            // below therefore also marks that output cell as not being a formula.
                            peakWidthSheet.Cells[row, 6].Value = position.Data.Status;
                            UpdateConcentrationDisplaySnapshot(
                                input, "Peak_Width", row, 6,
                                position.Data.Status, null, true);
                        }
                    }
                }
            }
            finally
            {
                wiz4.ReleaseLock();
                isRefreshingCalibrationQualityColors = previousRefreshing;
            }
        }

        /// <summary>
        /// Keeps the captured input cell and the appliedLiveOutput grid in step with what was just
        /// written to the workbook. A null color leaves colors alone, and a false replaceValue
        /// leaves values alone. An uncaptured cell, or a cell outside the output grid, is simply
        /// not mirrored.
        /// </summary>
        private void UpdateConcentrationDisplaySnapshot(
            LiveInput input, string sheet, int row, int column,
            object value, Color? color, bool replaceValue)
        {
            LiveCell captured;
            if (input.Cells.TryGetValue(new LiveCellKey
            {
                Sheet = sheet, Row = row, Column = column
            }, out captured))
            {
                if (replaceValue)
                    captured.Value = value;
                if (color.HasValue)
                    captured.Color = color;
            }

            LiveSheet output;
            // The output grid is bounds-checked. For example, with output.Rows equal to 10, row 10
            // is not mirrored.
            if (appliedLiveOutput != null
                && appliedLiveOutput.TryGetValue(sheet, out output)
                && row < output.Rows && column < output.Columns)
            {
                if (replaceValue)
                {
                    output.Values[row, column] = value;
                    output.Formulas[row, column] = false;
                }
                if (color.HasValue)
                    output.Colors[row, column] = color.Value;
            }
        }

        private void QueueConcentrationJudgementsAfterCalibration(
            LiveInput input, long revision)
        {
            if (input == null)
                return;
            // The work is posted at Background priority. Exceptions are caught inside the async
            // lambda, so none escape the dispatcher callback.
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                try
                {
                    // Stops if the report has closed, a new report is pending, the revision has
                    // advanced, or a different input has been applied.
                    if (liveReportClosed || IsLiveReportPending
                        || revision != liveReportRevision
                        || !ReferenceEquals(input, appliedLiveInput))
                    {
                        return;
                    }
                    // The token source cancels after liveReportTimeout and is disposed once the
                    // wait completes.
                    using (CancellationTokenSource calculation =
                        new CancellationTokenSource(liveReportTimeout))
                    {
                        await WaitForLiveWorkbookCalculationAsync(
                            wiz4.ActiveWorkbookSet, calculation.Token);
                    }
                    // The same checks are repeated because any of this state can change while the
                    // calculation is awaited.
                    if (liveReportClosed || IsLiveReportPending
                        || revision != liveReportRevision
                        || !ReferenceEquals(input, appliedLiveInput))
                    {
                        return;
                    }
                    PublishConcentrationJudgements(input);
                }
                catch (Exception ex)
                {
                    // Changed judgements are invalidated only if no newer revision has started, so
                    // a failure here does not disturb a later run.
                    if (revision == liveReportRevision)
                        InvalidateChangedConcentrationJudgements(null);
                    Trace.WriteLine(
                        "Calibration concentration publication failed: " + ex.Message);
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Returns true only if all of these still hold: the configured maximum area count is
        /// unchanged; the same sample objects appear in the same name-sorted order and each is
        /// current; every position's compound still sits at its captured index with the same
        /// metadata; and every captured Area, Height, RT and Peak_Width value equals the value
        /// recomputed from the model.
        /// </summary>
        private static bool ConcentrationInputIsCurrent(LiveInput input)
        {
            LiveSourceIndex captured = input.SourceIndex;
            if (captured == null
                || captured.MaxAreas != CompoundData.GetConfiguredMaxAreaCount())
                return false;
            // Sorting by name reproduces the order in which captured samples are indexed, so index
            // i compares like with like.
            Sample[] current = DataManager.Instance.Samples
                .OrderBy(sample => sample.Name)
                .ToArray();
            if (current.Length != captured.Samples.Length)
                return false;
            for (int sampleIndex = 0; sampleIndex < current.Length; sampleIndex++)
            {
                LiveSourceSample sample = captured.Samples[sampleIndex];
                if (!ReferenceEquals(current[sampleIndex], sample.Sample)
                    || !sample.IsCurrent())
                    return false;
            }
            foreach (LiveSourcePosition position in captured.Positions.Values)
            {
                if (!position.SameMetadata()
                    || position.CompoundIndex >= current[position.SampleIndex].Data.Count
                    || !ReferenceEquals(position.Data,
                        current[position.SampleIndex].Data[position.CompoundIndex]))
                    return false;
                foreach (Tuple<int, ReportRowInfo> rowInfo in position.Rows)
                {
                    int row = rowInfo.Item1;
                    AreaData area = GetReportArea(position.Data, rowInfo.Item2.AreaIndex);
                    // Each expected value uses "ND" when the measure is missing or non-positive.
                    // For example, RT 2.5 with Alignment 0.3 expects 2.2, while RT 0.2 with
                    // Alignment 0.3 expects "ND". Equals compares boxed objects, so the captured
                    // value must also match in runtime type.
                    if (!ConcentrationSourceValueEquals(input, "Area", row,
                            position.SampleIndex + 2,
                            area == null || area.Integral == 0 ? "ND" : area.Integral)
                        || !ConcentrationSourceValueEquals(input, "Height", row,
                            position.SampleIndex + 2,
                            area == null || area.Maxvalue == 0 ? "ND" : area.Maxvalue)
                        || !ConcentrationSourceValueEquals(input, "RT", row,
                            position.SampleIndex + 2,
                            area == null || area.RT - position.Data.Alignment <= 0
                                ? "ND" : area.RT - position.Data.Alignment)
                        || !ConcentrationSourceValueEquals(input, "Peak_Width", row,
                            position.SampleIndex + 7,
                            area == null || area.Peak_Width == 0
                                ? "ND" : area.Peak_Width))
                        return false;
                }
            }
            return true;
        }

        // Compare the immutable source model rather than re-reading its SpreadsheetGear
        // cells at publication time. The source index proves every rounded EIC, height,
        // RT, and peak-width slice; the current source workbook is not rebuilt during
        // publication, so re-reading it would either self-invalidate an unchanged run or
        // hide an unknown change.
        private static bool ConcentrationSourceValueEquals(
            LiveInput input, string sheet, int row, int column, object value)
        {
            LiveCell captured;
            // A cell that was never captured counts as unequal, which makes the input not current.
            return input.Cells.TryGetValue(new LiveCellKey
                {
                    Sheet = sheet, Row = row, Column = column
                }, out captured)
                && Equals(captured.Value, value);
        }

        private static Tuple<string, string> ConcentrationRowKey(string name, string comment)
        {
            // Null maps to empty and whitespace is trimmed, so (" A ", null) and ("A", "") yield
            // equal keys under Tuple's component equality.
            return Tuple.Create((name ?? "").Trim(), (comment ?? "").Trim());
        }

        private static List<ConcentrationReportGroup> BuildConcentrationReportGroups(
            LiveInput input)
        {
            // The output holds transition groups first, then one compound group for each remaining
            // captured Area row.
            List<ConcentrationReportGroup> groups = new List<ConcentrationReportGroup>();
            HashSet<int> represented = new HashSet<int>();
            HashSet<int> added = new HashSet<int>();

            // Transition rows are one peak/group, but MRM qualifiers belong to that merged
            // peak. Exclude EVERY represented transition row from compound matching, not
            // just the quantifier; otherwise a stable name/comment pair publishes both
            // the grouped row and a raw 0/1 compound row for the same chromatographic peak.
            foreach (var equipmentGroup
                in (input.TransitionRows ?? new List<TransitionReportRow>())
                    .GroupBy(row => new { row.Group, row.AreaIndex }))
            {
                List<TransitionReportRow> groupRows = equipmentGroup
                    .OrderBy(row => row.Row).ToList();
                foreach (TransitionReportRow row in groupRows)
                    represented.Add(row.Row);

                TransitionReportRow quantifier =
                    groupRows.FirstOrDefault(row => !TransitionSettings.IsQualifier(row.Role));
                if (quantifier != null)
                {
                    // The key pairs the quantifier's name with its Group in the comment slot.
                    // FirstRow is the group's smallest row, which need not be the quantifier's
                    // row.
                    groups.Add(new ConcentrationReportGroup
                    {
                        Key = ConcentrationRowKey(quantifier.Name, quantifier.Group),
                        Identity = "group:" + quantifier.Group,
                        AreaIndex = quantifier.AreaIndex,
                        FirstRow = groupRows[0].Row,
                        SourceRows = groupRows.Select(row => row.Row).ToList()
                    });
                }
            }

            foreach (LiveSourcePosition position in input.SourceIndex.Positions.Values)
            {
                foreach (Tuple<int, ReportRowInfo> rowInfo in position.Rows)
                {
                    // Represented transition rows may lack a 0/1 Name+Comment identity;
                    // the grouped pass above is the only judgement authority for them.
                    if (represented.Contains(rowInfo.Item1)
                        || !added.Add(rowInfo.Item1))
                        continue;
                    LiveCell name;
                    LiveCell comment;
                    // Rows whose name or comment cell was not captured produce no group.
                    if (!input.Cells.TryGetValue(new LiveCellKey
                        {
                            Sheet = "Area", Row = rowInfo.Item1, Column = 0
                        }, out name)
                        || !input.Cells.TryGetValue(new LiveCellKey
                        {
                            Sheet = "Area", Row = rowInfo.Item1, Column = 1
                        }, out comment))
                    {
                        continue;
                    }
                    groups.Add(new ConcentrationReportGroup
                    {
                        Key = ConcentrationRowKey(Convert.ToString(name.Value),
                            Convert.ToString(comment.Value)),
                        Identity = "compound:" + rowInfo.Item2.CompoundIndex,
                        AreaIndex = rowInfo.Item2.AreaIndex,
                        FirstRow = rowInfo.Item1,
                        SourceRows = new List<int> { rowInfo.Item1 }
                    });
                }
            }
            return groups;
        }

        private static Dictionary<CompoundData, double[]> ReadConcentrationJudgements(
            IWorkbook workbook, LiveInput input)
        {
            // Capture reads the workbook; requantification then works only on the captured values,
            // with the input's cancellation token.
            return RequantifySampleConcentrations(
                CaptureCalibrationForRequantification(workbook, input),
                input.Cancellation);
        }

        // This is the only requantification bridge: the calibration line read from the
        // shared workbook may publish new concentrations, but output formatting must use
        // the captured tuple rather than re-querying rows or cells.
        private static List<SampleRequantificationInput> CaptureCalibrationForRequantification(
            IWorkbook workbook, LiveInput input)
        {
            List<SampleRequantificationInput> captures =
                new List<SampleRequantificationInput>();
            IWorksheet calibrationSheet = workbook?.Worksheets["Calibration"];
            // An empty list is returned when there is no Calibration sheet or no concentrations.
            if (calibrationSheet == null || input.Concentrations.Count == 0)
                return captures;
            IRange calibrationCells = calibrationSheet.Cells;

            // When input.Intercept is 0, the "Slope" column is used and an "Intercept" column is
            // also required. Otherwise "Slope (Intercept=0)" is used and the intercept stays 0.
            int headerSlope = FindCalibrationHeaderColumn(calibrationCells,
                input.Intercept == 0 ? "Slope" : "Slope (Intercept=0)");
            int headerIntercept = FindCalibrationHeaderColumn(
                calibrationCells, "Intercept");
            if (headerSlope < 0 || input.Intercept == 0 && headerIntercept < 0)
                return captures;

            // A raw CompoundData may intentionally serve more than one visible
            // concentration group. Slope and intercept are functions of a displayed
            // group's name+comment, not of the raw object, so never apply a single
            // calculated response to the object as "every" label.
            Dictionary<Tuple<string, string>, List<int>> calibrationRows =
                new Dictionary<Tuple<string, string>, List<int>>();
            // Data rows start at row 2, below the name and kind header rows read later. Rows with
            // the same key are collected in sheet order, so they can be paired positionally with
            // report groups.
            for (int row = 2;
                row < calibrationSheet.UsedRange.Row + calibrationSheet.UsedRange.RowCount;
                row++)
            {
                // Cancellation is checked on each calibration row.
                input.Cancellation.ThrowIfCancellationRequested();
                if (!IsCalibrationDataRow(calibrationCells, row))
                    continue;
                Tuple<string, string> key = ConcentrationRowKey(
                    calibrationCells[row, 0].Text, calibrationCells[row, 1].Text);
                List<int> rows;
                if (!calibrationRows.TryGetValue(key, out rows))
                    calibrationRows.Add(key, rows = new List<int>());
                rows.Add(row);
            }

            string[] sampleKeys = input.SourceIndex.Samples
                .Select(sample => GetSampleReportName(sample.Sample).Trim()).ToArray();
            // A report name used by more than one sample is excluded, since the header lookup
            // could not tell those samples apart.
            HashSet<string> duplicateSamples = new HashSet<string>(
                sampleKeys.GroupBy(name => name, StringComparer.Ordinal)
                    .Where(group => group.Count() > 1)
                    .Select(group => group.Key), StringComparer.Ordinal);
            Dictionary<int, Tuple<int, int>> calculatedColumns =
                new Dictionary<int, Tuple<int, int>>();
            int headerLimit = calibrationSheet.UsedRange.Column
                + calibrationSheet.UsedRange.ColumnCount;
            for (int sampleIndex = 0; sampleIndex < sampleKeys.Length; sampleIndex++)
            {
                string key = sampleKeys[sampleIndex];
                if (key.Length == 0 || duplicateSamples.Contains(key))
                    continue;
                int measurement = -1, calculated = -1;
                bool ambiguous = false, directMeasurement = false;
                // From column 6, a measurement column has the sample name in row 0 and "X" or a
                // number in row 1. A calculated column has name+"_calc" with kind "calc". For
                // example, "S1"/"X" at column 8 and "S1_calc"/"calc" at column 9 give (8, 9). A
                // second match of either kind marks the sample ambiguous.
                for (int column = 6; column < headerLimit; column++)
                {
                    string headerName = calibrationCells[0, column].Text.Trim();
                    string headerKind = calibrationCells[1, column].Text.Trim();
                    double directAreaKey;
                    bool isDirectMeasurement =
                        TryReadCalibrationDouble(calibrationCells[1, column],
                            out directAreaKey);
                    if (headerName == key && (headerKind == "X" || isDirectMeasurement))
                    {
                        if (measurement >= 0)
                            ambiguous = true;
                        measurement = column;
                        directMeasurement = isDirectMeasurement;
                    }
                    if (headerName == key + "_calc" && headerKind == "calc")
                    {
                        if (calculated >= 0)
                            ambiguous = true;
                        calculated = column;
                    }
                }
                // A sample is usable with a calculated column, or without one when its measurement
                // header is numeric. The latter case records -1 as the calculated column.
                if (!ambiguous && measurement >= 0
                    && (calculated >= 0 || directMeasurement))
                {
                    calculatedColumns.Add(sampleIndex,
                        Tuple.Create(measurement, calculated));
                }
            }
            // Maps each report row to every (position, row, area index) entry that uses it, across
            // all samples.
            Dictionary<int, List<Tuple<LiveSourcePosition, int, int>>> rowsBySample =
                input.SourceIndex.Positions.Values
                    .SelectMany(position => position.Rows.Select(
                        row => Tuple.Create(position, row.Item1, row.Item2.AreaIndex)))
                    .GroupBy(row => row.Item2)
                    .ToDictionary(group => group.Key, group => group.ToList());

            foreach (IGrouping<Tuple<string, string>, ConcentrationReportGroup>
                lineGroup in BuildConcentrationReportGroups(input)
                    .GroupBy(group => group.Key))
            {
                input.Cancellation.ThrowIfCancellationRequested();
                List<ConcentrationReportGroup> sources = lineGroup
                    .OrderBy(group => group.FirstRow).ToList();
                List<int> lines;
                // A key is used only if all its groups share one Identity and the sheet has
                // exactly as many rows for that key as there are groups. The nth group by FirstRow
                // then pairs with the nth calibration row. For example, groups at rows 4 and 9
                // with calibration rows 12 and 15 pair 4↔12 and 9↔15.
                if (sources.Select(group => group.Identity).Distinct(StringComparer.Ordinal)
                        .Count() != 1 || !calibrationRows.TryGetValue(lineGroup.Key, out lines)
                    || lines.Count != sources.Count)
                {
                    continue;
                }
                for (int matchIndex = 0; matchIndex < sources.Count; matchIndex++)
                {
                    int calibrationRow = lines[matchIndex];
                    double slope;
                    double intercept = 0;
                    // A calibration row is skipped when the slope is unreadable, when |slope| ≤
                    // 1e-20 (the divisor below), or when a required intercept is unreadable.
                    if (!TryReadCalibrationDouble(
                            calibrationCells[calibrationRow, headerSlope], out slope)
                        || Math.Abs(slope) <= 1e-20
                        || input.Intercept == 0
                            && !TryReadCalibrationDouble(
                                calibrationCells[calibrationRow, headerIntercept],
                                out intercept))
                    {
                        continue;
                    }
                    foreach (int reportRow in sources[matchIndex].SourceRows)
                    {
                    List<Tuple<LiveSourcePosition, int, int>> sampleRows;
                    if (!rowsBySample.TryGetValue(reportRow, out sampleRows))
                        sampleRows = new List<Tuple<LiveSourcePosition, int, int>>();
                    foreach (Tuple<LiveSourcePosition, int, int> sampleRow in sampleRows)
                    {
                        Tuple<int, int> columns;
                        double measuredKey;
                        // The sample needs resolved columns and a numeric measurement cell in this
                        // calibration row, which becomes the response. An existing calculated cell
                        // must also parse, although its value is discarded.
                        if (!calculatedColumns.TryGetValue(
                                sampleRow.Item1.SampleIndex, out columns)
                            || !TryReadCalibrationDouble(
                                calibrationCells[calibrationRow, columns.Item1],
                                out measuredKey)
                            || columns.Item2 >= 0
                            && !TryReadCalibrationDouble(
                                calibrationCells[calibrationRow, columns.Item2],
                                out _))
                        {
                            continue;
                        }
                        // AreaCount is floored at 1, so each compound's result array has at least
                        // one slot.
                        captures.Add(new SampleRequantificationInput(
                            sampleRow.Item1.Data, sampleRow.Item3,
                            Math.Max(1, sampleRow.Item1.Areas),
                            measuredKey, slope, intercept));
                    }
                    }
                }
            }
            return captures;
        }

        private static Dictionary<CompoundData, double[]> RequantifySampleConcentrations(
            IEnumerable<SampleRequantificationInput> samples,
            CancellationToken cancellationToken)
        {
            // For example, response 50, intercept 10 and slope 2 give 20. Non-finite results are
            // skipped. A later capture for the same compound and area overwrites an earlier one.
            Dictionary<CompoundData, double[]> results =
                new Dictionary<CompoundData, double[]>();
            foreach (SampleRequantificationInput sample in samples)
            {
                cancellationToken.ThrowIfCancellationRequested();
                double concentration =
                    (sample.Response - sample.Intercept) / sample.Slope;
                if (!PeakJudgementFlow.Finite(concentration))
                    continue;
                double[] row;
                if (!results.TryGetValue(sample.Data, out row))
                {
                    // The array is sized by the first capture seen for the compound, with every
                    // slot NaN. A later capture whose area index is outside that size is dropped.
                    row = Enumerable.Repeat(double.NaN, sample.AreaCount).ToArray();
                    results.Add(sample.Data, row);
                }
                if (sample.AreaIndex >= 0 && sample.AreaIndex < row.Length)
                    row[sample.AreaIndex] = concentration;
            }
            return results;
        }
    }
}
