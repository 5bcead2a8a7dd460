/*
 * Copies edits made in the spreadsheet back into the loaded samples' compound data, and drives the
 * AI training, AI inspector, AI/Meta pick and auto-pick controls. The two sheet-sync methods first
 * commit any in-place cell edit and snapshot the samples in a SheetAnalysisChanges. They then hold
 * the workbook lock while walking samples in Name order, one column per sample and one row per
 * compound (row = compound index + 1). After the lock is released, the change set is handed to
 * SynchronizeAfterSheetEdit. The pick and training handlers reload AppConfig on each click and
 * disable buttons during async work, then restore them from configuration and from whether a pick
 * or training is active.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Color = System.Drawing.Color;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using WpfApplication = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;

namespace ComponentAnalysisEditor
{
    public partial class Window2 : Window
    {
        /// <summary>
        /// Full sync from every metadata worksheet into the samples, rewriting headers, compound
        /// names and normalized values into the sheets as it goes. Most sheets hold a sample's data
        /// in column first + 2, the comment sheets in first + 1 and "Compound name" in first. For
        /// example, the second sample in Name order (first = 2) is read from column 4 of Area_value
        /// and column 3 of comment.
        /// </summary>
        private void Button1_Click(object sender, RoutedEventArgs e)
        {
            // Without this, text still being typed in a cell would not be part of the values read
            // below.
            CommitPendingSpreadsheetEdit();
            TextboxUpdate.Text = "Update " + DateTime.Now.ToString();
            var workbook = wiz2.ActiveWorkbook;
            var samples = DataManager.Instance.Samples;
            // Column positions come from this Name order, so sample k in this sequence always maps
            // to the k-th sample column of every sheet.
            var sortedSamples = samples.OrderBy(a => a.Name);
            // The snapshot is taken before any field is changed, so GetChanges at the end can
            // report exactly what this sync altered.
            SheetAnalysisChanges sheetChanges = new SheetAnalysisChanges(samples);
            // Every workbook read and write happens under this lock, and the finally block
            // releases it even when a sheet access throws partway through a sample.
            wiz2.GetLock();
            try
            {
                var sheetRange = workbook.Worksheets["Range Start - End"].Cells;
                var sheetComment = workbook.Worksheets["comment"].Cells;
                var sheetComment2 = workbook.Worksheets["comment2"].Cells;
                var sheetAlignment = workbook.Worksheets["Alignment"].Cells;
                var sheetCompound = workbook.Worksheets["Compound name"].Cells;
                var sheetISTD = workbook.Worksheets["ISTD"].Cells;
                var sheetArea_value = workbook.Worksheets["Area_value"].Cells;
                var sheetIntensity_threshold = workbook.Worksheets["Intensity_threshold"].Cells;
                var sheetQuntitation = workbook.Worksheets["Calibration"].Cells;

                var sheetIsChecked = workbook.Worksheets["Ischecked"].Cells;

                // first is the 1-based position of the sample in Name order and is incremented
                // once per sample at the end of the loop body.
                int first = 1;
                foreach (var item in sortedSamples)
                {
                    // On "Compound name", row 0 holds the sample names starting at column 1,
                    // column 0 holds compound ids and each sample column holds compound names.
                    sheetCompound[0, (first)].Value = item.Name;
                    for (int i = 0; i < item.Data.Count; i++)
                    {
                        // A non-numeric alignment is replaced by 0 in both the data and the cell,
                        // with one message box per offending cell.
                        if (double.TryParse(sheetAlignment[i + 1, first + 2].Text, out double result))
                        {
                            item.Data[i].Alignment = result;
                        }
                        else
                        {
                            item.Data[i].Alignment = 0;
                            sheetAlignment[i + 1, first + 2].Value = 0;
                            MessageBox.Show("A non-numeric string is detected, so the value of the corresponding cell is changed to 0.>>>tab:alignment," + sheetAlignment[i + 1, first + 2].Address);
                        }
                        // Assigning Formula with plain text stores it as the cell's literal
                        // content.
                        sheetCompound[i + 1, 0].Formula = Convert.ToString(item.Data[i].Compound.Id);
                        sheetCompound[i + 1, (first)].Formula = item.Data[i].Compound.Name;
                    }

                    sheetArea_value[0, first + 2].Value = item.Name;
                    for (int i = 0; i < item.Data.Count; i++)
                    {
                        // On each per-compound sheet, column 1 gets the compound name and column 2
                        // the comment, so the sample columns start at 3.
                        WriteCommentCell(sheetArea_value[i + 1, 2], item.Data[i].Comment);
                        sheetArea_value[i + 1, 1].Formula = item.Data[i].Compound.Name;
                        // An empty cell keeps the current value as the default.
                        item.Data[i].Area_value = CompoundData.NormalizeAreaValueForUse(GetIndexedText(sheetArea_value[i + 1, first + 2].Text, 0, item.Data[i].Area_value));
                    }
                    sheetIntensity_threshold[0, first + 2].Value = item.Name;
                    for (int i = 0; i < item.Data.Count; i++)
                    {
                        WriteCommentCell(sheetIntensity_threshold[i + 1, 2], item.Data[i].Comment);
                        sheetIntensity_threshold[i + 1, 1].Formula = item.Data[i].Compound.Name;
                        // As with Area_value, the current threshold is passed as the default for
                        // an empty cell, and the result goes through NormalizeThreshold before
                        // being stored.
                        item.Data[i].Intensity_threshold = NormalizeThreshold(
                            GetIndexedText(sheetIntensity_threshold[i + 1, first + 2].Text, 0, item.Data[i].Intensity_threshold));
                    }
                    sheetIsChecked[0, first + 2].Value = item.Name;
                    for (int i = 0; i < item.Data.Count; i++)
                    {
                        WriteCommentCell(sheetIsChecked[i + 1, 2], item.Data[i].Comment);
                        sheetIsChecked[i + 1, 1].Formula = item.Data[i].Compound.Name;
                        // An empty cell means unchecked, and only the exact text "TRUE"
                        // (case-sensitive) means checked. Any other content is treated as
                        // unchecked and overwritten with "FALSE".
                        if (sheetIsChecked[i + 1, first + 2].Value == null)
                        {
                            item.Data[i].IsChecked = false;
                        }
                        else if (sheetIsChecked[i + 1, first + 2].Text == "TRUE")
                        {
                            item.Data[i].IsChecked = true;
                        }
                        else
                        {
                            item.Data[i].IsChecked = false;
                            sheetIsChecked[i + 1, first + 2].Value = "FALSE";
                        }
                    }
                    // The range pass runs after the Area_value and threshold passes, because it
                    // reads their cells again to pair per-area values with each range.
                    sheetRange[0, first + 2].Value = item.Name;
                    for (int i = 0; i < item.Data.Count; i++)
                    {
                        var data = item.Data[i];
                        // Both raw texts are captured before those cells are rewritten below, so
                        // per-area entries beyond the first are still available for every area.
                        var areaValueText = sheetArea_value[i + 1, first + 2].Text;
                        var thresholdText = sheetIntensity_threshold[i + 1, first + 2].Text;
                        var parsedRanges = ParseAreaRanges(sheetRange[i + 1, first + 2].Text);
                        // This is captured before Areas is cleared, so the empty-range branch uses
                        // the state from before this sync.
                        bool hasPeakRange = data.HasPeakRange;
                        // Areas is rebuilt from the range cell on every sync, so ranges deleted
                        // from the sheet disappear from the data.
                        data.Areas.Clear();

                        // An empty or unparsable range cell clears the selection.
                        // ClearPeakSelection is used when a peak range existed, otherwise
                        // ClearAreasCore, and both keep the first threshold and area value.
                        if (parsedRanges.Count == 0)
                        {
                            string clearThreshold = NormalizeThreshold(
                                GetIndexedText(thresholdText, 0, data.Intensity_threshold));
                            string clearAreaValue = GetIndexedText(areaValueText, 0, data.Area_value);
                            if (hasPeakRange)
                            {
                                data.ClearPeakSelection(clearThreshold, clearAreaValue);
                            }
                            else
                            {
                                data.ClearAreasCore(clearThreshold, clearAreaValue, false);
                            }
                        }
                        else
                        {
                            // Ranges beyond the configured maximum are dropped. For example, with
                            // 5 parsed ranges and a maximum of 3, only the first 3 are added and
                            // the range cell rewritten below shows just those 3.
                            int maxAreaCount = CompoundData.GetConfiguredMaxAreaCount();
                            for (int areaIndex = 0; areaIndex < parsedRanges.Count && areaIndex < maxAreaCount; areaIndex++)
                            {
                                // Each area takes the entry at its own index and falls back to
                                // entry 0, then to the stored value. With two ranges but one
                                // area-value entry, the second area reuses the first entry.
                                string areaValue = GetIndexedText(areaValueText, areaIndex, GetIndexedText(areaValueText, 0, data.Area_value));
                                string thresholdValue = NormalizeThreshold(GetIndexedText(thresholdText, areaIndex, GetIndexedText(thresholdText, 0, data.Intensity_threshold)));
                                data.AddArea(parsedRanges[areaIndex].Item1, parsedRanges[areaIndex].Item2, thresholdValue, areaValue);
                            }

                            // The summary fields are refreshed from the newly added areas only
                            // when at least one range was parsed.
                            data.ApplyAreasToSummary();
                        }

                        sheetRange[i + 1, 1].Formula = data.Compound.Name;
                        WriteCommentCell(sheetRange[i + 1, 2], data.Comment);
                        // The three cells are rewritten from the rebuilt data, so the sheet shows
                        // what was actually applied, including any truncation to the maximum area
                        // count.
                        sheetRange[i + 1, first + 2].Formula = FormatAreaRanges(data, 3);
                        sheetArea_value[i + 1, first + 2].Formula = FormatAreaStrings(data, a => a.Area_value);
                        sheetIntensity_threshold[i + 1, first + 2].Formula = FormatAreaStrings(data, a => a.Intensity_threshold);
                        SetRangeCellColor(sheetRange[i + 1, first + 2], GetWorstJaState(data));
                    }
                    // Comment sheets have no separate comment column, so their sample columns
                    // begin one column earlier, at first + 1.
                    sheetComment[0, first + 1].Value = item.Name;
                    sheetComment2[0, first + 1].Value = item.Name;
                    for (int i = 0; i < item.Data.Count; i++)
                    {
                        // ReadCellValueText returns "" for an empty cell, so clearing a comment
                        // cell clears the stored comment.
                        item.Data[i].Comment = ReadCellValueText(sheetComment[i + 1, first + 1]);
                        sheetComment[i + 1, 1].Formula = item.Data[i].Compound.Name;
                        item.Data[i].Comment2 = ReadCellValueText(sheetComment2[i + 1, first + 1]);
                        sheetComment2[i + 1, 1].Formula = item.Data[i].Compound.Name;

                        // The range cell colour is set again after the comments are read, using
                        // the same worst judgement state.
                        SetRangeCellColor(sheetRange[i + 1, first + 2], GetWorstJaState(item.Data[i]));
                    }
                    sheetISTD[0, first + 2].Value = item.Name;
                    for (int i = 0; i < item.Data.Count; i++)
                    {
                        WriteCommentCell(sheetISTD[i + 1, 2], item.Data[i].Comment);
                        sheetISTD[i + 1, 1].Formula = item.Data[i].Compound.Name;
                        // ISTD and Calib take the cell's Formula text, so a cell containing a
                        // formula contributes its formula string rather than its result.
                        item.Data[i].ISTD = sheetISTD[i + 1, first + 2].Formula;
                    }
                    sheetQuntitation[0, first + 2].Value = item.Name;
                    for (int i = 0; i < item.Data.Count; i++)
                    {
                        WriteCommentCell(sheetQuntitation[i + 1, 2], item.Data[i].Comment);
                        sheetQuntitation[i + 1, 1].Formula = item.Data[i].Compound.Name;
                        item.Data[i].Calib = sheetQuntitation[i + 1, first + 2].Formula;
                    }

                    // Judgements are re-evaluated once per sample, after all of its fields are
                    // updated, using the current judgement settings.
                    item.ReevaluatePeakJudgements(PeakJudgementSettings.Current);
                    first++;
                }
            }
            finally
            {
                wiz2.ReleaseLock();
            }

            // The UI refresh and the change synchronisation run only after the workbook lock is
            // released.
            UIManager.Instance.UpdateCompoundListParam();
            SynchronizeAfterSheetEdit(sheetChanges.GetChanges(samples));
            UIManager.Instance.UpdateChartSingle();
        }

        /// <summary>
        /// Commits the SpreadsheetGear in-place editor before cell values are read back.
        /// </summary>
        private void CommitPendingSpreadsheetEdit()
        {
            // EndEdit is called only when an in-place edit is open, and nothing happens when the
            // control is null.
            if (wiz2 != null && wiz2.IsEditing)
            {
                wiz2.EndEdit();
            }
        }

        /// <summary>
        /// The invariant culture fixes number formatting. A numeric comment of 1.5 reads as "1.5"
        /// whatever the machine's locale is.
        /// </summary>
        private static string ReadCellValueText(SpreadsheetGear.IRange cell)
        {
            if (cell == null || cell.Value == null)
            {
                return "";
            }

            return Convert.ToString(cell.Value, CultureInfo.InvariantCulture) ?? "";
        }

        /// <summary>
        /// Lighter sync that only reads the sheets into the data and writes no headers, names or
        /// normalized values back. Null samples and compounds are skipped, and area ranges are
        /// applied through ApplyAreaRangeText. It does not re-evaluate judgements or redraw the
        /// chart.
        /// </summary>
        private void ApplySpreadsheetMetadataToCompounds()
        {
            CommitPendingSpreadsheetEdit();
            var workbook = wiz2.ActiveWorkbook;
            var samples = DataManager.Instance.Samples;
            // With no samples loaded, the method returns before taking the lock or recording
            // changes.
            if (samples == null)
            {
                return;
            }

            var sortedSamples = samples.OrderBy(a => a.Name);
            SheetAnalysisChanges sheetChanges = new SheetAnalysisChanges(samples);
            wiz2.GetLock();
            try
            {
                var sheetComment = workbook.Worksheets["comment"].Cells;
                var sheetComment2 = workbook.Worksheets["comment2"].Cells;
                var sheetISTD = workbook.Worksheets["ISTD"].Cells;
                var sheetRange = workbook.Worksheets["Range Start - End"].Cells;
                var sheetArea_value = workbook.Worksheets["Area_value"].Cells;
                var sheetIntensity_threshold = workbook.Worksheets["Intensity_threshold"].Cells;
                var sheetQuantitation = workbook.Worksheets["Calibration"].Cells;
                var sheetIsChecked = workbook.Worksheets["IsChecked"].Cells;

                // sheetRow is the sample's 1-based position in Name order and selects the column,
                // playing the same role as first in Button1_Click.
                int sheetRow = 1;
                foreach (var sample in sortedSamples)
                {
                    if (sample == null || sample.Data == null)
                    {
                        // Advancing before skipping keeps every later sample aligned with its own
                        // column.
                        sheetRow++;
                        continue;
                    }

                    for (int compoundIndex = 0; compoundIndex < sample.Data.Count; compoundIndex++)
                    {
                        CompoundData data = sample.Data[compoundIndex];
                        if (data == null || data.Compound == null)
                        {
                            // Rows come from compoundIndex, so skipping a null compound does not
                            // shift the compounds after it.
                            continue;
                        }

                        data.Comment = ReadCellValueText(sheetComment[compoundIndex + 1, sheetRow + 1]);
                        data.Comment2 = ReadCellValueText(sheetComment2[compoundIndex + 1, sheetRow + 1]);
                        data.ISTD = sheetISTD[compoundIndex + 1, sheetRow + 2].Formula;
                        string areaValueText = sheetArea_value[compoundIndex + 1, sheetRow + 2].Text;
                        string thresholdText = sheetIntensity_threshold[compoundIndex + 1, sheetRow + 2].Text;
                        // Fill in default values when a cell was cleared, same as the full sync path.
                        data.Area_value = CompoundData.NormalizeAreaValueForUse(
                            GetIndexedText(areaValueText, 0, data.Area_value));
                        // The threshold gets the same empty-cell default and normalization as in
                        // the full sync.
                        data.Intensity_threshold = NormalizeThreshold(
                            GetIndexedText(thresholdText, 0, data.Intensity_threshold));
                        data.Calib = sheetQuantitation[compoundIndex + 1, sheetRow + 2].Formula;
                        // Unlike the full sync, blank or unrecognised text keeps the current
                        // IsChecked value and the cell is left unchanged.
                        data.IsChecked = ParseSpreadsheetBoolean(
                            sheetIsChecked[compoundIndex + 1, sheetRow + 2].Text,
                            data.IsChecked);
                        // The raw area-value and threshold texts read above are passed unchanged,
                        // so per-area entries are available to the range rebuild.
                        ApplyAreaRangeText(
                            data,
                            sheetRange[compoundIndex + 1, sheetRow + 2].Text,
                            areaValueText,
                            thresholdText,
                            true);
                    }

                    sheetRow++;
                }
            }
            finally
            {
                wiz2.ReleaseLock();
            }

            // The change set is synchronised, but no chart refresh follows here.
            UIManager.Instance.UpdateCompoundListParam();
            SynchronizeAfterSheetEdit(sheetChanges.GetChanges(samples));
        }

        /// <summary>
        /// Lenient, case-insensitive parse of trimmed text. For example, " yes " gives true, "0"
        /// gives false, and "maybe" or a blank cell return the fallback.
        /// </summary>
        private static bool ParseSpreadsheetBoolean(string text, bool fallback)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return fallback;
            }

            string normalized = text.Trim();
            if (string.Equals(normalized, "TRUE", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "YES", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(normalized, "FALSE", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "0", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "NO", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return fallback;
        }

        /// <summary>
        /// Button2 delegates its whole behaviour to RunAutoPickAsync.
        /// </summary>
        private async void Button2_Click(object sender, EventArgs e)
        {
            await RunAutoPickAsync();
        }

        /// <summary>
        /// Checks run in this order: an open training session is brought forward, a running pick or
        /// training is refused, config is reloaded, and mode 0 is refused. Mode 2 runs Meta Train
        /// and any other mode opens the training window.
        /// </summary>
        private async void ButtonAITrain_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (HasActiveTrainingSession)
                {
                    ShowAiTrainingWindow();
                    return;
                }

                // The guard throws so that the refusal reaches the same catch, which shows it in
                // the status text and a message box.
                if (activeInteractivePick != null || SupportOperationTracker.Shared.HasRunningTraining)
                {
                    throw new InvalidOperationException("Wait for the current Pick or training to finish.");
                }

                // Config is reloaded on each click, so mode changes made in Config apply to the
                // next click.
                AppConfig.Load();
                int mode = AppConfig.GetAiTrainMode();
                if (mode == 0)
                {
                    throw new InvalidOperationException("AI Train / Meta Train is disabled in Config.");
                }

                CopilotService.ShowMessage(
                    mode == 2 ? "meta_train" : "ai_train",
                    this);
                if (mode == 2)
                {
                    await RunMetadataTrainModeAsync();
                }
                else
                {
                    ShowAiTrainingWindow();
                }
            }
            catch (Exception ex)
            {
                SetAiStatus("AI training error: " + ex.Message);
                MessageBox.Show(ex.Message, "AI training error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Keeps at most one inspector through aiInspectorWindow. A visible one is restored from
        /// minimized and activated instead of opening another.
        /// </summary>
        private void ButtonAIInspector_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (aiInspectorWindow != null && aiInspectorWindow.IsVisible)
                {
                    if (aiInspectorWindow.WindowState == WindowState.Minimized)
                    {
                        aiInspectorWindow.WindowState = WindowState.Normal;
                    }

                    aiInspectorWindow.Activate();
                    return;
                }

                // The target is chosen first from the active cell, then from the first training
                // target, then from the first AI target. It can end up null, and the inspector is
                // still opened with it.
                CompoundData preferred = GetAiInspectorTargetFromActiveCell()
                    ?? GetAiTrainingTargetCompounds().FirstOrDefault()
                    ?? GetAiTargetCompounds().FirstOrDefault();
                // The owning sample is found by whether its Data list contains this exact
                // compound, and it is used only for the sample name in the message.
                Sample preferredSample = preferred == null
                    ? null
                    : (DataManager.Instance.Samples ?? new List<Sample>())
                        .FirstOrDefault(sample => sample != null && sample.Data != null && sample.Data.Contains(preferred));
                // The window hosting the spreadsheet is preferred as owner; the application main
                // window is the fallback. An owner is assigned only when it is visible.
                Window owner = Window.GetWindow(wiz2);
                if (owner == null || !owner.IsVisible)
                {
                    owner = WpfApplication.Current?.MainWindow;
                }

                aiInspectorWindow = new AiInspectorWindow(preferred);
                // The local copy lets the Closed handler clear the field only when it still points
                // to this instance, so closing an older inspector never clears a newer one.
                AiInspectorWindow inspector = aiInspectorWindow;
                inspector.Closed += (closedSender, closedArgs) =>
                {
                    if (aiInspectorWindow == inspector)
                    {
                        aiInspectorWindow = null;
                    }
                };

                if (owner != null && owner.IsVisible)
                {
                    inspector.Owner = owner;
                }

                inspector.Show();
                CopilotService.ShowMessage(
                    "ai_inspector",
                    inspector,
                    "sample", preferredSample == null ? "-" : preferredSample.Name,
                    "compound", preferred == null || preferred.Compound == null ? "-" : preferred.Compound.Name);
            }
            catch (Exception ex)
            {
                // The field is cleared before Close is attempted, and a failing Close is only
                // traced, so the original error is still reported to the user.
                AiInspectorWindow failedInspector = aiInspectorWindow;
                aiInspectorWindow = null;
                try
                {
                    failedInspector?.Close();
                }
                catch (Exception closeEx)
                {
                    Trace.TraceError(closeEx.ToString());
                }

                Trace.TraceError(ex.ToString());
                TextboxUpdate.Text = "AI Inspector could not be opened.";
                WpfMessageBox.Show(
                    "AI Inspector could not be opened.\n" + ex.Message,
                    "AI Inspector",
                    WpfMessageBoxButton.OK,
                    WpfMessageBoxImage.Warning);
            }
        }
        /// <summary>
        /// Maps the active spreadsheet cell to a compound. Only the cell position, header and
        /// compound id/name texts are read under the lock; all matching happens after release. Any
        /// exception while reading returns null.
        /// </summary>
        private CompoundData GetAiInspectorTargetFromActiveCell()
        {
            var orderedSamples = (DataManager.Instance.Samples ?? new List<Sample>())
                .Where(sample => sample != null && sample.Data != null)
                .OrderBy(sample => sample.Name)
                .ToList();
            if (orderedSamples.Count == 0 || wiz2 == null)
            {
                return null;
            }

            int row = -1;
            int column = -1;
            int firstSampleColumn = 3;
            string sampleHeader = "";
            string compoundIdText = "";
            string compoundName = "";
            // lockTaken ensures ReleaseLock is called only when GetLock succeeded.
            bool lockTaken = false;
            try
            {
                wiz2.GetLock();
                lockTaken = true;

                var worksheet = wiz2.ActiveWorksheet;
                // When there is no active cell, the current selection is used.
                var cell = wiz2.ActiveCell ?? wiz2.RangeSelection;
                if (worksheet == null || cell == null)
                {
                    return null;
                }

                row = cell.Row;
                column = cell.Column;
                // The first sample column depends on the worksheet layout, see
                // GetAiInspectorFirstSampleColumn.
                firstSampleColumn = GetAiInspectorFirstSampleColumn(worksheet.Name);
                sampleHeader = GetSpreadsheetCellText(worksheet.Cells[0, column]);
                // Row 0 is the header row, so compound id and name are read only for data rows.
                if (row > 0)
                {
                    compoundIdText = GetSpreadsheetCellText(worksheet.Cells[row, 0]);
                    compoundName = GetSpreadsheetCellText(worksheet.Cells[row, 1]);
                }
            }
            catch
            {
                return null;
            }
            finally
            {
                if (lockTaken)
                {
                    wiz2.ReleaseLock();
                }
            }

            Sample targetSample = null;
            // For example, on Area_value (first sample column 3), column 5 gives index 2, the
            // third sample in Name order.
            int sampleIndex = column - firstSampleColumn;
            if (sampleIndex >= 0 && sampleIndex < orderedSamples.Count)
            {
                targetSample = orderedSamples[sampleIndex];
                // Sample columns follow the sorted Name order.
                // The header match is a fallback when that order differs.
                if (!string.IsNullOrWhiteSpace(sampleHeader)
                    && !string.Equals(targetSample.Name, sampleHeader, StringComparison.CurrentCulture))
                {
                    // If no sample has the header's name, targetSample becomes null and the search
                    // further down scans every sample by compound id or name instead.
                    targetSample = orderedSamples.FirstOrDefault(sample => string.Equals(
                        sample.Name,
                        sampleHeader,
                        StringComparison.CurrentCulture));
                }
            }

            int compoundId;
            // An id cell that is not an integer leaves the id null, so only the name match is
            // tried.
            int? parsedCompoundId = int.TryParse(
                compoundIdText,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out compoundId)
                ? compoundId
                : null;

            if (targetSample != null)
            {
                // Data row r maps directly to Data[r - 1], and that compound is used only when it
                // has enough series points to inspect.
                if (row > 0 && row <= targetSample.Data.Count)
                {
                    CompoundData cellTarget = targetSample.Data[row - 1];
                    if (CanInspectAiCompound(cellTarget))
                    {
                        return cellTarget;
                    }
                }

                CompoundData target = FindAiInspectorCompound(
                    targetSample,
                    parsedCompoundId,
                    compoundName);
                if (target != null)
                {
                    return target;
                }

                // When neither the row nor the id/name matches, the first inspectable checked
                // compound is used, then any inspectable compound.
                return targetSample.Data
                    .FirstOrDefault(data => CanInspectAiCompound(data) && data.IsChecked)
                    ?? targetSample.Data.FirstOrDefault(CanInspectAiCompound);
            }

            // Without a resolved sample, a data row is matched by id or name across all samples,
            // taking the first match in Name order.
            if (row > 0)
            {
                foreach (Sample sample in orderedSamples)
                {
                    CompoundData target = FindAiInspectorCompound(
                        sample,
                        parsedCompoundId,
                        compoundName);
                    if (target != null)
                    {
                        return target;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Case-insensitive mapping from sheet name to the column of the first sample: "Compound
        /// name" gives 1, comment, comment2 and system status sheets give 2, and every other sheet
        /// gives 3.
        /// </summary>
        private static int GetAiInspectorFirstSampleColumn(string worksheetName)
        {
            if (string.Equals(worksheetName, "Compound name", StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }

            if (string.Equals(worksheetName, "comment", StringComparison.OrdinalIgnoreCase)
                || string.Equals(worksheetName, "comment2", StringComparison.OrdinalIgnoreCase)
                || IsSystemStatusWorksheet(worksheetName))
            {
                return 2;
            }

            return 3;
        }

        /// <summary>
        /// Prefers the cell's value, formatted with the invariant culture. An empty value falls
        /// back to the Formula text, and the result is trimmed; a null cell gives "".
        /// </summary>
        private static string GetSpreadsheetCellText(SpreadsheetGear.IRange cell)
        {
            if (cell == null)
            {
                return "";
            }

            object value = cell.Value;
            string text = value == null
                ? cell.Formula
                : Convert.ToString(value, CultureInfo.InvariantCulture);
            return (text ?? "").Trim();
        }
        /// <summary>
        /// Matching by id comes first. The name is compared only when there is no id or no compound
        /// with that id, using a case-sensitive, culture-aware comparison. Only inspectable
        /// compounds are considered.
        /// </summary>
        private static CompoundData FindAiInspectorCompound(Sample sample, int? compoundId, string compoundName)
        {
            if (sample == null || sample.Data == null)
            {
                return null;
            }

            IEnumerable<CompoundData> candidates = sample.Data.Where(CanInspectAiCompound);
            if (compoundId.HasValue)
            {
                CompoundData byId = candidates.FirstOrDefault(data => data.Compound.Id == compoundId.Value);
                if (byId != null)
                {
                    return byId;
                }
            }

            if (!string.IsNullOrWhiteSpace(compoundName))
            {
                return candidates.FirstOrDefault(data => string.Equals(
                    data.Compound.Name,
                    compoundName,
                    StringComparison.CurrentCulture));
            }

            return null;
        }

        /// <summary>
        /// A compound needs at least 10 series points. Every inspector lookup skips compounds with
        /// fewer.
        /// </summary>
        private static bool CanInspectAiCompound(CompoundData data)
        {
            return data != null
                && data.Compound != null
                && data.SeriesPoints != null
                && data.SeriesPoints.Length >= 10;
        }
        /// <summary>
        /// While a pick is running, a click cancels it and does nothing else. Otherwise config is
        /// reloaded and both pick modes disabled stops with a message. Meta-only runs the metadata
        /// pick. AI pick needs target compounds and at least one unet1d_*.onnx file directly in the
        /// model folder.
        /// </summary>
        private async void Button3_Click(object sender, RoutedEventArgs e)
        {
            if (CancelActiveInteractivePick())
            {
                return;
            }

            AppConfig.Load();

            bool aiPickEnabled = AppConfig.GetAiPickEnabled();
            bool useMetaPick = AppConfig.GetMetaPickEnabled();
            if (!aiPickEnabled && !useMetaPick)
            {
                MessageBox.Show(
                    "AI Pick / Meta Pick is disabled in Config.",
                    "Pick disabled",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // The message key reflects which modes are enabled: both, AI only or Meta only.
            CopilotService.ShowMessage(aiPickEnabled && useMetaPick ? "ai_meta_pick" : aiPickEnabled ? "ai_pick" : "meta_pick", this);
            if (!aiPickEnabled && useMetaPick)
            {
                await RunMetadataPickModeAsync();
                return;
            }

            var selectedCompounds = GetAiTargetCompounds();
            if (selectedCompounds.Count == 0)
            {
                MessageBox.Show(
                    "There are no chromatograms for AI range assignment. Load sample and compound data first.",
                    "AI prediction",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            string modelDirectory;
            try
            {
                // A failure to obtain the model folder stops the pick with a warning before any
                // button state is changed.
                modelDirectory = GetAiModelDirectory();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Could not create the ONNX search folder.\nCheck the ONNX folder in Help > Config.\n\n" + ex.Message,
                    "AI prediction",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // A missing folder is treated the same as a folder with no matching files.
            var modelFiles = Directory.Exists(modelDirectory)
                ? Directory.GetFiles(modelDirectory, "unet1d_*.onnx", SearchOption.TopDirectoryOnly)
                : Array.Empty<string>();
            if (modelFiles.Length == 0)
            {
                MessageBox.Show(
                    "No trained AI ONNX file was found.\nRun AI Train first.\n\nSearch folder: " + modelDirectory,
                    "AI prediction",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // The button is disabled and the taskbar set to indeterminate for the run; the finally
            // block below restores both.
            ButtonAI.IsEnabled = false;
            ButtonAI.Content = useMetaPick ? "AI/Meta..." : "AI...";
            SetTaskbarIndeterminate();
            SetAiStatus((useMetaPick ? "AI/Meta prediction" : "AI prediction")
                + " started. All samples/compounds: " + selectedCompounds.Count.ToString()
                + ", Model files: " + modelFiles.Length.ToString());

            try
            {
                // Progress<string> is created on the UI thread, so status reports from the pick
                // work are posted back to it for SetAiStatus.
                var progress = new Progress<string>(SetAiStatus);
                // The threshold text is read here, on the UI thread, and passed to the prediction
                // delegate as a plain string.
                string intensityThresholdText = GetMainIntensityThresholdText();
                InteractivePickResult result = await RunIsolatedPickWithChangesAsync(
                    selectedCompounds,
                    (working, cancellation) => ApplyOnnxPredictions(
                        working,
                        modelFiles,
                        progress,
                        useMetaPick,
                        intensityThresholdText,
                        cancellation),
                    null);
                int updated = result.Updated;

                SetAiStatus((useMetaPick ? "AI/Meta prediction" : "AI prediction")
                    + " finished. All samples/compounds: " + selectedCompounds.Count.ToString()
                    + ", Models: " + modelFiles.Length.ToString()
                    + ", Updated: " + updated.ToString());
                // The reported changes are synchronised first, then the compound list and chart
                // are refreshed and the summary shown.
                SynchronizeAfterSheetEdit(result.Changes);
                UIManager.Instance.UpdateCompoundListParam();
                UIManager.Instance.UpdateChartSingle();
                MessageBox.Show(
                    (useMetaPick ? "AI predictions or ONNX metadata were applied.\n\n" : "AI predictions were applied.\n\n")
                    + "Target chromatograms: " + selectedCompounds.Count.ToString()
                    + "\nModels: " + modelFiles.Length.ToString()
                    + "\nUpdated: " + updated.ToString(),
                    "AI prediction",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // If the pick host was closed, the error is dropped without any status text or
                // message box.
                if (pickHostClosed)
                {
                    return;
                }

                // Cancellation is reported only in the status line, with no message box.
                if (ex is OperationCanceledException)
                {
                    SetAiStatus("AI/Meta Pick cancelled. Existing analysis data was retained.");
                    return;
                }

                SetAiStatus("AI prediction error: " + ex.Message);
                // An RT correction warning shows just its message as a warning. Any other error
                // shows the full exception text as an error.
                bool retentionTimeWarning = ex is RetentionTimeStandardWarningException;
                MessageBox.Show(
                    retentionTimeWarning ? ex.Message : ex.ToString(),
                    retentionTimeWarning ? "RT correction warning" : "AI prediction error",
                    MessageBoxButtons.OK,
                    retentionTimeWarning ? MessageBoxIcon.Warning : MessageBoxIcon.Error);
            }
            finally
            {
                // This also runs after the early returns in the catch, so the buttons and taskbar
                // are restored on every exit path.
                ClearTaskbarProgress();
                SetAiButtonsEnabled(true);
                RefreshAiButtonAvailability();
            }
        }

        /// <summary>
        /// ButtonAI stays enabled while a pick is active so it can act as the cancel button.
        /// ButtonAITrain stays enabled while a training session exists so the session window can be
        /// reopened.
        /// </summary>
        private void SetAiButtonsEnabled(bool enabled)
        {
            AppConfig.Load();
            if (ButtonAI != null)
            {
                ButtonAI.IsEnabled = activeInteractivePick != null
                    || (enabled && AppConfig.GetAnyPickEnabled());
            }

            if (ButtonAITrain != null)
            {
                ButtonAITrain.IsEnabled = HasActiveTrainingSession
                    || (activeInteractivePick == null
                        && enabled
                        && AppConfig.GetAiTrainMode() != 0);
            }
        }

        /// <summary>
        /// While a pick is active, ButtonAI becomes "Cancel Pick" and training is disabled.
        /// Otherwise both buttons get their enabled state and label from the config flags, and a
        /// running training disables pick.
        /// </summary>
        private void RefreshAiButtonAvailability()
        {
            if (activeInteractivePick != null)
            {
                ButtonAI.IsEnabled = true;
                ButtonAI.Content = "Cancel Pick";
                if (ButtonAITrain != null)
                {
                    ButtonAITrain.IsEnabled = false;
                }
                return;
            }

            AppConfig.Load();
            bool aiPickEnabled = AppConfig.GetAiPickEnabled();
            bool metaPickEnabled = AppConfig.GetMetaPickEnabled();
            int trainMode = AppConfig.GetAiTrainMode();
            if (ButtonAI != null)
            {
                ButtonAI.IsEnabled = !SupportOperationTracker.Shared.HasRunningTraining
                    && (aiPickEnabled || metaPickEnabled);
                // With both AI and Meta pick enabled the label is "AI/Meta Pick"; with neither it
                // is "Pick disabled".
                ButtonAI.Content = aiPickEnabled && metaPickEnabled
                    ? "AI/Meta Pick"
                    : aiPickEnabled ? "AI Pick"
                    : metaPickEnabled ? "Meta Pick"
                    : "Pick disabled";
            }

            if (ButtonAITrain != null)
            {
                ButtonAITrain.IsEnabled = HasActiveTrainingSession
                    || (!SupportOperationTracker.Shared.HasRunningTraining
                        && trainMode != 0);
                // Train mode 2 is labelled "Meta Train" and mode 1 "AI Train". An open session
                // always shows "AI Train", whatever the mode.
                ButtonAITrain.Content = HasActiveTrainingSession ? "AI Train"
                    : trainMode == 2 ? "Meta Train"
                    : trainMode == 1 ? "AI Train"
                    : "Train disabled";
            }

            // The window title is set back to its fixed text on every refresh.
            Title = "Edit Sheet";
        }
        /// <summary>
        /// Button2 is enabled only when auto pick is enabled in the reloaded config.
        /// </summary>
        private void RefreshAutoPickButtonAvailability()
        {
            AppConfig.Load();
            if (Button2 != null)
            {
                Button2.IsEnabled = AppConfig.GetAutoPickEnabled();
            }
        }

        /// <summary>
        /// A reversed configured range is swapped before display. For example, from 12, to 3 and
        /// width 0.5 are shown as "3-12min width 0.5min".
        /// </summary>
        private void RefreshAutoPickRangeDisplay()
        {
            AppConfig.Load();
            if (TextBlockAutoPickRange == null)
            {
                return;
            }

            double autoPickFromMin = AppConfig.GetAutoPickFromMin();
            double autoPickToMin = AppConfig.GetAutoPickToMin();
            if (autoPickFromMin > autoPickToMin)
            {
                double tmp = autoPickFromMin;
                autoPickFromMin = autoPickToMin;
                autoPickToMin = tmp;
            }

            double autoPickWidthMin = AppConfig.GetAutoPickWidthMin();
            TextBlockAutoPickRange.Text = FormatAutoPickNumber(autoPickFromMin) + "-" + FormatAutoPickNumber(autoPickToMin)
                + "min width " + FormatAutoPickNumber(autoPickWidthMin) + "min";
        }

        /// <summary>
        /// "G" with the invariant culture prints the shortest round-trip form with a dot decimal
        /// separator, such as 0.5 as "0.5", on every locale.
        /// </summary>
        private static string FormatAutoPickNumber(double value)
        {
            return value.ToString("G", CultureInfo.InvariantCulture);
        }
    }
}
