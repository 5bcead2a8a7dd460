/*
 * Handles mouse input on the single chromatogram chart and copies that chart to the clipboard or
 * into Excel. In range mode, a left drag draws a translucent rectangle. On release, the dragged X
 * span and the higher Y value go into the show_range boxes and are applied as axis ranges; a
 * double click or a move under 4 pixels resets the chart to auto fit instead. Outside that mode, a
 * left drag spans the next free area band between two nearest data X values and adds that span as
 * a peak area to each selected compound, or clears their peak selection when the band has no
 * width. copyclip copies the chart as a bitmap or EMF and can paste it into the active Excel sheet
 * in four-row blocks with RT, intensity and baseline; area bands are made transparent for the copy
 * and restored afterwards.
 */
namespace ComponentAnalysisEditor
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Shapes;
    using System.Xml.Serialization;
    using Arction.Wpf.Charting;
    using Arction.Wpf.Charting.Annotations;
    using Arction.Wpf.Charting.Axes;
    using Arction.Wpf.Charting.Titles;
    using Arction.Wpf.Charting.Views.ViewXY;
    using Arction.Wpf.Charting.SeriesXY;
    using Microsoft.Win32;
    using System.Net.Http;
    using System.Web.Script.Serialization;
	using NPOI.SS.UserModel;
	using NPOI.XSSF.UserModel;
	using HSSFWorkbook = NPOI.HSSF.UserModel.HSSFWorkbook;
    using CellType = NPOI.SS.UserModel.CellType;
    using Microsoft.Office.Interop.Excel;
    using System.Security.Cryptography;

    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Draws the range-mode overlay as a rectangle that always rises from Y = 0 to max(0, y)
        /// between the two X values in either order. For example, x1 = 5, x2 = 2 and y = -3 give a
        /// zero-height rectangle from 2 to 5.
        /// </summary>
        private void UpdateShowChromatogramRangeOverlay(double x1, double x2, double y)
        {
            // Without the chart or both axes there is nothing to draw on, so the call does
            // nothing.
            if (chartSingle == null || axisXSingle == null || axisYSingle == null)
            {
                return;
            }

            double left = Math.Min(x1, x2);
            double right = Math.Max(x1, x2);
            double top = Math.Max(0, y);

            // The polygon is created and added to the view only once; later calls only replace its
            // points, so repeated drags never add more series.
            if (showChromatogramRangePolygon == null)
            {
                showChromatogramRangePolygon = new PolygonSeries(chartSingle.ViewXY, axisXSingle, axisYSingle)
                {
                    Behind = false,
                    BorderVisible = true,
                    CursorTrackEnabled = false,
                };
                showChromatogramRangePolygon.ShowInLegendBox = false;
                showChromatogramRangePolygon.Fill.Style = RectFillStyle.ColorOnly;
                showChromatogramRangePolygon.Fill.GradientFill = GradientFill.Solid;
                showChromatogramRangePolygon.Fill.Color = Color.FromArgb(55, 30, 144, 255);
                chartSingle.ViewXY.PolygonSeries.Add(showChromatogramRangePolygon);
            }

            showChromatogramRangePolygon.Points = new PointDouble2D[]
            {
                new PointDouble2D(left, 0),
                new PointDouble2D(right, 0),
                new PointDouble2D(right, top),
                new PointDouble2D(left, top),
            };
            // The chart is told its data changed so that the new corner points are redrawn.
            showChromatogramRangePolygon.InvalidateData();
        }
        /// <summary>
        /// Pairs the drag start stored at mouse-down with this end point. X is ordered and Y takes
        /// the larger value, clamped at 0. For example, start (12.4, 300) and end (8.1, -50) give
        /// minX 8.1, maxX 12.4 and maxY 300.
        /// </summary>
        private void CompleteShowChromatogramRange(double endX, double endY)
        {
            double minX = Math.Min(showChromatogramRangeStartX, endX);
            double maxX = Math.Max(showChromatogramRangeStartX, endX);
            double maxY = Math.Max(showChromatogramRangeStartY, endY);
            if (maxY < 0)
            {
                maxY = 0;
            }

            // The status message is built from these box texts, so it shows the same rounding as
            // the boxes.
            show_range1.Text = FormatShowChromatogramRangeValue(minX);
            show_range2.Text = FormatShowChromatogramRangeValue(maxX);
            show_range3.Text = FormatShowChromatogramRangeValue(maxY);

            ApplyShowChromatogramRangeToChart(minX, maxX, maxY);
            UIManager.Instance.SetOperationStatus("Range: " + show_range1.Text + "-" + show_range2.Text + ", Y " + show_range3.Text);
            EndShowChromatogramRangeMode();
        }
        /// <summary>
        /// Clears the three range boxes and returns the chart to auto Y fit and fit-to-data. The
        /// boxes and status line are still updated if the chart call throws, because that exception
        /// is swallowed.
        /// </summary>
        private void ResetShowChromatogramRange()
        {
            show_range1.Text = "0";
            show_range2.Text = "0";
            show_range3.Text = "0";

            try
            {
                chartSingle.ViewXY.ZoomPanOptions.AutoYFit.Enabled = true;
                chartSingle.ViewXY.ZoomToFit();
            }
            catch
            {
            }

            UIManager.Instance.SetOperationStatus("Range: reset");
        }
        /// <summary>
        /// The X axis is set only for a positive span, so a zero-width selection leaves X
        /// unchanged. Any chart error is ignored.
        /// </summary>
        private void ApplyShowChromatogramRangeToChart(double minX, double maxX, double maxY)
        {
            try
            {
                if (maxX > minX)
                {
                    chartSingle.ViewXY.XAxes[0].SetRange(minX, maxX);
                }

                // Auto Y fit is turned off before Y is fixed to 0..maxY. A maxY of 0 turns auto
                // fit back on instead.
                if (maxY > 0)
                {
                    chartSingle.ViewXY.ZoomPanOptions.AutoYFit.Enabled = false;
                    chartSingle.ViewXY.YAxes[0].SetRange(0, maxY);
                }
                else
                {
                    chartSingle.ViewXY.ZoomPanOptions.AutoYFit.Enabled = true;
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Values smaller in magnitude than 0.0000005 print as 0, so floating-point noise does not
        /// appear as an exponent. G6 with the invariant culture keeps six significant digits and a
        /// '.' separator, for example 12.3456789 becomes "12.3457" and 1234567 becomes
        /// "1.23457E+06".
        /// </summary>
        private static string FormatShowChromatogramRangeValue(double value)
        {
            if (Math.Abs(value) < 0.0000005)
            {
                value = 0;
            }

            return value.ToString("G6", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Returns the band index the next area should use, which is the number of areas the
        /// displayed compound already has. When no compound or area list exists, or the configured
        /// maximum is 1 or less, it returns 0, so band 0 is reused. When the compound is full it
        /// returns -1. For example, with a maximum of 3, two areas give 2 and three areas give -1.
        /// </summary>
        private int GetNextAreaBandIndex()
        {
            if (UIManager.Instance.CurrentDisplayedCompound == null ||
                UIManager.Instance.CurrentDisplayedCompound.Areas == null)
            {
                return 0;
            }

            int maxAreaCount = CompoundData.GetConfiguredMaxAreaCount();
            if (maxAreaCount <= 1)
            {
                return 0;
            }

            int areaCount = UIManager.Instance.CurrentDisplayedCompound.Areas.Count;
            if (areaCount >= maxAreaCount)
            {
                return -1;
            }

            return areaCount;
        }
        /// <summary>
        /// Returns null when the index is -1 or beyond the bands that exist, so callers can tell
        /// that no band is free.
        /// </summary>
        private Band GetNextAreaBand()
        {
            int nextIndex = GetNextAreaBandIndex();
            if (nextIndex < 0 || nextIndex >= areaBandsSingle.Count)
            {
                return null;
            }

            return areaBandsSingle[nextIndex];
        }
        private void ApplySelectedPeakRange(double begin, double end, bool clear)
        {
            ApplyPeakRangeToCompounds(UIManager.Instance.CurrentSelectedCompounds, begin, end, clear);
        }

        /// <summary>
        /// Threshold and area selection are read once and applied to every target. A null target
        /// list skips the loop, but the sample-name step below still runs.
        /// </summary>
        private void ApplyPeakRangeToCompounds(IEnumerable<CompoundData> targets, double begin, double end, bool clear)
        {
            var threshold = GetThresholdText();
            var areaString = GetSelectedAreaValue();
            UIManager chart = UIManager.Instance;

            if (targets != null)
            {
                foreach (var target in targets)
                {
                    if (clear)
                    {
                        target.ClearPeakSelection(threshold, areaString);
                    }
                    else
                    {
                        target.AddArea(begin, end, threshold, areaString);
                    }
                }
            }

            // After an area is added, TextBox1 shows the first selected sample's name. A null
            // sample list makes the ?. comparison false, so it is skipped.
            if (!clear && chart.CurrentDisplayedCompound != null && chart.CurrentSelectedSamples?.Count > 0)
            {
                chart.TextBox1.Text = chart.CurrentSelectedSamples[0].Name;
            }
        }

        /// <summary>
        /// Called after a mouse-up applies or clears a range, and after the chart's EndUpdate. It
        /// redraws the chart, refreshes the compound list, queues sheet synchronization and
        /// refreshes advice.
        /// </summary>
        private void RefreshPeakRangeSelection()
        {
            UIManager.Instance.UpdateChartSingle();
            UIManager.Instance.UpdateCompoundListParam();
            QueueSelectedSheetSynchronization();
            RefreshCopilotAdviceIfRunning();
        }

        /// <summary>
        /// Range mode takes the left button first. Other buttons in range mode, and every button
        /// outside it, fall through to peak selection, drag and cursor handling.
        /// </summary>
        private void OnMouseDownSingle(object sender, MouseButtonEventArgs e)
        {
            if (showChromatogramRangeMode && e.ChangedButton == MouseButton.Left)
            {
                e.Handled = true;
                // A double click resets the range and leaves range mode. The following left
                // mouse-up is flagged to be swallowed so that it is not treated as the end of a
                // peak-range drag.
                if (e.ClickCount >= 2)
                {
                    ResetShowChromatogramRange();
                    EndShowChromatogramRangeMode();
                    suppressNextRangeMouseUp = true;
                    return;
                }

                System.Windows.Point point = e.GetPosition(chartSingle);
                double x;
                double y;
                // The drag starts only when the click point converts to chart values. Capturing
                // the mouse makes the release reach this chart even if it happens outside it.
                if (TryGetShowChromatogramRangePoint(point, out x, out y))
                {
                    showChromatogramRangeStartPoint = point;
                    showChromatogramRangeStartX = x;
                    showChromatogramRangeStartY = y;
                    showChromatogramRangeDragging = true;
                    // The overlay starts at zero width at the click X and widens as the drag
                    // proceeds.
                    UpdateShowChromatogramRangeOverlay(x, x, y);
                    Mouse.Capture(chartSingle);
                }
                return;
            }

            if (e.ChangedButton == MouseButton.Left &&
                CanSelectPeakRange())
            {
                if (0 < chartSingle.ViewXY.PointLineSeries.Count)
                {
                    try
                    {
                        double xValue;
                        var point = e.GetPosition(chartSingle);
                        // The pixel X is converted to an axis value and snapped to the nearest X
                        // of the first point-line series, so band edges always fall on a data
                        // point.
                        axisXSingle.CoordToValue((int)point.X, out xValue, true);
                        var v = chartSingle.ViewXY.PointLineSeries[0].SolveYValueAtXValue(xValue);

                        chartSingle.BeginUpdate();
                        // Both band edges start at the same X. dragChartSingle records whether a
                        // free band was found; when every band is used it stays false, and the
                        // mouse-up does nothing.
                        var nextAreaBand = GetNextAreaBand();
                        if (nextAreaBand != null)
                        {
                            nextAreaBand.Visible = true;
                            nextAreaBand.ValueBegin = v.NearestX;
                            nextAreaBand.ValueEnd = v.NearestX;
                            dragChartSingle = true;
                        }
                        else
                        {
                            dragChartSingle = false;
                        }
                        chartSingle.EndUpdate();
                    }
                    catch
                    {
                        // If the conversion or the band update fails, the band is hidden so no
                        // half-made selection stays on screen.
                        var nextAreaBand = GetNextAreaBand();
                        if (nextAreaBand != null)
                        {
                            nextAreaBand.Visible = false;
                        }
                    }
                }
            }
            else
            {
                if (e.ChangedButton == MouseButton.Right)
                {
                    // A right press marks a drag and records the axis X under the pointer in
                    // dragValue.
                    isDragged = true;
                    System.Windows.Point mousePosition = e.GetPosition(chartSingle);
                    chartSingle.ViewXY.XAxes[0].CoordToValue((int)mousePosition.X, out dragValue, false);
                }
                else if (e.ChangedButton == MouseButton.Middle)
                {
                    // A middle press toggles the cursor. It is added to the view's cursor list
                    // each time it is made visible.
                    if (!cursorSingle0.Visible)
                    {
                        chartSingle.ViewXY.LineSeriesCursors.Add(cursorSingle0);
                        cursorSingle0.Visible = true;
                    }
                    else
                    {
                        cursorSingle0.Visible = false;
                    }
                }
            }
        }

        private void OnMouseUpSingle(object sender, MouseButtonEventArgs e)
        {
            // Swallows the one left release that follows a double-click reset in range mode, then
            // clears the flag.
            if (suppressNextRangeMouseUp && e.ChangedButton == MouseButton.Left)
            {
                suppressNextRangeMouseUp = false;
                e.Handled = true;
                return;
            }

            if (showChromatogramRangeMode && e.ChangedButton == MouseButton.Left)
            {
                e.Handled = true;
                // If the mouse-down could not start a drag, the release is consumed and nothing
                // else happens.
                if (showChromatogramRangeDragging)
                {
                    System.Windows.Point point = e.GetPosition(chartSingle);
                    double dx = point.X - showChromatogramRangeStartPoint.X;
                    double dy = point.Y - showChromatogramRangeStartPoint.Y;
                    double endX;
                    double endY;
                    // The squared distance must be at least 16, meaning a move of at least 4
                    // units. A move of (3, 2) gives 13, so it counts as a click and resets the
                    // range.
                    if (dx * dx + dy * dy >= 16 &&
                        TryGetShowChromatogramRangePoint(point, out endX, out endY))
                    {
                        CompleteShowChromatogramRange(endX, endY);
                    }
                    else
                    {
                        ResetShowChromatogramRange();
                        EndShowChromatogramRangeMode();
                    }
                }
                return;
            }

            if (e.ChangedButton == MouseButton.Left &&
              CanSelectPeakRange())
            {
                // Nothing is applied unless the matching mouse-down started a band.
                if (!dragChartSingle)
                {
                    return;
                }
                if (0 < chartSingle.ViewXY.PointLineSeries.Count)
                {
                    // Tracks whether BeginUpdate ran, so the catch block calls EndUpdate only to
                    // close an update that was actually opened.
                    bool updateBegun = false;
                    try
                    {
                        double xValue;
                        var point = e.GetPosition(chartSingle);
                        axisXSingle.CoordToValue((int)point.X, out xValue, true);
                        var v = chartSingle.ViewXY.PointLineSeries[0].SolveYValueAtXValue(xValue);

                        chartSingle.BeginUpdate();
                        updateBegun = true;
                        var nextAreaBand = GetNextAreaBand();
                        if (nextAreaBand != null)
                        {
                            // Width comes from the band as it stands before this release point is
                            // applied. A squared width below 1e-12, meaning a width under 1e-6,
                            // counts as a click: it clears the peak selection on the selected
                            // compounds and hides every band.
                            double begin = nextAreaBand.ValueBegin;
                            double end = nextAreaBand.ValueEnd;
                            double widthValue = end - begin;

                            if (widthValue * widthValue < 0.000000000001)
                            {
                                ApplySelectedPeakRange(0, 0, true);

                                for (int i = 0; i < areaBandsSingle.Count; i++)
                                {
                                    areaBandsSingle[i].Visible = false;
                                }
                            }
                            else
                            {
                                nextAreaBand.Visible = true;
                                // The end edge snaps to the release X. The edges are swapped if
                                // needed so Begin is never above End; for example, a drag from 8.2
                                // back to 5.1 becomes the band 5.1–8.2.
                                nextAreaBand.ValueEnd = v.NearestX;
                                if (nextAreaBand.ValueEnd < nextAreaBand.ValueBegin)
                                {
                                    double a = nextAreaBand.ValueEnd;
                                    nextAreaBand.ValueEnd = nextAreaBand.ValueBegin;
                                    nextAreaBand.ValueBegin = a;
                                }
                                ApplySelectedPeakRange(nextAreaBand.ValueBegin, nextAreaBand.ValueEnd, false);
                            }
                        }
                        chartSingle.EndUpdate();
                        updateBegun = false;
                        // The refresh runs after EndUpdate, so it sees the finished band and the
                        // updated compound areas.
                        RefreshPeakRangeSelection();
                    }
                    catch
                    {
                        if (updateBegun)
                        {
                            chartSingle.EndUpdate();
                        }
                        var nextAreaBand = GetNextAreaBand();
                        if (nextAreaBand != null)
                        {
                            nextAreaBand.Visible = false;
                        }
                    }
                    // The flag is cleared whether the apply succeeded or failed, so the next
                    // release needs a new mouse-down.
                    dragChartSingle = false;
                }
            }

            if (e.ChangedButton == MouseButton.Right)
            {

                isDragged = false;


            }
            if (e.ChangedButton == MouseButton.Middle)
            {
                // A middle release copies the chart as a bitmap at full size.
                TryCopyChartToClipboard(false, 1);
            }
        }

        /// <summary>
        /// numberComboBox picks both the scale and the mode. Indexes 0–4 (1, 0.7, 0.5, 0.3, 0.1)
        /// only copy the chart to the clipboard. Indexes 5–8 (0.5, 0.3, 0.2, 0.1) also paste it
        /// into Excel. Any other index, including -1, uses scale 1 with a clipboard copy only.
        /// </summary>
        private void copyclip(object sender, RoutedEventArgs e)
        {
            try
            {
                var selection = listbox_copy.SelectedItem;
                float scoleFactor;
                int index = this.numberComboBox.SelectedIndex;
                switch (index)
                {
                    case 0:
                        scoleFactor = 1f;
                        break;
                    case 1:
                        scoleFactor = 0.7f;
                        break;
                    case 2:
                        scoleFactor = 0.5f;
                        break;
                    case 3:
                        scoleFactor = 0.3f;
                        break;
                    case 4:
                        scoleFactor = 0.1f;
                        break;
                    case 5:
                        scoleFactor = 0.5f;
                        break;
                    case 6:
                        scoleFactor = 0.3f;
                        break;
                    case 7:
                        scoleFactor = 0.2f;
                        break;
                    case 8:
                        scoleFactor = 0.1f;
                        break;
                    default:
                        scoleFactor = 1f;
                        break;
                }

                // Bands are made transparent before copying. The finally block restores them on
                // every return path and after errors.
                SetAreaBandsForClipboardCopy();
                if (index < 5)
                {
                    // listbox_copy index 0 copies a resized bitmap; any other selection copies an
                    // EMF, for which the scale is not applied here.
                    if (listbox_copy.SelectedIndex == 0)
                    {
                        if (!TryCopyChartToClipboard(false, scoleFactor))
                        {
                            return;
                        }
                    }
                    else
                    {
                        if (!TryCopyChartToClipboard(true, scoleFactor))
                        {
                            return;
                        }
                    }
                }
                else
                {
                    // The comment is left empty when no compound is selected, and becomes "none"
                    // if reading it throws.
                    string _comment = "";
                    try
                    {
                        if (UIManager.Instance.CurrentSelectedCompounds.Count != 0)
                        {
                            _comment = UIManager.Instance.CurrentDisplayedCompound.Comment.ToString();
                        }
                    }
                    catch
                    {
                        _comment = "none";
                    }


                    if (listbox_copy.SelectedIndex == 0)
                    {
                        if (!TryCopyChartToClipboard(false, scoleFactor))
                        {
                            return;
                        }
                    }
                    else
                    {
                        if (!TryCopyChartToClipboard(true, scoleFactor))
                        {
                            return;
                        }
                    }


                    Microsoft.Office.Interop.Excel.Application excelApp = null;
                    // With no Excel running, the user is asked whether to start a new visible
                    // instance. Otherwise the running instance is used, and if it cannot be
                    // reached the copy stops.
                    if (!CheckIfExcelIsRunning())
                    {
                        // 如果没有运行Excel, 询问用户是否想要启动Excel
                        if (MessageBox.Show("Do you want to start Excel?", "Confirm",
                            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            Type excelType = Type.GetTypeFromCLSID(new Guid("00024500-0000-0000-C000-000000000046"));  // CLSID for Excel
                            excelApp = (Microsoft.Office.Interop.Excel.Application)Activator.CreateInstance(excelType);
                            excelApp.Visible = true;
                            MessageBox.Show("A new Excel instance was created.");
                        }
                        else
                        {
                            MessageBox.Show("Starting Excel was canceled.");
                            return; // 如果用户不想启动Excel, 那么直接返回
                        }
                    }
                    else
                    {
                        try
                        {
                            excelApp = (Microsoft.Office.Interop.Excel.Application)Marshal.GetActiveObject("Excel.Application");
                        }
                        catch (Exception exx)
                        {
                            MessageBox.Show("Could not get the existing Excel instance: " + exx.Message);
                            return; // 如果无法连接到Excel实例, 那么直接返回
                        }
                    }

                    try
                    {
                        // Makes sure Excel has at least one workbook before the active one is
                        // read.
                        if (excelApp.Workbooks.Count > 0)
                        {
                            Microsoft.Office.Interop.Excel.Workbook workbook = excelApp.Workbooks[1] as Microsoft.Office.Interop.Excel.Workbook;
                        }
                        else
                        {
                            excelApp.Workbooks.Add(Type.Missing); // 添加一个新工作簿
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show("An error occurred: " + ex.Message);
                        return;
                    }

                    if (excelApp == null)
                    {
                        MessageBox.Show("Could not get Excel.", "Copy to Clip", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return;
                    }

                    Microsoft.Office.Interop.Excel.Workbook book = excelApp.ActiveWorkbook as Microsoft.Office.Interop.Excel.Workbook;
                    if (book == null)
                    {
                        book = excelApp.Workbooks.Add(Type.Missing);
                    }

                    Worksheet activeSheet;
                    activeSheet = book.ActiveSheet as Worksheet;
                    if (activeSheet == null)
                    {
                        MessageBox.Show("Could not get the active Excel sheet.", "Copy to Clip", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return;
                    }


                    // Finds the first free four-row block. Column A is checked at rows 4, 8, 12
                    // and so on (up to 200 blocks), and these are the rows where "RT:" is written.
                    // For example, if A4 and A8 are filled and A12 is empty, m = 2: the picture
                    // goes to C11 and the text to rows 11–14.
                    int m = 0;
                    for (int i = 0; i < 200; i++)
                    {
                        Range a = (Range)activeSheet.Cells[4 * i + 4, 1];

                        if (a.Value2 == null)
                        {
                            break;
                        }
                        else
                        {
                            if (a.Value2.ToString() == string.Empty)
                            {
                                break;
                            }
                        }

                        m = m + 1;
                    }

                    // Selecting the cell makes the paste land at that position.
                    Range rngCell = activeSheet.Cells[m * 4 + 3, 3];
                    rngCell.Select();



                    // The shape count before pasting lets the new picture be found as the last
                    // shape, and only if the count grew.
                    int shapeCountBefore = activeSheet.Shapes.Count;
                    bool pasteSucceeded = false;
                    try
                    {
                        activeSheet.Paste(Type.Missing, Type.Missing);
                        pasteSucceeded = true;
                    }
                    catch (Exception pasteEx)
                    {
                        MessageBox.Show("Failed to paste into Excel: " + pasteEx.Message,
                            "Copy to Clip", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                    Microsoft.Office.Interop.Excel.Shapes shapes = activeSheet.Shapes;
                    Microsoft.Office.Interop.Excel.Shape pastedShape = null;
                    if (pasteSucceeded && shapes != null && shapes.Count > shapeCountBefore)
                    {
                        pastedShape = shapes.Item(shapes.Count);
                    }

                    if (pastedShape != null && ClipboardContainsEnhancedMetafileSafe())  // EMF可以缩放, bitmap有显示限制, 无法缩小, 故这里只用来缩放EMF的图形
                    {
                        // The aspect lock is released and both sides are multiplied by the same
                        // factor, so proportions are kept; for example, 0.3 turns 600×400 into
                        // 180×120.
                        pastedShape.LockAspectRatio = Microsoft.Office.Core.MsoTriState.msoFalse;
                        pastedShape.Width = pastedShape.Width * scoleFactor;
                        pastedShape.Height = pastedShape.Height * scoleFactor;
                    }

                    // Writes the comment and the formatted RT, height and baseline beside the
                    // picture. Any error here is ignored, so the picture stays even if the values
                    // cannot be written.
                    try
                    {
                        ((Range)activeSheet.Cells[m * 4 + 3, 1]).Value2 = _comment;
                        ((Range)activeSheet.Cells[m * 4 + 4, 2]).Value2 = AppConfig.FormatDisplayNumber(UIManager.Instance.CurrentDisplayedCompound.RT, "rt", false);
                        ((Range)activeSheet.Cells[m * 4 + 5, 2]).Value2 = AppConfig.FormatDisplayNumber(UIManager.Instance.CurrentDisplayedCompound.Maxvalue, "height", true);
                        ((Range)activeSheet.Cells[m * 4 + 6, 2]).Value2 = AppConfig.FormatDisplayNumber(UIManager.Instance.CurrentDisplayedCompound.Baseline, "baseline", false);
                        ((Range)activeSheet.Cells[m * 4 + 3, 2]).Value2 = UIManager.Instance.CurrentDisplayedCompound.Comment2.ToString();
                        ((Range)activeSheet.Cells[m * 4 + 4, 1]).Value2 = "RT:";
                        ((Range)activeSheet.Cells[m * 4 + 5, 1]).Value2 = "Intensity:";
                        ((Range)activeSheet.Cells[m * 4 + 6, 1]).Value2 = "baseline:";
                    }
                    catch
                    {

                    }

                }
                return;


            }
            catch (Exception ex)
            {
                // Reports any other failure in the copy path.
                MessageBox.Show("Copy to Clip failed: " + ex.Message, "Copy to Clip", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            finally
            {
                RestoreAreaBandsAfterClipboardCopy();
            }
        }

        /// <summary>
        /// Reports whether Excel is running by trying to get its active instance.
        /// </summary>
        private bool CheckIfExcelIsRunning()
        {
            try
            {
                Microsoft.Office.Interop.Excel.Application excelApp = (Microsoft.Office.Interop.Excel.Application)Marshal.GetActiveObject("Excel.Application");
                return true;
            }
            catch (COMException ex)
            {
                // Only this one COM error code means "not running". Any other COM error is
                // rethrown to the caller.
                if (ex.ErrorCode == unchecked((int)0x800401E3))
                {
                    return false;
                }
                throw;
            }
        }

        /// <summary>
        /// Returns the worksheet whose name matches exactly, using an ordinal comparison. If none
        /// matches, it adds a new sheet and gives it that name.
        /// </summary>
        private Worksheet GetOrCreateSheet(Microsoft.Office.Interop.Excel.Workbook workbook, string sheetName)
        {
            Worksheet sheet = null;
            foreach (Worksheet existingSheet in workbook.Worksheets)
            {
                if (existingSheet.Name == sheetName)
                {
                    sheet = existingSheet;
                    break;
                }
            }

            if (sheet == null)
            {
                sheet = (Worksheet)workbook.Worksheets.Add();
                sheet.Name = sheetName;
            }

            return sheet;
        }

        /// <summary>
        /// Sets each band's fill and border to fully transparent colours, so the bands stay out of
        /// the copied image. Null entries are skipped.
        /// </summary>
        private void SetAreaBandsForClipboardCopy()
        {
            if (areaBandsSingle == null)
            {
                return;
            }

            foreach (var area in areaBandsSingle)
            {
                if (area != null)
                {
                    area.Fill.Color = Color.FromArgb(0, 0, 0, 0);
                    area.Fill.GradientFill = GradientFill.Solid;
                    area.BorderColor = Color.FromArgb(0, 0, 0, 0);
                }
            }
        }

        /// <summary>
        /// Restores each band to a semi-transparent white fill with a linear gradient.
        /// </summary>
        private void RestoreAreaBandsAfterClipboardCopy()
        {
            if (areaBandsSingle == null)
            {
                return;
            }

            foreach (var area in areaBandsSingle)
            {
                if (area != null)
                {
                    area.Fill.Color = Color.FromArgb(100, 255, 255, 255);
                    area.Fill.GradientFill = GradientFill.Linear;
                }
            }
        }

        /// <summary>
        /// Tries the copy up to three times, pausing 80 ms after each failure. In the bitmap path a
        /// failed resize is turned into an exception so that it is retried too. After three
        /// failures the last error message is shown and false is returned.
        /// </summary>
        private bool TryCopyChartToClipboard(bool asEmf, double scaleFactor)
        {
            if (chartSingle == null)
            {
                MessageBox.Show("There is no chromatogram to copy.", "Copy to Clip", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }

            const int maxAttempts = 3;
            Exception lastError = null;
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                try
                {
                    if (asEmf)
                    {
                        chartSingle.CopyToClipboardAsEmf();
                    }
                    else
                    {
                        chartSingle.CopyToClipboard();
                        string resizeError;
                        if (!TryResizeClipboardImage(scaleFactor, out resizeError))
                        {
                            throw new InvalidOperationException(resizeError ?? "Failed to resize the clipboard image.");
                        }
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    Thread.Sleep(80);
                }
            }

            string message = lastError == null ? "Unknown error" : lastError.Message;
            MessageBox.Show("Failed to copy to the clipboard. If another application is using the clipboard, wait a moment and try again.\n\n" + message,
                "Copy to Clip", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            return false;
        }

        /// <summary>
        /// Any exception while checking the clipboard gives false, so the caller simply skips
        /// scaling.
        /// </summary>
        private static bool ClipboardContainsEnhancedMetafileSafe()
        {
            try
            {
                return System.Windows.Clipboard.ContainsData(System.Windows.DataFormats.EnhancedMetafile);
            }
            catch
            {
                return false;
            }
        }
    }
}
