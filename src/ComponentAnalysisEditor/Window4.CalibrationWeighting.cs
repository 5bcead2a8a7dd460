/*
 * Writes regression formulas (slope, intercept, R², correlation and their zero-intercept forms)
 * into the "Calibration" worksheet, finding each target column by its header text in row 0. It
 * does this either for one compound row from a CalibrationCurveModel or for every data row with a
 * chosen weighting. Helpers read existing slope formulas back into sets of point columns, so a
 * row's chosen subset of points survives a later re-weighting. Workbook access runs between
 * wiz4.GetLock and wiz4.ReleaseLock; calibration edits set concentrationCalibrationEdit,
 * invalidate concentration judgements first and queue new ones only after success. The rest covers
 * data-bar formatting, response scaling and colouring, PCA for the Stats view, and keeping
 * concentration judgements in step with settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SpreadsheetGear;


namespace ComponentAnalysisEditor
{
	public partial class Window4 : Window

	{

        /// <summary>
        /// Returns null on success or an error message otherwise; it refuses to run while the live
        /// report is closed, being applied or pending, so the formulas are not written during a
        /// report update.
        /// </summary>
        private string ApplyCalibrationCurveModel(
			CalibrationCurveModel model)
		{
			if (liveReportClosed)
				return "The Report sheet is closed.";
			if (liveReportApplying || IsLiveReportPending)
				return "Wait for the Report update to finish before applying a calibration curve.";
			if (model == null)
				return "model is null";

			// A null Points list counts as empty. Kept points must be included, have finite
			// concentration and response, and point at a real source cell; sorting by
			// concentration gives the formula builder its points in ascending order.
			var usedPoints = (model.Points ?? new List<CalibrationCurvePoint>())
				.Where(p =>
					p != null &&
					!p.IsExcluded &&
					!double.IsNaN(p.Concentration) &&
					!double.IsInfinity(p.Concentration) &&
					!double.IsNaN(p.Response) &&
					!double.IsInfinity(p.Response) &&
					p.SourceRow >= 0 &&
					p.SourceColumn >= 0)
				.OrderBy(p => p.Concentration)
				.ToList();

			// A line needs two points, e.g. three points with one excluded still pass, but two
			// points with one excluded do not.
			if (usedPoints.Count < 2)
				return "at least two used calibration points are required";
			// Input and revision are captured before any edit so the judgements queued in finally
			// refer to the state this edit started from.
			var appliedInput = appliedLiveInput;
			var appliedRevision = liveReportRevision;
			bool complete = false;
			concentrationCalibrationEdit = true;
			bool locked = false;
			try
			{
				// locked records whether finally must release the lock, because the lock is
				// dropped and retaken in the middle of the method.
				wiz4.GetLock();
				locked = true;
				var workbook = wiz4.ActiveWorkbook;

				if (workbook == null)
					return "workbook is not available";

				var sheet = workbook.Worksheets["Calibration"];
				var cells = sheet.Cells;
				// A negative model row falls back to the row of the lowest-concentration used
				// point.
				int compoundRow = model.SourceRow >= 0 ? model.SourceRow : usedPoints[0].SourceRow;
                // Targets are read under the lock, then the lock is released while their results
                // are invalidated and taken again; locked is cleared first so a throw in between
                // does not release twice.
                var concentrationTargets = GetConcentrationTargetsForCalibrationRows(workbook,
                    appliedInput, new[] { compoundRow });
                wiz4.ReleaseLock();
                locked = false;
                InvalidateConcentrationResultJudgements(concentrationTargets);
                wiz4.GetLock();
                locked = true;

                string xAddress;
				string yAddress;
				string xRef;
				string yRef;
				string dataRef;
				string newLabelXY;
				string zeroYDataRef;
				// Builds the shared formula fragments for only the used points, with the model's
				// weighting, so every statistic below refers to the same cells.
				if (!TryBuildSubsetRegressionFormulaParts(
					cells,
					usedPoints,
					model.WeightingMode,
					out xAddress,
					out yAddress,
					out xRef,
					out yRef,
					out dataRef,
					out zeroYDataRef,
					out newLabelXY))
				{
					return "failed to build calibration formulas";
				}

				// Either the zero-intercept pair or the linear trio is enough to count as success;
				// only when neither set of headers exists does the method fail.
				bool wroteStatistics = false;

				int slope0Col = FindCalibrationHeaderColumn(
					cells,
					@"Slope (Intercept=0)");

				int r20Col = FindCalibrationHeaderColumn(
					cells,
					@"R^2 (Intercept=0)");

				// The zero-intercept pair is written only when both of its headers are present.
				if (slope0Col >= 0 && r20Col >= 0)
				{
					cells[compoundRow, slope0Col].Value =
						BuildZeroInterceptSlopeFormulaFromParts(
							xAddress,
							dataRef,
							newLabelXY);

					cells[compoundRow, r20Col].Value =
						BuildZeroInterceptRSquaredFormulaFromParts(
							xAddress,
							dataRef,
							zeroYDataRef,
							newLabelXY);

					wroteStatistics = true;
				}

				int slopeCol = FindCalibrationHeaderColumn(
					cells,
					"Slope");

				int interceptCol = FindCalibrationHeaderColumn(
					cells,
					"Intercept");

				int r2Col = FindCalibrationHeaderColumn(
					cells,
					"R^2");

				int correlCol = FindCalibrationHeaderColumn(
					cells,
					"Correl");

				// Slope, Intercept and R^2 must all be present; Correl is optional within this
				// group.
				if (slopeCol >= 0 && interceptCol >= 0 && r2Col >= 0)
				{
					cells[compoundRow, slopeCol].Value =
						BuildLinearSlopeFormulaFromParts(
							xAddress,
							yAddress,
							xRef,
							yRef,
							dataRef,
							newLabelXY);

					cells[compoundRow, interceptCol].Value =
						BuildLinearInterceptFormulaFromParts(
							xAddress,
							yAddress,
							xRef,
							yRef,
							dataRef,
							newLabelXY);

					cells[compoundRow, r2Col].Value =
						BuildLinearRSquaredFormulaFromParts(
							xAddress,
							yAddress,
							xRef,
							yRef,
							dataRef,
							zeroYDataRef,
							newLabelXY);

					if (correlCol >= 0)
					{
						cells[compoundRow, correlCol].Value =
							BuildLinearCorrelationFormulaFromParts(
								xAddress,
								yAddress,
								xRef,
								yRef,
								dataRef,
								zeroYDataRef,
								newLabelXY);
					}

					wroteStatistics = true;
				}

				if (!wroteStatistics)
					return "Calibration statistic columns were not found";

				// Recalculation runs before colouring so the quality colours are applied after the
				// new formulas have been recalculated.
				if (wiz4.ActiveWorkbookSet != null)
					wiz4.ActiveWorkbookSet.Calculate();

				// The displayed values are formula results; do not write constant numbers back.
				ApplyCalibrationQualityColors(sheet);

				// Weighting is written only if the sheet has that header; it is not created here.
				int weightingCol = FindCalibrationHeaderColumn(cells, "Weighting");
				if (weightingCol >= 0)
					cells[compoundRow, weightingCol].Value = CalibrationWeighting.GetDisplayName(model.WeightingMode);
				PopulateSelectedCalibrationSamples(sheet, model);
				RememberLiveCalibrationOverride(sheet, compoundRow, model);

				TextBox_update.Text =
					"Curve applied without deleting point values: "
					+ model.Comment
					+ " "
					+ DateTime.Now.ToString();
				// complete is set only on this path, so early returns and exceptions leave
				// judgements unqueued in finally.
				complete = true;
				return null;
			}
			catch (Exception ex)
			{
				// Exceptions become the returned message; finally still releases the lock and
				// clears the edit flag.
				return ex.Message;
			}
			finally
			{
				if (locked) wiz4.ReleaseLock();
				concentrationCalibrationEdit = false;
				if (complete) QueueConcentrationJudgementsAfterCalibration(appliedInput, appliedRevision);
			}
		}

		/// <summary>
		/// Column choice follows interceptEnabled; with no intercept, intercept stays 0.0. A
		/// missing or unreadable slope fails the read, but R^2 is read best-effort and its result
		/// ignored, so an unreadable R^2 does not make the method fail.
		/// </summary>
		private static bool TryReadRegressionFromSheet(
			SpreadsheetGear.IRange cells,
			int row,
			bool interceptEnabled,
			out double slope,
			out double intercept,
			out double rSquared)
		{
			slope = double.NaN;
			intercept = 0.0;
			rSquared = double.NaN;

			var slopeColumn = FindCalibrationHeaderColumn(
				cells,
				interceptEnabled ? "Slope" : "Slope (Intercept=0)");

			var interceptColumn = FindCalibrationHeaderColumn(
				cells,
				"Intercept");

			var r2Column = FindCalibrationHeaderColumn(
				cells,
				interceptEnabled ? "R^2" : "R^2 (Intercept=0)");

			if (slopeColumn < 0 || r2Column < 0)
				return false;

			if (!TryReadCalibrationDouble(cells[row, slopeColumn], out slope))
				return false;

			if (interceptEnabled)
			{
				if (interceptColumn < 0)
					return false;

				if (!TryReadCalibrationDouble(cells[row, interceptColumn], out intercept))
					return false;
			}

			TryReadCalibrationDouble(cells[row, r2Column], out rSquared);
			return true;
		}

		/// <summary>
		/// Rewrites IsExcluded for every point from the columns its row's slope formula references;
		/// slope formulas without "IF(ISNUMBER(" or with fewer than two referenced columns leave
		/// the points as they were.
		/// </summary>
		private static void ApplyCalibrationPointUseStateFromSlopeFormula(
			SpreadsheetGear.IRange cells,
			int row,
			bool interceptEnabled,
			List<CalibrationCurvePoint> points)
		{
			if (cells == null || points == null || points.Count == 0) return;
			int slopeColumn = FindCalibrationHeaderColumn(cells, interceptEnabled ? "Slope" : "Slope (Intercept=0)");
			if (slopeColumn < 0) return;
			string formula = GetCellFormulaText(cells[row, slopeColumn]);
			if (string.IsNullOrWhiteSpace(formula) || formula.IndexOf("IF(ISNUMBER(", StringComparison.OrdinalIgnoreCase) < 0)
				return;
			var usedColumns = ExtractCalibrationPointColumnsFromFormula(formula, row);
			if (usedColumns.Count < 2) return;
			foreach (var pt in points)
				pt.IsExcluded = !usedColumns.Contains(pt.SourceColumn);
		}

		/// <summary>
		/// Prefers the formula text and falls back to the value as a string; null cells and read
		/// exceptions give an empty string.
		/// </summary>
		private static string GetCellFormulaText(SpreadsheetGear.IRange cell)
		{
			if (cell == null) return "";
			try
			{
				string f = System.Convert.ToString(cell.Formula, System.Globalization.CultureInfo.InvariantCulture);
				if (!string.IsNullOrWhiteSpace(f)) return f;
			}
			catch { }
			try { return System.Convert.ToString(cell.Value, System.Globalization.CultureInfo.InvariantCulture) ?? ""; }
			catch { return ""; }
		}

		/// <summary>
		/// Collects the zero-based column indexes of A1 references that sit on sourceRow.
		/// References may carry a sheet prefix and $ signs; the look-arounds keep matches from
		/// starting or ending inside longer names. Example: "$H$5" with sourceRow 4 gives row 5-1 =
		/// 4, so column H (7) is added; references on other rows are skipped.
		/// </summary>
		private static HashSet<int> ExtractCalibrationPointColumnsFromFormula(string formula, int sourceRow)
		{
			var result = new HashSet<int>();
			if (string.IsNullOrWhiteSpace(formula)) return result;
			// Upper-casing lets lower-case references match the upper-case pattern.
			string upper = formula.ToUpperInvariant();
			var matches = System.Text.RegularExpressions.Regex.Matches(
				upper,
				@"(?<![A-Z0-9_])(?:'[^']+'!|[A-Z0-9_]+!)?\$?([A-Z]{1,3})\$?(\d+)(?![A-Z0-9_])");
			foreach (System.Text.RegularExpressions.Match m in matches)
			{
				int row;
				if (!int.TryParse(m.Groups[2].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out row))
					continue;
				if (row - 1 != sourceRow) continue;
				int col = ExcelColumnNameToIndex(m.Groups[1].Value);
				if (col >= 0) result.Add(col);
			}
			return result;
		}

		/// <summary>
		/// Bijective base-26: "A" gives 0, "Z" gives 25, "AA" gives 1*26+1-1 = 26; any non-letter
		/// gives -1.
		/// </summary>
		private static int ExcelColumnNameToIndex(string columnName)
		{
			if (string.IsNullOrWhiteSpace(columnName)) return -1;
			int result = 0;
			string name = columnName.Trim().ToUpperInvariant();
			for (int i = 0; i < name.Length; i++)
			{
				char ch = name[i];
				if (ch < 'A' || ch > 'Z') return -1;
				result = result * 26 + (ch - 'A' + 1);
			}
			return result - 1;
		}

		/// <summary>
		/// Scans header row 0 across the first 500 columns with a trimmed, case-insensitive exact
		/// match, so "Slope" does not match "Slope (Intercept=0)"; the first match wins and -1
		/// means not found.
		/// </summary>
		private static int FindCalibrationHeaderColumn(
			SpreadsheetGear.IRange cells,
			string header)
		{
			const int maxColumns = 500;

			for (int c = 0; c < maxColumns; c++)
			{
				string value = (cells[0, c].Text ?? "").Trim();

				if (string.Equals(value, header, StringComparison.OrdinalIgnoreCase))
					return c;
			}

			return -1;
		}

		private static bool TryReadCalibrationDouble(SpreadsheetGear.IRange cell, out double value)
		{
			return TryReadReportNumber(cell, out value);
		}

		private static bool TryParseCalibrationDoubleText(string text, out double value)
		{
			return TryReadReportNumberValue(text, out value);
		}

		private static bool TryCalculateRegression(
			List<CalibrationCurvePoint> points,
			bool interceptEnabled,
			CalibrationWeightingMode weightingMode,
			out double slope,
			out double intercept,
			out double rSquared)
		{
			return CalibrationWeighting.TryCalculateRegression(points, interceptEnabled, weightingMode, out slope, out intercept, out rSquared);
		}

		/// <summary>
		/// Index 1 maps to InverseX and 2 to InverseXSquare; any other index, or no combo box, maps
		/// to None.
		/// </summary>
		private CalibrationWeightingMode GetSelectedCalibrationWeightingMode()
		{
			if (calibrationWeightingComboBox == null) return CalibrationWeightingMode.None;
			if (calibrationWeightingComboBox.SelectedIndex == 1) return CalibrationWeightingMode.InverseX;
			if (calibrationWeightingComboBox.SelectedIndex == 2) return CalibrationWeightingMode.InverseXSquare;
			return CalibrationWeightingMode.None;
		}

		/// <summary>
		/// A parseable Weighting cell on the row wins; otherwise the combo box selection is used.
		/// </summary>
		private CalibrationWeightingMode GetCalibrationWeightingModeFromSheet(SpreadsheetGear.IRange cells, int row)
		{
			int col = FindCalibrationHeaderColumn(cells, "Weighting");
			if (col >= 0)
			{
				if (CalibrationWeighting.TryParse(cells[row, col].Text, out var parsed)) return parsed;
			}
			return GetSelectedCalibrationWeightingMode();
		}

		/// <summary>
		/// Returns silently while the report is busy. Unlike the single-curve path, it invalidates
		/// all concentration judgements before editing, because every calibration row is rewritten.
		/// </summary>
		private void ApplyRegressionWeighting_Click(object sender, RoutedEventArgs e)
		{
			if (liveReportClosed || liveReportApplying || IsLiveReportPending) return;
			var appliedInput = appliedLiveInput;
			var appliedRevision = liveReportRevision;
			bool complete = false;
			InvalidateConcentrationJudgements();
			concentrationCalibrationEdit = true;
			var selectedWeighting = GetSelectedCalibrationWeightingMode();
			// The lock is taken before try, so finally always releases it, including on the early
			// returns.
			wiz4.GetLock();
			try
			{
				var workbook = wiz4.ActiveWorkbook;
				if (workbook == null) { TextBox_update.Text = "Calibration workbook is not available."; return; }
				var sheet = workbook.Worksheets["Calibration"];
				if (!TryApplyRegressionWeightingToSheet(sheet, selectedWeighting, out string error))
				{
					TextBox_update.Text = "Weighting failed: " + error;
					return;
				}
				if (wiz4.ActiveWorkbookSet != null) wiz4.ActiveWorkbookSet.Calculate();
				ApplyCalibrationQualityColors(sheet);
				// The weighting is remembered only after the sheet was rewritten and recalculated.
				RememberLiveCalibrationWeighting(selectedWeighting);
				TextBox_update.Text = "Regression weighting applied: " + CalibrationWeighting.GetDisplayName(selectedWeighting) + " " + DateTime.Now.ToString();
				complete = true;
			}
			catch (Exception ex)
			{
				TextBox_update.Text = "Weighting failed: " + ex.Message;
			}
			finally
			{
				wiz4.ReleaseLock();
				concentrationCalibrationEdit = false;
				if (complete) QueueConcentrationJudgementsAfterCalibration(appliedInput, appliedRevision);
			}
		}

		/// <summary>
		/// Needs all six statistic headers. Point columns run from column 6 up to the column before
		/// "Slope (Intercept=0)", with concentrations in row 1. Each data row keeps its applied
		/// subset if its slope formula names one, otherwise uses the whole point range; a subset
		/// that fails to build leaves that row's formulas untouched.
		/// </summary>
		private static bool TryApplyRegressionWeightingToSheet(SpreadsheetGear.IWorksheet worksheet, CalibrationWeightingMode weightingMode, out string errorMessage)
		{
			errorMessage = "";
			if (worksheet == null) { errorMessage = "Calibration sheet is not available."; return false; }
			var cells = worksheet.Cells;
			int slope0Col = FindCalibrationHeaderColumn(cells, "Slope (Intercept=0)");
			int slopeCol = FindCalibrationHeaderColumn(cells, "Slope");
			int interceptCol = FindCalibrationHeaderColumn(cells, "Intercept");
			int r20Col = FindCalibrationHeaderColumn(cells, "R^2 (Intercept=0)");
			int r2Col = FindCalibrationHeaderColumn(cells, "R^2");
			int correlCol = FindCalibrationHeaderColumn(cells, "Correl");
			if (slope0Col < 0 || slopeCol < 0 || interceptCol < 0 || r20Col < 0 || r2Col < 0 || correlCol < 0)
			{
				errorMessage = "Run Calibration first.";
				return false;
			}

			// Example: "Slope (Intercept=0)" in column 12 gives point columns 6 to 11.
			int firstPointColumn = 6;
			int lastPointColumn = slope0Col - 1;
			if (lastPointColumn < firstPointColumn) { errorMessage = "No calibration points were found."; return false; }
			int firstDataRow = FindFirstCalibrationDataRow(cells);
			if (firstDataRow < 0) { errorMessage = "No calibration rows were found."; return false; }
			int weightingCol = EnsureCalibrationWeightingColumn(cells, correlCol);
			// Row 1 of the point columns is the shared range each row's formulas use for
			// concentrations.
			string pointRange = cells[1, firstPointColumn, 1, lastPointColumn].Address;
			// Rows are processed until IsCalibrationDataRow reports the first row that is not
			// calibration data.
			for (int row = firstDataRow; IsCalibrationDataRow(cells, row); row++)
			{
				string xAddress, yAddress, xRef, yRef, dataRef, zeroYDataRef, rowLabel;
				var appliedPoints = TryBuildAppliedCalibrationSubset(cells, row, firstPointColumn, lastPointColumn, slopeCol);
				if (appliedPoints != null)
				{
					if (!TryBuildSubsetRegressionFormulaParts(cells, appliedPoints, weightingMode, out xAddress, out yAddress, out xRef, out yRef, out dataRef, out zeroYDataRef, out rowLabel))
						continue;
				}
				else
				{
					string rowRange = cells[row, firstPointColumn, row, lastPointColumn].Address;
					BuildRegressionFormulaParts(pointRange, rowRange, weightingMode, out xAddress, out yAddress, out xRef, out yRef, out dataRef, out zeroYDataRef, out rowLabel);
				}
				cells[row, slope0Col].Value = BuildZeroInterceptSlopeFormulaFromParts(xAddress, dataRef, rowLabel);
				cells[row, r20Col].Value = BuildZeroInterceptRSquaredFormulaFromParts(xAddress, dataRef, zeroYDataRef, rowLabel);
				cells[row, slopeCol].Value = BuildLinearSlopeFormulaFromParts(xAddress, yAddress, xRef, yRef, dataRef, rowLabel);
				cells[row, interceptCol].Value = BuildLinearInterceptFormulaFromParts(xAddress, yAddress, xRef, yRef, dataRef, rowLabel);
				cells[row, r2Col].Value = BuildLinearRSquaredFormulaFromParts(xAddress, yAddress, xRef, yRef, dataRef, zeroYDataRef, rowLabel);
				cells[row, correlCol].Value = BuildLinearCorrelationFormulaFromParts(xAddress, yAddress, xRef, yRef, dataRef, zeroYDataRef, rowLabel);
				if (weightingCol >= 0) cells[row, weightingCol].Value = CalibrationWeighting.GetDisplayName(weightingMode);
			}
			return true;
		}

		/// <summary>
		/// Reuses an existing Weighting column, otherwise claims the column after Correl only if
		/// its header is blank; -1 tells callers to skip writing the weighting.
		/// </summary>
		private static int EnsureCalibrationWeightingColumn(SpreadsheetGear.IRange cells, int correlationColumn)
		{
			int existing = FindCalibrationHeaderColumn(cells, "Weighting");
			if (existing >= 0) return existing;
			int column = correlationColumn + 1;
			if (column >= 0 && string.IsNullOrWhiteSpace(cells[0, column].Text))
			{
				cells[0, column].Value = "Weighting";
				return column;
			}
			return -1;
		}

		/// <summary>
		/// Rebuilds the point subset a row's slope formula already uses, taking each point's
		/// concentration from row 1 in column order; Response is left unset. Columns with
		/// unreadable concentrations are dropped, and null (fewer than two points) tells the caller
		/// to fall back to the full row range.
		/// </summary>
		private static List<CalibrationCurvePoint> TryBuildAppliedCalibrationSubset(
			SpreadsheetGear.IRange cells,
			int row,
			int firstPointColumn,
			int lastPointColumn,
			int slopeColumn)
		{
			string formula = GetCellFormulaText(cells[row, slopeColumn]);
			if (string.IsNullOrWhiteSpace(formula) || formula.IndexOf("IF(ISNUMBER(", StringComparison.OrdinalIgnoreCase) < 0) return null;
			var usedColumns = ExtractCalibrationPointColumnsFromFormula(formula, row);
			if (usedColumns.Count < 2) return null;
			var points = new List<CalibrationCurvePoint>();
			for (int c = firstPointColumn; c <= lastPointColumn; c++)
			{
				if (!usedColumns.Contains(c)) continue;
				if (!TryReadCalibrationDouble(cells[1, c], out double xValue)) continue;
				points.Add(new CalibrationCurvePoint { Concentration = xValue, SourceRow = row, SourceColumn = c });
			}
			return points.Count >= 2 ? points : null;
		}

		/// <summary>
		/// Reads the data-bar minimum and maximum with the current culture; a bad value reports an
		/// error and returns before the lock is taken.
		/// </summary>
		private void Button_Data_Bar_Click(object sender, RoutedEventArgs e)
        {

            string strMin = TextBox_update2.Text;
            string strMax = TextBox_update_sachi.Text;
            double dblMin = 0;
            double dblMax = 0;
            double tempNum = 0;

            if (double.TryParse(strMin, out tempNum)) dblMin = tempNum;
            else
            {
                TextBox_update.Text = "Data bar Min value Error " + DateTime.Now.ToString();
                return;
            }

            if (double.TryParse(strMax, out tempNum)) dblMax = tempNum;
            else
            {
                TextBox_update.Text = "Data bar Max value Error " + DateTime.Now.ToString();
                return;
            }




            // Conditional formats on the whole active worksheet are deleted and replaced by one
            // data bar, so repeated clicks do not stack bars.
            wiz4.GetLock();


            try
            {

            IFormatConditions conditions;
            IDataBarBorder border;

            // Modify the active worksheet.
            conditions = wiz4.ActiveWorksheet.Cells.FormatConditions;

            // Start fresh everytime this button is clicked.
            conditions.Delete();

            // Add a databar to the range.
            IDatabar databar = conditions.AddDatabar().Databar;

            // Set required color properties of the bar border.
            // In this case, implement a solid border of theme-color index 4.
            border = databar.BarBorder;
            border.Type = DataBarBorderType.Solid;
            border.Color.ThemeColor = SpreadsheetGear.Themes.ColorSchemeIndex.Accent1;

            // Set the minium and maximum color settings of the databar based
            // on constant values.
            databar.MinPoint.Modify(ConditionValueTypes.Number, dblMin);
            // Both ends are fixed numbers, so the bar length does not follow the data range.
            databar.MaxPoint.Modify(ConditionValueTypes.Number, dblMax);

            }
            finally
            {

            wiz4.ReleaseLock();

            }


            return;

        }


        /// <summary>
        /// Scales small responses and colours each calibration cell by how well the back-calculated
        /// value matches row 1.
        /// </summary>
        private void Weighting_Click(object sender, RoutedEventArgs e)
        {

            wiz4.GetLock();


            try
            {

                IWorkbook workbook = wiz4.ActiveWorkbook;
                if (workbook == null) { TextBox_update.Text = "Calibration workbook is not available."; return; }

                    var cells = workbook.Worksheets["Calibration"].Cells;


                int compound_count = 1;

                // Point columns start at 6; after the first loop l is the first column with an
                // empty header, and the slope and intercept columns below are located relative to
                // it.
                int l = 6;


                // The scale factor is a power of ten from the combo box, e.g. index 2 gives 100.
                double Number= Math.Pow(10, numberComboBox.SelectedIndex);


                cells[1, 5].Value = "On the calculation";
                cells[2, 5].Value = "Conc.";




                // Columns whose header is not a concentration are skipped. For the rest, the row 1
                // value is copied to row 2 first, so row 2 keeps the unscaled value.
                for (; cells[0, l].Text != ""; l++)
                {
                    double concentration;
                    if (!TryGetCalibrationConcentration(cells[0, l].Text, out concentration)) continue;

                    cells[2, l].Value = cells[1, l].Value;
                    // When the row 1 response is below the factor, each row from 3 down to the
                    // first null cell and row 1 itself are multiplied by it, e.g. 0.5 with factor
                    // 100 becomes 50.
                    if (ReadReportResponse(cells[1, l]) < Number)
                    {
                        compound_count = 3;
                        for (; cells[compound_count, l].Value != null; compound_count++)
                        {
                            double tempValue; if (TryReadReportNumber(cells[compound_count, l], out tempValue)) cells[compound_count, l].Value = tempValue * Number;

                        }

                        cells[2, l].Value = cells[1, l].Value;
                        cells[1, l].Value = ReadReportResponse(cells[1, l]) * Number;
                    }
                
                
                
                }


                double weight_Slp = 0;
                double weight_Int = 0;
                double y_value = 0;

                compound_count = 0;
                // Walks compound rows from row 3 until column 0 is blank.
                while (cells[compound_count + 3, 0].Text != "")
                {
                //compound_count 正規化ピーク面積が入っている回数を計測する

                    double x_value = 0;
                    weight_Slp = 0;
                    y_value = 0;

                    // Slope comes from column l+3 when the first listbox_quan2 entry is selected,
                    // otherwise from l+2; intercept always comes from l+4; unreadable values
                    // become 0.
                    object obj = cells[compound_count + 3, l + 2].Value;

                    if (listbox_quan2.SelectedIndex == 0) obj = cells[compound_count + 3, l + 3].Value;
                    if (!TryReadReportNumberValue(obj, out weight_Slp)) weight_Slp = 0;


                    obj = cells[compound_count + 3, l + 4].Value;
                    if (!TryReadReportNumberValue(obj, out weight_Int)) weight_Int = 0;

                    for (int i = 6; i < l; i++)
                    {
                        if (cells[compound_count + 3, i].Value?.ToString() != null & cells[1, i].Value?.ToString() != null)
                        {
                            

                            // A missing or unreadable cell on either side sets both x and y to 0
                            // for the comparison.
                            if (!TryReadReportNumber(cells[compound_count + 3, i], out x_value)) { x_value = 0; y_value = 0; }
                            if (!TryReadReportNumber(cells[1, i], out y_value)) { x_value = 0; y_value = 0; }
                        }
                        else
                        {
                            x_value = 0;
                            y_value = 0;
                        }


                        // (x - intercept) / slope is compared with y: outside 50–150% gets the
                        // first tint and outside 80–120% the second. Example: x=110, intercept=10,
                        // slope=1 gives 100; y=70 is below 80 but above 50, so it gets the second
                        // tint.
                        if ((x_value - weight_Int) / weight_Slp * 0.5 > y_value || (x_value - weight_Int) / weight_Slp * 1.5 < y_value)
                        {
                            cells[compound_count + 3, i].Interior.Color = SpreadsheetGear.Color.FromArgb(255, 108, 108);
                        }
                        else if ((x_value - weight_Int) / weight_Slp * 0.8 > y_value || (x_value - weight_Int) / weight_Slp * 1.2 < y_value)
                        {
                            cells[compound_count + 3, i].Interior.Color = SpreadsheetGear.Color.FromArgb(255, 208, 208);
                        }
                        else
                        {
                            // Values within 80–120% are reset to white, clearing colour from
                            // earlier runs.
                            cells[compound_count + 3, i].Interior.Color = SpreadsheetGear.Color.FromArgb(255, 255, 255);
                        }
                    }


                    compound_count++;
                }

            }
            finally
            {


                wiz4.ReleaseLock();
            }





        }

        /// <summary>
        /// Waits for the live report update or for cancellation, whichever comes first;
        /// cancellation ends only the wait, since the update task is given no token here. A false
        /// result or a closed report becomes an InvalidOperationException with the report's error
        /// text.
        /// </summary>
        private async Task EnsureStatisticsSummaryAsync(CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            var update = EnsureLiveReportCurrentAsync();
            var cancelled = new TaskCompletionSource<bool>();
            using (var registration = cancellation.Register(() => cancelled.TrySetCanceled()))
            {
                await Task.WhenAny(update, cancelled.Task);
                cancellation.ThrowIfCancellationRequested();
                if (!await update || IsLiveReportClosed)
                    throw new InvalidOperationException(LiveReportError ?? "Summary could not be updated for Stats.");
            }
        }

        /// <summary>
        /// Snapshots the report signature, revision, group mode, group names and workbook, and
        /// returns a check that any of them changed. The revision is compared only when there is no
        /// signature, and the workbook is compared by identity under the lock.
        /// </summary>
        private Func<bool> CaptureStatisticsSourceValidity(PcaInput input)
        {
            IWorkbook workbook;
            string signature = LiveReportSourceSignature;
            long revision = LiveReportRevision;
            int groupMode = AppConfig.GetPcaGroupMode();
            var groupNames = BuildPcaScoreGroupNames(input.RawSampleNames, false);
            wiz4.GetLock();
            try { workbook = wiz4.ActiveWorkbook; }
            finally { wiz4.ReleaseLock(); }
            return () =>
            {
                if (IsLiveReportClosed || IsLiveReportPending || signature != LiveReportSourceSignature ||
                    (signature == null && revision != LiveReportRevision))
                    return false;
                if (groupMode != AppConfig.GetPcaGroupMode() ||
                    !groupNames.SequenceEqual(BuildPcaScoreGroupNames(input.RawSampleNames, false), StringComparer.Ordinal))
                    return false;
                wiz4.GetLock();
                try { return workbook == wiz4.ActiveWorkbook; }
                finally { wiz4.ReleaseLock(); }
            };
        }

        /// <summary>
        /// Validity is checked before and after the background work, so results from a report that
        /// changed meanwhile are thrown away as cancellation. Group names are built on the calling
        /// thread; the worker only builds the input and runs PCA.
        /// </summary>
        private async Task<PcaExecutionResult> RunSelectedPcaAnalysisAsync(
            PcaInput source,
            IList<int> selectedCompoundIndices,
            CancellationToken cancellation,
            Func<bool> sourceIsCurrent)
        {
            cancellation.ThrowIfCancellationRequested();
            if (!sourceIsCurrent())
                throw new OperationCanceledException("Summary changed. Reopen Stats.", cancellation);
            var selected = selectedCompoundIndices.ToList();
            var sampleGroups = BuildPcaScoreGroupNames(source.RawSampleNames, scoreByCompound: false);
            var compoundGroups = BuildPcaScoreGroupNames(source.RawCompoundNames, scoreByCompound: true);
            var workerResult = await Task.Run(() =>
            {
                if (!TryBuildSelectedPcaInputCore(source, selected, sampleGroups, compoundGroups,
                    cancellation, out var builtInput, out var buildError))
                    return new PcaWorkerResult { Error = buildError };
                var analysis = CalculatePcaCore(builtInput.Values, PcaMaxComponents, cancellation);
                return new PcaWorkerResult { Input = builtInput, Result = analysis,
                    Error = analysis == null || analysis.ComponentCount < 2
                        ? "PCA requires at least two valid components." : null };
            }, cancellation);
            cancellation.ThrowIfCancellationRequested();
            if (!sourceIsCurrent())
                throw new OperationCanceledException("Summary changed. Reopen Stats.", cancellation);
            var execution = new PcaExecutionResult();
            if (workerResult.Error != null) { execution.ErrorMessage = workerResult.Error; return execution; }
            var selectedInput = workerResult.Input;
            var pca = workerResult.Result;
            int groupMode = AppConfig.GetPcaGroupMode();
            // Each score row takes the colour configured for its group under the current group
            // mode.
            for (int rowIndex = 0; rowIndex < selectedInput.SampleNames.Count; rowIndex++)
            {
                string groupName = GetPcaScoreGroupName(selectedInput, rowIndex, groupMode);
                string color = AppConfig.GetSampleGroupColorHex(groupName);
                execution.Scores.Add(new PcaScorePoint
                {
                    SampleName = selectedInput.SampleNames[rowIndex], GroupName = groupName,
                    ColorHex = color, PC1 = pca.Scores[rowIndex, 0], PC2 = pca.Scores[rowIndex, 1]
                });
            }
            execution.Pc1Variance = pca.ExplainedVariance[0];
            execution.Pc2Variance = pca.ExplainedVariance[1];
            execution.ScoreLabel = selectedInput.ScoreLabel;
            execution.PreprocessDescription = selectedInput.PreprocessDescription;
            // When scoring by compound the rows are compounds, so the sample count comes from the
            // raw sample names instead.
            execution.UsedSampleCount = selectedInput.ScoreByCompound
                ? selectedInput.RawSampleNames.Count : selectedInput.SampleNames.Count;
            execution.UsedCompoundCount = selectedInput.RawCompoundNames.Count;
            execution.Success = true;
            // CommitReport checks validity again when it runs, so the PCA worksheet is written
            // only if the source is still current at that time.
            execution.CommitReport = () => sourceIsCurrent()
                ? WriteSelectedPcaReport(selectedInput, pca)
                : "Summary changed. The PCA worksheet was not updated.";
            return execution;
        }

        /// <summary>
        /// Drops every stored concentration judgement for this window.
        /// </summary>
        private void InvalidateConcentrationJudgements()
        {
            PeakConcentrationStore.Invalidate(this);
        }


        /// <summary>
        /// Returns null when the sensitivity text is not a finite number; otherwise joins the
        /// settings concentration results depend on, e.g. "0|1|InverseX|2.5|3". "R" formatting
        /// keeps the sensitivity exact so equal values always compare equal.
        /// </summary>
        private string CaptureConcentrationSettingsSignature()
        {
            double sensitivity;
            if (!double.TryParse(TextBox_update3.Text, out sensitivity) ||
                double.IsNaN(sensitivity) || double.IsInfinity(sensitivity))
                return null;
            return listbox_quan.SelectedIndex + "|" + listbox_quan2.SelectedIndex + "|" +
                GetSelectedCalibrationWeightingMode() + "|" + sensitivity.ToString("R",
                System.Globalization.CultureInfo.InvariantCulture) + "|" +
                CompoundData.GetConfiguredMaxAreaCount();
        }

        /// <summary>
        /// With concentration-based judgement, entries with no judgement input and Ja "0" have
        /// their report appearance cleared, taken from changes or from the deferred list when
        /// changes is null. Then any settings change, or a missing signature, forces full
        /// invalidation; otherwise only the changed inputs are invalidated.
        /// </summary>
        private void InvalidateChangedConcentrationJudgements(
            IReadOnlyCollection<CompoundData> changes = null)
        {
            if (PeakJudgementSettings.Current.UsesConcentration)
            {
                var cleared = (changes ?? PeakConcentrationStore.PeekDeferredJudgements(this))
                    .Where(data => data != null && !data.HasPeakJudgementInput && data.Ja == "0")
                    .Distinct().ToArray();
                if (cleared.Length != 0) QueueClearedConcentrationReportAppearance(cleared);
            }
            var current = CaptureConcentrationSettingsSignature();
            if (current == null || concentrationSettingsSignature == null ||
                current != concentrationSettingsSignature)
            {
                InvalidateConcentrationJudgements();
                return;
            }
            PeakConcentrationStore.InvalidateChangedInputs(this, changes);
        }

        private void InvalidateConcentrationResultJudgements(IReadOnlyCollection<CompoundData> targets)
        {
            // Null targets mean the affected compounds are unknown, so everything is invalidated.
            if (targets == null) { InvalidateConcentrationJudgements(); return; }
            PeakConcentrationStore.InvalidateResults(this, targets);
        }

        /// <summary>
        /// Stale or missing input, or a closed report, falls back to the invalidation path instead
        /// of publishing.
        /// </summary>
        private void PublishConcentrationJudgements(LiveInput input)
        {
            if (liveReportClosed || input == null || !ConcentrationInputIsCurrent(input))
            {
                InvalidateChangedConcentrationJudgements();
                return;
            }
            liveReportStage = "Reading completed calibration curves...";
            List<SampleRequantificationInput> requantInputs;
            Dictionary<CompoundData, HashSet<CompoundData>> dependencies;
            // Only reading the calibration and dependencies needs the workbook lock;
            // requantification runs after it is released.
            wiz4.GetLock();
            try
            {
                requantInputs = CaptureCalibrationForRequantification(wiz4.ActiveWorkbook, input);
                dependencies = BuildConcentrationDependencies(wiz4.ActiveWorkbook, input);
            }
            finally { wiz4.ReleaseLock(); }
            liveReportStage = "Requantifying sample concentrations...";
            var concentrations = RequantifySampleConcentrations(requantInputs, input.Cancellation);
            var changes = PeakConcentrationStore.PublishWithDependencies(this, concentrations, dependencies);
            // The signature is recorded after publishing so later comparisons are made against the
            // settings these results used.
            concentrationSettingsSignature = CaptureConcentrationSettingsSignature();
            if (changes != null)
                changes = changes.Concat(PeakConcentrationStore.PeekDeferredJudgements(this)).Distinct().ToArray();
            RefreshConcentrationJudgements(changes);
        }
    }
}
