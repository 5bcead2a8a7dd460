/*
 * Turns the loaded samples into a live Excel-style report in three stages. CaptureLiveInputAsync
 * copies the sample data and settings into a LiveInput snapshot. CalculateLiveReport fills a
 * private copy of the template workbook from that snapshot, runs the summary and calibration, and
 * returns each display sheet as value, formula and colour arrays. ApplyLiveReportOutputAsync
 * writes only the cells that differ into the active workbook under wiz4's lock, and undoes its
 * writes if it does not finish. Manual calibration exclusions and per-curve weightings live in
 * liveCalibrationOverrides, are tied to one workbook, and are copied into the snapshot.
 */
using System; using System.IO; using System.Collections.Generic; using System.Configuration; using System.Windows; using System.Windows.Media; using System.Data; using System.Text; using System.Linq; using System.Threading; using System.Threading.Tasks; using System.Windows.Threading; using SpreadsheetGear; using System.Windows.Controls; using System.Runtime.InteropServices; using MCAT.Automation;
using Color = SpreadsheetGear.Color;
namespace ComponentAnalysisEditor
{
	public partial class Window4 : Window
	{
        /// <summary>
        /// Builds the snapshot and two signatures. Source cells go into input.Cells, keyed by
        /// sheet, row and column. Signature covers every setting and cell. StructureSignature
        /// covers the settings, headers, metadata, concentrations and overrides, but not the
        /// per-sample values. Every 128 rows or 512 cells, if at least 12 ms have passed, it yields
        /// to the dispatcher and then checks cancellation again.
        /// </summary>
        private async Task<LiveInput> CaptureLiveInputAsync(CancellationToken token, bool allowYield = true)
        {
            token.ThrowIfCancellationRequested();
            LiveReportFullCaptureCount++;
            var slice = System.Diagnostics.Stopwatch.StartNew();
            int visitedRows = 0, visitedCells = 0;
            double detectionLimit;
            // The limit is parsed with the current culture. NaN or infinity is rejected even when
            // parsing succeeds, so the calculation never receives a non-finite limit.
            if (!double.TryParse(TextBox_update3.Text, out detectionLimit) || double.IsNaN(detectionLimit) || double.IsInfinity(detectionLimit))
                throw new InvalidOperationException("Enter a valid Detection Limit.");
            // Sorting by name gives a fixed sample-to-column order, so the same data always
            // produces the same cells and signatures.
            var samples = DataManager.Instance.Samples.OrderBy(db => db.Name).ToList();
            var rows = BuildReportRows(samples);
            // Each row's comment is formatted once here and reused for every sample column and for
            // the Garuda header row.
            var rowComments = rows.Select(info => FormatReportComment(info.Metadata, info, null)).ToArray();
            var input = new LiveInput
            {
                SourceIndex = CreateLiveSourceIndex(samples),
                TransitionRows = CaptureTransitionReportRowsFromRows(rows),
                Rows = rows.Count,
                Samples = samples.Count,
                MetadataRows = rows.Count,
                Quant = listbox_quan.SelectedIndex,
                Intercept = listbox_quan2.SelectedIndex,
                Limit = detectionLimit,
                Weighting = GetSelectedCalibrationWeightingMode(),
                Cancellation = token,
                LabSolDbEnabled = AppConfig.GetReportLabSolDbEnabled()
            };
            // Writes through the cell key, so a second put to the same sheet, row and column
            // replaces the earlier cell.
            Action<string, int, int, object, System.Nullable<Color>> put = (sheet, row, col, value, color) =>
                input.Cells[new LiveCellKey { Sheet = sheet, Row = row, Column = col }] = new LiveCell { Sheet = sheet, Row = row, Column = col, Value = value, Color = color };

            // On Peak_Width, columns 2 to 6 hold ISTD, transition, calibration target, Comment2
            // and Status. Its sample columns therefore start at 7, while the other sheets start at
            // 2. For example, sample 0 goes in column 2 on Area and column 7 on Peak_Width.
            string[] sheets = { "Area", "RT", "Height", "Peak_Width" };
            foreach (var sheet in sheets) { put(sheet, 0, 0, "Compound name", null); put(sheet, 0, 1, "Comment", null); }
            put(sheets[3], 0, 2, "ISTD name", null); put(sheets[3], 0, 3, "MRM tansition", null);
            put(sheets[3], 0, 4, "Calibration target name", null); put(sheets[3], 0, 5, "Comment2", null); put(sheets[3], 0, 6, "Status", null);
            // Garuda is transposed: each sample is a row (sample index + 1) and each report row is
            // a column (row index + 2).
            put("Garuda", 0, 0, "Sample Name", null); put("Garuda", 0, 1, "Data Name", null);
            for (int vb6Column = 0; vb6Column < samples.Count; vb6Column++)
            {
                token.ThrowIfCancellationRequested();
                var sample = samples[vb6Column];
                var sampleName = GetSampleReportName(sample);
                double calibrationConcentration;
                // Only samples with a calibration concentration are recorded. They are keyed by
                // trimmed name, so two samples whose trimmed names match share one entry and the
                // later one wins.
                if (TryGetCalibrationConcentration(sampleName, out calibrationConcentration))
                    input.Concentrations[sampleName.Trim()] = calibrationConcentration;
                foreach (var sheet in sheets)
                    put(sheet, 0, vb6Column + (sheet == "Peak_Width" ? 7 : 2), sampleName, null);
                // Splitting on '_' keeps the text before the first underscore, so "Mix_01" becomes
                // "Mix". A name with no underscore is kept whole.
                put("Garuda", vb6Column + 1, 0, sampleName.Split('_')[0], null); put("Garuda", vb6Column + 1, 1, sampleName, null);
                for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
                {
                    var rowInfo = rows[rowIndex];
                    var data = rowInfo.GetData(sample);
                    var info = rowInfo.Metadata;
                    // Records where this row and sample column came from in the source index built
                    // from the same sample list.
                    IndexLiveSourceRow(input.SourceIndex, data, vb6Column, rowIndex, rowInfo);
                    var area = GetReportArea(data, rowInfo.AreaIndex);
                    var comment = rowComments[rowIndex];
                    var judgementColor = GetReportJudgementColor(GetReportJudgementCode(data, area));
                    // A missing peak or a zero integral is shown as "ND". The cell colour comes
                    // from the judgement code for this data and area.
                    put("Area", rowIndex + 1, vb6Column + 2, (area == null || area.Integral == 0) ? "ND" : area.Integral, judgementColor);
                    // RT is shown after subtracting the alignment. For example, RT 5.2 with
                    // alignment 0.3 gives 4.9, while RT 0.2 with alignment 0.3 gives ND. Checked
                    // data is shaded light blue and everything else white.
                    put("RT", rowIndex + 1, vb6Column + 2, (area == null || area.RT - data.Alignment <= 0) ? "ND" : area.RT - data.Alignment, data?.IsChecked == true ? Color.FromArgb(200, 200, 255) : Color.FromArgb(255, 255, 255));
                    put("Height", rowIndex + 1, vb6Column + 2, (area == null || area.Maxvalue == 0) ? "ND" : area.Maxvalue, null);
                    put("Peak_Width", rowIndex + 1, vb6Column + 7, (area == null || area.Peak_Width == 0) ? "ND" : area.Peak_Width, null);
                    // The compound and metadata columns are the same for every sample, so they are
                    // written only on the first sample pass.
                    if (vb6Column == 0)
                    {
                        foreach (var sheet in sheets) { put(sheet, rowIndex + 1, 0, info.Compound.Name, null); put(sheet, rowIndex + 1, 1, comment, null); }
                        put("Peak_Width", rowIndex + 1, 2, info.ISTD, null); put("Peak_Width", rowIndex + 1, 3, info.Q1 + ">" + info.Q3, null);
                        put("Peak_Width", rowIndex + 1, 4, info.Calib, null); put("Peak_Width", rowIndex + 1, 5, info.Comment2, null); put("Peak_Width", rowIndex + 1, 6, info.Status, null);
                    }
                    // Garuda writes 0 instead of "ND" for a missing peak, so its grid holds
                    // numbers only.
                    put("Garuda", vb6Column + 1, rowIndex + 2, area?.Integral ?? 0, null);
                    if (vb6Column == 0) put("Garuda", 0, rowIndex + 2, comment, null);
                    // The mask makes this run every 128 rows. It yields only if the 12 ms slice is
                    // used up, and checks cancellation again after resuming, because the user may
                    // cancel during the yield.
                    if ((++visitedRows & 127) == 0) { token.ThrowIfCancellationRequested(); if (allowYield && slice.ElapsedMilliseconds >= 12) { await Dispatcher.Yield(DispatcherPriority.Background); token.ThrowIfCancellationRequested(); slice.Restart(); } }
                }
            }
            // The key starts with every setting. The limit is written with the invariant
            // round-trip "R" format, so equal doubles always produce equal text whatever the UI
            // culture.
            var key = new System.Text.StringBuilder().Append(input.Quant).Append('|').Append(input.Intercept).Append('|').Append(input.Limit.ToString("R", System.Globalization.CultureInfo.InvariantCulture)).Append('|').Append(input.Weighting).Append('|').Append(input.MetadataRows).Append('|').Append(input.Rows).Append('|').Append(input.Samples).Append('|').Append(input.LabSolDbEnabled);
            var structure = new System.Text.StringBuilder(key.ToString());
            foreach (var cell in input.Cells.Values)
            {
                // Values from sample cells go into key; headers and metadata go into structure.
                // Each value is written as its length then its text. For example, "a|b" becomes
                // 3:a|b, so separator characters inside a value cannot make two different cell
                // sets produce the same signature.
                var value = cell.Value is double d ? d.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : Convert.ToString(cell.Value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
                (IsLiveSourceValue(cell) ? key : structure).Append('|').Append(cell.Sheet).Append(':').Append(cell.Row).Append(':').Append(cell.Column).Append(':').Append(value.Length).Append(':').Append(value);
                if ((++visitedCells & 511) == 0) { token.ThrowIfCancellationRequested(); if (allowYield && slice.ElapsedMilliseconds >= 12) { await Dispatcher.Yield(DispatcherPriority.Background); token.ThrowIfCancellationRequested(); slice.Restart(); } }
            }
            // Sorting the concentrations case-insensitively makes their order in the signature
            // independent of insertion order.
            foreach (var kv in input.Concentrations.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
                structure.Append('|').Append(kv.Key.Length).Append(':').Append(kv.Key).Append(':').Append(kv.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            // Overrides only affect calibration curves, so they are captured only when there are
            // CC samples to calibrate.
            input.Overrides = input.Concentrations.Count == 0 ? new List<LiveCalibrationOverride>() : CaptureLiveCalibrationOverrides(input.Weighting);
            foreach (var saved in input.Overrides)
            {
                structure.Append('|').Append(saved.Name.Length).Append(':').Append(saved.Name).Append('|').Append(saved.Comment.Length).Append(':').Append(saved.Comment)
                         .Append('|').Append(saved.Occurrence).Append('|').Append(saved.Weighting);
                foreach (var sample in saved.ExcludedSamples)
                    structure.Append('|').Append(sample.Length).Append(':').Append(sample);
            }
            // StructureSignature starts with a copy of the settings prefix but has no sample
            // values. Signature is the settings, then the sample values, then the whole structure
            // text. So any change anywhere changes Signature.
            input.StructureSignature = structure.ToString();
            input.Signature = key.Append(input.StructureSignature).ToString();
            token.ThrowIfCancellationRequested();
            return input;
        }
        /// <summary>
        /// A data row (row &gt; 0) in a sample column. On Peak_Width this starts at column 6, so
        /// the Status metadata column is counted here along with the sample values.
        /// </summary>
        private static bool IsLiveSourceValue(LiveCell cell) { return cell.Row > 0 && (cell.Sheet == "Peak_Width" ? cell.Column >= 6 : cell.Column >= 2); }
        /// <summary>
        /// Returns copies taken under wiz4's lock, so the snapshot does not share arrays with the
        /// saved list. While the selected weighting still matches appliedLiveWeighting, each saved
        /// curve keeps its own weighting. Otherwise the new selection replaces them all. An entry
        /// is kept only if it still has exclusions or a weighting different from the selection. For
        /// example, switching the selection drops every entry that had no exclusions.
        /// </summary>
        private List<LiveCalibrationOverride> CaptureLiveCalibrationOverrides(CalibrationWeightingMode selectedWeighting)
        {
            wiz4.GetLock();
            try
            {
                EnsureLiveCalibrationOverrideWorkbook();
                return liveCalibrationOverrides.Select(saved => new LiveCalibrationOverride
                {
                    Name = saved.Name,
                    Comment = saved.Comment,
                    Occurrence = saved.Occurrence,
                    ExcludedSamples = (string[])saved.ExcludedSamples.Clone(),
                    Weighting = selectedWeighting == appliedLiveWeighting ? saved.Weighting : selectedWeighting
                }).Where(saved => saved.ExcludedSamples.Length != 0 || saved.Weighting != selectedWeighting).ToList();
            }
            finally { wiz4.ReleaseLock(); }
        }
        /// <summary>
        /// Compares by reference. The first call, or any call after the active workbook changes,
        /// clears the saved overrides and records the new workbook.
        /// </summary>
        private void EnsureLiveCalibrationOverrideWorkbook()
        {
            // Manual exclusions are a workbook-scoped workflow state.  Dropping
            // them on a workbook change keeps changes in one worksheet from
            // leaking into an otherwise unrelated conversion.
            if (ReferenceEquals(liveCalibrationOverrideWorkbook, wiz4.ActiveWorkbook)) return;
            liveCalibrationOverrides.Clear();
            liveCalibrationOverrideWorkbook = wiz4.ActiveWorkbook;
        }
        /// <summary>
        /// Runs the workbook check first, so the owner field points at the current workbook even
        /// when the list is emptied.
        /// </summary>
        private void ClearLiveCalibrationOverrides()
        {
            EnsureLiveCalibrationOverrideWorkbook();
            liveCalibrationOverrides.Clear();
        }
        /// <summary>
        /// Identifies a curve by its name text, comment text, and occurrence, which is the number
        /// of earlier calibration data rows from row 2 with the same name and comment. For example,
        /// the third matching row has occurrence 2. Excluded points are turned into sample names
        /// read from header row 0. Legacy concentration text is removed, duplicates are dropped and
        /// the names are sorted ordinally, so the same exclusions always store the same array.
        /// </summary>
        private void RememberLiveCalibrationOverride(IWorksheet sheet, int row, CalibrationCurveModel model)
        {
            EnsureLiveCalibrationOverrideWorkbook();
            var name = sheet.Cells[row, 0].Text;
            var comment = sheet.Cells[row, 1].Text;
            var occurrence = 0;
            for (int previous = 2; previous < row; previous++)
                if (IsCalibrationDataRow(sheet.Cells, previous) && sheet.Cells[previous, 0].Text == name && sheet.Cells[previous, 1].Text == comment)
                    occurrence++;
            // Persisting sample names lets the exclusions survive a workbook rebuild.
            var excludedSamples = (model.Points ?? new List<CalibrationCurvePoint>())
                .Where(point => point != null && point.IsExcluded)
                .Select(point => Sample.RemoveLegacyConcentration(sheet.Cells[0, point.SourceColumn].Text))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(value => value, StringComparer.Ordinal)
                .ToArray();
            // Any earlier record for this curve is removed first, so each curve has at most one
            // entry.
            liveCalibrationOverrides.RemoveAll(saved => saved.Name == name && saved.Comment == comment && saved.Occurrence == occurrence);
            // An entry is stored only if it differs from the defaults: some exclusions, or a
            // weighting other than the current selection.
            if (excludedSamples.Length != 0 || model.WeightingMode != GetSelectedCalibrationWeightingMode())
                liveCalibrationOverrides.Add(new LiveCalibrationOverride { Name = name, Comment = comment, Occurrence = occurrence, ExcludedSamples = excludedSamples, Weighting = model.WeightingMode });
        }
        /// <summary>
        /// Applies one weighting to every saved curve. Entries with no exclusions then match the
        /// new default and are removed. Recording appliedLiveWeighting lets
        /// CaptureLiveCalibrationOverrides keep per-curve weightings until the selection changes
        /// again.
        /// </summary>
        private void RememberLiveCalibrationWeighting(CalibrationWeightingMode weighting)
        {
            EnsureLiveCalibrationOverrideWorkbook();
            foreach (var saved in liveCalibrationOverrides) saved.Weighting = weighting;
            liveCalibrationOverrides.RemoveAll(saved => saved.ExcludedSamples.Length == 0);
            appliedLiveWeighting = weighting;
        }
        /// <summary>
        /// Replaces the saved list with copies, including cloned sample arrays, so later changes to
        /// the passed list do not change the stored state.
        /// </summary>
        private void CommitLiveCalibrationOverrides(List<LiveCalibrationOverride> overrides)
        {
            EnsureLiveCalibrationOverrideWorkbook();
            liveCalibrationOverrides.Clear();
            liveCalibrationOverrides.AddRange(overrides.Select(saved => new LiveCalibrationOverride { Name = saved.Name, Comment = saved.Comment, Occurrence = saved.Occurrence, ExcludedSamples = (string[])saved.ExcludedSamples.Clone(), Weighting = saved.Weighting }));
        }
        /// <summary>
        /// Writes the calculated sheets into the workbook that is active at the start. Each cell
        /// whose value, formula, fill or font colour differs is changed, and its old state is
        /// recorded in undo first. The lock is held while writing and released for each yield.
        /// After every sheet is written it waits for recalculation, then records the new sheet
        /// sizes. If it is cancelled or throws before committing, the finally blocks restore the
        /// undo entries in reverse order and delete any LabSolDb sheet this call added.
        /// </summary>
        private async Task ApplyLiveReportOutputAsync(List<LiveSheet> output, CancellationToken token)
        {
            var viewport = CaptureViewportForDocking();
            wiz4.GetLock();
            IWorkbook publicationBook;
            try { publicationBook = wiz4.ActiveWorkbook; }
            finally { wiz4.ReleaseLock(); }
            var undo = new List<LiveUndoCell>();
            IWorksheet addedLabSolDbSheet = null;
            var slice = System.Diagnostics.Stopwatch.StartNew();
            bool locked = false, committed = false;
            // These flags are set before the try and cleared in the finally, so the controls and
            // colour refresh are suppressed only while writing is in progress.
            liveReportApplying = true;
            isRefreshingCalibrationQualityColors = true;
            UpdateLiveReportControls();
            try
            {
                foreach (var sheet in output)
                {
                    token.ThrowIfCancellationRequested();
                    if (!locked) { wiz4.GetLock(); locked = true; }
                    // The sheet is created only if it is missing. Keeping the reference lets a
                    // failed apply delete just the sheet it added.
                    if (sheet.Name == LabSolDbSheetName && FindLabSolDbSheet(publicationBook) == null)
                    {
                        addedLabSolDbSheet = GetOrCreateWorksheet(publicationBook, LabSolDbSheetName);
                        InitializeLabSolDbLayout(addedLabSolDbSheet);
                    }
                    var target = publicationBook.Worksheets[sheet.Name];
                    // With no recorded size, previous stays null and only the new size is used.
                    // For example, a previous 50x20 output followed by a new 40x20 one walks 50
                    // rows. Rows 40 to 49 are out of range, so their values become null and are
                    // cleared.
                    Tuple<int,int> previous; liveOutputSizes.TryGetValue(sheet.Name, out previous);
                    int rows = Math.Max(sheet.Rows, previous?.Item1 ?? 0);
                    int columns = Math.Max(sheet.Columns, previous?.Item2 ?? 0);
                    for (int r = 0; r < rows; r++)
                    {
                        token.ThrowIfCancellationRequested();
                        for (int c = 0; c < columns; c++)
                        {
                            var cell = target.Cells[r, c];
                            bool inRange = r < sheet.Rows && c < sheet.Columns;
                            // Cells whose concentration report status is being held are skipped
                            // entirely: no write and no undo entry.
                            if (inRange && HoldConcentrationReportStatus(sheet.Name, r, c)) continue;
                            object value = inRange ? sheet.Values[r, c] : null;
                            bool formula = inRange && sheet.Formulas[r, c];
                            bool hadFormula = cell.HasFormula;
                            object oldFormula = hadFormula ? cell.Formula : cell.Value;
                            var oldColor = cell.Interior.Color;
                            // True when the formula flag differs or the stored formula or value
                            // differs from the new one.
                            bool hadValue = hadFormula != formula || !object.Equals(oldFormula, value);
                            bool holdColor = HoldConcentrationReportColor(sheet.Name, r, c);
                            // Cells outside the new range keep their fill, and held colours are
                            // never changed.
                            bool hadColor = inRange && !holdColor && !oldColor.Equals(sheet.Colors[r, c]);
                            System.Nullable<Color> visiblePublicationForeground = !inRange || holdColor ? null
                                : GetReportPublicationForeground(cell, sheet.Colors[r, c]);
                            bool hadFontColor = visiblePublicationForeground.HasValue &&
                                !cell.Font.Color.Equals(visiblePublicationForeground.Value);
                            // Unchanged cells get no undo entry, so rollback touches only cells
                            // this call wrote.
                            if (!hadValue && !hadColor && !hadFontColor) continue;
                            undo.Add(new LiveUndoCell { Cell = cell, Value = oldFormula, Formula = hadFormula, Color = oldColor,
                                FontColor = hadFontColor ? new System.Nullable<Color>(cell.Font.Color) : null });
                            if (hadValue) SetLiveCellValue(cell, value, formula);
                            if (hadColor) cell.Interior.Color = sheet.Colors[r, c];
                            if (hadFontColor) cell.Font.Color = visiblePublicationForeground.Value;
                        }
                        // The elapsed time is checked once per row. When the 12 ms slice is used
                        // up, the lock is released before yielding so other code can use the
                        // workbook, then taken back before writing continues.
                        if (slice.ElapsedMilliseconds >= 12)
                        {
                            wiz4.ReleaseLock(); locked = false;
                            await Dispatcher.Yield(DispatcherPriority.Background);
                            token.ThrowIfCancellationRequested(); wiz4.GetLock(); locked = true; slice.Restart();
                        }
                    }
                }
                if (locked) { wiz4.ReleaseLock(); locked = false; }
                // Recalculation is awaited without holding the lock; the lock is taken back for
                // the final steps.
                await WaitForLiveWorkbookCalculationAsync(publicationBook.WorkbookSet, token);
                token.ThrowIfCancellationRequested();
                wiz4.GetLock(); locked = true;
                // If this run has no LabSolDb output, any existing LabSolDb sheet and its recorded
                // size are removed.
                if (!output.Any(sheet => sheet.Name == LabSolDbSheetName))
                {
                    FindLabSolDbSheet(publicationBook)?.Delete();
                    liveOutputSizes.Remove(LabSolDbSheetName);
                }
                foreach (var sheet in output) liveOutputSizes[sheet.Name] = Tuple.Create(sheet.Rows, sheet.Columns);
                RememberLabSolDbSourceLayout(publicationBook);
                committed = true;
            }
            finally
            {
                try
                {
                    // Rollback runs only when cells were changed and the report window is still
                    // open. Restoring in reverse order means a cell written more than once ends
                    // with its earliest recorded state.
                    if (!committed && undo.Count > 0 && !liveReportClosed)
                    {
                        if (!locked) { wiz4.GetLock(); locked = true; }
                        for (int i = undo.Count - 1; i >= 0; i--)
                        {
                            var cell = undo[i];
                            SetLiveCellValue(cell.Cell, cell.Value, cell.Formula);
                            cell.Cell.Interior.Color = cell.Color;
                            if (cell.FontColor.HasValue) cell.Cell.Font.Color = cell.FontColor.Value;
                            // After a yield, if the report has been closed, the loop stops without
                            // taking the lock back, and the recalculation below is skipped.
                            if (slice.ElapsedMilliseconds >= 12) { wiz4.ReleaseLock(); locked = false; await Dispatcher.Yield(DispatcherPriority.Background); if (liveReportClosed) break; wiz4.GetLock(); locked = true; slice.Restart(); }
                        }
                        if (locked) publicationBook.WorkbookSet.Calculate();
                    }
                }
                finally
                {
                    // The added LabSolDb sheet is removed only when the apply did not commit and
                    // the report is still open.
                    if (!committed && addedLabSolDbSheet != null && !liveReportClosed)
                    {
                        if (!locked) { wiz4.GetLock(); locked = true; }
                        addedLabSolDbSheet.Delete();
                    }
                    if (locked) wiz4.ReleaseLock();
                    isRefreshingCalibrationQualityColors = false;
                    liveReportApplying = false;
                    if (!liveReportClosed) RestoreViewportForDocking(viewport);
                    UpdateLiveReportControls();
                }
            }
        }
        /// <summary>
        /// A null value clears the cell. A formula value must be the formula string. LabSolDb text
        /// uses its own setter, and everything else uses the report source setter.
        /// </summary>
        private static void SetLiveCellValue(IRange cell, object value, bool formula)
        {
            if (value == null) { cell.ClearContents(); return; }
            if (formula) { cell.Formula = (string)value; return; }
            if (cell.Worksheet.Name == LabSolDbSheetName && value is string)
            {
                SetLabSolDbText(cell, (string)value);
                return;
            }
            SetReportSourceCellValue(cell, value);
        }
        /// <summary>
        /// Works on a private workbook set opened from input.Template, with calculation on demand
        /// so formulas are computed at Calculate. The workbook is closed in the finally. Besides
        /// the returned sheets, it writes CalibrationSelectionReset and HasCellReferences back onto
        /// input.
        /// </summary>
        private static List<LiveSheet> CalculateLiveReport(LiveInput input)
        {
            input.Cancellation.ThrowIfCancellationRequested();
            input.Progress?.Invoke("Preparing report...");
            var total = System.Diagnostics.Stopwatch.StartNew();
            IWorkbookSet books = Factory.GetWorkbookSet(); books.CalculationOnDemand = true;
            var workbook = books.Workbooks.OpenFromMemory(input.Template);
            try
            {
                // Clears the source sheets so template content does not remain where the snapshot
                // has no cell.
                foreach (var name in new[] { "Area", "RT", "Height", "Peak_Width", "Garuda" }) workbook.Worksheets[name].Cells.ClearContents();
                foreach (var source in input.Cells.Values)
                {
                    input.Cancellation.ThrowIfCancellationRequested();
                    var cell = workbook.Worksheets[source.Sheet].Cells[source.Row, source.Column];
                    SetReportSourceCellValue(cell, source.Value);
                    if (source.Color.HasValue) cell.Interior.Color = source.Color.Value;
                }
                // Summary and calibration run only when there is at least one sample and one row.
                // Otherwise both sheets are emptied.
                if (input.Samples > 0 && input.Rows > 0)
                {
                    System.Diagnostics.Trace.WriteLine("Live report source ms=" + total.ElapsedMilliseconds);
                    input.Progress?.Invoke("Calculating Summary...");
                    CalculateReportSummaryCore(workbook, input.Quant, input.Intercept, input.Limit, input.MetadataRows, input.Cancellation, input.TransitionRows);
                    System.Diagnostics.Trace.WriteLine("Live report summary cumulative ms=" + total.ElapsedMilliseconds);
                    if (input.Concentrations.Count == 0)
                    {
                        input.Progress?.Invoke("Skipping Calibration (no CC samples)...");
                        // With no CC samples, the calibration sheet holds a single message cell
                        // and is published as 1x1.
                        var emptyPage = workbook.Worksheets["Calibration"]; emptyPage.Cells.Clear(); emptyPage.Cells[0, 0].Value = "No CC samples. Calibration calculation skipped.";
                        input.CalibrationSelectionReset = false;
                    }
                    else
                    {
                        input.Progress?.Invoke("Calculating calibration curves...");
                        CalculateReportCalibrationCore(workbook, input.Intercept, input.Limit, input.Weighting, input.Concentrations, input.Cancellation);
                        // Overrides are applied after the curves are calculated. Quality colours
                        // are redrawn only when there are overrides, because otherwise the colours
                        // from the calibration step still apply.
                        input.CalibrationSelectionReset = ApplyLiveCalibrationOverrides(workbook.Worksheets["Calibration"], input.Overrides);
                        if (input.Overrides.Count > 0) ApplyCalibrationQualityColors(workbook.Worksheets["Calibration"], input.Intercept == 0);
                    }
                    input.HasCellReferences = TryCreateLiveCellReferences(workbook, input);
                    System.Diagnostics.Trace.WriteLine("Live report calibration cumulative ms=" + total.ElapsedMilliseconds);
                }
                else
                {
                    workbook.Worksheets["Summary"].Cells.ClearContents();
                    workbook.Worksheets["Calibration"].Cells.ClearContents();
                }
                var labSolRows = PopulateLabSolDbSheet(workbook, input.LabSolDbEnabled, input.Rows, input.Samples, input.Intercept, input.TransitionRows, input.Cancellation);
                books.Calculate();
                input.Cancellation.ThrowIfCancellationRequested();
                input.Progress?.Invoke("Preparing display...");
                var output = new List<LiveSheet>();
                var displaySheets = new List<string> { "Area", "RT", "Height", "Peak_Width", "Garuda", "Summary", "Calibration" };
                if (input.LabSolDbEnabled) displaySheets.Add(LabSolDbSheetName);
                foreach (var name in displaySheets)
                {
                    var sheet = workbook.Worksheets[name]; var used = sheet.UsedRange;
                    // Sheet sizes: LabSolDb uses the populated row count and sample count + 3
                    // columns; Garuda is samples + 1 rows by rows + 2 columns. The other sheets
                    // use the end of their used range, capped at rows + 6 rows and samples × 4 +
                    // 40 columns. For example, 100 rows and 10 samples cap a sheet at 106x80.
                    var live = new LiveSheet { Name = name,
                        Rows = name == LabSolDbSheetName ? labSolRows : name == "Calibration" && input.Concentrations.Count == 0 ? 1 : name == "Garuda" ? input.Samples + 1 : Math.Min(used.Row + used.RowCount, input.Rows + 6),
                        Columns = name == LabSolDbSheetName ? GetLabSolDbSampleCount(workbook) + 3 : name == "Calibration" && input.Concentrations.Count == 0 ? 1 : name == "Garuda" ? input.Rows + 2 : Math.Min(used.Column + used.ColumnCount, input.Samples * 4 + 40) };
                    live.Values = new object[live.Rows, live.Columns]; live.Formulas = new bool[live.Rows, live.Columns]; live.Colors = new Color[live.Rows, live.Columns];
                    for (int row = 0; row < live.Rows; row++)
                        for (int column = 0; column < live.Columns; column++)
                        {
                            input.Cancellation.ThrowIfCancellationRequested(); var cell = sheet.Cells[row, column];
                            // A formula cell stores its formula text rather than its computed
                            // value, so applying the output re-creates the formula.
                            live.Formulas[row, column] = cell.HasFormula; live.Values[row, column] = cell.HasFormula ? cell.Formula : cell.Value; live.Colors[row, column] = cell.Interior.Color;
                        }
                    output.Add(live);
                }
                System.Diagnostics.Trace.WriteLine("Live report output cumulative ms=" + total.ElapsedMilliseconds);
                return output;
            }
            finally { workbook.Close(); }
        }
    }
}
