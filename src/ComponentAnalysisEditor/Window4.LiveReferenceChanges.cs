/*
 * Incrementally applies edits to a live workbook report by comparing a new live input with the
 * last applied one instead of rebuilding the whole report. The diff pass collects changed cells,
 * summary cells needing re-evaluation (group, sample) and groups whose retention-time source
 * changed. All writes then go through one LivePublication: raw values and colors first, then
 * re-evaluated summary cells, a recalculation, then RT and calibration formulas, another
 * recalculation and quality coloring. Only after all of that is the publication committed and
 * appliedLiveInput, appliedLiveSignature and the counters updated; FinishAsync runs in a finally.
 * The rest of the file waits for workbook calculation and collapses transition report rows into
 * one merged row per named group, with qualifier-range warnings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using SpreadsheetGear;
using Color = SpreadsheetGear.Color;
using Window = System.Windows.Window;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Interaction logic for Window4.xaml
    /// </summary>
    public partial class Window4 : Window
    {
        /// <summary>
        /// Gathers one compound's data across samples: Sources maps each sample to its CompoundData
        /// and SourceIndices to an index. Several ReportRowInfo rows can share one instance, one
        /// per area.
        /// </summary>
        private sealed class ReportCompound
        {
            internal int Index;
            /// <summary>
            /// Can be zero; ReportRowInfo.AreaCount clamps it to at least 1.
            /// </summary>
            internal int AreaCount;
            internal CompoundData Metadata;
            internal readonly Dictionary<Sample, CompoundData> Sources = new Dictionary<Sample, CompoundData>();
            /// <summary>
            /// Read through GetSourceIndex, which uses the indexer and so throws
            /// KeyNotFoundException for a sample that has no entry.
            /// </summary>
            internal readonly Dictionary<Sample, int> SourceIndices = new Dictionary<Sample, int>();
        }
        /// <summary>
        /// Subtype of InvalidOperationException, so handlers for that type also catch it; it
        /// carries only a message.
        /// </summary>
        private sealed class ReportMatchingException : System.InvalidOperationException
        {
            internal ReportMatchingException(string message)
                : base(message)
            {
            }
        }

        /// <summary>
        /// Calls Calculate on the workbook set under its lock and, when background calculation is
        /// on and calculation is not automatic, waits for the EndCalculate event or for
        /// cancellation before returning.
        /// </summary>
        private static async Task WaitForLiveWorkbookCalculationAsync(
            IWorkbookSet set,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
            // the EndCalculate handler when the event fires.
            TaskCompletionSource<bool> completion =
                new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
            // TrySetResult tolerates the event firing more than once, or firing after cancellation
            // already completed the task.
            EndCalculateEventHandler completed = delegate(
                object sender,
                EndCalculateEventArgs args) { completion.TrySetResult(true); };
            // Set only after subscribing, so the outer finally unsubscribes exactly when a handler
            // was attached.
            bool subscribed = false;
            try
            {
                set.GetLock();
                try
                {
                    // In these modes the single Calculate call is taken as enough and the method
                    // returns without waiting for an event; subscribed stays false, so the finally
                    // does nothing.
                    if (!set.BackgroundCalculation ||
                        set.Calculation == Calculation.Automatic)
                    {
                        set.Calculate();
                        return;
                    }
                    // Subscribing before Calculate means an end event raised during or right after
                    // the call cannot be missed.
                    set.EndCalculate += completed;
                    subscribed = true;
                    set.Calculate();
                }
                finally
                {
                    // The lock is released before the await so it is not held for the whole wait.
                    set.ReleaseLock();
                }
                // On cancellation the task becomes canceled and the await throws; the registration
                // is disposed once the await ends either way.
                using (CancellationTokenRegistration registration =
                    token.Register(delegate { completion.TrySetCanceled(); }))
                    await completion.Task;
                // Covers the race where calculation completed the task just as the token was
                // canceled; the caller still sees cancellation.
                token.ThrowIfCancellationRequested();
            }
            finally
            {
                // The handler is removed under the lock, mirroring how it was added, even when the
                // await threw.
                if (subscribed)
                {
                    set.GetLock();
                    try { set.EndCalculate -= completed; }
                    finally { set.ReleaseLock(); }
                }
            }
        }

        /// <summary>
        /// One report row, meaning one area of a compound; per-compound data is read through the
        /// shared ReportCompound.
        /// </summary>
        private class ReportRowInfo
        {
            internal ReportCompound Compound;
            public int CompoundIndex { get { return Compound.Index; } }
            public int AreaIndex { get; set; }
            public int AreaCount { get { return Math.Max(1, Compound.AreaCount); } }
            internal CompoundData Metadata { get { return Compound.Metadata; } }

            internal CompoundData GetData(Sample sample)
            {
                CompoundData result;
                // Null when the compound has no data for that sample.
                return Compound.Sources.TryGetValue(sample, out result) ? result : null;
            }

            internal int GetSourceIndex(Sample sample)
            {
                return Compound.SourceIndices[sample];
            }
        }

        /// <summary>
        /// Entry point that lets the diff loop and the publication yield to the dispatcher between
        /// slices of work.
        /// </summary>
        private Task<bool> ApplyLiveReferenceChangesAsync(
            Window4.LiveInput input)
        {
            return ApplyLiveReferenceChangesCoreAsync(input, true);
        }

        /// <summary>
        /// Returns false without touching the workbook when nothing has been applied yet, since
        /// there is no baseline to diff against; otherwise returns true after committing.
        /// Cancellation is checked throughout and leaves the applied state unchanged.
        /// </summary>
        private async Task<bool> ApplyLiveReferenceChangesCoreAsync(
            Window4.LiveInput input,
            bool allowYield)
        {
            Window4.LiveInput previous = appliedLiveInput;
            // Read before any await, so the commit uses the same snapshot dictionary this pass
            // started from.
            Dictionary<string, Window4.LiveSheet> snapshots = appliedLiveOutput;
            if (previous == null)
                return false;
            // Can be null; then no summary, RT or calibration cells are marked dirty and only raw
            // cell changes are written.
            Window4.LiveTransitionReferenceMap map =
                previous.TransitionReferences;
            // Pairs of (transition group index, zero-based sample index) whose summary cell must
            // be re-evaluated.
            HashSet<Tuple<int, int>> dirty =
                new HashSet<Tuple<int, int>>();
            HashSet<int> dirtyRt =
                new HashSet<int>();
            List<Window4.LiveCell> changes =
                new List<Window4.LiveCell>();
            Stopwatch slice = Stopwatch.StartNew();
            int inspected = 0;
            foreach (KeyValuePair<Window4.LiveCellKey,
                Window4.LiveCell> pair in input.Cells)
            {
                input.Cancellation.ThrowIfCancellationRequested();
                Window4.LiveCell cell = pair.Value;
                Window4.LiveCell oldCell;
                previous.Cells.TryGetValue(pair.Key, out oldCell);
                // A cell with no counterpart in the previous input counts as a value change.
                bool valueChanged = oldCell == null ||
                    !Equals(oldCell.Value, cell.Value);
                // A color-only change is recorded only when the new cell has a color; a color that
                // went from set to null is not written.
                if (valueChanged || (cell.Color != null &&
                    (oldCell == null ||
                    !Nullable.Equals(oldCell.Color, cell.Color))))
                    changes.Add(cell);
                int sourceGroup;
                // Sample columns start at 2, so with Samples = 3 the columns 2, 3 and 4 map to
                // samples 0, 1 and 2 (Column - 2).
                if (map != null && valueChanged &&
                    cell.Column >= 2 &&
                    cell.Column < input.Samples + 2 &&
                    map.SourceGroups.TryGetValue(cell.Row,
                        out sourceGroup))
                {
                    // Area and Height edits dirty the group's summary cell for that sample.
                    if (cell.Sheet == "Area" || cell.Sheet == "Height")
                        dirty.Add(Tuple.Create(
                            sourceGroup,
                            cell.Column - 2));
                    // An RT edit matters only on the group's primary source row; RT edits on other
                    // rows of the group are ignored.
                    if (cell.Sheet == "RT" &&
                        map.Groups[sourceGroup].PrimarySourceRow == cell.Row)
                        dirtyRt.Add(sourceGroup);
                }
                // The mask makes the clock check run once per 512 cells, and the loop yields only
                // if at least 12 ms have passed in the current slice; cancellation is checked
                // again after each yield.
                if ((++inspected & 0x1FF) == 0 && allowYield &&
                    slice.ElapsedMilliseconds >= 12)
                {
                    await Dispatcher.Yield(DispatcherPriority.Background);
                    input.Cancellation.ThrowIfCancellationRequested();
                    slice.Restart();
                }
            }
            Window4.LivePublication publication =
                new Window4.LivePublication(
                    this,
                    input.Cancellation,
                    allowYield);
            // Becomes true only for real value changes; color-only writes do not trigger
            // recalculation.
            bool changed = false;
            try
            {
                IWorkbook workbook = publication.Book;
                foreach (Window4.LiveCell cell in changes)
                {
                    Window4.LiveCell oldCell;
                    // The first loop kept only new cells, so the old cell is looked up again by
                    // sheet, row and column.
                    previous.Cells.TryGetValue(
                        new Window4.LiveCellKey
                        {
                            Sheet = cell.Sheet,
                            Row = cell.Row,
                            Column = cell.Column
                        }, out oldCell);
                    IRange range = workbook.Worksheets[cell.Sheet]
                        .Cells[cell.Row, cell.Column];
                    // Value changes write the value along with the new color; otherwise only the
                    // color is set and changed stays false.
                    if (oldCell == null ||
                        !Equals(oldCell.Value, cell.Value))
                    {
                        changed = true;
                        publication.Set(
                            range,
                            cell.Value,
                            false,
                            cell.Color);
                    }
                    else if (cell.Color != null)
                    {
                        publication.SetColor(range, cell.Color.Value);
                    }
                    // Every write in this method is followed by an awaited PulseAsync on the same
                    // publication.
                    await publication.PulseAsync();
                }
                // Runs after the raw writes so EvaluateLiveTransitionCell reads the updated source
                // values from the workbook.
                foreach (Tuple<int, int> cell in dirty)
                {
                    Window4.LiveTransitionReferenceGroup group =
                        map.Groups[cell.Item1];
                    object value;
                    Color color;
                    EvaluateLiveTransitionCell(
                        workbook, input, group, cell.Item2, out value,
                        out color);
                    // Set's result is OR-ed in, so a re-evaluated cell whose value did not change
                    // does not force recalculation.
                    changed |= publication.Set(
                        workbook.Worksheets[DefaultWorksheetName]
                            .Cells[group.SummaryRow,
                                cell.Item2 + SummaryFirstSampleColumn],
                        value, false, color);
                    await publication.PulseAsync();
                }
                // Recalculates once before the dependent RT and calibration formulas are built, so
                // those steps see current workbook values.
                if (changed) await publication.CalculateAsync();
                bool dependenciesChanged = false;
                foreach (int row in dirtyRt)
                {
                    // The RT formula is written to column 4 of the group's summary row.
                    IRange range = workbook.Worksheets[DefaultWorksheetName]
                        .Cells[map.Groups[row].SummaryRow, 4];
                    string value = NamedRtFormula(
                        workbook, input, map.Groups[row]);
                    // The third argument is true only when NamedRtFormula produced a string.
                    dependenciesChanged |= publication.Set(
                        range,
                        value,
                        value != null);
                    await publication.PulseAsync();
                }
                // Calibration formulas are rebuilt only when a transition map exists and
                // concentrations were given.
                if (map != null && input.Concentrations.Count > 0)
                {
                    IRange calibration =
                        workbook.Worksheets["Calibration"].Cells;
                    List<Tuple<IRange, string>> formulas =
                        new List<Tuple<IRange, string>>();
                    // Each dirty group is handled once; its calibration row is the group index
                    // plus 2, so group 0 maps to row 2.
                    foreach (int row in dirty.Select(
                        delegate(Tuple<int, int> cell) { return cell.Item1; })
                        .Distinct())
                        for (int sample = 0; sample < input.Samples; sample++)
                        {
                            int column = map.CalculatedColumns[sample];
                            // A negative entry means that sample has no calculated column, so it
                            // is skipped.
                            if (column < 0)
                                continue;
                            string formula = NamedCalculatedFormula(
                                calibration, row + 2,
                                map.SourceColumns[sample], map,
                                input.Intercept);
                            // Formulas are all built first and written in a second loop, so none
                            // of them is built from a sheet that this step has already partly
                            // rewritten.
                            formulas.Add(Tuple.Create(
                                calibration[row + 2, column], formula));
                            await publication.PulseAsync();
                        }
                    foreach (Tuple<IRange, string> formula in formulas)
                    {
                        dependenciesChanged |= publication.Set(
                            formula.Item1,
                            formula.Item2,
                            formula.Item2 != null);
                        await publication.PulseAsync();
                    }
                }
                // A second recalculation runs only when an RT or calibration formula actually
                // changed.
                if (dependenciesChanged)
                    await publication.CalculateAsync();
                changed |= dependenciesChanged;
                // Quality colors are refreshed only for changed content with concentrations; dirty
                // groups become calibration rows (group + 2), and a null map passes null, which
                // recolors the whole sheet.
                if (changed && input.Concentrations.Count > 0)
                    await ApplyLiveQualityColorsAsync(
                        publication,
                        input.Intercept == 0,
                        map == null ? null :
                        dirty.Select(delegate(Tuple<int, int> cell)
                        { return cell.Item1 + 2; }).Distinct());
                // Last cancellation point: past here the publication is committed and the applied
                // state replaced.
                input.Cancellation.ThrowIfCancellationRequested();
                publication.Commit(snapshots);
                // The publication is committed before the new input is recorded as applied, so
                // appliedLiveInput always describes what is in the committed workbook.
                CommitSelectiveLiveInput(input, previous);
                // The new input takes over the previous transition map unchanged.
                input.TransitionReferences = map;
                input.HasCellReferences = true;
                appliedLiveInput = input;
                appliedLiveSignature = input.Signature;
                LiveReportTransitionCellUpdateCount += dirty.Count;
                if (changed)
                {
                    LiveReportCalculationCount++;
                    LiveReportReferenceUpdateCount++;
                }
                return true;
            }
            finally
            {
                // Runs whether the method returns, throws or is canceled.
                await publication.FinishAsync();
            }
        }

        /// <summary>
        /// Recolors quality cells on the Calibration sheet, either over every row from 2 or only
        /// over changedRows, in blocks of up to 16 rows with a PulseAsync after each block.
        /// </summary>
        private async Task ApplyLiveQualityColorsAsync(
            Window4.LivePublication publication,
            bool interceptEnabled,
            IEnumerable<int> changedRows = null)
        {
            IWorksheet worksheet =
                publication.Book.Worksheets["Calibration"];
            IRange cells = worksheet.Cells;
            // The first slope column bounds the range of recolored columns, which runs from column
            // 6 up to it; "Slope (Intercept=0)" is preferred over "Slope".
            int firstStat = FindCalibrationHeaderColumn(
                cells, "Slope (Intercept=0)");
            if (firstStat < 0)
                firstStat = FindCalibrationHeaderColumn(
                    cells, "Slope");
            // Header lookups that return -1 are dropped, so only statistic columns that exist are
            // recolored.
            int[] statistics = new[]
            {
                FindCalibrationHeaderColumn(
                    cells, "R^2 (Intercept=0)"),
                FindCalibrationHeaderColumn(cells, "R^2"),
                FindCalibrationHeaderColumn(cells, "Correl")
                    }.Where(delegate(int c) { return c >= 0; })
                    .ToArray();
            if (firstStat < 0 && statistics.Length == 0)
                return;
            // The scan never goes past row 10000, even when the used range extends further.
            int end = Math.Min(10000,
                worksheet.UsedRange.Row + worksheet.UsedRange.RowCount);
            // Changed rows outside [2, end) are dropped and the rest sorted ascending so
            // consecutive rows can be batched.
            int[] rows = changedRows == null ? null :
                changedRows.Where(delegate(int row)
                {
                    return row >= 2 && row < end;
                }).OrderBy(delegate(int row) { return row; })
                .ToArray();
            bool found = false;
            int empty = 0;
            int index = 0;
            // A full scan starts at row 2; an empty changed-row list starts at end, so the loop
            // body never runs; otherwise it starts at the first changed row.
            for (int block = rows == null ? 2 :
                rows.Length == 0 ? end : rows[0]; block < end;)
            {
                List<IRange> changedCells = new List<IRange>();
                int stop = Math.Min(end, block + 16);
                if (rows != null)
                {
                    // In targeted mode a block extends only over consecutive changed rows, up to
                    // 16; for rows 5, 6, 7, 10 the first block is 5..7 (stop 8) and the next
                    // starts at 10 (stop 11).
                    stop = block + 1;
                    index++;
                    while (index < rows.Length && rows[index] == stop &&
                        stop - block < 16)
                    {
                        stop++;
                        index++;
                    }
                }
                for (int row = block; row < stop; row++)
                {
                    // Non-data rows before the first data row are skipped; after that, up to 100
                    // consecutive non-data rows are tolerated and the 101st ends the scan by
                    // shrinking end. found and empty carry across blocks.
                    if (!IsCalibrationDataRow(cells, row))
                    {
                        if (!found)
                            continue;
                        if (++empty <= 100)
                            continue;
                        stop = row;
                        end = row;
                        break;
                    }
                    found = true;
                    empty = 0;
                    // If no slope column was found, firstStat is -1 and this loop adds nothing.
                    for (int column = 6; column < firstStat; column++)
                        changedCells.Add(cells[row, column]);
                    foreach (int column in statistics)
                        changedCells.Add(cells[row, column]);
                }
                foreach (IRange cell in changedCells)
                {
                    // Remember runs on each cell before the recoloring and Record after it,
                    // bracketing ApplyCalibrationQualityColorRows.
                    publication.Remember(cell, false);
                }
                // Covers rows block up to stop, where stop may have been cut short at the row that
                // ended the scan.
                ApplyCalibrationQualityColorRows(
                    worksheet, interceptEnabled, block, stop);
                foreach (IRange cell in changedCells)
                {
                    publication.Record(cell);
                }
                await publication.PulseAsync();
                // A full scan continues at stop; targeted mode jumps to the next unprocessed
                // changed row, or to end when none remain.
                block = rows == null ? stop :
                    index < rows.Length ? rows[index] : end;
            }
        }

        /// <summary>
        /// Re-applies the colors of the live input to the workbook in one publication and commits
        /// it against the current snapshots.
        /// </summary>
        private async Task ApplyLiveSourceColorsAsync(
            Window4.LiveInput input)
        {
            Dictionary<string, Window4.LiveSheet> snapshots =
                appliedLiveOutput;
            Window4.LivePublication publication =
                new Window4.LivePublication(
                    this,
                    input.Cancellation,
                    true);
            try
            {
                foreach (Window4.LiveCell cell in input.Cells.Values)
                {
                    if (cell.Color != null)
                    {
                        IRange range = publication.Book.Worksheets[cell.Sheet]
                            .Cells[cell.Row, cell.Column];
                        // Only cells whose interior color differs are written.
                        if (!range.Interior.Color.Equals(cell.Color.Value))
                            publication.SetColor(range, cell.Color.Value);
                    }
                    // Pulses after every input cell, colored or not.
                    await publication.PulseAsync();
                }
                publication.Commit(snapshots);
            }
            finally
            {
                await publication.FinishAsync();
            }
        }

        private partial class PcaInput
        {
            public double[,] Values { get; set; }
            public string QuantMode { get; set; }
            public bool ScoreByCompound { get; set; }
            public double[,] RawValuesByCompoundSample { get; set; }

            public int PreprocessMode { get; set; }
            public int MissingValueMode { get; set; }
            public string PreprocessDescription { get; set; }
            public string MissingValueDescription { get; set; }
            public int MissingValueCount { get; set; }
            public int ExcludedZeroVarianceFeatures { get; set; }
        }

        /// <summary>
        /// Builds report rows for the samples and turns them into transition rows for named-group
        /// merging.
        /// </summary>
        private static List<Window4.TransitionReportRow>
        CaptureTransitionReportRows(List<Sample> samples)
        {
            List<Window4.ReportRowInfo> rows =
                BuildReportRows(samples);
            return CaptureTransitionReportRowsFromRows(rows);
        }

        /// <summary>
        /// Converts report rows into transition rows and keeps only the groups that are named,
        /// meaning at least one row has a role other than Auto.
        /// </summary>
        private static List<Window4.TransitionReportRow>
        CaptureTransitionReportRowsFromRows(List<Window4.ReportRowInfo> rows)
        {
            List<Window4.TransitionReportRow> result =
                new List<Window4.TransitionReportRow>();
            for (int index = 0; index < rows.Count; index++)
            {
                Window4.ReportRowInfo reportRow = rows[index];
                CompoundData metadata = reportRow.Metadata;
                // Rows without metadata are skipped, but index still advances, so Row values stay
                // aligned with report positions.
                if (metadata == null)
                    continue;
                bool enabled;
                double minimum;
                double maximum;
                TransitionSettings.GetLimits(
                    metadata, out enabled, out minimum, out maximum);
                // Row is index + 1, so the first report row gets Row 1.
                result.Add(new Window4.TransitionReportRow
                {
                    Row = index + 1,
                    AreaIndex = reportRow.AreaIndex,
                    Name = metadata.Compound.Name,
                    Comment = TransitionSettings.ReportComment(metadata),
                    Group = TransitionSettings.CommentBaseName(metadata),
                    Role = TransitionSettings.CommentRole(metadata.Comment),
                    Transition = metadata.Q1 + ">" + metadata.Q3,
                    Istd = metadata.ISTD,
                    Calibration = metadata.Calib,
                    Minimum = minimum,
                    Maximum = maximum
                });
            }
            // Rows are grouped by (Group, AreaIndex); a group whose rows are all Auto is dropped
            // entirely, and the survivors are returned in Row order.
            return result
                .GroupBy(delegate(Window4.TransitionReportRow row)
                {
                    return Tuple.Create(row.Group, row.AreaIndex);
                })
                .Where(delegate(IGrouping<
                    Tuple<string, int>, Window4.TransitionReportRow> group)
                {
                    return group.Any(delegate(Window4.TransitionReportRow row)
                    {
                        return row.Role != TransitionRole.Auto;
                    });
                })
                .SelectMany(
                    delegate(IGrouping<Tuple<string, int>,
                        Window4.TransitionReportRow> group) { return group; })
                .OrderBy(delegate(Window4.TransitionReportRow row)
                {
                    return row.Row;
                })
                .ToList();
        }

        private static string TransitionReportKey(IRange cells, int row)
        {
            // The unit separator keeps pairs distinct, so "a" + "bc" and "ab" + "c" give different
            // keys.
            return cells[row, 0].Text + "\x1f" + cells[row, 1].Text;
        }

        /// <summary>
        /// Merges the transition candidates using their individual roles while
        /// retaining transition labels.
        /// </summary>
        private static HashSet<string> ApplyNamedTransitionGroups(
            IWorksheet summary,
            IList<Window4.TransitionReportRow> rows,
            int sampleCount,
            CancellationToken cancellation)
        {
            // Collects the keys of merged rows, built from their columns 0 and 1 after merging.
            HashSet<string> fullyCalculated =
                new HashSet<string>(StringComparer.Ordinal);
            // With no rows the sheet is left untouched and the set is empty.
            if (rows == null || rows.Count == 0)
                return fullyCalculated;
            IRange cells = summary.Cells;
            // Deletions wait until every group is merged, because deleting earlier would shift the
            // row numbers later groups still use.
            HashSet<int> rowsToDelete = new HashSet<int>();
            foreach (IGrouping<Tuple<string, int>,
                Window4.TransitionReportRow> area in
                rows.GroupBy(delegate(Window4.TransitionReportRow row)
                {
                    return Tuple.Create(row.Group, row.AreaIndex);
                }))
            {
                cancellation.ThrowIfCancellationRequested();
                List<Window4.TransitionReportRow> group =
                    area.OrderBy(
                        delegate(Window4.TransitionReportRow row)
                        {
                            return row.Row;
                        }).ToList();
                // The group is skipped when any captured name no longer matches column 0 of its
                // row, since the sheet no longer lines up with the captured rows.
                if (group.Any(delegate(Window4.TransitionReportRow row)
                    {
                        return cells[row.Row, 0].Text != row.Name;
                    }))
                    continue;
                List<Window4.TransitionReportRow> candidates =
                    group.Where(
                        delegate(Window4.TransitionReportRow row)
                        {
                            return !TransitionSettings.IsQualifier(row.Role);
                        }).ToList();
                // A group made only of qualifiers produces no merged row; all its rows are
                // deleted.
                if (candidates.Count == 0)
                {
                    foreach (Window4.TransitionReportRow row in group)
                        rowsToDelete.Add(row.Row);
                    continue;
                }
                // The merged row reuses the group's lowest row; the leader is the first
                // non-qualifier in row order.
                int targetRow = group[0].Row;
                Window4.TransitionReportRow leader = candidates[0];
                double[] merged = new double[sampleCount];
                int[] warnings = new int[sampleCount];
                // Per sample, the responses of all group rows, in row order, are merged into one
                // value plus a warning level.
                for (int sample = 0; sample < sampleCount; sample++)
                {
                    cancellation.ThrowIfCancellationRequested();
                    List<double> responses =
                        group.Select(delegate(
                            Window4.TransitionReportRow row)
                        {
                            return ReadTransitionResponse(
                                cells[row.Row,
                                    sample + SummaryFirstSampleColumn]);
                        }).ToList();
                    EvaluateTransitionReportGroup(
                        group, responses, out merged[sample],
                        out warnings[sample]);
                }
                // The leader's leading columns are buffered and then copied into the target row,
                // which may be a different row.
                object[] preparedFormatting =
                    new object[SummaryFirstSampleColumn];
                for (int column = 0; column < preparedFormatting.Length;
                    column++)
                    preparedFormatting[column] =
                        cells[leader.Row, column].Value;
                for (int column = 0; column < preparedFormatting.Length;
                    column++)
                    cells[targetRow, column].Value =
                        preparedFormatting[column];
                // Identifying columns are then overwritten: name, group base name, ISTD,
                // quantifier transitions (5), qualifier transitions (6) and calibration (7).
                cells[targetRow, 0].Value = leader.Name;
                cells[targetRow, 1].Value = area.Key.Item1;
                cells[targetRow, 2].Value = leader.Istd;
                cells[targetRow, 5].Value = string.Join(
                    " , ", candidates.Select(
                        delegate(Window4.TransitionReportRow row)
                        {
                            return row.Transition;
                        }));
                cells[targetRow, 6].Value = string.Join(
                    " , ", group.Where(
                        delegate(Window4.TransitionReportRow row)
                        {
                            return TransitionSettings.IsQualifier(row.Role);
                        }).Select(
                            delegate(Window4.TransitionReportRow row)
                            {
                                return row.Transition;
                            }));
                cells[targetRow, 7].Value = leader.Calibration;
                for (int sample = 0; sample < sampleCount; sample++)
                {
                    cells[targetRow, sample +
                        SummaryFirstSampleColumn].Value =
                        merged[sample];
                    // Warning level 1 gets a yellow fill and level 2 a red fill; level 0 leaves
                    // the fill as is.
                    if (warnings[sample] > 0)
                        cells[targetRow, sample +
                            SummaryFirstSampleColumn].Interior.Color =
                            warnings[sample] == 1
                                ? Color.FromArgb(255, 255, 80)
                                : Color.FromArgb(255, 80, 80);
                }
                // Taken after the target row is filled, so the key reflects the merged name and
                // group.
                fullyCalculated.Add(TransitionReportKey(cells, targetRow));
                foreach (Window4.TransitionReportRow row in group)
                {
                    if (row.Row != targetRow)
                        rowsToDelete.Add(row.Row);
                }
            }
            // Deleting from the bottom up keeps the lower row numbers valid; with rows 3 and 5
            // marked, row 5 goes first.
            foreach (int row in rowsToDelete.OrderByDescending(
                delegate(int value) { return value; }))
            {
                cancellation.ThrowIfCancellationRequested();
                cells[row, 0].EntireRow.Delete();
            }
            return fullyCalculated;
        }

        /// <summary>
        /// The merged response comes from MergeResponses over the roles and values; the warning
        /// checks each QualBetween row against percentage limits of the non-qualifier sum.
        /// </summary>
        private static void EvaluateTransitionReportGroup(
            IList<Window4.TransitionReportRow> group,
            IList<double> values,
            out double response,
            out int warning)
        {
            response = TransitionSettings.MergeResponses(
                    group.Select(delegate(Window4.TransitionReportRow row)
                    { return row.Role; }).ToList(),
                    values);
            // Qualifiers count as 0 and negative values are clamped to 0; two quantifiers at 100
            // and 50 give a sum of 150.
            double sum = group.Select(
                delegate(Window4.TransitionReportRow row, int index)
                {
                    return TransitionSettings.IsQualifier(row.Role)
                        ? 0.0 : Math.Max(0.0, values[index]);
                }).Sum();
            warning = 0;
            for (int index = 0; index < group.Count; index++)
            {
                Window4.TransitionReportRow row = group[index];
                if (row.Role != TransitionRole.QualBetween)
                    continue;
                // Limits are percentages of the sum; with sum 150, Minimum 20 and Maximum 40 the
                // range is 30 to 60.
                double qualifierMinimum =
                    sum * row.Minimum / 100.0;
                double qualifierMaximum =
                    sum * row.Maximum / 100.0;
                double qualifier = values[index];
                // Inside the range gives 0, inside the range widened to half the minimum and 1.5
                // times the maximum gives 1, otherwise 2; with the range 30 to 60, a qualifier of
                // 45 gives 0, 20 gives 1 and 100 gives 2. A sum of 0 or less always gives 2.
                int row_warning = sum > 0 &&
                    qualifierMinimum <= qualifier &&
                    qualifier <= qualifierMaximum
                        ? 0
                        : sum > 0 &&
                            qualifierMinimum * 0.5 <= qualifier &&
                            qualifier <= qualifierMaximum * 1.5
                                ? 1 : 2;
                // The group's warning is the worst level over all QualBetween rows.
                warning = Math.Max(warning, row_warning);
            }
        }

        private static double ReadTransitionResponse(IRange cell)
        {
            return ReadReportResponse(cell);
        }

        /// <summary>
        /// Looks the compound up in the first selected sample and, when it belongs to a named
        /// group, rewrites compoundName to the group's first non-qualifier and comment to the group
        /// base name. Returns false with an error only when every transition in the group is a
        /// qualifier.
        /// </summary>
        private static bool ResolveNamedTransitionCalibration(
            ref string compoundName,
            ref string comment,
            out string error)
        {
            error = "";
            // With no selection or no matching compound the reference is left unchanged and true
            // is returned.
            Sample sample = UIManager.Instance.CurrentSelectedSamples == null
                ? null
                : UIManager.Instance.CurrentSelectedSamples.FirstOrDefault();
            string selectedName = compoundName;
            CompoundData selected = sample == null
                ? null
                : sample.Data == null
                    ? null
                    : sample.Data.FirstOrDefault(
                        delegate(CompoundData data)
                        { return data.Compound.Name == selectedName; });
            if (selected == null)
                return true;
            string groupName = TransitionSettings.CommentBaseName(selected);
            List<CompoundData> group = sample.Data.Where(
                delegate(CompoundData data)
                {
                    return TransitionSettings.CommentBaseName(data) ==
                        groupName;
                }).ToList();
            // A group whose roles are all Auto is not named, so the reference is left unchanged.
            if (!group.Any(delegate(CompoundData data)
            {
                return TransitionSettings.CommentRole(data.Comment) !=
                    TransitionRole.Auto;
            }))
                return true;
            // The first non-qualifier in sample.Data order becomes the quantifier.
            CompoundData quantifier = group.FirstOrDefault(
                delegate(CompoundData data)
                {
                    return !TransitionSettings.IsQualifier(
                        TransitionSettings.CommentRole(data.Comment));
                });
            if (quantifier == null)
            {
                error = "all transitions of this compound are qualitative; select a quantitative transition in Compound";
                return false;
            }
            compoundName = quantifier.Compound.Name;
            comment = groupName;
            return true;
        }
    }
}
