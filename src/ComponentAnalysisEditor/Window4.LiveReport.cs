/*
 * Builds the Calibration worksheet from the Area sheet and the sheet named by
 * DefaultWorksheetName, and drives the live Summary / Calibration report. The calibration builder
 * copies each compound's row and per-sample responses, writes regression formulas, moves columns
 * marked "X" to a block right of the statistics, adds back-calculated "_calc" columns, and colours
 * the quality cells. On the live side, UI changes and sample metadata changes call
 * RequestLiveReportSynchronization. That call bumps the revision, cancels the running calculation
 * and restarts a 120 ms timer whose tick runs RunLiveReportLoopAsync, while a 500 ms timer shows
 * progress and cancels on timeout. Pending, paused and closed flags set the button states, and
 * liveReportSettled lets callers such as Stats and the Demonstration Summary save await the
 * result.
 */
using MCAT.Automation;
using SpreadsheetGear;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;


namespace ComponentAnalysisEditor
{

    /// <summary>
    /// Window4.xaml の相互作用ロジック
    /// </summary>
    public partial class Window4 : Window
    {
        /// <summary>
        /// Sheet layout: row 0 holds headers, row 1 holds concentrations, and compound rows start
        /// at row 2 (summary row r goes to row r+1). Columns 0–3 hold name, comment and summary
        /// columns 7 and 8. Sample columns start at 5 (4+i), and the statistics sit at c2+6..c2+12.
        /// The regressions use columns 6..c2+3, with row 1 as x and the compound row as y. Every
        /// loop checks the token, so a cancel can stop the build partway and leave the sheet partly
        /// built.
        /// </summary>
        private static void CalculateReportCalibrationCoreLegacy(IWorkbook workbook, int interceptIndex, double minmin, CalibrationWeightingMode weightingMode, Dictionary<string, double> concentrations = null, CancellationToken cancellationToken = default(CancellationToken))
        
        {
            var timer = System.Diagnostics.Stopwatch.StartNew();
            var rArea = workbook.Worksheets["Area"].Cells;
            var rRT = workbook.Worksheets["RT"].Cells;
            var rHeight = workbook.Worksheets["Height"].Cells;
            var rPW = workbook.Worksheets["Peak_Width"].Cells;
            var rS = workbook.Worksheets[DefaultWorksheetName].Cells;
            var newsheet = workbook.Worksheets["Calibration"];
            var wC = newsheet.Cells;
            newsheet.Cells.Clear();
            var summaryColumnOffset = PcaMaxComponents;
            int compoundRow = 1;
            int c2 = 2;
            // c2 ends at the first empty header in Area row 0. For example, headers in columns 0–9
            // give c2 = 10, so the sample loops run i = 1..9.
            while (rArea[0, c2].Value != null)
            {
                cancellationToken.ThrowIfCancellationRequested();
                c2++;
            }
            // This loop stops at the first null Summary column-0 cell. The formula loop below
            // stops at the first empty text instead.
            while (rS[compoundRow, 0].Value != null)
            {
                cancellationToken.ThrowIfCancellationRequested();
                wC[compoundRow + 1, 0].Formula = rS[compoundRow, 0].Text;
                wC[compoundRow + 1, 1].Formula = rS[compoundRow, 1].Text;
                wC[compoundRow + 1, 2].Formula = rS[compoundRow, 7].Text;
                wC[compoundRow + 1, 3].Formula = rS[compoundRow, 8].Text;
                compoundRow += 1;
            }
            wC[0, 0].Value = "Compound name";
            wC[0, 1].Value = "comment";
            wC[1, 5].Value = "Conc.";
            wC[0, 2].Value = "Used Calibration";
            for (int i = 1; i < c2; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Sample headers come from the summary at column PcaMaxComponents+i. Only headers
                // with text get a column header and a concentration. Samples without a snapshot
                // concentration are marked "X" in row 1, and the column-rearrangement step relies
                // on that mark.
                if (rS[0, summaryColumnOffset + i].Text != "")
                {
                    wC[0, 4 + i].Value = rS[0, summaryColumnOffset + i].Value;
                    if (TryGetSnapshotCalibrationConcentration(rS[0, summaryColumnOffset + i].Text, concentrations, out var snapshotConcentration))
                    {
                        wC[1, 4 + i].Formula = snapshotConcentration.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        wC[1, 4 + i].Formula = "X";
                    }
                }
            }
            wC[0, c2 + 6].Value = "Slope (Intercept=0)";
            wC[0, c2 + 7].Value = "Slope";
            wC[0, c2 + 8].Value = "Intercept";
            wC[0, c2 + 9].Value = "R^2 (Intercept=0)";
            wC[0, c2 + 10].Value = "R^2";
            wC[0, c2 + 11].Value = "Correl";
            wC[0, c2 + 12].Value = "Weighting";

            compoundRow = 1;
            while (rS[compoundRow, 0].Text != "")
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Every compound regresses against the same concentration row, so source stays
                // fixed while target moves down one row per compound.
                var source = wC[1, 6, 1, 3 + c2];
                var target = wC[compoundRow + 1, 6, compoundRow + 1, 3 + c2];
                var sourceArea = source.Address;
                var targetArea = target.Address;

                wC[compoundRow + 1, c2 + 6].Value = BuildZeroInterceptSlopeFormula(sourceArea, targetArea, weightingMode);
                wC[compoundRow + 1, c2 + 7].Value = BuildLinearSlopeFormula(sourceArea, targetArea, weightingMode);
                wC[compoundRow + 1, c2 + 8].Value = BuildLinearInterceptFormula(sourceArea, targetArea, weightingMode);
                wC[compoundRow + 1, c2 + 9].Value = BuildZeroInterceptRSquaredFormula(sourceArea, targetArea, weightingMode);
                wC[compoundRow + 1, c2 + 10].Value = BuildLinearRSquaredFormula(sourceArea, targetArea, weightingMode);
                wC[compoundRow + 1, c2 + 11].Value = BuildLinearCorrelationFormula(sourceArea, targetArea, weightingMode);
                wC[compoundRow + 1, c2 + 12].Value = CalibrationWeighting.GetDisplayName(weightingMode);

                for (int i = 1; i < c2; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // If summary column 8 is blank, the compound uses its own responses.
                    // Otherwise, for standards that have a concentration, it reads the response
                    // from the summary row given by column 8. That value is 1-based, so the code
                    // subtracts 1. A non-integer or out-of-range value leaves the cell empty.
                    // Non-standard columns still use the compound's own row.
                    if (string.IsNullOrWhiteSpace(Convert.ToString(rS[compoundRow, 8].Value, CultureInfo.InvariantCulture)))
                    {
                        wC[compoundRow + 1, i + 4].Value = rS[compoundRow, summaryColumnOffset + i + c2].Value;
                    }
                    else
                    {
                        if (TryGetSnapshotCalibrationConcentration(wC[0, i + 4].Text, concentrations, out var duplicateSnapshotConcentration))
                        {
                            if (TryReadReportRowIndex(rS[compoundRow, 8], out var hyouji1))
                            {
                                wC[compoundRow + 1, i + 4].Value = rS[hyouji1 - 1, summaryColumnOffset + i + c2].Value;
                            }
                        }
                        else
                        {
                            wC[compoundRow + 1, i + 4].Value = rS[compoundRow, summaryColumnOffset + i + c2].Value;
                        }
                    }
                }
                var pointResponse = 0d;
                var pointConcentration = 0d;
                // If the slope or intercept cell cannot be read as a number, it counts as 0 for
                // the deviation check below.
                if (!TryReadReportNumberValue(wC[compoundRow+1, c2+7].Value, out var linearSlope))
                {
                    linearSlope = 0;
                }
                if (!TryReadReportNumberValue(wC[compoundRow+1, c2+8].Value, out var linearIntercept))
                {
                    linearIntercept = 0;
                }
                // The deviation check starts at i = 2, so column 5 is never coloured. A point with
                // a missing response or concentration is treated as response 0 and concentration
                // 0.
                for (int i = 2; i < c2; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (wC[compoundRow + 1, i + 4].Value?.ToString() != null && wC[1, 4 + i].Value?.ToString() != null)
                    {
                        if (!TryReadReportNumber(wC[compoundRow + 1, i + 4], out pointResponse))
                        {
                            pointResponse = 0;
                            pointConcentration = 0;
                        }
                        if (!TryReadReportNumber(wC[1, 4 + i], out pointConcentration))
                        {
                            pointResponse = 0;
                            pointConcentration = 0;
                        }
                    }
                    else
                    {
                        pointResponse = 0;
                        pointConcentration = 0;
                    }
                    // The back-calculated concentration is q = (response − intercept) / slope. A
                    // point is dark red when its concentration falls below 0.5q or above 1.5q, and
                    // light red when it falls outside 0.8q–1.2q. For example, response 120,
                    // intercept 20, slope 1 gives q = 100. Concentration 40 is dark, 75 is light,
                    // and 85 is uncoloured. A zero slope gives an infinite or NaN q instead of
                    // throwing. With NaN both tests are false and the cell stays uncoloured.
                    if ((((pointResponse - linearIntercept) / linearSlope) * 0.5 > pointConcentration) || (((pointResponse - linearIntercept) / linearSlope) * 1.5 < pointConcentration))
                    {
                        wC[compoundRow + 1, i + 4].Interior.Color = Color.FromArgb(255, 108, 108);
                    }
                    else if ((((pointResponse - linearIntercept) / linearSlope) * 0.8 > pointConcentration) || (((pointResponse - linearIntercept) / linearSlope) * 1.2 < pointConcentration))
                    {
                        wC[compoundRow + 1, i + 4].Interior.Color = Color.FromArgb(255, 208, 208);
                    }
                }
                compoundRow += 1;
            }
            Trace.WriteLine("Calibration rows ms=" + timer.ElapsedMilliseconds);

            // Each column whose row-1 text is "X" is copied to c2+13+reibai and then deleted. h1
            // is stepped back so the column that shifts into its place is examined next.
            // Decrementing c2 follows the statistics block as it shifts left. For example, with c2
            // = 10 and an "X" at column 8, the copy goes to 23, which becomes 22 after the delete,
            // and the next copy goes to 9+13+1 = 23.
            var h1 = 6;
            var reibai = 0;
            while (wC[1, h1].Text != "")
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (wC[1, h1].Text == "X")
                {
                    wC[0, c2 + 13 + reibai].Value = wC[0, h1].Text;
                    wC[1, c2 + 13 + reibai].Value = wC[1, h1].Text;
                    compoundRow = 2;
                    while (wC[compoundRow, 0].Text != "")
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        wC[compoundRow, c2 + 13 + reibai].Value = wC[compoundRow, h1].Value;
                        compoundRow += 1;
                    }
                    wC[1, h1].EntireColumn.Delete();
                    h1 -= 1;
                    c2 -= 1;
                    reibai += 1;
                }
                h1 += 1;
            }
            Trace.WriteLine("Calibration column rearrangement cumulative ms=" + timer.ElapsedMilliseconds);
            // These arrays are indexed directly by sheet row, so they only hold rows below 10000.
            double[] intercept = new Double[10000];
            double[] slope = new Double[10000];
            double[] z = new double[10000];
            int cc2;
            compoundRow = 2;
            while (wC[compoundRow, 0].Text != "")
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (TryReadReportNumber(wC[compoundRow, c2 + 9], out var zeroInterceptRSquared))
                {
                    // ReadReportResponse treats blank and "ND" as 0 but throws on any other
                    // non-numeric text, which aborts the whole calibration build.
                    z[compoundRow] = ReadReportResponse(wC[compoundRow, c2 + 6]);
                    if (!TryReadReportNumber(wC[compoundRow, c2 + 7], out slope[compoundRow]))
                    {
                        slope[compoundRow] = 0;
                        intercept[compoundRow] = 0;
                    }
                    if (!TryReadReportNumber(wC[compoundRow, c2 + 8], out intercept[compoundRow]))
                    {
                        slope[compoundRow] = 0;
                        intercept[compoundRow] = 0;
                    }

                    // Shared thresholds for all three statistics: ≥ 0.99 is green, > 0.9 is
                    // yellow, anything lower is red, and an unreadable value is gray.
                    if (zeroInterceptRSquared >= 0.99)
                    {
                        wC[compoundRow, c2 + 9].Interior.Color = Color.FromArgb(224, 255, 224);
                    }
                    else if (zeroInterceptRSquared > 0.9)
                    {
                        wC[compoundRow, c2 + 9].Interior.Color = Color.FromArgb(255, 255, 175);
                    }
                    else
                    {
                        wC[compoundRow, c2 + 9].Interior.Color = Color.FromArgb(255, 208, 208);
                    }
                }
                else
                {
                    wC[compoundRow, c2 + 9].Interior.Color = Color.FromArgb(224, 224, 224);
                }
                if (TryReadReportNumber(wC[compoundRow, c2 + 10], out var linearRSquared))
                {
                    if (linearRSquared >= 0.99)
                    {
                        wC[compoundRow, c2 + 10].Interior.Color = Color.FromArgb(224, 255, 224);
                    }
                    else if (linearRSquared > 0.9)
                    {
                        wC[compoundRow, c2 + 10].Interior.Color = Color.FromArgb(255, 255, 175);
                    }
                    else
                    {
                        wC[compoundRow, c2 + 10].Interior.Color = Color.FromArgb(255, 208, 208);
                    }
                }
                else
                {
                    wC[compoundRow, c2 + 10].Interior.Color = Color.FromArgb(224, 224, 224);
                }
                if (TryReadReportNumber(wC[compoundRow, c2 + 11], out var correlation))
                {
                    if (correlation >= 0.99)
                    {
                        wC[compoundRow, c2 + 11].Interior.Color = Color.FromArgb(224, 255, 224);
                    }
                    else if (correlation > 0.9)
                    {
                        wC[compoundRow, c2 + 11].Interior.Color = Color.FromArgb(255, 255, 175);
                    }
                    else
                    {
                        wC[compoundRow, c2 + 11].Interior.Color = Color.FromArgb(255, 208, 208);
                    }
                }
                else
                {
                    wC[compoundRow, c2 + 11].Interior.Color = Color.FromArgb(224, 224, 224);
                }
                compoundRow += 1;
            }

            // cc2 starts at the first moved "X" column. Each "_calc" column is written at
            // cc2+reibai+2, two columns past the end of the moved block. The scan stops at the
            // first blank header, so the blank columns in between keep it from reaching its own
            // output.
            cc2 = c2 + 8 + 5;
            while (wC[0, cc2].Text != "")
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (wC[1, cc2].Text == "X")
                {
                    wC[0, cc2 + reibai + 2].Value = wC[0, cc2].Text + "_calc";
                    wC[1, cc2 + reibai + 2].Value = "calc";
                    compoundRow = 2;
                    while (wC[compoundRow, 0].Text != "")
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (TryReadReportNumber(wC[compoundRow, cc2], out var response))
                        {
                        
                        // The response is embedded as an invariant-culture literal. Mode 0
                        // back-calculates with the linear fit, (response − intercept) / slope, and
                        // mode 1 divides by the zero-intercept slope. IFERROR shows "" for errors
                        // such as division by zero. Any other interceptIndex writes no formula,
                        // and non-numeric responses such as "ND" are skipped.
                        if (interceptIndex == 0)
                        {
                                wC[compoundRow, cc2 + reibai + 2].Value = "=IFERROR((" + response.ToString(CultureInfo.InvariantCulture) + "-" + wC[compoundRow, c2 + 8].Address + ")/" + wC[compoundRow, c2 + 7].Address + ",\"\")";
                        }
                        else if (interceptIndex == 1)
                        {
                                wC[compoundRow, cc2 + reibai + 2].Value = "=IFERROR(" + response.ToString(CultureInfo.InvariantCulture) + "/" + wC[compoundRow, c2 + 6].Address + ",\"\")";
                            }
                        }
                        
                        compoundRow += 1;
                    }
                }
                cc2 += 1;
            }
            Trace.WriteLine("Calibration derived values cumulative ms=" + timer.ElapsedMilliseconds);

            // A blank row is inserted at row 3 (index 2), so compound rows move down one. This
            // runs only after all cell addresses have been written, and before the conditional
            // formats and colours are applied to the final layout.
            wC["3:3"].Insert();
            ApplyCalibrationQualityConditionalFormats(newsheet);
            ApplyCalibrationQualityColors(newsheet, interceptIndex == 0);
            Trace.WriteLine("Calibration colors cumulative ms=" + timer.ElapsedMilliseconds);
        }

        /// <summary>
        /// Reads a cell's value through TryReadReportNumberValue. A null cell yields false.
        /// </summary>
        private static bool TryReadReportNumber(IRange cell, out double value)
        {
            return TryReadReportNumberValue(cell?.Value, out value);
        }

        /// <summary>
        /// Boxed numeric types are converted directly. Strings are trimmed and parsed first with
        /// the invariant culture, then with the current culture. Blank text and other types such as
        /// bool give false, and NaN or infinity gives false even after parsing. For example, "1,5"
        /// fails the invariant parse because Float does not allow group separators, so it is read
        /// as 1.5 only under a comma-decimal current culture.
        /// </summary>
        private static bool TryReadReportNumberValue(object raw, out double value)
        {
            value = 0;
            if (raw is double || raw is float || raw is decimal || raw is int || raw is long ||
                raw is short || raw is byte || raw is uint || raw is ulong || raw is ushort || raw is sbyte)
            {
                value = Convert.ToDouble(raw, CultureInfo.InvariantCulture);
                return !double.IsNaN(value) && !double.IsInfinity(value);
            }

            if (!(raw is string text))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            if (!double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
                !double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out value))
            {
                return false;
            }

            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Returns 0 for null or "ND" (any casing) and the number for numeric input. Anything else
        /// throws, and the message names the sheet and address.
        /// </summary>
        private static double ReadReportResponse(IRange cell)
        {
            var raw = cell?.Value;
            if (raw == null || string.Equals(raw as string, "ND", StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }
            if (TryReadReportNumberValue(raw, out var value))
            {
                return value;
            }

            throw new InvalidOperationException(
                "Invalid report response at " +
                (cell == null ? "unknown cell" : cell.Worksheet.Name + "!" + cell.Address) +
                ".");
        }

        /// <summary>
        /// Accepts only whole numbers from 1 to int.MaxValue. For example, 3.0 gives 3, while 2.5,
        /// 0 and text fail, and row is left at 0 on failure.
        /// </summary>
        private static bool TryReadReportRowIndex(IRange cell, out int row)
        {
            row = 0;
            if (!TryReadReportNumber(cell, out var value) || value < 1 || value > int.MaxValue || value != Math.Truncate(value))
            {
                return false;
            }
            row = (int)value;
            return true;
        }

        internal bool IsLiveReportPaused { get; private set; }

        internal bool IsUsingLiveReferences { get; private set; }

        /// <summary>
        /// Counters and flags exposed internally so other code in the program can read the live
        /// report state without changing it.
        /// </summary>
        internal long LiveReportReferenceUpdateCount { get; private set; }

        internal bool IsLiveReportPending { get; private set; }

        internal long LiveReportCalculationCount { get; private set; }

        internal string LiveReportError { get; private set; }

        internal bool IsLiveReportClosed
        {
            get { return liveReportClosed; }
        }

        /// <summary>
        /// Incremented on every synchronization request and every reset. A value captured before
        /// either event no longer matches afterwards.
        /// </summary>
        internal long LiveReportRevision
        {
            get { return liveReportRevision; }
        }

        internal string LiveReportSourceSignature
        {
            get { return appliedLiveSignature; }
        }

        /// <summary>
        /// Each request restarts the 120 ms timer, so a burst of changes produces one run after a
        /// quiet spell. The tick stops the timer before awaiting the loop so it cannot fire again
        /// while a run is in progress. The selection and text handlers only request a run after
        /// liveReportEnabled has been set by a first request.
        /// </summary>
        private void InitializeLiveReport()
        {
            PeakConcentrationStore.BeginDeferredJudgements(this);
            liveReportTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(120)
            };
            liveReportTimer.Tick += async (s, e) =>
            {
                liveReportTimer.Stop();
                await RunLiveReportLoopAsync();
            };
            liveReportProgressTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            liveReportProgressTimer.Tick += (s, e) =>
            {
                // liveReportWatch is restarted only when a pending period begins. The timeout
                // therefore measures the whole burst of requests, not just the latest one.
                if (IsLiveReportPending && liveReportWatch.Elapsed > liveReportTimeout)
                {
                    CancelLiveReport("Report update timed out. Click Resume to retry.", true);
                    return;
                }
                if (IsLiveReportPending)
                {
                    TextBox_update.Text = "Updating Summary / Calibration (" +
                        ((int)liveReportWatch.Elapsed.TotalSeconds) + " s): " +
                        (liveReportStage ?? "Waiting...");
                }
            };
            listbox_quan.SelectionChanged += (s, e) =>
            {
                // Index 1 of listbox_quan switches the transition ratio to heights, and the
                // compound view's alerts are refreshed straight away.
                UIManager.Instance.UseHeightForTransitionRatio = listbox_quan.SelectedIndex == 1;
                (UIManager.Instance.CompoundView as WpfCompoundView)?.RefreshTransitionAlerts();
                if (liveReportEnabled)
                    RequestLiveReportSynchronization();
            };
            listbox_quan2.SelectionChanged += (s, e) =>
            {
                if (liveReportEnabled)
                    RequestLiveReportSynchronization();
            };
            calibrationWeightingComboBox.SelectionChanged += (s, e) =>
            {
                if (liveReportEnabled)
                    RequestLiveReportSynchronization();
            };
            TextBox_update3.TextChanged += (s, e) =>
            {
                if (liveReportEnabled)
                    RequestLiveReportSynchronization();
            };
            Closed += (s, e) => StopLiveReportSynchronization();
            UpdateLiveReportControls();
        }

        /// <summary>
        /// Returns early when ReportUpdateButton is null. The button reads Cancel while pending,
        /// Resume while paused, and Update otherwise. Data-editing buttons are disabled while a run
        /// is pending or being applied, but wiz4 is disabled only while a result is being applied.
        /// </summary>
        private void UpdateLiveReportControls()
        {
            if (ReportUpdateButton == null)
                return;

            ReportUpdateButton.Content = IsLiveReportPending ? "Cancel" :
                IsLiveReportPaused ? "Resume" : "Update";
            ReportUpdateButton.IsEnabled = !liveReportClosed;
            var dataUiEnabled = !IsLiveReportPending && !liveReportApplying;
            Button_sort.IsEnabled = dataUiEnabled;
            Button_Data_Bar.IsEnabled = dataUiEnabled;
            Button_save.IsEnabled = dataUiEnabled;
            ApplyRegressionWeighting.IsEnabled = dataUiEnabled;
            Weighting.IsEnabled = dataUiEnabled;
            wiz4.IsEnabled = !liveReportApplying;
            if (!IsLiveReportPending)
                liveReportProgressTimer?.Stop();
        }

        private void ReportUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            if (IsLiveReportPending)
                CancelLiveReport("Report update cancelled. Click Resume to synchronize the latest data.");
            else
                ResumeLiveReport();
        }

        private void RefreshReport_Click(object sender, RoutedEventArgs e)
        {
            ResumeLiveReport();
            CopilotService.ShowMessage("report_refresh", GetReportDialogOwner());
        }

        /// <summary>
        /// Clears the pause before resetting so the following request is not dropped by the paused
        /// check.
        /// </summary>
        private void ResumeLiveReport()
        {
            IsLiveReportPaused = false;
            ResetLiveReportState(false);
            RequestLiveReportSynchronization();
            CopilotService.ShowMessage("report_update_resumed", GetReportDialogOwner());
        }

        /// <summary>
        /// The pause is set before the reset, whose CompleteLiveReport(false) settles any awaiter
        /// with false. The message written afterwards replaces the text the reset may have shown.
        /// </summary>
        private void CancelLiveReport(string message, bool timedOut = false)
        {
            liveReportSupportJob?.Cancel(message + " Cancellation requested; a running Report worker may still be completing rollback.");
            liveReportSupportJob = null;
            IsLiveReportPaused = true;
            ResetLiveReportState(false);
            TextBox_update.Text = message;
            UpdateLiveReportControls();
            CopilotService.ShowMessage(
                timedOut ? "report_update_timeout" : "report_update_cancelled",
                GetReportDialogOwner());
        }

        /// <summary>
        /// Returns false at once when closed or paused. Otherwise it returns the shared settled
        /// task, which a request creates only at the start of a pending period. All callers during
        /// one burst therefore receive the same outcome.
        /// </summary>
        private Task<bool> EnsureLiveReportCurrentAsync()
        {
            if (liveReportClosed || IsLiveReportPaused)
            {
                TextBox_update.Text = "Report update is paused. Click Resume before running Stats.";
                if (!liveReportClosed)
                    CopilotService.ShowMessage("stats_report_paused", GetReportDialogOwner());
                return Task.FromResult(false);
            }
            RequestLiveReportSynchronization();
            return liveReportSettled.Task;
        }

        /// <summary>
        /// Unpauses the report, waits for it to become current, and then saves the whole workbook,
        /// with the summary sheet active, as OpenXML under the writer lock.
        /// </summary>
        internal async Task SaveDemonstrationSummaryAsync(string filePath, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("Select a file for the Demonstration Summary.", nameof(filePath));
            }
            if (liveReportClosed)
            {
                throw new InvalidOperationException("Report Sheet was closed before Summary could be saved.");
            }
            if (IsLiveReportPaused)
            {
                IsLiveReportPaused = false;
                ResetLiveReportState(false);
            }
            var updateTask = EnsureLiveReportCurrentAsync();
            // An infinite delay tied to the token only turns the wait into
            // OperationCanceledException. The report update itself keeps running.
            var cancellationTask = Task.Delay(-1, cancellationToken);
            if (await Task.WhenAny(updateTask, cancellationTask) != updateTask)
            {
                throw new OperationCanceledException(cancellationToken);
            }
            if (!await updateTask)
            {
                throw new InvalidOperationException(
                    string.IsNullOrWhiteSpace(LiveReportError)
                        ? "Summary could not be updated."
                        : "Summary could not be updated: " + LiveReportError);
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Tracks whether GetLock returned, so ReleaseLock runs only when the lock was actually
            // taken.
            var writerLockHeld = false;
            try
            {
                wiz4.GetLock();
                writerLockHeld = true;
                var workbook = wiz4.ActiveWorkbook;
                if (workbook == null)
                {
                    throw new InvalidOperationException("The report workbook is not available.");
                }
                var summary = workbook.Worksheets[DefaultWorksheetName];
                if (summary == null)
                {
                    throw new InvalidOperationException("Summary is not available.");
                }
                wiz4.ActiveWorksheet = summary;
                AtomicFile.Write(filePath, stream =>
                    workbook.SaveToStream(stream, SpreadsheetGear.FileFormat.OpenXMLWorkbook));
                TextBox_update.Text = "Demonstration Summary saved: " + filePath;
            }
            finally
            {
                if (writerLockHeld)
                {
                    wiz4.ReleaseLock();
                }
            }
        }

        /// <summary>
        /// Pending is cleared and the controls are refreshed before awaiters are released.
        /// TrySetResult makes repeated calls, such as a reset after completion, harmless. The
        /// support job is finished once and then dropped.
        /// </summary>
        private void CompleteLiveReport(bool succeeded)
        {
            IsLiveReportPending = false;
            UpdateLiveReportControls();
            liveReportSettled?.TrySetResult(succeeded);
            if (succeeded)
            {
                liveReportSupportJob?.Complete("Report Summary / Calibration updated.");
            }
            else
            {
                liveReportSupportJob?.Fail(
                    LiveReportError ??
                    "Report update stopped, was invalidated, or could not complete.");
            }
            liveReportSupportJob = null;
        }

        internal void RequestLiveReportSynchronization(Action completed = null)
        {
            RequestLiveReportSynchronizationCore(completed, null);
        }

        /// <summary>
        /// Calls from other threads are re-posted to the dispatcher, and the changes are copied to
        /// an array first so later edits by the caller do not affect the queued call. The latest
        /// non-null completed callback replaces any earlier one. Changed judgements are invalidated
        /// even while paused, but recording changes and scheduling a run are skipped then.
        /// </summary>
        private void RequestLiveReportSynchronizationCore(
            Action completed,
            IReadOnlyCollection<CompoundData> changes)
        {
            if (!Dispatcher.CheckAccess())
            {
                var capturedChanges = changes == null ? null : changes.ToArray();
                Dispatcher.BeginInvoke(() =>
                    RequestLiveReportSynchronizationCore(completed, capturedChanges));
                return;
            }
            if (liveReportClosed)
            {
                return;
            }
            if (completed != null)
            {
                liveReportCompleted = completed;
            }
            InvalidateChangedConcentrationJudgements(changes);
            if (IsLiveReportPaused)
            {
                return;
            }
            RecordLiveSourceChanges(changes);
            liveReportEnabled = true;
            // Keeps the PropertyChanged subscriptions in step with DataManager's samples: removed
            // samples are unsubscribed, new ones subscribed, and every current sample's metadata
            // snapshot refreshed.
            var samples = new HashSet<Sample>(DataManager.Instance.Samples);
            foreach (var sample in liveReportSamples.Where(s => !samples.Contains(s)).ToList())
            {
                sample.PropertyChanged -= LiveReportSampleChanged;
                liveReportSamples.Remove(sample);
                liveSampleMetadata.Remove(sample);
            }
            foreach (var sample in samples)
            {
                if (liveReportSamples.Add(sample))
                {
                    sample.PropertyChanged += LiveReportSampleChanged;
                }
                liveSampleMetadata[sample] = GetLiveSampleMetadata(sample);
            }

            // The awaiter, support job and stopwatch are created only when nothing is pending.
            // RunContinuationsAsynchronously keeps awaiters from running inside TrySetResult.
            if (!IsLiveReportPending)
            {
                liveReportSettled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                liveReportSupportJob = SupportOperationTracker.Shared.Start("calculate_report");
                liveReportWatch.Restart();
            }
            liveReportRevision++;
            // Cancelling the current token and bumping the revision make any in-flight run give
            // way to the restarted one.
            liveReportCancellation?.Cancel();
            LiveReportError = null;
            IsLiveReportPending = true;
            liveReportStage = liveReportRunning ? "Restarting with the latest data..." : "Waiting...";
            TextBox_update.Text = "Updating Summary / Calibration...";
            liveReportTimer.Stop();
            liveReportTimer.Start();
            liveReportProgressTimer.Start();
            UpdateLiveReportControls();
        }

        private void InvalidateLiveReport()
        {
            ResetLiveReportState(true);
        }

        /// <summary>
        /// The applied signature, input and output are cleared, so nothing recorded by an earlier
        /// run remains after a reset. The pending run is completed as failed, which releases
        /// waiting callers with false.
        /// </summary>
        private void ResetLiveReportState(bool invalidateAllConcentrations)
        {
            if (invalidateAllConcentrations)
            {
                InvalidateConcentrationJudgements();
            }
            else
            {
                InvalidateChangedConcentrationJudgements(null);
            }
            if (IsUsingLiveReferences)
            {
                Trace.WriteLine("Live report reference mode invalidated");
            }
            liveReportRevision++;
            liveReportCancellation?.Cancel();
            liveReportTimer?.Stop();
            appliedLiveSignature = null;
            appliedLiveInput = null;
            appliedLiveOutput = null;
            IsUsingLiveReferences = false;
            if (IsLiveReportPending && !liveReportClosed)
            {
                TextBox_update.Text = "Report changed; automatic update stopped. Click Update to synchronize.";
            }
            CompleteLiveReport(false);
        }

        private static Tuple<string, string, string> GetLiveSampleMetadata(Sample sample)
        {
            return Tuple.Create(
                sample.Name,
                sample.GroupName,
                sample.CalibrationConcentrationText);
        }

        /// <summary>
        /// Only name, group and calibration-concentration changes matter. Tuple equality compares
        /// the three strings, so an event that leaves them unchanged does not start a run.
        /// </summary>
        private void LiveReportSampleChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "Name" &&
                e.PropertyName != "GroupName" &&
                e.PropertyName != "CalibrationConcentrationText")
                return;
            var sample = sender as Sample;
            if (sample == null) return;
            var metadata = GetLiveSampleMetadata(sample);
            Tuple<string, string, string> previous;
            if (liveSampleMetadata.TryGetValue(sample, out previous) && metadata.Equals(previous))
            {
                return;
            }
            liveSampleMetadata[sample] = metadata;
            RequestLiveReportSynchronization();
        }

        /// <summary>
        /// liveReportClosed is set first, so the invalidation shows no message and any later
        /// request returns immediately. Deferred judgements then end and every sample subscription
        /// is removed.
        /// </summary>
        internal void StopLiveReportSynchronization()
        {
            liveReportClosed = true;
            InvalidateLiveReport();
            PeakConcentrationStore.EndDeferredJudgements(this);
            foreach (var sample in liveReportSamples)
                sample.PropertyChanged -= LiveReportSampleChanged;
            liveReportSamples.Clear();
            liveSampleMetadata.Clear();
            liveReportCompleted = null;
        }

        private LiveInput CaptureLiveInput()
        {
            // Blocks the calling thread on the asynchronous capture and cannot be cancelled.
            return CaptureLiveInputAsync(CancellationToken.None, false).GetAwaiter().GetResult();
        }

    }
}
