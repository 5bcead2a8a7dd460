/*
 * Handles the compound list and the single-chromatogram chart in the main window. It covers
 * clipboard image scaling, column-header sorting, hover cursor, range drag and panning on the
 * chart, and keyboard and button commands that recolor, stack, align or un-align the selected
 * compounds, plus keyboard moves between transition groups. Every compound command works on
 * UIManager.Instance.CurrentSelectedCompounds, then refreshes through UpdateChartSingle and
 * UpdateCompoundListParam, and most also call QueueSelectedSheetSynchronization. Alignment adds
 * item.Alignment to TimeFrom, TimeTo, RT_From, RT_To and the areas, and undo subtracts the same
 * amount and resets it to 0. A nonzero Alignment therefore marks a compound that is currently
 * shifted.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Views.ViewXY;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window, IStyleConnector
    {
        #region リサイズ

        #region スケールに対して必要な処理

        /// <summary>
        /// Wraps TryResizeClipboardImage for UI use: success is silent, and failure shows a warning
        /// box with the reason.
        /// </summary>
        private void ResizeClipboardImage(double scaleFactor)
        {
            string errorMessage;
            if (!TryResizeClipboardImage(scaleFactor, out errorMessage))
            {
                // Falls back to generic text if the failing path left no message.
                MessageBox.Show(errorMessage ?? "Failed to resize the clipboard image.", "Copy to Clip", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Replaces the clipboard image with a copy scaled equally on both axes. For example, a
        /// factor of 0.5 turns an 800×600 image into 400×300. It returns true without touching the
        /// clipboard when the factor is effectively 1. It returns false with a message when there
        /// is no image or any clipboard or bitmap call throws.
        /// </summary>
        private bool TryResizeClipboardImage(double scaleFactor, out string errorMessage)
        {
            errorMessage = null;

            // A zero or negative factor is treated as 1, so it ends up in the no-op branch below.
            if (scaleFactor <= 0)
            {
                scaleFactor = 1;
            }

            // Compares with a tolerance rather than equality so that factors computed in floating
            // point, such as 0.9999999, still count as unscaled.
            if (Math.Abs(scaleFactor - 1.0) < 0.0001)
            {
                return true;
            }

            // Clipboard access can throw. Every exception here is turned into the returned error
            // message instead of escaping to the caller.
            try
            {
                if (!Clipboard.ContainsImage())
                {
                    errorMessage = "There is no image on the clipboard.";
                    return false;
                }

                BitmapSource image = Clipboard.GetImage();
                if (image == null)
                {
                    errorMessage = "Could not get the clipboard image.";
                    return false;
                }

                TransformedBitmap resized = new TransformedBitmap(image, new ScaleTransform(scaleFactor, scaleFactor));
                // Freezing makes the scaled bitmap immutable before it is placed on the clipboard.
                if (resized.CanFreeze)
                {
                    resized.Freeze();
                }

                Clipboard.SetImage(resized);
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        #endregion

        #endregion

        /// <summary>
        /// Clicks bubble up from anywhere in the list, so only clicks that started on a column
        /// header select all samples.
        /// </summary>
        private void listHeader_Click(object sender, RoutedEventArgs routedEventArgs)
        {
            if (!(routedEventArgs.OriginalSource is GridViewColumnHeader))
            {
                return;
            }

            UIManager.Instance.SampleView.SelectAllSamples();
        }

        /// <summary>
        /// Sorts the compound list by the property named in the clicked header's Tag, toggling
        /// direction on each click. Headers with an empty or missing Tag do nothing.
        /// </summary>
        private void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            var col = (GridViewColumnHeader)sender;
            string field = col.Tag == null ? "" : col.Tag.ToString();
            if (string.IsNullOrWhiteSpace(field))
            {
                return;
            }

            // With zero or one item there is nothing to reorder, so the existing sort state is
            // left untouched.
            if (listViewCompound.Items.Count > 1)
            {
                ListSortDirection dir;
                // The Q1 column sorts on three keys, so its current direction is found by
                // searching for the Q1SortValue entry rather than reading index 0.
                if (field == "Q1")
                {
                    SortDescription? q1Sort = null;
                    foreach (var desc in listViewCompound.Items.SortDescriptions)
                    {
                        if (desc.PropertyName == "Q1SortValue")
                        {
                            q1Sort = desc;
                            break;
                        }
                    }

                    // With no Q1 sort present or an ascending one, the new direction is
                    // Descending. Only an existing Descending sort flips to Ascending.
                    dir = q1Sort.HasValue && q1Sort.Value.Direction == ListSortDirection.Descending
                        ? ListSortDirection.Ascending
                        : ListSortDirection.Descending;
                    listViewCompound.Items.SortDescriptions.Clear();
                }
                else
                {
                    // For other columns the direction is read from the first sort description,
                    // whatever column it belongs to. After a Q1 sort that entry is Q1SortGroup
                    // (always Ascending), so the next click on another column sorts Descending.
                    if (listViewCompound.Items.SortDescriptions.Count == 0)
                    {
                        dir = ListSortDirection.Descending;
                    }
                    else
                    {
                        if (listViewCompound.Items.SortDescriptions[0].Direction == ListSortDirection.Ascending)
                        {
                            dir = ListSortDirection.Descending;
                        }
                        else
                        {
                            dir = ListSortDirection.Ascending;
                        }

                        listViewCompound.Items.SortDescriptions.Clear();
                    }
                }

                if (field == "Q1")
                {
                    // Group order stays fixed ascending, values sort within each group in the
                    // toggled direction, and Index breaks ties so equal values keep their list
                    // order.
                    listViewCompound.Items.SortDescriptions.Add(new SortDescription("Q1SortGroup", ListSortDirection.Ascending));
                    listViewCompound.Items.SortDescriptions.Add(new SortDescription("Q1SortValue", dir));
                    listViewCompound.Items.SortDescriptions.Add(new SortDescription("Index", ListSortDirection.Ascending));
                }
                else
                {
                    listViewCompound.Items.SortDescriptions.Add(new SortDescription(field, dir));
                }
            }
        }

        /// <summary>
        /// Runs on every pointer move over the single chart. In order it handles range-overlay
        /// dragging (which returns early), the hover cursor with optional peak-band extension, and
        /// panning while isDragged is set.
        /// </summary>
        private void OnMouseMoveSingle(object sender, MouseEventArgs e)
        {
            // Releasing the left button outside a mouse-up event still ends any pending overlay
            // peak-range selection.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                CancelOverlayPeakRangeSelection();
            }

            // While the range overlay is being dragged, it spans from the start X to the current
            // X. Its height uses the larger of the start and current Y values. Cursor and panning
            // updates are skipped.
            if (showChromatogramRangeMode && showChromatogramRangeDragging)
            {
                Point currentPoint = e.GetPosition(chartSingle);
                if (TryGetShowChromatogramRangePoint(currentPoint, out double currentX, out double currentY))
                {
                    UpdateShowChromatogramRangeOverlay(showChromatogramRangeStartX, currentX, Math.Max(showChromatogramRangeStartY, currentY));
                }

                return;
            }

            // Maps the pointer's pixel X to an axis value, then asks the first point-line series
            // for the nearest sample X so the cursor lands on a data point.
            if (dragChartMoveSingle == false && chartSingle.ViewXY.PointLineSeries.Count > 0)
            {
                double pValue;
                var p = e.GetPosition(chartSingle);

                axisXSingle.CoordToValue((int)p.X, out pValue, true);
                var lineSeries = chartSingle.ViewXY.PointLineSeries[0];
                var solve = lineSeries.SolveYValueAtXValue(pValue);

                chartSingle.BeginUpdate();
                // Cursor updates are batched between BeginUpdate and EndUpdate. If looking up or
                // moving cursor index 1 throws, that cursor is hidden instead, and EndUpdate still
                // runs in finally.
                try
                {
                    LineSeriesCursor lineSeriesCursor = this.chartSingle.ViewXY.LineSeriesCursors[1];
                    lineSeriesCursor.Visible = true;
                    lineSeriesCursor.SnapToPoints = true;
                    lineSeriesCursor.ValueAtXAxis = solve.NearestX;
                }
                catch
                {
                    chartSingle.ViewXY.LineSeriesCursors[1].Visible = false;
                }
                finally
                {
                    chartSingle.EndUpdate();
                }


                Console.WriteLine(dragChartSingle.ToString() ?? "");

                //ドラッグのときのみ領域指定
                if (e.LeftButton == MouseButtonState.Pressed && CanSelectPeakRange()
                    && chartSingle.ViewXY.PointLineSeries.Count > 0)
                {
                    // With the left button held, and only while dragChartSingle is set and
                    // peak-range selection is allowed, the end of the next area band follows the
                    // nearest data X. Exceptions here are swallowed.
                    try
                    {
                        chartSingle.BeginUpdate();
                        if (dragChartSingle)
                        {
                            var area = GetNextAreaBand();
                            if (area != null)
                            {
                                area.Visible = true;
                                area.ValueEnd = solve.NearestX;
                            }
                        }

                        chartSingle.EndUpdate();
                    }
                    catch
                    {
                    }
                }
            }
            // Pans so the axis value grabbed at drag start (dragValue) stays under the pointer.
            // For example, dragValue 5 with the pointer now mapping to 4 gives moveto 1, so a 0–10
            // range becomes 1–11 and 5 is back under the pointer.
            if (isDragged)
            {
                double Xtemp;

                var Xcoord = e.GetPosition(chartSingle);
                chartSingle.ViewXY.XAxes[0].CoordToValue((int)Xcoord.X, out Xtemp);
                var moveto = dragValue - Xtemp;
                chartSingle.ViewXY.XAxes[0].SetRange(chartSingle.ViewXY.XAxes[0].Minimum + moveto, chartSingle.ViewXY.XAxes[0].Maximum + moveto);
            }
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {

        }

        private void ChkSelectAll_Checked(object sender, RoutedEventArgs e)
        {
            //チェックがつけられたときに全選択状態とする
            UIManager.Instance.SampleView.SelectAllSamples();
        }

        private void ChkSelectAll_Unchecked(object sender, RoutedEventArgs e)
        {
            //チェックが外されたときに全非選択とする
            UIManager.Instance.SampleView.ClearSampleSelection();
        }


        /// <summary>
        /// Keyboard commands for the selected compounds. Color letters set a chromatogram color, X
        /// clears stacking, Z undoes alignment, S toggles stacking, A aligns, and Shift+Q removes
        /// the last peak area. Unlisted keys return before any refresh, and nothing runs while a
        /// text field has focus or lisencefile is false.
        /// </summary>
        public void CompoudView_KeyDown(object sender, KeyEventArgs e)
        {
            if (IsTextInputControlFocused())
            {
                return;
            }

            if (!lisencefile) return;
            string color = "";

            switch (e.Key)
            {
                case Key.B:
                    color = "Blue";
                    break;
                case Key.O:
                    color = "Orange";
                    break;
                // Clears every vertical offset and the stack flag. Only the chart and list refresh
                // below follow; no sheet synchronization is queued.
                case Key.X:
                    if (UIManager.Instance.CurrentSelectedCompounds != null)
                        foreach (var item in UIManager.Instance.CurrentSelectedCompounds)
                        {
                            if (item.Y_Alignment != 0)
                                item.Y_Alignment = 0;
                        }
                    stack_graph = false;
                    break;
                // Same undo as Button_Click_Cancel: subtracts each compound's Alignment from its
                // time fields and areas, then zeroes it.
                case Key.Z:
                    if (UIManager.Instance.CurrentSelectedCompounds != null)
                        foreach (var item in UIManager.Instance.CurrentSelectedCompounds)
                        {
                            if (item.Alignment != 0)
                            {
                                item.TimeFrom = item.TimeFrom - item.Alignment;
                                item.TimeTo = item.TimeTo - item.Alignment;
                                item.RT = item.RT - item.Alignment;
                                item.RT_From = item.RT_From - item.Alignment;
                                item.RT_To = item.RT_To - item.Alignment;
                                item.ShiftAreas(-item.Alignment);
                                item.Alignment = 0;
                            }
                        }
                    QueueSelectedSheetSynchronization();
                    break;
                case Key.S:
                    // S toggles stacking. When stacked, all offsets are cleared. Otherwise each
                    // selected compound is raised by 10000 times its position: the first gets 0,
                    // the second 10000 and the third 20000.
                    if (stack_graph)
                    {
                        if (UIManager.Instance.CurrentSelectedCompounds != null)
                            foreach (var item in UIManager.Instance.CurrentSelectedCompounds)
                            {
                                if (item.Y_Alignment != 0)
                                    item.Y_Alignment = 0;
                            }
                        stack_graph = false;
                    }
                    else
                    {
                        int i = 0;
                        // With no selection, this exits the switch with stack_graph still false,
                        // but the refresh below still runs.
                        if (UIManager.Instance.CurrentSelectedCompounds == null)
                            break;

                        double Y_Align = 0;
                        foreach (var item in UIManager.Instance.CurrentSelectedCompounds)
                        {
                            Y_Align = 10000 * i;
                            item.Y_Alignment = Y_Align;
                            i++;
                        }
                        stack_graph = true;
                    }
                    break;
                case Key.W:
                    color = "White";
                    break;
                case Key.P:
                    color = "Purple";
                    break;
                case Key.G:
                    color = "Green";
                    break;
                case Key.R:
                    color = "Red";
                    break;
                case Key.Y:
                    color = "Yellow";
                    break;
                case Key.A:
                    {
                        int alignedCount = ApplyAlignmentToSelectedCompounds();
                        ShowCopilotAlignmentChanged(alignedCount);
                    }
                    break;
                // Q without Shift does nothing here and falls through to the common refresh.
                case Key.Q:
                    if (((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                        && UIManager.Instance.CurrentSelectedCompounds != null)
                {
                    foreach (var item in UIManager.Instance.CurrentSelectedCompounds)
                    {
                        if (item.Areas != null && item.Areas.Count > 0)
                        {
                            // A single area is cleared through ClearPeakSelection with the
                            // compound's threshold and area setting. With several areas, only the
                            // last one is dropped and the summary is recomputed, with
                            // BeginDeferredJudgementChange called before the removal.
                            if (item.Areas.Count == 1)
                            {
                                item.ClearPeakSelection(item.Intensity_threshold, item.Area_value);
                            }
                            else
                            {
                                item.BeginDeferredJudgementChange();
                                item.Areas.RemoveAt(item.Areas.Count - 1);
                                item.ApplyAreasToSummary();
                            }
                        }
                    }

                    QueueSelectedSheetSynchronization();
                }
                break;
                default:
                    return;
            }

            // Common tail for every handled key. Only color keys leave color non-empty, so only
            // they recolor, count, advise and queue sync. All handled keys redraw the chart and
            // list.
            int changedCount = 0;
            if (UIManager.Instance.CurrentSelectedCompounds != null)
            {
                foreach (var item in UIManager.Instance.CurrentSelectedCompounds)
                {
                    if (UIManager.Instance.CurrentSelectedCompounds != null && color != "")
                    {
                        item.Chromato_color = color;
                        changedCount++;
                    }
                }
            }
            UIManager.Instance.UpdateChartSingle();
            UIManager.Instance.UpdateCompoundListParam();
            if (!string.IsNullOrEmpty(color))
            {
                ShowCopilotChromatogramColorChanged(color, changedCount);
                QueueSelectedSheetSynchronization();
            }

        }

        /// <summary>
        /// Walks up the visual tree from the keyboard-focused element. It returns true if focus is
        /// inside a TextBox, PasswordBox or ComboBox, so letters typed there are not taken as chart
        /// shortcuts.
        /// </summary>
        private static bool IsTextInputControlFocused()
        {
            DependencyObject current = Keyboard.FocusedElement as DependencyObject;
            while (current != null)
            {
                if (current is TextBox || current is PasswordBox || current is ComboBox)
                {
                    return true;
                }

                current = VisualTreeHelper.GetParent(current);
            }

            return false;
        }

        /// <summary>
        /// Rejects input text that contains no digit or dot. For single keystrokes this means only
        /// digits and '.' reach the box.
        /// </summary>
        private void textBoxPrice_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !new Regex(@"[0-9.]").IsMatch(e.Text);
        }
        /// <summary>
        /// Paste is swallowed so pasted text cannot bypass the keystroke filter above.
        /// </summary>
        private void textBoxPrice_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Command == ApplicationCommands.Paste) { e.Handled = true; }
        }

        /// <summary>
        /// Each color button follows the same sequence as its matching letter key: set the color on
        /// the selection, redraw the chart and list, then show the color advice with the number of
        /// compounds changed.
        /// </summary>
        private void Button_Click_Red(object sender, RoutedEventArgs e)
        {
            int changedCount = SetSelectedChromatogramColor("Red");

            UIManager.Instance.UpdateChartSingle();
            UIManager.Instance.UpdateCompoundListParam();
            ShowCopilotChromatogramColorChanged("Red", changedCount);
        }

        private void Button_Click_White(object sender, RoutedEventArgs e)
        {
            int changedCount = SetSelectedChromatogramColor("White");

            UIManager.Instance.UpdateChartSingle();
            UIManager.Instance.UpdateCompoundListParam();
            ShowCopilotChromatogramColorChanged("White", changedCount);
        }

        private void Button_Click_Green(object sender, RoutedEventArgs e)
        {
            int changedCount = SetSelectedChromatogramColor("Green");

            UIManager.Instance.UpdateChartSingle();
            UIManager.Instance.UpdateCompoundListParam();
            ShowCopilotChromatogramColorChanged("Green", changedCount);
        }

        private void Button_Click_Blue(object sender, RoutedEventArgs e)
        {
            int changedCount = SetSelectedChromatogramColor("Blue");

            UIManager.Instance.UpdateChartSingle();
            UIManager.Instance.UpdateCompoundListParam();
            ShowCopilotChromatogramColorChanged("Blue", changedCount);
        }

        private void Button_Click_Purple(object sender, RoutedEventArgs e)
        {
            int changedCount = SetSelectedChromatogramColor("Purple");

            UIManager.Instance.UpdateChartSingle();
            UIManager.Instance.UpdateCompoundListParam();
            ShowCopilotChromatogramColorChanged("Purple", changedCount);
        }

        private void Button_Click_Yellow(object sender, RoutedEventArgs e)
        {
            int changedCount = SetSelectedChromatogramColor("Yellow");

            UIManager.Instance.UpdateChartSingle();
            UIManager.Instance.UpdateCompoundListParam();
            ShowCopilotChromatogramColorChanged("Yellow", changedCount);
        }

        private void Button_Click_Orange(object sender, RoutedEventArgs e)
        {
            int changedCount = SetSelectedChromatogramColor("Orange");

            UIManager.Instance.UpdateChartSingle();
            UIManager.Instance.UpdateCompoundListParam();
            ShowCopilotChromatogramColorChanged("Orange", changedCount);
        }

        /// <summary>
        /// Sets the color on every non-null selected compound and returns how many were set. It
        /// returns 0 for a null selection, and queues sheet sync only when at least one compound
        /// changed.
        /// </summary>
        private int SetSelectedChromatogramColor(string colorName)
        {
            int changedCount = 0;

            if (UIManager.Instance.CurrentSelectedCompounds != null)
            {
                foreach (var item in UIManager.Instance.CurrentSelectedCompounds)
                {
                    if (item != null)
                    {
                        item.Chromato_color = colorName;
                        changedCount++;
                    }
                }
            }

            if (changedCount > 0)
            {
                QueueSelectedSheetSynchronization();
            }

            return changedCount;
        }

        /// <summary>
        /// Builds the advice from a message key and a template. The {color} and {count}
        /// placeholders are filled from name/value pairs, with the count formatted in the invariant
        /// culture.
        /// </summary>
        private void ShowCopilotChromatogramColorChanged(string colorName, int changedCount)
        {
            ShowCopilotAdviceMessage(
                "chromatogram_color_changed",
                "クロマトグラムの色を「{color}」に変更しました。\\n対象クロマトグラム数: {count}",
                "color", colorName,
                "count", changedCount.ToString(CultureInfo.InvariantCulture));
        }

        private void ShowCopilotAlignmentChanged(int alignedCount)
        {
            ShowCopilotAdviceMessage(
                "chromatogram_alignment_changed",
                "アライメントを実行しました。\\nアライメントしたクロマトグラム数: {count}",
                "count", alignedCount.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Same alignment as the A key. The chart and list are redrawn even when no compound was
        /// aligned.
        /// </summary>
        private void Button_Click_Alignment(object sender, RoutedEventArgs e)
        {
            int alignedCount = ApplyAlignmentToSelectedCompounds();

            UIManager.Instance.UpdateChartSingle();
            UIManager.Instance.UpdateCompoundListParam();
            ShowCopilotAlignmentChanged(alignedCount);
        }

        /// <summary>
        /// The reference RT is the RT of the first selected compound that passes
        /// CanUseForAlignment. Each later eligible compound with Alignment 0 is shifted by refRT −
        /// RT. For example, with reference 5.0 and an item at RT 5.3, Alignment becomes −0.3,
        /// TimeFrom 5.1 becomes 4.8 and RT becomes 5.0. Compounds already shifted are skipped, so
        /// repeating the command does not stack shifts.
        /// </summary>
        private int ApplyAlignmentToSelectedCompounds()
        {
            if (UIManager.Instance.CurrentSelectedCompounds == null)
            {
                return 0;
            }

            double refRT = 0;
            int alignedCount = 0;
            foreach (var item in UIManager.Instance.CurrentSelectedCompounds)
            {
                if (CanUseForAlignment(item))
                {
                    // CanUseForAlignment rejects RT 0, so the first eligible compound always sets
                    // the reference here.
                    if (refRT == 0)
                        refRT = item.RT;

                    // The reference compound itself passes this test with a zero shift, so it is
                    // included in the returned count. A negative reference RT blocks every shift.
                    if (item.Alignment == 0 && refRT > 0 && item.RT != 0)
                    {
                        item.Alignment = refRT - item.RT;
                        item.TimeFrom = item.TimeFrom + item.Alignment;
                        item.TimeTo = item.TimeTo + item.Alignment;
                        item.RT_From = item.RT_From + item.Alignment;
                        item.RT_To = item.RT_To + item.Alignment;
                        item.ShiftAreas(item.Alignment);
                        item.RT = refRT;
                        alignedCount++;
                    }
                }
            }

            if (alignedCount > 0)
            {
                QueueSelectedSheetSynchronization();
            }

            return alignedCount;
        }

        /// <summary>
        /// Decides whether a compound may join alignment. It needs to be non-null with a nonzero
        /// RT. A threshold that is non-positive or unparsable accepts the compound without looking
        /// at its data. Otherwise the intensity in its peak window, measured against a computed
        /// baseline, must pass PassesAlignmentIntensityThreshold.
        /// </summary>
        private static bool CanUseForAlignment(CompoundData compound)
        {
            if (compound == null || compound.RT == 0)
            {
                return false;
            }

            double In_Threshold;
            // Parses the threshold in the invariant culture first and falls back to the current
            // culture, so both "1.5" and a locale form such as "1,5" are accepted.
            if (!double.TryParse(compound.Intensity_threshold, NumberStyles.Float, CultureInfo.InvariantCulture, out In_Threshold))
            {
                // The fallback's result is not checked: if both parses fail the value is 0, which
                // accepts the compound below.
                double.TryParse(compound.Intensity_threshold, NumberStyles.Float, CultureInfo.CurrentCulture, out In_Threshold);
            }
            if (In_Threshold <= 0)
            {
                return true;
            }

            if (compound.SeriesPoints == null || compound.SeriesPoints.Length == 0)
            {
                return false;
            }

            double startX = compound.TimeFrom;
            double endX = compound.TimeTo;
            // A reversed window such as 8–6 is swapped to 6–8 so the baseline and threshold checks
            // always get start ≤ end.
            if (endX < startX)
            {
                double temp = startX;
                startX = endX;
                endX = temp;
            }

            // After the swap this only catches a zero-width window, which is widened to the full
            // extent of the series points.
            if (endX <= startX)
            {
                startX = compound.SeriesPoints[0].X;
                endX = compound.SeriesPoints[compound.SeriesPoints.Length - 1].X;
            }

            double baseline = compound.CalculateBaseline(startX, endX, compound.Area_value);
            return compound.PassesAlignmentIntensityThreshold(startX, endX, In_Threshold, baseline);
        }

        /// <summary>
        /// Undoes alignment on every selected compound with a nonzero Alignment. RT is shifted back
        /// together with the window and areas, and Alignment is zeroed so the compound can be
        /// aligned again. Refresh and sheet sync run even when nothing was shifted.
        /// </summary>
        private void Button_Click_Cancel(object sender, RoutedEventArgs e)
        {
            if (UIManager.Instance.CurrentSelectedCompounds != null)
            {
                foreach (var item in UIManager.Instance.CurrentSelectedCompounds)
                {
                    if (item.Alignment != 0)
                    {
                        item.TimeFrom = item.TimeFrom - item.Alignment;
                        item.TimeTo = item.TimeTo - item.Alignment;
                        item.RT = item.RT - item.Alignment;
                        item.RT_From = item.RT_From - item.Alignment;
                        item.RT_To = item.RT_To - item.Alignment;
                        item.ShiftAreas(-item.Alignment);
                        item.Alignment = 0;
                    }
                }

            }

            UIManager.Instance.UpdateChartSingle();
            UIManager.Instance.UpdateCompoundListParam();
            QueueSelectedSheetSynchronization();
        }

        private void Button_Click_color(object sender, RoutedEventArgs e)
        {
            SwitchScenarioChartStyle();
        }

        /// <summary>
        /// Only requests for the whole group header are intercepted, meaning an empty TargetRect
        /// from the header, the expander or its toggle button. Those scroll vertically only.
        /// Requests with an explicit rectangle keep the default handling.
        /// </summary>
        private void CompoundGroupExpander_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            Expander groupExpander = sender as Expander;
            if (groupExpander == null || !e.TargetRect.IsEmpty)
            {
                return;
            }

            ToggleButton targetToggle = e.TargetObject as ToggleButton;
            if (e.TargetObject == groupExpander.Header ||
                e.TargetObject == groupExpander ||
                (targetToggle != null && targetToggle.TemplatedParent == groupExpander))
            {
                e.Handled = true;
                BringCompoundElementIntoViewVertically(groupExpander.Header as FrameworkElement ?? groupExpander);
            }
        }

        /// <summary>
        /// Same interception for a row asking to show itself as a whole. Requests from a row's
        /// children or with a rectangle are left alone.
        /// </summary>
        private void CompoundRow_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            ListViewItem rowItem = sender as ListViewItem;
            if (rowItem == null || e.TargetObject != rowItem || !e.TargetRect.IsEmpty)
            {
                return;
            }

            e.Handled = true;
            BringCompoundElementIntoViewVertically(rowItem);
        }

        /// <summary>
        /// Brings the element into view in the compound list, then restores the list's horizontal scroll offset.
        /// </summary>
        private void BringCompoundElementIntoViewVertically(FrameworkElement target, double? horizontalOffset = null)
        {
            if (target == null)
            {
                return;
            }

            ScrollViewer scrollViewer = FindVisualChildren<ScrollViewer>(listViewCompound).FirstOrDefault();
            // An explicit offset from the caller wins, since the caller may have captured it
            // before focus moved. Otherwise the current offset is taken before scrolling.
            double originalHorizontalOffset = horizontalOffset ?? scrollViewer?.HorizontalOffset ?? 0;

            // The rectangle covers at most the first 100 units of the element's width. Forcing
            // layout afterwards applies the scroll before the horizontal offset is put back.
            target.BringIntoView(new Rect(0, 0, Math.Min(100, target.ActualWidth), target.ActualHeight));
            listViewCompound.UpdateLayout();

            if (scrollViewer != null)
            {
                scrollViewer.ScrollToHorizontalOffset(originalHorizontalOffset);
                listViewCompound.UpdateLayout();
            }
        }

        /// <summary>
        /// Selects the clicked transition group, passing along whether Ctrl is held. A header whose
        /// DataContext is not a group passes null.
        /// </summary>
        private void CompoundTransitionGroup_Click(object sender, RoutedEventArgs e)
        {
            var groupItem = (sender as FrameworkElement)?.DataContext as CollectionViewGroup;
            (UIManager.Instance.CompoundView as WpfCompoundView)?.SelectTransitionGroup(
                groupItem?.Name as WpfCompoundView.TransitionGroup,
                Keyboard.Modifiers.HasFlag(ModifierKeys.Control));
        }

        /// <summary>
        /// Up or Down with no modifiers on a group header, or on its judgement strip, moves to the
        /// adjacent group. This does nothing in the all-transitions view.
        /// </summary>
        private void CompoundTransitionGroup_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Handled || (e.Key != Key.Up && e.Key != Key.Down) || Keyboard.Modifiers != ModifierKeys.None)
            {
                return;
            }

            Button currentHeader = sender as Button;
            CompoundSampleJudgementStrip focusedMatrix = e.OriginalSource as CompoundSampleJudgementStrip;
            if (currentHeader == null || (e.OriginalSource != currentHeader && focusedMatrix == null))
            {
                return;
            }

            WpfCompoundView compoundView = UIManager.Instance.CompoundView as WpfCompoundView;
            if (compoundView == null || compoundView.IsShowingAllTransitions)
            {
                return;
            }

            WpfCompoundView.TransitionGroup currentGroup =
                (currentHeader.DataContext as CollectionViewGroup)?.Name as WpfCompoundView.TransitionGroup;
            if (currentGroup == null)
            {
                return;
            }

            // The key is marked handled before the neighbor is looked up, so at the first or last
            // group the arrow is consumed without moving.
            e.Handled = true;
            WpfCompoundView.TransitionGroup adjacentGroup =
                compoundView.GetAdjacentTransitionGroup(currentGroup, e.Key == Key.Down ? 1 : -1);
            if (adjacentGroup == null)
            {
                return;
            }

            // The sample to keep focused is the one focused in the strip, or else the first
            // selected sample, which may be null.
            Sample referenceSample = focusedMatrix?.FocusedSample ??
                UIManager.Instance.CurrentSelectedSamples?.FirstOrDefault();
            Button adjacentHeader = compoundView.GetTransitionGroupHeader(adjacentGroup) as Button;
            if (adjacentHeader == null)
            {
                return;
            }

            bool focused;
            if (focusedMatrix != null)
            {
                // Keep keyboard focus in the judgment matrix.
                StackPanel headerContent = adjacentHeader.Content as StackPanel;
                CompoundSampleJudgementStrip adjacentMatrix = headerContent?.Children
                    .OfType<CompoundSampleJudgementStrip>()
                    .FirstOrDefault();
                // The adjacent header's content is expected to be a StackPanel holding its strip.
                // The move succeeds only if that strip accepts focus on the reference sample.
                focused = adjacentMatrix != null && adjacentMatrix.FocusSample(referenceSample);
            }
            else
            {
                // The horizontal offset is captured before focus moves so the vertical scroll
                // below can restore the position from before the move.
                double originalHorizontalOffset = FindVisualChildren<ScrollViewer>(listViewCompound)
                    .FirstOrDefault()?.HorizontalOffset ?? 0;
                focused = adjacentHeader.Focus();
                if (focused)
                {
                    BringCompoundElementIntoViewVertically(adjacentHeader, originalHorizontalOffset);
                }
            }

            // The group selection follows only when focus actually moved, keeping the selection
            // and the focused header in step.
            if (focused)
            {
                compoundView.SelectTransitionGroup(adjacentGroup, false);
            }
        }
        private void CompoundTransitionViewToggle_Click(object sender, RoutedEventArgs e)
        {
            if (!(UIManager.Instance.CompoundView is WpfCompoundView))
            {
                return;
            }

            // A null IsChecked, or a sender that is not a ToggleButton, counts as grouped view.
            bool isShowingAllTransitions = sender is ToggleButton toggleButton && (toggleButton.IsChecked ?? false);
            IsCompoundAllTransitions = isShowingAllTransitions;
            ((WpfCompoundView)UIManager.Instance.CompoundView).SetShowAllTransitions(isShowingAllTransitions);
            SetOperationStatus(isShowingAllTransitions
                ? "Compound display: all transitions."
                : "Compound display: grouped by compound.");
        }

        /// <summary>
        /// The handler is removed before it is added so that repeated Loaded events on the same
        /// strip do not subscribe twice.
        /// </summary>
        private void CompoundGroupHeaderPanel_Loaded(object sender, RoutedEventArgs e)
        {
            var strip = ((Panel)sender).Children.OfType<CompoundSampleJudgementStrip>().First();
            strip.SampleInvoked -= CompoundSampleJudgement_SampleInvoked;
            strip.SampleInvoked += CompoundSampleJudgement_SampleInvoked;
        }

        /// <summary>
        /// Makes the invoked sample the front displayed sample and stops if the selection did not
        /// take it. The calibration curve dock is refreshed only when the front sample changed, a
        /// curve was requested and no refresh is already queued.
        /// </summary>
        private void CompoundSampleJudgement_SampleInvoked(object sender, CompoundSampleInvokedEventArgs e)
        {
            if (e.Sample == null)
            {
                return;
            }

            UIManager uiManager = UIManager.Instance;
            Sample previousFrontSample = uiManager.CurrentSelectedSamples?.FirstOrDefault();
            uiManager.SetFrontDisplayedSample(e.Sample);
            if (uiManager.CurrentSelectedSamples?.FirstOrDefault() != e.Sample)
            {
                return;
            }
            if (!ReferenceEquals(previousFrontSample, e.Sample) && calibrationCurveRequested && !calibrationSelectionRefreshQueued)
            {
                ShowCalibrationCurveDock(false);
            }

            SetOperationStatus("Front Display Sample: " + e.Sample.Name);
        }

        /// <summary>
        /// Redraws the single chart only if it exists, but always resynchronizes the analysis
        /// sheets.
        /// </summary>
        private void CompoundTransitionSettingsChanged(object sender, EventArgs e)
        {
            if (UIManager.Instance.ChartSingle != null)
            {
                UIManager.Instance.UpdateChartSingle();
            }
            SynchronizeAnalysisSheets(null, null);
        }

        private const string SplitChromatogramComboItemTag = "split";

        /// <summary>
        /// Changes are ignored while the suppress flag is set. The item tagged "split" turns on
        /// split chromatograms. Any other item with a non-empty style turns split mode off and
        /// applies that style. An empty style changes nothing.
        /// </summary>
        private void SwitchStyleComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (suppressSwitchStyleComboSelectionChanged)
            {
                return;
            }

            if (string.Equals(((sender as ComboBox)?.SelectedItem as ComboBoxItem)?.Tag as string, SplitChromatogramComboItemTag, StringComparison.Ordinal))
            {
                SetSplitChromatogramEnabled(true);
                return;
            }

            string style = GetSwitchStyleComboBoxSelectedStyle(sender as ComboBox);
            if (style.Length == 0)
            {
                return;
            }

            SetSplitChromatogramEnabled(false);
            ApplyScenarioChartStyle(style);
        }

        /// <summary>
        /// Ignored while UIManager is itself updating the selector, so its own updates do not loop
        /// back. A selection that is not a Sample clears the front sample and is reported as
        /// "(none)".
        /// </summary>
        private void FrontDisplayedSampleComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (UIManager.Instance.IsUpdatingFrontDisplayedSampleSelector)
            {
                return;
            }

            ComboBox comboBox = sender as ComboBox;
            Sample selectedSample = comboBox == null ? null : comboBox.SelectedItem as Sample;
            UIManager.Instance.SetFrontDisplayedSample(selectedSample);
            ShowCopilotAdviceMessage(
                "front_displayed_sample_changed",
                "Front Displayed Sampleを「{sample}」に変更しました。\\n前面に表示するクロマトグラムが変わります。",
                "sample", selectedSample == null ? "(none)" : selectedSample.Name);
        }

        /// <summary>
        /// Each edit of the offset text redraws the single chart, once it exists, so the new offset
        /// shows at once.
        /// </summary>
        private void DisplayOffset_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (UIManager.Instance.ChartSingle == null)
            {
                return;
            }

            UIManager.Instance.UpdateChartSingle();
        }
    }
}
