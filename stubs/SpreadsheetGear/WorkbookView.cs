// Stand-in for SpreadsheetGear's WPF WorkbookView: a plain Control holding the active workbook and sheet. It draws the
// cells in view (column letters, row numbers, each cell's text and fill colour) within scroll bars, the visible sheets as
// tabs below, lets the user select cells with the mouse and edit the active cell in a text box over it (typing, F2 or a
// double-click; Enter, Tab or leaving the cell commits the typed text as the cell's Formula, Esc discards). It raises
// RangeSelectionChanged on selection changes, RangeChanged after commands and edits, Calculate after calculation.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NPOI.SS.Formula;
using CommandManager = SpreadsheetGear.Commands.CommandManager;

namespace SpreadsheetGear.Windows.Controls
{
    public delegate void RangeChangedEventHandler(object sender, RangeChangedEventArgs e);
    public delegate void RangeSelectionChangedEventHandler(object sender, RangeSelectionChangedEventArgs e);
    public delegate void CellBeginEditEventHandler(object sender, CellBeginEditEventArgs e);
    public delegate void CellEndEditEventHandler(object sender, CellEndEditEventArgs e);
    public delegate void CalculateEventHandler(object sender, CalculateEventArgs e);
    public delegate void ShowErrorEventHandler(object sender, ShowErrorEventArgs e);

    public class RangeChangedEventArgs : EventArgs
    {
        internal RangeChangedEventArgs(IRange range)
        {
            Range = range;
        }

        public IRange Range { get; }
    }

    public class RangeSelectionChangedEventArgs : EventArgs
    {
        internal RangeSelectionChangedEventArgs(IRange range)
        {
            RangeSelection = range;
        }

        public IRange RangeSelection { get; }
    }

    public class CellBeginEditEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class CellEndEditEventArgs : EventArgs
    {
    }

    public class CalculateEventArgs : EventArgs
    {
    }

    public class ShowErrorEventArgs : EventArgs
    {
        public string Message { get; set; }
        public bool Handled { get; set; }
    }

    public class WorkbookView : Control
    {
        private const double HeaderWidth = 46, HeaderHeight = 20;
        private static readonly Brush SelectionFill = Freeze(new SolidColorBrush(System.Windows.Media.Color.FromArgb(48, 0, 120, 215)));
        private static readonly Pen GridPen = Freeze(new Pen(Brushes.Gainsboro, 1)), SelectionPen = Freeze(new Pen(Brushes.SteelBlue, 1)), ActivePen = Freeze(new Pen(Brushes.SteelBlue, 2));
        private readonly Stack<IWorkbookSet> locks = new Stack<IWorkbookSet>();
        private readonly Grid root = new Grid();
        private readonly CellArea cells;
        private readonly Canvas overlay = new Canvas { Margin = new Thickness(HeaderWidth, HeaderHeight, 0, 0), ClipToBounds = true };
        private readonly TextBox editor = new TextBox { Visibility = Visibility.Collapsed, Padding = new Thickness(0), VerticalContentAlignment = VerticalAlignment.Center };
        private readonly ScrollBar rowBar = new ScrollBar { Orientation = Orientation.Vertical, SmallChange = 1, LargeChange = 20, ViewportSize = 20 };
        private readonly ScrollBar columnBar = new ScrollBar { Orientation = Orientation.Horizontal, SmallChange = 1, LargeChange = 5, ViewportSize = 5 };
        private readonly StackPanel tabs = new StackPanel { Orientation = Orientation.Horizontal };
        private IWorkbook workbook;
        private IRange editCell;
        private int[] anchor;
        private bool redrawQueued;

        public WorkbookView()
        {
            cells = new CellArea(this);
            root.ColumnDefinitions.Add(new ColumnDefinition());
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition());
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            overlay.Children.Add(editor);
            Place(cells, 0, 0);
            Place(overlay, 0, 0);
            Place(rowBar, 0, 1);
            Place(columnBar, 1, 0);
            Place(new ScrollViewer { Content = tabs, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled }, 2, 0);
            Grid.SetColumnSpan(root.Children[root.Children.Count - 1], 2);
            AddVisualChild(root);
            rowBar.Scroll += (s, e) => Scroll(false, e.NewValue);
            columnBar.Scroll += (s, e) => Scroll(true, e.NewValue);
            cells.MouseLeftButtonDown += OnCellsMouseDown;
            cells.MouseMove += OnCellsMouseMove;
            cells.MouseLeftButtonUp += (s, e) => { anchor = null; cells.ReleaseMouseCapture(); };
            cells.MouseWheel += (s, e) =>
            {
                rowBar.Value -= e.Delta / 40;
                Scroll(false, rowBar.Value);
            };
            editor.PreviewKeyDown += OnEditorKeyDown;
            editor.LostFocus += (s, e) => Commit();
            ActiveWorkbook = Factory.GetWorkbook();
            ActiveCommandManager = new CommandManager(this);
        }

        public event RangeChangedEventHandler RangeChanged;
        public event RangeSelectionChangedEventHandler RangeSelectionChanged;
        public event CellBeginEditEventHandler CellBeginEdit;
        public event CellEndEditEventHandler CellEndEdit;
        public event CalculateEventHandler Calculate;
        public event ShowErrorEventHandler ShowError;

        public CommandManager ActiveCommandManager { get; }
        public bool AllowEditCommands { get; set; } = true;

        public bool IsEditing
        {
            get { return editCell != null; }
        }

        public IWorkbook ActiveWorkbook
        {
            get { return workbook; }
            set
            {
                if (workbook != null)
                {
                    workbook.SelectionChanged -= OnSelectionChanged;
                    workbook.WorkbookSet.EndCalculate -= OnCalculated;
                }
                workbook = value;
                if (workbook != null)
                {
                    workbook.SelectionChanged += OnSelectionChanged;
                    workbook.WorkbookSet.EndCalculate += OnCalculated;
                }
                Redraw();
            }
        }

        public IWorkbookSet ActiveWorkbookSet
        {
            get { return workbook?.WorkbookSet; }
        }

        public IWorksheet ActiveWorksheet
        {
            get { return workbook?.ActiveWorksheet; }
            set
            {
                if (value != null && value != workbook.ActiveWorksheet)
                {
                    workbook.Active = value;
                    OnSelectionChanged(value);
                }
            }
        }

        public ISheet ActiveSheet
        {
            get { return ActiveWorksheet; }
            set { ActiveWorksheet = (IWorksheet)value; }
        }

        public IRange ActiveCell
        {
            get { return ActiveWorksheet?.WindowInfo.ActiveCell; }
        }

        public IRange RangeSelection
        {
            get { return ActiveWorksheet?.WindowInfo.RangeSelection; }
        }

        public void GetLock()
        {
            IWorkbookSet set = ActiveWorkbookSet;
            set.GetLock();
            locks.Push(set);
        }

        public void ReleaseLock()
        {
            locks.Pop().ReleaseLock();
            Redraw();
        }

        public void EndEdit()
        {
            Commit();
        }

        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        protected override Visual GetVisualChild(int index)
        {
            return root;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            root.Measure(constraint);
            return root.DesiredSize;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            root.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.F2 && !IsEditing)
            {
                e.Handled = true;
                BeginEdit(null);
            }
        }

        protected override void OnTextInput(TextCompositionEventArgs e)
        {
            if (!IsEditing && e.Text.Length > 0 && !char.IsControl(e.Text[0]))
            {
                e.Handled = true;
                BeginEdit(e.Text);
            }
        }

        internal void OnRangeChanged(IRange range)
        {
            RangeChanged?.Invoke(this, new RangeChangedEventArgs(range));
            Redraw();
        }

        private void OnSelectionChanged(IWorksheet sheet)
        {
            if (sheet == ActiveWorksheet)
            {
                RangeSelectionChanged?.Invoke(this, new RangeSelectionChangedEventArgs(sheet.WindowInfo.RangeSelection));
            }
            Redraw();
        }

        private void OnCalculated(object sender, EndCalculateEventArgs e)
        {
            Calculate?.Invoke(this, new CalculateEventArgs());
            Redraw();
        }

        // Opens the text box over the active cell with the given text (its formula when null) unless a handler cancels.
        private void BeginEdit(string text)
        {
            IRange cell = ActiveCell;
            if (cell == null || !IsEnabled || !AllowEditCommands)
            {
                return;
            }
            CellBeginEditEventArgs args = new CellBeginEditEventArgs();
            CellBeginEdit?.Invoke(this, args);
            if (args.Cancel)
            {
                return;
            }
            editCell = cell;
            editor.Text = text ?? cell.Formula;
            editor.Visibility = Visibility.Visible;
            PlaceEditor();
            editor.Focus();
            editor.CaretIndex = editor.Text.Length;
        }

        // Sets the typed text as the cell's formula; an entry that cannot be read stays open and is reported.
        private bool Commit()
        {
            IRange cell = editCell;
            if (cell == null)
            {
                return true;
            }
            try
            {
                cell.Formula = editor.Text;
            }
            catch (FormulaParseException ex)
            {
                ShowErrorEventArgs args = new ShowErrorEventArgs { Message = ex.Message };
                ShowError?.Invoke(this, args);
                if (!args.Handled)
                {
                    MessageBox.Show(ex.Message);
                }
                return false;
            }
            CloseEditor();
            OnRangeChanged(cell);
            return true;
        }

        private void CloseEditor()
        {
            editCell = null;
            editor.Visibility = Visibility.Collapsed;
            CellEndEdit?.Invoke(this, new CellEndEditEventArgs());
        }

        private void OnEditorKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                CloseEditor();
                Focus();
            }
            else if ((e.Key == Key.Enter || e.Key == Key.Tab) && Commit())
            {
                Focus();
            }
            e.Handled = e.Key == Key.Escape || e.Key == Key.Enter || e.Key == Key.Tab;
        }

        private void PlaceEditor()
        {
            if (editCell == null)
            {
                return;
            }
            IWorksheet sheet = editCell.Worksheet;
            Canvas.SetLeft(editor, Start(sheet, editCell.Column, true));
            Canvas.SetTop(editor, Start(sheet, editCell.Row, false));
            editor.Width = Math.Max(40, Pixels(sheet, editCell.Column, true));
            editor.Height = Math.Max(18, Pixels(sheet, editCell.Row, false));
        }

        // A click on a cell selects it (a drag extends the selection), on a row number or column letter the whole line;
        // a double-click edits the cell.
        private void OnCellsMouseDown(object sender, MouseButtonEventArgs e)
        {
            IWorksheet sheet = ActiveWorksheet;
            if (sheet == null || !Commit())
            {
                return;
            }
            Focus();
            Point point = e.GetPosition(cells);
            int row = IndexAt(sheet, point.Y - HeaderHeight, false), column = IndexAt(sheet, point.X - HeaderWidth, true);
            if (row < 0 && column >= 0)
            {
                sheet.WindowInfo.SetSelection(sheet.Cells[0, column].EntireColumn, sheet.Cells[0, column], 0);
            }
            else if (column < 0 && row >= 0)
            {
                sheet.WindowInfo.SetSelection(sheet.Cells[row, 0].EntireRow, sheet.Cells[row, 0], 0);
            }
            else if (row >= 0 && e.ClickCount == 2)
            {
                BeginEdit(null);
            }
            else if (row >= 0)
            {
                anchor = new[] { row, column };
                sheet.Cells[row, column].Select();
                cells.CaptureMouse();
            }
        }

        private void OnCellsMouseMove(object sender, MouseEventArgs e)
        {
            IWorksheet sheet = ActiveWorksheet;
            if (anchor == null || sheet == null || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }
            Point point = e.GetPosition(cells);
            int row = Math.Max(sheet.WindowInfo.ScrollRow, IndexAt(sheet, point.Y - HeaderHeight, false));
            int column = Math.Max(sheet.WindowInfo.ScrollColumn, IndexAt(sheet, point.X - HeaderWidth, true));
            IRange range = sheet.Cells[Math.Min(row, anchor[0]), Math.Min(column, anchor[1]), Math.Max(row, anchor[0]), Math.Max(column, anchor[1])];
            if (range.Address != sheet.WindowInfo.RangeSelection.Address)
            {
                sheet.WindowInfo.SetSelection(range, sheet.Cells[anchor[0], anchor[1]], 0);
            }
        }

        private void SelectSheet(IWorksheet sheet)
        {
            if (Commit())
            {
                ActiveWorksheet = sheet;
            }
        }

        private void Scroll(bool column, double value)
        {
            IWorksheet sheet = ActiveWorksheet;
            if (sheet == null)
            {
                return;
            }
            if (column)
            {
                sheet.WindowInfo.ScrollColumn = (int)value;
            }
            else
            {
                sheet.WindowInfo.ScrollRow = (int)value;
            }
            cells.InvalidateVisual();
            PlaceEditor();
        }

        private void Redraw()
        {
            if (!redrawQueued)
            {
                redrawQueued = true;
                Dispatcher.BeginInvoke(new Action(Refresh), DispatcherPriority.Render);
            }
        }

        // Rebuilds the sheet tabs and the scroll ranges (the used range and a little beyond), then draws the cells.
        private void Refresh()
        {
            redrawQueued = false;
            IWorksheet active = ActiveWorksheet;
            tabs.Children.Clear();
            foreach (IWorksheet sheet in workbook == null ? Enumerable.Empty<IWorksheet>() : workbook.Worksheets.Where(s => s.Visible == SheetVisibility.Visible))
            {
                Button tab = new Button { Content = sheet.Name, Focusable = false, Padding = new Thickness(8, 1, 8, 1), FontWeight = sheet == active ? FontWeights.Bold : FontWeights.Normal };
                tab.Click += (s, e) => SelectSheet(sheet);
                tabs.Children.Add(tab);
            }
            if (active != null)
            {
                IRange used = active.UsedRange;
                rowBar.Maximum = Math.Max(used.Row + used.RowCount + 10, active.WindowInfo.ScrollRow);
                columnBar.Maximum = Math.Max(used.Column + used.ColumnCount + 5, active.WindowInfo.ScrollColumn);
                rowBar.Value = active.WindowInfo.ScrollRow;
                columnBar.Value = active.WindowInfo.ScrollColumn;
            }
            cells.InvalidateVisual();
            PlaceEditor();
        }

        private void Draw(DrawingContext dc, Size size)
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(size));
            IWorksheet sheet = ActiveWorksheet;
            if (sheet == null)
            {
                return;
            }
            List<Tuple<int, double, double>> rows = Spans(sheet, HeaderHeight, size.Height, false), columns = Spans(sheet, HeaderWidth, size.Width, true);
            Typeface typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
            double dip = VisualTreeHelper.GetDpi(cells).PixelsPerDip;
            foreach (Tuple<int, double, double> row in rows)
            {
                foreach (Tuple<int, double, double> column in columns)
                {
                    Rect rect = new Rect(column.Item2, row.Item2, column.Item3, row.Item3);
                    IRange cell = sheet.Cells[row.Item1, column.Item1];
                    Color back = cell.Interior.Color;
                    if (back.R != 255 || back.G != 255 || back.B != 255)
                    {
                        dc.DrawRectangle(Freeze(new SolidColorBrush(System.Windows.Media.Color.FromRgb(back.R, back.G, back.B))), null, rect);
                    }
                    dc.DrawRectangle(null, GridPen, rect);
                    DrawText(dc, cell.Text, rect, cell.Value is double ? TextAlignment.Right : TextAlignment.Left, typeface, dip);
                }
            }
            IWorksheetWindowInfo info = sheet.WindowInfo;
            for (int i = 0; i < info.RangeSelection.AreaCount; i++)
            {
                Rect? area = Bounds(info.RangeSelection.GetArea(i), rows, columns);
                if (area.HasValue)
                {
                    dc.DrawRectangle(SelectionFill, SelectionPen, area.Value);
                }
            }
            Rect? activeCell = Bounds(info.ActiveCell, rows, columns);
            if (activeCell.HasValue)
            {
                dc.DrawRectangle(null, ActivePen, activeCell.Value);
            }
            dc.DrawRectangle(Brushes.WhiteSmoke, GridPen, new Rect(0, 0, size.Width, HeaderHeight));
            dc.DrawRectangle(Brushes.WhiteSmoke, GridPen, new Rect(0, 0, HeaderWidth, size.Height));
            foreach (Tuple<int, double, double> column in columns)
            {
                Rect rect = new Rect(column.Item2, 0, column.Item3, HeaderHeight);
                dc.DrawRectangle(null, GridPen, rect);
                DrawText(dc, sheet.Cells[0, column.Item1].Address.Split('$')[1], rect, TextAlignment.Center, typeface, dip);
            }
            foreach (Tuple<int, double, double> row in rows)
            {
                Rect rect = new Rect(0, row.Item2, HeaderWidth, row.Item3);
                dc.DrawRectangle(null, GridPen, rect);
                DrawText(dc, (row.Item1 + 1).ToString(CultureInfo.InvariantCulture), rect, TextAlignment.Center, typeface, dip);
            }
        }

        private void DrawText(DrawingContext dc, string text, Rect rect, TextAlignment alignment, Typeface typeface, double dip)
        {
            if (text.Length == 0)
            {
                return;
            }
            FormattedText formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, FontSize, Brushes.Black, dip)
            {
                MaxTextWidth = Math.Max(1, rect.Width - 6),
                MaxLineCount = 1,
                TextAlignment = alignment
            };
            dc.PushClip(new RectangleGeometry(rect));
            dc.DrawText(formatted, new Point(rect.X + 3, rect.Y + (rect.Height - formatted.Height) / 2));
            dc.Pop();
        }

        private void Place(UIElement element, int row, int column)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            root.Children.Add(element);
        }

        // The part of a range that is in view, or null.
        private static Rect? Bounds(IRange range, List<Tuple<int, double, double>> rows, List<Tuple<int, double, double>> columns)
        {
            List<Tuple<int, double, double>> r = rows.Where(t => t.Item1 >= range.Row && t.Item1 < range.Row + range.RowCount).ToList();
            List<Tuple<int, double, double>> c = columns.Where(t => t.Item1 >= range.Column && t.Item1 < range.Column + range.ColumnCount).ToList();
            if (r.Count == 0 || c.Count == 0)
            {
                return null;
            }
            return new Rect(new Point(c[0].Item2, r[0].Item2), new Point(c.Last().Item2 + c.Last().Item3, r.Last().Item2 + r.Last().Item3));
        }

        // The rows or columns (index, start, size in pixels) from the sheet's scroll position up to the given end.
        private static List<Tuple<int, double, double>> Spans(IWorksheet sheet, double start, double end, bool column)
        {
            List<Tuple<int, double, double>> spans = new List<Tuple<int, double, double>>();
            for (int index = column ? sheet.WindowInfo.ScrollColumn : sheet.WindowInfo.ScrollRow; start < end && index <= (column ? IRange.MaxColumn : IRange.MaxRow); index++)
            {
                double size = Pixels(sheet, index, column);
                if (size > 0)
                {
                    spans.Add(Tuple.Create(index, start, size));
                }
                start += size;
            }
            return spans;
        }

        // The row or column at a distance from the top-left cell in view; -1 over the headers.
        private static int IndexAt(IWorksheet sheet, double offset, bool column)
        {
            if (offset < 0)
            {
                return -1;
            }
            int index = column ? sheet.WindowInfo.ScrollColumn : sheet.WindowInfo.ScrollRow;
            for (double size; index < (column ? IRange.MaxColumn : IRange.MaxRow) && offset >= (size = Pixels(sheet, index, column)); index++)
            {
                offset -= size;
            }
            return index;
        }

        // The distance of a row or column from the top-left cell in view.
        private static double Start(IWorksheet sheet, int index, bool column)
        {
            int first = column ? sheet.WindowInfo.ScrollColumn : sheet.WindowInfo.ScrollRow;
            double distance = 0;
            for (int i = Math.Min(first, index); i < Math.Max(first, index); i++)
            {
                distance += Pixels(sheet, i, column);
            }
            return index < first ? -distance : distance;
        }

        // Column widths are kept in characters, row heights in points; hidden lines take no room.
        private static double Pixels(IWorksheet sheet, int index, bool column)
        {
            IRange line = column ? sheet.Cells[0, index].EntireColumn : sheet.Cells[index, 0];
            return line.Hidden ? 0 : column ? Math.Round(line.ColumnWidth * 7 + 5) : Math.Round(line.RowHeight * 96 / 72);
        }

        private static T Freeze<T>(T item) where T : Freezable
        {
            item.Freeze();
            return item;
        }

        private sealed class CellArea : FrameworkElement
        {
            private readonly WorkbookView view;

            internal CellArea(WorkbookView view)
            {
                this.view = view;
                ClipToBounds = true;
                RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);
            }

            protected override void OnRender(DrawingContext dc)
            {
                view.Draw(dc, RenderSize);
            }
        }
    }
}
