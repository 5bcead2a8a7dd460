/*
 * Runs one pass of the live report update and picks the cheapest way to finish it. The first is
 * applying changed cell references when the layout is unchanged. The second is refreshing the
 * display only when the captured data matches the applied report. The third is recalculating the
 * whole report on a background thread from a saved workbook template. Fields shared with the rest
 * of the window hold the pass state: liveReportRunning blocks a second pass, liveReportRevision is
 * captured at the start, and after each await the pass returns if the window closed or a newer
 * edit changed the revision. The nested finally blocks always release the cancellation source,
 * update the controls, clear the running flag and complete liveReportWorkerSettled.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SpreadsheetGear;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Interaction logic for Window4.xaml
    /// </summary>
    public partial class Window4 : System.Windows.Window
    {
        /// <summary>
        /// Returns at once if the window is closed, a pass is already running or nothing is
        /// pending, and in that case liveReportWorkerSettled is left unchanged.
        /// </summary>
        private async Task RunLiveReportLoopAsync()
        {
            if (liveReportClosed || liveReportRunning || !IsLiveReportPending)
                return;

            // Other code can await this task through liveReportWorkerSettled, and asynchronous
            // continuations keep its waiters from running inside TrySetResult at the end of the
            // method.
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            liveReportWorkerSettled = completion;
            liveReportRunning = true;

            // Revision this run belongs to; a newer edit makes the run obsolete.
            var revisionForRun = liveReportRevision;
            Stopwatch captureStopwatch = null;
            CancellationTokenSource reportCanceller = null;

            try
            {
                captureStopwatch = Stopwatch.StartNew();
                // This one timeout token covers capture, calculation and display, and when it
                // expires the OperationCanceledException handler below reports the timeout.
                reportCanceller = new CancellationTokenSource(liveReportTimeout);
                liveReportCancellation = reportCanceller;

                liveReportStage = "Reading current data...";
                // Try the selective capture first; fall back to a full capture.
                var selectiveInput = CaptureSelectiveLiveInput(reportCanceller.Token);
                var input = selectiveInput ?? await CaptureLiveInputAsync(reportCanceller.Token, true);

                if (liveReportClosed || revisionForRun != liveReportRevision)
                    return;

                // Lets the calculation report its progress through the same stage field that is
                // set above.
                input.Progress = stage => liveReportStage = stage;

                reportCanceller.Token.ThrowIfCancellationRequested();
                Trace.WriteLine($"Live report capture ms={captureStopwatch.ElapsedMilliseconds}");
                Trace.WriteLine($"Live reference reuse ready={IsUsingLiveReferences}, same structure={appliedLiveInput != null && input.StructureSignature == appliedLiveInput.StructureSignature}");

                // The && chain awaits ApplyLiveReferenceChangesAsync only when live references are
                // in use, a report has already been applied and the structure signature is
                // unchanged. A false result falls through to the paths below.
                bool referencesApplied =
                    IsUsingLiveReferences &&
                    appliedLiveInput != null &&
                    input.StructureSignature == appliedLiveInput.StructureSignature &&
                    await ApplyLiveReferenceChangesAsync(input);

                if (referencesApplied)
                {
                    reportCanceller.Token.ThrowIfCancellationRequested();
                    if (liveReportClosed || revisionForRun != liveReportRevision)
                        return;

                    FinishLiveSourceChanges();
                    PublishConcentrationJudgements(input);
                    CompleteLiveReport(true);
                    TextBox_update.Text = input.Concentrations.Count == 0
                        ? $"Summary updated by cell references; Calibration skipped (no CC samples) ({captureStopwatch.ElapsedMilliseconds} ms)."
                        : $"Summary / Calibration updated by cell references ({captureStopwatch.ElapsedMilliseconds} ms).";
                    liveReportCompleted?.Invoke();
                    return;
                }

                // A partial capture is replaced by a full one.
                if (input.IsPartial)
                {
                    input = await CaptureLiveInputAsync(
                        reportCanceller.Token,
                        true);
                }

                // appliedLiveSignature is set only at the end of a full recalculation, so this
                // path matches only data that was fully calculated before.
                if (input.Signature == appliedLiveSignature)
                {
                    // Same data as the applied report: only refresh the display.
                    await ApplyLiveSourceColorsAsync(input);
                    reportCanceller.Token.ThrowIfCancellationRequested();

                    if (liveReportClosed || revisionForRun != liveReportRevision)
                        return;

                    appliedLiveInput = input;
                    FinishLiveSourceChanges();
                    PublishConcentrationJudgements(input);

                    CompleteLiveReport(true);

                    TextBox_update.Text = input.Concentrations.Count == 0
                        ? "Summary up to date; Calibration skipped (no CC samples)."
                        : "Summary / Calibration up to date (display only).";
                    liveReportCompleted?.Invoke();
                    return;
                }

                if (liveReportTemplate == null)
                {
                    // Save the current workbook once as the report template.
                    wiz4.GetLock();
                    try
                    {
                        liveReportTemplate = wiz4.ActiveWorkbook.SaveToMemory(FileFormat.OpenXMLWorkbook);
                    }
                    finally
                    {
                        wiz4.ReleaseLock();
                    }
                }

                input.Template = liveReportTemplate;
                // The token only stops the task from starting if it is already cancelled, so the
                // check after the await catches a timeout that happened during the calculation.
                var generatedSheets = await Task.Run(
                    () => CalculateLiveReport(input),
                    reportCanceller.Token);
                reportCanceller.Token.ThrowIfCancellationRequested();
                if (liveReportClosed || revisionForRun != liveReportRevision)
                    return;

                liveReportStage = "Displaying results...";
                // The |= keeps a layout change flagged by an earlier pass. The flag becomes true
                // when no report has been applied yet or the structure signature differs.
                concentrationReportLayoutChanged |=
                    appliedLiveInput == null ||
                    input.StructureSignature != appliedLiveInput.StructureSignature;
                await ApplyLiveReportOutputAsync(
                    generatedSheets,
                    reportCanceller.Token);
                reportCanceller.Token.ThrowIfCancellationRequested();
                if (liveReportClosed || revisionForRun != liveReportRevision)
                    return;

                // The applied state is committed only after the output is shown and the revision
                // is still current, so an outdated pass never overwrites it.
                appliedLiveSignature = input.Signature;
                appliedLiveInput = input;
                labSolDbTransitionRows = input.TransitionRows;
                appliedLiveOutput = generatedSheets.ToDictionary(
                    sheet => sheet.Name);
                IsUsingLiveReferences = input.HasCellReferences;
                appliedLiveWeighting = input.Weighting;
                CommitLiveCalibrationOverrides(input.Overrides);
                LiveReportCalculationCount++;
                lastReportSummaryQuantIndex = input.Quant;
                lastReportSummaryDetectionLimitText =
                    TextBox_update3.Text;

                FinishLiveSourceChanges();
                PublishConcentrationJudgements(input);
                CompleteLiveReport(true);
                TextBox_update.Text = (input.Concentrations.Count == 0
                    ? $"Summary updated; Calibration skipped (no CC samples) ({captureStopwatch.ElapsedMilliseconds} ms)."
                    : $"Summary / Calibration updated ({captureStopwatch.ElapsedMilliseconds} ms).")
                    + (input.CalibrationSelectionReset
                        ? " Standards changed: point selection was reset. Review Calibration Curve."
                        : "");
                liveReportCompleted?.Invoke();
            }
            catch (OperationCanceledException)
            {
                // The timeout message is shown only if the window is open, the revision is current
                // and work is still pending. An outdated or closed pass ends quietly.
                if (!liveReportClosed && revisionForRun == liveReportRevision && IsLiveReportPending)
                    CancelLiveReport("Report update timed out. Click Resume to retry.", true);
            }
            catch (Exception ex)
            {
                // Any other failure clears the changed judgements, records the error and completes
                // the report as failed, but only for the current revision.
                if (!liveReportClosed && revisionForRun == liveReportRevision)
                {
                    InvalidateChangedConcentrationJudgements(null);
                    LiveReportError = "Automatic report update failed: " + ex.Message;
                    CompleteLiveReport(false);
                    TextBox_update.Text = LiveReportError;
                    liveReportCompleted?.Invoke();
                }
            }
            finally
            {
                try
                {
                    FlushClearedConcentrationReportAppearance();
                }
                finally
                {
                    try
                    {
                        // The shared field is cleared only if it still holds this pass's source,
                        // so a source set by other code is left alone.
                        if (ReferenceEquals(liveReportCancellation, reportCanceller))
                            liveReportCancellation = null;
                        reportCanceller?.Dispose();
                    }
                    finally
                    {
                        try
                        {
                            // Restarts the timer when edits are still pending, so they get another
                            // pass.
                            if (!liveReportClosed && IsLiveReportPending)
                                liveReportTimer.Start();

                            UpdateLiveReportControls();
                        }
                        finally
                        {
                            // These run last in the innermost finally, so the running flag and the
                            // completion are released even if earlier cleanup throws.
                            liveReportRunning = false;
                            completion.TrySetResult(true);
                        }
                    }
                }
            }
        }
    }
}
