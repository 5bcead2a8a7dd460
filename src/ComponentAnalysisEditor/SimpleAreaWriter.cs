/*
 * Writes each sample's compound results to a new .xls or .xlsx workbook in the layout that
 * SimpleAreaReader reads back. Each sample gets a sheet named by its position ('0', '1', ...). Row
 * 0 holds the sample name in A1 and the column titles, and row j + 1 holds compound j: fixed
 * fields in columns 0–23, one 12-column block per area from column 24, then status and a judgement
 * flag in columns 264 and 265. The workbook goes to a uniquely named temporary file beside the
 * target, which is then moved over the target; the temporary file is deleted if a later step
 * fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace ComponentAnalysisEditor
{
    public class SimpleAreaWriter : IAreaWriter
    {
        /// <summary>
        /// Must match the reader: area index k starts at 24 + 12k, so area index 2 covers columns
        /// 48 to 59.
        /// </summary>
        private const int AreaDetailStartColumn = 24;
        private const int AreaDetailColumnCount = 12;
        /// <summary>
        /// 264 equals 24 + 20 × 12, the column right after a twentieth area block.
        /// </summary>
        private const int StatusColumn = 264;
        /// <summary>
        /// The reader finds this column by its header text, not by this number.
        /// </summary>
        private const int PeakJudgementTouchedColumn = 265;

        /// <summary>
        /// Exceptions, including one for an unsupported extension, reach the caller; the finally
        /// block only removes a leftover temporary file.
        /// </summary>
        public void WriteArea(List<Sample> samples, string filePath)
        {
            string backupPath = null;
            try
            {
                IWorkbook wb;
                string ext = Path.GetExtension(filePath);
                // Case-sensitive, as in the reader, so ".XLS" throws.
                if (ext == ".xls")
                {
                    wb = new HSSFWorkbook();
                }
                else if (ext == ".xlsx")
                {
                    wb = new XSSFWorkbook();
                }
                else
                {
                    throw new ApplicationException("CreateNewBook: invalid extension");
                }

                int i = 0;
                foreach (Sample s in samples)
                {
                    // Sheet names are running indexes; the reader ignores them and matches each
                    // sheet by its A1 text.
                    ISheet sheet = wb.CreateSheet(Convert.ToString(i));

                    // Header row: A1 holds the sample name that the reader matches, and the other
                    // cells get column titles.
                    IRow row = sheet.CreateRow(0);
                    ICell Name = row.CreateCell(0);
                    ICell StartTime = row.CreateCell(1);
                    ICell EndTime = row.CreateCell(2);
                    ICell Area = row.CreateCell(5);
                    ICell Memo = row.CreateCell(9);
                    ICell id = row.CreateCell(3);
                    ICell RT = row.CreateCell(4);
                    ICell Height = row.CreateCell(6);
                    ICell peak_width = row.CreateCell(7);
                    ICell Baseline = row.CreateCell(8);
                    ICell Q1 = row.CreateCell(10);
                    ICell Q2 = row.CreateCell(AreaDetailColumnCount);
                    ICell Q3 = row.CreateCell(13);
                    ICell Alignment = row.CreateCell(14);
                    ICell Ja = row.CreateCell(15);
                    ICell Chromato_color = row.CreateCell(11);
                    ICell cell_Jadgement = row.CreateCell(16);
                    ICell cell_ISTD = row.CreateCell(17);
                    ICell cell_Area_value = row.CreateCell(19);
                    ICell cell_Intensity_threshold = row.CreateCell(20);
                    ICell cell_Calib = row.CreateCell(21);
                    ICell cell_IsChecked = row.CreateCell(22);
                    ICell cell_AreaCount = row.CreateCell(23);
                    ICell cell_Memo2 = row.CreateCell(18);
                    ICell cell_Status = row.CreateCell(StatusColumn);
                    ICell cell_PeakJudgementTouched = row.CreateCell(PeakJudgementTouchedColumn);

                    Name.SetCellValue(s.Name);
                    StartTime.SetCellValue("Start");
                    EndTime.SetCellValue("End");
                    Area.SetCellValue("Area");
                    Memo.SetCellValue("ID");
                    id.SetCellValue("RT");
                    RT.SetCellValue("Height");
                    Q1.SetCellValue("Comment");
                    cell_Memo2.SetCellValue("Comment2");
                    cell_Status.SetCellValue("Status");
                    cell_PeakJudgementTouched.SetCellValue("PeakJudgementTouched");
                    Chromato_color.SetCellValue("Chromato_color");
                    Height.SetCellValue("Peak_start");
                    peak_width.SetCellValue("Peak_end");
                    Baseline.SetCellValue("Peak_width");
                    Q2.SetCellValue("Q1");
                    Q3.SetCellValue("Q2");
                    Alignment.SetCellValue("Q3");
                    Ja.SetCellValue("Alignment");
                    cell_Jadgement.SetCellValue("Jadgement");
                    cell_ISTD.SetCellValue("ISTD");
                    cell_Area_value.SetCellValue("Area_value");
                    cell_Intensity_threshold.SetCellValue("Intensity_threshold");
                    cell_Calib.SetCellValue("Calibration_target_name");
                    cell_IsChecked.SetCellValue("IsChecked");
                    cell_AreaCount.SetCellValue("Range_count");

                    // Titles for every configured area block are written even when a sample uses
                    // fewer; column 27 gets "Height1", which the reader uses to recognise this
                    // 12-column layout.
                    int maxAreaCount = CompoundData.GetConfiguredMaxAreaCount();
                    for (int areaIndex = 0; areaIndex < maxAreaCount; areaIndex++)
                    {
                        int col = AreaDetailStartColumn + areaIndex * AreaDetailColumnCount;
                        row.CreateCell(col).SetCellValue("Start" + (areaIndex + 1).ToString());
                        row.CreateCell(col + 1).SetCellValue("End" + (areaIndex + 1).ToString());
                        row.CreateCell(col + 2).SetCellValue("Area" + (areaIndex + 1).ToString());
                        row.CreateCell(col + 3).SetCellValue("Height" + (areaIndex + 1).ToString());
                        row.CreateCell(col + 4).SetCellValue("RT" + (areaIndex + 1).ToString());
                        row.CreateCell(col + 5).SetCellValue("Peak_start" + (areaIndex + 1).ToString());
                        row.CreateCell(col + 6).SetCellValue("Peak_end" + (areaIndex + 1).ToString());
                        row.CreateCell(col + 7).SetCellValue("Peak_width" + (areaIndex + 1).ToString());
                        row.CreateCell(col + 8).SetCellValue("Baseline" + (areaIndex + 1).ToString());
                        row.CreateCell(col + 9).SetCellValue("Judgement" + (areaIndex + 1).ToString());
                        row.CreateCell(col + 10).SetCellValue("Area_value" + (areaIndex + 1).ToString());
                        row.CreateCell(col + 11).SetCellValue("Intensity_threshold" + (areaIndex + 1).ToString());
                    }

                    i++;

                    // One row per compound, in list order, starting at row 1.
                    for (int j = 0; j < s.Data.Count; j++)
                    {
                        row = sheet.CreateRow(j + 1);

                        Name = row.CreateCell(0);
                        StartTime = row.CreateCell(1);
                        EndTime = row.CreateCell(2);
                        Area = row.CreateCell(5);
                        Memo = row.CreateCell(9);
                        id = row.CreateCell(3);
                        RT = row.CreateCell(4);
                        Height = row.CreateCell(6);
                        peak_width = row.CreateCell(7);
                        Baseline = row.CreateCell(8);
                        Q1 = row.CreateCell(10);
                        Chromato_color = row.CreateCell(11);
                        Q2 = row.CreateCell(AreaDetailColumnCount);
                        Q3 = row.CreateCell(13);
                        Alignment = row.CreateCell(14);
                        Ja = row.CreateCell(15);
                        cell_Jadgement = row.CreateCell(16);
                        cell_ISTD = row.CreateCell(17);
                        cell_Area_value = row.CreateCell(19);
                        cell_Intensity_threshold = row.CreateCell(20);
                        cell_Calib = row.CreateCell(21);
                        cell_IsChecked = row.CreateCell(22);
                        cell_AreaCount = row.CreateCell(23);
                        cell_Memo2 = row.CreateCell(18);
                        cell_Status = row.CreateCell(StatusColumn);
                        cell_PeakJudgementTouched = row.CreateCell(PeakJudgementTouchedColumn);
                        // As a side effect, a compound with no areas but with an end time after
                        // its start gets its area list built from the current result before it is
                        // written, so its block and count are not empty.
                        if (s.Data[j].Areas == null || s.Data[j].Areas.Count == 0)
                        {
                            if (s.Data[j].TimeTo > s.Data[j].TimeFrom)
                            {
                                s.Data[j].ReplaceAreasWithCurrentResult();
                            }
                        }

                        // Column 0 gets the compound id, which the reader casts to int to find the
                        // compound.
                        Name.SetCellValue(s.Data[j].Compound.Id);
                        StartTime.SetCellValue(s.Data[j].TimeFrom);
                        EndTime.SetCellValue(s.Data[j].TimeTo);
                        Area.SetCellValue(s.Data[j].Integral);
                        // Column 9 gets the compound name; the reader splits it for Q1=, Q3= and
                        // CE= tokens and a '##' comment.
                        Memo.SetCellValue(s.Data[j].Compound.Name);
                        id.SetCellValue(s.Data[j].RT);
                        RT.SetCellValue(s.Data[j].Maxvalue);
                        Q1.SetCellValue(s.Data[j].Comment);
                        cell_Memo2.SetCellValue(s.Data[j].Comment2);
                        cell_Status.SetCellValue(s.Data[j].Status);
                        // Writes HasPeakJudgementInput under the PeakJudgementTouched title; the
                        // reader reads it back as a boolean.
                        cell_PeakJudgementTouched.SetCellValue(s.Data[j].HasPeakJudgementInput);
                        Chromato_color.SetCellValue(s.Data[j].Chromato_color);
                        Height.SetCellValue(s.Data[j].RT_From);
                        peak_width.SetCellValue(s.Data[j].RT_To);
                        Baseline.SetCellValue(s.Data[j].Peak_Width);
                        Q2.SetCellValue(s.Data[j].Q1);
                        Q3.SetCellValue(s.Data[j].Q2);
                        Alignment.SetCellValue(s.Data[j].Q3);
                        Ja.SetCellValue(s.Data[j].Alignment);
                        cell_Jadgement.SetCellValue(s.Data[j].Ja);
                        cell_ISTD.SetCellValue(s.Data[j].ISTD);
                        cell_Area_value.SetCellValue(s.Data[j].Area_value);
                        cell_Intensity_threshold.SetCellValue(s.Data[j].Intensity_threshold);
                        cell_Calib.SetCellValue(s.Data[j].Calib);
                        cell_IsChecked.SetCellValue(s.Data[j].IsChecked);
                        // Capped at the configured maximum so that the blocks stay below column 24
                        // + max × 12; for example, 5 areas with a maximum of 3 write 3 blocks and
                        // a count of 3. A null list writes 0.
                        int areaCount = s.Data[j].Areas == null ? 0 : Math.Min(s.Data[j].Areas.Count, maxAreaCount);
                        cell_AreaCount.SetCellValue(areaCount);
                        for (int areaIndex = 0; areaIndex < areaCount; areaIndex++)
                        {
                            // Uses the same offsets as the header titles, so cell 9 of each block
                            // is its Judgement, and cells 10 and 11 are the per-area Area_value
                            // and threshold that the reader uses.
                            int col = AreaDetailStartColumn + areaIndex * AreaDetailColumnCount;
                            AreaData area = s.Data[j].Areas[areaIndex];
                            row.CreateCell(col).SetCellValue(area.TimeFrom);
                            row.CreateCell(col + 1).SetCellValue(area.TimeTo);
                            row.CreateCell(col + 2).SetCellValue(area.Integral);
                            row.CreateCell(col + 3).SetCellValue(area.Maxvalue);
                            row.CreateCell(col + 4).SetCellValue(area.RT);
                            row.CreateCell(col + 5).SetCellValue(area.RT_From);
                            row.CreateCell(col + 6).SetCellValue(area.RT_To);
                            row.CreateCell(col + 7).SetCellValue(area.Peak_Width);
                            row.CreateCell(col + 8).SetCellValue(area.Baseline);
                            row.CreateCell(col + 9).SetCellValue(area.Ja);
                            row.CreateCell(col + 10).SetCellValue(area.Area_value);
                            row.CreateCell(col + 11).SetCellValue(area.Intensity_threshold);
                        }
                    }
                }

                // The full path places the temporary file next to the target.
                string targetPath = Path.GetFullPath(filePath);
                // A GUID in "N" form (32 hex digits) keeps the name unique, and FileMode.CreateNew
                // below fails rather than overwrite an existing file.
                backupPath = targetPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                using (FileStream write = new FileStream(backupPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    wb.Write(write);
                }

                // File.Replace needs an existing destination, so a new target is created with
                // File.Move instead. Passing null as the backup name keeps no copy of the old
                // file.
                if (File.Exists(targetPath))
                {
                    File.Replace(backupPath, targetPath, null);
                }
                else
                {
                    File.Move(backupPath, targetPath);
                }
                // Cleared after the move so that the finally block deletes nothing.
                backupPath = null;
            }
            finally
            {
                // Reached when a step fails after the temporary file was created; delete errors
                // are ignored so that they do not hide the original exception.
                if (backupPath != null && File.Exists(backupPath))
                {
                    try
                    {
                        File.Delete(backupPath);
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
        }
    }
}
