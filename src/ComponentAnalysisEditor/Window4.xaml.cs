/*
 * Builds a spreadsheet report from the samples held by DataManager. It writes one sample per
 * column and one row per compound transition and peak area into the Area, RT, Height, Peak_Width
 * and Garuda sheets, then fills the LabSol_DB sheet. The constructor fills the workbook under the
 * control's lock and only then hooks the RangeChanged, CellBeginEdit and Calculate events, so its
 * own writes raise no invalidation. After that, edits on monitored sheets invalidate the live
 * report, changes touching the Peak_Width Status column are rewritten from program data, and
 * changes on the Calibration sheet schedule a deferred recolouring. Saving refreshes LabSol_DB
 * before writing, and sorting reorders the value sheets between two LabSol_DB calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Window4.xaml の相互作用ロジック
    /// </summary>
    public partial class Window4 : System.Windows.Window
    {
        private const int SummaryFirstSampleColumn = 12;
        private const int PcaMaxComponents = 10;
        private const double PcaVarianceTolerance = 1e-12;
        private const int CalibrationFirstPointColumn = 6;
        private string lastReportSummaryDetectionLimitText;
        private int lastReportSummaryQuantIndex = -1;
        private readonly HashSet<CompoundData> pendingConcentrationClears = new HashSet<CompoundData>();
        /// <summary>
        /// Set while calibration colours are being applied; RangeChanged and Calculate both return
        /// early on it, so the colour writes cannot queue yet another refresh.
        /// </summary>
        private bool isRefreshingCalibrationQualityColors;
        /// <summary>
        /// True while a Background-priority refresh is waiting on the dispatcher; further requests
        /// are dropped until that callback runs.
        /// </summary>
        private bool calibrationQualityColorRefreshQueued;
        private PcaScatterWindow autoPilotStatisticsWindow;

        private bool statisticsOpening;
        /// <summary>
        /// Stays false until the constructor has filled every sheet; until then RangeChanged does
        /// not rewrite Status cells.
        /// </summary>
        private bool statusOutputInitialized;
        /// <summary>
        /// Checked first in Wiz4_RangeChanged; true only inside the try block of
        /// RestoreProgramStatusValues.
        /// </summary>
        private bool restoringSystemStatus;
        /// <summary>
        /// While true, Wiz4_RangeChanged ignores every change.
        /// </summary>
        private bool concentrationCalibrationEdit;
        private string concentrationSettingsSignature;
        private bool concentrationReportLayoutChanged;
        private LiveInput pendingConcentrationClearInput;
        private SpreadsheetGear.IWorkbook pendingConcentrationClearWorkbook;
        /// <summary>
        /// Sheet made active once the report is built; it is also one of the sheets whose edits
        /// invalidate the live report.
        /// </summary>
        internal const string DefaultWorksheetName = "Summary";
        private System.Windows.Threading.DispatcherTimer liveReportTimer;
        private System.Windows.Threading.DispatcherTimer liveReportProgressTimer;
        private CancellationTokenSource liveReportCancellation;
        private System.Threading.Tasks.TaskCompletionSource<bool> liveReportSettled;
        private System.Threading.Tasks.TaskCompletionSource<bool> liveReportWorkerSettled;
        private SupportOperationJob liveReportSupportJob;
        private string liveReportStage;
        private bool liveReportApplying;
        private long liveReportRevision;
        private bool liveReportRunning;
        private bool liveReportClosed;
        private bool liveReportEnabled;
        private string appliedLiveSignature;
        private byte[] liveReportTemplate;
        private CalibrationWeightingMode appliedLiveWeighting;
        private SpreadsheetGear.IWorkbook liveCalibrationOverrideWorkbook;
        private Action liveReportCompleted;
        private LiveInput appliedLiveInput;
        private Dictionary<string, LiveSheet> appliedLiveOutput;
        private const string LabSolDbSheetName = "LabSol_DB";
        private string labSolDbSourceLayout;
        /// <summary>
        /// Transition rows captured during construction and passed to PopulateLabSolDbSheet.
        /// </summary>
        private IList<TransitionReportRow> labSolDbTransitionRows;
        private HashSet<CompoundData> pendingLiveSourceChanges;
        private readonly System.Diagnostics.Stopwatch liveReportWatch = new System.Diagnostics.Stopwatch();
        private TimeSpan liveReportTimeout = TimeSpan.FromMinutes(2d);
        private readonly List<LiveCalibrationOverride> liveCalibrationOverrides = new List<LiveCalibrationOverride>();
        private readonly HashSet<Sample> liveReportSamples = new HashSet<Sample>();
        private readonly Dictionary<Sample, Tuple<string, string, string>> liveSampleMetadata = new Dictionary<Sample, Tuple<string, string, string>>();
        private readonly Dictionary<string, Tuple<int, int>> liveOutputSizes = new Dictionary<string, Tuple<int, int>>();
        private bool liveFullCaptureRequested = true;

        public Window4()
        {
            InitializeComponent();
            // Closed handler: nothing is shown when Content is null; otherwise the closing message
            // goes to the application's main window, or to null when there is no current
            // application.
            Closed += (sender, args) =>
            {
                if (Content == null)
                {
                    return;
                }

                System.Windows.Window mainWindow = System.Windows.Application.Current == null
                    ? null
                    : System.Windows.Application.Current.MainWindow;
                CopilotService.ShowSpreadsheetMessage("report_spread_sheet_closed", mainWindow);
            };
            Loaded += (sender, args) =>
            {
                CopilotService.ShowSpreadsheetMessage("report_spread_sheet", this);
            };
            // PCA availability is read from configuration now and again each time the window is
            // activated.
            RefreshPcaButtonEnabled();
            Activated += (sender, args) =>
            {
                RefreshPcaButtonEnabled();
            };
            // The status box is output only; it starts with the creation time and is later
            // overwritten with save or error messages.
            TextBox_update.IsReadOnly = true;
            TextBox_update.IsTabStop = false;
            TextBox_update.Text = "Result " + DateTime.Now.ToString();
            SpreadsheetGear.IWorkbook workbook = wiz4.ActiveWorkbook;
            // The first seven sheets are renamed in this order, and sheets are added when the
            // workbook has fewer; a sheet already at a position is renamed, not replaced.
            string[] reportSheetNames = { "Area", "RT", "Height", "Peak_Width", "Garuda", "Summary", "Calibration" };
            for (int i = 0; i < reportSheetNames.Length; i++)
            {
                (i < workbook.Worksheets.Count ? workbook.Worksheets[i] : workbook.Worksheets.Add()).Name = reportSheetNames[i];
            }
            // Samples are ordered by name, so sample columns appear alphabetically and
            // BuildReportRows sees them in the same order.
            List<Sample> orderedSamples = DataManager.Instance.Samples.OrderBy(sample => sample.Name).ToList();
            List<ReportRowInfo> reportRows;
            try
            {
                reportRows = BuildReportRows(orderedSamples);
            }
            catch (ReportMatchingException exception)
            {
                // On duplicate or unnamed transitions the report stays unfilled. The live report
                // is still initialised and the error is shown, but the constructor returns here,
                // so the spreadsheet events are never subscribed.
                InitializeLiveReport();
                LiveReportError = exception.Message;
                TextBox_update.Text = LiveReportError;
                return;
            }

            // The first lock block writes the per-sample sheets; finally releases the lock even if
            // a cell write throws.
            wiz4.GetLock();
            try
            {
                SpreadsheetGear.IWorksheet areaSheet = workbook.Worksheets["Area"];
                SheetViewportState.InitializeUnfrozenLayout(workbook);
                SpreadsheetGear.IRange areaCells = areaSheet.Cells;
                SpreadsheetGear.IWorksheet rtSheet = workbook.Worksheets["RT"];
                SpreadsheetGear.IRange rtCells = rtSheet.Cells;
                SpreadsheetGear.IWorksheet heightSheet = workbook.Worksheets["height"];
                SpreadsheetGear.IRange heightCells = heightSheet.Cells;
                SpreadsheetGear.IWorksheet widthSheet = workbook.Worksheets["Peak_Width"];
                SpreadsheetGear.IRange widthCells = widthSheet.Cells;
                SpreadsheetGear.IWorksheet garudaSheet = workbook.Worksheets["Garuda"];
                SpreadsheetGear.IRange garudaCells = garudaSheet.Cells;
                garudaCells[0, 0].Value = "Sample Name";
                garudaCells[0, 1].Value = "Data Name";
                // sampleIndex is 1-based. Sample n goes to column n+1 on Area, RT and Height,
                // column n+6 on Peak_Width and row n on Garuda, whose row 0 holds labels.
                int sampleIndex = 1;
                foreach (Sample sample in orderedSamples)
                {
                    // Area, RT and Height use columns 0 and 1 for name and comment. Peak_Width
                    // adds ISTD, transition, calibration target, Comment2 and Status in columns 2
                    // to 6, which is why its sample columns are shifted by five.
                    areaCells[0, 0].Value = "Compound name";
                    rtCells[0, 0].Value = "Compound name";
                    heightCells[0, 0].Value = "Compound name";
                    widthCells[0, 0].Value = "Compound name";
                    areaCells[0, 1].Value = "Comment";
                    rtCells[0, 1].Value = "Comment";
                    heightCells[0, 1].Value = "Comment";
                    widthCells[0, 1].Value = "Comment";
                    widthCells[0, 2].Value = "ISTD name";
                    widthCells[0, 3].Value = "MRM tansition";
                    widthCells[0, 5].Value = "Comment2";
                    widthCells[0, 6].Value = "Status";
                    widthCells[0, 4].Value = "Calibration target name";
                    string reportName = GetSampleReportName(sample);
                    areaCells[0, sampleIndex + 1].Value = reportName;
                    rtCells[0, sampleIndex + 1].Value = reportName;
                    heightCells[0, sampleIndex + 1].Value = reportName;
                    widthCells[0, sampleIndex + 6].Value = reportName;
                    garudaCells[sampleIndex, 1].Value = reportName;
                    // Garuda column 0 takes the text before the first underscore of the report
                    // name; a name with no underscore is used whole.
                    string[] nameParts = reportName.Split('_');
                    garudaCells[sampleIndex, 0].Formula = nameParts[0];
                    // Each report row is one transition and area ordinal pair. Row 0 is the
                    // header, so report row i lands on sheet row i+1 and on Garuda column i+2.
                    for (int rowIndex = 0; rowIndex < reportRows.Count; rowIndex++)
                    {
                        ReportRowInfo reportRow = reportRows[rowIndex];
                        int row = rowIndex + 1;
                        // data is null when this sample lacks the transition; GetReportArea then
                        // returns null and every value cell for this sample becomes ND.
                        CompoundData data = reportRow.GetData(sample);
                        CompoundData metadata = reportRow.Metadata;
                        AreaData area = GetReportArea(data, reportRow.AreaIndex);
                        string comment = FormatReportComment(metadata, reportRow, area);
                        // A missing area or a zero integral writes "ND" to Area but a numeric 0 to
                        // Garuda, which keeps Garuda numeric.
                        if (area == null || area.Integral == 0d)
                        {
                            areaCells[row, sampleIndex + 1].Value = "ND";
                            garudaCells[sampleIndex, rowIndex + 2].Value = 0;
                        }
                        else
                        {
                            areaCells[row, sampleIndex + 1].Value = area.Integral;
                            garudaCells[sampleIndex, rowIndex + 2].Value = area.Integral;
                        }
                        // Fill and font follow this area's judgement code, or white with black
                        // text when there is none.
                        SetReportCellColor(areaCells[row, sampleIndex + 1], GetReportJudgementCode(data, area));
                        // RT is reported minus the sample's alignment, e.g. RT 5.20 with Alignment
                        // 0.30 writes 4.90, and a result of zero or below writes ND. data cannot
                        // be null here when area is set, because GetReportAreas returns an empty
                        // list for null data.
                        if (area == null || area.RT - data.Alignment <= 0d)
                        {
                            rtCells[row, sampleIndex + 1].Value = "ND";
                        }
                        else
                        {
                            rtCells[row, sampleIndex + 1].Value = area.RT - data.Alignment;
                        }
                        // Checked transitions get a light blue RT fill, whether a number or ND was
                        // written.
                        if (data?.IsChecked == true)
                        {
                            rtCells[row, sampleIndex + 1].Interior.Color = SpreadsheetGear.Color.FromArgb(200, 200, 255);
                        }
                        if (area == null || area.Maxvalue == 0d)
                        {
                            heightCells[row, sampleIndex + 1].Value = "ND";
                        }
                        else
                        {
                            heightCells[row, sampleIndex + 1].Value = area.Maxvalue;
                        }
                        if (area == null || area.Peak_Width == 0d)
                        {
                            widthCells[row, sampleIndex + 6].Value = "ND";
                        }
                        else
                        {
                            widthCells[row, sampleIndex + 6].Value = area.Peak_Width;
                        }
                        // Name and comment are written as Formula text on every sample pass;
                        // FindReportRowForCells reads these same properties back to find rows
                        // after sorting.
                        areaCells[row, 0].Formula = metadata.Compound.Name;
                        areaCells[row, 1].Formula = comment;
                        rtCells[row, 0].Formula = metadata.Compound.Name;
                        rtCells[row, 1].Formula = comment;
                        heightCells[row, 0].Formula = metadata.Compound.Name;
                        heightCells[row, 1].Formula = comment;
                        widthCells[row, 0].Formula = metadata.Compound.Name;
                        widthCells[row, 1].Formula = comment;
                        widthCells[row, 2].Formula = metadata.ISTD;
                        widthCells[row, 3].Formula = metadata.Q1 + ">" + metadata.Q3;
                        widthCells[row, 5].Formula = metadata.Comment2;
                        // Status goes through SetReportSourceCellValue, so it is stored as literal
                        // text and skipped when unchanged.
                        SetReportSourceCellValue(widthCells[row, 6], metadata.Status);
                        widthCells[row, 4].Formula = metadata.Calib;
                        // Garuda row 0 labels each compound column with the report comment.
                        garudaCells[0, rowIndex + 2].Formula = comment;
                    }
                    sampleIndex++;
                }
            }
            finally
            {
                wiz4.ReleaseLock();
            }

            // The second lock block builds LabSol_DB. Samples and report rows are computed again
            // from DataManager, so the counts match the rows just written as long as the samples
            // have not changed in between.
            wiz4.GetLock();
            try
            {
                List<Sample> samples = DataManager.Instance.Samples.OrderBy(sample => sample.Name).ToList();
                labSolDbTransitionRows = CaptureTransitionReportRows(samples);
                // Passes the configured enable flag, the report row and sample counts, the
                // selected quantitation list index, the captured transition rows and a token that
                // never cancels.
                PopulateLabSolDbSheet(
                    workbook,
                    AppConfig.GetReportLabSolDbEnabled(),
                    BuildReportRows(samples).Count,
                    samples.Count,
                    listbox_quan2.SelectedIndex,
                    labSolDbTransitionRows,
                    default(CancellationToken));
                RememberLabSolDbSourceLayout(workbook);
            }
            finally
            {
                wiz4.ReleaseLock();
            }

            // Summary is made the active sheet before the status flag is set and the events are
            // hooked.
            RestoreActiveWorksheetForDocking(DefaultWorksheetName);
            statusOutputInitialized = true;
            InitializeLiveReport();
            // Handlers are attached last, so none of the writes above trigger invalidation or
            // status restores.
            wiz4.RangeChanged += Wiz4_RangeChanged;
            wiz4.CellBeginEdit += Wiz4_CellBeginEdit;
            wiz4.Calculate += Wiz4_Calculate;
        }

        /// <summary>
        /// True when the range lies on Peak_Width (any letter case) and overlaps column 6, the
        /// Status column. For example, a range starting at column 4 that spans 4 columns covers
        /// columns 4 to 7: 4 ≤ 6 and 8 &gt; 6, so it qualifies.
        /// </summary>
        private static bool ContainsSystemStatusCells(SpreadsheetGear.IRange range)
        {
            return range != null
                && range.Worksheet != null
                && string.Equals(range.Worksheet.Name, "Peak_Width", StringComparison.OrdinalIgnoreCase)
                && range.Column <= 6
                && range.Column + range.ColumnCount > 6;
        }

        private void Wiz4_CellBeginEdit(
            object sender,
            SpreadsheetGear.Windows.Controls.CellBeginEditEventArgs e)
        {
            // An in-cell edit is refused when the active cell is in the Status column. Changes
            // that arrive without such an edit are undone from RangeChanged by
            // RestoreProgramStatusValues.
            if (e != null
                && ContainsSystemStatusCells(wiz4.ActiveCell))
            {
                e.Cancel = true;
            }
        }

        private void RestoreProgramStatusValues(SpreadsheetGear.IRange changedRange)
        {
            // Report rows are rebuilt from current data, so restored statuses reflect the current
            // metadata. If matching fails, the error is shown and the changed cells are left as
            // they are.
            List<Sample> orderedSamples = DataManager.Instance.Samples.OrderBy(s => s.Name).ToList();
            List<ReportRowInfo> reportRows;
            try
            {
                reportRows = BuildReportRows(orderedSamples);
            }
            catch (ReportMatchingException exception)
            {
                LiveReportError = exception.Message;
                TextBox_update.Text = LiveReportError;
                return;
            }

            // changedEndRow is exclusive: the first row after the change.
            int changedFirstRow = changedRange.Row;
            int changedEndRow = changedRange.Row + changedRange.RowCount;

            // SpreadsheetGear raises RangeChanged while the range is being set,
            // so the handler is told to ignore the restoring writes.
            restoringSystemStatus = true;
            try
            {
                SpreadsheetGear.IRange cells = changedRange.Worksheet.Cells;
                // Row 0 is the header and gets its label back.
                if (changedFirstRow == 0)
                {
                    SetReportSourceCellValue(cells[0, 6], "Status");
                }

                // Data rows are 1 to reportRows.Count. Changed rows up to that bound get the
                // program's status, and rows past it are cleared. Example: with 3 report rows, a
                // change at Row 2 with RowCount 4 restores rows 2 and 3 and clears rows 4 and 5,
                // the latter only within the used range.
                int firstAppendedRow = Math.Min(changedEndRow, reportRows.Count + 1);
                for (int row = Math.Max(1, changedFirstRow); row < firstAppendedRow; row++)
                {
                    // The row is located by name, comment and transition, so statuses stay with
                    // the right compound after rows have been sorted.
                    string status = FindReportRowForCells(reportRows, cells, row).Metadata.Status ?? "";
                    SetReportSourceCellValue(cells[row, 6], status);
                }

                int clearFirstRow = Math.Max(changedFirstRow, reportRows.Count + 1);
                // Clearing stops at the end of the used range, so a whole-column change does not
                // walk every row of the sheet.
                int usedEndRow = changedRange.Worksheet.UsedRange.Row + changedRange.Worksheet.UsedRange.RowCount;
                int clearEndRow = Math.Min(changedEndRow, usedEndRow);
                for (int row = clearFirstRow; row < clearEndRow; row++)
                {
                    if (cells[row, 6].HasFormula || cells[row, 6].Value != null)
                    {
                        cells[row, 6].ClearContents();
                    }
                }
            }
            finally
            {
                restoringSystemStatus = false;
            }
        }

        private static ReportRowInfo FindReportRowForCells(List<ReportRowInfo> reportRows, SpreadsheetGear.IRange cells, int row)
        {
            // Reads the Formula text of the name, comment and transition cells, the same
            // properties the constructor wrote.
            string name = cells[row, 0].Formula;
            string comment = cells[row, 1].Formula;
            string transition = cells[row, 3].Formula;
            // The first matching row wins. The comment is built without an area, which matches the
            // written text because FormatReportComment ignores row and area.
            foreach (ReportRowInfo reportRow in reportRows)
            {
                CompoundData metadata = reportRow.Metadata;
                if (metadata?.Compound != null
                    && name == metadata.Compound.Name
                    && comment == FormatReportComment(metadata, reportRow, null)
                    && transition == metadata.Q1 + ">" + metadata.Q3)
                {
                    return reportRow;
                }
            }

            // With no match it falls back to position, mapping sheet row r to report row r-1. The
            // caller keeps r within 1 to reportRows.Count, so the index is in range.
            return reportRows[row - 1];
        }

        private static void SetReportSourceCellValue(SpreadsheetGear.IRange cell, object value)
        {
            // Only Status cells get the text handling; every other cell receives value unchanged
            // through Value.
            if (ContainsSystemStatusCells(cell))
            {
                // A null status converts to "", so a missing status clears the cell.
                string text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
                // Skip the write when the stored value already matches and no
                // formula is present.
                if (!cell.HasFormula
                    && (Equals(cell.Value, text) || (text.Length == 0 && cell.Value == null)))
                {
                    return;
                }

                // A leading apostrophe stores the status as literal text, so one that looks like a
                // number or formula stays text; an empty status writes an empty formula.
                cell.Formula = text.Length == 0 ? "" : "'" + text;
                return;
            }

            cell.Value = value;
        }

        private void Wiz4_RangeChanged(
            object sender,
            SpreadsheetGear.Windows.Controls.RangeChangedEventArgs e)
        {
            // Changes are ignored while colours are applied, while Status cells are restored,
            // during a concentration calibration edit, or when there is no range.
            if (isRefreshingCalibrationQualityColors || restoringSystemStatus || concentrationCalibrationEdit || e == null || e.Range == null)
            {
                 return;
            }

            SpreadsheetGear.IWorksheet worksheet = null;
            // Reading Worksheet may throw; that is treated as no sheet, which ends the handler at
            // the sheet check below.
            try
            {
                worksheet = e.Range.Worksheet;
            }
            catch
            {
                worksheet = null;
            }

            // After construction, any change overlapping the Status column is undone first. A
            // change confined to that single column stops here, while a wider range goes on to
            // invalidation.
            if (statusOutputInitialized && ContainsSystemStatusCells(e.Range))
            {
                RestoreProgramStatusValues(e.Range);
                if (e.Range.Column == 6
                    && e.Range.ColumnCount == 1)
                {
                    return;
                }
            }

            // Sheet names are matched case-sensitively by Contains; LabSol_DB and any other sheet
            // are not monitored.
            string[] monitoredSheets = new[]
            {
                "Area",
                "RT",
                "Height",
                "Peak_Width",
                "Garuda",
                DefaultWorksheetName,
                "Calibration"
            };
            if (worksheet == null
                || !monitoredSheets.Contains(worksheet.Name))
            {
                return;
            }

            // When live references are in use and LiveReferenceRangeIsUnchanged reports the range
            // unchanged, the live report is kept.
            if (IsUsingLiveReferences && LiveReferenceRangeIsUnchanged(e.Range))
            {
                return;
            }

            // Any other monitored change invalidates the live report; Calibration changes also
            // queue a colour refresh.
            InvalidateLiveReport();
            if (worksheet != null && string.Equals(worksheet.Name, "Calibration", StringComparison.OrdinalIgnoreCase))
            {
                QueueCalibrationQualityColorRefresh();
            }
        }

        private void Wiz4_Calculate(
            object sender,
            SpreadsheetGear.Windows.Controls.CalculateEventArgs e)
        {
            // Recalculation caused by the colour writes themselves is ignored.
            if (isRefreshingCalibrationQualityColors)
            {
                return;
            }

            // Exceptions from reading the active sheet are swallowed, so recolouring can never
            // make a recalculation fail.
            try
            {
                // Only the active sheet is checked, so recalculation while another sheet is shown
                // does not recolour Calibration.
                SpreadsheetGear.IWorksheet worksheet = wiz4.ActiveWorksheet;
                if (worksheet != null && string.Equals(worksheet.Name, "Calibration", StringComparison.OrdinalIgnoreCase))
                {
                    QueueCalibrationQualityColorRefresh();
                }
            }
            catch
            {
            }
        }

        private void QueueCalibrationQualityColorRefresh()
        {
            // Requests made before the callback runs collapse into a single refresh.
            if (calibrationQualityColorRefreshQueued)
            {
                return;
            }

            calibrationQualityColorRefreshQueued = true;
            // Background priority lets input and rendering run before the recolouring.
            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    // The flag is cleared before refreshing, so a change made during the refresh
                    // can schedule another pass.
                    calibrationQualityColorRefreshQueued = false;
                    RefreshCalibrationQualityColors();
                }),
                System.Windows.Threading.DispatcherPriority.Background);
        }

        private void RefreshCalibrationQualityColors()
        {
            // Reentry guard; the event handlers check the same flag.
            if (isRefreshingCalibrationQualityColors)
            {
                return;
            }

            isRefreshingCalibrationQualityColors = true;
            bool lockTaken = false;
            try
            {
                // lockTaken records whether GetLock returned, so finally releases only a lock that
                // is actually held.
                wiz4.GetLock();
                lockTaken = true;

                SpreadsheetGear.IWorkbook workbook = wiz4.ActiveWorkbook;
                if (workbook == null)
                {
                    // With no workbook there is nothing to colour; finally still releases the lock
                    // and clears the flag.
                    return;
                }

                SpreadsheetGear.IWorksheet calibrationWorksheet = workbook.Worksheets["Calibration"];
                ApplyCalibrationQualityColors(calibrationWorksheet);
            }
            catch
            {
                // Any failure, including a missing Calibration sheet, ends the refresh silently.
                return;
            }
            finally
            {
                if (lockTaken)
                {
                    wiz4.ReleaseLock();
                }

                isRefreshingCalibrationQualityColors = false;
            }
        }

        // 使用例:
        // この例では、整数, double, DateTime の場合の戻り値を示します。
        // var max = Max(10, 12, 343); ⇒343
        // var min = Min(1.2, 2.3, 12.2); ⇒1.2
        // var dateMax = Max(DateTime.Now, DateTime.Now.AddHours(12), DateTime.Now.AddMinutes(100)); ⇒12時間後の時刻
        /// <summary>
        /// 可変数の引数の最大値を返します。
        /// </summary>
        public T Max<T>(params T[] nums) where T : System.IComparable { return ReportMax(nums); }

        /// <summary>
        /// 可変数の引数の最小値を返します。
        /// </summary>
        public T Min<T>(params T[] nums) where T : System.IComparable { return ReportMin(nums); }
        /// <summary>
        /// Returns default(T) for an empty array (0 for numbers, null for reference types). Only a
        /// strictly greater value replaces the current one, so ties keep the earliest element.
        /// Example: 10, 12, 343 gives 343.
        /// </summary>
        private static T ReportMax<T>(params T[] nums) where T : IComparable
        {
            if (nums.Length == 0)
                return default(T);

            T ans = nums[0];
            for (int i = 1; i < nums.Length; i++)
            {
                ans = (nums[i].CompareTo(ans) > 0) ? nums[i] : ans;
            }

            return ans;
        }

        /// <summary>
        /// Mirrors ReportMax with a strictly smaller comparison; 1.2, 2.3, 12.2 gives 1.2.
        /// </summary>
        private static T ReportMin<T>(params T[] nums) where T : IComparable
        {
            if (nums.Length == 0)
                return default(T);

            T ans = nums[0];
            for (int i = 1; i < nums.Length; i++)
            {
                ans = (nums[i].CompareTo(ans) < 0) ? nums[i] : ans;
            }

            return ans;
        }

        /// <summary>
        /// Merges transitions from all samples into one ordered row list, keyed by
        /// CompoundIdentityMap.Identity, with one row per peak area.
        /// </summary>
        private static List<ReportRowInfo> BuildReportRows(List<Sample> samples)
        {
            List<ReportRowInfo> rows = new List<ReportRowInfo>();
            Dictionary<CompoundIdentityMap.Identity, ReportCompound> compounds =
                new Dictionary<CompoundIdentityMap.Identity, ReportCompound>();
            List<ReportCompound> ordered = new List<ReportCompound>();
            // Null samples and samples with null data are skipped.
            foreach (Sample sample in samples.Where(sample => sample?.Data != null))
            {
                // names is reset per sample: an identity may appear in many samples, but only once
                // within one sample.
                HashSet<CompoundIdentityMap.Identity> names =
                    new HashSet<CompoundIdentityMap.Identity>();
                for (int dataIndex = 0; dataIndex < sample.Data.Count; dataIndex++)
                {
                    CompoundData data = sample.Data[dataIndex];
                    if (data?.Compound == null)
                    {
                        continue;
                    }

                    CompoundIdentityMap.Identity id = new CompoundIdentityMap.Identity(data);
                    // An unusable identity, or one repeated within the same sample, throws
                    // ReportMatchingException, which the callers turn into a displayed error.
                    if (!id.IsUsable || !names.Add(id))
                    {
                        throw new ReportMatchingException(
                            $"Report cannot match duplicate or unnamed transitions in {sample.Name}. "
                            + "Give each transition a distinct compound name or Q1/CE/Q3 setting.");
                    }

                    // The first sighting fixes the compound's position. Row order therefore
                    // follows the first sample by name holding each transition, with transitions
                    // first seen in later samples appended in the order met.
                    if (!compounds.TryGetValue(id, out ReportCompound compound))
                    {
                        compound = new ReportCompound { Index = ordered.Count };
                        compounds.Add(id, compound);
                        ordered.Add(compound);
                    }

                    compound.Sources.Add(sample, data);
                    compound.SourceIndices.Add(sample, dataIndex);
                    // Metadata is overwritten by each sample, so it ends as the data from the last
                    // sample in the list that holds the transition.
                    compound.Metadata = data;
                    // AreaCount keeps the largest area count seen across samples, after the cap
                    // applied by GetReportAreas.
                    compound.AreaCount = Math.Max(compound.AreaCount, GetReportAreas(data).Count);
                }
            }

            foreach (ReportCompound compound in ordered)
            {
                // Each compound gets one row per area ordinal, and at least one row even with no
                // areas. Example: 3 areas in one sample and 1 in another gives rows with AreaIndex
                // 0, 1 and 2, and the second sample shows ND in the last two.
                for (int areaOrdinal = 0; areaOrdinal < Math.Max(1, compound.AreaCount); areaOrdinal++)
                {
                    rows.Add(new ReportRowInfo
                    {
                        Compound = compound,
                        AreaIndex = areaOrdinal
                    });
                }
            }

            return rows;
        }

        private static List<AreaData> GetReportAreas(CompoundData data)
        {
            if (data == null)
            {
                return new List<AreaData>();
            }

            // Explicit areas take precedence, capped at the configured maximum. GetRange returns a
            // new list, while an uncapped list is returned as the same object.
            if (data.Areas != null && data.Areas.Count > 0)
            {
                int maxAreaCount = CompoundData.GetConfiguredMaxAreaCount();
                return data.Areas.Count > maxAreaCount
                    ? data.Areas.GetRange(0, maxAreaCount)
                    : data.Areas;
            }

            // Without explicit areas, a compound-level window with TimeTo > TimeFrom becomes one
            // synthesized area; otherwise the list is empty and the compound reports ND.
            List<AreaData> areas = new List<AreaData>();
            if (data.TimeTo > data.TimeFrom)
            {
                areas.Add(new AreaData
                {
                    TimeFrom = data.TimeFrom,
                    TimeTo = data.TimeTo,
                    Integral = data.Integral,
                    RT = data.RT,
                    Maxvalue = data.Maxvalue,
                    Peak_Width = data.Peak_Width,
                    Ja = data.Ja,
                    Area_value = data.Area_value,
                    Intensity_threshold = data.Intensity_threshold
                });
            }
            return areas;
        }

        private static AreaData GetReportArea(CompoundData data, int areaIndex)
        {
            List<AreaData> areas = GetReportAreas(data);
            // A negative or out-of-range index gives null.
            return areaIndex >= 0 && areaIndex < areas.Count ? areas[areaIndex] : null;
        }

        private static string FormatReportComment(CompoundData data, ReportRowInfo row, AreaData area)
        {
            // Only the transition settings feed the comment; row and area are unused, which lets
            // FindReportRowForCells pass null for the area.
            return TransitionSettings.ReportComment(data);
        }

        private static string GetReportJudgementCode(CompoundData data, AreaData area)
        {
            // With an area, that area's code is used, "0" when it is unset.
            if (area != null)
            {
                return area.Ja ?? "0";
            }

            // Without an area, the compound's own code is used only when it has judgement input
            // and has neither explicit areas nor a valid window; every other case is "0".
            if (data?.HasPeakJudgementInput == true && (data.Areas == null || data.Areas.Count == 0) && !(data.TimeTo > data.TimeFrom))
            {
                return data.Ja ?? "0";
            }

            return "0";
        }

        private static void SetReportCellColor(SpreadsheetGear.IRange cell, string ja)
        {
            SpreadsheetGear.Color background = GetReportJudgementColor(ja);
            // Colours are assigned only when they differ, so reapplying the same judgement leaves
            // the cell untouched.
            if (!cell.Interior.Color.Equals(background))
            {
                cell.Interior.Color = background;
            }

            SpreadsheetGear.Color foreground =
                GetReportJudgementForeground(background);
            if (!cell.Font.Color.Equals(foreground))
            {
                cell.Font.Color = foreground;
            }
        }

        private static SpreadsheetGear.Color GetReportJudgementColor(string ja)
        {
            // Codes "1" to "5" map to fixed fills; "0", null and any other text get white.
            switch (ja)
            {
                case "1":
                    return SpreadsheetGear.Color.FromArgb(0xFF, 0xDC, 0xDC);
                case "2":
                    return SpreadsheetGear.Color.FromArgb(0xFF, 0xFF, 0xD2);
                case "3":
                    return SpreadsheetGear.Color.FromArgb(0xE6, 0xFF, 0xE6);
                case "4":
                    return SpreadsheetGear.Color.FromArgb(0xC8, 0xC8, 0xC8);
                case "5":
                    return SpreadsheetGear.Color.FromArgb(0x00, 0x00, 0x00);
                default:
                    return SpreadsheetGear.Color.FromArgb(0xFF, 0xFF, 0xFF);
            }
        }

        // Judgement 5 is a black fill, so it gets white text.
        private static SpreadsheetGear.Color GetReportJudgementForeground(SpreadsheetGear.Color background)
        {
            return background.Equals(SpreadsheetGear.Color.FromArgb(0x00, 0x00, 0x00))
                ? SpreadsheetGear.Color.FromArgb(0xFF, 0xFF, 0xFF)
                : SpreadsheetGear.Color.FromArgb(0x00, 0x00, 0x00);
        }

        /// <summary>
        /// Returns null except for Area data cells (row above 0, column 2 or later) where the new
        /// background or the current fill is black. In that case it returns the foreground for the
        /// new background: white on black, black otherwise.
        /// </summary>
        private static SpreadsheetGear.Color? GetReportPublicationForeground(
            SpreadsheetGear.IRange cell,
            SpreadsheetGear.Color background)
        {
            SpreadsheetGear.Color black = SpreadsheetGear.Color.FromArgb(0x00, 0x00, 0x00);
            if (cell.Worksheet.Name != "Area"
                || cell.Row <= 0
                || cell.Column < 2
                || (!background.Equals(black)
                    && !cell.Interior.Color.Equals(black)))
            {
                return null;
            }

            return GetReportJudgementForeground(background);
        }

        private void Button_save_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            SaveFileDialog sfd = new SaveFileDialog();

            //既定のファイル名
            sfd.FileName = "newfile.xlsx";
            //デフォルトで表示されるフォルダを指定する
            //""内にフォルダ名を記載しても良い 「C:\」「C:\Windows」等
            //空欄のままなら、カレントディレクトリを指す
            sfd.InitialDirectory = Environment.CurrentDirectory;
            //[ファイルの種類]ボックスに表示される選択肢を指定する
            sfd.Filter =
                "Excel file|*.xlsx|all file(*.*)|*.*";
            //[ファイルの種類]ボックスの選択肢の初期設定で何を選択するのか
            sfd.FilterIndex = 2;
            //タイトル設定
            sfd.Title = "Please select the file you wish to save to";
            //ダイアログボックスを閉じる前に現在のディレクトリを復元する。
            sfd.RestoreDirectory = true;
            //既存のファイル名が指定されたときに、上書きするか確認
            sfd.OverwritePrompt = true;
            //存在しないパスが指定されたときに警告表示 
            sfd.CheckPathExists = true;


            // FilterIndex is one-based, so the dialog opens on the all-files entry; a name entered
            // without an extension gets ".xlsx" appended below.
            if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                if (System.IO.Path.GetExtension(sfd.FileName) == "")
                {
                    sfd.FileName = sfd.FileName + ".xlsx";
                }

                // A failure is shown in a warning box owned by the report window; TrySaveReportAs
                // has already set the status text.
                if (!TrySaveReportAs(sfd.FileName, out string saveError))
                {
                    _ = System.Windows.MessageBox.Show(
                        GetReportDialogOwner(),
                        saveError,
                        "Report save failed",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// AutoPilot 用: watch フォルダ配下の Result フォルダへレポートを保存する。
        /// </summary>
        public string SaveAutoPilotReport(string watchFolder, DateTime executedAt)
        {
            // A blank or missing watch folder throws instead of being created. Only the Result
            // subfolder is created, and CreateDirectory does nothing when it already exists.
            if (string.IsNullOrWhiteSpace(watchFolder))
            {
                throw new ArgumentException("The AutoPilot watch folder is not configured.", nameof(watchFolder));
            }

            string fullWatchFolder = System.IO.Path.GetFullPath(watchFolder);
            if (!System.IO.Directory.Exists(fullWatchFolder))
            {
                throw new DirectoryNotFoundException("The AutoPilot watch folder was not found: " + fullWatchFolder);
            }

            string resultFolder = System.IO.Path.Combine(fullWatchFolder, "Result");
            System.IO.Directory.CreateDirectory(resultFolder);

            // A default executedAt falls back to the current time. The stamp has millisecond
            // resolution and invariant digits.
            DateTime stamp = executedAt == default ? DateTime.Now : executedAt;
            string baseName = "AutoPilot_Result_" + stamp.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture);
            string outputPath = System.IO.Path.Combine(resultFolder, baseName + ".xlsx");
            // When the name is taken, _2, _3 and so on are tried until a free path is found: if
            // base.xlsx exists, base_2.xlsx is tried next.
            int suffix = 2;
            while (System.IO.File.Exists(outputPath))
            {
                outputPath = System.IO.Path.Combine(resultFolder, baseName + "_" + suffix.ToString(CultureInfo.InvariantCulture) + ".xlsx");
                suffix++;
            }

            // Save errors propagate to the caller here, unlike in TrySaveReportAs.
            SaveWorkbookAs(outputPath);
            TextBox_update.Text = "AutoPilot report saved: " + outputPath;
            return outputPath;
        }

        internal bool TrySaveReportAs(string filePath, out string error)
        {
            // Wraps SaveWorkbookAs for the UI: any exception becomes a false return and a message
            // that includes the exception text.
            try
            {
                SaveWorkbookAs(filePath);
                error = null;
                // TextBox_update is null-checked before use in both branches.
                if (TextBox_update != null)
                {
                    TextBox_update.Text = "Report saved: " + filePath;
                }

                return true;
            }
            catch (Exception exception)
            {
                error = "The report could not be saved. Close the file in other applications or choose another writable location, then try again. The report remains open and the previous file has been retained." + "\n\n" + exception.Message;
                if (TextBox_update != null)
                {
                    TextBox_update.Text = "Report save failed: " + exception.Message;
                }

                return false;
            }
        }

        private void SaveWorkbookAs(string filePath)
        {
            // Same pattern as the colour refresh: the lock is released only if GetLock returned.
            bool spreadsheetLockTaken = false;
            try
            {
                wiz4.GetLock();
                spreadsheetLockTaken = true;
                SpreadsheetGear.IWorkbook workbook = wiz4.ActiveWorkbook;
                if (workbook == null)
                {
                    throw new InvalidOperationException("The report workbook is not available.");
                }

                // LabSol_DB is refreshed from the current cells before writing, so the saved file
                // reflects edits and sorts.
                RefreshLabSolDbFromWorkbook(workbook);
                // The workbook is written in OpenXML format through AtomicFile.Write, whatever
                // extension the path has.
                AtomicFile.Write(filePath, stream => workbook.SaveToStream(stream, SpreadsheetGear.FileFormat.OpenXMLWorkbook));
            }
            finally
            {
                if (spreadsheetLockTaken)
                {
                    wiz4.ReleaseLock();
                }
            }
        }
        private void Button_sort_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            SpreadsheetGear.IWorkbook workbook;
            workbook = wiz4.ActiveWorkbook;
            wiz4.GetLock();
            try
            {
                // The sort is bracketed by LabSol_DB calls: the summary is preserved before rows
                // move and the sheet is refreshed afterwards.
                PreserveLabSolDbSummaryBeforeSort(workbook);
                SpreadsheetGear.IWorksheet Area_sheet = workbook.Worksheets["Area"];
                SpreadsheetGear.IWorksheet RT_sheet = workbook.Worksheets["RT"];
                SpreadsheetGear.IWorksheet Height_sheet = workbook.Worksheets["height"];
                SpreadsheetGear.IWorksheet Width_sheet = workbook.Worksheets["Peak_Width"];
                // Rows 2 to 5000 and columns A to ZZ are sorted, which keeps the header row in
                // place; rows past 5000 are not moved.
                SpreadsheetGear.IRange Area_inputRange = Area_sheet.Cells["A2:ZZ5000"];
                SpreadsheetGear.IRange RT_inputRange = RT_sheet.Cells["A2:ZZ5000"];
                SpreadsheetGear.IRange Height_inputRange = Height_sheet.Cells["A2:ZZ5000"];
                SpreadsheetGear.IRange Width_inputRange = Width_sheet.Cells["A2:ZZ5000"];

                SpreadsheetGear.SortKey key1;
                SpreadsheetGear.SortKey key2;
                // Key columns are relative to the range: column 1 (Comment) is the primary key and
                // column 0 (Compound name) the secondary one, both ascending, with numeric-looking
                // text compared as numbers.
                key1 = new SpreadsheetGear.SortKey(1, SpreadsheetGear.SortOrder.Ascending, SpreadsheetGear.SortDataOption.TextAsNumbers);
                key2 = new SpreadsheetGear.SortKey(0, SpreadsheetGear.SortOrder.Ascending, SpreadsheetGear.SortDataOption.TextAsNumbers);
                // Each value sheet is sorted on its own with the same keys and case matching off;
                // Garuda, Summary and Calibration are not reordered.
                Area_inputRange.Sort(SpreadsheetGear.SortOrientation.Rows, false, key1, key2);
                RT_inputRange.Sort(SpreadsheetGear.SortOrientation.Rows, false, key1, key2);
                Height_inputRange.Sort(SpreadsheetGear.SortOrientation.Rows, false, key1, key2);
                Width_inputRange.Sort(SpreadsheetGear.SortOrientation.Rows, false, key1, key2);
                RefreshLabSolDbFromWorkbook(workbook);
            }
            finally
            {
                wiz4.ReleaseLock();
            }
        }

        private void RefreshPcaButtonEnabled()
        {
            try
            {
                // Configuration is reloaded on every call, so a changed PCA setting applies at the
                // next activation; any failure leaves the button as it was.
                AppConfig.Load();
                if (Button_PCA != null)
                {
                    Button_PCA.IsEnabled = AppConfig.GetPcaEnabled();
                }
            }
            catch
            {
            }
        }
    }
}
