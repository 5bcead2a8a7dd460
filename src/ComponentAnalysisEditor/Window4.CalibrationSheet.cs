/*
 * Writes PCA results into a worksheet, drives the scenario summary view, and builds the
 * calibration sheet's regression formulas, quality colouring and curve model. The calibration code
 * assumes a fixed sheet layout: row 0 holds sample names, row 1 holds standard concentrations,
 * data rows start at row 2 with the compound name in column 0, and response values run from column
 * 6 up to the column before the first slope header. Formula text is built in two stages.
 * BuildRegressionFormulaParts or TryBuildSubsetRegressionFormulaParts produces seven weighted
 * sums, and the *FromParts methods combine them into IFERROR-wrapped slope, intercept, R² and
 * correlation formulas. Calibration_Click and CalibrationCurve_Click hold the workbook lock while
 * they read or change the sheet.
 */
using SpreadsheetGear;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Window4.xaml の相互作用ロジック
    /// </summary>
    public partial class Window4 : Window
    {
        /// <summary>
        /// Clears the sheet, then writes four blocks top to bottom: a header block, the
        /// explained-variance table, the scores and the loadings. A shared row counter moves down
        /// the sheet, and `row += 2` leaves one blank row between blocks. The result arrays are
        /// indexed by component up to ComponentCount. Scores is indexed [sample, pc] over
        /// SampleNames, and Loadings is indexed [feature, pc] over FeatureNames.
        /// </summary>
        private void WritePcaResult(IWorksheet worksheet, PcaInput input, PcaResult result)
        {
            IRange cells = worksheet.Cells;
            // Clearing first means that rows or formats left by an earlier, longer result do not
            // remain under the new output.
            cells.Clear();

            int row = 0;
            cells[row, 0].Value = "PCA";
            cells[row, 1].Value = DateTime.Now.ToString();
            row++;

            cells[row, 0].Value = "Source";
            cells[row, 1].Value = Window4.DefaultWorksheetName;
            row++;

            cells[row, 0].Value = "Quant mode";
            cells[row, 1].Value = input.QuantMode;
            row++;

            cells[row, 0].Value = "Score target";
            cells[row, 1].Value = input.ScoreTargetDescription;
            row++;

            cells[row, 0].Value = "Preprocess";
            cells[row, 1].Value = input.PreprocessDescription;
            row++;

            cells[row, 0].Value = "ND / non numeric";
            cells[row, 1].Value = input.MissingValueDescription;
            // The missing-value count goes in a third column, beside its description.
            cells[row, 2].Value = input.MissingValueCount;
            row++;

            // The label is built from FeatureLabel in lower case. A FeatureLabel of "Lipid" gives
            // "Excluded zero variance lipid variables".
            cells[row, 0].Value = "Excluded zero variance " + input.FeatureLabel.ToLowerInvariant() + " variables";
            cells[row, 1].Value = input.ExcludedZeroVarianceFeatures;
            row += 2;

            cells[row, 0].Value = "Explained variance";
            cells[row, 0].Font.Bold = true;
            row++;

            cells[row, 0].Value = "PC";
            cells[row, 1].Value = "Eigenvalue";
            cells[row, 2].Value = "Variance";
            cells[row, 3].Value = "Cumulative";
            row++;

            // Writes one row per component, so three components give rows PC1, PC2 and PC3.
            for (int pc = 0; pc < result.ComponentCount; pc++)
            {
                cells[row, 0].Value = "PC" + (pc + 1).ToString();
                cells[row, 1].Value = result.EigenValues[pc];
                cells[row, 2].Value = result.ExplainedVariance[pc];
                cells[row, 3].Value = result.CumulativeVariance[pc];
                cells[row, 1].NumberFormat = "0.0000";
                // The percent format multiplies the stored value by 100 for display, so a stored
                // fraction of 0.25 shows as 25.00%.
                cells[row, 2].NumberFormat = "0.00%";
                cells[row, 3].NumberFormat = "0.00%";
                row++;
            }

            row += 2;
            cells[row, 0].Value = "Scores";
            cells[row, 0].Font.Bold = true;
            row++;

            // The header row holds the score label followed by one PC column per component,
            // starting at column 1.
            cells[row, 0].Value = input.ScoreLabel;
            for (int pc = 0; pc < result.ComponentCount; pc++)
            {
                cells[row, pc + 1].Value = "PC" + (pc + 1).ToString();
            }
            row++;

            // The number of rows follows SampleNames.Count, so Scores must have at least that many
            // rows.
            for (int sample = 0; sample < input.SampleNames.Count; sample++)
            {
                cells[row, 0].Value = input.SampleNames[sample];
                for (int pc = 0; pc < result.ComponentCount; pc++)
                {
                    cells[row, pc + 1].Value = result.Scores[sample, pc];
                    cells[row, pc + 1].NumberFormat = "0.0000";
                }
                row++;
            }

            row += 2;
            cells[row, 0].Value = "Loadings";
            cells[row, 0].Font.Bold = true;
            row++;

            cells[row, 0].Value = input.FeatureLabel;
            for (int pc = 0; pc < result.ComponentCount; pc++)
            {
                cells[row, pc + 1].Value = "PC" + (pc + 1).ToString();
            }
            row++;

            // The number of rows follows FeatureNames.Count, with the feature name in column 0 and
            // each loading in column pc+1.
            for (int feature = 0; feature < input.FeatureNames.Count; feature++)
            {
                cells[row, 0].Value = input.FeatureNames[feature];
                for (int pc = 0; pc < result.ComponentCount; pc++)
                {
                    cells[row, pc + 1].Value = result.Loadings[feature, pc];
                    cells[row, pc + 1].NumberFormat = "0.0000";
                }
                row++;
            }
        }

        /// <summary>
        /// Calls the lipid index button handler directly with a fresh RoutedEventArgs, then tries
        /// to bring the default worksheet forward.
        /// </summary>
        public void ShowScenarioSummary()
        {
            Button_Lipid_Index_Click(this, new RoutedEventArgs());
            TryActivateWorksheet(Window4.DefaultWorksheetName);
        }

        /// <summary>
        /// Does the same work as ShowScenarioSummary and then animates a horizontal scroll. A
        /// cancellation from the token reaches the caller as OperationCanceledException.
        /// </summary>
        public async Task ShowScenarioSummaryAsync(CancellationToken cancellationToken)
        {
            Button_Lipid_Index_Click(this, new RoutedEventArgs());
            TryActivateWorksheet(Window4.DefaultWorksheetName);
            await this.AnimateScenarioSummaryScrollAsync(cancellationToken);
        }

        /// <summary>
        /// Sets ActiveWorksheet through reflection, and only when that property exists and is
        /// writable. Any exception, for example from looking up the sheet, is swallowed. The status
        /// text is written only when no earlier step threw.
        /// </summary>
        private void TryActivateWorksheet(string worksheetName)
        {
            try
            {
                IWorksheet worksheet = this.wiz4.ActiveWorkbook.Worksheets[worksheetName];
                PropertyInfo propertyInfo = this.wiz4.GetType().GetProperty("ActiveWorksheet");
                if (propertyInfo != null && propertyInfo.CanWrite)
                {
                    propertyInfo.SetValue(this.wiz4, worksheet, null);
                }
                this.TextBox_update.Text = worksheetName + " " + DateTime.Now.ToString();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Scrolls the default sheet from column 0 to column sampleCount + 14 in steps of
        /// targetColumn/48, with at least one column per step. With 100 samples the target is 114
        /// and the step is 2, so there are 58 scroll moves 45 ms apart. With no samples the target
        /// is 14 and the step is 1.
        /// </summary>
        private async Task AnimateScenarioSummaryScrollAsync(CancellationToken cancellationToken)
        {
            try
            {
                IWorksheet worksheet = this.wiz4.ActiveWorkbook.Worksheets[Window4.DefaultWorksheetName];
                IWorksheetWindowInfo windowInfo = worksheet.WindowInfo;
                // A null Samples list counts as zero samples.
                int sampleCount = DataManager.Instance.Samples == null ? 0 : DataManager.Instance.Samples.Count;
                int targetColumn = Math.Max(0, sampleCount + 14);
                int step = Math.Max(1, targetColumn / 48);
                windowInfo.ScrollColumn = 0;
                // The pause after resetting to column 0 lets the start position show before the
                // scroll begins. The delay also honours the cancellation token.
                await Task.Delay(250, cancellationToken);

                int currentColumn = 0;
                while (currentColumn <= targetColumn)
                {
                    // Checks for cancellation before each move, so a cancel stops the scroll at
                    // the current column.
                    cancellationToken.ThrowIfCancellationRequested();
                    windowInfo.ScrollColumn = currentColumn;
                    await Task.Delay(45, cancellationToken);
                    currentColumn += step;
                }
                // When the step does not divide the target evenly, the loop stops short. A target
                // of 115 with step 2 ends at 114, so this line sets the exact final column.
                windowInfo.ScrollColumn = targetColumn;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is passed on to the awaiting caller, while any other failure
                // quietly ends the animation.
                throw;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Parses the detection limit with the current culture. Invalid text only updates the
        /// status box and returns before any workbook change.
        /// </summary>
        private void Calibration_Click(object sender, RoutedEventArgs e)
        {
            double detectionLimit;
            if (!double.TryParse(TextBox_update3.Text, out detectionLimit))
            {
                this.TextBox_update.Text = "Detection Limit value Error";
                return;
            }

            this.InvalidateLiveReport();
            // The viewport is captured before the lock is taken, and the finally block restores it
            // after the lock is released, even if the calculation throws.
            SheetViewportState viewportState = this.CaptureLayoutForDocking();

            this.wiz4.GetLock();
            try
            {
                Window4.CalculateReportCalibrationCore(this.wiz4.ActiveWorkbook, this.listbox_quan2.SelectedIndex, detectionLimit, this.GetSelectedCalibrationWeightingMode(), null, CancellationToken.None);
                // After a full recalculation, any live per-point overrides are cleared and the
                // selected weighting is recorded as the one applied.
                ClearLiveCalibrationOverrides();
                appliedLiveWeighting = GetSelectedCalibrationWeightingMode();
            }
            finally
            {
                this.wiz4.ReleaseLock();
                this.RestoreViewportForDocking(viewportState);
            }
        }

        /// <summary>
        /// Builds the through-origin slope Σwxy / Σwx² over whole ranges. All seven sums are built,
        /// but only count, Σwx² and Σwxy are used.
        /// </summary>
        private static string BuildZeroInterceptSlopeFormula(string concentrationRange, string responseRange, CalibrationWeightingMode weightingMode)
        {
            string count;
            string sumWeight;
            string sumWeightedX;
            string sumWeightedY;
            string sumWeightedXX;
            string sumWeightedYY;
            string sumWeightedXY;
            BuildRegressionFormulaParts(concentrationRange, responseRange, weightingMode,
                out count, out sumWeight, out sumWeightedX, out sumWeightedY, out sumWeightedXX, out sumWeightedYY, out sumWeightedXY);
            return BuildZeroInterceptSlopeFormulaFromParts(count, sumWeightedXX, sumWeightedXY);
        }

        /// <summary>
        /// Builds the weighted least-squares slope over whole ranges: (Σw·Σwxy − Σwx·Σwy) /
        /// (Σw·Σwx² − (Σwx)²).
        /// </summary>
        private static string BuildLinearSlopeFormula(string concentrationRange, string responseRange, CalibrationWeightingMode weightingMode)
        {
            string count;
            string sumWeight;
            string sumWeightedX;
            string sumWeightedY;
            string sumWeightedXX;
            string sumWeightedYY;
            string sumWeightedXY;
            BuildRegressionFormulaParts(concentrationRange, responseRange, weightingMode,
                out count, out sumWeight, out sumWeightedX, out sumWeightedY, out sumWeightedXX, out sumWeightedYY, out sumWeightedXY);
            return BuildLinearSlopeFormulaFromParts(count, sumWeight, sumWeightedX, sumWeightedY, sumWeightedXX, sumWeightedXY);
        }

        /// <summary>
        /// Builds the intercept (Σwy − slope·Σwx) / Σw. The slope is written out inline rather than
        /// referenced from another cell.
        /// </summary>
        private static string BuildLinearInterceptFormula(string concentrationRange, string responseRange, CalibrationWeightingMode weightingMode)
        {
            string count;
            string sumWeight;
            string sumWeightedX;
            string sumWeightedY;
            string sumWeightedXX;
            string sumWeightedYY;
            string sumWeightedXY;
            BuildRegressionFormulaParts(concentrationRange, responseRange, weightingMode,
                out count, out sumWeight, out sumWeightedX, out sumWeightedY, out sumWeightedXX, out sumWeightedYY, out sumWeightedXY);
            return BuildLinearInterceptFormulaFromParts(count, sumWeight, sumWeightedX, sumWeightedY, sumWeightedXX, sumWeightedXY);
        }

        /// <summary>
        /// Builds the uncentered R² for a line through the origin: (Σwxy)² / (Σwx²·Σwy²).
        /// </summary>
        private static string BuildZeroInterceptRSquaredFormula(string concentrationRange, string responseRange, CalibrationWeightingMode weightingMode)
        {
            string count;
            string sumWeight;
            string sumWeightedX;
            string sumWeightedY;
            string sumWeightedXX;
            string sumWeightedYY;
            string sumWeightedXY;
            BuildRegressionFormulaParts(concentrationRange, responseRange, weightingMode,
                out count, out sumWeight, out sumWeightedX, out sumWeightedY, out sumWeightedXX, out sumWeightedYY, out sumWeightedXY);
            return BuildZeroInterceptRSquaredFormulaFromParts(count, sumWeightedXX, sumWeightedYY, sumWeightedXY);
        }

        /// <summary>
        /// Builds the centred R², which is the square of the linear numerator divided by the
        /// product of the x and y denominators.
        /// </summary>
        private static string BuildLinearRSquaredFormula(string concentrationRange, string responseRange, CalibrationWeightingMode weightingMode)
        {
            string count;
            string sumWeight;
            string sumWeightedX;
            string sumWeightedY;
            string sumWeightedXX;
            string sumWeightedYY;
            string sumWeightedXY;
            BuildRegressionFormulaParts(concentrationRange, responseRange, weightingMode,
                out count, out sumWeight, out sumWeightedX, out sumWeightedY, out sumWeightedXX, out sumWeightedYY, out sumWeightedXY);
            return BuildLinearRSquaredFormulaFromParts(count, sumWeight, sumWeightedX, sumWeightedY, sumWeightedXX, sumWeightedYY, sumWeightedXY);
        }

        /// <summary>
        /// Builds the weighted correlation coefficient. Unlike R², it keeps its sign, because the
        /// numerator is not squared.
        /// </summary>
        private static string BuildLinearCorrelationFormula(string concentrationRange, string responseRange, CalibrationWeightingMode weightingMode)
        {
            string count;
            string sumWeight;
            string sumWeightedX;
            string sumWeightedY;
            string sumWeightedXX;
            string sumWeightedYY;
            string sumWeightedXY;
            BuildRegressionFormulaParts(concentrationRange, responseRange, weightingMode,
                out count, out sumWeight, out sumWeightedX, out sumWeightedY, out sumWeightedXX, out sumWeightedYY, out sumWeightedXY);
            return BuildLinearCorrelationFormulaFromParts(count, sumWeight, sumWeightedX, sumWeightedY, sumWeightedXX, sumWeightedYY, sumWeightedXY);
        }

        /// <summary>
        /// Builds the same seven sums as BuildRegressionFormulaParts, but for a chosen list of
        /// points. Each point's concentration and weight are written in as literal numbers, and its
        /// response comes from its source cell. Every term is wrapped in IF(ISNUMBER(cell),…,0), so
        /// a response cell that is cleared or becomes text drops out of every sum when the sheet
        /// recalculates. On failure, every out string is left empty.
        /// </summary>
        private static bool TryBuildSubsetRegressionFormulaParts(IRange cells, List<CalibrationCurvePoint> points, CalibrationWeightingMode weightingMode, out string count, out string sumWeight, out string sumWeightedX, out string sumWeightedY, out string sumWeightedXX, out string sumWeightedYY, out string sumWeightedXY)
        {
            count = "";
            sumWeight = "";
            sumWeightedX = "";
            sumWeightedY = "";
            sumWeightedXX = "";
            sumWeightedYY = "";
            sumWeightedXY = "";

            // A line needs at least two points, so smaller or missing inputs fail at once.
            if (cells == null || points == null || points.Count < 2)
            {
                return false;
            }

            List<string> countTerms = new List<string>();
            List<string> sumWeightTerms = new List<string>();
            List<string> sumWeightedXTerms = new List<string>();
            List<string> sumWeightedYTerms = new List<string>();
            List<string> sumWeightedXXTerms = new List<string>();
            List<string> sumWeightedYYTerms = new List<string>();
            List<string> sumWeightedXYTerms = new List<string>();

            foreach (CalibrationCurvePoint point in points)
            {
                double weight;
                // Skips a point that is null, has no valid source cell, has a NaN or infinite
                // concentration, or for which CalibrationWeighting.TryGetWeight returns false.
                if (point == null || point.SourceRow < 0 || point.SourceColumn < 0 || double.IsNaN(point.Concentration) || double.IsInfinity(point.Concentration)
                    || !CalibrationWeighting.TryGetWeight(point.Concentration, weightingMode, out weight))
                {
                    continue;
                }

                // xRef holds the address of the point's response cell, and it is used as the y
                // value in every term.
                string xRef = cells[point.SourceRow, point.SourceColumn].Address;
                string xValue = FormatFormulaNumber(point.Concentration);
                string weightValue = FormatFormulaNumber(weight);
                string condition = "ISNUMBER(" + xRef + ")";
                // For a weight of 1, a concentration of 5 and response cell C, the terms are
                // IF(ISNUMBER(C),1,0) for count and IF(ISNUMBER(C),1*5,0) for Σwx.
                countTerms.Add("IF(" + condition + ",1,0)");
                sumWeightTerms.Add("IF(" + condition + "," + weightValue + ",0)");
                sumWeightedXTerms.Add("IF(" + condition + "," + weightValue + "*" + xValue + ",0)");
                sumWeightedYTerms.Add("IF(" + condition + "," + weightValue + "*" + xRef + ",0)");
                sumWeightedXXTerms.Add("IF(" + condition + "," + weightValue + "*" + xValue + "*" + xValue + ",0)");
                sumWeightedYYTerms.Add("IF(" + condition + "," + weightValue + "*" + xRef + "*" + xRef + ",0)");
                sumWeightedXYTerms.Add("IF(" + condition + "," + weightValue + "*" + xValue + "*" + xRef + ",0)");
            }

            // Skipped points can leave fewer than two usable terms, which cannot define a line.
            if (countTerms.Count < 2)
            {
                return false;
            }

            count = BuildFormulaSum(countTerms);
            sumWeight = BuildFormulaSum(sumWeightTerms);
            sumWeightedX = BuildFormulaSum(sumWeightedXTerms);
            sumWeightedY = BuildFormulaSum(sumWeightedYTerms);
            sumWeightedXX = BuildFormulaSum(sumWeightedXXTerms);
            sumWeightedYY = BuildFormulaSum(sumWeightedYYTerms);
            sumWeightedXY = BuildFormulaSum(sumWeightedXYTerms);
            return true;
        }

        /// <summary>
        /// If every concentration is zero, the division gives #DIV/0!, and IFERROR turns that into
        /// an empty string. With fewer than two valid pairs, the IF also yields an empty string.
        /// </summary>
        private static string BuildZeroInterceptSlopeFormulaFromParts(string count, string sumWeightedXX, string sumWeightedXY)
        {
            string denominator = sumWeightedXX;
            string slope = "" + sumWeightedXY + "/" + denominator + "";
            return "=IFERROR(IF(" + count + ">=2," + slope + ",\"\"),\"\")";
        }

        private static string BuildZeroInterceptRSquaredFormulaFromParts(string count, string sumWeightedXX, string sumWeightedYY, string sumWeightedXY)
        {
            // This is uncentered, so it differs from the linear R² whenever the data do not pass
            // through the origin.
            string denominator = "" + sumWeightedXX + "*" + sumWeightedYY + "";
            string rsq = "POWER(" + sumWeightedXY + ",2)/(" + denominator + ")";
            return "=IFERROR(IF(" + count + ">=2," + rsq + ",\"\"),\"\")";
        }

        private static string BuildLinearSlopeFormulaFromParts(string count, string sumWeight, string sumWeightedX, string sumWeightedY, string sumWeightedXX, string sumWeightedXY)
        {
            string numerator = BuildLinearNumerator(sumWeight, sumWeightedX, sumWeightedY, sumWeightedXY);
            string denominator = BuildLinearXDenominator(sumWeight, sumWeightedX, sumWeightedXX);
            return "=IFERROR(IF(" + count + ">=2," + numerator + "/" + denominator + ",\"\"),\"\")";
        }

        private static string BuildLinearInterceptFormulaFromParts(string count, string sumWeight, string sumWeightedX, string sumWeightedY, string sumWeightedXX, string sumWeightedXY)
        {
            string numerator = BuildLinearNumerator(sumWeight, sumWeightedX, sumWeightedY, sumWeightedXY);
            string denominator = BuildLinearXDenominator(sumWeight, sumWeightedX, sumWeightedXX);
            string slope = "(" + numerator + "/" + denominator + ")";
            // When Σw is zero, the division errors and the cell shows an empty string.
            return "=IFERROR(IF(" + count + ">=2,(" + sumWeightedY + "-" + slope + "*" + sumWeightedX + ")/" + sumWeight + ",\"\"),\"\")";
        }

        private static string BuildLinearRSquaredFormulaFromParts(string count, string sumWeight, string sumWeightedX, string sumWeightedY, string sumWeightedXX, string sumWeightedYY, string sumWeightedXY)
        {
            string numerator = BuildLinearNumerator(sumWeight, sumWeightedX, sumWeightedY, sumWeightedXY);
            string xDenominator = BuildLinearXDenominator(sumWeight, sumWeightedX, sumWeightedXX);
            string yDenominator = BuildLinearYDenominator(sumWeight, sumWeightedY, sumWeightedYY);
            // When every x value is the same, the x denominator is zero, and the result is an
            // empty string rather than an error.
            return "=IFERROR(IF(" + count + ">=2,POWER(" + numerator + ",2)/(" + xDenominator + "*" + yDenominator + "),\"\"),\"\")";
        }

        private static string BuildLinearCorrelationFormulaFromParts(string count, string sumWeight, string sumWeightedX, string sumWeightedY, string sumWeightedXX, string sumWeightedYY, string sumWeightedXY)
        {
            string numerator = BuildLinearNumerator(sumWeight, sumWeightedX, sumWeightedY, sumWeightedXY);
            string xDenominator = BuildLinearXDenominator(sumWeight, sumWeightedX, sumWeightedXX);
            string yDenominator = BuildLinearYDenominator(sumWeight, sumWeightedY, sumWeightedYY);
            return "=IFERROR(IF(" + count + ">=2," + numerator + "/SQRT(" + xDenominator + "*" + yDenominator + "),\"\"),\"\")";
        }

        /// <summary>
        /// Wraps the sum in parentheses so it can be multiplied or squared safely inside larger
        /// expressions. Terms a and b give "(a+b)".
        /// </summary>
        private static string BuildFormulaSum(List<string> terms)
        {
            return "(" + string.Join("+", terms) + ")";
        }

        private static string FormatFormulaNumber(double value)
        {
            // G17 with the invariant culture keeps every digit needed to round-trip the double and
            // always uses '.' as the decimal point. This lets the formula parse the same way under
            // any UI culture.
            return value.ToString("G17", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Produces SUMPRODUCT expressions over paired ranges, and only rows where both cells are
        /// numbers contribute. Without weighting, each weight is 1, so sumWeight is the same
        /// expression as count.
        /// </summary>
        private static void BuildRegressionFormulaParts(string concentrationRange, string responseRange, CalibrationWeightingMode weightingMode, out string count, out string sumWeight, out string sumWeightedX, out string sumWeightedY, out string sumWeightedXX, out string sumWeightedYY, out string sumWeightedXY)
        {
            if (weightingMode == CalibrationWeightingMode.None)
            {
                count = BuildValidPairSumProduct(concentrationRange, responseRange);
                sumWeight = count;
                sumWeightedX = BuildValidPairSumProduct(concentrationRange, responseRange, concentrationRange);
                sumWeightedY = BuildValidPairSumProduct(concentrationRange, responseRange, responseRange);
                sumWeightedXX = BuildValidPairSumProduct(concentrationRange, responseRange, concentrationRange, concentrationRange);
                sumWeightedYY = BuildValidPairSumProduct(concentrationRange, responseRange, responseRange, responseRange);
                sumWeightedXY = BuildValidPairSumProduct(concentrationRange, responseRange, concentrationRange, responseRange);
                return;
            }

            // In weighted modes, count includes only positive concentrations. The weight formula
            // is already zero for the others, so those rows add nothing to any sum.
            string weight = BuildCalibrationWeightFormula(concentrationRange, weightingMode);
            // The double minus turns the TRUE/FALSE array into 1/0 so SUMPRODUCT can multiply it.
            string positiveCondition = "--(" + concentrationRange + ">0)";

            count = BuildValidPairSumProduct(concentrationRange, responseRange, positiveCondition);
            sumWeight = BuildValidPairSumProduct(concentrationRange, responseRange, weight);
            sumWeightedX = BuildValidPairSumProduct(concentrationRange, responseRange, weight, concentrationRange);
            sumWeightedY = BuildValidPairSumProduct(concentrationRange, responseRange, weight, responseRange);
            sumWeightedXX = BuildValidPairSumProduct(concentrationRange, responseRange, weight, concentrationRange, concentrationRange);
            sumWeightedYY = BuildValidPairSumProduct(concentrationRange, responseRange, weight, responseRange, responseRange);
            sumWeightedXY = BuildValidPairSumProduct(concentrationRange, responseRange, weight, concentrationRange, responseRange);
        }

        /// <summary>
        /// For InverseX, x &gt; 0 gives 1/x, and x ≤ 0 gives 0 divided by x + (1 − x) = 1.
        /// Examples: x = 4 gives 0.25, x = 0 gives 0, and x = −2 gives 0/1. For InverseXSquare, x
        /// &gt; 0 gives 1/x², and x ≤ 0 gives 0/(x² + 1). Any other mode gives a constant weight of
        /// 1. The extra denominator terms mean non-positive concentrations never cause a division
        /// by zero.
        /// </summary>
        private static string BuildCalibrationWeightFormula(string concentrationRange, CalibrationWeightingMode weightingMode)
        {
            if (weightingMode == CalibrationWeightingMode.InverseX)
            {
                return "--(" + concentrationRange + ">0)/(" + concentrationRange + "+--(" + concentrationRange + "<=0)*(1-" + concentrationRange + "))";
            }
            if (weightingMode == CalibrationWeightingMode.InverseXSquare)
            {
                return "--(" + concentrationRange + ">0)/(POWER(" + concentrationRange + ",2)+--(" + concentrationRange + "<=0))";
            }
            return "1";
        }

        /// <summary>
        /// Multiplies the two ISNUMBER masks by each extra term, element by element, and sums the
        /// result. Passing (weight, X) gives SUMPRODUCT(--ISNUMBER(X),--ISNUMBER(Y),weight,X). Both
        /// ranges and every term must have the same shape.
        /// </summary>
        private static string BuildValidPairSumProduct(string concentrationRange, string responseRange, params string[] terms)
        {
            List<string> items = new List<string>();
            items.Add("--ISNUMBER(" + concentrationRange + ")");
            items.Add("--ISNUMBER(" + responseRange + ")");
            if (terms != null && terms.Length > 0)
            {
                items.AddRange(terms);
            }
            return "SUMPRODUCT(" + string.Join(",", items.ToArray()) + ")";
        }

        private static string BuildLinearNumerator(string sumWeight, string sumWeightedX, string sumWeightedY, string sumWeightedXY)
        {
            // The weighted covariance numerator: Σw·Σwxy − Σwx·Σwy.
            return "(" + sumWeight + "*" + sumWeightedXY + "-" + sumWeightedX + "*" + sumWeightedY + ")";
        }

        private static string BuildLinearXDenominator(string sumWeight, string sumWeightedX, string sumWeightedXX)
        {
            // The weighted x spread: Σw·Σwx² − (Σwx)². It is zero when every used x value is
            // equal.
            return "(" + sumWeight + "*" + sumWeightedXX + "-POWER(" + sumWeightedX + ",2))";
        }

        private static string BuildLinearYDenominator(string sumWeight, string sumWeightedY, string sumWeightedYY)
        {
            // The weighted y spread, built the same way from the y sums.
            return "(" + sumWeight + "*" + sumWeightedYY + "-POWER(" + sumWeightedY + ",2))";
        }

        private void ApplyCalibrationQualityColors(IWorksheet worksheet)
        {
            // A missing list box or a selection at index 0 means the intercept is fitted.
            ApplyCalibrationQualityColors(worksheet, this.listbox_quan2 == null || this.listbox_quan2.SelectedIndex == 0);
        }

        private static void ApplyCalibrationQualityColors(IWorksheet worksheet, bool interceptEnabled)
        {
            Window4.ApplyCalibrationQualityColorRows(worksheet, interceptEnabled, 2, 10000);
        }

        /// <summary>
        /// Colours the back-calculated points first, then the R² and Correl cells row by row. The
        /// scan ignores non-data rows before the first data row. After data has been seen, it stops
        /// once more than 100 non-data rows follow in a row, so smaller gaps are tolerated.
        /// </summary>
        private static void ApplyCalibrationQualityColorRows(IWorksheet worksheet, bool interceptEnabled, int firstRow, int endRow)
        {
            if (worksheet == null)
            {
                return;
            }

            Window4.ApplyCalibrationPointQualityColorRows(worksheet, interceptEnabled, firstRow, endRow);

            IRange cells = worksheet.Cells;
            int rsq0Column = FindCalibrationHeaderColumn(cells, "R^2 (Intercept=0)");
            int rsqColumn = FindCalibrationHeaderColumn(cells, "R^2");
            int correlColumn = FindCalibrationHeaderColumn(cells, "Correl");
            // Point colouring has already run at this point. The early return only skips the
            // summary columns when none of the three headers is present.
            if (rsq0Column < 0 && rsqColumn < 0 && correlColumn < 0)
            {
                return;
            }

            bool hasDataRow = false;
            int emptyRowCount = 0;
            for (int row = firstRow; row < endRow; row++)
            {
                if (!IsCalibrationDataRow(cells, row))
                {
                    if (hasDataRow)
                    {
                        emptyRowCount++;
                        if (emptyRowCount > 100)
                        {
                            break;
                        }
                    }
                    continue;
                }

                hasDataRow = true;
                emptyRowCount = 0;
                Window4.ApplyCalibrationQualityColor(cells, row, rsq0Column);
                Window4.ApplyCalibrationQualityColor(cells, row, rsqColumn);
                Window4.ApplyCalibrationQualityColor(cells, row, correlColumn);
            }
        }

        private static void ApplyCalibrationPointQualityColors(IWorksheet worksheet, bool interceptEnabled)
        {
            Window4.ApplyCalibrationPointQualityColorRows(worksheet, interceptEnabled, 2, 10000);
        }

        /// <summary>
        /// For each data row, back-calculates each response as (response − intercept) / slope and
        /// compares it with the standard in row 1. Take a standard of 10 as an example. A
        /// back-calculated value above 20 or below 6.67 is strong red. Above 12.5 or below 8.33 is
        /// light red. Anything in between is white.
        /// </summary>
        private static void ApplyCalibrationPointQualityColorRows(IWorksheet worksheet, bool interceptEnabled, int firstRow, int endRow)
        {
            if (worksheet == null)
            {
                return;
            }

            IRange cells = worksheet.Cells;
            // The first of "Slope (Intercept=0)", or else "Slope", marks where the data columns
            // end. The slope actually used depends on interceptEnabled.
            int slope0Column = FindCalibrationHeaderColumn(cells, "Slope (Intercept=0)");
            if (slope0Column < 0)
            {
                slope0Column = FindCalibrationHeaderColumn(cells, "Slope");
            }
            int slopeColumn = FindCalibrationHeaderColumn(cells, interceptEnabled ? "Slope" : "Slope (Intercept=0)");
            int interceptColumn = FindCalibrationHeaderColumn(cells, "Intercept");
            if (slope0Column < 0 || slopeColumn < 0)
            {
                return;
            }

            int lastDataColumn = slope0Column - 1;
            // Data starts at column 6, so a slope header at column 6 or earlier leaves no data
            // columns to colour.
            if (lastDataColumn < 6)
            {
                return;
            }

            bool hasDataRow = false;
            int emptyRowCount = 0;
            for (int row = firstRow; row < endRow; row++)
            {
                if (!IsCalibrationDataRow(cells, row))
                {
                    if (hasDataRow)
                    {
                        emptyRowCount++;
                        if (emptyRowCount > 100)
                        {
                            break;
                        }
                    }
                    continue;
                }

                hasDataRow = true;
                emptyRowCount = 0;
                double slope;
                // A slope of magnitude 1e-20 or less counts as missing, so it does not produce
                // huge or infinite back-calculated values.
                bool hasSlope = Window4.TryReadCalibrationDouble(cells[row, slopeColumn], out slope)
                    && !double.IsNaN(slope) && !double.IsInfinity(slope) && Math.Abs(slope) > 1e-20;
                double intercept = 0;
                // Without an intercept, the intercept stays 0. With an intercept, the intercept
                // cell must hold a finite number.
                bool hasIntercept = !interceptEnabled || (interceptColumn >= 0
                    && Window4.TryReadCalibrationDouble(cells[row, interceptColumn], out intercept)
                    && !double.IsNaN(intercept) && !double.IsInfinity(intercept));

                for (int column = 6; column <= lastDataColumn; column++)
                {
                    IRange valueCell = cells[row, column];
                    double response;
                    double standard;
                    // Cells that cannot be evaluated are reset to white, so a colour from an
                    // earlier run does not remain.
                    if (!hasSlope || !hasIntercept
                        || !Window4.TryReadCalibrationDouble(valueCell, out response)
                        || !Window4.TryReadCalibrationDouble(cells[1, column], out standard))
                    {
                        valueCell.Interior.Color = Color.FromArgb(255, 255, 255);
                        continue;
                    }

                    double recalculated = (response - intercept) / slope;
                    if (double.IsNaN(recalculated) || double.IsInfinity(recalculated))
                    {
                        valueCell.Interior.Color = Color.FromArgb(255, 255, 255);
                    }
                    else if (recalculated * 0.5 > standard || recalculated * 1.5 < standard)
                    {
                        valueCell.Interior.Color = Color.FromArgb(255, 108, 108);
                    }
                    else if (recalculated * 0.8 > standard || recalculated * 1.2 < standard)
                    {
                        valueCell.Interior.Color = Color.FromArgb(255, 208, 208);
                    }
                    else
                    {
                        valueCell.Interior.Color = Color.FromArgb(255, 255, 255);
                    }
                }
            }
        }

        /// <summary>
        /// Applies the same R² and Correl thresholds as ApplyCalibrationQualityColor, but as
        /// conditional formats that follow the cell values when they recalculate.
        /// </summary>
        private static void ApplyCalibrationQualityConditionalFormats(IWorksheet worksheet)
        {
            if (worksheet == null)
            {
                return;
            }

            IRange cells = worksheet.Cells;
            Window4.ApplyCalibrationQualityConditionalFormat(cells, FindCalibrationHeaderColumn(cells, "R^2 (Intercept=0)"));
            Window4.ApplyCalibrationQualityConditionalFormat(cells, FindCalibrationHeaderColumn(cells, "R^2"));
            Window4.ApplyCalibrationQualityConditionalFormat(cells, FindCalibrationHeaderColumn(cells, "Correl"));
        }

        private static void ApplyCalibrationQualityConditionalFormat(IRange cells, int column)
        {
            if (column < 0)
            {
                return;
            }

            // Covers rows 2 to 9999, the same span that the static colouring loop scans.
            IRange rangeCells = cells[2, column, 9999, column];
            IFormatConditions conditions = rangeCells.FormatConditions;
            // Deleting existing conditions first keeps repeated calls from stacking duplicate
            // rules.
            conditions.Delete();

            // The ≥ 0.99 rule is added first. A value of exactly 0.99, which also lies in the
            // Between range, therefore takes the green fill.
            IFormatCondition good = conditions.Add(FormatConditionType.CellValue, FormatConditionOperator.GreaterEqual, "0.99", "");
            good.Interior.Color = Color.FromArgb(224, 255, 224);
            good.StopIfTrue = true;

            IFormatCondition fair = conditions.Add(FormatConditionType.CellValue, FormatConditionOperator.Between, "0.9", "0.99");
            fair.Interior.Color = Color.FromArgb(255, 255, 175);
            fair.StopIfTrue = true;

            IFormatCondition poor = conditions.Add(FormatConditionType.CellValue, FormatConditionOperator.Less, "0.9", "");
            poor.Interior.Color = Color.FromArgb(255, 208, 208);
            poor.StopIfTrue = true;
        }

        /// <summary>
        /// Uses the same three bands as the conditional formats: 0.99 and above is green, 0.9 up to
        /// 0.99 is yellow, and anything lower, including negative correlations, is red. Non-numeric
        /// cells, such as the empty string the IFERROR formulas return, are grey.
        /// </summary>
        private static void ApplyCalibrationQualityColor(IRange cells, int row, int column)
        {
            if (column < 0)
            {
                return;
            }

            IRange valueCell = cells[row, column];
            double value;
            if (Window4.TryReadCalibrationDouble(valueCell, out value))
            {
                if (value >= 0.99)
                {
                    valueCell.Interior.Color = Color.FromArgb(224, 255, 224);
                }
                else if (value >= 0.9)
                {
                    valueCell.Interior.Color = Color.FromArgb(255, 255, 175);
                }
                else
                {
                    valueCell.Interior.Color = Color.FromArgb(255, 208, 208);
                }
            }
            else
            {
                valueCell.Interior.Color = Color.FromArgb(224, 224, 224);
            }
        }

        private void CalibrationCurve_Click(object sender, RoutedEventArgs e)
        {
            // When the main application window is a MainWindow, it handles the curve itself and
            // nothing below runs.
            MainWindow mainWindow = Application.Current?.MainWindow as MainWindow;
            if (mainWindow != null)
            {
                mainWindow.ShowSelectedCompoundCalibrationCurve();
                return;
            }

            CalibrationCurveModel model = null;
            string error = "";

            // The return statements inside the try still pass through finally, so the lock is
            // always released. The model is shown only after the lock is gone.
            this.wiz4.GetLock();
            try
            {
                IWorksheet calibrationWorksheet = this.wiz4.ActiveWorkbook.Worksheets["Calibration"];
                int row = GetSelectedCalibrationRow(calibrationWorksheet);
                if (!TryBuildCalibrationCurveModel(calibrationWorksheet, row, out model, out error))
                {
                    this.TextBox_update.Text = "Curve: " + error + " " + DateTime.Now.ToString();
                    return;
                }
                try
                {
                    // Switching to the Calibration sheet is best-effort, and a failure here does
                    // not stop the curve from being shown.
                    this.wiz4.ActiveWorksheet = calibrationWorksheet;
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                this.TextBox_update.Text = "Curve error: " + ex.Message + " " + DateTime.Now.ToString();
                return;
            }
            finally
            {
                this.wiz4.ReleaseLock();
            }

            MainWindow hostWindow = Application.Current == null ? null : Application.Current.MainWindow as MainWindow;
            if (hostWindow != null)
            {
                hostWindow.ShowCalibrationCurveDock(model);
            }
            else
            {
                CalibrationCurveWindow curveWindow = new CalibrationCurveWindow(model);
                curveWindow.Owner = this.GetReportDialogOwner();
                curveWindow.Show();
            }

            this.TextBox_update.Text = "Curve shown: " + model.Comment + " " + DateTime.Now.ToString();
        }

        /// <summary>
        /// Starts from the active cell's row, but only when the active sheet is the Calibration
        /// sheet (names compared case-insensitively). If that row is not a data row, it looks
        /// outward up to 50 rows, checking below before above at each distance. If row 10 is blank
        /// and rows 11 and 9 both hold data, it returns 11. Otherwise it falls back to the first
        /// data row, or −1 if there is none.
        /// </summary>
        private int GetSelectedCalibrationRow(IWorksheet calibrationWorksheet)
        {
            IRange cells = calibrationWorksheet.Cells;
            int selectedRow = -1;
            try
            {
                if (this.wiz4.ActiveWorksheet != null
                    && string.Equals(this.wiz4.ActiveWorksheet.Name, calibrationWorksheet.Name, StringComparison.OrdinalIgnoreCase)
                    && this.wiz4.ActiveCell != null)
                {
                    selectedRow = this.wiz4.ActiveCell.Row;
                }
            }
            catch
            {
            }

            if (IsCalibrationDataRow(cells, selectedRow))
            {
                return selectedRow;
            }

            if (selectedRow >= 0)
            {
                for (int offset = 1; offset <= 50; offset++)
                {
                    int down = selectedRow + offset;
                    if (IsCalibrationDataRow(cells, down))
                    {
                        return down;
                    }
                    int up = selectedRow - offset;
                    if (IsCalibrationDataRow(cells, up))
                    {
                        return up;
                    }
                }
            }

            return FindFirstCalibrationDataRow(cells);
        }

        private static int FindFirstCalibrationDataRow(IRange cells)
        {
            // Scans rows 2 to 9999 and returns −1 when none is a data row.
            for (int row = 2; row < 10000; row++)
            {
                if (IsCalibrationDataRow(cells, row))
                {
                    return row;
                }
            }
            return -1;
        }

        /// <summary>
        /// Rows 0 and 1 are header rows and never count, and neither do negative rows. A data row
        /// needs a non-blank compound name in column 0 that is not the header text "Compound name".
        /// </summary>
        private static bool IsCalibrationDataRow(IRange cells, int row)
        {
            if (row < 2)
            {
                return false;
            }

            string compoundName = (cells[row, 0].Text ?? "").Trim();
            if (String.IsNullOrWhiteSpace(compoundName))
            {
                return false;
            }

            return !string.Equals(compoundName, "Compound name", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Collects one point per data column that has a positive standard in row 1 and a positive
        /// response on the chosen row. It needs at least two points. It then fits the line,
        /// back-calculates each point and packages everything into a model. Each failure path sets
        /// a short message that the caller shows in the status box.
        /// </summary>
        private bool TryBuildCalibrationCurveModel(IWorksheet worksheet, int row, out CalibrationCurveModel model, out string errorMessage)
        {
            model = null;
            errorMessage = "";
            if (row < 0)
            {
                errorMessage = "select a Calibration row after running Calibration";
                return false;
            }

            IRange cells = worksheet.Cells;
            int slopeColumn = FindCalibrationHeaderColumn(cells, "Slope (Intercept=0)");
            if (slopeColumn < 0)
            {
                slopeColumn = FindCalibrationHeaderColumn(cells, "Slope");
            }
            if (slopeColumn < 0)
            {
                errorMessage = "run Calibration first";
                return false;
            }

            CalibrationWeightingMode weightingMode = GetCalibrationWeightingModeFromSheet(cells, row);

            // Max keeps column 6 in the scan even when the slope header sits earlier. A slope
            // header at column 12 gives columns 6 through 11.
            int lastDataColumn = System.Math.Max(6, slopeColumn - 1);
            List<CalibrationCurvePoint> points = new List<CalibrationCurvePoint>();

            for (int column = 6; column <= lastDataColumn; column++)
            {
                double standard;
                double response;
                if (!TryReadCalibrationDouble(cells[1, column], out standard) || !TryReadCalibrationDouble(cells[row, column], out response))
                {
                    continue;
                }
                if (standard <= 0 || response <= 0)
                {
                    continue;
                }
                string sampleName = (cells[0, column].Text ?? "").Trim();
                if (String.IsNullOrWhiteSpace(sampleName))
                {
                    // The fallback label uses the 1-based column number, so column 6 becomes
                    // "Column 7".
                    sampleName = "Column " + (column + 1).ToString(CultureInfo.InvariantCulture);
                }
                points.Add(new CalibrationCurvePoint { SampleName = sampleName, Concentration = standard, Response = response, SourceRow = row, SourceColumn = column });
            }

            if (points.Count < 2)
            {
                errorMessage = "no calibration points on the selected row";
                return false;
            }

            // Index 0 means the intercept is fitted, the same rule the colouring code uses.
            bool interceptEnabled = this.listbox_quan2.SelectedIndex == 0;
            // This is called on the same points list before TryCalculateRegression, so any change
            // it makes to the points is seen by the fit.
            Window4.ApplyCalibrationPointUseStateFromSlopeFormula(cells, row, interceptEnabled, points);
            double slope;
            double intercept;
            double rsq;
            if (!TryCalculateRegression(points, interceptEnabled, weightingMode, out slope, out intercept, out rsq))
            {
                errorMessage = "regression failed";
                return false;
            }

            CalibrationCurveWindow.BackCalculate(points, slope, intercept);

            // The adjusted values start equal to the fitted ones. ApplyCurveAction lets the curve
            // view hand a model back to this window.
            model = new CalibrationCurveModel
            {
                CompoundName = (cells[row, 0].Text ?? "").Trim(),
                Comment = (cells[row, 1].Text ?? "").Trim(),
                InterceptEnabled = interceptEnabled,
                WeightingMode = weightingMode,
                SourceRow = row,
                Slope = slope,
                Intercept = intercept,
                RSquared = rsq,
                AdjustedSlope = slope,
                AdjustedIntercept = intercept,
                AdjustedRSquared = rsq,
                Points = points,
                ApplyCurveAction = ApplyCalibrationCurveModel
            };
            PopulateSelectedCalibrationSamples(worksheet, model);
            return true;
        }
    }
}
