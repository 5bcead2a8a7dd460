/*
 * Edits a CSV-backed sheet inside a SpreadsheetGear workbook view. On load, the file is read as
 * strict UTF-8 with a fallback to code page 932, quoted records that span lines are rejoined, and
 * LoadRows writes the rows into the first worksheet. LoadRows stores columns 2–8 as numbers when
 * they parse and puts a list validation on the precursor-ion column. On save, GetWorkbookRows
 * reads the sheet back and drops trailing blank rows and columns, then fields are escaped, the
 * file is written through AtomicFile, and the zero-fill checkbox is stored in AppConfig. isLoading
 * mutes change handlers during programmatic writes. isDirty combines sheet edits with a changed
 * checkbox to drive the title marker and the close prompt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using SpreadsheetGear;

namespace ComponentAnalysisEditor
{
    public partial class Window3 : Window
    {
        /// <summary>
        /// Default header, used for new templates, empty files and an empty view.
        /// </summary>
        private const string HeaderLine = "Target Name,Polarity,Mz,ppm,Da,Start,End,MzRef,Mz2,RT,Molecular_formula,Smiles,Precursor_ion";
        /// <summary>
        /// Lower bound for how many rows get the precursor-ion dropdown.
        /// </summary>
        private const int PrecursorIonDropdownMinimumRows = 1000;
        /// <summary>
        /// Minimum sheet width when loading and reading back, so saved rows are never narrower than
        /// the header. It is computed with XicSheetUtility's parser, not the local ParseCsvLine.
        /// </summary>
        private static readonly int MinimumColumnCount = XicSheetUtility.ParseCsvLine(HeaderLine).Count;

        private readonly string csvPath;
        private bool isDirty;
        /// <summary>
        /// True while code writes the workbook or the checkbox, so RangeChanged and the checkbox
        /// handler do not mark the sheet dirty.
        /// </summary>
        private bool isLoading;
        /// <summary>
        /// True when the sheet contents differ from the last load or save. LoadRows sets it from
        /// markDirty, and only the Fill command passes true.
        /// </summary>
        private bool isCsvDirty;
        /// <summary>
        /// The checkbox value last loaded or saved, which UpdateDirtyState compares against the
        /// current value.
        /// </summary>
        private bool savedMissingMz2ZeroFill;

        public Window3() : this(AppConfig.GetXicSheetPath())
        {
        }

        public Window3(string path)
        {
            csvPath = path;
            // Raised around InitializeComponent and the checkbox assignment so the Changed handler
            // returns early while the window is being built.
            isLoading = true;
            InitializeComponent();
            AppConfig.EnsureLoaded();
            savedMissingMz2ZeroFill = AppConfig.config_XicMissingMz2ZeroFill != 0;
            MissingMz2ZeroFillCheck.IsChecked = savedMissingMz2ZeroFill;
            isLoading = false;
            // The CSV is read once the window has loaded. LoadCsv may show a message and close the
            // window at that point.
            Loaded += Window3_Loaded;
        }

        private void Window3_Loaded(object sender, RoutedEventArgs e)
        {
            LoadCsv();
        }

        private void LoadCsv()
        {
            if (string.IsNullOrWhiteSpace(csvPath))
            {
                MessageBox.Show("XIC sheet path is empty.");
                Close();
                return;
            }

            if (!File.Exists(csvPath))
            {
                // A missing file is created on disk as a header-only template, so simply opening
                // the editor creates the file.
                CreateTemplate(csvPath);
            }

            List<List<string>> rows = ReadCsvRows(csvPath);
            if (rows.Count == 0)
            {
                rows.Add(ParseCsvLine(HeaderLine));
            }
            // Passing false leaves a freshly loaded sheet marked clean.
            LoadRows(rows, false);
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SaveCsv();
                MessageBox.Show("XIC sheet saved.");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to save the XIC sheet: " + ex.Message);
            }
        }

        private void SaveCloseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SaveCsv();
                // The window closes only after a successful save. The save clears isDirty, so
                // Window_Closing does not prompt again.
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to save the XIC sheet: " + ex.Message);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void FillButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                List<List<string>> rows = GetWorkbookRows();
                // The same list is reloaded with markDirty true, so whatever FillRows changed is
                // shown and flagged unsaved. Nothing is written to disk.
                XicSheetUtility.FillResult result = XicSheetUtility.FillRows(rows, false);
                LoadRows(rows, true);
                MessageBox.Show(
                    string.Format(
                        "The XIC sheet was updated on screen. It has not been saved.\nResolved: {0}\nMz: {1}\nPolarity: {2}\nFailed: {3}",
                        result.ResolvedRows,
                        result.MzFilled,
                        result.PolarityFilled,
                        result.FailedRows),
                    "Scan XIC");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to fill the XIC sheet automatically: " + ex.Message);
            }
        }

        private void StructureButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                StructureSelection selection = GetSelectedStructureSelection();
                // The structure is rendered at 640×420 pixels.
                byte[] png = RdkitStructureRenderer.RenderSmilesToPngBytes(selection.Smiles, 640, 420);
                StructurePreviewWindow window = new StructurePreviewWindow(selection.Name, selection.Smiles, png)
                {
                    Owner = this
                };
                window.ShowDialog();
            }
            catch (DllNotFoundException ex)
            {
                MessageBox.Show("The RDKit native DLL was not found. Place the RDKit2DotNetStandard DLLs in the executable folder.\n" + ex.Message);
            }
            catch (FileNotFoundException ex)
            {
                MessageBox.Show("The RDKit DLL was not found. Check that RDKit2DotNetStandard is referenced.\n" + ex.Message);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to draw the SMILES structure: " + ex.Message);
            }
        }

        private void WorkbookView_RangeChanged(object sender, SpreadsheetGear.Windows.Controls.RangeChangedEventArgs e)
        {
            // Range changes raised by LoadRows are ignored.
            if (isLoading)
            {
                return;
            }
            isCsvDirty = true;
            UpdateDirtyState();
            UpdateStatus();
        }

        private void MissingMz2ZeroFillCheck_Changed(object sender, RoutedEventArgs e)
        {
            if (isLoading)
            {
                return;
            }
            UpdateDirtyState();
            UpdateStatus();
        }

        private void UpdateDirtyState()
        {
            // A null IsChecked counts as false. Turning the checkbox back to its saved value
            // removes its share of the dirty state.
            isDirty = isCsvDirty || MissingMz2ZeroFillCheck.IsChecked.GetValueOrDefault() != savedMissingMz2ZeroFill;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancel keeps the window open and No closes it without saving. Yes saves, and if the
            // save fails the window stays open.
            if (!isDirty)
            {
                return;
            }
            MessageBoxResult result = MessageBox.Show(
                "The XIC sheet or its settings have unsaved changes. Do you want to save them?",
                "XIC Sheet Editor",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);
            if (result == MessageBoxResult.Cancel)
            {
                e.Cancel = true;
                return;
            }
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    SaveCsv();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to save the XIC sheet: " + ex.Message);
                    e.Cancel = true;
                }
            }
        }

        private void LoadRows(List<List<string>> rows, bool markDirty)
        {
            if (rows == null || rows.Count == 0)
            {
                rows = new List<List<string>> { ParseCsvLine(HeaderLine) };
            }
            // The width is the larger of the header width and the widest row. Shorter rows are
            // padded with "", so a file whose widest row has 15 fields loads as 15 columns.
            int columnCount = MinimumColumnCount;
            foreach (List<string> row in rows)
            {
                if (row.Count > columnCount)
                {
                    columnCount = row.Count;
                }
            }

            isLoading = true;
            // Every workbook access is wrapped in GetLock/ReleaseLock. The finally block releases
            // the lock and clears isLoading even if writing throws.
            WorkbookView.GetLock();
            try
            {
                IWorkbook workbook = WorkbookView.ActiveWorkbook;
                if (workbook == null)
                {
                    workbook = Factory.GetWorkbook();
                    WorkbookView.ActiveWorkbook = workbook;
                }
                IWorksheet worksheet = workbook.Worksheets[0];
                // A failure to rename the sheet is ignored.
                try
                {
                    worksheet.Name = "XIC";
                }
                catch
                {
                }
                // The sheet is cleared first so cells left from a larger previous sheet do not
                // survive the reload.
                worksheet.Cells.Clear();
                for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
                {
                    List<string> row = rows[rowIndex];
                    for (int columnIndex = 0; columnIndex < columnCount; columnIndex++)
                    {
                        string value = columnIndex < row.Count ? row[columnIndex] : "";
                        IRange cell = worksheet.Cells[rowIndex, columnIndex];
                        double number;
                        if (ShouldStoreAsNumber(columnIndex, value, out number))
                        {
                            cell.Value = number;
                        }
                        else
                        {
                            cell.Value = value;
                        }
                    }
                }
                if (rows.Count > 0 && columnCount > 0)
                {
                    worksheet.Cells[0, 0, 0, columnCount - 1].Font.Bold = true;
                    // The header row is bolded and column widths are fitted over all loaded rows.
                    worksheet.Cells[0, 0, Math.Max(0, rows.Count - 1), columnCount - 1].Columns.AutoFit();
                }
                // Covers at least 1000 rows, or 100 beyond the data if that is more. For example,
                // 50 rows get 1000 and 1200 rows get 1300.
                ApplyPrecursorIonDropdown(worksheet, columnCount, Math.Max(rows.Count + 100, PrecursorIonDropdownMinimumRows));
            }
            finally
            {
                WorkbookView.ReleaseLock();
                isLoading = false;
            }
            // Set after the lock is released so the caller's choice wins over anything raised
            // while loading.
            isCsvDirty = markDirty;
            UpdateDirtyState();
            UpdateStatus();
        }

        private void SaveCsv()
        {
            if (string.IsNullOrWhiteSpace(csvPath))
            {
                throw new InvalidOperationException("XIC sheet path is empty.");
            }
            // The rows and CSV lines are built before the directory or file is touched.
            List<string> lines = BuildCsvLines(GetWorkbookRows());
            string directory = Path.GetDirectoryName(csvPath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            AtomicFile.Write(csvPath, stream =>
            {
                // UTF-8 without a BOM. leaveOpen is true so that AtomicFile, not the writer,
                // disposes the stream it supplied.
                using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false), 1024, true))
                {
                    foreach (string line in lines)
                    {
                        writer.WriteLine(line);
                    }
                }
            });
            // The checkbox is stored only after the file write succeeded. If the write throws, the
            // saved value and the dirty state stay as they were.
            bool zeroFill = MissingMz2ZeroFillCheck.IsChecked.GetValueOrDefault();
            AppConfig.SetXicMissingMz2ZeroFillEnabled(zeroFill);
            savedMissingMz2ZeroFill = zeroFill;
            isCsvDirty = false;
            UpdateDirtyState();
            UpdateStatus();
        }

        private List<List<string>> GetWorkbookRows()
        {
            List<List<string>> rows = new List<List<string>>();
            WorkbookView.GetLock();
            try
            {
                IWorkbook workbook = WorkbookView.ActiveWorkbook;
                if (workbook == null)
                {
                    rows.Add(ParseCsvLine(HeaderLine));
                    return rows;
                }
                IWorksheet worksheet = workbook.Worksheets[0];
                IRange used = worksheet.UsedRange;
                // Scanning starts at row 0 even if the used range starts lower, and covers at
                // least one row. For example, used.Row 2 with RowCount 3 gives 5 rows.
                int rowLimit = Math.Max(1, used.Row + used.RowCount);
                int columnLimit = Math.Max(MinimumColumnCount, used.Column + used.ColumnCount);
                List<string[]> cells = new List<string[]>();
                // These track the last cell holding non-whitespace text. Cells containing only
                // whitespace count as blank.
                int lastRow = -1;
                int lastColumn = -1;
                for (int rowIndex = 0; rowIndex < rowLimit; rowIndex++)
                {
                    string[] values = new string[columnLimit];
                    bool hasValue = false;
                    for (int columnIndex = 0; columnIndex < columnLimit; columnIndex++)
                    {
                        string text = GetCellText(worksheet.Cells[rowIndex, columnIndex]);
                        values[columnIndex] = text;
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            hasValue = true;
                            if (columnIndex > lastColumn)
                            {
                                lastColumn = columnIndex;
                            }
                        }
                    }
                    if (hasValue)
                    {
                        lastRow = rowIndex;
                    }
                    cells.Add(values);
                }
                // A sheet with no non-blank cell reads back as the header alone.
                if (lastRow < 0)
                {
                    rows.Add(ParseCsvLine(HeaderLine));
                    return rows;
                }
                // Trailing blank rows and columns are dropped, but blank rows between data rows
                // are kept. Output rows are at least header-wide.
                lastColumn = Math.Max(lastColumn, MinimumColumnCount - 1);
                for (int rowIndex = 0; rowIndex <= lastRow; rowIndex++)
                {
                    string[] values = cells[rowIndex];
                    List<string> row = new List<string>();
                    for (int columnIndex = 0; columnIndex <= lastColumn; columnIndex++)
                    {
                        row.Add(columnIndex < values.Length ? values[columnIndex] : "");
                    }
                    rows.Add(row);
                }
                return rows;
            }
            finally
            {
                WorkbookView.ReleaseLock();
            }
        }

        private static List<string> BuildCsvLines(List<List<string>> rows)
        {
            List<string> lines = new List<string>();
            // Null or empty input yields only the header line.
            if (rows == null || rows.Count == 0)
            {
                lines.Add(HeaderLine);
                return lines;
            }
            foreach (List<string> row in rows)
            {
                List<string> fields = new List<string>();
                foreach (string value in row)
                {
                    fields.Add(EscapeCsvField(value));
                }
                lines.Add(string.Join(",", fields));
            }
            return lines;
        }

        private StructureSelection GetSelectedStructureSelection()
        {
            WorkbookView.GetLock();
            try
            {
                IWorkbook workbook = WorkbookView.ActiveWorkbook;
                if (workbook == null)
                {
                    throw new InvalidOperationException("The XIC sheet is not open.");
                }
                // Uses the sheet shown in the view, or the first worksheet if none is active.
                IWorksheet worksheet = WorkbookView.ActiveWorksheet ?? workbook.Worksheets[0];
                IRange activeCell = WorkbookView.ActiveCell;
                // Row 0 is the header, so a header cell or a missing active cell is rejected.
                int row = activeCell == null ? -1 : activeCell.Row;
                if (row <= 0)
                {
                    throw new InvalidOperationException("Select a data row that contains SMILES.");
                }
                IRange used = worksheet.UsedRange;
                int columnLimit = Math.Max(MinimumColumnCount, used.Column + used.ColumnCount);
                int smilesColumn = FindHeaderColumn(worksheet, columnLimit, "smiles", "smile");
                if (smilesColumn < 0)
                {
                    throw new InvalidOperationException("The Smiles column was not found.");
                }
                string smiles = GetCellText(worksheet.Cells[row, smilesColumn]);
                if (string.IsNullOrWhiteSpace(smiles))
                {
                    throw new InvalidOperationException("The selected row has an empty Smiles value.");
                }
                int nameColumn = FindHeaderColumn(worksheet, columnLimit, "targetname", "name", "compound");
                string name = nameColumn >= 0 ? GetCellText(worksheet.Cells[row, nameColumn]) : "";
                if (string.IsNullOrWhiteSpace(name))
                {
                    // Falls back to a 1-based row label, so zero-based row 4 becomes "Row 5".
                    name = "Row " + (row + 1).ToString(CultureInfo.InvariantCulture);
                }
                return new StructureSelection { Name = name, Smiles = smiles };
            }
            finally
            {
                WorkbookView.ReleaseLock();
            }
        }

        private static int FindHeaderColumn(IWorksheet worksheet, int columnLimit, params string[] names)
        {
            // Columns are scanned left to right and the first column matching any name wins. Both
            // sides go through NormalizeHeader and are compared ignoring case.
            for (int columnIndex = 0; columnIndex < columnLimit; columnIndex++)
            {
                string header = XicSheetUtility.NormalizeHeader(GetCellText(worksheet.Cells[0, columnIndex]));
                foreach (string name in names)
                {
                    if (string.Equals(header, XicSheetUtility.NormalizeHeader(name), StringComparison.OrdinalIgnoreCase))
                    {
                        return columnIndex;
                    }
                }
            }
            return -1;
        }

        private static void ApplyPrecursorIonDropdown(IWorksheet worksheet, int columnLimit, int rowCount)
        {
            if (worksheet == null)
            {
                return;
            }
            int column = FindHeaderColumn(worksheet, columnLimit, "precursorion", "precursor_ion", "adduct", "ion");
            if (column < 0)
            {
                return;
            }
            // Validation runs from row 1, just under the header, down to rowCount, and always
            // covers at least row 1.
            int lastRow = Math.Max(1, rowCount);
            IRange range = worksheet.Cells[1, column, lastRow, column];
            try
            {
                // Any existing validation is removed first so the new list replaces it. Removal
                // failures are ignored.
                range.Validation.Delete();
            }
            catch
            {
            }
            // The options come from XicSheetUtility.PrecursorIonOptions joined by commas. Warning
            // style lets the user keep a value that is not in the list.
            range.Validation.Add(ValidationType.List, ValidationAlertStyle.Warning, ValidationOperator.Between, string.Join(",", XicSheetUtility.PrecursorIonOptions), null);
            range.Validation.InCellDropdown = true;
            range.Validation.IgnoreBlank = true;
            range.Validation.ShowError = true;
            range.Validation.ErrorTitle = "Precursor ion";
            range.Validation.ErrorMessage = "候補にない Precursor_ion です。必要であれば手入力のまま続行できます。";
        }

        private void UpdateStatus()
        {
            string fileName = string.IsNullOrWhiteSpace(csvPath) ? "(no file)" : Path.GetFileName(csvPath);
            // A trailing " *" marks unsaved changes in both the status text and the title.
            StatusText.Text = fileName + (isDirty ? " *" : "");
            Title = "XIC Sheet Editor - " + fileName + (isDirty ? " *" : "");
        }

        private static void CreateTemplate(string path)
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // The template is the header plus a newline, written as UTF-8 without a BOM.
            File.WriteAllText(path, HeaderLine + Environment.NewLine, new UTF8Encoding(false));
        }

        private static List<List<string>> ReadCsvRows(string path)
        {
            List<List<string>> rows = new List<List<string>>();
            string record = null;
            foreach (string line in ReadAllLinesWithFallback(path))
            {
                // A quoted field that EscapeCsvField wrote with a line break goes on in the next line.
                record = record == null ? line : record + "\n" + line;
                // An odd quote count means the record is still inside a quoted field, so the next
                // line is appended with "\n". For example, a,"x (1 quote) plus y",b gives
                // a,"x\ny",b (2 quotes), which is then parsed. Escaped "" pairs keep the parity
                // even.
                if (record.Count(ch => ch == '"') % 2 != 0)
                {
                    continue;
                }
                // Blank records are skipped.
                if (!string.IsNullOrWhiteSpace(record))
                {
                    rows.Add(ParseCsvLine(record));
                }
                record = null;
            }
            // A record left open at end of file is still parsed rather than dropped.
            if (record != null)
            {
                rows.Add(ParseCsvLine(record));
            }
            return rows;
        }

        private static string[] ReadAllLinesWithFallback(string path)
        {
            try
            {
                // The strict encoder throws on invalid bytes, which triggers the code page 932
                // fallback.
                return File.ReadAllLines(path, new UTF8Encoding(false, true));
            }
            catch (DecoderFallbackException)
            {
                return File.ReadAllLines(path, Encoding.GetEncoding(932));
            }
        }

        /// <summary>
        /// Splits on commas outside quotes and turns "" inside quotes into one quote. Each field is
        /// trimmed, which also strips spaces at the edges of quoted values. For example, a,
        /// "b,""c"" " gives a and b,"c". An empty line gives one empty field.
        /// </summary>
        private static List<string> ParseCsvLine(string line)
        {
            List<string> fields = new List<string>();
            StringBuilder current = new StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                if (ch == '"')
                {
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = !inQuotes;
                    }
                }
                else if (ch == ',' && !inQuotes)
                {
                    fields.Add(current.ToString().Trim());
                    current.Clear();
                }
                else
                {
                    current.Append(ch);
                }
            }
            fields.Add(current.ToString().Trim());
            return fields;
        }

        private static string EscapeCsvField(string value)
        {
            value = value ?? "";
            // Null becomes "". Only values containing a comma, quote, CR or LF are quoted, with
            // inner quotes doubled.
            if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
            {
                return value;
            }
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        private static string GetCellText(IRange cell)
        {
            object value = cell.Value;
            if (value == null)
            {
                return "";
            }
            if (value is double)
            {
                // Formatted with G15 and the invariant culture so decimals always use '.' and
                // float noise is hidden. For example, 0.30000000000000004 is written as 0.3.
                return ((double)value).ToString("G15", CultureInfo.InvariantCulture);
            }
            if (value is float)
            {
                return ((float)value).ToString("G9", CultureInfo.InvariantCulture);
            }
            if (value is decimal)
            {
                return ((decimal)value).ToString(CultureInfo.InvariantCulture);
            }
            if (value is bool)
            {
                // Booleans are written as TRUE or FALSE.
                return (bool)value ? "TRUE" : "FALSE";
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }

        private static bool ShouldStoreAsNumber(int columnIndex, string value, out double number)
        {
            number = 0d;
            // Only columns 2–8 are candidates for numbers, which with the default header are Mz
            // through Mz2. RT and later columns stay text.
            if (columnIndex < 2 || columnIndex > 8 || string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return true;
            }
            // The invariant culture is tried first, then the current one. So "1,5" fails the
            // invariant parse (thousands separators are not allowed) but reads as 1.5 in a culture
            // with a comma decimal separator.
            return double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out number);
        }

        /// <summary>
        /// Carries the row's name and SMILES from GetSelectedStructureSelection to the preview
        /// window.
        /// </summary>
        private sealed class StructureSelection
        {
            public string Name { get; set; }

            public string Smiles { get; set; }
        }
    }
}
