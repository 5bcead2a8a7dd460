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
		public void RestoreActiveWorksheetForDocking(string worksheetName)
		{
			if (this.wiz4 == null) return;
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

		public bool TryCreateSelectedCalibrationCurveModel(out CalibrationCurveModel model, out string errorMessage)
		{
			model = null;
			errorMessage = "";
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

		private static void CalculateReportSummaryCore(IWorkbook workbook, int quantIndex, int interceptIndex, double minmin, int metadataRowCount, CancellationToken cancellationToken = default(CancellationToken), IList<TransitionReportRow> transitionRows = null)
		{
			IWorksheet worksheet = workbook.Worksheets["Area"];
			IRange cells = worksheet.Cells;
			IWorksheet worksheet2 = workbook.Worksheets["RT"];
			IRange cells2 = worksheet2.Cells;
			IWorksheet worksheet3 = workbook.Worksheets["Height"];
			IRange cells3 = worksheet3.Cells;
			IRange cells4 = workbook.Worksheets["Peak_Width"].Cells;
			IWorksheet worksheet4 = workbook.Worksheets[DefaultWorksheetName];
			IRange cells5 = worksheet4.Cells;
			IWorksheet worksheet5 = workbook.Worksheets["Calibration"];
			IRange cells6 = worksheet5.Cells;
			worksheet4.Cells.Clear();
			worksheet5.Cells.Clear();
			const int reportComponentLimit = 10;
			for (int num = 0; num < metadataRowCount; num++)
			{
				cancellationToken.ThrowIfCancellationRequested();
				cells5[num + 1, 5].Formula = cells4[num + 1, 3].Text;
				cells5[num + 1, 2].Formula = cells4[num + 1, 2].Text;
				cells5[num + 1, 7].Formula = cells4[num + 1, 4].Text;
			}
			int num2 = 1;
			int num3 = 2;
			for (; cells[0, num3].Value != null; num3++)
			{
				cancellationToken.ThrowIfCancellationRequested();
				cells5[0, num3 + reportComponentLimit].Formula = cells[0, num3].Text;
			}
			for (; cells[num2, 0].Value != null; num2++)
			{
				cancellationToken.ThrowIfCancellationRequested();
				IRange area = worksheet.Cells[num2, 2, num2, num3 - 1];
				IRange rt = worksheet2.Cells[num2, 2, num2, num3 - 1];
				IRange height = worksheet3.Cells[num2, 2, num2, num3 - 1];
				cells2[num2, num3 + 1].Value = "=FIXED(Average(" + rt + "))";
				cells2[num2, num3 + 2].Value = "=FIXED(Stdev.p(" + rt + "))";
				cells2[num2, num3 + 3].Value = "=FIXED(Stdev.p(" + rt + ") / Average(" + rt + ")*100)";
				cells[num2, num3 + 1].Value = "=FIXED(Average(" + area + "))";
				cells[num2, num3 + 2].Value = "=FIXED(Stdev.p(" + area + "))";
				cells[num2, num3 + 3].Value = "=FIXED(Stdev.p(" + area + ") / Average(" + area + ")*100)";
				cells3[num2, num3 + 1].Value = "=FIXED(Average(" + height + "))";
				cells3[num2, num3 + 2].Value = "=FIXED(Stdev.p(" + height + "))";
				cells3[num2, num3 + 3].Value = "=FIXED(Stdev.p(" + height + ") / Average(" + height + ")*100)";
				cells2[0, num3 + 1].Value = "Average";
				cells[0, num3 + 1].Value = "Average";
				cells3[0, num3 + 1].Value = "Average";
				cells2[0, num3 + 2].Value = "SD";
				cells[0, num3 + 2].Value = "SD";
				cells3[0, num3 + 2].Value = "SD";
				cells2[0, num3 + 3].Value = "RSD";
				cells[0, num3 + 3].Value = "RSD";
				cells3[0, num3 + 3].Value = "RSD";
				if (!cells2[num2, num3 + 1].Text.Contains("#DIV"))
				{
					cells5[num2, 4].Value = cells2[num2, num3 + 1].Text + "±" + cells2[num2, num3 + 2].Text;
				}
				cells5[num2, 0].Value = cells[num2, 0].Text;
				cells5[num2, 1].Value = cells[num2, 1].Text;
				int num4 = 2;
				for (; cells[num2, num4].Value != null; num4++)
				{
					cancellationToken.ThrowIfCancellationRequested();
					double num5;
					double num6;
					if (quantIndex == 0)
					{
						num5 = ReadReportResponse(cells[num2, num4]);
						num6 = ReadReportResponse(cells3[num2, num4]);
					}
					else if (quantIndex == 1)
					{
						num5 = ReadReportResponse(cells3[num2, num4]);
						num6 = num5;
					}
					else
					{
						num5 = 0.0;
						num6 = 0.0;
					}
					if (num6 <= minmin)
					{
						num5 = 0.0;
					}
					cells5[num2, num4 + reportComponentLimit].Value = num5;
				}
			}
			HashSet<string> transitionGroupedRows = ApplyNamedTransitionGroups(worksheet4, transitionRows, num3 - 2, cancellationToken);
			for (int num7 = 1; num7 <= num2; num7++)
			{
				cancellationToken.ThrowIfCancellationRequested();
				if (transitionGroupedRows.Contains(TransitionReportKey(cells5, num7))) continue;
				string text = cells5[num7, 1].Text;
				if (text.Contains("_qualplus"))
				{
					if (cells5[num7 - 1, 6].Text == "")
					{
						cells5[num7 - 1, 6].Formula = cells5[num7, 5].Text;
					}
					else
					{
						cells5[num7 - 1, 6].Formula = cells5[num7 - 1, 6].Text + " , " + cells5[num7, 5].Text;
					}
					int num8 = 2;
					for (; cells5[num7, num8 + reportComponentLimit].Value != null; num8++)
					{
						cancellationToken.ThrowIfCancellationRequested();
						double num9 = ReadReportResponse(cells5[num7 - 1, num8 + reportComponentLimit]);
						double num10 = ReadReportResponse(cells5[num7, num8 + reportComponentLimit]);
						if (num9 <= 0.0 || num10 <= 0.0)
						{
							cells5[num7 - 1, num8 + reportComponentLimit].Value = 0;
						}
						else
						{
							cells5[num7 - 1, num8 + reportComponentLimit].Value = num9;
						}
					}
					cells5[num7, 1].EntireRow.Delete();
					num7--;
				}
				else if (text.Contains("_qualbetween"))
				{
					Match match = Regex.Match(text, "_qualbetween(\\d+(?:\\.\\d+)?)[^0-9.]+(\\d+(?:\\.\\d+)?)");
					if (match.Success)
					{
						double num11 = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) / 100.0;
						double num12 = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) / 100.0;
						int num13 = 2;
						for (; cells5[num7, num13 + reportComponentLimit].Value != null; num13++)
						{
							cancellationToken.ThrowIfCancellationRequested();
							double num14 = ReadReportResponse(cells5[num7 - 1, num13 + reportComponentLimit]);
							double num15 = ReadReportResponse(cells5[num7, num13 + reportComponentLimit]);
							if (num14 * num11 <= num15 && num14 * num12 >= num15)
							{
								continue;
							}
							if (num14 * num11 * 0.5 <= num15 && num14 * num12 >= num15 * 1.5)
							{
								cells5[num7 - 1, num13 + reportComponentLimit].Interior.Color = SpreadsheetGear.Color.FromArgb(255, 255, 80);
							}
							else
							{
								cells5[num7 - 1, num13 + reportComponentLimit].Interior.Color = SpreadsheetGear.Color.FromArgb(255, 80, 80);
							}
						}
					}
					if (cells5[num7 - 1, 6].Text == "")
					{
						cells5[num7 - 1, 6].Formula = cells5[num7, 5].Text;
					}
					else
					{
						cells5[num7 - 1, 6].Formula = cells5[num7 - 1, 6].Text + " , " + cells5[num7, 5].Text;
					}
					cells5[num7, 1].EntireRow.Delete();
					num7--;
				}
				else if (text.Contains("_qual"))
				{
					if (cells5[num7 - 1, 6].Text == "")
					{
						cells5[num7 - 1, 6].Formula = cells5[num7, 5].Text;
					}
					else
					{
						cells5[num7 - 1, 6].Formula = cells5[num7 - 1, 6].Text + " , " + cells5[num7, 5].Text;
					}
					cells5[num7, 1].EntireRow.Delete();
					num7--;
				}
				else
				{
					if (text.Contains("_quanplus"))
					{
						int num15 = 2;
						for (; cells5[num7, num15 + reportComponentLimit].Value != null; num15++)
						{
							cancellationToken.ThrowIfCancellationRequested();
							cells5[num7 - 1, num15 + reportComponentLimit].Value = ReadReportResponse(cells5[num7 - 1, num15 + reportComponentLimit]) + ReadReportResponse(cells5[num7, num15 + reportComponentLimit]);
						}
						cells5[num7 - 1, 5].Formula = cells5[num7 - 1, 5].Text + " , " + cells5[num7, 5].Text;
						cells5[num7, 1].EntireRow.Delete();
						num7--;
					}
					else if (text.Contains("_quanmin"))
					{
						int num16 = 2;
						for (; cells5[num7, num16 + reportComponentLimit].Value != null; num16++)
						{
							cancellationToken.ThrowIfCancellationRequested();
							cells5[num7 - 1, num16 + reportComponentLimit].Value = ReportMin(ReadReportResponse(cells5[num7 - 1, num16 + reportComponentLimit]), ReadReportResponse(cells5[num7, num16 + reportComponentLimit]));
						}
						cells5[num7 - 1, 5].Formula = cells5[num7 - 1, 5].Text + " , " + cells5[num7, 5].Text;
						cells5[num7, 1].EntireRow.Delete();
						num7--;
					}
					else if (text.Contains("_quanmax"))
					{
						int num17 = 2;
						for (; cells5[num7, num17 + reportComponentLimit].Value != null; num17++)
						{
							cancellationToken.ThrowIfCancellationRequested();
							cells5[num7 - 1, num17 + reportComponentLimit].Value = ReportMax(ReadReportResponse(cells5[num7 - 1, num17 + reportComponentLimit]), ReadReportResponse(cells5[num7, num17 + reportComponentLimit]));
						}
						cells5[num7 - 1, 5].Formula = cells5[num7 - 1, 5].Text + " , " + cells5[num7, 5].Text;
						cells5[num7, 1].EntireRow.Delete();
						num7--;
					}
					else if (text.Contains("_quansubt"))
					{
						int num18 = 2;
						for (; cells5[num7, num18 + reportComponentLimit].Value != null; num18++)
						{
							cancellationToken.ThrowIfCancellationRequested();
							double num19 = ReadReportResponse(cells5[num7 - 1, num18 + reportComponentLimit]);
							double num20 = ReadReportResponse(cells5[num7, num18 + reportComponentLimit]);
							cells5[num7 - 1, num18 + reportComponentLimit].Value = num19 - num20;
						}
						cells5[num7 - 1, 5].Formula = cells5[num7 - 1, 5].Text + " , " + cells5[num7, 5].Text;
						cells5[num7, 1].EntireRow.Delete();
						num7--;
					}
					else if (text.Contains("_quan"))
					{
						int num21 = 2;
						for (; cells5[num7, num21 + reportComponentLimit].Value != null; num21++)
						{
							cancellationToken.ThrowIfCancellationRequested();
							double num22 = ReadReportResponse(cells5[num7 - 1, num21 + reportComponentLimit]);
							double num23 = ReadReportResponse(cells5[num7, num21 + reportComponentLimit]);
							if (num22 <= 0.0 || num23 <= 0.0)
							{
								cells5[num7 - 1, num21 + reportComponentLimit].Value = 0;
							}
							else
							{
								cells5[num7 - 1, num21 + reportComponentLimit].Value = num22 + num23;
							}
						}
						cells5[num7 - 1, 5].Formula = cells5[num7 - 1, 5].Text + " , " + cells5[num7, 5].Text;
						cells5[num7, 1].EntireRow.Delete();
						num7--;
					}
				}
			}
			for (int num24 = 1; num24 <= num2; num24++)
			{
				cancellationToken.ThrowIfCancellationRequested();
				int num25 = 2;
				for (; cells5[num24, num25 + reportComponentLimit].Value != null; num25++)
				{
					cancellationToken.ThrowIfCancellationRequested();
					if (ReadReportResponse(cells5[num24, num25 + reportComponentLimit]) <= 0.0)
					{
						cells5[num24, num25 + reportComponentLimit].Formula = "ND";
					}
				}
			}
			string[] array = new string[10000];
			int[] array2 = new int[10000];
			string[] array3 = new string[10000];
			string[] array4 = new string[10000];
			string[] array5 = new string[10000];
			int[] array6 = new int[10000];
			num2 = 1;
			for (; cells5[num2, 0].Value != null; num2++)
			{
				cancellationToken.ThrowIfCancellationRequested();
				array3[num2] = cells5[num2, 0].Text.Trim();
				if (interceptIndex != 0)
				{
					cells6[num2 + 1, 0].Formula = cells5[num2, 0].Text;
					cells6[num2 + 1, 1].Formula = cells5[num2, 1].Text;
				}
				array4[num2] = cells5[num2, 1].Text.Trim();
				string empty = cells5[num2, 2].Text.Trim();
				if (string.IsNullOrWhiteSpace(empty))
				{
					empty = "_self_";
					cells5[num2, 2].Value = empty;
				}
				array[num2] = empty;
				array5[num2] = cells5[num2, 7].Text.Trim();
			}
			int num26 = 1;
			string[] separator = new string[1] { "##" };
			for (; cells5[num26, 0].Value != null; num26++)
			{
				cancellationToken.ThrowIfCancellationRequested();
				for (int num27 = 0; num27 < num2 + 1; num27++)
				{
					cancellationToken.ThrowIfCancellationRequested();
					if (array[num27] == null || !(array[num27] != ""))
					{
						continue;
					}
					string text2;
					if (array[num27].Contains("##"))
					{
						text2 = array[num27].Split(separator, StringSplitOptions.None)[0];
					}
					else if (array[num27].Contains("_self_") && array[num27].Length > "_self_".Length)
					{
						text2 = array[num27].Substring("_self_".Length).Trim();
					}
					else
					{
						text2 = array[num27];
					}
					if (text2.Trim() == array3[num26] || text2.Trim() == array4[num26])
					{
						array2[num27] = num26 + 1;
					}
					if (array5[num27] != null && array5[num27] != "" && (array5[num27].Trim() == array3[num26] || array5[num27].Trim() == array4[num26]))
					{
						array6[num27] = num26 + 1;
					}
				}
			}
			cells5[0, 0].Value = "Compound name";
			cells5[0, 1].Value = "comment";
			cells5[0, 2].Value = "ISTD name";
			cells5[0, 3].Value = "ISTD row";
			cells5[0, 4].Value = "RT";
			cells5[0, 5].Value = "MRM(quan)";
			cells5[0, 6].Value = "MRM(qual)";
			cells5[0, 7].Value = "Calibration target name";
			cells5[0, 8].Value = "Calib row";
			for (int num28 = 1; num28 < num3; num28++)
			{
				cancellationToken.ThrowIfCancellationRequested();
				if (cells5[0, 10 + num28].Text != "")
				{
					cells5[0, 10 + num3 + num28].Value = cells5[0, 10 + num28].Value?.ToString() + "_ISTD";
				}
			}
			num2 = 1;
			for (; cells5[num2, 0].Text != ""; num2++)
			{
				cancellationToken.ThrowIfCancellationRequested();
				if (array5[num2] != null && array5[num2] != "")
				{
					cells5[num2, 8].Value = array6[num2];
				}
				for (int num28 = 1; num28 < num26; num28++)
				{
					cancellationToken.ThrowIfCancellationRequested();
					bool num29 = num2 == num28 && array[num28] != "";
					if (num29 || num28 == num26 - 1)
					{
						for (int num30 = 1; num30 < num3; num30++)
						{
							cancellationToken.ThrowIfCancellationRequested();
							if (array[num2].Contains("_self_"))
							{
								cells5[num2, reportComponentLimit + num3 + num30].Value = cells5[num2, 10 + num30].Value;
							}
						}
					}
					if (!num29)
					{
						continue;
					}
					cells5[num2, 3].Value = array2[num28];
					for (int num30 = 1; num30 < num3; num30++)
					{
						cancellationToken.ThrowIfCancellationRequested();
						if (cells5[num2, 10 + num30].Value == null || array2[num28] == 0)
						{
							continue;
						}
						if (TryReadReportNumber(cells5[num2, 10 + num30], out double result) && TryReadReportNumber(cells5[array2[num28] - 1, 10 + num30], out double result2) && result2 != 0.0 && result != 0.0)
						{
							double num31 = 1.0;
							if (array[num28].Contains("##"))
							{
								string[] array7 = array[num28].Split(separator, StringSplitOptions.None);
								try
								{
									if (!TryReadReportNumberValue(array7[1], out num31))
									{
										num31 = 1.0;
									}
								}
								catch
								{
									num31 = 1.0;
								}
							}
							if (num31 > 0.0)
							{
								result *= num31;
							}
							cells5[num2, reportComponentLimit + num3 + num30].Value = "=" + cells5[num2, 10 + num30].Address + "/" + cells5[array2[num28] - 1, 10 + num30].Address + "*" + FormatFormulaNumber(num31);
						}
						if (TryReadReportNumber(cells5[num2, 10 + num30], out result) && !TryReadReportNumber(cells5[array2[num28] - 1, 10 + num30], out result2))
						{
							cells5[num2, reportComponentLimit + num3 + num30].Value = "ISTD er";
						}
						if (!TryReadReportNumber(cells5[num2, 10 + num30], out result) && TryReadReportNumber(cells5[array2[num28] - 1, 10 + num30], out result2))
						{
							cells5[num2, reportComponentLimit + num3 + num30].Value = "ND";
						}
					}
				}
			}
		}
		private static void CalculateReportCalibrationCore(IWorkbook workbook, int interceptIndex, double minmin, CalibrationWeightingMode weightingMode, Dictionary<string, double> concentrations = null, CancellationToken cancellationToken = default(CancellationToken))
		{
			Stopwatch stopwatch = Stopwatch.StartNew();
			IRange cells = workbook.Worksheets["Area"].Cells;
			IRange cells2 = workbook.Worksheets[DefaultWorksheetName].Cells;
			IWorksheet worksheet = workbook.Worksheets["Calibration"];
			IRange cells3 = worksheet.Cells;
			cells3.Clear();
			int num = 2;
			for (; cells[0, num].Value != null; num++)
			{
				cancellationToken.ThrowIfCancellationRequested();
			}
			List<CalibrationSampleLayout> list = new List<CalibrationSampleLayout>();
			List<CalibrationSampleLayout> list2 = new List<CalibrationSampleLayout>();
			for (int num2 = 2; num2 < num; num2++)
			{
				cancellationToken.ThrowIfCancellationRequested();
				string text = cells2[0, 10 + num2].Text;
				if (string.IsNullOrWhiteSpace(text)) continue;
				bool flag = TryGetSnapshotCalibrationConcentration(text, concentrations, out double concentration);
				CalibrationSampleLayout item = new CalibrationSampleLayout
				{
					SummaryOffset = num2,
					Header = text,
					Concentration = concentration,
					IsCalibration = flag
				};
				(flag ? list : list2).Add(item);
			}
			if (list.Count == 0)
			{
				cells3[0, 0].Value = "No CC samples. Calibration calculation skipped.";
				Trace.WriteLine("Calibration skipped: no CC samples; ms=" + stopwatch.ElapsedMilliseconds);
				return;
			}
			int num3 = list.Count + 2;
			int num4 = num3 + 6;
			int num5 = num3 + 13;
			int num6 = num5 + list2.Count + 2;
			cells3[0, 0].Value = "Compound name";
			cells3[0, 1].Value = "comment";
			cells3[0, 2].Value = "Used Calibration";
			cells3[1, 5].Value = "Conc.";
			for (int i = 0; i < list.Count; i++)
			{
				CalibrationSampleLayout calibrationSampleLayout = list[i];
				calibrationSampleLayout.OutputColumn = 6 + i;
				cells3[0, calibrationSampleLayout.OutputColumn].Value = calibrationSampleLayout.Header;
				cells3[1, calibrationSampleLayout.OutputColumn].Value = calibrationSampleLayout.Concentration;
			}
			for (int j = 0; j < list2.Count; j++)
			{
				CalibrationSampleLayout calibrationSampleLayout2 = list2[j];
				calibrationSampleLayout2.OutputColumn = num5 + j;
				cells3[0, calibrationSampleLayout2.OutputColumn].Value = calibrationSampleLayout2.Header;
				cells3[1, calibrationSampleLayout2.OutputColumn].Value = "X";
				cells3[0, num6 + j].Value = calibrationSampleLayout2.Header + "_calc";
				cells3[1, num6 + j].Value = "calc";
			}
			cells3[0, num4].Value = "Slope (Intercept=0)";
			cells3[0, num4 + 1].Value = "Slope";
			cells3[0, num4 + 2].Value = "Intercept";
			cells3[0, num4 + 3].Value = "R^2 (Intercept=0)";
			cells3[0, num4 + 4].Value = "R^2";
			cells3[0, num4 + 5].Value = "Correl";
			cells3[0, num4 + 6].Value = "Weighting";
			int num7 = 1;
			while (cells2[num7, 0].Value != null)
			{
				cancellationToken.ThrowIfCancellationRequested();
				int num8 = num7 + 1;
				cells3[num8, 0].Value = cells2[num7, 0].Text;
				cells3[num8, 1].Value = cells2[num7, 1].Text;
				cells3[num8, 2].Value = cells2[num7, 7].Text;
				cells3[num8, 3].Value = cells2[num7, 8].Value;
				foreach (CalibrationSampleLayout item2 in list.Concat(list2))
				{
					int sourceRow = num7;
					if (item2.IsCalibration && !string.IsNullOrWhiteSpace(Convert.ToString(cells2[num7, 8].Value, CultureInfo.InvariantCulture)))
					{
						if (!TryReadReportRowIndex(cells2[num7, 8], out int rowIndex))
						{
							continue;
						}

						sourceRow = rowIndex - 1;
					}

					int column = 10 + num + item2.SummaryOffset;
					cells3[num8, item2.OutputColumn].Value = cells2[sourceRow, column].Value;
				}
				List<CalibrationCurvePoint> points = list.Select((CalibrationSampleLayout sample) => new CalibrationCurvePoint
				{
					Concentration = sample.Concentration,
					SourceRow = num8,
					SourceColumn = sample.OutputColumn
				}).ToList();
				if (TryBuildSubsetRegressionFormulaParts(cells3, points, weightingMode, out string pairStart, out string slopeStart, out string interceptStart, out string interceptEnd, out string slopeEnd, out string rSquaredEnd, out string pairEnd))
				{
					cells3[num8, num4].Formula = BuildZeroInterceptSlopeFormulaFromParts(pairStart, slopeEnd, pairEnd);
					cells3[num8, num4 + 1].Formula = BuildLinearSlopeFormulaFromParts(pairStart, slopeStart, interceptStart, interceptEnd, slopeEnd, pairEnd);
					cells3[num8, num4 + 2].Formula = BuildLinearInterceptFormulaFromParts(pairStart, slopeStart, interceptStart, interceptEnd, slopeEnd, pairEnd);
					cells3[num8, num4 + 3].Formula = BuildZeroInterceptRSquaredFormulaFromParts(pairStart, slopeEnd, rSquaredEnd, pairEnd);
					cells3[num8, num4 + 4].Formula = BuildLinearRSquaredFormulaFromParts(pairStart, slopeStart, interceptStart, interceptEnd, slopeEnd, rSquaredEnd, pairEnd);
					cells3[num8, num4 + 5].Formula = BuildLinearCorrelationFormulaFromParts(pairStart, slopeStart, interceptStart, interceptEnd, slopeEnd, rSquaredEnd, pairEnd);
				}
				cells3[num8, num4 + 6].Value = CalibrationWeighting.GetDisplayName(weightingMode);
				for (int k = 0; k < list2.Count; k++)
				{
					CalibrationSampleLayout calibrationSampleLayout3 = list2[k];
					if (!TryReadReportNumber(cells3[num8, calibrationSampleLayout3.OutputColumn], out var _))
					{
						continue;
					}
					string address = cells3[num8, calibrationSampleLayout3.OutputColumn].Address;
					int num9 = num6 + k;
					if (interceptIndex == 0)
					{
						cells3[num8, num9].Formula = "=IFERROR((" + address + "-" + cells3[num8, num4 + 2].Address + ")/" + cells3[num8, num4 + 1].Address + ",\"\")";
					}
					else
					{
						cells3[num8, num9].Formula = "=IFERROR(" + address + "/" + cells3[num8, num4].Address + ",\"\")";
					}
				}
				num7++;
			}
			Trace.WriteLine("Calibration direct layout cumulative ms=" + stopwatch.ElapsedMilliseconds + "; standards=" + list.Count + "; unknowns=" + list2.Count);
			cells3["3:3"].Insert();
			ApplyCalibrationQualityConditionalFormats(worksheet);
			ApplyCalibrationQualityColors(worksheet, interceptIndex == 0);
			Trace.WriteLine("Calibration colors cumulative ms=" + stopwatch.ElapsedMilliseconds);
		}
	}
}
