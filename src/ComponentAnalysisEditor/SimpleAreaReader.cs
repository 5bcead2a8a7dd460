/*
 * Imports saved peak-integration results from an .xls or .xlsx workbook back into in-memory
 * samples. ReadArea takes a snapshot of the compound data, reads into the samples that the
 * snapshot targets through ReadAreaCore, applies the snapshot, and only then refreshes the chart
 * and compound list. ReadAreaForSupport calls ReadAreaCore directly, with no snapshot and no UI
 * work. ReadAreaCore matches each sheet to a sample by the name in its top-left cell and finds
 * each compound by the numeric id in column 0. It copies the stored fields, recomputes baseline
 * and peak values, and rebuilds the area list from fixed-width column blocks, using small cell
 * readers that tolerate missing or mistyped cells.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Windows;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Reads the layout that SimpleAreaWriter produces: header row 0 carries the sample name and
    /// the column titles, and each later row is one compound.
    /// </summary>
    public class SimpleAreaReader : IAreaReader
    {
        /// <summary>
        /// First column of the per-area blocks; column 23, just before it, holds the saved area
        /// count.
        /// </summary>
        private const int AreaDetailStartColumn = 24;
        /// <summary>
        /// Stride of an area block in files without the detailed columns; area index 1 starts at 24
        /// + 1 × 3 = 27.
        /// </summary>
        private const int LegacyAreaDetailColumnCount = 3;
        /// <summary>
        /// Stride of an area block in the detailed layout, matching the writer; area index 1 starts
        /// at 24 + 12 = 36. Also reused to locate the area-count column at 12 + 11 = 23.
        /// </summary>
        private const int AreaDetailColumnCount = 12;

        /// <summary>
        /// Interface entry point; it always refreshes the UI after a successful import.
        /// </summary>
        public bool ReadArea(ref List<Sample> samples, string filePath)
        {
            return ReadArea(ref samples, filePath, true);
        }

        /// <summary>
        /// Returns false on a null list, on any exception, or when either the read or the snapshot
        /// apply fails. The UI is refreshed only after both succeed, so the charts are not redrawn
        /// for a failed import.
        /// </summary>
        internal bool ReadArea(ref List<Sample> samples, string filePath, bool updateUi)
        {
            if (samples == null)
            {
                return false;
            }

            int deprecatedAreaValueCount;
            try
            {
                // The snapshot is built from every non-null sample's data before anything is read;
                // a sample whose Data is null contributes nothing instead of throwing.
                AnalysisBatchSnapshot imported = new AnalysisBatchSnapshot(
                    samples,
                    samples.Where(s => s != null)
                        .SelectMany(s => s.Data ?? new List<CompoundData>()),
                    transitionGroupsOnly: false,
                    captureTraces: false);
                // Only samples that own a snapshot target are passed on, each once; a sheet naming
                // any other sample finds no match in ReadAreaCore and is skipped.
                List<Sample> targetSamples = imported.Targets
                    .Select(d => d.OwnerSample)
                    .Distinct()
                    .ToList();
                foreach (Sample sample in targetSamples)
                {
                    // Runs before ReadAreaCore, which finds each row's compound through
                    // GetCompoundData on these samples.
                    sample.UpdateMap();
                }

                // updateUi is false here so the UI is touched only once, below, after the snapshot
                // is applied; the area-value warning count is carried out for that call.
                if (!ReadAreaCore(ref targetSamples, filePath, false, out _, out deprecatedAreaValueCount))
                {
                    return false;
                }

                // Applied back to the full sample list after the read; a failed apply turns the
                // whole import into false.
                if (!imported.TryApply(samples, out _))
                {
                    return false;
                }
            }
            catch
            {
                // Any exception from the snapshot, the read or the apply yields false.
                return false;
            }

            if (updateUi)
            {
                UpdateUi(deprecatedAreaValueCount);
            }

            return true;
        }

        // Kept out of ReadAreaCore so that the import itself loads no WPF type.
        private static void UpdateUi(int deprecatedAreaValueCount)
        {
            // The chart and compound list are redrawn before the warning. The warning appears only
            // when at least one 'above_baseline' value was found, and its count covers
            // compound-level and per-area values together.
            UIManager.Instance.UpdateChartSingle();
            UIManager.Instance.UpdateCompoundListParam();
            if (deprecatedAreaValueCount > 0)
            {
                MessageBox.Show(
                    "The imported area file contains deprecated Area value 'above_baseline'. " +
                    "It was changed to 'above_zero'. Count: " +
                    deprecatedAreaValueCount.ToString(CultureInfo.InvariantCulture),
                    "Area value changed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Reads directly into the given samples with no snapshot and no UI, reporting in
        /// matchedRows the number of distinct compounds updated.
        /// </summary>
        internal bool ReadAreaForSupport(ref List<Sample> samples, string filePath, out int matchedRows)
        {
            int deprecatedAreaValueCount;
            return ReadAreaCore(ref samples, filePath, false, out matchedRows, out deprecatedAreaValueCount);
        }

        /// <summary>
        /// Reads the workbook into the samples in place. It returns false on any exception, such as
        /// an unknown extension, an unreadable file, a missing first row or id cell, or a
        /// non-numeric intensity threshold; fields already set on compounds before the exception
        /// stay set.
        /// </summary>
        private bool ReadAreaCore(ref List<Sample> samples, string filePath, bool updateUi, out int matchedRows, out int deprecatedAreaValueCount)
        {
            matchedRows = 0;
            IWorkbook wb;
            string ext = Path.GetExtension(filePath);
            deprecatedAreaValueCount = 0;
            // Holds the compounds actually matched by a row. It is a HashSet, so a compound hit by
            // more than one row is re-evaluated and counted only once.
            HashSet<CompoundData> importedData = new HashSet<CompoundData>();
            try
            {
                // FileShare.ReadWrite lets the file be read while another program holds it open
                // for writing.
                using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // The extension check is case-sensitive: 'data.XLSX' reaches the throw below,
                    // and the method returns false.
                    if (ext == ".xls")
                    {
                        wb = new HSSFWorkbook(fileStream);
                    }
                    else if (ext == ".xlsx")
                    {
                        wb = new XSSFWorkbook(fileStream);
                    }
                    else
                    {
                        throw new ApplicationException("CreateNewBook: invalid extension");
                    }

                    for (int i = 0; i < wb.NumberOfSheets; i++)
                    {
                        ISheet sheet = wb.GetSheetAt(i);
                        Sample targetSample = null;
                        // The first sample whose Name equals the sheet's A1 text wins; the writer
                        // puts the sample name there. A sheet with no row 0 throws here and fails
                        // the whole import.
                        foreach (Sample s in samples)
                        {
                            if (s.Name == sheet.GetRow(0).GetCell(0).StringCellValue)
                            {
                                targetSample = s;
                                break;
                            }
                        }
                        if (targetSample != null)
                        {
                            // The layout check and the header lookup run once per sheet, before
                            // its rows are read.
                            bool hasDetailedAreaColumns = HasDetailedAreaColumns(sheet);
                            int peakJudgementTouchedColumn = FindHeaderColumn(sheet, "PeakJudgementTouched");
                            // Rows 1 to Data.Count are visited, so rows beyond the sample's
                            // compound count are ignored, and a missing row is skipped.
                            for (int j = 0; j < targetSample.Data.Count; j++)
                            {
                                IRow row = sheet.GetRow(j + 1);
                                if (row == null) continue;
                                // Column 0 holds the compound id; a numeric 12.0 becomes 12, and a
                                // missing cell throws, failing the import.
                                int id = (int)row.GetCell(0).NumericCellValue;
                                // An id with no compound in this sample leaves the row unused.
                                CompoundData data = targetSample.GetCompoundData(id);
                                if (data != null)
                                {
                                    importedData.Add(data);
                                    // Overwrites the compound's sample name with the sheet's A1
                                    // text.
                                    data.Samplename = sheet.GetRow(0).GetCell(0).StringCellValue;

                                    ICell StartTime = row.GetCell(1);
                                    ICell EndTime = row.GetCell(2);
                                    ICell Area = row.GetCell(3);
                                    ICell AreaTitle = row.GetCell(9);
                                    ICell Memo = row.GetCell(10);
                                    ICell Chromato_color = row.GetCell(11);
                                    ICell cell_name = row.GetCell(9);
                                    ICell cell_RT = row.GetCell(12);
                                    ICell cell_height = row.GetCell(13);
                                    ICell Memo2 = row.GetCell(18);
                                    ICell cell_Alignment = row.GetCell(15);
                                    ICell cell_Ja = row.GetCell(16);
                                    ICell cell_Area_value = row.GetCell(19);
                                    ICell cell_Intensity_threshold = row.GetCell(20);
                                    ICell cell_ISTD = row.GetCell(17);
                                    ICell cell_Calib = row.GetCell(21);
                                    ICell cell_IsChecked = row.GetCell(22);

                                    // A missing Area_value cell gives an empty string before
                                    // normalisation.
                                    if (cell_Area_value != null)
                                    {
                                        data.Area_value = cell_Area_value.StringCellValue;
                                    }
                                    else
                                    {
                                        data.Area_value = "";
                                    }
                                    // Counted before NormalizeAreaValueForUse runs, so the check
                                    // sees the value exactly as stored in the file.
                                    if (CompoundData.IsDeprecatedAboveBaselineAreaValue(data.Area_value))
                                    {
                                        deprecatedAreaValueCount++;
                                    }
                                    data.Area_value = CompoundData.NormalizeAreaValueForUse(data.Area_value);

                                    // IsChecked changes only when the cell exists; otherwise the
                                    // compound keeps its current value.
                                    if (cell_IsChecked != null)
                                    {
                                        if (cell_IsChecked.BooleanCellValue)
                                        {
                                            data.IsChecked = true;
                                        }
                                        else
                                        {
                                            data.IsChecked = false;
                                        }
                                    }
                                    // A missing threshold becomes "0", which the Double.Parse
                                    // further down accepts.
                                    if (cell_Intensity_threshold != null)
                                    {
                                        data.Intensity_threshold = cell_Intensity_threshold.StringCellValue;
                                    }
                                    else
                                    {
                                        data.Intensity_threshold = "0";
                                    }

                                    // Column 9 holds the compound name as the writer stores it. It
                                    // also serves as a fallback comment source and, further down,
                                    // as the source of the Q1, Q3 and CE tokens.
                                    string memo = ReadStringCell(AreaTitle, "");
                                    if (Memo != null)
                                    {
                                        data.Comment = Memo.StringCellValue;
                                    }
                                    else
                                    {
                                        data.Comment = "";
                                    }
                                    // Only when column 10 gave no comment is the text before '##'
                                    // in column 9 used: 'abc ## x' yields 'abc'. Because IndexOf
                                    // must be > 0, a '##' at position 0 is ignored.
                                    if (memo.IndexOf("##") > 0 && data.Comment == "")
                                    {
                                        data.Comment = memo.Substring(0, memo.IndexOf("##")).Trim();
                                    }
                                    if (Memo2 != null)
                                    {
                                        data.Comment2 = Memo2.StringCellValue;
                                    }
                                    else
                                    {
                                        data.Comment2 = "";
                                    }
                                    if (Chromato_color != null)
                                    {
                                        data.Chromato_color = Chromato_color.StringCellValue;
                                    }
                                    else
                                    {
                                        // A missing colour cell defaults to "Yellow".
                                        data.Chromato_color = "Yellow";
                                    }

                                    // The name is split on spaces with empty pieces dropped, so 'X
                                    // Q1=301.1 Q3=152.0 CE=25' sets Q1 to "301.1", Q3 to "152.0"
                                    // and Q2 to "25".
                                    string[] parts = ReadStringCell(cell_name, "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                                    foreach (var part in parts)
                                    {
                                        if (part.Contains("Q1="))
                                        {
                                            data.Q1 = part.Substring(part.IndexOf("Q1=") + 3);
                                        }
                                        if (part.Contains("Q3="))
                                        {
                                            data.Q3 = part.Substring(3);
                                        }
                                        if (part.Contains("CE="))
                                        {
                                            data.Q2 = part.Substring(3);
                                        }
                                    }

                                    // A non-zero Alignment is reset to 0 first, so a blank,
                                    // missing or otherwise typed cell below leaves it at 0 rather
                                    // than at its old value.
                                    if (data.Alignment != 0)
                                    {
                                        data.Alignment = 0;
                                        if (updateUi)
                                        {
                                            UpdateUi(0);
                                        }
                                    }

                                    // Numeric cells are taken as they are; text containing '#'
                                    // gives 0; other text is parsed and falls back to 0 when it
                                    // does not parse.
                                    switch (cell_Alignment?.CellType)
                                    {
                                        case CellType.Numeric:
                                            data.Alignment = cell_Alignment.NumericCellValue;
                                            break;
                                        case CellType.String:
                                            if (cell_Alignment.StringCellValue.Contains("#"))
                                            {
                                                data.Alignment = 0;
                                            }
                                            else
                                            {
                                                data.Alignment = TryReadDoubleCell(cell_Alignment, out double alignmentValue) ? alignmentValue : 0;
                                            }
                                            break;
                                    }

                                    // Same rules as Alignment, except that a missing or blank cell
                                    // keeps the current TimeFrom, since it was not reset
                                    // beforehand.
                                    switch (StartTime?.CellType)
                                    {
                                        case CellType.Numeric:
                                            data.TimeFrom = StartTime.NumericCellValue;
                                            break;
                                        case CellType.String:
                                            if (StartTime.StringCellValue.Contains("#"))
                                            {
                                                data.TimeFrom = 0;
                                            }
                                            else
                                            {
                                                data.TimeFrom = TryReadDoubleCell(StartTime, out double timeFromValue) ? timeFromValue : 0;
                                            }
                                            break;
                                    }

                                    // Same as TimeFrom: a missing cell, or one that is neither
                                    // numeric nor text, keeps the current TimeTo.
                                    switch (EndTime?.CellType)
                                    {
                                        case CellType.Numeric:
                                            data.TimeTo = EndTime.NumericCellValue;
                                            break;
                                        case CellType.String:
                                            if (EndTime.StringCellValue.Contains("#"))
                                            {
                                                data.TimeTo = 0;
                                            }
                                            else
                                            {
                                                data.TimeTo = TryReadDoubleCell(EndTime, out double timeToValue) ? timeToValue : 0;
                                            }
                                            break;
                                    }

                                    // ISTD and Calib are overwritten only when their cells exist.
                                    if (cell_ISTD != null)
                                    {
                                        data.ISTD = cell_ISTD.StringCellValue;
                                    }
                                    if (cell_Calib != null)
                                    {
                                        data.Calib = cell_Calib.StringCellValue;
                                    }

                                    // Baseline depends on the window and the Area_value just read,
                                    // so it must follow them; the threshold check and calculations
                                    // below use it.
                                    data.Baseline = data.CalculateBaseline(data.TimeFrom, data.TimeTo, data.Area_value);

                                    // Slots filled by CalculateAll and read below: 0 goes to RT, 1
                                    // to Maxvalue through CalculateHeightValue, 2 to Integral, 3
                                    // to RT_From, 5 to RT_To, 7 to Peak_Width, and 8 to 10 to the
                                    // y values. If the threshold check fails, CalculateAll is
                                    // skipped and every slot stays 0.
                                    double[] rt = new double[11];
                                    // Double.Parse uses the current culture; a threshold that does
                                    // not parse throws, and the import returns false.
                                    var intensity_threshold = Double.Parse(data.Intensity_threshold);
                                    if (data.PassesIntensityThreshold(data.TimeFrom, data.TimeTo, intensity_threshold, data.Baseline))
                                    {
                                        data.CalculateAll(data.TimeFrom, data.TimeTo, CompoundData.GetAreaCalculationThreshold(data.Area_value, data.Baseline), rt, data.Area_value, data.Baseline);
                                    }
                                    data.RT_From = rt[3];
                                    data.RT_To = rt[5];
                                    data.Peak_Width = rt[7];
                                    // 'above_end_point' uses slot 9 for both ends,
                                    // 'above_start_point' uses slot 8, and 'above_min_intensity'
                                    // uses slot 10; any other value takes 8 for the start and 9
                                    // for the end.
                                    if (data.Area_value == "above_end_point")
                                    {
                                        data.RT_From_y = rt[9];
                                        data.RT_To_y = rt[9];
                                    }
                                    else if (data.Area_value == "above_start_point")
                                    {
                                        data.RT_From_y = rt[8];
                                        data.RT_To_y = rt[8];
                                    }
                                    else if (data.Area_value == "above_min_intensity")
                                    {
                                        data.RT_From_y = rt[10];
                                        data.RT_To_y = rt[10];
                                    }
                                    else
                                    {
                                        data.RT_From_y = rt[8];
                                        data.RT_To_y = rt[9];
                                    }
                                    data.RT = rt[0];
                                    data.Maxvalue = CompoundData.CalculateHeightValue(rt[1], data.Baseline);
                                    data.Integral = rt[2];

                                    // Column 23 (12 + 11) holds the writer's Range_count. When it
                                    // is missing or unreadable, the result is -1, which selects
                                    // the branch that rebuilds the areas from the current result.
                                    int savedAreaCount = ReadIntCell(row.GetCell(AreaDetailColumnCount + 11), -1);
                                    if (savedAreaCount >= 0)
                                    {
                                        // A saved count, even 0, replaces the whole area list. It
                                        // is capped at the configured maximum, so a saved 5 with a
                                        // maximum of 3 reads only 3 blocks.
                                        data.Areas.Clear();
                                        int areaCount = Math.Min(savedAreaCount, CompoundData.GetConfiguredMaxAreaCount());
                                        for (int areaIndex = 0; areaIndex < areaCount; areaIndex++)
                                        {
                                            // Detailed files use 12 columns per area and legacy
                                            // files 3, so area index 2 starts at 24 + 2 × 12 = 48
                                            // or at 24 + 2 × 3 = 30.
                                            int col = AreaDetailStartColumn + areaIndex * (hasDetailedAreaColumns ? AreaDetailColumnCount : LegacyAreaDetailColumnCount);
                                            // An area whose start or end is unreadable, or whose
                                            // end is not after its start, is dropped without
                                            // shifting the block positions of later areas.
                                            if (!TryReadDoubleCell(row.GetCell(col), out double areaStart) ||
                                                !TryReadDoubleCell(row.GetCell(col + 1), out double areaEnd) ||
                                                areaEnd <= areaStart)
                                            {
                                                continue;
                                            }

                                            // Legacy blocks carry no per-area value or threshold,
                                            // so the compound's own are used; detailed blocks fall
                                            // back to them when the cell is unreadable.
                                            string areaValue = hasDetailedAreaColumns ? ReadStringCell(row.GetCell(col + 10), data.Area_value) : data.Area_value;
                                            if (CompoundData.IsDeprecatedAboveBaselineAreaValue(areaValue))
                                            {
                                                deprecatedAreaValueCount++;
                                            }
                                            areaValue = CompoundData.NormalizeAreaValueForUse(areaValue);
                                            string areaIntensity = hasDetailedAreaColumns ? ReadStringCell(row.GetCell(col + 11), data.Intensity_threshold) : data.Intensity_threshold;
                                            data.AddArea(areaStart, areaEnd, areaIntensity, areaValue);
                                            // In detailed files, stored results overwrite what
                                            // AddArea produced only where a cell parses as a
                                            // number; unreadable cells keep the computed value,
                                            // and Ja falls back to the area's current Ja.
                                            if (hasDetailedAreaColumns)
                                            {
                                                // AddArea appends, so the new area is the last
                                                // element of the list.
                                                AreaData importedArea = data.Areas[data.Areas.Count - 1];
                                                TryApplyDoubleCell(row.GetCell(col + 2), value => importedArea.Integral = value);
                                                TryApplyDoubleCell(row.GetCell(col + 3), value => importedArea.Maxvalue = value);
                                                TryApplyDoubleCell(row.GetCell(col + 4), value => importedArea.RT = value);
                                                TryApplyDoubleCell(row.GetCell(col + 5), value => importedArea.RT_From = value);
                                                TryApplyDoubleCell(row.GetCell(col + 6), value => importedArea.RT_To = value);
                                                TryApplyDoubleCell(row.GetCell(col + 7), value => importedArea.Peak_Width = value);
                                                TryApplyDoubleCell(row.GetCell(col + 8), value => importedArea.Baseline = value);
                                                importedArea.Ja = ReadStringCell(row.GetCell(col + 9), importedArea.Ja);
                                                importedArea.Area_value = areaValue;
                                                importedArea.Intensity_threshold = areaIntensity;
                                            }
                                        }
                                        // Called once, after every block of this row has been
                                        // read.
                                        data.ApplyAreasToSummary();
                                    }
                                    else
                                    {
                                        // With no saved count, the area list is rebuilt by
                                        // ReplaceAreasWithCurrentResult after the window and
                                        // results above are set.
                                        data.ReplaceAreasWithCurrentResult();
                                    }

                                    // The first area's Ja takes precedence; column 16 is read only
                                    // when there is no area, and it defaults to "0".
                                    if (data.Areas != null && data.Areas.Count > 0)
                                    {
                                        data.Ja = data.Areas[0].Ja;
                                    }
                                    else
                                    {
                                        data.Ja = cell_Ja == null ? "0" : cell_Ja.StringCellValue;
                                    }
                                    // The named column is used when the header has one and the
                                    // cell reads as a boolean; otherwise the legacy rule decides.
                                    // That rule looks at Ja and the areas, which is why this step
                                    // comes after both are set.
                                    data.PeakJudgementTouched = ReadOptionalBooleanCell(
                                        peakJudgementTouchedColumn < 0 ? null : row.GetCell(peakJudgementTouchedColumn)) ?? HasLegacyPeakJudgementInput(data);
                                }
                            }
                        }
                    }

                    // Done after every sheet is read, once per distinct compound.
                    foreach (CompoundData data in importedData)
                    {
                        data.ReevaluatePeakJudgements();
                    }

                    // Both callers pass false, which leaves the UI work to ReadArea.
                    if (updateUi)
                    {
                        UpdateUi(deprecatedAreaValueCount);
                    }
                }
                // Counts distinct compounds, not rows.
                matchedRows = importedData.Count;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Numeric cells are truncated toward zero, so 3.9 gives 3. Text must be a whole integer,
        /// so "3.0" fails. Any other type or any exception gives the fallback.
        /// </summary>
        private static int ReadIntCell(ICell cell, int fallback)
        {
            if (cell == null)
            {
                return fallback;
            }
            try
            {
                if (cell.CellType == CellType.Numeric)
                {
                    return (int)cell.NumericCellValue;
                }
                if (cell.CellType == CellType.String && int.TryParse(cell.StringCellValue, out int value))
                {
                    return value;
                }
            }
            catch
            {
            }
            return fallback;
        }

        /// <summary>
        /// Searches row 0 case-insensitively and returns the first matching column, or -1.
        /// LastCellNum is one past the last cell index, so every cell is checked; the writer places
        /// this title at column 265.
        /// </summary>
        private static int FindHeaderColumn(ISheet sheet, string name)
        {
            IRow header = sheet.GetRow(0);
            if (header == null)
            {
                return -1;
            }
            for (int i = 0; i < header.LastCellNum; i++)
            {
                if (string.Equals(ReadStringCell(header.GetCell(i), ""), name, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Accepts a boolean cell, text that bool.TryParse understands ("true", "False"), or a
        /// number that is exactly 0 or 1. Anything else, such as 2 or "yes", gives null so the
        /// caller can fall back.
        /// </summary>
        private static bool? ReadOptionalBooleanCell(ICell cell)
        {
            if (cell == null)
            {
                return null;
            }
            if (cell.CellType == CellType.Boolean)
            {
                return cell.BooleanCellValue;
            }
            if (cell.CellType == CellType.String && bool.TryParse(cell.StringCellValue, out bool value))
            {
                return value;
            }
            if (cell.CellType == CellType.Numeric)
            {
                if (cell.NumericCellValue == 0d)
                {
                    return false;
                }
                if (cell.NumericCellValue == 1d)
                {
                    return true;
                }
            }
            return null;
        }

        /// <summary>
        /// True when the compound, or any non-null area, has a window whose end is after its start
        /// or has a Ja of "4".
        /// </summary>
        private static bool HasLegacyPeakJudgementInput(CompoundData data)
        {
            if (data.TimeTo > data.TimeFrom || data.Ja == "4")
            {
                return true;
            }
            if (data.Areas != null)
            {
                foreach (AreaData area in data.Areas)
                {
                    if (area != null && (area.TimeTo > area.TimeFrom || area.Ja == "4"))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Cell 27 is the fourth column of the first area block (24 + 3), which the writer titles
        /// "Height1"; the legacy layout has no such header. Any exception counts as legacy.
        /// </summary>
        private static bool HasDetailedAreaColumns(ISheet sheet)
        {
            try
            {
                return ReadStringCell(sheet.GetRow(0)?.GetCell(27), "").StartsWith("Height", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Numeric cells become text in the current culture and booleans become "True" or "False".
        /// Blank, formula or error cells, a null cell, or an exception give the fallback.
        /// </summary>
        private static string ReadStringCell(ICell cell, string fallback)
        {
            if (cell == null)
            {
                return fallback;
            }
            try
            {
                if (cell.CellType == CellType.String)
                {
                    return cell.StringCellValue;
                }
                if (cell.CellType == CellType.Numeric)
                {
                    return cell.NumericCellValue.ToString();
                }
                if (cell.CellType == CellType.Boolean)
                {
                    return cell.BooleanCellValue.ToString();
                }
            }
            catch
            {
            }
            return fallback;
        }

        /// <summary>
        /// The setter runs only when the cell reads as a number, so a bad cell leaves the target
        /// unchanged.
        /// </summary>
        private static void TryApplyDoubleCell(ICell cell, Action<double> apply)
        {
            if (TryReadDoubleCell(cell, out double value))
            {
                apply(value);
            }
        }

        /// <summary>
        /// value is 0 whenever false is returned. Text is parsed with the current culture, so "1,5"
        /// and "1.5" can read differently depending on the locale.
        /// </summary>
        private static bool TryReadDoubleCell(ICell cell, out double value)
        {
            value = 0;
            if (cell == null)
            {
                return false;
            }
            try
            {
                if (cell.CellType == CellType.Numeric)
                {
                    value = cell.NumericCellValue;
                    return true;
                }
                if (cell.CellType == CellType.String)
                {
                    return double.TryParse(cell.StringCellValue, out value);
                }
            }
            catch
            {
            }
            return false;
        }
    }
}
