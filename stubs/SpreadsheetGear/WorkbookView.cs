// Stand-in for SpreadsheetGear's WPF WorkbookView: a plain Control holding the active workbook and sheet. It draws the
// cells in view (column letters, row numbers, each cell's text and fill colour) within scroll bars, the visible sheets as
// tabs below, lets the user select cells with the mouse and edit the active cell in a text box over it (typing, F2 or a
// double-click; Enter, Tab or leaving the cell commits the typed text as the cell's Formula, Esc discards). It raises
// RangeSelectionChanged on selection changes, RangeChanged after commands and edits, Calculate after calculation. The
// charts of the sheet are drawn over the cells (see DrawChart), their values read from the workbook's ranges on each draw.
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
using SpreadsheetGear.Charts;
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
        private static readonly Pen ChartPen = Freeze(new Pen(Brushes.Gray, 1)), SlicePen = Freeze(new Pen(Brushes.White, 1));
        private static readonly Brush[] Palette = new[] { "#4472C4", "#ED7D31", "#A5A5A5", "#FFC000", "#5B9BD5", "#70AD47", "#264478", "#9E480E", "#636363", "#997300" }.Select(c => Freeze((Brush)new BrushConverter().ConvertFromString(c))).ToArray();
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
            // Only F2 is handled here, so arrow keys and Delete do nothing, whereas
            // SpreadsheetGear's view moves the active cell and clears cells with them.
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
            editor.Width = Math.Max(40, sheet.Pixels(editCell.Column, true));
            editor.Height = Math.Max(18, sheet.Pixels(editCell.Row, false));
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
            // Shift and Ctrl clicks act like plain clicks here, and a click on the corner above
            // the row numbers does nothing, whereas SpreadsheetGear extends the selection, adds an
            // area or selects the whole sheet.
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
            // Zoom, FreezePanes and the splits play no part in drawing here: a single pane scrolls
            // from ScrollRow and ScrollColumn at 100 %, whereas SpreadsheetGear zooms the view and
            // holds frozen rows and columns in place.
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
                    // Only the fill colour and the shown text are drawn, on one clipped line in
                    // the control's font, with numbers to the right and all else to the left; cell
                    // fonts, borders, alignment, wrapping and merged cells are not drawn here,
                    // whereas SpreadsheetGear draws them.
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
            for (int i = 0; i < sheet.Shapes.Count; i++)
            {
                Shapes.IShape shape = sheet.Shapes[i];
                Rect box = new Rect(HeaderWidth + Start(sheet, 0, true) + shape.Left * 96 / 72, HeaderHeight + Start(sheet, 0, false) + shape.Top * 96 / 72, shape.Width * 96 / 72, shape.Height * 96 / 72);
                dc.DrawRectangle(Brushes.White, ChartPen, box);
                dc.PushClip(new RectangleGeometry(box));
                DrawChart(dc, shape.Chart, box, typeface, dip);
                dc.Pop();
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

        // A chart in its box (points from the sheet's top-left, moved with the scroll position): the title, the series'
        // values read from their ranges now, as the type says (Line: a line per series over the categories;
        // XYScatterLines: a line per series through its points placed at their X values;
        // ColumnClustered: columns side by side; ColumnStacked100: each category's values stacked to 100 %; Pie: the
        // first series' slices by share), blanks left out, a value axis from MinimumScale/MaximumScale where set, the
        // axis titles, the data labels, and the series names (a pie's slice names) as a legend along the bottom.
        private void DrawChart(DrawingContext dc, IChart chart, Rect box, Typeface typeface, double dip)
        {
            double line = FontSize + 6, left = box.Left + 8, top = box.Top + 6, right = box.Right - 8, bottom = box.Bottom - 6 - line;
            if (chart.HasTitle)
            {
                DrawText(dc, chart.ChartTitle.Text ?? "", new Rect(box.Left, top, box.Width, line), TextAlignment.Center, new Typeface(FontFamily, FontStyle, FontWeights.Bold, FontStretch), dip);
                top += line;
            }
            List<ISeries> series = chart.SeriesCollection;
            if (series.Count == 0)
            {
                return;
            }
            IWorkbook book = chart.SourceData.Worksheet.Workbook;
            List<double?[]> values = series.Select(s => chart.Range(s.Values).Select(c => c.Value as double?).ToArray()).ToList();
            string[] categories = chart.Range(series[0].XValues).Select(c => c.Text).ToArray();
            bool pie = chart.ChartType == ChartType.Pie, stacked = chart.ChartType == ChartType.ColumnStacked100;
            string[] names = pie ? categories : series.Select(s => s.Name).ToArray();
            // A legend is drawn for every chart, always along the bottom, whereas SpreadsheetGear
            // draws one only when the chart has a legend, and at the position set for it.
            for (int i = 0; i < names.Length; i++)
            {
                double width = (right - left) / names.Length, x = left + i * width;
                dc.DrawRectangle(Palette[i % Palette.Length], null, new Rect(x + 2, bottom + (line - 8) / 2, 8, 8));
                DrawText(dc, names[i], new Rect(x + 10, bottom, Math.Max(0, width - 10), line), TextAlignment.Left, typeface, dip);
            }
            if (pie)
            {
                Point centre = new Point((left + right) / 2, (top + bottom) / 2);
                double radius = Math.Max(0, Math.Min(right - left, bottom - top) / 2), total = values[0].Sum(v => v > 0 ? v.Value : 0), angle = -Math.PI / 2;
                for (int i = 0; i < values[0].Length && total > 0; i++)
                {
                    double sweep = values[0][i] > 0 ? values[0][i].Value / total * 2 * Math.PI : 0;
                    if (sweep >= 2 * Math.PI - 1e-9)
                    {
                        dc.DrawEllipse(Palette[i % Palette.Length], SlicePen, centre, radius, radius);
                    }
                    else if (sweep > 0)
                    {
                        StreamGeometry slice = new StreamGeometry();
                        using (StreamGeometryContext g = slice.Open())
                        {
                            g.BeginFigure(centre, true, true);
                            g.LineTo(new Point(centre.X + radius * Math.Cos(angle), centre.Y + radius * Math.Sin(angle)), true, false);
                            g.ArcTo(new Point(centre.X + radius * Math.Cos(angle + sweep), centre.Y + radius * Math.Sin(angle + sweep)), new Size(radius, radius), 0, sweep > Math.PI, SweepDirection.Clockwise, true, false);
                        }
                        dc.DrawGeometry(Palette[i % Palette.Length], SlicePen, Freeze(slice));
                    }
                    if (sweep > 0 && series[0].HasDataLabels)
                    {
                        Point at = new Point(centre.X + radius * 0.65 * Math.Cos(angle + sweep / 2), centre.Y + radius * 0.65 * Math.Sin(angle + sweep / 2));
                        DrawText(dc, Label(book, series[0].DataLabels, values[0][i].Value, values[0][i].Value / total), new Rect(at.X - 40, at.Y - line / 2, 80, line), TextAlignment.Center, typeface, dip);
                    }
                    angle += sweep;
                }
                return;
            }
            IAxis axis = chart.Axes[AxisType.Value], categoryAxis = chart.Axes[AxisType.Category];
            double[] totals = categories.Select((c, i) => values.Sum(v => i < v.Length && v[i] > 0 ? v[i].Value : 0)).ToArray();
            double[] plotted = stacked ? new[] { 0.0, 1.0 } : values.SelectMany(v => v).Where(v => v.HasValue).Select(v => v.Value).Concat(new[] { 0.0 }).ToArray();
            double min = axis.Minimum ?? plotted.Min(), max = axis.Maximum ?? plotted.Max(), step = (max > min ? max - min : 1) / 5;
            if (axis.Minimum == null || axis.Maximum == null)
            {
                double magnitude = Math.Pow(10, Math.Floor(Math.Log10(step)));
                step = new[] { 1, 2, 5, 10 }.Select(f => f * magnitude).First(s => s >= step);
                min = axis.Minimum ?? Math.Floor(min / step) * step;
                max = axis.Maximum ?? Math.Max(min + step, Math.Ceiling(max / step) * step);
            }
            left += 56 + (axis.HasTitle ? line : 0);
            bottom -= line + (categoryAxis.HasTitle ? line : 0);
            if (right <= left || bottom <= top)
            {
                return;
            }
            Rect plot = new Rect(new Point(left, top), new Point(right, bottom));
            Func<double, double> y = v => plot.Bottom - (v - min) / (max - min) * plot.Height;
            for (double tick = min; tick <= max + step / 1000; tick += step)
            {
                dc.DrawLine(GridPen, new Point(plot.Left, y(tick)), new Point(plot.Right, y(tick)));
                DrawText(dc, book.Format(tick, axis.TickLabels.NumberFormat ?? "General"), new Rect(plot.Left - 56, y(tick) - line / 2, 54, line), TextAlignment.Right, typeface, dip);
            }
            dc.DrawRectangle(null, ChartPen, plot);
            double group = plot.Width / Math.Max(1, categories.Length);
            bool scatter = chart.ChartType == ChartType.XYScatterLines;
            List<double?[]> xValues = scatter ? series.Select(s => chart.Range(s.XValues).Select(c => c.Value as double?).ToArray()).ToList() : new List<double?[]>();
            double[] xs = xValues.SelectMany(v => v).Where(v => v.HasValue).Select(v => v.Value).DefaultIfEmpty(0).ToArray();
            double xMin = xs.Min(), xSpan = xs.Max() - xMin;
            // The middle of category i, or on a scatter chart the place of series j's X value i (none where it is blank).
            Func<int, int, double?> xAt = (j, i) => !scatter ? plot.Left + (i + 0.5) * group
                : i < xValues[j].Length && xValues[j][i].HasValue ? plot.Left + group / 2 + (xSpan > 0 ? (xValues[j][i].Value - xMin) / xSpan : 0.5) * (plot.Width - group) : null;
            for (int i = 0; i < categories.Length; i++)
            {
                double? at = xAt(0, i);
                if (at.HasValue)
                {
                    DrawText(dc, categories[i], new Rect(at.Value - group / 2, plot.Bottom, group, line), TextAlignment.Center, typeface, dip);
                }
            }
            if (categoryAxis.HasTitle)
            {
                DrawText(dc, categoryAxis.AxisTitle.Text ?? "", new Rect(plot.Left, plot.Bottom + line, plot.Width, line), TextAlignment.Center, typeface, dip);
            }
            if (axis.HasTitle)
            {
                Point middle = new Point(box.Left + 8 + line / 2, (plot.Top + plot.Bottom) / 2);
                dc.PushTransform(new RotateTransform(-90, middle.X, middle.Y));
                DrawText(dc, axis.AxisTitle.Text ?? "", new Rect(middle.X - plot.Height / 2, middle.Y - line / 2, plot.Height, line), TextAlignment.Center, typeface, dip);
                dc.Pop();
            }
            dc.PushClip(new RectangleGeometry(plot));
            double[] stack = new double[categories.Length];
            for (int j = 0; j < series.Count; j++)
            {
                // Colours come from the fixed Palette by series index, so formatting set on a
                // series does not show here, whereas SpreadsheetGear draws each series with its
                // own fill and line.
                Brush brush = Palette[j % Palette.Length];
                Pen pen = Freeze(new Pen(brush, 2));
                Point? previous = null;
                for (int i = 0; i < categories.Length; i++)
                {
                    double? value = i < values[j].Length ? values[j][i] : null, at = xAt(j, i);
                    if (value == null || at == null || (stacked && (value <= 0 || totals[i] <= 0)))
                    {
                        previous = null;
                        continue;
                    }
                    double share = stacked ? value.Value / totals[i] : value.Value, x = at.Value;
                    Point label = new Point(x, y(value.Value) - line / 2);
                    if (chart.ChartType == ChartType.Line || scatter)
                    {
                        Point point = new Point(x, y(value.Value));
                        if (previous.HasValue)
                        {
                            dc.DrawLine(pen, previous.Value, point);
                        }
                        dc.DrawEllipse(brush, null, point, 3, 3);
                        previous = point;
                    }
                    else if (stacked)
                    {
                        dc.DrawRectangle(brush, SlicePen, new Rect(new Point(x - group * 0.3, y(stack[i])), new Point(x + group * 0.3, y(stack[i] + share))));
                        label = new Point(x, y(stack[i] + share / 2));
                        stack[i] += share;
                    }
                    else
                    {
                        // Any chart type other than Pie, Line, XYScatterLines and ColumnStacked100
                        // ends up here and is drawn as clustered columns, whereas SpreadsheetGear
                        // draws bars, areas and the other types as what they are.
                        double width = group * 0.7 / series.Count, start = plot.Left + i * group + group * 0.15 + j * width;
                        dc.DrawRectangle(brush, null, new Rect(new Point(start, y(value.Value)), new Point(start + width, y(Math.Max(min, Math.Min(max, 0))))));
                        label = new Point(start + width / 2, y(value.Value) - line / 2);
                    }
                    if (series[j].HasDataLabels)
                    {
                        DrawText(dc, Label(book, series[j].DataLabels, value.Value, share), new Rect(label.X - group / 2, label.Y - line / 2, group, line), TextAlignment.Center, typeface, dip);
                    }
                }
            }
            dc.Pop();
        }

        // A data label: the value and/or the share of the whole, in the labels' number format.
        private static string Label(IWorkbook book, IDataLabels labels, double value, double share)
        {
            // Only ShowValue and ShowPercentage are read, so category and series names never
            // appear in a label here, though SpreadsheetGear can show them.
            List<string> parts = new List<string>();
            if (labels.ShowValue)
            {
                parts.Add(book.Format(value, labels.NumberFormat ?? "General"));
            }
            if (labels.ShowPercentage)
            {
                parts.Add(book.Format(share, labels.NumberFormat ?? "0%"));
            }
            return string.Join("; ", parts);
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
                double size = sheet.Pixels(index, column);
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
            for (double size; index < (column ? IRange.MaxColumn : IRange.MaxRow) && offset >= (size = sheet.Pixels(index, column)); index++)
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
                distance += sheet.Pixels(i, column);
            }
            return index < first ? -distance : distance;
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
