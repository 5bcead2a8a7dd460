// Stand-in for SpreadsheetGear's workbook sets, workbooks and worksheets: each workbook is an NPOI workbook
// (cells, formulas, sheet order and visibility live there); window settings are only kept. The I-names are classes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;
using N = NPOI.SS.UserModel;

namespace SpreadsheetGear
{
    public enum FileFormat { OpenXMLWorkbook, Excel8 }
    public enum SheetVisibility { Visible, Hidden, VeryHidden }
    public enum Calculation { Automatic, Manual }

    public struct Color
    {
        public byte A, R, G, B;
        public static Color FromArgb(int r, int g, int b)
        {
            return new Color { A = 255, R = (byte)r, G = (byte)g, B = (byte)b };
        }
    }

    public static class Factory
    {
        public static IWorkbookSet GetWorkbookSet()
        {
            return new IWorkbookSet(CultureInfo.CurrentCulture);
        }

        public static IWorkbook GetWorkbook()
        {
            return GetWorkbook(CultureInfo.CurrentCulture);
        }

        public static IWorkbook GetWorkbook(CultureInfo culture)
        {
            return new IWorkbookSet(culture).Workbooks.Add();
        }
    }

    public delegate void EndCalculateEventHandler(object sender, EndCalculateEventArgs e);

    public class EndCalculateEventArgs : EventArgs
    {
    }

    public class IWorkbookSet
    {
        internal readonly CultureInfo Culture;

        internal IWorkbookSet(CultureInfo culture)
        {
            Culture = culture;
            Workbooks = new IWorkbooks(this);
        }

        public IWorkbooks Workbooks { get; }
        public Calculation Calculation { get; set; }
        public bool BackgroundCalculation { get; set; }
        public bool CalculationOnDemand { get; set; }
        public event EndCalculateEventHandler EndCalculate;

        public void GetLock()
        {
            Monitor.Enter(this);
        }

        public void ReleaseLock()
        {
            Monitor.Exit(this);
        }

        // Formulas are evaluated when read; Calculate drops the cached results.
        public void Calculate()
        {
            foreach (IWorkbook book in Workbooks)
            {
                book.Dirty = true;
            }
            EndCalculate?.Invoke(this, new EndCalculateEventArgs());
        }
    }

    public class IWorkbooks : IEnumerable<IWorkbook>
    {
        private readonly IWorkbookSet set;
        internal readonly List<IWorkbook> List = new List<IWorkbook>();

        internal IWorkbooks(IWorkbookSet set)
        {
            this.set = set;
        }

        public IWorkbook Add()
        {
            XSSFWorkbook book = new XSSFWorkbook();
            book.CreateSheet("Sheet1");
            return Open(book);
        }

        public IWorkbook OpenFromMemory(byte[] data)
        {
            return Open(N.WorkbookFactory.Create(new MemoryStream(data)));
        }

        private IWorkbook Open(N.IWorkbook book)
        {
            IWorkbook result = new IWorkbook(set, book);
            List.Add(result);
            return result;
        }

        public IEnumerator<IWorkbook> GetEnumerator()
        {
            return List.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class IWorkbook
    {
        internal readonly N.IWorkbook Book;
        internal readonly N.DataFormatter Formatter;
        internal readonly FormulaEngine Engine;
        internal bool Dirty;
        internal IWorksheet Active;
        internal event Action<IWorksheet> SelectionChanged;
        private readonly Dictionary<N.ISheet, IWorksheet> wrappers = new Dictionary<N.ISheet, IWorksheet>();

        internal IWorkbook(IWorkbookSet set, N.IWorkbook book)
        {
            WorkbookSet = set;
            Book = book;
            Formatter = new N.DataFormatter(set.Culture);
            Engine = new FormulaEngine(book);
            Worksheets = new IWorksheets(this);
        }

        public IWorkbookSet WorkbookSet { get; }
        public IWorksheets Worksheets { get; }
        public IWorksheets Sheets { get { return Worksheets; } }
        public bool ProtectStructure { get; set; }

        public IWorksheet ActiveWorksheet
        {
            get { return Active != null && Active.Index >= 0 ? Active : Worksheets.FirstOrDefault(s => s.Visible == SheetVisibility.Visible); }
        }

        internal IWorksheet Wrap(N.ISheet sheet)
        {
            IWorksheet result;
            if (!wrappers.TryGetValue(sheet, out result))
            {
                wrappers[sheet] = result = new IWorksheet(this, sheet);
            }
            return result;
        }

        internal FormulaEngine Eval()
        {
            if (Dirty)
            {
                Engine.Clear();
                Dirty = false;
            }
            return Engine;
        }

        // A number as a cell with the given number format shows it.
        internal string Format(double value, string format)
        {
            return format == "General" ? value.ToString("G10", WorkbookSet.Culture) : Formatter.FormatRawCellContents(value, N.BuiltinFormats.GetBuiltinFormat(format), format);
        }

        internal void OnSelectionChanged(IWorksheet sheet)
        {
            SelectionChanged?.Invoke(sheet);
        }

        public void SaveAs(string path, FileFormat format)
        {
            using (FileStream stream = File.Create(path))
            {
                SaveToStream(stream, format);
            }
        }

        public byte[] SaveToMemory(FileFormat format)
        {
            MemoryStream stream = new MemoryStream();
            SaveToStream(stream, format);
            return stream.ToArray();
        }

        // Writes the formula results (as cached values) and the kept column widths, then the file. An .xlsx-based
        // book saved as Excel8 is copied into an HSSF workbook cell by cell (values and formulas, no formatting).
        public void SaveToStream(Stream stream, FileFormat format)
        {
            foreach (IWorksheet sheet in Worksheets)
            {
                sheet.StoreColumns();
                foreach (N.ICell cell in sheet.Sheet.Cast<N.IRow>().SelectMany(r => r.Cells).Where(c => c.CellType == N.CellType.Formula))
                {
                    object value = Eval().Evaluate(cell);
                    if (value is double)
                    {
                        cell.SetCellValue((double)value);
                    }
                    else if (value is bool)
                    {
                        cell.SetCellValue((bool)value);
                    }
                    else if (value != null)
                    {
                        cell.SetCellValue((string)value);
                    }
                }
            }
            (Book as XSSFWorkbook)?.SetForceFormulaRecalculation(true);
            N.IWorkbook book = Book;
            // Charts are written only for Open XML saves of an .xlsx-based book, so an Excel8 save
            // or a book opened from .xls loses them, while SpreadsheetGear writes charts to both
            // formats.
            if (format == FileFormat.OpenXMLWorkbook && Book is XSSFWorkbook && Worksheets.Any(s => s.Shapes.Count > 0))
            {
                // The charts go into a copy of the book, so that saving again does not add them twice.
                MemoryStream copy = new MemoryStream();
                Book.Write(copy, true);
                book = new XSSFWorkbook(new MemoryStream(copy.ToArray()));
                foreach (IWorksheet sheet in Worksheets)
                {
                    sheet.Shapes.Save(sheet, (XSSFWorkbook)book);
                }
            }
            if (format == FileFormat.Excel8 && !(Book is HSSFWorkbook))
            {
                book = new HSSFWorkbook();
                foreach (IWorksheet sheet in Worksheets)
                {
                    N.ISheet target = book.CreateSheet(sheet.Name);
                    foreach (N.ICell cell in sheet.Sheet.Cast<N.IRow>().SelectMany(r => r.Cells))
                    {
                        IRange source = sheet.Cells[cell.RowIndex, cell.ColumnIndex];
                        N.ICell copy = (target.GetRow(cell.RowIndex) ?? target.CreateRow(cell.RowIndex)).CreateCell(cell.ColumnIndex);
                        try
                        {
                            IRange.Put(copy, source.HasFormula ? source.Formula : source.Value);
                        }
                        catch (NPOI.SS.Formula.FormulaParseException)
                        {
                            IRange.Put(copy, source.Value);
                        }
                    }
                }
            }
            // A book opened from an .xls file is written here as .xls data even when
            // FileFormat.OpenXMLWorkbook is asked for, because nothing converts HSSF to XSSF;
            // SpreadsheetGear writes the format that is asked for.
            book.Write(stream, true);
        }

        public void Close()
        {
            WorkbookSet.Workbooks.List.Remove(this);
        }
    }

    public class IWorksheets : IEnumerable<IWorksheet>
    {
        private readonly IWorkbook book;

        internal IWorksheets(IWorkbook book)
        {
            this.book = book;
        }

        public int Count
        {
            get { return book.Book.NumberOfSheets; }
        }

        public IWorksheet this[int index]
        {
            get { return book.Wrap(book.Book.GetSheetAt(index)); }
        }

        // Names are matched ignoring case; a missing name gives null.
        public IWorksheet this[string name]
        {
            get { return this.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        public IWorksheet Add()
        {
            int number = Count + 1;
            while (this["Sheet" + number] != null)
            {
                number++;
            }
            return book.Wrap(book.Book.CreateSheet("Sheet" + number));
        }

        public IEnumerator<IWorksheet> GetEnumerator()
        {
            return Enumerable.Range(0, Count).Select(i => this[i]).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public abstract class ISheet
    {
        public abstract string Name { get; set; }
    }

    public class IWorksheet : ISheet
    {
        internal N.ISheet Sheet;
        internal readonly Dictionary<long, Fmt> Formats = new Dictionary<long, Fmt>();
        internal readonly Dictionary<int, double> Widths = new Dictionary<int, double>();
        internal readonly HashSet<int> HiddenColumns = new HashSet<int>();
        internal readonly List<IValidation> Validations = new List<IValidation>();
        internal readonly List<IFormatCondition> Conditions = new List<IFormatCondition>();

        internal IWorksheet(IWorkbook book, N.ISheet sheet)
        {
            Workbook = book;
            Sheet = sheet;
            WindowInfo = new IWorksheetWindowInfo(this);
            Shapes = new SpreadsheetGear.Shapes.IShapes();
            // Only columns 0 to 255 are read here, and StoreColumns writes back only those, while
            // SpreadsheetGear keeps widths and hidden state for all 16,384 columns.
            for (int c = 0; c < 256; c++)
            {
                if (sheet.IsColumnHidden(c))
                {
                    HiddenColumns.Add(c);
                }
                Widths[c] = sheet.GetColumnWidth(c) / 256.0;
            }
        }

        public IWorkbook Workbook { get; }
        public IWorksheetWindowInfo WindowInfo { get; }
        public Shapes.IShapes Shapes { get; }
        /// <summary>
        /// Only stored here: WorkbookView lets any cell be edited, whereas SpreadsheetGear's view
        /// refuses edits to locked cells on a protected sheet.
        /// </summary>
        public bool ProtectContents { get; set; }

        public override string Name
        {
            get { return Sheet.SheetName; }
            set { Workbook.Book.SetSheetName(Index, value); }
        }

        public int Index
        {
            get { return Workbook.Book.GetSheetIndex(Sheet); }
        }

        public SheetVisibility Visible
        {
            get { return Workbook.Book.IsSheetVeryHidden(Index) ? SheetVisibility.VeryHidden : Workbook.Book.IsSheetHidden(Index) ? SheetVisibility.Hidden : SheetVisibility.Visible; }
            set { Workbook.Book.SetSheetHidden(Index, (N.SheetState)value); }
        }

        public IRange Cells
        {
            get { return new IRange(this, new[] { 0, 0, IRange.MaxRow, IRange.MaxColumn }); }
        }

        // The cells that hold content (formatting alone does not count); A1 when there are none.
        public IRange UsedRange
        {
            get
            {
                List<N.ICell> cells = Sheet.Cast<N.IRow>().SelectMany(r => r.Cells).Where(c => c.CellType != N.CellType.Blank).ToList();
                if (cells.Count == 0)
                {
                    return Cells[0, 0];
                }
                return Cells[cells.Min(c => c.RowIndex), cells.Min(c => c.ColumnIndex), cells.Max(c => c.RowIndex), cells.Max(c => c.ColumnIndex)];
            }
        }

        public void Select()
        {
            Workbook.Active = this;
        }

        public void Delete()
        {
            Workbook.Book.RemoveSheetAt(Index);
        }

        public IWorksheet CopyAfter(ISheet sheet)
        {
            // The copy receives only the cell formats kept in Formats, plus new, empty Validations
            // and Conditions lists, a new Shapes collection and default window settings, whereas
            // SpreadsheetGear copies validation, conditional formats and charts along with the
            // sheet.
            IWorksheet copy = Workbook.Wrap(Workbook.Book.CloneSheet(Index));
            foreach (KeyValuePair<long, Fmt> format in Formats)
            {
                copy.Formats[format.Key] = format.Value.Copy();
            }
            copy.MoveAfter(sheet);
            return copy;
        }

        public void MoveAfter(ISheet sheet)
        {
            int target = ((IWorksheet)sheet).Index;
            Workbook.Book.SetSheetOrder(Name, Index < target ? target : target + 1);
        }

        public void MoveBefore(ISheet sheet)
        {
            int target = ((IWorksheet)sheet).Index;
            Workbook.Book.SetSheetOrder(Name, Index < target ? target - 1 : target);
        }

        // Column widths are kept in characters, row heights in points; hidden lines take no room (pixels at 96 dpi).
        internal double Pixels(int index, bool column)
        {
            IRange line = column ? Cells[0, index].EntireColumn : Cells[index, 0];
            return line.Hidden ? 0 : column ? Math.Round(line.ColumnWidth * 7 + 5) : Math.Round(line.RowHeight * 96 / 72);
        }

        internal void StoreColumns()
        {
            foreach (KeyValuePair<int, double> width in Widths.Where(w => w.Key < 256))
            {
                Sheet.SetColumnWidth(width.Key, (int)Math.Round(Math.Min(width.Value, 255) * 256));
                Sheet.SetColumnHidden(width.Key, HiddenColumns.Contains(width.Key));
            }
        }
    }

    public class IWorksheetWindowInfo
    {
        private readonly IWorksheet sheet;
        private IRange selection, active;

        internal IWorksheetWindowInfo(IWorksheet sheet)
        {
            this.sheet = sheet;
            Zoom = 100;
            Panes = new IPanes(this);
        }

        public bool FreezePanes { get; set; }
        public double SplitHorizontal { get; set; }
        public double SplitVertical { get; set; }
        public int SplitRows { get; set; }
        public int SplitColumns { get; set; }
        public int ScrollRow { get; set; }
        public int ScrollColumn { get; set; }
        public int Zoom { get; set; }
        public int ActiveCellAreaIndex { get; private set; }
        public IPanes Panes { get; }
        internal int ActivePaneIndex;

        public IPane ActivePane
        {
            get { return Panes[Math.Min(ActivePaneIndex, Panes.Count - 1)]; }
        }

        public IRange RangeSelection
        {
            get { return selection ?? sheet.Cells[0, 0]; }
        }

        public IRange ActiveCell
        {
            get { return active ?? sheet.Cells[0, 0]; }
        }

        public void SetSelection(IRange range, IRange activeCell, int activeCellAreaIndex)
        {
            selection = range;
            active = activeCell;
            ActiveCellAreaIndex = activeCellAreaIndex;
            sheet.Workbook.OnSelectionChanged(sheet);
        }
    }

    public class IPanes
    {
        private readonly IWorksheetWindowInfo info;
        private readonly IPane[] panes;

        internal IPanes(IWorksheetWindowInfo info)
        {
            this.info = info;
            panes = Enumerable.Range(0, 4).Select(i => new IPane(info, i)).ToArray();
        }

        // One pane, two when split one way, four when split both ways.
        public int Count
        {
            get
            {
                bool rows = info.FreezePanes ? info.SplitRows > 0 : info.SplitVertical > 0;
                bool columns = info.FreezePanes ? info.SplitColumns > 0 : info.SplitHorizontal > 0;
                return (rows ? 2 : 1) * (columns ? 2 : 1);
            }
        }

        public IPane this[int index]
        {
            get { return panes[index]; }
        }
    }

    public class IPane
    {
        private readonly IWorksheetWindowInfo info;

        internal IPane(IWorksheetWindowInfo info, int index)
        {
            this.info = info;
            Index = index;
        }

        public int Index { get; }
        public int ScrollRow { get; set; }
        public int ScrollColumn { get; set; }

        public void Activate()
        {
            info.ActivePaneIndex = Index;
        }
    }
}
