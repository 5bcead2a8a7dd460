/*
 * Builds and maintains a spreadsheet view of every sample's compound data, with one worksheet per
 * field, hosted in the wiz2 workbook control. The constructor creates any missing sheets and fills
 * them. Samples are ordered by name, so each sample's column is its name-order position. Every
 * compound row is its data index plus one. The IsChecked bulk tools, the comment updates pushed in
 * from outside, and saving all reuse that layout. All of them touch the workbook only between
 * wiz2.GetLock and ReleaseLock. A static ActiveWindows collection lets static entry points reach
 * every open window.
 */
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
        /// <summary>
        /// Per-window state sits alongside a few static fields; the static ones are shared by every
        /// Window2 instance.
        /// </summary>
        AiInspectorWindow aiInspectorWindow;
        /// <summary>
        /// These three static fields hold one training window, host and session for the whole
        /// process, not one per editor window.
        /// </summary>
        static AiTrainingWindow trainingWindow;
        static Window2 trainingStartHost;
        static AiTrainingSession trainingSession;
        /// <summary>
        /// Keyed by a string and two integers and mapped to EditModelCell entries; the fields from
        /// here down to editCultureName hold this window's edit-sheet synchronization state.
        /// </summary>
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
        /// <summary>
        /// The static pick source is shared across windows, while ownedInteractivePick and
        /// pickHostClosed belong to this window only.
        /// </summary>
        static CancellationTokenSource activeInteractivePick;
        CancellationTokenSource ownedInteractivePick;
        bool pickHostClosed;
        /// <summary>
        /// The window registers itself in ActiveWindows before any workbook work, so static
        /// updaters can reach it as soon as it exists. It then fills every sheet under the workbook
        /// lock and starts edit synchronization and pick coordination only after the lock is
        /// released.
        /// </summary>
        public Window2()
        {
            InitializeComponent();
            ActiveWindows.Add(this);
            wiz2.RangeSelectionChanged += Wiz2_RangeSelectionChanged;
            // The Closed handler removes the window from ActiveWindows so that later broadcasts
            // skip it. The closing message is shown only when the window still has content,
            // against the main window if an application exists.
            this.Closed += (sender, args) =>
            {
                ActiveWindows.Remove(this);
                if (this.Content != null)
                {
                    CopilotService.ShowSpreadsheetMessage("edit_spread_sheet_closed",
                        System.Windows.Application.Current == null ? null : System.Windows.Application.Current.MainWindow);
                }
            };
            // The visibility refresh runs on Loaded because the IsChecked toolbar and the wiz2
            // margin depend on which sheet is active once the view exists.
            this.Loaded += (sender, args) =>
            {
                CopilotService.ShowSpreadsheetMessage("edit_spread_sheet", this);
                RefreshIsCheckedToolsVisibility();
            };

            // Configuration is loaded before the AI and auto-pick buttons are refreshed, because
            // their availability is read from it.
            AppConfig.Load();
            RefreshAiButtonAvailability();
            RefreshAutoPickButtonAvailability();
            RefreshAutoPickRangeDisplay();

            // The name ordering here sets column positions; UpdateCommentCell and the IsChecked
            // bulk tools repeat the same ordering to find a sample's column again.
            var samples = DataManager.Instance.Samples.OrderBy(a => a.Name);

            // Every workbook read and write below happens while wiz2 holds its lock; the finally
            // block releases it even if filling a sheet throws.
            wiz2.GetLock();
            try
            {
                var book = wiz2.ActiveWorkbook;
                var selectedSheetName = wiz2.ActiveWorksheet == null ? null : wiz2.ActiveWorksheet.Name;
                // The active sheet name is captured before any sheets are added. Each fixed-name
                // sheet is created only if the lookup returns null, so reopening a workbook keeps
                // the sheets it already has.
                foreach (string name in new[] { "Compound name", "comment", "comment2", "Status", "Alignment", "Range Start - End", "ISTD", "Calibration", "Area_value", "Intensity_threshold", "IsChecked" })
                    if (book.Worksheets[name] == null)
                        book.Worksheets.Add().Name = name;
                // The Status sheet is created if needed and then made very hidden before the
                // active sheet is restored. This keeps a user from landing on it.
                EnsureCommentWorksheets(book);
                HideSystemStatusWorksheet(book);
                // If the previously active sheet was Status, the view falls back to comment2,
                // because Status is now hidden.
                if (IsSystemStatusWorksheet(selectedSheetName))
                    selectedSheetName = "comment2";
                // Restoring the active sheet is best effort; if the lookup or assignment throws,
                // the control keeps whatever sheet it had.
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
                // The viewport layout is set up once all sheets exist and before they are filled.
                SheetViewportState.InitializeUnfrozenLayout(book);

                IRange range = book.Worksheets["Compound name"].Cells;
                IWorksheet comment = book.Worksheets["comment"];
                IRange commentCells = comment.Cells;
                IWorksheetWindowInfo windowInfo = comment.WindowInfo;
                IWorksheet comment2Worksheet = book.Worksheets["comment2"];
                IRange comment2Cells = comment2Worksheet.Cells;
                IWorksheetWindowInfo comment2WindowInfo = comment2Worksheet.WindowInfo;
                IRange statusCells = book.Worksheets["Status"].Cells;
                IWorksheet worksheet = book.Worksheets["Alignment"];
                IRange alignmentCells = worksheet.Cells;
                IWorksheetWindowInfo alignmentWindowInfo = worksheet.WindowInfo;
                IWorksheet rangeStartEndWorksheet = book.Worksheets["Range Start - End"];
                IRange rangeStartEndCells = rangeStartEndWorksheet.Cells;
                IWorksheetWindowInfo rangeStartEndWindowInfo = rangeStartEndWorksheet.WindowInfo;
                IWorksheet istdWorksheet = book.Worksheets["ISTD"];
                IRange istdCells = istdWorksheet.Cells;
                IWorksheetWindowInfo istdWindowInfo = istdWorksheet.WindowInfo;
                IWorksheet calibrationWorksheet = book.Worksheets["Calibration"];
                IRange calibrationCells = calibrationWorksheet.Cells;
                IWorksheetWindowInfo calibrationWindowInfo = calibrationWorksheet.WindowInfo;
                IWorksheet areaValueWorksheet = book.Worksheets["Area_value"];
                IRange areaValueCells = areaValueWorksheet.Cells;
                IWorksheetWindowInfo areaValueWindowInfo = areaValueWorksheet.WindowInfo;

                IRange intensityThresholdCells = book.Worksheets["Intensity_threshold"].Cells;

                IWorksheetWindowInfo windowInfo8 = areaValueWorksheet.WindowInfo;
                IRange isCheckedCells = book.Worksheets["IsChecked"].Cells;

                IWorksheetWindowInfo windowInfo9 = areaValueWorksheet.WindowInfo;

                // This value is passed unchanged to FormatAreaRanges for every Range Start - End
                // cell.
                int num = Convert.ToInt32("3");
                // Compound name layout: column 0 holds IDs and sample i (counting from 1) sits in
                // column i. Row k+1 holds compound index k.
                range[0, 0].Value = "ID";
                int i = 1;
                // Each pass writes one sample's column on every sheet; i counts samples from 1 and
                // goes up only at the end of the pass.
                foreach (var sample in samples)
                {
                    range[0, i].Value = sample.Name;
                    for (int k = 0; k < sample.Data.Count; k++)
                    {
                        // IDs and names are written through Formula, so the cell takes the text as
                        // the user would type it; the ID column is rewritten for each sample.
                        range[k + 1, 0].Formula = Convert.ToString(sample.Data[k].Compound.Id);
                        range[k + 1, i].Formula = sample.Data[k].Compound.Name;
                        // A name equal to the cell on its left gets a light fill. For the first
                        // sample that neighbour is the ID column, and afterwards it is the
                        // previous sample's name, so repeated compounds across samples stand out.
                        if (range[k + 1, i].Formula == range[k + 1, i - 1].Formula)
                            range[k + 1, i].Interior.Color = SpreadsheetGear.Color.FromArgb(220, 255, 255);
                    }

                    // Range Start - End reserves columns 0 to 2 for ID, name and comment, so
                    // sample i goes to column i+2. The header cells are rewritten on every pass.
                    rangeStartEndCells[0, 0].Value = "ID";
                    rangeStartEndCells[0, 1].Value = "Compund name";
                    rangeStartEndCells[0, 2].Value = "comment";
                    rangeStartEndCells[0, i + 2].Value = sample.Name;
                    for (int k = 0; k < sample.Data.Count; k++)
                    {
                        // Each cell gets the sample's formatted area ranges, then a colour taken
                        // from the worst state found for that compound.
                        rangeStartEndCells[k + 1, i + 2].Value = FormatAreaRanges(sample.Data[k], num);
                        rangeStartEndCells[k + 1, 0].Formula = Convert.ToString(sample.Data[k].Compound.Id);
                        rangeStartEndCells[k + 1, 1].Formula = sample.Data[k].Compound.Name;
                        WriteCommentCell(rangeStartEndCells[k + 1, 2], sample.Data[k].Comment.Trim());
                        SetRangeCellColor(rangeStartEndCells[k + 1, i + 2], GetWorstJaState(sample.Data[k]));
                    }

                    // The comment, comment2 and Status sheets have no comment column, so sample i
                    // sits in column i+1; the first sample is in column 2, which UpdateCommentCell
                    // relies on.
                    commentCells[0, i + 1].Value = sample.Name;
                    commentCells[0, 0].Value = "ID";
                    commentCells[0, 1].Value = "Compound name";
                    comment2Cells[0, i + 1].Value = sample.Name;
                    comment2Cells[0, 0].Value = "ID";
                    comment2Cells[0, 1].Value = "Compound name";
                    statusCells[0, i + 1].Value = sample.Name;
                    statusCells[0, 0].Value = "ID";
                    statusCells[0, 1].Value = "Compound name";
                    // Sheet comment gets the trimmed Comment, while comment2 and Status get
                    // Comment2 and Status as stored.
                    for (int l = 0; l < sample.Data.Count; l++)
                    {
                        commentCells[l + 1, 0].Formula = Convert.ToString(sample.Data[l].Compound.Id);
                        WriteCommentCell(commentCells[l + 1, i + 1], sample.Data[l].Comment.Trim());
                        commentCells[l + 1, 1].Formula = sample.Data[l].Compound.Name;
                        comment2Cells[l + 1, 0].Formula = Convert.ToString(sample.Data[l].Compound.Id);
                        WriteCommentCell(comment2Cells[l + 1, i + 1], sample.Data[l].Comment2);
                        comment2Cells[l + 1, 1].Formula = sample.Data[l].Compound.Name;
                        statusCells[l + 1, 0].Formula = Convert.ToString(sample.Data[l].Compound.Id);
                        WriteCommentCell(statusCells[l + 1, i + 1], sample.Data[l].Status);
                        statusCells[l + 1, 1].Formula = sample.Data[l].Compound.Name;
                    }

                    // Alignment, ISTD, Area_value, Intensity_threshold, IsChecked and Calibration
                    // share one layout: ID, name, comment, then sample i in column i+2. The first
                    // sample is therefore in column 3.
                    alignmentCells[0, i + 2].Value = sample.Name;
                    alignmentCells[0, 0].Value = "ID";
                    alignmentCells[0, 1].Value = "Compound name";
                    alignmentCells[0, 2].Value = "comment";
                    for (int m = 0; m < sample.Data.Count; m++)
                    {
                        alignmentCells[m + 1, 0].Formula = Convert.ToString(sample.Data[m].Compound.Id);
                        alignmentCells[m + 1, i + 2].Value = sample.Data[m].Alignment;
                        alignmentCells[m + 1, 1].Formula = sample.Data[m].Compound.Name;
                        WriteCommentCell(alignmentCells[m + 1, 2], sample.Data[m].Comment);
                    }

                    istdCells[0, i + 2].Value = sample.Name;
                    istdCells[0, 0].Value = "ID";
                    istdCells[0, 1].Value = "Compound name";
                    istdCells[0, 2].Value = "comment";
                    for (int n = 0; n < sample.Data.Count; n++)
                    {
                        istdCells[n + 1, 0].Formula = Convert.ToString(sample.Data[n].Compound.Id);
                        istdCells[n + 1, i + 2].Value = sample.Data[n].ISTD;
                        istdCells[n + 1, 1].Formula = sample.Data[n].Compound.Name;
                        WriteCommentCell(istdCells[n + 1, 2], sample.Data[n].Comment);
                    }

                    areaValueCells[0, i + 2].Value = sample.Name;
                    areaValueCells[0, 0].Value = "ID";
                    areaValueCells[0, 1].Value = "Compound name";
                    areaValueCells[0, 2].Value = "comment";
                    for (int areaValueIndex = 0; areaValueIndex < sample.Data.Count; areaValueIndex++)
                    {
                        areaValueCells[areaValueIndex + 1, 0].Formula = Convert.ToString(sample.Data[areaValueIndex].Compound.Id);
                        // Area_value and Intensity_threshold use the same formatter and pass a
                        // selector for the AreaData member to show.
                        areaValueCells[areaValueIndex + 1, i + 2].Value = FormatAreaStrings(sample.Data[areaValueIndex], (AreaData a) => a.Area_value);
                        areaValueCells[areaValueIndex + 1, 1].Formula = sample.Data[areaValueIndex].Compound.Name;
                        WriteCommentCell(areaValueCells[areaValueIndex + 1, 2], sample.Data[areaValueIndex].Comment);
                    }

                    intensityThresholdCells[0, i + 2].Value = sample.Name;
                    intensityThresholdCells[0, 0].Value = "ID";
                    intensityThresholdCells[0, 1].Value = "Compound name";
                    intensityThresholdCells[0, 2].Value = "comment";
                    for (int intensityThresholdIndex = 0; intensityThresholdIndex < sample.Data.Count; intensityThresholdIndex++)
                    {
                        intensityThresholdCells[intensityThresholdIndex + 1, 0].Formula = Convert.ToString(sample.Data[intensityThresholdIndex].Compound.Id);
                        intensityThresholdCells[intensityThresholdIndex + 1, i + 2].Value = FormatAreaStrings(sample.Data[intensityThresholdIndex], (AreaData a) => a.Intensity_threshold);
                        intensityThresholdCells[intensityThresholdIndex + 1, 1].Formula = sample.Data[intensityThresholdIndex].Compound.Name;
                        WriteCommentCell(intensityThresholdCells[intensityThresholdIndex + 1, 2], sample.Data[intensityThresholdIndex].Comment);
                    }

                    isCheckedCells[0, i + 2].Value = sample.Name;
                    isCheckedCells[0, 0].Value = "ID";
                    isCheckedCells[0, 1].Value = "Compound name";
                    isCheckedCells[0, 2].Value = "comment";
                    for (int isCheckedIndex = 0; isCheckedIndex < sample.Data.Count; isCheckedIndex++)
                    {
                        isCheckedCells[isCheckedIndex + 1, 0].Formula = Convert.ToString(sample.Data[isCheckedIndex].Compound.Id);
                        // IsChecked values are written raw. The bulk tools later assume that
                        // sample s (from 0) is in column s+3 and that its rows run from 1 to its
                        // data count.
                        isCheckedCells[isCheckedIndex + 1, i + 2].Value = sample.Data[isCheckedIndex].IsChecked;
                        isCheckedCells[isCheckedIndex + 1, 1].Formula = sample.Data[isCheckedIndex].Compound.Name;
                        WriteCommentCell(isCheckedCells[isCheckedIndex + 1, 2], sample.Data[isCheckedIndex].Comment);
                    }

                    calibrationCells[0, i + 2].Value = sample.Name;
                    calibrationCells[0, 0].Value = "ID";
                    calibrationCells[0, 1].Value = "Compound name";
                    calibrationCells[0, 2].Value = "comment";
                    for (int calibrationIndex = 0; calibrationIndex < sample.Data.Count; calibrationIndex++)
                    {
                        calibrationCells[calibrationIndex + 1, 0].Formula = Convert.ToString(sample.Data[calibrationIndex].Compound.Id);
                        calibrationCells[calibrationIndex + 1, i + 2].Value = sample.Data[calibrationIndex].Calib;
                        calibrationCells[calibrationIndex + 1, 1].Formula = sample.Data[calibrationIndex].Compound.Name;
                        WriteCommentCell(calibrationCells[calibrationIndex + 1, 2], sample.Data[calibrationIndex].Comment);
                    }

                    i++;
                }
            }
            finally
            {
                // ReleaseLock runs in finally, so a failure while filling still leaves the control
                // usable.
                wiz2.ReleaseLock();
            }

            // Both initializers run only after the sheets are populated and the lock is released.
            InitializeEditSheetSynchronization();
            InitializePickCoordination();
        }

        /// <summary>
        /// Creates the comment sheets for comment fields 1 and 2, named in lower case, plus the
        /// Status sheet. The third field is skipped here and in UpdateOpenCommentCells. Failed
        /// lookups are treated like missing sheets, and a null workbook is ignored.
        /// </summary>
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
            // Status is ensured separately so that HideSystemStatusWorksheet and the Status writes
            // always find it.
            IWorksheet statusSheet = null;
            try { statusSheet = workbook.Worksheets["Status"]; }
            catch { }
            if (statusSheet == null)
            {
                statusSheet = workbook.Worksheets.Add();
                statusSheet.Name = "Status";
            }
        }

        /// <summary>
        /// Matches Status without regard to case; a null name gives false.
        /// </summary>
        static bool IsSystemStatusWorksheet(string name)
        {
            return string.Equals(name, "Status", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// If the Status sheet is active, the view moves to comment2 first, or to Compound name if
        /// that lookup throws. The sheet is then made very hidden, which keeps it out of the user's
        /// unhide list. If the Status lookup itself throws, nothing changes.
        /// </summary>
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

        /// <summary>
        /// The IsChecked toolbar is shown only while the IsChecked sheet is active. Any exception
        /// while reading the sheet counts as not visible.
        /// </summary>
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
                // The spreadsheet moves down from 58 to 88 to make room for the toolbar when it is
                // visible.
                double top = visible ? 88 : 58;
                // The margin is reassigned only when it differs by more than 0.1, so repeated
                // selection changes do not keep setting the same value.
                if (Math.Abs(margin.Top - top) > 0.1)
                    wiz2.Margin = new Thickness(margin.Left, top, margin.Right, margin.Bottom);
            }
        }

        /// <summary>
        /// The six click handlers differ only in scope (all, rows, columns) and in the value they
        /// write.
        /// </summary>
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

        /// <summary>
        /// Writes TRUE or FALSE into IsChecked cells and reports the outcome in TextboxUpdate.
        /// Every early return still passes through finally, which releases the lock only if it was
        /// taken and always shows the result text. Only the sheet changes here, and the message
        /// asks the user to click reflect to apply it.
        /// </summary>
        void SetIsCheckedBulkValue(IsCheckedBulkScope scope, bool value)
        {
            // A cell still being edited is committed first, so the bulk write does not overlap it.
            CommitPendingSpreadsheetEdit();
            string result = "IsChecked values were not changed.";
            // locked becomes true only after GetLock returns, so a failing GetLock does not lead
            // to a ReleaseLock call.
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

                // Null samples are dropped and the rest sorted by name, so list index s matches
                // sheet column s+3.
                List<Sample> samples = (DataManager.Instance.Samples ?? new List<Sample>())
                    .Where(sample => sample != null)
                    .OrderBy(sample => sample.Name)
                    .ToList();
                if (samples.Count == 0)
                {
                    result = "IsChecked: no samples are available.";
                    return;
                }

                // With no range selection, the active cell is used as a one-cell selection.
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
                    // The All scope never returns early, so a count of zero is still reported as a
                    // change of 0 cells.
                    default:
                        updated = SetIsCheckedForAllSamples(worksheet, samples, value);
                        scopeLabel = "all cells";
                        break;
                }

                // The invariant culture keeps the number format the same in every locale, for
                // example "IsChecked: 12 selected rows set to TRUE. Click reflect to apply."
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

        /// <summary>
        /// Fills each sample's column from row 1 to its data count in one range write. Samples with
        /// no data are skipped, and the return value counts the cells written.
        /// </summary>
        static int SetIsCheckedForAllSamples(IWorksheet worksheet, IList<Sample> samples, bool value)
        {
            int updated = 0;
            for (int s = 0; s < samples.Count; s++)
            {
                int count = samples[s].Data == null ? 0 : samples[s].Data.Count;
                if (count <= 0)
                    continue;

                int column = s + 3;
                // Assigning the TRUE or FALSE formula stores a boolean rather than text.
                worksheet.Cells[1, column, count, column].Formula = value ? "TRUE" : "FALSE";
                updated += count;
            }
            return updated;
        }

        /// <summary>
        /// Row ranges are first clipped to 1..the largest data count. Each sample's column is then
        /// clipped to its own count. Example: for rows 2–5, a sample with 3 compounds gets rows 2–3
        /// (adds 2) and a sample with 1 compound is skipped.
        /// </summary>
        static int SetIsCheckedForSelectedRows(IWorksheet worksheet, IList<Sample> samples, IRange selection, bool value)
        {
            // DefaultIfEmpty(0) keeps Max from throwing on an empty list; a maximum of 0 then
            // yields no ranges.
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
                    // endRow below the range start means this sample has no compound in the
                    // selected rows.
                    int endRow = Math.Min(range.Item2, count);
                    if (endRow < range.Item1)
                        continue;
                    worksheet.Cells[range.Item1, column, endRow, column].Formula = value ? "TRUE" : "FALSE";
                    updated += endRow - range.Item1 + 1;
                }
            }
            return updated;
        }

        /// <summary>
        /// Selected columns are clipped to the sample columns 3..3+count-1, and each whole sample
        /// column is filled. Example: with 4 samples, columns 3–6 are valid, so a selection of
        /// columns 1–4 updates columns 3 and 4.
        /// </summary>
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
                    // Because of the clipping, sampleIndex always lies between 0 and
                    // samples.Count-1.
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

        /// <summary>
        /// Returns the row or column spans of the selection that fall inside [minimum, maximum],
        /// sorted and merged. It returns an empty list for a null selection or an empty bound
        /// range.
        /// </summary>
        static List<Tuple<int, int>> GetSelectedIndexRanges(IRange selection, bool useRows, int minimum, int maximum)
        {
            List<Tuple<int, int>> indices = new List<Tuple<int, int>>();
            if (selection == null || maximum < minimum)
                return indices;

            // An AreaCount of 0 is treated as one area made of the selection itself.
            int areaCount = Math.Max(1, selection.AreaCount);
            for (int areaIndex = 0; areaIndex < areaCount; areaIndex++)
            {
                IRange area = selection.AreaCount > 0 ? selection.GetArea(areaIndex) : selection;
                int start = useRows ? area.Row : area.Column;
                int count = useRows ? area.RowCount : area.ColumnCount;
                // Math.Max gives an empty area a span of at least one index. The end is computed
                // as a long so that start plus a very large count cannot overflow before clamping.
                long rawEnd = (long)start + Math.Max(1, count) - 1;
                int intersectionStart = Math.Max(minimum, start);
                int intersectionEnd = (int)Math.Min(maximum, rawEnd);
                // Areas entirely outside the bounds add nothing. Example: bounds 3–6 and columns
                // 8–9 give an empty intersection.
                if (intersectionEnd >= intersectionStart)
                    indices.Add(Tuple.Create(intersectionStart, intersectionEnd));
            }
            return MergeIndexRanges(indices);
        }

        /// <summary>
        /// Sorts spans by start and joins any that overlap or touch. For example, (1,3), (4,6),
        /// (9,9) become (1,6) and (9,9), so no cell is written or counted twice.
        /// </summary>
        static List<Tuple<int, int>> MergeIndexRanges(IEnumerable<Tuple<int, int>> ranges)
        {
            List<Tuple<int, int>> merged = new List<Tuple<int, int>>();
            foreach (Tuple<int, int> range in ranges.OrderBy(item => item.Item1).ThenBy(item => item.Item2))
            {
                // A gap of at least one index starts a new span; otherwise the previous span's end
                // grows to the larger end.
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

        /// <summary>
        /// Shortcut for comment field 2.
        /// </summary>
        public static void UpdateOpenComment2Cells(Sample sample, int compoundIndex, string comment2)
        {
            UpdateOpenCommentCells(sample, compoundIndex, 2, comment2);
        }

        /// <summary>
        /// Broadcasts one comment value to every open editor window. Invalid arguments, comment
        /// field 3, or having no open windows make this a no-op.
        /// </summary>
        public static void UpdateOpenCommentCells(Sample sample, int compoundIndex, int commentIndex, string value)
        {
            if (sample == null || compoundIndex < 0 || commentIndex < 1 || commentIndex == 3 || ActiveWindows.Count == 0)
                return;

            // Iterates a snapshot so that windows closing during the loop do not change the
            // collection being enumerated. A failure in one window is swallowed so the others
            // still get the update.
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

        /// <summary>
        /// Commits each window's pending edit and refuses to continue while a cell is still being
        /// edited. The exception stops the loop, so later windows and the training-window refresh
        /// are skipped.
        /// </summary>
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

        /// <summary>
        /// Finds the sample's column by walking samples in name order from column 2, the same
        /// layout the constructor uses for comment sheets. It matches by reference or by exact name
        /// and writes the header, ID, name and value, so the row is complete even on a fresh sheet.
        /// If no sample matches, nothing is written.
        /// </summary>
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
                        // A null value is written as an empty string.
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

        /// <summary>
        /// Saves the whole workbook in Open XML format under the lock, whatever extension the user
        /// picks. Cancelling the dialog returns before anything is written.
        /// </summary>
        private void Button_save_Click(object sender, RoutedEventArgs e)
        {
            IWorkbook book = this.wiz2.ActiveWorkbook;

            SaveFileDialog dialog = new SaveFileDialog();
            dialog.FileName = "New file.xlsx";
            dialog.InitialDirectory = @"C:\";
            dialog.Filter = "HTML files (*.xlsx;*.htm)|*.html;*.htm|All files (*.*)|*.*";
            // FilterIndex counts from 1, so 2 preselects the "All files" entry.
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
                // If SaveAs throws, the lock is still released and the exception reaches the
                // caller after the status text has already been set.
                book.SaveAs(dialog.FileName, FileFormat.OpenXMLWorkbook);
            }
            finally
            {
                this.wiz2.ReleaseLock();
            }
        }

    }
}
