// Stand-in for SpreadsheetGear's IRange: values and formulas are NPOI cells (formulas evaluated by NPOI's evaluator,
// relative references moved on fill/copy); formatting, validation and conditional formats are kept, not drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using NPOI.SS.Formula;
using NPOI.SS.Formula.PTG;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using N = NPOI.SS.UserModel;

namespace SpreadsheetGear
{
    public enum PasteType { All, Values, Formulas }
    public enum PasteOperation { None }
    public enum SortOrientation { Rows }
    public enum SortOrder { Ascending }
    public enum SortDataOption { TextAsNumbers }
    public enum ValidationType { List }
    public enum ValidationAlertStyle { Stop, Warning }
    public enum ValidationOperator { Between }
    public enum FormatConditionType { CellValue }
    public enum FormatConditionOperator { Between, GreaterEqual, Less }
    public enum ConditionValueTypes { Number }
    public enum DataBarBorderType { Solid }

    public class SortKey
    {
        internal readonly int Key;

        /// <summary>
        /// Only the column offset is kept and the order and option arguments are dropped, so every
        /// key sorts ascending; SpreadsheetGear honours the sort order it is given.
        /// </summary>
        public SortKey(int key, SortOrder order, SortDataOption option)
        {
            Key = key;
        }
    }

    internal sealed class Fmt
    {
        internal Color Back = Color.FromArgb(255, 255, 255), Fore = Color.FromArgb(0, 0, 0);
        internal bool Bold, Wrap, Locked = true;
        internal double Size = 11;
        internal string NumberFormat = "General";

        internal Fmt Copy()
        {
            return (Fmt)MemberwiseClone();
        }
    }

    /// <summary>
    /// SpreadsheetGear declares IRange as an interface; here it is a class that can be created
    /// directly and holds its areas as arrays of first row, first column, last row and last column,
    /// all zero-based.
    /// </summary>
    public class IRange : IEnumerable<IRange>
    {
        internal const int MaxRow = 1048575, MaxColumn = 16383;
        private static readonly Regex AddressPattern = new Regex(@"^\$?([A-Z]{1,3})?\$?(\d+)?(?::\$?([A-Z]{1,3})?\$?(\d+)?)?$", RegexOptions.IgnoreCase);
        internal readonly IWorksheet Ws;
        internal readonly int[][] Areas;
        private readonly bool rows;

        internal IRange(IWorksheet sheet, params int[][] areas)
            : this(sheet, false, areas)
        {
        }

        private IRange(IWorksheet sheet, bool rows, int[][] areas)
        {
            Ws = sheet;
            this.rows = rows;
            Areas = areas;
        }

        private int[] A
        {
            get { return Areas[0]; }
        }

        private CultureInfo Culture
        {
            get { return Ws.Workbook.WorkbookSet.Culture; }
        }

        public IWorksheet Worksheet
        {
            get { return Ws; }
        }

        public int Row
        {
            get { return A[0]; }
        }

        public int Column
        {
            get { return A[1]; }
        }

        public int RowCount
        {
            get { return A[2] - A[0] + 1; }
        }

        public int ColumnCount
        {
            get { return A[3] - A[1] + 1; }
        }

        public int AreaCount
        {
            get { return Areas.Length; }
        }

        public IRange GetArea(int index)
        {
            return new IRange(Ws, Areas[index]);
        }

        public IRange this[int row, int column]
        {
            get { return this[row, column, row, column]; }
        }

        public IRange this[int row1, int column1, int row2, int column2]
        {
            get { return new IRange(Ws, new[] { Row + row1, Column + column1, Row + row2, Column + column2 }); }
        }

        // A1-style addresses ("B2", "A2:ZZ5000", "A:B", "3:3", "$A$1,$C$3"), relative to this range's top-left cell.
        public IRange this[string address]
        {
            get { return new IRange(Ws, address.Split(',').Select(part => Offset(ParseArea(part.Trim()))).ToArray()); }
        }

        public IRange EntireRow
        {
            get { return new IRange(Ws, Areas.Select(a => new[] { a[0], 0, a[2], MaxColumn }).ToArray()); }
        }

        public IRange EntireColumn
        {
            get { return new IRange(Ws, Areas.Select(a => new[] { 0, a[1], MaxRow, a[3] }).ToArray()); }
        }

        public IRange Rows
        {
            get { return new IRange(Ws, true, Areas); }
        }

        public IRange Columns
        {
            get { return new IRange(Ws, false, Areas); }
        }

        public string Address
        {
            get { return string.Join(",", Areas.Select(AreaAddress)); }
        }

        public override string ToString()
        {
            return Address;
        }

        public object Value
        {
            // The getter gives the top-left cell's value even for a multi-cell range, where
            // SpreadsheetGear gives an object[,] of all the values. The setter puts one value into
            // every cell, while SpreadsheetGear also takes an object[,] and spreads it over the
            // range.
            get { return ValueOf(Cell(Row, Column)); }
            set
            {
                foreach (int[] p in Coordinates().ToList())
                {
                    Put(MakeCell(p[0], p[1]), value);
                }
            }
        }

        public bool HasFormula
        {
            get { return Cell(Row, Column)?.CellType == N.CellType.Formula; }
        }

        // What a user would type: "=formula", a number, TRUE/FALSE, text ("'" before text that would read otherwise).
        public string Formula
        {
            get { return HasFormula ? "=" + Cell(Row, Column).CellFormula : Entry(Value); }
            set
            {
                foreach (int[] p in Coordinates().ToList())
                {
                    N.ICell cell = MakeCell(p[0], p[1]);
                    if (value != null && value.StartsWith("'", StringComparison.Ordinal))
                    {
                        Put(cell, null);
                        cell.SetCellValue(value.Substring(1));
                    }
                    else
                    {
                        Put(cell, value != null && value.StartsWith("=", StringComparison.Ordinal) ? "=" + Shift(value.Substring(1), p[0] - Row, p[1] - Column) : Constant(value));
                    }
                }
            }
        }

        public string Text
        {
            get
            {
                object value = Value;
                if (value is double)
                {
                    return Ws.Workbook.Format((double)value, NumberFormat);
                }
                if (value is bool)
                {
                    return (bool)value ? "TRUE" : "FALSE";
                }
                return value as string ?? "";
            }
        }

        public string NumberFormat
        {
            get { return Format.NumberFormat; }
            set { SetFormat(f => f.NumberFormat = value); }
        }

        public bool WrapText
        {
            get { return Format.Wrap; }
            set { SetFormat(f => f.Wrap = value); }
        }

        public bool Locked
        {
            get { return Format.Locked; }
            set { SetFormat(f => f.Locked = value); }
        }

        public IFont Font
        {
            get { return new IFont(this); }
        }

        public IInterior Interior
        {
            get { return new IInterior(this); }
        }

        public IFormatConditions FormatConditions
        {
            get { return new IFormatConditions(this); }
        }

        public bool HasValidation
        {
            get { return Rule() != null; }
        }

        public IValidation Validation
        {
            get
            {
                IValidation rule = Rule();
                if (rule == null)
                {
                    return new IValidation(this);
                }
                rule.Cell = this;
                return rule;
            }
        }

        public double ColumnWidth
        {
            get { return Width(Column); }
            set
            {
                for (int c = A[1]; c <= A[3]; c++)
                {
                    Ws.Widths[c] = value;
                }
            }
        }

        public bool ColumnWidthDefined
        {
            get { return Enumerable.Range(A[1], ColumnCount).All(c => Width(c) == ColumnWidth); }
        }

        public double RowHeight
        {
            get { return Ws.Sheet.GetRow(Row)?.HeightInPoints ?? Ws.Sheet.DefaultRowHeightInPoints; }
            set
            {
                for (int r = A[0]; r <= A[2]; r++)
                {
                    if (Ws.Sheet.GetRow(r) != null || value != Ws.Sheet.DefaultRowHeightInPoints)
                    {
                        (Ws.Sheet.GetRow(r) ?? Ws.Sheet.CreateRow(r)).HeightInPoints = (float)value;
                    }
                }
            }
        }

        public bool RowHeightDefined
        {
            get
            {
                double first = RowHeight;
                List<N.IRow> existing = RowsIn(A[0], A[2]).ToList();
                return existing.All(r => r.HeightInPoints == first) && (existing.Count == RowCount || Ws.Sheet.DefaultRowHeightInPoints == first);
            }
        }

        // Hides whole columns when the range spans all rows, otherwise its rows.
        public bool Hidden
        {
            get { return WholeColumns ? Ws.HiddenColumns.Contains(Column) : Ws.Sheet.GetRow(Row)?.ZeroHeight == true; }
            set
            {
                if (WholeColumns)
                {
                    for (int c = A[1]; c <= A[3]; c++)
                    {
                        if (value)
                        {
                            Ws.HiddenColumns.Add(c);
                        }
                        else
                        {
                            Ws.HiddenColumns.Remove(c);
                        }
                    }
                    return;
                }
                for (int r = A[0]; r <= A[2]; r++)
                {
                    (Ws.Sheet.GetRow(r) ?? Ws.Sheet.CreateRow(r)).ZeroHeight = value;
                }
            }
        }

        private bool WholeColumns
        {
            get { return A[0] == 0 && A[2] == MaxRow; }
        }

        public void Select()
        {
            Ws.WindowInfo.SetSelection(this, this[0, 0], 0);
        }

        public void Clear()
        {
            ClearContents();
            foreach (long key in Ws.Formats.Keys.Where(k => Contains((int)(k >> 14), (int)(k & MaxColumn))).ToList())
            {
                Ws.Formats.Remove(key);
            }
        }

        public void ClearContents()
        {
            foreach (N.ICell cell in Existing())
            {
                cell.SetBlank();
            }
            Ws.Workbook.Dirty = true;
        }

        public void Merge()
        {
            Ws.Sheet.AddMergedRegion(new CellRangeAddress(A[0], A[2], A[1], A[3]));
        }

        // Whole columns move sideways, anything else moves its whole rows down.
        public void Insert()
        {
            Shift(WholeColumns, WholeColumns ? A[1] : A[0], WholeColumns ? ColumnCount : RowCount);
        }

        public void Delete()
        {
            Shift(WholeColumns, WholeColumns ? A[3] + 1 : A[2] + 1, WholeColumns ? -ColumnCount : -RowCount);
        }

        // Column widths from the longest text; row heights from the most lines in a row.
        public void AutoFit()
        {
            // Sizes here come from character and line counts of the displayed text, not from
            // measuring the text in its font as SpreadsheetGear does.
            foreach (IGrouping<int, N.ICell> line in Existing().GroupBy(c => rows ? c.RowIndex : c.ColumnIndex))
            {
                if (rows)
                {
                    this[line.Key - Row, 0].RowHeight = Ws.Sheet.DefaultRowHeightInPoints * line.Max(c => Ws.Cells[c.RowIndex, c.ColumnIndex].Text.Split('\n').Length);
                }
                else
                {
                    Ws.Widths[line.Key] = Math.Min(255, line.Max(c => Ws.Cells[c.RowIndex, c.ColumnIndex].Text.Length) + 1);
                }
            }
        }

        // Sorts the rows of the range (up to the last row and column with content); numbers, then text, then
        // logical values, blanks last; text that reads as a number sorts as that number. Formats move along.
        public void Sort(SortOrientation orientation, bool caseSensitive, SortKey key1, SortKey key2)
        {
            // The orientation and caseSensitive arguments are ignored, so text always compares
            // without regard to case; SpreadsheetGear applies caseSensitive.
            int lastRow = Math.Min(A[2], Ws.Sheet.LastRowNum);
            int lastColumn = Math.Min(A[3], Existing().Select(c => c.ColumnIndex).DefaultIfEmpty(A[1]).Max());
            IRange block = Ws.Cells[A[0], A[1], lastRow, lastColumn];
            var lines = Enumerable.Range(0, block.RowCount).Select(r => Enumerable.Range(0, block.ColumnCount).Select(c => block[r, c]).Select(cell => new { Entry = cell.Formula, cell.Value, Format = cell.Format.Copy() }).ToArray()).ToList();
            var sorted = lines.OrderBy(l => l[key1.Key].Value, ValueOrder.Instance).ThenBy(l => l[key2.Key].Value, ValueOrder.Instance).ToList();
            for (int r = 0; r < sorted.Count; r++)
            {
                for (int c = 0; c < block.ColumnCount; c++)
                {
                    block[r, c].Formula = sorted[r][c].Entry;
                    Ws.Formats[Key(block.Row + r, block.Column + c)] = sorted[r][c].Format;
                }
            }
        }

        /// <summary>
        /// The operation, skipBlanks and transpose arguments are ignored: cells go one to one, and
        /// blank sources blank their targets. SpreadsheetGear applies the paste operation, skips
        /// blanks and transposes when asked.
        /// </summary>
        public void Copy(IRange destination, PasteType type, PasteOperation operation, bool skipBlanks, bool transpose)
        {
            var items = (from r in Enumerable.Range(0, RowCount)
                         from c in Enumerable.Range(0, ColumnCount)
                         let source = this[r, c]
                         select new
                         {
                             Target = destination[r, c],
                             Entry = type != PasteType.Values && source.HasFormula ? "=" + source.Shift(source.Formula.Substring(1), destination.Row - Row, destination.Column - Column) : Entry(source.Value),
                             Format = source.Format.Copy()
                         }).ToList();
            foreach (var item in items)
            {
                item.Target.Formula = item.Entry;
                if (type == PasteType.All)
                {
                    item.Target.Ws.Formats[Key(item.Target.Row, item.Target.Column)] = item.Format;
                }
            }
        }

        public IEnumerator<IRange> GetEnumerator()
        {
            return Coordinates().Select(p => Ws.Cells[p[0], p[1]]).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal Fmt Format
        {
            get
            {
                Fmt format;
                return Ws.Formats.TryGetValue(Key(Row, Column), out format) ? format : new Fmt();
            }
        }

        internal void SetFormat(Action<Fmt> change)
        {
            foreach (int[] p in Coordinates())
            {
                Fmt format;
                if (!Ws.Formats.TryGetValue(Key(p[0], p[1]), out format))
                {
                    Ws.Formats[Key(p[0], p[1])] = format = new Fmt();
                }
                change(format);
            }
        }

        internal bool Contains(int row, int column)
        {
            return Areas.Any(a => row >= a[0] && row <= a[2] && column >= a[1] && column <= a[3]);
        }

        internal bool Intersects(IRange other)
        {
            return other.Ws == Ws && Areas.Any(a => other.Areas.Any(b => a[0] <= b[2] && b[0] <= a[2] && a[1] <= b[3] && b[1] <= a[3]));
        }

        internal static long Key(int row, int column)
        {
            return ((long)row << 14) | (long)column;
        }

        internal static void Put(N.ICell cell, object value)
        {
            string text = value as string;
            if (cell.CellType == N.CellType.Formula || value == null || text == "")
            {
                cell.SetBlank();
            }
            if (text != null && text.Length > 1 && text[0] == '=')
            {
                cell.SetCellFormula(text.Substring(1));
            }
            else if (text != null)
            {
                if (text.Length > 0)
                {
                    cell.SetCellValue(text);
                }
            }
            else if (value is bool)
            {
                cell.SetCellValue((bool)value);
            }
            else if (value is DateTime)
            {
                cell.SetCellValue(((DateTime)value).ToOADate());
            }
            else if (value != null)
            {
                cell.SetCellValue(Convert.ToDouble(value, CultureInfo.InvariantCulture));
            }
        }

        private N.ICell Cell(int row, int column)
        {
            return Ws.Sheet.GetRow(row)?.GetCell(column);
        }

        private N.ICell MakeCell(int row, int column)
        {
            Ws.Workbook.Dirty = true;
            N.IRow line = Ws.Sheet.GetRow(row) ?? Ws.Sheet.CreateRow(row);
            return line.GetCell(column) ?? line.CreateCell(column);
        }

        private IEnumerable<int[]> Coordinates()
        {
            return Areas.SelectMany(a => from r in Enumerable.Range(a[0], a[2] - a[0] + 1) from c in Enumerable.Range(a[1], a[3] - a[1] + 1) select new[] { r, c });
        }

        private IEnumerable<N.IRow> RowsIn(int first, int last)
        {
            return Ws.Sheet.Cast<N.IRow>().Where(r => r.RowNum >= first && r.RowNum <= last);
        }

        // The cells inside the range that hold content.
        private List<N.ICell> Existing()
        {
            return Areas.SelectMany(a => RowsIn(a[0], a[2]).SelectMany(r => r.Cells.Where(c => c.ColumnIndex >= a[1] && c.ColumnIndex <= a[3] && c.CellType != N.CellType.Blank))).ToList();
        }

        private IValidation Rule()
        {
            return Ws.Validations.LastOrDefault(v => v.Range.Contains(Row, Column));
        }

        private double Width(int column)
        {
            double width;
            return Ws.Widths.TryGetValue(column, out width) ? width : Ws.Sheet.DefaultColumnWidth;
        }

        private object ValueOf(N.ICell cell)
        {
            if (cell == null)
            {
                return null;
            }
            N.CellType type = cell.CellType;
            return type == N.CellType.Formula ? Ws.Workbook.Eval().Evaluate(cell) : type == N.CellType.Numeric ? cell.NumericCellValue : type == N.CellType.String ? cell.StringCellValue : type == N.CellType.Boolean ? cell.BooleanCellValue : type == N.CellType.Error ? N.FormulaError.ForInt(cell.ErrorCellValue).String : (object)null;
        }

        private object Constant(string entry)
        {
            double number;
            if (string.IsNullOrEmpty(entry))
            {
                return null;
            }
            if (entry.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || entry.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
            {
                return entry.Length == 4;
            }
            return double.TryParse(entry, NumberStyles.Float, Culture, out number) ? number : entry;
        }

        private string Entry(object value)
        {
            if (value is double)
            {
                return ((double)value).ToString("R", Culture);
            }
            if (value is bool)
            {
                return (bool)value ? "TRUE" : "FALSE";
            }
            string text = (string)value ?? "";
            return text.Length > 0 && (text[0] == '=' || text[0] == '\'' || !(Constant(text) is string)) ? "'" + text : text;
        }

        // Moves the relative references of a formula by the given rows and columns (fill and copy).
        private string Shift(string formula, int rowsBy, int columnsBy)
        {
            if (rowsBy == 0 && columnsBy == 0)
            {
                return formula;
            }
            IFormulaParsingWorkbook parsing = Ws.Workbook.Engine.Parsing;
            Ptg[] tokens = FormulaParser.Parse(formula, parsing, FormulaType.Cell, Ws.Index);
            foreach (Ptg token in tokens)
            {
                RefPtgBase cell = token as RefPtgBase;
                AreaPtgBase area = token as AreaPtgBase;
                if (cell != null)
                {
                    cell.Row += cell.IsRowRelative ? rowsBy : 0;
                    cell.Column += cell.IsColRelative ? columnsBy : 0;
                }
                if (area != null)
                {
                    area.FirstRow += area.IsFirstRowRelative ? rowsBy : 0;
                    area.LastRow += area.IsLastRowRelative ? rowsBy : 0;
                    area.FirstColumn += area.IsFirstColRelative ? columnsBy : 0;
                    area.LastColumn += area.IsLastColRelative ? columnsBy : 0;
                }
            }
            return FormulaRenderer.ToFormulaString((IFormulaRenderingWorkbook)parsing, tokens);
        }

        // Inserts (by > 0) or deletes (by < 0) rows or columns at the given index; NPOI moves cells and formulas.
        private void Shift(bool columns, int from, int by)
        {
            if (by < 0)
            {
                IRange gone = columns ? Ws.Cells[0, from + by, MaxRow, from - 1] : Ws.Cells[from + by, 0, from - 1, MaxColumn];
                foreach (N.ICell cell in gone.Existing())
                {
                    cell.Row.RemoveCell(cell);
                }
            }
            int last = columns ? Ws.Sheet.Cast<N.IRow>().Select(r => r.LastCellNum - 1).DefaultIfEmpty(-1).Max() : Ws.Sheet.LastRowNum;
            if (last >= from && columns)
            {
                ((XSSFSheet)Ws.Sheet).ShiftColumns(from, last, by);
            }
            else if (last >= from)
            {
                Ws.Sheet.ShiftRows(from, last, by);
            }
            List<KeyValuePair<long, Fmt>> formats = Ws.Formats.ToList();
            Ws.Formats.Clear();
            foreach (KeyValuePair<long, Fmt> format in formats)
            {
                int r = (int)(format.Key >> 14), c = (int)(format.Key & MaxColumn), index = columns ? c : r;
                if (by < 0 && index >= from + by && index < from)
                {
                    continue;
                }
                index += index >= from ? by : 0;
                Ws.Formats[columns ? Key(r, index) : Key(index, c)] = format.Value;
            }
            Ws.Workbook.Dirty = true;
        }

        private int[] Offset(int[] a)
        {
            return new[] { a[0] + Row, a[1] + Column, Math.Min(MaxRow, a[2] + Row), Math.Min(MaxColumn, a[3] + Column) };
        }

        private static int[] ParseArea(string address)
        {
            Match m = AddressPattern.Match(address);
            if (!m.Success || address.Length == 0)
            {
                throw new ArgumentException("Invalid address: " + address);
            }
            bool single = !address.Contains(":");
            string c1 = m.Groups[1].Value, r1 = m.Groups[2].Value, c2 = single ? c1 : m.Groups[3].Value, r2 = single ? r1 : m.Groups[4].Value;
            int[] a = { r1 == "" ? 0 : int.Parse(r1) - 1, c1 == "" ? 0 : ColumnIndex(c1), r2 == "" ? MaxRow : int.Parse(r2) - 1, c2 == "" ? MaxColumn : ColumnIndex(c2) };
            return new[] { Math.Min(a[0], a[2]), Math.Min(a[1], a[3]), Math.Max(a[0], a[2]), Math.Max(a[1], a[3]) };
        }

        private static int ColumnIndex(string letters)
        {
            return letters.ToUpperInvariant().Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1) - 1;
        }

        private static string ColumnName(int column)
        {
            string name = "";
            for (column++; column > 0; column = (column - 1) / 26)
            {
                name = (char)('A' + (column - 1) % 26) + name;
            }
            return name;
        }

        private static string AreaAddress(int[] a)
        {
            if (a[1] == 0 && a[3] == MaxColumn)
            {
                return "$" + (a[0] + 1) + ":$" + (a[2] + 1);
            }
            if (a[0] == 0 && a[2] == MaxRow)
            {
                return "$" + ColumnName(a[1]) + ":$" + ColumnName(a[3]);
            }
            string first = "$" + ColumnName(a[1]) + "$" + (a[0] + 1);
            return a[0] == a[2] && a[1] == a[3] ? first : first + ":$" + ColumnName(a[3]) + "$" + (a[2] + 1);
        }

        private sealed class ValueOrder : IComparer<object>
        {
            internal static readonly ValueOrder Instance = new ValueOrder();

            public int Compare(object x, object y)
            {
                int rank = Rank(ref x).CompareTo(Rank(ref y));
                return rank != 0 ? rank : x is double ? ((double)x).CompareTo((double)y) : x is string ? string.Compare((string)x, (string)y, StringComparison.CurrentCultureIgnoreCase) : x is bool ? ((bool)x).CompareTo((bool)y) : 0;
            }

            private static int Rank(ref object value)
            {
                double number;
                if (value is string && double.TryParse((string)value, NumberStyles.Float, CultureInfo.CurrentCulture, out number))
                {
                    value = number;
                }
                return value is double ? 0 : value is string && (string)value != "" ? 1 : value is bool ? 2 : 3;
            }
        }
    }

    public class IFont
    {
        private readonly IRange range;

        internal IFont(IRange range)
        {
            this.range = range;
        }

        public bool Bold
        {
            get { return range.Format.Bold; }
            set { range.SetFormat(f => f.Bold = value); }
        }

        public double Size
        {
            get { return range.Format.Size; }
            set { range.SetFormat(f => f.Size = value); }
        }

        public Color Color
        {
            get { return range.Format.Fore; }
            set { range.SetFormat(f => f.Fore = value); }
        }
    }

    // The fill of a range, or of a conditional format when there is no range.
    public class IInterior
    {
        private readonly IRange range;
        private Color own;

        internal IInterior(IRange range)
        {
            this.range = range;
        }

        public Color Color
        {
            get { return range == null ? own : range.Format.Back; }
            set
            {
                if (range == null)
                {
                    own = value;
                }
                else
                {
                    range.SetFormat(f => f.Back = value);
                }
            }
        }
    }

    // A list rule kept for a range; Value tells whether the cell it was last asked for meets it.
    public class IValidation
    {
        internal IRange Range;
        internal IRange Cell;

        internal IValidation(IRange range)
        {
            Range = Cell = range;
        }

        public ValidationAlertStyle AlertStyle { get; private set; }
        public string Formula1 { get; private set; }
        public bool InCellDropdown { get; set; }
        public bool IgnoreBlank { get; set; }
        public bool ShowError { get; set; }
        public string ErrorTitle { get; set; }
        public string ErrorMessage { get; set; }

        public bool Value
        {
            get
            {
                string text = Cell.Text;
                return (text == "" && IgnoreBlank) || (Formula1 ?? "").Split(',').Any(item => item.Trim() == text);
            }
        }

        /// <summary>
        /// The type, operator and formula2 arguments are ignored, and every rule is kept as a
        /// comma-separated list in formula1. SpreadsheetGear also checks the other validation types
        /// and operators, and list sources given as cell references.
        /// </summary>
        public void Add(ValidationType type, ValidationAlertStyle alertStyle, ValidationOperator op, string formula1, string formula2)
        {
            Delete();
            Range = Cell;
            AlertStyle = alertStyle;
            Formula1 = formula1;
            InCellDropdown = IgnoreBlank = ShowError = true;
            Range.Ws.Validations.Add(this);
        }

        public void Delete()
        {
            // Whole rules that touch the cell range are removed, including their cells outside it.
            // SpreadsheetGear removes validation only from the cells of the range.
            Cell.Ws.Validations.RemoveAll(v => v.Range.Intersects(Cell));
        }
    }

    public class IFormatConditions
    {
        private readonly IRange range;

        internal IFormatConditions(IRange range)
        {
            this.range = range;
        }

        public void Delete()
        {
            range.Ws.Conditions.RemoveAll(c => c.Range.Intersects(range));
        }

        public IFormatCondition Add(FormatConditionType type, FormatConditionOperator op, string formula1, string formula2)
        {
            return Keep(new IFormatCondition(range) { Type = type, Operator = op, Formula1 = formula1, Formula2 = formula2 });
        }

        public IFormatCondition AddDatabar()
        {
            return Keep(new IFormatCondition(range) { Databar = new IDatabar() });
        }

        private IFormatCondition Keep(IFormatCondition condition)
        {
            range.Ws.Conditions.Add(condition);
            return condition;
        }
    }

    public class IFormatCondition
    {
        internal readonly IRange Range;

        internal IFormatCondition(IRange range)
        {
            Range = range;
        }

        public FormatConditionType Type { get; internal set; }
        public FormatConditionOperator Operator { get; internal set; }
        public string Formula1 { get; internal set; }
        public string Formula2 { get; internal set; }
        public IInterior Interior { get; } = new IInterior(null);
        public bool StopIfTrue { get; set; }
        public IDatabar Databar { get; internal set; }
    }

    public class IDatabar
    {
        public IDataBarBorder BarBorder { get; } = new IDataBarBorder();
        public IConditionValue MinPoint { get; } = new IConditionValue();
        public IConditionValue MaxPoint { get; } = new IConditionValue();
    }

    public class IDataBarBorder
    {
        public DataBarBorderType Type { get; set; }
        public IColorFormat Color { get; } = new IColorFormat();
    }

    public class IColorFormat
    {
        public Themes.ColorSchemeIndex ThemeColor { get; set; }
    }

    public class IConditionValue
    {
        public ConditionValueTypes Type { get; private set; }
        public object Value { get; private set; }

        public void Modify(ConditionValueTypes type, object value)
        {
            Type = type;
            Value = value;
        }
    }
}

namespace SpreadsheetGear.Themes
{
    public enum ColorSchemeIndex { Accent1 }
}
