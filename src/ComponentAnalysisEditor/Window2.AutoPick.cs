/*
 * Runs peak picking for the edit window and keeps the spreadsheet and the analysis data in step.
 * RunAutoPickAsync reads each chromatogram's inputs from the sheet while holding the sheet lock,
 * then passes them to RunIsolatedPickWithChangesAsync. That method snapshots the targets and runs
 * ApplyInteractiveAutoPick on a worker thread against the snapshot. It checks the sheet again
 * afterwards and commits only through the snapshot's TryApply. The fields activeInteractivePick,
 * ownedInteractivePick and pickHostClosed coordinate cancellation, window closing and overlapping
 * requests. The retention-time helpers build search windows from model metadata and use them to
 * mask AI probability and signal arrays.
 */
using SpreadsheetGear;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ComponentAnalysisEditor
{
    public partial class Window2 : Window
    {
        /// <summary>
        /// Records one compound row of one sample into the cell dictionary, keyed by sheet, row and
        /// column. A later capture with the same key replaces an earlier one. The row is dataIndex
        /// + 1. On the detail sheets, column 0 holds the id and column 1 holds the name. Sample
        /// columns start at sampleIndex + 2 on the text sheets and at sampleIndex + 3 on the value
        /// sheets. On "Compound name", the sample column is sampleIndex + 1.
        /// </summary>
        private static void CaptureEditModelRow(
            Dictionary<Tuple<string, int, int>, EditModelCell> cells,
            List<Sample> ordered,
            int sampleIndex,
            int dataIndex)
        {
            CompoundData data = ordered[sampleIndex].Data[dataIndex];
            // A null entry or an entry without a compound captures nothing, so that row keeps
            // whatever other samples wrote.
            if (data?.Compound == null)
            {
                return;
            }
            Action<string, int, int, object, bool, bool, string, SpreadsheetGear.Color?> capture =
                (sheet, rowIndex, column, value, formula, literal, judgment, color) =>
                {
                    cells[Tuple.Create(sheet, rowIndex, column)] = new EditModelCell
                    {
                        Value = value,
                        Formula = formula,
                        Literal = literal,
                        Judgment = judgment,
                        Color = color
                    };
                };
            string[] textSheets = { "comment", "comment2", "Status" };
            string[] valueSheets = { "Range Start - End", "ISTD", "Calibration", "Area_value", "Intensity_threshold", "IsChecked", "Alignment" };
            int row = dataIndex + 1;
            string compoundId = Convert.ToString(data.Compound.Id);
            // For the first sample this compares the name with the compound id. For later samples
            // it uses the name at the same row of the previous sample, or null when that sample
            // has fewer rows.
            string previousName = sampleIndex == 0
                ? compoundId
                : dataIndex < ordered[sampleIndex - 1].Data.Count
                    ? ordered[sampleIndex - 1].Data[dataIndex]?.Compound?.Name
                    : null;
            capture("Compound name", row, 0, compoundId, true, false, null, null);
            // The cell is tinted (220,255,255) when the name matches previousName and is white
            // otherwise, so a change of compound between adjacent samples shows up.
            capture("Compound name", row, sampleIndex + 1, data.Compound.Name, true, false, null,
                data.Compound.Name == previousName
                    ? SpreadsheetGear.Color.FromArgb(220, 255, 255)
                    : SpreadsheetGear.Color.FromArgb(255, 255, 255));
            // All ten sheets get the id and the name. Only the seven value sheets also get the
            // comment in column 2.
            foreach (string sheetName in textSheets.Concat(valueSheets))
            {
                capture(sheetName, row, 0, compoundId, true, false, null, null);
                capture(sheetName, row, 1, data.Compound.Name, true, false, null, null);
                if (valueSheets.Contains(sheetName))
                {
                    capture(sheetName, row, 2, data.Comment, false, true, null, null);
                }
            }
            // Example: sampleIndex 1 writes the text sheets at column 3 and the value sheets
            // (below) at column 4. This matches ReadAutoPickSheetInput, which reads the comment
            // sheets one column to the left of the value sheets.
            capture("comment", row, sampleIndex + 2, data.Comment, false, true, null, null);
            capture("comment2", row, sampleIndex + 2, data.Comment2, false, true, null, null);
            capture("Status", row, sampleIndex + 2, data.Status, false, true, null, null);
            // The Range cell also carries the worst judgment state, so it can be marked
            // independently of its value.
            capture("Range Start - End", row, sampleIndex + 3, FormatAreaRanges(data, 3), true, false, GetWorstJaState(data), null);
            capture("ISTD", row, sampleIndex + 3, data.ISTD, true, false, null, null);
            capture("Calibration", row, sampleIndex + 3, data.Calib, true, false, null, null);
            capture("Area_value", row, sampleIndex + 3, FormatAreaStrings(data, area => area.Area_value), true, false, null, null);
            capture("Intensity_threshold", row, sampleIndex + 3, FormatAreaStrings(data, area => area.Intensity_threshold), true, false, null, null);
            // These two are captured as neither formula nor literal text.
            capture("IsChecked", row, sampleIndex + 3, data.IsChecked, false, false, null, null);
            capture("Alignment", row, sampleIndex + 3, data.Alignment, false, false, null, null);
        }

        /// <summary>
        /// activeInteractivePick is static, so this reports a pick started by any instance of the
        /// window.
        /// </summary>
        internal static bool IsInteractivePickInProgress => activeInteractivePick != null;

        private void InitializePickCoordination()
        {
            // Once the window closes, every later pickHostClosed check in a running pick throws a
            // cancellation, so no result is committed or shown on a closed window.
            Closed += (sender, args) =>
            {
                pickHostClosed = true;
                ownedInteractivePick?.Cancel();
            };
        }

        /// <summary>
        /// Returns true when a pick was running and cancellation was requested. Callers use this so
        /// the same button starts a pick or cancels it. The running pick clears its own fields in
        /// its finally block.
        /// </summary>
        private bool CancelActiveInteractivePick()
        {
            if (activeInteractivePick == null)
            {
                return false;
            }
            activeInteractivePick.Cancel();
            SetAiStatus("Cancelling Pick. Existing analysis data is retained.");
            return true;
        }

        private Task<int> RunIsolatedPickAsync(List<CompoundData> targets, Func<List<CompoundData>, CancellationToken, int> calculate)
        {
            // Same as the validating variant, with no sheet validation.
            return RunIsolatedPickWithValidationAsync(targets, calculate, null);
        }

        private async Task<int> RunIsolatedPickWithValidationAsync(List<CompoundData> targets, Func<List<CompoundData>, CancellationToken, int> calculate, Action validateInput)
        {
            // Keeps only the updated count and drops the change list.
            return (await RunIsolatedPickWithChangesAsync(targets, calculate, validateInput)).Updated;
        }

        /// <summary>
        /// Only one pick may run at a time, and never during training; otherwise this throws. The
        /// order of steps is: check cancellation, validate, snapshot, run calculate on the thread
        /// pool, check cancellation again, validate again, then TryApply. Every exit before
        /// TryApply leaves DataManager's samples unmodified by this call.
        /// </summary>
        private async Task<InteractivePickResult> RunIsolatedPickWithChangesAsync(List<CompoundData> targets, Func<List<CompoundData>, CancellationToken, int> calculate, Action validateInput = null)
        {
            if (activeInteractivePick != null || SupportOperationTracker.Shared.HasRunningTraining)
            {
                throw new InvalidOperationException("Another Pick is still stopping. Wait for it to finish.");
            }
            var cancellation = new CancellationTokenSource();
            // Both fields point at the same source. The finally block clears each one only if it
            // still refers to this source, so it never clears a source that belongs to a newer
            // pick.
            activeInteractivePick = ownedInteractivePick = cancellation;
            SupportOperationJob trackedPick = null;
            try
            {
                // ButtonAI stays enabled while the pick runs so it can act as the cancel button.
                // Training is disabled meanwhile.
                ButtonAI.IsEnabled = true;
                ButtonAI.Content = "Cancel Pick";
                if (ButtonAITrain != null)
                {
                    ButtonAITrain.IsEnabled = false;
                }
                cancellation.Token.ThrowIfCancellationRequested();
                if (pickHostClosed)
                {
                    throw new OperationCanceledException(cancellation.Token);
                }
                // Validating before the snapshot lets a stale sheet fail before any calculation is
                // spent.
                validateInput?.Invoke();
                AnalysisBatchSnapshot snapshot = new AnalysisBatchSnapshot(
                    DataManager.Instance.Samples,
                    targets);
                if (validateInput != null)
                {
                    // Returns control to the caller once before the calculation. The checks that
                    // follow catch a cancel or window close that happened in between.
                    await Task.Yield();
                }
                cancellation.Token.ThrowIfCancellationRequested();
                if (pickHostClosed)
                {
                    throw new OperationCanceledException(cancellation.Token);
                }
                // Tracking starts only here. Cancels or errors raised earlier leave trackedPick
                // null, and the catch blocks then report nothing.
                trackedPick = SupportOperationTracker.Shared.Start("gui_peak_pick");
                trackedPick.Report($"Peak calculation started. Captured chromatograms: {snapshot.Targets.Count}.");
                // The calculation works on snapshot.Targets, not the live data. Passing the token
                // to Task.Run only stops the task from starting if cancellation was already
                // requested.
                int updated = await Task.Run(
                    () => calculate(snapshot.Targets, cancellation.Token),
                    cancellation.Token);
                cancellation.Token.ThrowIfCancellationRequested();
                if (pickHostClosed)
                {
                    throw new OperationCanceledException(cancellation.Token);
                }
                // Validating a second time catches sheet edits made while the worker was running.
                // A throw here prevents the commit.
                validateInput?.Invoke();
                // A failed commit becomes an InvalidOperationException, which the general catch
                // below reports as Fail.
                if (!snapshot.TryApply(DataManager.Instance.Samples, out string message, out var changes))
                {
                    throw new InvalidOperationException(message);
                }
                trackedPick.Complete($"Peak calculation finished and analysis results were committed. Updated chromatograms: {updated}. Subsequent display refresh is handled by the invoking screen.");
                return new InteractivePickResult { Updated = updated, Changes = changes };
            }
            catch (OperationCanceledException)
            {
                // This catch comes before the general one, so cancellation is recorded as Cancel
                // rather than Fail. The exception is rethrown to the caller either way.
                trackedPick?.Cancel("Peak calculation was cancelled before committing its snapshot. Existing analysis results were retained.");
                throw;
            }
            catch (Exception exception)
            {
                trackedPick?.Fail("Peak calculation was not committed: " + exception.Message);
                throw;
            }
            finally
            {
                if (ReferenceEquals(activeInteractivePick, cancellation))
                {
                    activeInteractivePick = null;
                }
                if (ReferenceEquals(ownedInteractivePick, cancellation))
                {
                    ownedInteractivePick = null;
                }
                // The fields are cleared before disposal, so a later Cancel through them finds
                // null instead of a disposed source.
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// Reads one chromatogram's sheet inputs at the given row and column. The comment sheets
        /// are read one column to the left. ISTD and Calibration are read as formulas rather than
        /// displayed text. double.Parse throws on alignment text that is not numeric, and AutoPick
        /// reports that as an error.
        /// </summary>
        private AutoPickSheetInput ReadAutoPickSheetInput(
            IWorkbook workbook,
            int row,
            int column)
        {
            string alignmentText = workbook.Worksheets["Alignment"].Cells[row, column].Text;
            return new AutoPickSheetInput
            {
                Row = row,
                Column = column,
                Range = workbook.Worksheets["Range Start - End"].Cells[row, column].Text,
                AlignmentText = alignmentText,
                Alignment = double.Parse(alignmentText),
                Comment = ReadCellValueText(workbook.Worksheets["comment"].Cells[row, column - 1]),
                Comment2 = workbook.Worksheets["comment2"].Cells[row, column - 1].Text,
                Istd = workbook.Worksheets["ISTD"].Cells[row, column].Formula,
                Calibration = workbook.Worksheets["Calibration"].Cells[row, column].Formula
            };
        }

        private void ValidateAutoPickSheetInput(
            IWorkbook workbook,
            List<AutoPickSheetInput> inputs)
        {
            // Validation fails at once if a different workbook has become active.
            if (!ReferenceEquals(wiz2.ActiveWorkbook, workbook))
            {
                throw new InvalidOperationException("The Edit Sheet changed while AutoPick was running. No result was applied.");
            }
            // Under the sheet lock, every recorded input is read again and compared field by
            // field. The parsed Alignment is covered by comparing AlignmentText. Any difference
            // aborts before the commit.
            wiz2.GetLock();
            try
            {
                foreach (AutoPickSheetInput input in inputs)
                {
                    AutoPickSheetInput current = ReadAutoPickSheetInput(
                        workbook,
                        input.Row,
                        input.Column);
                    if (input.Range != current.Range
                        || input.AlignmentText != current.AlignmentText
                        || input.Comment != current.Comment
                        || input.Comment2 != current.Comment2
                        || input.Istd != current.Istd
                        || input.Calibration != current.Calibration)
                    {
                        throw new InvalidOperationException(
                            "The Edit Sheet changed while AutoPick was running. No result was applied. Run AutoPick again.");
                    }
                }
            }
            finally
            {
                wiz2.ReleaseLock();
            }
        }
 
        private async Task RunAutoPickAsync()
        {
            // Pressing the button while a pick is running cancels that pick instead of starting
            // another.
            if (CancelActiveInteractivePick())
            {
                return;
            }
            AppConfig.Load();
            if (!AppConfig.GetAutoPickEnabled())
            {
                MessageBox.Show("Auto pick is disabled in Config.", "Auto pick disabled");
                return;
            }
            RefreshAutoPickRangeDisplay();
            // Min and Max order the configured bounds, so a reversed config still gives from <=
            // to. For example, 5 and 2 give from 2 and to 5.
            double from = Math.Min(AppConfig.GetAutoPickFromMin(), AppConfig.GetAutoPickToMin());
            double to = Math.Max(AppConfig.GetAutoPickFromMin(), AppConfig.GetAutoPickToMin());
            double width = AppConfig.GetAutoPickWidthMin();
            MessageBoxResult result = MessageBox.Show(
                "Once AutoPick, you cannot go back.",
                "AutoPick",
                MessageBoxButton.OKCancel);
            if (result != MessageBoxResult.OK)
            {
                return;
            }
            bool reportProgress = true;
            bool sheetEnabled = wiz2.IsEnabled;
            try
            {
                // Pending edits are committed first so the sheet read below sees values that are
                // still being typed.
                CommitPendingSpreadsheetEdit();
                IWorkbook workbook = wiz2.ActiveWorkbook;
                List<CompoundData> targets = new List<CompoundData>();
                List<AutoPickSheetInput> inputs = new List<AutoPickSheetInput>();
                wiz2.GetLock();
                try
                {
                    // Samples are visited by name, and each one gets the next sheet column
                    // starting at 3. For example, data[0] of the second sample reads row 1, column
                    // 4. targets and inputs grow together, so index i in both refers to the same
                    // chromatogram, which ApplyInteractiveAutoPick requires.
                    int column = 3;
                    foreach (Sample sample in DataManager.Instance.Samples.OrderBy(sample => sample.Name))
                    {
                        for (int row = 0; row < sample.Data.Count; row++)
                        {
                            targets.Add(sample.Data[row]);
                            inputs.Add(ReadAutoPickSheetInput(workbook, row + 1, column));
                        }
                        column++;
                    }
                }
                finally
                {
                    wiz2.ReleaseLock();
                }
                // Returning here still runs the finally block, which restores the buttons and the
                // sheet state.
                if (targets.Count == 0)
                {
                    SetAiStatus("There are no chromatograms for AutoPick.");
                    return;
                }
                // Edits are blocked during the run. The second validation still catches any change
                // that gets through.
                wiz2.IsEnabled = false;
                Button2.Content = "Cancel Pick";
                SetTaskbarIndeterminate();
                SetAiStatus("AutoPick started. Chromatograms: " + targets.Count);
                // The Progress is created on the UI thread, so reports are posted back to it.
                // reportProgress suppresses reports that arrive after the run has finished.
                var progress = new Progress<string>(message =>
                {
                    if (reportProgress && !pickHostClosed)
                        SetAiStatus(message);
                });
                // The validation closure compares the sheet against the inputs read above, both
                // before and after the worker runs.
                var interactivePick = await RunIsolatedPickWithChangesAsync(
                    targets,
                    (working, token) => ApplyInteractiveAutoPick(
                        working,
                        inputs,
                        from,
                        to,
                        width,
                        progress,
                        token),
                    () => ValidateAutoPickSheetInput(workbook, inputs));
                reportProgress = false;
                int updated = interactivePick.Updated;
                TextboxUpdate.Text = "AutoPick " + DateTime.Now;
                // Only the cells named in the commit's change list are synchronized.
                SynchronizeAfterSheetEdit(interactivePick.Changes);
                UIManager.Instance.UpdateCompoundListParam();
                UIManager.Instance.UpdateChartSingle();
                SetAiStatus("AutoPick finished. Updated: " + updated);
            }
            catch (OperationCanceledException)
            {
                // After the window has closed, cancellation and errors pass silently.
                if (!pickHostClosed)
                {
                    SetAiStatus("AutoPick cancelled. Existing analysis data was retained.");
                }
            }
            catch (Exception ex)
            {
                if (!pickHostClosed)
                {
                    SetAiStatus("AutoPick error: " + ex.Message);
                    MessageBox.Show(ex.Message, "AutoPick error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            finally
            {
                reportProgress = false;
                // The taskbar is cleared only while an Application instance exists.
                if (System.Windows.Application.Current != null)
                {
                    ClearTaskbarProgress();
                }
                if (!pickHostClosed)
                {
                    // Restores the sheet's enabled state as it was before the run, rather than
                    // forcing it on.
                    wiz2.IsEnabled = sheetEnabled;
                    Button2.Content = "AutoPick";
                    RefreshAutoPickButtonAvailability();
                    SetAiButtonsEnabled(true);
                    RefreshAiButtonAvailability();
                }
            }
        }

        /// <summary>
        /// Runs on a worker thread over snapshot data. working[i] is paired with inputs[i], so the
        /// two lists must have the same count. Items are grouped by OwnerSample, and a null owner
        /// forms its own group. Each group goes through three passes: apply alignment and reset
        /// windows, calculate the peaks, then copy sheet text back and re-judge. The return value
        /// is the number of targets, not the number that changed.
        /// </summary>
        internal static int ApplyInteractiveAutoPick(
            List<CompoundData> working,
            List<AutoPickSheetInput> inputs,
            double from,
            double to,
            double width,
            IProgress<string> progress,
            CancellationToken token)
        {
            if (working == null || inputs == null || working.Count != inputs.Count)
            {
                throw new ArgumentException("AutoPick inputs do not match the chromatograms.");
            }
            token.ThrowIfCancellationRequested();
            Stopwatch stopwatch = Stopwatch.StartNew();
            int updated = 0;
            foreach (var bySample in working.Select((data, index) => new { Data = data, Input = inputs[index] }).GroupBy(item => item.Data.OwnerSample))
            {
                foreach (var item in bySample)
                {
                    token.ThrowIfCancellationRequested();
                    item.Data.Alignment = item.Input.Alignment;
                    // A range whose second "_" part is "0" gets the configured search window. For
                    // example, "3.2_0" matches, while "0_5" and "_0" do not. Only the second part
                    // is checked, so "1_0_2" also matches.
                    if (item.Input.Range.IndexOf('_') > 0 && item.Input.Range.Split('_')[1].Trim() == "0")
                    {
                        item.Data.TimeFrom = from;
                        item.Data.TimeTo = to;
                    }
                }
                Sample ownerSample = bySample.Key;
                // Pairing looks at all of the owner sample's data, not only the targets. Without
                // an owner, it falls back to the group's items.
                List<CompoundData> sampleData = ownerSample?.Data
                    ?? bySample.Select(item => item.Data).ToList();
                // Comment base names of positive-mode compounds, compared without regard to case.
                HashSet<string> pairedCompounds = new HashSet<string>(
                    sampleData
                        .Where(data => NormalizeMsMode(data.Compound?.Mass_type)
                            == TransitionSettings.MsModeValuePositive)
                        .Select(TransitionSettings.CommentBaseName),
                    StringComparer.OrdinalIgnoreCase);
                // The first row of each base name in this group replaces the transition area.
                // Later rows with that name replace it only under the apex policy and only if the
                // name is in the positive set.
                HashSet<string> claimedTransitions = new HashSet<string>(
                    StringComparer.OrdinalIgnoreCase);
                bool policyUsesApex = PeakJudgementSettings.Current.UsesApexComparison;
                // The scope covers the whole second pass and is disposed when that loop ends.
                using (PeakJudgementCalculationScope.BeginStableGroups(
                    new[] { ownerSample }))
                foreach (var item in bySample)
                {
                    token.ThrowIfCancellationRequested();
                    CompoundData data = item.Data;
                    data.Baseline = data.CalculateBaseline(data.TimeFrom, data.TimeTo, data.Area_value);
                    // A threshold that is not numeric throws here, and the snapshot is then not
                    // committed.
                    double threshold = double.Parse(data.Intensity_threshold);
                    double[] result = CalculateAutoPickRange(data, threshold);
                    // A window still equal to the configured from/to is recentred on the found
                    // apex and calculated again. For example, an apex of 4.0 and a width of 0.5
                    // give 3.75 to 4.25. An apex of 0 means the threshold failed, and the window
                    // then collapses to 0 to 0.
                    if (data.TimeFrom == from && data.TimeTo == to)
                    {
                        data.TimeFrom = result[0] == 0 ? 0 : result[0] - (width / 2.0);
                        data.TimeTo = result[0] == 0 ? 0 : result[0] + (width / 2.0);
                        data.Baseline = data.CalculateBaseline(data.TimeFrom, data.TimeTo, data.Area_value);
                        result = CalculateAutoPickRange(data, threshold);
                    }
                    // Result slots as used here: 0 RT, 1 raw height, 2 integral, 3 RT start, 5 RT
                    // end, 7 peak width.
                    data.RT_From = result[3];
                    data.RT_To = result[5];
                    data.Peak_Width = result[7];
                    data.RT = result[0];
                    data.Maxvalue = CompoundData.CalculateHeightValue(result[1], data.Baseline);
                    data.Integral = result[2];
                    ApplyAreaYValues(data, result);
                    // The baseline is recomputed after ApplyAreaYValues, so it reflects the new
                    // area values.
                    data.Baseline = data.CalculateBaseline(data.TimeFrom, data.TimeTo, data.Area_value);
                    data.UpdateJaFromCurrentValues();
                    string pairKey = TransitionSettings.CommentBaseName(data);
                    bool replaceTransitionArea = claimedTransitions.Add(pairKey)
                        || (policyUsesApex && pairedCompounds.Contains(pairKey));
                    data.ReplaceAreasWithCurrentResult(replaceTransitionArea);
                    updated++;
                    // Progress is reported at most about every 100 ms, plus once after the last
                    // item. updated counts across all groups, so it reaches working.Count on the
                    // final item.
                    if (stopwatch.ElapsedMilliseconds >= 100 || updated == working.Count)
                    {
                        progress?.Report("AutoPick: " + updated + "/" + working.Count);
                        stopwatch.Restart();
                    }
                }
                token.ThrowIfCancellationRequested();
                foreach (var item in bySample)
                {
                    // Comments, ISTD and calibration come from the sheet values that were read
                    // before the run, and they are written after the peaks.
                    item.Data.Comment = item.Input.Comment;
                    item.Data.Comment2 = item.Input.Comment2;
                    item.Data.ISTD = item.Input.Istd;
                    item.Data.Calib = item.Input.Calibration;
                }
                // With an owner, the whole sample is re-judged under the current settings.
                // Otherwise each item is re-judged on its own.
                if (ownerSample != null)
                {
                    ownerSample.ReevaluatePeakJudgements(
                        PeakJudgementSettings.Current);
                }
                else
                {
                    foreach (var item in bySample)
                    {
                        item.Data.ReevaluatePeakJudgements();
                    }
                }
            }
            token.ThrowIfCancellationRequested();
            return working.Count;
        }

        private static string NormalizeMsMode(string value)
        {
            // Null becomes an empty string. "+", "pos", "positive" and "p" map to the positive
            // constant, in any case and with surrounding spaces trimmed. Any other value comes
            // back trimmed and lowercased.
            string text = (value ?? "").Trim().ToLowerInvariant();
            if (text == "+" || text == "pos" || text == "positive" || text == "p") return TransitionSettings.MsModeValuePositive;
            return text;
        }

        private static double[] CalculateAutoPickRange(
            CompoundData data,
            double threshold)
        {
            // The result has eleven slots and stays all zeros when the threshold check fails. The
            // RT in slot 0 is then 0, which AutoPick treats as "no peak".
            double[] result = new double[11];
            if (data.PassesIntensityThreshold(
                data.TimeFrom,
                data.TimeTo,
                threshold,
                data.Baseline))
            {
                data.CalculateAll(
                    data.TimeFrom,
                    data.TimeTo,
                    CompoundData.GetAreaCalculationThreshold(
                        data.Area_value,
                        data.Baseline),
                    result,
                    data.Area_value,
                    data.Baseline);
            }
            return result;
        }

        private static RetentionTimeCorrectionContext CreateRetentionTimeCorrection(
            IEnumerable<CompoundData> targets,
            IProgress<string> progress,
            CancellationToken token)
        {
            return RetentionTimeCorrection.Build(
                targets,
                AppConfig.GetRetentionTimeCorrectionOptions(),
                progress,
                token);
        }

        private static bool CanApplyRetentionTimeCorrection(
            CompoundData data,
            RetentionTimeCorrectionContext context,
            IProgress<string> progress,
            out double shift)
        {
            shift = 0;
            // When correction is disabled this returns true with a shift of 0. When correction is
            // enabled but has no shift, it reports a skip and returns false.
            if (!context.Enabled || context.TryGetShift(data, out shift))
            {
                return true;
            }
            progress?.Report(
                $"RT correction: skipped compound={data.Compound?.Name}, sample={data.OwnerSample?.Name}; no reliable internal standard. Existing peaks retained.");
            return false;
        }

        private static double GetTrainingReferenceShift(
            CompoundData data,
            RetentionTimeCorrectionContext correction)
        {
            // Disabled correction means no shift. A missing shift while correction is enabled
            // throws rather than saving an uncorrected reference.
            if (!correction.Enabled)
            {
                return 0;
            }
            if (correction.TryGetShift(data, out double shift))
            {
                return shift;
            }
            throw new InvalidOperationException(
                $"Cannot save reference RT for {data?.Compound?.Name}: no reliable RT standard from the XIC sheet in this sample. Existing models were retained.");
        }

        internal static List<Tuple<double, double>> GetRetentionTimeSearchWindows(
            IReadOnlyDictionary<string, string> metadata,
            double shift,
            double tolerance)
        {
            // Stored "train_rt_windows" JSON takes priority: it must hold 1 to 20 finite [start,
            // end] pairs with end > start, or this throws. Without it, windows come from
            // "Range_Start_End" minus the reference alignment plus shift. Start/End are used only
            // if that yields nothing. The result can be empty, which differs from null.
            var result = new List<Tuple<double, double>>();
            if (metadata != null
                && metadata.TryGetValue("train_rt_windows", out string rawWindows)
                && !string.IsNullOrWhiteSpace(rawWindows))
            {
                double[][] stored;
                try
                {
                    stored = new JavaScriptSerializer().Deserialize<double[][]>(rawWindows);
                }
                catch (Exception exception)
                {
                    throw new InvalidDataException(
                        "Invalid learned retention-time metadata.",
                        exception);
                }
                if (stored == null || stored.Length == 0 || stored.Length > 20)
                {
                    throw new InvalidDataException("Invalid learned retention-time window count.");
                }
                foreach (double[] item in stored)
                {
                    if (item == null
                        || item.Length != 2
                        || !IsFinite(item[0])
                        || !IsFinite(item[1])
                        || item[1] <= item[0])
                    {
                        throw new InvalidDataException("Invalid learned retention-time window.");
                    }
                    result.Add(Tuple.Create(item[0], item[1]));
                }
            }
            else
            {
                double sourceAlignment = GetRetentionTimeReferenceAlignment(metadata)
                    + GetRetentionTimeReferenceShift(metadata);
                if (TryGetOnnxTextMetadata(metadata, "Range_Start_End", out string rangeText))
                {
                    result.AddRange(ParseAreaRanges(rangeText)
                        .Select(range => Tuple.Create(
                            range.Item1 - sourceAlignment,
                            range.Item2 - sourceAlignment)));
                }
                if (result.Count == 0
                    && TryGetOnnxTextMetadata(metadata, "Start", out string startText)
                    && TryGetOnnxTextMetadata(metadata, "End", out string endText)
                    && TryParseDoubleFlexible(startText, out double start)
                    && TryParseDoubleFlexible(endText, out double end)
                    && end > start)
                {
                    result.Add(Tuple.Create(start - sourceAlignment, end - sourceAlignment));
                }
            }
            // Shift and tolerance are checked only after the windows, so metadata errors are
            // reported first.
            if (!IsFinite(shift) || !IsFinite(tolerance) || tolerance < 0)
            {
                throw new InvalidDataException("Invalid retention-time correction or tolerance.");
            }
            // Each window is moved by shift and widened by tolerance, with the start clamped at 0,
            // and empty windows are dropped. For example, [2.0, 3.0] with shift 0.1 and tolerance
            // 0.2 becomes [1.9, 3.3].
            return result
                .Select(range => Tuple.Create(
                    Math.Max(0, range.Item1 + shift - tolerance),
                    range.Item2 + shift + tolerance))
                .Where(range => range.Item2 > range.Item1)
                .ToList();
        }

        private static double GetRetentionTimeReferenceAlignment(
            IReadOnlyDictionary<string, string> metadata)
        {
            // A missing, unparsable or non-finite alignment falls back to 0.
            if (!TryGetOnnxTextMetadata(metadata, "RT_Reference_Alignment", out string text)
                || !TryParseDoubleFlexible(text, out double alignment) || !IsFinite(alignment))
            {
                return 0;
            }
            return alignment;
        }

        private static double GetRetentionTimeReferenceShift(
            IReadOnlyDictionary<string, string> metadata)
        {
            if (!TryGetOnnxTextMetadata(metadata, "RT_Reference_Shift", out string text))
            {
                return 0;
            }
            // Unlike the alignment, a shift that is present must parse, be finite and lie within
            // ±60, or this throws. Only a missing value gives 0.
            if (!TryParseDoubleFlexible(text, out double shift)
                || !IsFinite(shift) || Math.Abs(shift) > 60)
            {
                throw new InvalidDataException(
                    "Invalid source retention-time correction metadata.");
            }
            return shift;
        }

        internal static bool ApplyRetentionTimeProbabilityGate(
            float[] probability,
            float[] signal,
            double[] times,
            List<Tuple<double, double>> windows)
        {
            // A null window list disables gating. An empty list instead zeroes every point and
            // returns false.
            if (windows == null)
            {
                return true;
            }
            if (probability == null || signal == null || times == null
                || probability.Length != times.Length || signal.Length != times.Length)
            {
                throw new InvalidDataException(
                    "AI output length does not match the retention-time grid.");
            }
            bool found = false;
            // Points outside every window are zeroed in both arrays in place. The method returns
            // true only if some point inside a window keeps both probability and signal positive.
            for (int index = 0; index < times.Length; index++)
            {
                if (!windows.Any(window => times[index] >= window.Item1
                    && times[index] <= window.Item2))
                {
                    probability[index] = 0;
                    signal[index] = 0;
                }
                else if (probability[index] > 0 && signal[index] > 0)
                {
                    found = true;
                }
            }
            return found;
        }

        private static bool InRetentionTimeSearchWindow(
            AiPredictionRange range,
            List<Tuple<double, double>> windows)
        {
            if (windows == null)
            {
                return true;
            }
            // Only the centre is tested. For example, a range of 2.0 to 3.0 is accepted if 2.5
            // lies in any window.
            double center = (range.TimeFrom + range.TimeTo) * 0.5;
            return windows.Any(window => center >= window.Item1 && center <= window.Item2);
        }

        private static string CorrectMetadataRangeText(
            CompoundData data,
            IReadOnlyDictionary<string, string> metadata,
            string rangeText,
            double shift)
        {
            // For example, shift 0.1, alignment 0.5, reference alignment 0.2 and reference shift 0
            // give an offset of 0.4, so a stored range of 2 to 3 becomes 2.4 to 3.4.
            double offset = shift
                + data.Alignment
                - GetRetentionTimeReferenceAlignment(metadata)
                - GetRetentionTimeReferenceShift(metadata);
            return string.Join("; ", ParseAreaRanges(rangeText)
                .Select(range => FormatDouble(range.Item1 + offset, 9)
                    + " _ " + FormatDouble(range.Item2 + offset, 9)));
        }
    }
}
