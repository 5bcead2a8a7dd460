/*
 * Builds the summary and calibration sheets of a SpreadsheetGear workbook from its per-sample
 * Area, RT, Height and Peak_Width sheets, and picks or reads sheets while holding the lock that
 * wiz4 provides. CalculateReportSummaryCore copies metadata and per-sample responses into the
 * DefaultWorksheetName sheet, folds tagged transition rows into the row above, marks non-positive
 * responses as ND, then resolves ISTD and calibration-target rows and writes ISTD ratio formulas
 * into a second column block. CalculateReportCalibrationCore then reads that ratio block and the
 * "Calib row" column back from the summary sheet and lays out standards, regression formulas and
 * back-calculated unknowns on the Calibration sheet. The summary step must therefore run before
 * the calibration step on the same workbook. Both public methods take wiz4's lock and release it
 * in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using SpreadsheetGear;

namespace ComponentAnalysisEditor
{

	public partial class Window4: Window, IComponentConnector
	{
		/// <summary>
		/// Only visible sheets are candidates: the requested name is matched case-insensitively,
		/// then the DefaultWorksheetName sheet, then the first visible sheet. With no workbook or
		/// no visible sheet it returns without changing anything. Exceptions during lookup or
		/// activation are swallowed.
		/// </summary>
		public void RestoreActiveWorksheetForDocking(string worksheetName)
		{
			if (this.wiz4 == null) return;
			// The lock is taken before the try, so the finally releases it on every path,
			// including the early return when ActiveWorkbook is null; only a null wiz4 returns
			// without locking.
			this.wiz4.GetLock();
			try
			{
				IWorkbook workbook = this.wiz4.ActiveWorkbook;
				if (workbook == null) return;
				List<IWorksheet> visibleWorksheets = workbook.Worksheets.Cast<IWorksheet>().Where(sheet => sheet.Visible == SheetVisibility.Visible).ToList();
				IWorksheet worksheet = visibleWorksheets.FirstOrDefault(sheet => string.Equals(sheet.Name, worksheetName, StringComparison.OrdinalIgnoreCase));
				if (worksheet == null)
					worksheet = visibleWorksheets.FirstOrDefault(sheet => string.Equals(sheet.Name, DefaultWorksheetName, StringComparison.OrdinalIgnoreCase)) ?? visibleWorksheets.FirstOrDefault();
				if (worksheet == null) return;
				// The active sheet is assigned only when it differs from the chosen one, so an
				// already active sheet is not set again.
				if (!ReferenceEquals(this.wiz4.ActiveWorksheet, worksheet))
					this.wiz4.ActiveWorksheet = worksheet;
			}
			catch
			{
			}
			finally
			{
				this.wiz4.ReleaseLock();
			}
		}

		/// <summary>
		/// Finds the selected row on the Calibration sheet and hands it to
		/// TryBuildCalibrationCurveModel, returning its result. Any exception, such as a missing
		/// sheet or workbook, becomes a false result with the exception message in errorMessage and
		/// model left null.
		/// </summary>
		public bool TryCreateSelectedCalibrationCurveModel(out CalibrationCurveModel model, out string errorMessage)
		{
			model = null;
			errorMessage = "";
			// isLocked is set only after GetLock returns, so if GetLock itself throws, the finally
			// does not release a lock that was never taken.
			bool isLocked = false;
			try
			{
				this.wiz4.GetLock();
				isLocked = true;
				IWorksheet worksheet = this.wiz4.ActiveWorkbook.Worksheets["Calibration"];
				int rowNumber = GetSelectedCalibrationRow(worksheet);
				return TryBuildCalibrationCurveModel(worksheet, rowNumber, out model, out errorMessage);
			}
			catch (Exception ex)
			{
				errorMessage = ex.Message;
				return false;
			}
			finally
			{
				if (isLocked) this.wiz4.ReleaseLock();
			}
		}

		/// <summary>
		/// quantIndex picks the response source, and minmin is the peak-height threshold below
		/// which a response is zeroed. metadataRowCount is the number of Peak_Width rows copied as
		/// metadata, and transitionRows goes to ApplyNamedTransitionGroups. Cancellation is checked
		/// in every loop, so a cancel throws and leaves the cleared sheets partly filled.
		/// </summary>
		private static void CalculateReportSummaryCore(IWorkbook workbook, int quantIndex, int interceptIndex, double minmin, int metadataRowCount, CancellationToken cancellationToken = default(CancellationToken), IList<TransitionReportRow> transitionRows = null)
		{
			IWorksheet areaSheet = workbook.Worksheets["Area"];
			IRange areaCells = areaSheet.Cells;
			IWorksheet rtSheet = workbook.Worksheets["RT"];
			IRange rtCells = rtSheet.Cells;
			IWorksheet heightSheet = workbook.Worksheets["Height"];
			IRange heightCells = heightSheet.Cells;
			IRange peakWidthCells = workbook.Worksheets["Peak_Width"].Cells;
			IWorksheet summarySheet = workbook.Worksheets[DefaultWorksheetName];
			IRange summaryCells = summarySheet.Cells;
			IWorksheet calibrationSheet = workbook.Worksheets["Calibration"];
			IRange calibrationCells = calibrationSheet.Cells;
			// Both sheets are cleared first because every later scan stops at the first empty
			// cell, so leftover rows from an earlier run would otherwise be read as data.
			summarySheet.Cells.Clear();
			calibrationSheet.Cells.Clear();
			// Sample responses sit in summary columns shifted by this value, so Area column 2
			// lands in summary column 12. Columns 0 to 8 hold the metadata named by the headers
			// written further down. Later code uses the literal 10 for the same offset.
			const int reportComponentLimit = 10;
			for (int metadataRow = 0; metadataRow < metadataRowCount; metadataRow++)
			{
				cancellationToken.ThrowIfCancellationRequested();
				// Peak_Width columns 3, 2 and 4 feed summary columns 5 (MRM quan), 2 (ISTD name)
				// and 7 (calibration target). Sheet row r + 1 maps to summary row r + 1, so the
				// header row is skipped.
				summaryCells[metadataRow + 1, 5].Formula = peakWidthCells[metadataRow + 1, 3].Text;
				summaryCells[metadataRow + 1, 2].Formula = peakWidthCells[metadataRow + 1, 2].Text;
				summaryCells[metadataRow + 1, 7].Formula = peakWidthCells[metadataRow + 1, 4].Text;
			}
			// columnCount starts at the first sample column and ends one past the last non-empty
			// Area header. For example, headers in columns 2 to 5 give columnCount 6, and each
			// header is copied to row 0 of the summary at +10.
			int compoundRow = 1;
			int columnCount = 2;
			for (; areaCells[0, columnCount].Value != null; columnCount++)
			{
				cancellationToken.ThrowIfCancellationRequested();
				summaryCells[0, columnCount + reportComponentLimit].Formula = areaCells[0, columnCount].Text;
			}
			// After this loop compoundRow is one past the last compound row, found as the first
			// Area row with an empty name cell.
			for (; areaCells[compoundRow, 0].Value != null; compoundRow++)
			{
				cancellationToken.ThrowIfCancellationRequested();
				// Each range covers the sample columns 2 to columnCount - 1 of the current row.
				// The statistics below go to columnCount + 1 to + 3, leaving column columnCount
				// empty between data and stats.
				IRange area = areaSheet.Cells[compoundRow, 2, compoundRow, columnCount - 1];
				IRange rt = rtSheet.Cells[compoundRow, 2, compoundRow, columnCount - 1];
				IRange height = heightSheet.Cells[compoundRow, 2, compoundRow, columnCount - 1];
				// Each source sheet gets Average, population SD (STDEV.P) and RSD as SD / Average
				// × 100, all wrapped in FIXED so they come out as text. With columnCount 6 these
				// go to columns 7, 8 and 9.
				rtCells[compoundRow, columnCount + 1].Value = "=FIXED(Average(" + rt + "))";
				rtCells[compoundRow, columnCount + 2].Value = "=FIXED(Stdev.p(" + rt + "))";
				rtCells[compoundRow, columnCount + 3].Value = "=FIXED(Stdev.p(" + rt + ") / Average(" + rt + ")*100)";
				areaCells[compoundRow, columnCount + 1].Value = "=FIXED(Average(" + area + "))";
				areaCells[compoundRow, columnCount + 2].Value = "=FIXED(Stdev.p(" + area + "))";
				areaCells[compoundRow, columnCount + 3].Value = "=FIXED(Stdev.p(" + area + ") / Average(" + area + ")*100)";
				heightCells[compoundRow, columnCount + 1].Value = "=FIXED(Average(" + height + "))";
				heightCells[compoundRow, columnCount + 2].Value = "=FIXED(Stdev.p(" + height + "))";
				heightCells[compoundRow, columnCount + 3].Value = "=FIXED(Stdev.p(" + height + ") / Average(" + height + ")*100)";
				// The header labels are rewritten on every compound iteration, with the same
				// values each time.
				rtCells[0, columnCount + 1].Value = "Average";
				areaCells[0, columnCount + 1].Value = "Average";
				heightCells[0, columnCount + 1].Value = "Average";
				rtCells[0, columnCount + 2].Value = "SD";
				areaCells[0, columnCount + 2].Value = "SD";
				heightCells[0, columnCount + 2].Value = "SD";
				rtCells[0, columnCount + 3].Value = "RSD";
				areaCells[0, columnCount + 3].Value = "RSD";
				heightCells[0, columnCount + 3].Value = "RSD";
				// The summary RT column gets "average±SD" unless the average displays a #DIV
				// error, as happens when the RT row has no numeric values.
				if (!rtCells[compoundRow, columnCount + 1].Text.Contains("#DIV"))
				{
					summaryCells[compoundRow, 4].Value = rtCells[compoundRow, columnCount + 1].Text + "±" + rtCells[compoundRow, columnCount + 2].Text;
				}
				summaryCells[compoundRow, 0].Value = areaCells[compoundRow, 0].Text;
				summaryCells[compoundRow, 1].Value = areaCells[compoundRow, 1].Text;
				// The sample loop stops at this row's own first empty Area cell, so a row with a
				// gap fills fewer columns than columnCount - 2.
				int sampleColumn = 2;
				for (; areaCells[compoundRow, sampleColumn].Value != null; sampleColumn++)
				{
					cancellationToken.ThrowIfCancellationRequested();
					double response;
					double peakHeight;
					// A quantIndex of 0 uses area as the response but gates it on height, and 1
					// uses height for both. Any other value zeroes every response, which the ND
					// pass later turns into "ND".
					if (quantIndex == 0)
					{
						response = ReadReportResponse(areaCells[compoundRow, sampleColumn]);
						peakHeight = ReadReportResponse(heightCells[compoundRow, sampleColumn]);
					}
					else if (quantIndex == 1)
					{
						response = ReadReportResponse(heightCells[compoundRow, sampleColumn]);
						peakHeight = response;
					}
					else
					{
						response = 0.0;
						peakHeight = 0.0;
					}
					// For example, with minmin 1000 and a peak height of 800, the response becomes
					// 0 even if the area is 50000.
					if (peakHeight <= minmin)
					{
						response = 0.0;
					}
					summaryCells[compoundRow, sampleColumn + reportComponentLimit].Value = response;
				}
			}
			// Named transition groups are applied before the suffix merge, and the keys they
			// return let the loop below skip rows already handled. The columnCount - 2 argument is
			// the sample count, so 6 gives 4.
			HashSet<string> transitionGroupedRows = ApplyNamedTransitionGroups(summarySheet, transitionRows, columnCount - 2, cancellationToken);
			// A row whose comment carries a tag is folded into the row directly above and then
			// deleted. summaryRow-- makes the next pass look at the row that shifted up, so a run
			// of tagged rows all fold into the same untagged row. The longer tags must be tested
			// before "_qual" and "_quan", because those shorter strings are contained in them.
			for (int summaryRow = 1; summaryRow <= compoundRow; summaryRow++)
			{
				cancellationToken.ThrowIfCancellationRequested();
				if (transitionGroupedRows.Contains(TransitionReportKey(summaryCells, summaryRow))) continue;
				string commentText = summaryCells[summaryRow, 1].Text;
				// For _qualplus, this row's MRM text is appended to the qual column (6) of the row
				// above. Each response above is kept only when both it and the qual response are
				// positive; for example, quan 500 with qual 0 gives 0.
				if (commentText.Contains("_qualplus"))
				{
					if (summaryCells[summaryRow - 1, 6].Text == "")
					{
						summaryCells[summaryRow - 1, 6].Formula = summaryCells[summaryRow, 5].Text;
					}
					else
					{
						summaryCells[summaryRow - 1, 6].Formula = summaryCells[summaryRow - 1, 6].Text + " , " + summaryCells[summaryRow, 5].Text;
					}
					int qualPlusColumn = 2;
					for (; summaryCells[summaryRow, qualPlusColumn + reportComponentLimit].Value != null; qualPlusColumn++)
					{
						cancellationToken.ThrowIfCancellationRequested();
						double plusQuanResponse = ReadReportResponse(summaryCells[summaryRow - 1, qualPlusColumn + reportComponentLimit]);
						double plusQualResponse = ReadReportResponse(summaryCells[summaryRow, qualPlusColumn + reportComponentLimit]);
						if (plusQuanResponse <= 0.0 || plusQualResponse <= 0.0)
						{
							summaryCells[summaryRow - 1, qualPlusColumn + reportComponentLimit].Value = 0;
						}
						else
						{
							summaryCells[summaryRow - 1, qualPlusColumn + reportComponentLimit].Value = plusQuanResponse;
						}
					}
					summaryCells[summaryRow, 1].EntireRow.Delete();
					summaryRow--;
				}
				else if (commentText.Contains("_qualbetween"))
				{
					// The two numbers after "_qualbetween" are percentages: "_qualbetween20-80"
					// gives a lower ratio of 0.2 and an upper ratio of 0.8. With quan 1000, a qual
					// of 500 passes uncoloured, 150 turns yellow (100 ≤ 150 and 800 ≥ 225), and 50
					// or 900 turns red. If the regex fails, nothing is coloured, but the row is
					// still merged.
					Match match = Regex.Match(commentText, "_qualbetween(\\d+(?:\\.\\d+)?)[^0-9.]+(\\d+(?:\\.\\d+)?)");
					if (match.Success)
					{
						double lowerRatio = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) / 100.0;
						double upperRatio = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) / 100.0;
						int qualBetweenColumn = 2;
						for (; summaryCells[summaryRow, qualBetweenColumn + reportComponentLimit].Value != null; qualBetweenColumn++)
						{
							cancellationToken.ThrowIfCancellationRequested();
							double betweenQuanResponse = ReadReportResponse(summaryCells[summaryRow - 1, qualBetweenColumn + reportComponentLimit]);
							double betweenQualResponse = ReadReportResponse(summaryCells[summaryRow, qualBetweenColumn + reportComponentLimit]);
							if (betweenQuanResponse * lowerRatio <= betweenQualResponse && betweenQuanResponse * upperRatio >= betweenQualResponse)
							{
								continue;
							}
							if (betweenQuanResponse * lowerRatio * 0.5 <= betweenQualResponse && betweenQuanResponse * upperRatio >= betweenQualResponse * 1.5)
							{
								summaryCells[summaryRow - 1, qualBetweenColumn + reportComponentLimit].Interior.Color = SpreadsheetGear.Color.FromArgb(255, 255, 80);
							}
							else
							{
								summaryCells[summaryRow - 1, qualBetweenColumn + reportComponentLimit].Interior.Color = SpreadsheetGear.Color.FromArgb(255, 80, 80);
							}
						}
					}
					if (summaryCells[summaryRow - 1, 6].Text == "")
					{
						summaryCells[summaryRow - 1, 6].Formula = summaryCells[summaryRow, 5].Text;
					}
					else
					{
						summaryCells[summaryRow - 1, 6].Formula = summaryCells[summaryRow - 1, 6].Text + " , " + summaryCells[summaryRow, 5].Text;
					}
					summaryCells[summaryRow, 1].EntireRow.Delete();
					summaryRow--;
				}
				else if (commentText.Contains("_qual"))
				{
					if (summaryCells[summaryRow - 1, 6].Text == "")
					{
						summaryCells[summaryRow - 1, 6].Formula = summaryCells[summaryRow, 5].Text;
					}
					else
					{
						summaryCells[summaryRow - 1, 6].Formula = summaryCells[summaryRow - 1, 6].Text + " , " + summaryCells[summaryRow, 5].Text;
					}
					summaryCells[summaryRow, 1].EntireRow.Delete();
					summaryRow--;
				}
				else
				{
					// The _quan tags combine each sample response into the row above and append
					// this row's MRM text to that row's quan column (5) with " , ".
					if (commentText.Contains("_quanplus"))
					{
						int quanPlusColumn = 2;
						for (; summaryCells[summaryRow, quanPlusColumn + reportComponentLimit].Value != null; quanPlusColumn++)
						{
							cancellationToken.ThrowIfCancellationRequested();
							summaryCells[summaryRow - 1, quanPlusColumn + reportComponentLimit].Value = ReadReportResponse(summaryCells[summaryRow - 1, quanPlusColumn + reportComponentLimit]) + ReadReportResponse(summaryCells[summaryRow, quanPlusColumn + reportComponentLimit]);
						}
						summaryCells[summaryRow - 1, 5].Formula = summaryCells[summaryRow - 1, 5].Text + " , " + summaryCells[summaryRow, 5].Text;
						summaryCells[summaryRow, 1].EntireRow.Delete();
						summaryRow--;
					}
					else if (commentText.Contains("_quanmin"))
					{
						int quanMinColumn = 2;
						for (; summaryCells[summaryRow, quanMinColumn + reportComponentLimit].Value != null; quanMinColumn++)
						{
							cancellationToken.ThrowIfCancellationRequested();
							summaryCells[summaryRow - 1, quanMinColumn + reportComponentLimit].Value = ReportMin(ReadReportResponse(summaryCells[summaryRow - 1, quanMinColumn + reportComponentLimit]), ReadReportResponse(summaryCells[summaryRow, quanMinColumn + reportComponentLimit]));
						}
						summaryCells[summaryRow - 1, 5].Formula = summaryCells[summaryRow - 1, 5].Text + " , " + summaryCells[summaryRow, 5].Text;
						summaryCells[summaryRow, 1].EntireRow.Delete();
						summaryRow--;
					}
					else if (commentText.Contains("_quanmax"))
					{
						int quanMaxColumn = 2;
						for (; summaryCells[summaryRow, quanMaxColumn + reportComponentLimit].Value != null; quanMaxColumn++)
						{
							cancellationToken.ThrowIfCancellationRequested();
							summaryCells[summaryRow - 1, quanMaxColumn + reportComponentLimit].Value = ReportMax(ReadReportResponse(summaryCells[summaryRow - 1, quanMaxColumn + reportComponentLimit]), ReadReportResponse(summaryCells[summaryRow, quanMaxColumn + reportComponentLimit]));
						}
						summaryCells[summaryRow - 1, 5].Formula = summaryCells[summaryRow - 1, 5].Text + " , " + summaryCells[summaryRow, 5].Text;
						summaryCells[summaryRow, 1].EntireRow.Delete();
						summaryRow--;
					}
					else if (commentText.Contains("_quansubt"))
					{
						int quanSubtColumn = 2;
						for (; summaryCells[summaryRow, quanSubtColumn + reportComponentLimit].Value != null; quanSubtColumn++)
						{
							cancellationToken.ThrowIfCancellationRequested();
							double minuendResponse = ReadReportResponse(summaryCells[summaryRow - 1, quanSubtColumn + reportComponentLimit]);
							double subtrahendResponse = ReadReportResponse(summaryCells[summaryRow, quanSubtColumn + reportComponentLimit]);
							summaryCells[summaryRow - 1, quanSubtColumn + reportComponentLimit].Value = minuendResponse - subtrahendResponse;
						}
						summaryCells[summaryRow - 1, 5].Formula = summaryCells[summaryRow - 1, 5].Text + " , " + summaryCells[summaryRow, 5].Text;
						summaryCells[summaryRow, 1].EntireRow.Delete();
						summaryRow--;
					}
					else if (commentText.Contains("_quan"))
					{
						int quanColumn = 2;
						for (; summaryCells[summaryRow, quanColumn + reportComponentLimit].Value != null; quanColumn++)
						{
							cancellationToken.ThrowIfCancellationRequested();
							double baseResponse = ReadReportResponse(summaryCells[summaryRow - 1, quanColumn + reportComponentLimit]);
							double addedResponse = ReadReportResponse(summaryCells[summaryRow, quanColumn + reportComponentLimit]);
							if (baseResponse <= 0.0 || addedResponse <= 0.0)
							{
								summaryCells[summaryRow - 1, quanColumn + reportComponentLimit].Value = 0;
							}
							else
							{
								summaryCells[summaryRow - 1, quanColumn + reportComponentLimit].Value = baseResponse + addedResponse;
							}
						}
						summaryCells[summaryRow - 1, 5].Formula = summaryCells[summaryRow - 1, 5].Text + " , " + summaryCells[summaryRow, 5].Text;
						summaryCells[summaryRow, 1].EntireRow.Delete();
						summaryRow--;
					}
				}
			}
			// Every response at or below zero, whether from minmin gating, a failed qual check or
			// a subtraction, is replaced by the text "ND".
			for (int ndRow = 1; ndRow <= compoundRow; ndRow++)
			{
				cancellationToken.ThrowIfCancellationRequested();
				int ndColumn = 2;
				for (; summaryCells[ndRow, ndColumn + reportComponentLimit].Value != null; ndColumn++)
				{
					cancellationToken.ThrowIfCancellationRequested();
					if (ReadReportResponse(summaryCells[ndRow, ndColumn + reportComponentLimit]) <= 0.0)
					{
						summaryCells[ndRow, ndColumn + reportComponentLimit].Formula = "ND";
					}
				}
			}
			// These arrays are indexed directly by summary row, so a summary row index must stay
			// below 10000.
			string[] istdNames = new string[10000];
			int[] istdRows = new int[10000];
			string[] compoundNames = new string[10000];
			string[] comments = new string[10000];
			string[] calibrationTargetNames = new string[10000];
			int[] calibrationRows = new int[10000];
			// The rows are rescanned after the deletions. A blank ISTD name becomes "_self_" and
			// is written back to column 2, marking the row as its own reference.
			compoundRow = 1;
			for (; summaryCells[compoundRow, 0].Value != null; compoundRow++)
			{
				cancellationToken.ThrowIfCancellationRequested();
				compoundNames[compoundRow] = summaryCells[compoundRow, 0].Text.Trim();
				if (interceptIndex != 0)
				{
					calibrationCells[compoundRow + 1, 0].Formula = summaryCells[compoundRow, 0].Text;
					calibrationCells[compoundRow + 1, 1].Formula = summaryCells[compoundRow, 1].Text;
				}
				comments[compoundRow] = summaryCells[compoundRow, 1].Text.Trim();
				string istdName = summaryCells[compoundRow, 2].Text.Trim();
				if (string.IsNullOrWhiteSpace(istdName))
				{
					istdName = "_self_";
					summaryCells[compoundRow, 2].Value = istdName;
				}
				istdNames[compoundRow] = istdName;
				calibrationTargetNames[compoundRow] = summaryCells[compoundRow, 7].Text.Trim();
			}
			// ISTD names take three forms. "name##factor" looks up the part before "##",
			// "_self_name" looks up the part after the prefix, and anything else is used whole. A
			// match against a row's compound name or comment stores referenceRow + 1, a one-based
			// sheet row number. For example, a match on row 4 stores 5, which is read back later
			// as index 4. If several rows match, the last one wins.
			int referenceRow = 1;
			string[] separator = new string[1] { "##" };
			for (; summaryCells[referenceRow, 0].Value != null; referenceRow++)
			{
				cancellationToken.ThrowIfCancellationRequested();
				for (int dependentRow = 0; dependentRow < compoundRow + 1; dependentRow++)
				{
					cancellationToken.ThrowIfCancellationRequested();
					// Index 0 and the unused tail of the arrays are null, so the inner loop skips
					// them. A bare "_self_" looks up "_self_" itself, which leaves istdRows at 0
					// unless some row is named that way.
					if (istdNames[dependentRow] == null || !(istdNames[dependentRow] != ""))
					{
						continue;
					}
					string istdLookupName;
					if (istdNames[dependentRow].Contains("##"))
					{
						istdLookupName = istdNames[dependentRow].Split(separator, StringSplitOptions.None)[0];
					}
					else if (istdNames[dependentRow].Contains("_self_") && istdNames[dependentRow].Length > "_self_".Length)
					{
						istdLookupName = istdNames[dependentRow].Substring("_self_".Length).Trim();
					}
					else
					{
						istdLookupName = istdNames[dependentRow];
					}
					if (istdLookupName.Trim() == compoundNames[referenceRow] || istdLookupName.Trim() == comments[referenceRow])
					{
						istdRows[dependentRow] = referenceRow + 1;
					}
					if (calibrationTargetNames[dependentRow] != null && calibrationTargetNames[dependentRow] != "" && (calibrationTargetNames[dependentRow].Trim() == compoundNames[referenceRow] || calibrationTargetNames[dependentRow].Trim() == comments[referenceRow]))
					{
						calibrationRows[dependentRow] = referenceRow + 1;
					}
				}
			}
			summaryCells[0, 0].Value = "Compound name";
			summaryCells[0, 1].Value = "comment";
			summaryCells[0, 2].Value = "ISTD name";
			summaryCells[0, 3].Value = "ISTD row";
			summaryCells[0, 4].Value = "RT";
			summaryCells[0, 5].Value = "MRM(quan)";
			summaryCells[0, 6].Value = "MRM(qual)";
			summaryCells[0, 7].Value = "Calibration target name";
			summaryCells[0, 8].Value = "Calib row";
			// The ratio block mirrors the response block shifted by columnCount: response column
			// 10 + c maps to ratio column 10 + columnCount + c, headed by the sample header with
			// "_ISTD" appended. With columnCount 6, column 12 maps to 18.
			for (int istdHeaderColumn = 1; istdHeaderColumn < columnCount; istdHeaderColumn++)
			{
				cancellationToken.ThrowIfCancellationRequested();
				if (summaryCells[0, 10 + istdHeaderColumn].Text != "")
				{
					summaryCells[0, 10 + columnCount + istdHeaderColumn].Value = summaryCells[0, 10 + istdHeaderColumn].Value?.ToString() + "_ISTD";
				}
			}
			compoundRow = 1;
			for (; summaryCells[compoundRow, 0].Text != ""; compoundRow++)
			{
				cancellationToken.ThrowIfCancellationRequested();
				if (calibrationTargetNames[compoundRow] != null && calibrationTargetNames[compoundRow] != "")
				{
					// Column 8 gets the one-based calibration row, or 0 if a target name was given
					// but no row matched it.
					summaryCells[compoundRow, 8].Value = calibrationRows[compoundRow];
				}
				// Only the candidate equal to compoundRow reaches the ratio code. For ISTD names
				// containing "_self_", the raw responses are copied into the ratio block, both
				// when the candidate is the current row and again at the last candidate row.
				for (int candidateRow = 1; candidateRow < referenceRow; candidateRow++)
				{
					cancellationToken.ThrowIfCancellationRequested();
					bool isCurrentRow = compoundRow == candidateRow && istdNames[candidateRow] != "";
					if (isCurrentRow || candidateRow == referenceRow - 1)
					{
						for (int selfSampleColumn = 1; selfSampleColumn < columnCount; selfSampleColumn++)
						{
							cancellationToken.ThrowIfCancellationRequested();
							if (istdNames[compoundRow].Contains("_self_"))
							{
								summaryCells[compoundRow, reportComponentLimit + columnCount + selfSampleColumn].Value = summaryCells[compoundRow, 10 + selfSampleColumn].Value;
							}
						}
					}
					if (!isCurrentRow)
					{
						continue;
					}
					// Column 3 gets the one-based ISTD row. A value of 0 means unresolved, and
					// then no ratio is computed for the row.
					summaryCells[compoundRow, 3].Value = istdRows[candidateRow];
					for (int ratioSampleColumn = 1; ratioSampleColumn < columnCount; ratioSampleColumn++)
					{
						cancellationToken.ThrowIfCancellationRequested();
						if (summaryCells[compoundRow, 10 + ratioSampleColumn].Value == null || istdRows[candidateRow] == 0)
						{
							continue;
						}
						// The ratio is written as a live formula: compound cell / ISTD cell *
						// factor. The factor comes from the text after "##" and falls back to 1
						// when that part is missing or unreadable, because an index error is
						// caught as well. For example, "IS##2.5" yields a formula ending in
						// "*2.5". Zero responses on either side skip the formula.
						if (TryReadReportNumber(summaryCells[compoundRow, 10 + ratioSampleColumn], out double compoundResponse) && TryReadReportNumber(summaryCells[istdRows[candidateRow] - 1, 10 + ratioSampleColumn], out double istdResponse) && istdResponse != 0.0 && compoundResponse != 0.0)
						{
							double istdFactor = 1.0;
							if (istdNames[candidateRow].Contains("##"))
							{
								string[] istdNameParts = istdNames[candidateRow].Split(separator, StringSplitOptions.None);
								try
								{
									if (!TryReadReportNumberValue(istdNameParts[1], out istdFactor))
									{
										istdFactor = 1.0;
									}
								}
								catch
								{
									istdFactor = 1.0;
								}
							}
							if (istdFactor > 0.0)
							{
								compoundResponse *= istdFactor;
							}
							summaryCells[compoundRow, reportComponentLimit + columnCount + ratioSampleColumn].Value = "=" + summaryCells[compoundRow, 10 + ratioSampleColumn].Address + "/" + summaryCells[istdRows[candidateRow] - 1, 10 + ratioSampleColumn].Address + "*" + FormatFormulaNumber(istdFactor);
						}
						// These checks run after the ratio attempt and overwrite it. A numeric
						// compound with a non-numeric ISTD cell shows "ISTD er", and the reverse
						// shows "ND".
						if (TryReadReportNumber(summaryCells[compoundRow, 10 + ratioSampleColumn], out compoundResponse) && !TryReadReportNumber(summaryCells[istdRows[candidateRow] - 1, 10 + ratioSampleColumn], out istdResponse))
						{
							summaryCells[compoundRow, reportComponentLimit + columnCount + ratioSampleColumn].Value = "ISTD er";
						}
						if (!TryReadReportNumber(summaryCells[compoundRow, 10 + ratioSampleColumn], out compoundResponse) && TryReadReportNumber(summaryCells[istdRows[candidateRow] - 1, 10 + ratioSampleColumn], out istdResponse))
						{
							summaryCells[compoundRow, reportComponentLimit + columnCount + ratioSampleColumn].Value = "ND";
						}
					}
				}
			}
		}
		/// <summary>
		/// Reads the sample headers and the ISTD ratio block that the summary step wrote. It sorts
		/// samples into standards, which have a concentration, and unknowns, then writes
		/// per-compound regression formulas and back-calculated concentrations for the unknowns.
		/// The stopwatch only feeds the Trace timings.
		/// </summary>
		private static void CalculateReportCalibrationCore(IWorkbook workbook, int interceptIndex, double minmin, CalibrationWeightingMode weightingMode, Dictionary<string, double> concentrations = null, CancellationToken cancellationToken = default(CancellationToken))
		{
			Stopwatch stopwatch = Stopwatch.StartNew();
			IRange areaCells = workbook.Worksheets["Area"].Cells;
			IRange summaryCells = workbook.Worksheets[DefaultWorksheetName].Cells;
			IWorksheet calibrationSheet = workbook.Worksheets["Calibration"];
			IRange calibrationCells = calibrationSheet.Cells;
			calibrationCells.Clear();
			int columnCount = 2;
			// columnCount is recomputed from the Area headers in the same way as the summary step,
			// so the ratio block offset 10 + columnCount lines up with it.
			for (; areaCells[0, columnCount].Value != null; columnCount++)
			{
				cancellationToken.ThrowIfCancellationRequested();
			}
			List<CalibrationSampleLayout> calibrationSamples = new List<CalibrationSampleLayout>();
			List<CalibrationSampleLayout> unknownSamples = new List<CalibrationSampleLayout>();
			for (int sampleColumn = 2; sampleColumn < columnCount; sampleColumn++)
			{
				cancellationToken.ThrowIfCancellationRequested();
				string header = summaryCells[0, 10 + sampleColumn].Text;
				if (string.IsNullOrWhiteSpace(header)) continue;
				// A sample counts as a standard when TryGetSnapshotCalibrationConcentration yields
				// a concentration for its header, using the concentrations dictionary. Blank
				// headers are left out of both lists.
				bool isCalibration = TryGetSnapshotCalibrationConcentration(header, concentrations, out double concentration);
				CalibrationSampleLayout sampleLayout = new CalibrationSampleLayout
				{
					SummaryOffset = sampleColumn,
					Header = header,
					Concentration = concentration,
					IsCalibration = isCalibration
				};
				(isCalibration ? calibrationSamples : unknownSamples).Add(sampleLayout);
			}
			// Without standards no regression is possible, so the sheet holds only a note.
			if (calibrationSamples.Count == 0)
			{
				calibrationCells[0, 0].Value = "No CC samples. Calibration calculation skipped.";
				Trace.WriteLine("Calibration skipped: no CC samples; ms=" + stopwatch.ElapsedMilliseconds);
				return;
			}
			// The layout puts the n standards at columns 6 to n + 5 and the seven regression
			// columns at n + 8. Unknowns start at n + 15, and their calc columns follow after a
			// two-column gap. For example, 5 standards and 3 unknowns give standards 6–10,
			// regression 13–19, unknowns 20–22 and calc 25–27.
			int num3 = calibrationSamples.Count + 2;
			int regressionColumn = num3 + 6;
			int unknownStartColumn = num3 + 13;
			int calcStartColumn = unknownStartColumn + unknownSamples.Count + 2;
			calibrationCells[0, 0].Value = "Compound name";
			calibrationCells[0, 1].Value = "comment";
			calibrationCells[0, 2].Value = "Used Calibration";
			// Row 1 holds each standard's concentration under "Conc." and the "X" and "calc"
			// labels for unknowns. Compound rows start at sheet row index 2, that is summaryRow +
			// 1.
			calibrationCells[1, 5].Value = "Conc.";
			for (int i = 0; i < calibrationSamples.Count; i++)
			{
				CalibrationSampleLayout calibrationSampleLayout = calibrationSamples[i];
				calibrationSampleLayout.OutputColumn = 6 + i;
				calibrationCells[0, calibrationSampleLayout.OutputColumn].Value = calibrationSampleLayout.Header;
				calibrationCells[1, calibrationSampleLayout.OutputColumn].Value = calibrationSampleLayout.Concentration;
			}
			for (int j = 0; j < unknownSamples.Count; j++)
			{
				CalibrationSampleLayout unknownLayout = unknownSamples[j];
				unknownLayout.OutputColumn = unknownStartColumn + j;
				calibrationCells[0, unknownLayout.OutputColumn].Value = unknownLayout.Header;
				calibrationCells[1, unknownLayout.OutputColumn].Value = "X";
				calibrationCells[0, calcStartColumn + j].Value = unknownLayout.Header + "_calc";
				calibrationCells[1, calcStartColumn + j].Value = "calc";
			}
			calibrationCells[0, regressionColumn].Value = "Slope (Intercept=0)";
			calibrationCells[0, regressionColumn + 1].Value = "Slope";
			calibrationCells[0, regressionColumn + 2].Value = "Intercept";
			calibrationCells[0, regressionColumn + 3].Value = "R^2 (Intercept=0)";
			calibrationCells[0, regressionColumn + 4].Value = "R^2";
			calibrationCells[0, regressionColumn + 5].Value = "Correl";
			calibrationCells[0, regressionColumn + 6].Value = "Weighting";
			int summaryRow = 1;
			while (summaryCells[summaryRow, 0].Value != null)
			{
				cancellationToken.ThrowIfCancellationRequested();
				int calibrationRow = summaryRow + 1;
				calibrationCells[calibrationRow, 0].Value = summaryCells[summaryRow, 0].Text;
				calibrationCells[calibrationRow, 1].Value = summaryCells[summaryRow, 1].Text;
				calibrationCells[calibrationRow, 2].Value = summaryCells[summaryRow, 7].Text;
				calibrationCells[calibrationRow, 3].Value = summaryCells[summaryRow, 8].Value;
				foreach (CalibrationSampleLayout columnLayout in calibrationSamples.Concat(unknownSamples))
				{
					int sourceRow = summaryRow;
					// For standards, a compound with a Calib row takes its values from that row,
					// converting the one-based number back by subtracting 1. An unreadable Calib
					// row leaves that standard cell empty. Unknowns always come from the
					// compound's own row.
					if (columnLayout.IsCalibration && !string.IsNullOrWhiteSpace(Convert.ToString(summaryCells[summaryRow, 8].Value, CultureInfo.InvariantCulture)))
					{
						if (!TryReadReportRowIndex(summaryCells[summaryRow, 8], out int rowIndex))
						{
							continue;
						}

						sourceRow = rowIndex - 1;
					}

					int column = 10 + columnCount + columnLayout.SummaryOffset;
					calibrationCells[calibrationRow, columnLayout.OutputColumn].Value = summaryCells[sourceRow, column].Value;
				}
				// Each point ties a standard's concentration to its cell on this calibration row.
				// If the regression formula parts cannot be built, the six regression cells stay
				// empty, but the weighting name is still written.
				List<CalibrationCurvePoint> points = calibrationSamples.Select((CalibrationSampleLayout sample) => new CalibrationCurvePoint
				{
					Concentration = sample.Concentration,
					SourceRow = calibrationRow,
					SourceColumn = sample.OutputColumn
				}).ToList();
				if (TryBuildSubsetRegressionFormulaParts(calibrationCells, points, weightingMode, out string pairStart, out string slopeStart, out string interceptStart, out string interceptEnd, out string slopeEnd, out string rSquaredEnd, out string pairEnd))
				{
					calibrationCells[calibrationRow, regressionColumn].Formula = BuildZeroInterceptSlopeFormulaFromParts(pairStart, slopeEnd, pairEnd);
					calibrationCells[calibrationRow, regressionColumn + 1].Formula = BuildLinearSlopeFormulaFromParts(pairStart, slopeStart, interceptStart, interceptEnd, slopeEnd, pairEnd);
					calibrationCells[calibrationRow, regressionColumn + 2].Formula = BuildLinearInterceptFormulaFromParts(pairStart, slopeStart, interceptStart, interceptEnd, slopeEnd, pairEnd);
					calibrationCells[calibrationRow, regressionColumn + 3].Formula = BuildZeroInterceptRSquaredFormulaFromParts(pairStart, slopeEnd, rSquaredEnd, pairEnd);
					calibrationCells[calibrationRow, regressionColumn + 4].Formula = BuildLinearRSquaredFormulaFromParts(pairStart, slopeStart, interceptStart, interceptEnd, slopeEnd, rSquaredEnd, pairEnd);
					calibrationCells[calibrationRow, regressionColumn + 5].Formula = BuildLinearCorrelationFormulaFromParts(pairStart, slopeStart, interceptStart, interceptEnd, slopeEnd, rSquaredEnd, pairEnd);
				}
				calibrationCells[calibrationRow, regressionColumn + 6].Value = CalibrationWeighting.GetDisplayName(weightingMode);
				// Only unknowns whose copied value reads as a number get a calc formula. An
				// interceptIndex of 0 uses (y − intercept) / slope, so y 2.0 with intercept 0.5
				// and slope 0.25 gives 6. Any other value divides by the zero-intercept slope.
				// IFERROR turns errors into empty text.
				for (int k = 0; k < unknownSamples.Count; k++)
				{
					CalibrationSampleLayout unknownCalcLayout = unknownSamples[k];
					if (!TryReadReportNumber(calibrationCells[calibrationRow, unknownCalcLayout.OutputColumn], out var _))
					{
						continue;
					}
					string address = calibrationCells[calibrationRow, unknownCalcLayout.OutputColumn].Address;
					int calcColumn = calcStartColumn + k;
					if (interceptIndex == 0)
					{
						calibrationCells[calibrationRow, calcColumn].Formula = "=IFERROR((" + address + "-" + calibrationCells[calibrationRow, regressionColumn + 2].Address + ")/" + calibrationCells[calibrationRow, regressionColumn + 1].Address + ",\"\")";
					}
					else
					{
						calibrationCells[calibrationRow, calcColumn].Formula = "=IFERROR(" + address + "/" + calibrationCells[calibrationRow, regressionColumn].Address + ",\"\")";
					}
				}
				summaryRow++;
			}
			Trace.WriteLine("Calibration direct layout cumulative ms=" + stopwatch.ElapsedMilliseconds + "; standards=" + calibrationSamples.Count + "; unknowns=" + unknownSamples.Count);
			// "3:3" is sheet row 3, the first compound row. Inserting a blank row there after all
			// rows are written pushes every compound row down by one before the quality formats
			// and colours are applied.
			calibrationCells["3:3"].Insert();
			ApplyCalibrationQualityConditionalFormats(calibrationSheet);
			ApplyCalibrationQualityColors(calibrationSheet, interceptIndex == 0);
			Trace.WriteLine("Calibration colors cumulative ms=" + stopwatch.ElapsedMilliseconds);
		}
	}
}
