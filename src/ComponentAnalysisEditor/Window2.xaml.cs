using SpreadsheetGear;
using SpreadsheetGear.Windows.Controls;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Window2.xaml の相互作用ロジック
    /// </summary>
    public partial class Window2 : Window
    {
        AiInspectorWindow aiInspectorWindow;
        static AiTrainingWindow trainingWindow;
        static Window2 trainingStartHost;
        static AiTrainingSession trainingSession;
        Dictionary<Tuple<string, int, int>, EditModelCell> synchronizedEditCells;
        IWorkbook synchronizedEditWorkbook;
        bool editSyncInitialized;
        bool editSyncPending;
        bool editSyncClosed;
        bool editSyncPendingFull;
        HashSet<CompoundData> pendingEditChanges;
        EditSamplePosition[] editSourceSamples;
        EditSamplePosition[] editOrderedSamples;
        Dictionary<CompoundData, EditRowPosition> editRowPositions;
        object[] editConfigurationValues;
        string editCultureName;
        static CancellationTokenSource activeInteractivePick;
        CancellationTokenSource ownedInteractivePick;
        bool pickHostClosed;
        public Window2()
        {
            InitializeComponent();
            ActiveWindows.Add(this);
            wiz2.RangeSelectionChanged += Wiz2_RangeSelectionChanged;
            this.Closed += (sender, args) =>
            {
                ActiveWindows.Remove(this);
                if (this.Content != null)
                {
                    CopilotService.ShowSpreadsheetMessage("edit_spread_sheet_closed",
                        System.Windows.Application.Current == null ? null : System.Windows.Application.Current.MainWindow);
                }
            };
            this.Loaded += (sender, args) =>
            {
                CopilotService.ShowSpreadsheetMessage("edit_spread_sheet", this);
                RefreshIsCheckedToolsVisibility();
            };

            AppConfig.Load();
            RefreshAiButtonAvailability();
            RefreshAutoPickButtonAvailability();
            RefreshAutoPickRangeDisplay();

            var samples = DataManager.Instance.Samples.OrderBy(a => a.Name);

            wiz2.GetLock();
            try
            {
                var book = wiz2.ActiveWorkbook;
                var selectedSheetName = wiz2.ActiveWorksheet == null ? null : wiz2.ActiveWorksheet.Name;
                foreach (string name in new[] { "Compound name", "comment", "comment2", "Status", "Alignment", "Range Start - End", "ISTD", "Calibration", "Area_value", "Intensity_threshold", "IsChecked" })
                    if (book.Worksheets[name] == null)
                        book.Worksheets.Add().Name = name;
                EnsureCommentWorksheets(book);
                HideSystemStatusWorksheet(book);
                if (IsSystemStatusWorksheet(selectedSheetName))
                    selectedSheetName = "comment2";
                if (!string.IsNullOrWhiteSpace(selectedSheetName))
                {
                    try
                    {
                        wiz2.ActiveWorksheet = book.Worksheets[selectedSheetName];
                    }
                    catch
                    {
                    }
                }
                SheetViewportState.InitializeUnfrozenLayout(book);

                IRange range = book.Worksheets["Compound name"].Cells;
                IWorksheet comment = book.Worksheets["comment"];
                IRange range2 = comment.Cells;
                IWorksheetWindowInfo windowInfo = comment.WindowInfo;
                IWorksheet comment2Worksheet = book.Worksheets["comment2"];
                IRange range4 = comment2Worksheet.Cells;
                IWorksheetWindowInfo windowInfo2 = comment2Worksheet.WindowInfo;
                IRange range3 = book.Worksheets["Status"].Cells;
                IWorksheet worksheet = book.Worksheets["Alignment"];
                IRange range5 = worksheet.Cells;
                IWorksheetWindowInfo windowInfo3 = worksheet.WindowInfo;
                IWorksheet worksheet2 = book.Worksheets["Range Start - End"];
                IRange range6 = worksheet2.Cells;
                IWorksheetWindowInfo windowInfo4 = worksheet2.WindowInfo;
                IWorksheet worksheet3 = book.Worksheets["ISTD"];
                IRange range7 = worksheet3.Cells;
                IWorksheetWindowInfo windowInfo5 = worksheet3.WindowInfo;
                IWorksheet worksheet4 = book.Worksheets["Calibration"];
                IRange range8 = worksheet4.Cells;
                IWorksheetWindowInfo windowInfo6 = worksheet4.WindowInfo;
                IWorksheet worksheet5 = book.Worksheets["Area_value"];
                IRange range9 = worksheet5.Cells;
                IWorksheetWindowInfo windowInfo7 = worksheet5.WindowInfo;

                IRange range10 = book.Worksheets["Intensity_threshold"].Cells;

                IWorksheetWindowInfo windowInfo8 = worksheet5.WindowInfo;
                IRange range12 = book.Worksheets["IsChecked"].Cells;

                IWorksheetWindowInfo windowInfo9 = worksheet5.WindowInfo;

                int num = Convert.ToInt32("3");
                range[0, 0].Value = "ID";
                int i = 1;
                foreach (var sample in samples)
                {
                    range[0, i].Value = sample.Name;
                    for (int k = 0; k < sample.Data.Count; k++)
                    {
                        range[k + 1, 0].Formula = Convert.ToString(sample.Data[k].Compound.Id);
                        range[k + 1, i].Formula = sample.Data[k].Compound.Name;
                        if (range[k + 1, i].Formula == range[k + 1, i - 1].Formula)
                            range[k + 1, i].Interior.Color = SpreadsheetGear.Color.FromArgb(220, 255, 255);
                    }

                    range6[0, 0].Value = "ID";
                    range6[0, 1].Value = "Compund name";
                    range6[0, 2].Value = "comment";
                    range6[0, i + 2].Value = sample.Name;
                    for (int k = 0; k < sample.Data.Count; k++)
                    {
                        range6[k + 1, i + 2].Value = FormatAreaRanges(sample.Data[k], num);
                        range6[k + 1, 0].Formula = Convert.ToString(sample.Data[k].Compound.Id);
                        range6[k + 1, 1].Formula = sample.Data[k].Compound.Name;
                        WriteCommentCell(range6[k + 1, 2], sample.Data[k].Comment.Trim());
                        SetRangeCellColor(range6[k + 1, i + 2], GetWorstJaState(sample.Data[k]));
                    }

                    range2[0, i + 1].Value = sample.Name;
                    range2[0, 0].Value = "ID";
                    range2[0, 1].Value = "Compound name";
                    range4[0, i + 1].Value = sample.Name;
                    range4[0, 0].Value = "ID";
                    range4[0, 1].Value = "Compound name";
                    range3[0, i + 1].Value = sample.Name;
                    range3[0, 0].Value = "ID";
                    range3[0, 1].Value = "Compound name";
                    for (int l = 0; l < sample.Data.Count; l++)
                    {
                        range2[l + 1, 0].Formula = Convert.ToString(sample.Data[l].Compound.Id);
                        WriteCommentCell(range2[l + 1, i + 1], sample.Data[l].Comment.Trim());
                        range2[l + 1, 1].Formula = sample.Data[l].Compound.Name;
                        range4[l + 1, 0].Formula = Convert.ToString(sample.Data[l].Compound.Id);
                        WriteCommentCell(range4[l + 1, i + 1], sample.Data[l].Comment2);
                        range4[l + 1, 1].Formula = sample.Data[l].Compound.Name;
                        range3[l + 1, 0].Formula = Convert.ToString(sample.Data[l].Compound.Id);
                        WriteCommentCell(range3[l + 1, i + 1], sample.Data[l].Status);
                        range3[l + 1, 1].Formula = sample.Data[l].Compound.Name;
                    }

                    range5[0, i + 2].Value = sample.Name;
                    range5[0, 0].Value = "ID";
                    range5[0, 1].Value = "Compound name";
                    range5[0, 2].Value = "comment";
                    for (int m = 0; m < sample.Data.Count; m++)
                    {
                        range5[m + 1, 0].Formula = Convert.ToString(sample.Data[m].Compound.Id);
                        range5[m + 1, i + 2].Value = sample.Data[m].Alignment;
                        range5[m + 1, 1].Formula = sample.Data[m].Compound.Name;
                        WriteCommentCell(range5[m + 1, 2], sample.Data[m].Comment);
                    }

                    range7[0, i + 2].Value = sample.Name;
                    range7[0, 0].Value = "ID";
                    range7[0, 1].Value = "Compound name";
                    range7[0, 2].Value = "comment";
                    for (int n = 0; n < sample.Data.Count; n++)
                    {
                        range7[n + 1, 0].Formula = Convert.ToString(sample.Data[n].Compound.Id);
                        range7[n + 1, i + 2].Value = sample.Data[n].ISTD;
                        range7[n + 1, 1].Formula = sample.Data[n].Compound.Name;
                        WriteCommentCell(range7[n + 1, 2], sample.Data[n].Comment);
                    }

                    range9[0, i + 2].Value = sample.Name;
                    range9[0, 0].Value = "ID";
                    range9[0, 1].Value = "Compound name";
                    range9[0, 2].Value = "comment";
                    for (int num3 = 0; num3 < sample.Data.Count; num3++)
                    {
                        range9[num3 + 1, 0].Formula = Convert.ToString(sample.Data[num3].Compound.Id);
                        range9[num3 + 1, i + 2].Value = FormatAreaStrings(sample.Data[num3], (AreaData a) => a.Area_value);
                        range9[num3 + 1, 1].Formula = sample.Data[num3].Compound.Name;
                        WriteCommentCell(range9[num3 + 1, 2], sample.Data[num3].Comment);
                    }

                    range10[0, i + 2].Value = sample.Name;
                    range10[0, 0].Value = "ID";
                    range10[0, 1].Value = "Compound name";
                    range10[0, 2].Value = "comment";
                    for (int num3 = 0; num3 < sample.Data.Count; num3++)
                    {
                        range10[num3 + 1, 0].Formula = Convert.ToString(sample.Data[num3].Compound.Id);
                        range10[num3 + 1, i + 2].Value = FormatAreaStrings(sample.Data[num3], (AreaData a) => a.Intensity_threshold);
                        range10[num3 + 1, 1].Formula = sample.Data[num3].Compound.Name;
                        WriteCommentCell(range10[num3 + 1, 2], sample.Data[num3].Comment);
                    }

                    range12[0, i + 2].Value = sample.Name;
                    range12[0, 0].Value = "ID";
                    range12[0, 1].Value = "Compound name";
                    range12[0, 2].Value = "comment";
                    for (int s1 = 0; s1 < sample.Data.Count; s1++)
                    {
                        range12[s1 + 1, 0].Formula = Convert.ToString(sample.Data[s1].Compound.Id);
                        range12[s1 + 1, i + 2].Value = sample.Data[s1].IsChecked;
                        range12[s1 + 1, 1].Formula = sample.Data[s1].Compound.Name;
                        WriteCommentCell(range12[s1 + 1, 2], sample.Data[s1].Comment);
                    }

                    range8[0, i + 2].Value = sample.Name;
                    range8[0, 0].Value = "ID";
                    range8[0, 1].Value = "Compound name";
                    range8[0, 2].Value = "comment";
                    for (int num4 = 0; num4 < sample.Data.Count; num4++)
                    {
                        range8[num4 + 1, 0].Formula = Convert.ToString(sample.Data[num4].Compound.Id);
                        range8[num4 + 1, i + 2].Value = sample.Data[num4].Calib;
                        range8[num4 + 1, 1].Formula = sample.Data[num4].Compound.Name;
                        WriteCommentCell(range8[num4 + 1, 2], sample.Data[num4].Comment);
                    }

                    i++;
                }
            }
            finally
            {
                wiz2.ReleaseLock();
            }

            InitializeEditSheetSynchronization();
            InitializePickCoordination();
        }

        static void EnsureCommentWorksheets(IWorkbook workbook)
        {
            if (workbook == null)
                return;
            for (int n = 1; n <= 3; n++)
            {
                if (n != 3)
                {
                    string name = CompoundCommentFields.Name(n).ToLowerInvariant();
                    IWorksheet sheet = null;
                    try { sheet = workbook.Worksheets[name]; }
                    catch { }
                    if (sheet == null)
                    {
                        sheet = workbook.Worksheets.Add();
                        sheet.Name = name;
                    }
                }
            }
            IWorksheet statusSheet = null;
            try { statusSheet = workbook.Worksheets["Status"]; }
            catch { }
            if (statusSheet == null)
            {
                statusSheet = workbook.Worksheets.Add();
                statusSheet.Name = "Status";
            }
        }

        static bool IsSystemStatusWorksheet(string name)
        {
            return string.Equals(name, "Status", StringComparison.OrdinalIgnoreCase);
        }

        void HideSystemStatusWorksheet(IWorkbook workbook)
        {
            if (workbook == null)
                return;

            IWorksheet statusSheet;
            try { statusSheet = workbook.Worksheets["Status"]; }
            catch { return; }

            if (wiz2.ActiveWorksheet != null && IsSystemStatusWorksheet(wiz2.ActiveWorksheet.Name))
            {
                try { wiz2.ActiveWorksheet = workbook.Worksheets["comment2"]; }
                catch { wiz2.ActiveWorksheet = workbook.Worksheets["Compound name"]; }
            }
            statusSheet.Visible = SheetVisibility.VeryHidden;
        }

        void Wiz2_RangeSelectionChanged(object sender, RangeSelectionChangedEventArgs e)
        {
            RefreshIsCheckedToolsVisibility();
        }

        void RefreshIsCheckedToolsVisibility()
        {
            bool visible = false;
            try
            {
                visible = wiz2 != null
                    && wiz2.ActiveWorksheet != null
                    && string.Equals(wiz2.ActiveWorksheet.Name, "IsChecked", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                visible = false;
            }

            if (IsCheckedTools != null)
                IsCheckedTools.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (wiz2 != null)
            {
                Thickness margin = wiz2.Margin;
                double top = visible ? 88 : 58;
                if (Math.Abs(margin.Top - top) > 0.1)
                    wiz2.Margin = new Thickness(margin.Left, top, margin.Right, margin.Bottom);
            }
        }

        void IsCheckedAllOn_Click(object sender, RoutedEventArgs e)
        {
            SetIsCheckedBulkValue(IsCheckedBulkScope.All, true);
        }

        void IsCheckedAllOff_Click(object sender, RoutedEventArgs e)
        {
            SetIsCheckedBulkValue(IsCheckedBulkScope.All, false);
        }

        void IsCheckedRowOn_Click(object sender, RoutedEventArgs e)
        {
            SetIsCheckedBulkValue(IsCheckedBulkScope.Rows, true);
        }

        void IsCheckedRowOff_Click(object sender, RoutedEventArgs e)
        {
            SetIsCheckedBulkValue(IsCheckedBulkScope.Rows, false);
        }

        void IsCheckedColumnOn_Click(object sender, RoutedEventArgs e)
        {
            SetIsCheckedBulkValue(IsCheckedBulkScope.Columns, true);
        }

        void IsCheckedColumnOff_Click(object sender, RoutedEventArgs e)
        {
            SetIsCheckedBulkValue(IsCheckedBulkScope.Columns, false);
        }

        void SetIsCheckedBulkValue(IsCheckedBulkScope scope, bool value)
        {
            CommitPendingSpreadsheetEdit();
            string result = "IsChecked values were not changed.";
            bool locked = false;
            try
            {
                wiz2.GetLock();
                locked = true;

                IWorksheet worksheet = wiz2.ActiveWorksheet;
                if (worksheet == null || !string.Equals(worksheet.Name, "IsChecked", StringComparison.OrdinalIgnoreCase))
                {
                    result = "IsChecked tools are available only on the IsChecked sheet.";
                    return;
                }

                List<Sample> samples = (DataManager.Instance.Samples ?? new List<Sample>())
                    .Where(sample => sample != null)
                    .OrderBy(sample => sample.Name)
                    .ToList();
                if (samples.Count == 0)
                {
                    result = "IsChecked: no samples are available.";
                    return;
                }

                IRange selection = wiz2.RangeSelection ?? wiz2.ActiveCell;
                int updated;
                string scopeLabel;
                switch (scope)
                {
                    case IsCheckedBulkScope.Rows:
                        updated = SetIsCheckedForSelectedRows(worksheet, samples, selection, value);
                        if (updated == 0)
                        {
                            result = "IsChecked: select one or more compound rows.";
                            return;
                        }
                        scopeLabel = "selected rows";
                        break;
                    case IsCheckedBulkScope.Columns:
                        updated = SetIsCheckedForSelectedColumns(worksheet, samples, selection, value);
                        if (updated == 0)
                        {
                            result = "IsChecked: select one or more sample columns.";
                            return;
                        }
                        scopeLabel = "selected columns";
                        break;
                    default:
                        updated = SetIsCheckedForAllSamples(worksheet, samples, value);
                        scopeLabel = "all cells";
                        break;
                }

                result = string.Format(CultureInfo.InvariantCulture,
                    "IsChecked: {0} {1} set to {2}. Click reflect to apply.",
                    updated, scopeLabel, value ? "TRUE" : "FALSE");
            }
            catch (Exception ex)
            {
                result = "IsChecked update failed: " + ex.Message;
            }
            finally
            {
                if (locked)
                    wiz2.ReleaseLock();
                TextboxUpdate.Text = result;
            }
        }

        static int SetIsCheckedForAllSamples(IWorksheet worksheet, IList<Sample> samples, bool value)
        {
            int updated = 0;
            for (int s = 0; s < samples.Count; s++)
            {
                int count = samples[s].Data == null ? 0 : samples[s].Data.Count;
                if (count <= 0)
                    continue;

                int column = s + 3;
                worksheet.Cells[1, column, count, column].Formula = value ? "TRUE" : "FALSE";
                updated += count;
            }
            return updated;
        }

        static int SetIsCheckedForSelectedRows(IWorksheet worksheet, IList<Sample> samples, IRange selection, bool value)
        {
            int maximumRow = samples.Select(sample => sample.Data == null ? 0 : sample.Data.Count).DefaultIfEmpty(0).Max();
            List<Tuple<int, int>> ranges = GetSelectedIndexRanges(selection, true, 1, maximumRow);
            if (ranges.Count == 0)
                return 0;

            int updated = 0;
            for (int s = 0; s < samples.Count; s++)
            {
                int count = samples[s].Data == null ? 0 : samples[s].Data.Count;
                int column = s + 3;
                foreach (Tuple<int, int> range in ranges)
                {
                    int endRow = Math.Min(range.Item2, count);
                    if (endRow < range.Item1)
                        continue;
                    worksheet.Cells[range.Item1, column, endRow, column].Formula = value ? "TRUE" : "FALSE";
                    updated += endRow - range.Item1 + 1;
                }
            }
            return updated;
        }

        static int SetIsCheckedForSelectedColumns(IWorksheet worksheet, IList<Sample> samples, IRange selection, bool value)
        {
            int firstSampleColumn = 3;
            int lastSampleColumn = firstSampleColumn + samples.Count - 1;
            List<Tuple<int, int>> ranges = GetSelectedIndexRanges(selection, false, firstSampleColumn, lastSampleColumn);
            if (ranges.Count == 0)
                return 0;

            int updated = 0;
            foreach (Tuple<int, int> range in ranges)
            {
                for (int column = range.Item1; column <= range.Item2; column++)
                {
                    int sampleIndex = column - firstSampleColumn;
                    int count = samples[sampleIndex].Data == null ? 0 : samples[sampleIndex].Data.Count;
                    if (count <= 0)
                        continue;
                    worksheet.Cells[1, column, count, column].Formula = value ? "TRUE" : "FALSE";
                    updated += count;
                }
            }
            return updated;
        }

        static List<Tuple<int, int>> GetSelectedIndexRanges(IRange selection, bool useRows, int minimum, int maximum)
        {
            List<Tuple<int, int>> indices = new List<Tuple<int, int>>();
            if (selection == null || maximum < minimum)
                return indices;

            int areaCount = Math.Max(1, selection.AreaCount);
            for (int areaIndex = 0; areaIndex < areaCount; areaIndex++)
            {
                IRange area = selection.AreaCount > 0 ? selection.GetArea(areaIndex) : selection;
                int start = useRows ? area.Row : area.Column;
                int count = useRows ? area.RowCount : area.ColumnCount;
                long rawEnd = (long)start + Math.Max(1, count) - 1;
                int intersectionStart = Math.Max(minimum, start);
                int intersectionEnd = (int)Math.Min(maximum, rawEnd);
                if (intersectionEnd >= intersectionStart)
                    indices.Add(Tuple.Create(intersectionStart, intersectionEnd));
            }
            return MergeIndexRanges(indices);
        }

        static List<Tuple<int, int>> MergeIndexRanges(IEnumerable<Tuple<int, int>> ranges)
        {
            List<Tuple<int, int>> merged = new List<Tuple<int, int>>();
            foreach (Tuple<int, int> range in ranges.OrderBy(item => item.Item1).ThenBy(item => item.Item2))
            {
                if (merged.Count == 0 || range.Item1 > merged[merged.Count - 1].Item2 + 1)
                {
                    merged.Add(Tuple.Create(range.Item1, range.Item2));
                    continue;
                }
                Tuple<int, int> previous = merged[merged.Count - 1];
                merged[merged.Count - 1] = Tuple.Create(previous.Item1, Math.Max(previous.Item2, range.Item2));
            }
            return merged;
        }

        public static void UpdateOpenComment2Cells(Sample sample, int compoundIndex, string comment2)
        {
            UpdateOpenCommentCells(sample, compoundIndex, 2, comment2);
        }

        public static void UpdateOpenCommentCells(Sample sample, int compoundIndex, int commentIndex, string value)
        {
            if (sample == null || compoundIndex < 0 || commentIndex < 1 || commentIndex == 3 || ActiveWindows.Count == 0)
                return;

            foreach (Window2 window in ActiveWindows.ToArray())
            {
                try
                {
                    window.UpdateCommentCell(sample, compoundIndex, commentIndex, value);
                }
                catch
                {
                }
            }
        }

        internal static void RefreshOpenSettingsViews()
        {
            foreach (Window2 window in ActiveWindows.ToArray())
            {
                window.CommitPendingSpreadsheetEdit();
                if (window.wiz2 != null && window.wiz2.IsEditing)
                    throw new InvalidOperationException("Finish the current Edit Sheet cell edit before applying settings.");
                window.RefreshSupportPickAvailability();
                window.RefreshAnalysisDataFromModel();
            }
            RefreshAiTrainingWindowSettings();
        }

        void UpdateCommentCell(Sample sample, int compoundIndex, int commentIndex, string value)
        {
            var samples = DataManager.Instance.Samples;
            if (samples == null || sample.Data == null || compoundIndex >= sample.Data.Count)
                return;

            var workbook = wiz2.ActiveWorkbook;
            if (workbook == null)
                return;

            wiz2.GetLock();
            try
            {
                EnsureCommentWorksheets(workbook);
                string name = CompoundCommentFields.Name(commentIndex).ToLowerInvariant();
                IRange commentRange = workbook.Worksheets[name].Cells;
                int sampleColumn = 2;
                foreach (var candidate in samples.OrderBy(a => a.Name))
                {
                    if (ReferenceEquals(candidate, sample) || string.Equals(candidate.Name, sample.Name, StringComparison.Ordinal))
                    {
                        CompoundData compound = sample.Data[compoundIndex];
                        commentRange[0, sampleColumn].Value = sample.Name;
                        commentRange[compoundIndex + 1, 0].Formula = Convert.ToString(compound.Compound.Id);
                        commentRange[compoundIndex + 1, 1].Formula = compound.Compound.Name;
                        commentRange[compoundIndex + 1, sampleColumn].Value = value ?? "";
                        return;
                    }
                    sampleColumn++;
                }
            }
            finally
            {
                wiz2.ReleaseLock();
            }
        }

        private void Button_save_Click(object sender, RoutedEventArgs e)
        {
            IWorkbook book = this.wiz2.ActiveWorkbook;

            SaveFileDialog dialog = new SaveFileDialog();
            dialog.FileName = "New file.xlsx";
            dialog.InitialDirectory = @"C:\";
            dialog.Filter = "HTML files (*.xlsx;*.htm)|*.html;*.htm|All files (*.*)|*.*";
            dialog.FilterIndex = 2;
            dialog.Title = "Select the destination file";
            dialog.RestoreDirectory = true;
            dialog.OverwritePrompt = true;
            dialog.CheckPathExists = true;

            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            TextboxUpdate.Text = "Save file " + dialog.FileName.ToString();

            this.wiz2.GetLock();
            try
            {
                book.SaveAs(dialog.FileName, FileFormat.OpenXMLWorkbook);
            }
            finally
            {
                this.wiz2.ReleaseLock();
            }
        }

    }
}
