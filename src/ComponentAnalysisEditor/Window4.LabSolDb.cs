/*
 * Builds and maintains a derived worksheet that lays out each summary compound as three rows
 * (concentration, retention time, area), with one column per sample. Its cells are formulas
 * pointing back into the summary and RT sheets. PopulateLabSolDbSheet drives the build: it takes
 * the summary rows, pairs sample headers with ISTD and RT columns, and uses MapLabSolDbRtRows to
 * pick one RT row per compound. CaptureLabSolDbSourceLayout produces a signature of the source
 * layout; RememberLabSolDbSourceLayout stores the baseline, and RefreshLabSolDbFromWorkbook
 * rebuilds only when the signature changes. The code also reapplies saved calibration point
 * exclusions and weighting as regression formulas, and tracks which compound data changed for live
 * report synchronization.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using SpreadsheetGear;


namespace ComponentAnalysisEditor
{
    public partial class Window4 : Window
    {
        /// <summary>
        /// Reapplies each saved override to its calibration row. It finds the row by name, comment
        /// and occurrence, drops exclusions that no longer match a point, and writes subset
        /// regression formulas and the weighting name. It then replaces the list with the
        /// normalized overrides it actually wrote. Returns true when an exclusion was removed or
        /// all exclusions were reset.
        /// </summary>
        private static bool ApplyLiveCalibrationOverrides(IWorksheet sheet, List<Window4.LiveCalibrationOverride> overrides)
        {
            if (overrides.Count == 0)
                return false;

            bool changed = false;
            var cells = sheet.Cells;
            // Columns are resolved by header text in this fixed order, so targetColumns[0] is the
            // zero-intercept slope and targetColumns[6] the weighting; all later indexing depends
            // on this order.
            int[] targetColumns = new[] { "Slope (Intercept=0)", "Slope", "Intercept", "R^2 (Intercept=0)", "R^2", "Correl", "Weighting" }
                .Select(h => FindCalibrationHeaderColumn(cells, h)).ToArray();
            if (targetColumns.Any(c => c < 0))
                throw new InvalidOperationException("Cannot restore calibration point selection.");

            var rows = new Dictionary<Tuple<string, string>, List<int>>();
            // The used range end is exclusive: a used range starting at row 0 with 40 rows gives
            // 40, so rows 2 to 39 are scanned.
            int lastRow = sheet.UsedRange.Row + sheet.UsedRange.RowCount;
            for (int r = 2; r < lastRow; r++)
                if (IsCalibrationDataRow(cells, r))
                {
                    // Duplicate name and comment pairs are kept in sheet order, so an override's
                    // Occurrence picks the first, second and so on of the matching rows.
                    var key = Tuple.Create(cells[r, 0].Text, cells[r, 1].Text);
                    List<int> versions;
                    if (!rows.TryGetValue(key, out versions))
                        rows[key] = versions = new List<int>();
                    versions.Add(r);
                }

            var points = new List<CalibrationCurvePoint>();
            // Point columns run from column 6 up to the first result column, with the
            // concentration in row 1 and the sample name in row 0. Columns whose concentration is
            // unreadable, NaN or infinite are not points.
            for (int c = 6; c < targetColumns[0]; c++)
            {
                double concentration;
                if (!TryReadCalibrationDouble(cells[1, c], out concentration) ||
                    double.IsNaN(concentration) || double.IsInfinity(concentration)) continue;
                points.Add(new CalibrationCurvePoint
                {
                    SampleName = Sample.RemoveLegacyConcentration(cells[0, c].Text),
                    SourceColumn = c,
                    Concentration = concentration
                });
            }
            // Counts how many point columns share each cleaned sample name, so an exclusion stored
            // by name can be checked for ambiguity.
            var pointCounts = points.GroupBy(point => point.SampleName, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
            var savedRows = new List<Window4.LiveCalibrationOverride>();
            foreach (var saved in overrides)
            {
                List<int> versions;
                // An override whose row no longer exists, or whose occurrence is beyond the rows
                // found, is skipped and so is not carried into the rebuilt list.
                if (!rows.TryGetValue(Tuple.Create(saved.Name, saved.Comment), out versions) ||
                    saved.Occurrence < 0 || saved.Occurrence >= versions.Count) continue;
                int row = versions[saved.Occurrence];
                var excluded = new HashSet<string>(saved.ExcludedSamples, StringComparer.Ordinal);
                foreach (string sample in saved.ExcludedSamples)
                {
                    int matches;
                    // An excluded sample with no matching point is dropped from the exclusion set
                    // and reported as a change. A name matching two or more points aborts the
                    // whole restore.
                    if (!pointCounts.TryGetValue(sample, out matches)) { excluded.Remove(sample); changed = true; }
                    else if (matches > 1)
                        throw new InvalidOperationException("Duplicate calibration sample names; check point selection.");
                }
                // Only points for which the saved weighting can produce a weight take part in the
                // fit at all, whether excluded or not.
                var weighted = points.Where(point =>
                {
                    double weight;
                    return CalibrationWeighting.TryGetWeight(point.Concentration, saved.Weighting, out weight);
                }).ToList();
                var selected = weighted.Where(point => !excluded.Contains(point.SampleName))
                    .Select(point => new CalibrationCurvePoint
                    {
                        SourceRow = row,
                        SourceColumn = point.SourceColumn,
                        Concentration = point.Concentration
                    }).ToList();
                // With fewer than two remaining points, the exclusions are abandoned and every
                // weighted point is used. For example, three weighted points with two excluded
                // leave one, so all three are restored.
                if (selected.Count < 2)
                {
                    changed = true;
                    excluded.Clear();
                    selected = weighted.Select(point => new CalibrationCurvePoint
                    {
                        SourceRow = row,
                        SourceColumn = point.SourceColumn,
                        Concentration = point.Concentration
                    }).ToList();
                }
                // When there are too few weighted points even without exclusions, the row is left
                // alone and the override is not kept.
                if (selected.Count < 2) continue;
                CalibrationWeightingMode currentWeighting;
                // With no exclusions and the same weighting already shown in the row, nothing is
                // written and the override is not kept in the returned list.
                if (excluded.Count == 0 && CalibrationWeighting.TryParse(cells[row, targetColumns[6]].Text, out currentWeighting) &&
                    currentWeighting == saved.Weighting)
                    continue;
                string xFormula, yFormula, xFirst, xLast, xRange, yRange, weightRange;
                // The six formulas share the same x, y and weight range parts built from the
                // selected cells.
                if (!TryBuildSubsetRegressionFormulaParts(cells, selected, saved.Weighting, out xFormula, out yFormula, out xFirst, out xLast, out xRange, out yRange, out weightRange))
                    throw new InvalidOperationException("At least two selected calibration points are required.");
                cells[row, targetColumns[0]].Formula = BuildZeroInterceptSlopeFormulaFromParts(xFormula, xRange, weightRange);
                cells[row, targetColumns[1]].Formula = BuildLinearSlopeFormulaFromParts(xFormula, yFormula, xFirst, xLast, xRange, weightRange);
                cells[row, targetColumns[2]].Formula = BuildLinearInterceptFormulaFromParts(xFormula, yFormula, xFirst, xLast, xRange, weightRange);
                cells[row, targetColumns[3]].Formula = BuildZeroInterceptRSquaredFormulaFromParts(xFormula, xRange, yRange, weightRange);
                cells[row, targetColumns[4]].Formula = BuildLinearRSquaredFormulaFromParts(xFormula, yFormula, xFirst, xLast, xRange, yRange, weightRange);
                cells[row, targetColumns[5]].Formula = BuildLinearCorrelationFormulaFromParts(xFormula, yFormula, xFirst, xLast, xRange, yRange, weightRange);
                cells[row, targetColumns[6]].Value = CalibrationWeighting.GetDisplayName(saved.Weighting);
                savedRows.Add(new Window4.LiveCalibrationOverride
                {
                    Name = saved.Name,
                    Comment = saved.Comment,
                    Occurrence = saved.Occurrence,
                    ExcludedSamples = excluded.OrderBy(value => value, StringComparer.Ordinal).ToArray(),
                    Weighting = saved.Weighting
                });
            }
            // The list is rewritten in place, so the caller's list holds only the overrides
            // applied, with exclusions sorted ordinally.
            overrides.Clear();
            overrides.AddRange(savedRows);
            return changed;
        }
        /// <summary>
        /// With a snapshot dictionary, the trimmed header (null treated as empty) must match a key
        /// exactly; without one, the header text itself is parsed by
        /// TryGetCalibrationConcentration.
        /// </summary>
        private static bool TryGetSnapshotCalibrationConcentration(string header, Dictionary<string, double> concentrations, out double value)
        {
            if (concentrations != null)
                return concentrations.TryGetValue((header ?? "").Trim(), out value);
            return TryGetCalibrationConcentration(header, out value);
        }
        /// <summary>
        /// Rebuilds the derived sheet contents on each call and returns the number of rows written,
        /// header included. When disabled, an existing sheet is deleted and 0 is returned.
        /// </summary>
        private static int PopulateLabSolDbSheet(
            IWorkbook workbook,
            bool enabled,
            int rowCount,
            int sampleCount,
            int interceptIndex,
            IList<Window4.TransitionReportRow> transitionRows = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            IWorksheet sheet = FindLabSolDbSheet(workbook);
            if (!enabled)
            {
                if (sheet != null)
                    sheet.Delete();
                return 0;
            }

            if (sheet == null)
            {
                // Column widths are set only when the sheet is created, so widths changed on an
                // existing sheet are kept.
                sheet = GetOrCreateWorksheet(workbook, LabSolDbSheetName);
                InitializeLabSolDbLayout(sheet);
            }
            // ClearContents empties the old output before the fixed headers are written to row 0.
            sheet.Cells.ClearContents();
            sheet.Cells[0, 0].Value = "Compound name";
            sheet.Cells[0, 1].Value = "Comment";
            sheet.Cells[0, 2].Value = "項目";
            IWorksheet summary = workbook.Worksheets[Window4.DefaultWorksheetName];
            IRange summaryCells = summary.Cells;
            List<int> summaryRows = GetLabSolDbSummaryRows(summary, cancellationToken);
            // The sample count passed in is replaced by the count of consecutive non-empty headers
            // on the summary sheet, starting at SummaryFirstSampleColumn.
            sampleCount = GetLabSolDbSampleCount(workbook);
            IWorksheet rt = workbook.Worksheets["RT"];
            int[] rtRows = MapLabSolDbRtRows(rt, summary, summaryRows, transitionRows, cancellationToken);
            int rtSampleCount = GetLabSolDbHeaderCount(rt, 2);
            // RT sample headers start at column 2. Each name maps to a queue of its columns, so
            // repeated sample names pair with successive columns in order.
            var ordinary = new Dictionary<string, Queue<int>>(StringComparer.Ordinal);
            for (int c = 0; c < rtSampleCount; c++)
            {
                string name = rt.Cells[0, c + 2].Text;
                Queue<int> queue;
                if (!ordinary.TryGetValue(name, out queue))
                    ordinary.Add(name, queue = new Queue<int>());
                queue.Enqueue(c + 2);
            }
            // The analyte block starts two columns after the last sample column and is read for
            // the same width as the sample block. For example, with SummaryFirstSampleColumn 3 and
            // 5 samples, it spans columns 10 to 14.
            int firstAnalyteColumn = SummaryFirstSampleColumn + sampleCount + 2;
            var analytes = new Dictionary<string, Queue<int>>(StringComparer.Ordinal);
            for (int c = firstAnalyteColumn; c < firstAnalyteColumn + sampleCount; c++)
            {
                string name = summaryCells[0, c].Text;
                Queue<int> queue;
                if (!analytes.TryGetValue(name, out queue))
                    analytes.Add(name, queue = new Queue<int>());
                queue.Enqueue(c);
            }
            var istdColumns = new int[sampleCount];
            var rtColumns = new int[sampleCount];
            // Each sample header is copied to output column sample + 3. The sample is paired with
            // an analyte column named like it plus "_ISTD" and with an RT column of the same name,
            // with -1 marking no match. Queues are consumed, so the second sample named A takes
            // the second matching column.
            for (int sample = 0; sample < sampleCount; sample++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                istdColumns[sample] = -1;
                string name = summaryCells[0, SummaryFirstSampleColumn + sample].Text;
                SetLabSolDbText(sheet.Cells[0, sample + 3], name);
                Queue<int> queue;
                if (analytes.TryGetValue(name + "_ISTD", out queue) && queue.Count > 0)
                    istdColumns[sample] = queue.Dequeue();
                rtColumns[sample] = ordinary.TryGetValue(name, out queue) && queue.Count > 0
                    ? queue.Dequeue() : -1;
            }
            // Japanese labels for concentration, retention time and area, written in that order as
            // the three rows of every compound.
            string[] labels = new[] { "濃度", "保持時間", "面積" };
            for (int local = 0; local < summaryRows.Count; local++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int sourceRow = summaryRows[local];
                // Compound k uses rows 3k+1 to 3k+3; for example, the third summary row (local 2)
                // fills rows 7, 8 and 9.
                int targetRow = local * 3 + 1;
                string comment = summaryCells[sourceRow, 1].Text;
                // The compound column shows the comment when one exists, otherwise the compound
                // name.
                string compound = string.IsNullOrWhiteSpace(comment) ? summaryCells[sourceRow, 0].Text : comment;
                for (int label = 0; label < labels.Length; label++)
                {
                    SetLabSolDbText(sheet.Cells[targetRow + label, 0], compound);
                    SetLabSolDbText(sheet.Cells[targetRow + label, 1], comment);
                    sheet.Cells[targetRow + label, 2].Value = labels[label];
                }
                for (int sample = 0; sample < sampleCount; sample++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The retention time row needs both a matched RT row and a matched RT column.
                    // The area row always references the summary sample cell. The concentration
                    // row references the _ISTD column only when one was found. Unmatched cells
                    // stay empty.
                    if (rtRows[local] >= 0 && rtColumns[sample] >= 0)
                        SetLabSolDbSourceReference(sheet.Cells[targetRow + 1, sample + 3], rt.Cells[rtRows[local], rtColumns[sample]]);
                    SetLabSolDbSourceReference(sheet.Cells[targetRow + 2, sample + 3],
                        summaryCells[sourceRow, SummaryFirstSampleColumn + sample]);
                    if (istdColumns[sample] >= 0)
                        SetLabSolDbSourceReference(sheet.Cells[targetRow, sample + 3], summaryCells[sourceRow, istdColumns[sample]]);
                }
            }
            // One header row plus three rows per compound, so 4 compounds give 13.
            return summaryRows.Count * 3 + 1;
        }

        /// <summary>
        /// Data rows start at 1, below the header. A row counts when its name or comment column has
        /// non-whitespace text, so blank rows in between are skipped but do not end the scan.
        /// </summary>
        private static List<int> GetLabSolDbSummaryRows(IWorksheet summary, CancellationToken cancellationToken = default(CancellationToken))
        {
            var rows = new List<int>();
            IRange used = summary.UsedRange;
            for (int row = 1; row < used.Row + used.RowCount; row++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!string.IsNullOrWhiteSpace(summary.Cells[row, 0].Text) ||
                    !string.IsNullOrWhiteSpace(summary.Cells[row, 1].Text))
                    rows.Add(row);
            }
            return rows;
        }

        private static int GetLabSolDbSampleCount(IWorkbook workbook)
        {
            return GetLabSolDbHeaderCount(workbook.Worksheets[Window4.DefaultWorksheetName], SummaryFirstSampleColumn);
        }

        /// <summary>
        /// Counts headers in row 0 from firstColumn until the first empty cell or the end of the
        /// used range. With headers in columns 2 to 5 and column 6 empty, the count from column 2
        /// is 4.
        /// </summary>
        private static int GetLabSolDbHeaderCount(IWorksheet sheet, int firstColumn)
        {
            int last = sheet.UsedRange.Column + sheet.UsedRange.ColumnCount;
            int count = 0;
            while (firstColumn + count < last && !string.IsNullOrEmpty(sheet.Cells[0, firstColumn + count].Text))
                count++;
            return count;
        }

        /// <summary>
        /// Returns, for each summary row, the RT sheet row holding its retention times, or -1. No
        /// RT row is handed to two summary rows.
        /// </summary>
        private static int[] MapLabSolDbRtRows(
            IWorksheet rt,
            IWorksheet summary,
            IList<int> summaryRows,
            IList<Window4.TransitionReportRow> transitionRows,
            CancellationToken cancellationToken)
        {
            // Builds three lookups over RT rows. qualifierRows keys every named row by name and
            // trimmed comment, displayRows does the same for non-qualifier rows only, and
            // qualitativeRows keys non-qualifier rows by name and the base name derived from the
            // comment.
            var displayRows = new Dictionary<Tuple<string, string>, Queue<int>>();
            var qualitativeRows = new Dictionary<Tuple<string, string>, Queue<int>>();
            var qualifierRows = new Dictionary<Tuple<string, string>, Queue<int>>();
            int rtLastRow = rt.UsedRange.Row + rt.UsedRange.RowCount;
            for (int row = 1; row < rtLastRow; row++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string name = rt.Cells[row, 0].Text;
                string comment = rt.Cells[row, 1].Text;
                if (string.IsNullOrEmpty(name))
                    continue;
                AddLabSolDbRtIdentity(qualifierRows, name, comment, row);
                if (TransitionSettings.IsQualifier(TransitionSettings.CommentRole(comment)))
                    continue;
                AddLabSolDbRtIdentity(displayRows, name, comment, row);
                AddLabSolDbRtIdentity(qualitativeRows, name, TransitionSettings.CommentBaseName(comment, name), row);
            }

            var qualitativeTargetRows = new Dictionary<Tuple<string, string>, Queue<int>>();
            if (transitionRows != null)
            {
                var sourceRows = new Dictionary<int, int>();
                // Transition rows are matched to RT rows in Row order, each match consuming one RT
                // row, so repeated name and comment pairs line up with RT rows in sheet order.
                foreach (Window4.TransitionReportRow value in transitionRows.OrderBy(value => value.Row))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var key = Tuple.Create(value.Name, (value.Comment ?? "").Trim());
                    Queue<int> targets;
                    if (qualifierRows.TryGetValue(key, out targets) && targets.Count > 0)
                        sourceRows[value.Row] = targets.Dequeue();
                }
                // Transition rows sharing a group and area index form one family. Its first
                // non-qualifier row is keyed by name and group and carries its matched RT row, or
                // -1. Families made only of qualifiers are ignored.
                foreach (var family in transitionRows.GroupBy(value => new { value.Group, value.AreaIndex }).OrderBy(values => values.Min(value => value.Row)))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    Window4.TransitionReportRow representative = family.OrderBy(value => value.Row)
                        .FirstOrDefault(value => !TransitionSettings.IsQualifier(value.Role));
                    if (representative == null)
                        continue;
                    int source;
                    if (!sourceRows.TryGetValue(representative.Row, out source))
                        source = -1;
                    AddLabSolDbRtIdentity(qualitativeTargetRows, representative.Name, representative.Group, source);
                }
            }

            var used = new HashSet<int>();
            var result = new int[summaryRows.Count];
            for (int local = 0; local < summaryRows.Count; local++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int sourceRow = summaryRows[local];
                // Summary comments are trimmed so they match the trimmed keys.
                var key = Tuple.Create(summary.Cells[sourceRow, 0].Text, summary.Cells[sourceRow, 1].Text.Trim());
                Queue<int> rows;
                // A key found among the transition families is settled there with no fallback: an
                // exhausted queue, a -1 source or an RT row already taken gives -1.
                if (qualitativeTargetRows.TryGetValue(key, out rows))
                {
                    result[local] = rows.Count > 0 ? rows.Dequeue() : -1;
                    if (result[local] >= 0 && !used.Add(result[local]))
                        result[local] = -1;
                    continue;
                }
                // Otherwise an exact name and comment match is tried first, then a match on the
                // comment's base name.
                result[local] = TakeLabSolDbRtRow(displayRows, key, used);
                if (result[local] < 0)
                    result[local] = TakeLabSolDbRtRow(qualitativeRows, key, used);
            }
            return result;
        }

        /// <summary>
        /// Appends the row to the queue for the name and trimmed comment, creating the queue on
        /// first use; a null comment counts as empty.
        /// </summary>
        private static void AddLabSolDbRtIdentity(
            Dictionary<Tuple<string, string>, Queue<int>> rows,
            string name,
            string comment,
            int row)
        {
            var key = Tuple.Create(name, (comment ?? "").Trim());
            Queue<int> queue;
            if (!rows.TryGetValue(key, out queue))
                rows.Add(key, queue = new Queue<int>());
            queue.Enqueue(row);
        }

        /// <summary>
        /// Dequeues until it finds a row not yet in used and claims it. Rows already taken are
        /// discarded from the queue, and -1 means none remains.
        /// </summary>
        private static int TakeLabSolDbRtRow(
            Dictionary<Tuple<string, string>, Queue<int>> rows,
            Tuple<string, string> key,
            HashSet<int> used)
        {
            Queue<int> available;
            if (rows.TryGetValue(key, out available))
                while (available.Count > 0)
                {
                    int row = available.Dequeue();
                    if (used.Add(row))
                        return row;
                }
            return -1;
        }

        /// <summary>
        /// Keeps the current transition rows. When live references are used and the derived sheet
        /// exists, it also replaces every formula cell on the summary sheet with its current value.
        /// </summary>
        private void PreserveLabSolDbSummaryBeforeSort(IWorkbook workbook)
        {
            if (appliedLiveInput != null)
                labSolDbTransitionRows = appliedLiveInput.TransitionRows;
            if (!IsUsingLiveReferences || FindLabSolDbSheet(workbook) == null)
                return;
            IWorksheet summary = workbook.Worksheets[DefaultWorksheetName];
            IRange used = summary.UsedRange;
            // Values are read before InvalidateLiveReport runs, so the written values are those
            // shown before invalidation.
            var formulaCells = new List<Tuple<IRange, object>>();
            for (int row = used.Row; row < used.Row + used.RowCount; row++)
                for (int column = used.Column; column < used.Column + used.ColumnCount; column++)
                {
                    IRange cell = summary.Cells[row, column];
                    if (cell.HasFormula)
                        formulaCells.Add(Tuple.Create(cell, cell.Value));
                }
            InvalidateLiveReport();
            bool previousRefreshing = isRefreshingCalibrationQualityColors;
            isRefreshingCalibrationQualityColors = true;
            try
            {
                // Strings go through SetLabSolDbText so numeric-looking text stays text, null
                // values clear the cell, and other values are written as they are.
                foreach (Tuple<IRange, object> item in formulaCells)
                {
                    string text = item.Item2 as string;
                    if (text != null)
                        SetLabSolDbText(item.Item1, text);
                    else if (item.Item2 == null)
                        item.Item1.ClearContents();
                    else
                        item.Item1.Value = item.Item2;
                }
            }
            finally
            {
                // The flag is restored to its earlier value even if a write throws.
                isRefreshingCalibrationQualityColors = previousRefreshing;
            }
        }

        /// <summary>
        /// Rebuilds the derived sheet only when the source layout signature differs from the stored
        /// one; a matching signature means no rebuild is done.
        /// </summary>
        private void RefreshLabSolDbFromWorkbook(IWorkbook workbook)
        {
            if (FindLabSolDbSheet(workbook) == null)
                return;
            int sourceRows, sourceSamples;
            string sourceLayout = CaptureLabSolDbSourceLayout(workbook, out sourceRows, out sourceSamples);
            if (string.Equals(sourceLayout, labSolDbSourceLayout, StringComparison.Ordinal))
                return;

            // The stored transition rows are the fallback when no live input is applied.
            int outputRows = PopulateLabSolDbSheet(workbook, true, sourceRows, sourceSamples,
                listbox_quan2.SelectedIndex, appliedLiveInput?.TransitionRows ?? labSolDbTransitionRows);
            // The output size is the rows written by the columns used: the three label columns
            // plus one per sample.
            liveOutputSizes[LabSolDbSheetName] = Tuple.Create(outputRows, sourceSamples + 3);
            // The signature is stored only after a successful rebuild, so a failure keeps the old
            // one and the next call tries again.
            labSolDbSourceLayout = sourceLayout;
        }

        private void RememberLabSolDbSourceLayout(IWorkbook workbook)
        {
            int rows, samples;
            // Null means there is no derived sheet, so any later signature differs from it.
            labSolDbSourceLayout = FindLabSolDbSheet(workbook) == null
                ? null : CaptureLabSolDbSourceLayout(workbook, out rows, out samples);
        }

        /// <summary>
        /// The signature covers what decides which cells the output references: summary rows and
        /// their names, sample and analyte headers, RT row names and RT sample headers. It does not
        /// include the other cell values.
        /// </summary>
        private string CaptureLabSolDbSourceLayout(IWorkbook workbook, out int rows, out int samples)
        {
            IWorksheet summary = workbook.Worksheets[DefaultWorksheetName];
            List<int> summaryRows = GetLabSolDbSummaryRows(summary);
            rows = summaryRows.Count;
            samples = GetLabSolDbSampleCount(workbook);
            StringBuilder signature = new StringBuilder();
            // Each part is written as its length, a colon and the text, so boundaries are
            // unambiguous: "A" then "BC" gives "1:A2:BC", while "AB" then "C" gives "2:AB1:C".
            Action<string> append = value =>
            {
                value = value ?? "";
                signature.Append(value.Length).Append(':').Append(value);
            };
            append(rows.ToString(CultureInfo.InvariantCulture));
            append(samples.ToString(CultureInfo.InvariantCulture));
            foreach (int row in summaryRows)
            {
                append(row.ToString(CultureInfo.InvariantCulture));
                append(summary.Cells[row, 0].Text);
                append(summary.Cells[row, 1].Text);
            }
            for (int sample = 0; sample < samples; sample++)
            {
                append(summary.Cells[0, SummaryFirstSampleColumn + sample].Text);
                // This is the same analyte column that PopulateLabSolDbSheet scans for _ISTD
                // names.
                append(summary.Cells[0, SummaryFirstSampleColumn + samples + 2 + sample].Text);
            }
            IWorksheet rt = workbook.Worksheets["RT"];
            int rtLast = rt.UsedRange.Row + rt.UsedRange.RowCount;
            append(rtLast.ToString(CultureInfo.InvariantCulture));
            for (int row = 1; row < rtLast; row++)
            {
                append(rt.Cells[row, 0].Text);
                append(rt.Cells[row, 1].Text);
            }
            int rtSamples = GetLabSolDbHeaderCount(rt, 2);
            append(rtSamples.ToString(CultureInfo.InvariantCulture));
            for (int column = 0; column < rtSamples; column++)
                append(rt.Cells[0, column + 2].Text);
            return signature.ToString();
        }

        /// <summary>
        /// Matches the sheet name ignoring case and returns null when no sheet has that name.
        /// </summary>
        private static IWorksheet FindLabSolDbSheet(IWorkbook workbook)
        {
            foreach (IWorksheet sheet in workbook.Worksheets)
                if (string.Equals(sheet.Name, LabSolDbSheetName, StringComparison.OrdinalIgnoreCase))
                    return sheet;
            return null;
        }

        private static void InitializeLabSolDbLayout(IWorksheet sheet)
        {
            sheet.Cells["A:B"].ColumnWidth = 32;
            sheet.Cells["C:C"].ColumnWidth = 14;
            // D:XFD covers every remaining column, since XFD is the last column of the Excel grid.
            sheet.Cells["D:XFD"].ColumnWidth = 18;
        }

        private static void SetLabSolDbText(IRange cell, string text)
        {
            // The leading apostrophe gives the formula engine text, even for numeric-looking names.
            cell.Formula = "'" + text;
        }

        /// <summary>
        /// Empty sources show as empty instead of 0, and errors in the source show as empty.
        /// </summary>
        private static void SetLabSolDbSourceReference(IRange target, IRange source)
        {
            string reference = Reference(source);
            target.Formula = "=IFERROR(IF(" + reference + "=\"\",\"\"," + reference + "),\"\")";
        }
        internal long LiveReportSelectiveRowsCaptured { get; private set; }
        internal long LiveReportFullCaptureCount { get; private set; }
        /// <summary>
        /// Passes the changed compounds on unchanged, together with the completion callback.
        /// </summary>
        internal void RequestLiveReportSynchronizationForChanges(IReadOnlyCollection<CompoundData> changes,
            Action completed = null)
        {
            RequestLiveReportSynchronizationCore(completed, changes);
        }
        /// <summary>
        /// Null changes request a full capture and discard pending selective changes. Once a full
        /// capture is pending, later selective changes are not recorded. Otherwise non-null entries
        /// are added to a set, so repeats count once.
        /// </summary>
        private void RecordLiveSourceChanges(IReadOnlyCollection<CompoundData> changes)
        {
            if (changes == null)
            {
                liveFullCaptureRequested = true;
                if (pendingLiveSourceChanges != null)
                    pendingLiveSourceChanges.Clear();
            }
            else if (!liveFullCaptureRequested)
            {
                if (pendingLiveSourceChanges == null)
                    pendingLiveSourceChanges = new HashSet<CompoundData>();
                foreach (CompoundData change in changes)
                    if (change != null)
                        pendingLiveSourceChanges.Add(change);
            }
        }
        /// <summary>
        /// Resets both the full-capture request and the pending set.
        /// </summary>
        private void FinishLiveSourceChanges()
        {
            liveFullCaptureRequested = false;
            if (pendingLiveSourceChanges != null)
                pendingLiveSourceChanges.Clear();
        }
        /// <summary>
        /// Copies each sample's name, group, concentration text and data reference into the index;
        /// Count is 0 when a sample has no data list.
        /// </summary>
        private static Window4.LiveSourceIndex CreateLiveSourceIndex(List<Sample> samples)
        {
            return new Window4.LiveSourceIndex
            {
                MaxAreas = CompoundData.GetConfiguredMaxAreaCount(),
                Samples = samples.Select(s => new Window4.LiveSourceSample
                {
                    Sample = s,
                    Data = s.Data,
                    Count = s.Data != null ? s.Data.Count : 0,
                    Name = s.Name,
                    Group = s.GroupName,
                    Concentration = s.CalibrationConcentrationText
                }).ToArray()
            };
        }
        /// <summary>
        /// Records that report row r + 1 shows this data from sample s. The first call for a data
        /// object creates its position with source indexes and metadata; later calls only add rows.
        /// Null data, or data without a compound, is ignored.
        /// </summary>
        private static void IndexLiveSourceRow(Window4.LiveSourceIndex index, CompoundData data, int s, int r, Window4.ReportRowInfo info)
        {
            if (data == null || data.Compound == null)
                return;
            Window4.LiveSourcePosition position;
            if (!index.Positions.TryGetValue(data, out position))
            {
                position = new Window4.LiveSourcePosition
                {
                    Data = data,
                    SampleIndex = s,
                    CompoundIndex = info.GetSourceIndex(index.Samples[s].Sample),
                    Areas = GetReportAreas(data).Count,
                    Name = data.Compound.Name,
                    Comment = data.Comment,
                    Comment2 = data.Comment2,
                    Q1 = data.Q1,
                    Q2 = data.Q2,
                    Q3 = data.Q3,
                    Istd = data.ISTD,
                    Calibration = data.Calib
                };
                index.Positions.Add(data, position);
            }
            // Rows and LastMetadataSource use the same r + 1 key, and a row indexed twice keeps
            // the data from the last call.
            position.Rows.Add(Tuple.Create(r + 1, info));
            index.LastMetadataSource[r + 1] = data;
        }
    }
}
