/*
 * Drives the on-screen side of an AutoPilot scenario on the main window. It steps the compound
 * list selection toward a target, recolors the compounds being shown, eases the two offset text
 * boxes to new values, and switches the single chart between four named color styles. It also runs
 * a floating assistant window and a draggable bubble that show per-compound text. Closing that
 * window by hand cancels the running scenario through the shared scenarioCancellationSource.
 * Helpers snapshot, clear and restore peak-range data, so a scenario can wipe peaks and later put
 * them back. Style names from combo items, step tokens and tracked state all pass through one
 * normalizer that maps them to four canonical names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Axes;
using Microsoft.Win32;

namespace ComponentAnalysisEditor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Moves the selection one row at a time from the last scenario selection to targetIndex,
        /// refreshing list parameters and the chart after each row and pausing 130 ms. For example,
        /// from 2 to 5 it selects 2, 3, 4 and 5; from 2 to 1 it selects 2 and then 1. With no prior
        /// selection (a negative index) it starts at the target, so it makes a single step.
        /// Cancellation is checked before each row and surfaces as OperationCanceledException.
        /// </summary>
        async Task AnimateCompoundSelectionForScenarioAsync(int targetIndex, CancellationToken cancellationToken)
        {
            if (listViewCompound == null || listViewCompound.Items.Count == 0)
                return;

            int maxIndex = listViewCompound.Items.Count - 1;
            // Clamps into the list. With 10 items, 15 becomes 9 and -3 becomes 0. The current
            // index is clamped the same way, so the walk below can always reach the target.
            targetIndex = Math.Max(0, Math.Min(maxIndex, targetIndex));
            int currentIndex = scenarioSelectedCompoundIndex < 0
                ? targetIndex
                : Math.Max(0, Math.Min(maxIndex, scenarioSelectedCompoundIndex));
            int direction = targetIndex >= currentIndex ? 1 : -1;

            // The loop has no condition and ends only at the break. Because direction points from
            // current toward target, index reaches target exactly. The check comes after the
            // delay, so the target row also gets its pause.
            for (int index = currentIndex; ; index += direction)
            {
                cancellationToken.ThrowIfCancellationRequested();
                SelectCompoundIndexForScenario(index);
                UIManager.Instance.UpdateCompoundListParam();
                UIManager.Instance.UpdateChartSingle();
                await ScenarioDelayAsync(130, cancellationToken);
                if (index == targetIndex)
                    break;
            }
        }

        /// <summary>
        /// Colors the current selection, or the compounds for compoundIndex when nothing is
        /// selected. Colors cycle through ScenarioColors starting at compoundIndex. With 4 colors
        /// and compoundIndex 3, item 0 gets color 3 and item 1 gets color 0. A null entry is
        /// skipped but still uses up its color slot.
        /// </summary>
        void ApplyScenarioDisplayStyle(int compoundIndex)
        {
            List<CompoundData> targets = UIManager.Instance.CurrentSelectedCompounds;
            if (targets == null || targets.Count == 0)
                targets = GetScenarioCompoundDataByIndex(compoundIndex);

            for (int i = 0; i < targets.Count; i++)
            {
                if (targets[i] != null)
                    targets[i].Chromato_color = ScenarioColors[(compoundIndex + i) % ScenarioColors.Length];
            }
        }

        /// <summary>
        /// Writes the X and Y offset boxes as raw text. Each box is set only when it exists.
        /// Nothing here redraws the chart; callers do that.
        /// </summary>
        void SetScenarioOffsets(string xOffset, string yOffset)
        {
            if (show_range4 != null)
                show_range4.Text = xOffset;
            if (show_range5 != null)
                show_range5.Text = yOffset;
        }

        /// <summary>
        /// Uses the first compound comment or name as the body, with a fixed running message when
        /// neither is present. actionText becomes the window title.
        /// </summary>
        void ShowScenarioCatComment(List<CompoundData> targets, string actionText)
        {
            string message = GetScenarioComment2Text(targets);
            if (string.IsNullOrWhiteSpace(message))
                message = "AutoPilot is running.";
            ShowScenarioCatMessage(actionText, message);
        }

        /// <summary>
        /// Creates the assistant window on first use and reuses it afterwards. Blank title or
        /// message falls back to the AutoPilot defaults. The window is brought to the front on
        /// every call, not only when it is first shown.
        /// </summary>
        void ShowScenarioCatMessage(string actionText, string message)
        {
            CopilotWindow window = EnsureAutoPilotCatWindow();
            window.SetAssistantTitle(string.IsNullOrWhiteSpace(actionText) ? "AutoPilot" : actionText);
            window.SetMessage(string.IsNullOrWhiteSpace(message) ? "AutoPilot is running." : message.Trim());
            if (!window.IsVisible)
                window.Show();
            window.BringToFrontWithoutActivation();
        }

        /// <summary>
        /// Ends any bubble drag, releases mouse capture, collapses the bubble, and closes the
        /// assistant window. The closing flag is true only during Close, so
        /// AutoPilotCatWindow_Closed can treat this as a programmatic close and leave the scenario
        /// running.
        /// </summary>
        void HideScenarioCatComment()
        {
            autoPilotCatDragging = false;
            if (AutoPilotCatBubble != null)
            {
                if (AutoPilotCatBubble.IsMouseCaptured)
                    AutoPilotCatBubble.ReleaseMouseCapture();
                AutoPilotCatBubble.Visibility = Visibility.Collapsed;
            }

            CopilotWindow window = autoPilotCatWindow;
            if (window == null)
                return;

            closingAutoPilotCatWindow = true;
            try
            {
                window.Close();
            }
            finally
            {
                // This runs even if Close throws. The field is cleared only if it still holds this
                // same window, because the Closed handler may already have nulled it.
                closingAutoPilotCatWindow = false;
                if (ReferenceEquals(autoPilotCatWindow, window))
                    autoPilotCatWindow = null;
            }
        }

        /// <summary>
        /// Returns the cached window or builds one wired to StopScenarioFromCatWindow, with the
        /// memory panel visible. An exception from setting Owner is ignored, so the window is still
        /// created, just unowned. The Closed handler is attached before the window is cached, so
        /// closing it always clears the cache.
        /// </summary>
        CopilotWindow EnsureAutoPilotCatWindow()
        {
            if (autoPilotCatWindow != null)
                return autoPilotCatWindow;

            CopilotWindow window = new CopilotWindow();
            window.Configure("AutoPilot", "Stop AutoPilot", StopScenarioFromCatWindow, false);
            window.SetMemoryPanelVisible(true);
            try
            {
                window.Owner = this;
            }
            catch
            {
            }
            window.Closed += AutoPilotCatWindow_Closed;
            window.PlaceNear(this);
            autoPilotCatWindow = window;
            return window;
        }

        /// <summary>
        /// Backs the window's stop button. It cancels only while a scenario is running, but it
        /// always hides the bubble and window.
        /// </summary>
        void StopScenarioFromCatWindow()
        {
            if (scenarioRunning)
            {
                scenarioCancellationSource?.Cancel();
                SetOperationStatus("AutoPilot stop requested.");
            }

            HideScenarioCatComment();
        }

        /// <summary>
        /// Clears the cache when the closing window is the cached one. A close that did not come
        /// from HideScenarioCatComment, for example a user closing the window, cancels a running
        /// scenario and reports that in the status text.
        /// </summary>
        void AutoPilotCatWindow_Closed(object sender, EventArgs e)
        {
            if (ReferenceEquals(autoPilotCatWindow, sender))
                autoPilotCatWindow = null;

            if (!closingAutoPilotCatWindow && scenarioRunning)
            {
                scenarioCancellationSource?.Cancel();
                SetOperationStatus("AutoPilot stop requested.");
            }
        }

        /// <summary>
        /// Returns the first non-blank Comment2 in list order, trimmed. For example, [null, "  ",
        /// "peak ok"] yields "peak ok". Otherwise it takes the first entry that has a Compound and
        /// returns that compound's trimmed name, or "" if that name is null; later entries are not
        /// tried. A null list returns "".
        /// </summary>
        static string GetScenarioComment2Text(List<CompoundData> targets)
        {
            if (targets == null)
                return "";

            foreach (CompoundData data in targets)
            {
                string comment2 = data == null ? "" : data.Comment2;
                if (!string.IsNullOrWhiteSpace(comment2))
                    return comment2.Trim();
            }

            CompoundData compoundDataWithName = targets.FirstOrDefault(data => data != null && data.Compound != null);
            if (compoundDataWithName != null && compoundDataWithName.Compound != null && compoundDataWithName.Compound.Name != null)
                return compoundDataWithName.Compound.Name.Trim();

            return "";
        }

        /// <summary>
        /// Reuses the bubble's TranslateTransform. Any other kind of RenderTransform is replaced by
        /// a fresh TranslateTransform at offset 0,0. Returns null when there is no bubble, and the
        /// drag handlers then do nothing.
        /// </summary>
        TranslateTransform GetAutoPilotCatTransform()
        {
            if (AutoPilotCatBubble == null)
                return null;

            TranslateTransform transform = AutoPilotCatBubble.RenderTransform as TranslateTransform;
            if (transform == null)
            {
                transform = new TranslateTransform();
                AutoPilotCatBubble.RenderTransform = transform;
            }
            return transform;
        }

        /// <summary>
        /// Records the mouse position relative to the window together with the current offsets.
        /// Capturing the mouse keeps move and up events coming while the pointer leaves the bubble.
        /// </summary>
        void AutoPilotCatBubble_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            TranslateTransform transform = GetAutoPilotCatTransform();
            if (transform == null)
                return;

            autoPilotCatDragging = true;
            autoPilotCatDragStart = e.GetPosition(this);
            autoPilotCatDragStartX = transform.X;
            autoPilotCatDragStartY = transform.Y;
            AutoPilotCatBubble.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// The new offset is the starting offset plus the mouse movement. Starting at (10,0) and
        /// dragging from (100,50) to (130,40) gives (40,-10). Moves are ignored once the left
        /// button is no longer pressed.
        /// </summary>
        void AutoPilotCatBubble_MouseMove(object sender, MouseEventArgs e)
        {
            if (!autoPilotCatDragging || e.LeftButton != MouseButtonState.Pressed)
                return;

            TranslateTransform transform = GetAutoPilotCatTransform();
            if (transform == null)
                return;

            Point point = e.GetPosition(this);
            transform.X = autoPilotCatDragStartX + point.X - autoPilotCatDragStart.X;
            transform.Y = autoPilotCatDragStartY + point.Y - autoPilotCatDragStart.Y;
            e.Handled = true;
        }

        /// <summary>
        /// Ends the drag only if one is active. It releases capture so later clicks go to other
        /// controls again.
        /// </summary>
        void AutoPilotCatBubble_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!autoPilotCatDragging)
                return;

            autoPilotCatDragging = false;
            if (AutoPilotCatBubble != null && AutoPilotCatBubble.IsMouseCaptured)
                AutoPilotCatBubble.ReleaseMouseCapture();
            e.Handled = true;
        }

        /// <summary>
        /// Eases both offsets from their current box values to the targets over 34 steps with an
        /// ease-out cubic curve. At step 17, p is 0.5 and eased is 1 - 0.5^3 = 0.875, so going from
        /// 0 to 2 shows 1.75. A target that cannot be parsed falls back to its start value, so that
        /// axis stays still during the animation. The raw target text is still written at the end.
        /// </summary>
        async Task AnimateScenarioOffsetsAsync(string targetXText, string targetYText, ScenarioAutopilotPlan plan, CancellationToken cancellationToken)
        {
            double startX = GetScenarioOffsetValue(show_range4, 0d);
            double startY = GetScenarioOffsetValue(show_range5, 0d);
            double targetX = ParseScenarioOffsetValue(targetXText, startX);
            double targetY = ParseScenarioOffsetValue(targetYText, startY);
            const int steps = 34;

            for (int step = 1; step <= steps; step++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                double p = step / (double)steps;
                double eased = 1d - Math.Pow(1d - p, 3d);
                double x = startX + (targetX - startX) * eased;
                double y = startY + (targetY - startY) * eased;

                // X is shown with up to three decimals and Y as a whole number. For example, 1.75
                // appears as "1.75" for X and "2" for Y.
                SetScenarioOffsets(
                    x.ToString("0.###", CultureInfo.InvariantCulture),
                    y.ToString("0", CultureInfo.InvariantCulture));
                UIManager.Instance.UpdateChartSingle();
                // The per-step delay comes from the plan, scaled by the step count.
                await ScenarioDelayAsync(plan.ScaleAnimationDelay(steps), cancellationToken);
            }

            // Writes the exact target strings so that rounding in the intermediate formatting
            // cannot leave a near value behind. List parameters are refreshed only here, once,
            // rather than on every step.
            SetScenarioOffsets(targetXText, targetYText);
            UIManager.Instance.UpdateCompoundListParam();
            UIManager.Instance.UpdateChartSingle();
        }

        static double GetScenarioOffsetValue(TextBox textBox, double fallback)
        {
            return textBox != null ? ParseScenarioOffsetValue(textBox.Text, fallback) : fallback;
        }

        /// <summary>
        /// Tries invariant culture first, so "1.5" parses everywhere. Then it tries the current
        /// culture, which accepts "1,5" where the comma is the decimal separator. Null or
        /// unparseable text returns the fallback.
        /// </summary>
        static double ParseScenarioOffsetValue(string text, double fallback)
        {
            double value;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return value;
            if (double.TryParse(text, out value))
                return value;
            return fallback;
        }

        /// <summary>
        /// Checks the legend toggle and makes the first legend box visible. Any exception is
        /// swallowed, so a chart that is not ready leaves the display unchanged.
        /// </summary>
        void SetScenarioLegendVisible()
        {
            try
            {
                if (toggleButton_legend != null)
                    toggleButton_legend.IsChecked = true;
                if (UIManager.Instance.ChartSingle != null &&
                    UIManager.Instance.ChartSingle.ViewXY != null &&
                    UIManager.Instance.ChartSingle.ViewXY.LegendBoxes != null &&
                    UIManager.Instance.ChartSingle.ViewXY.LegendBoxes.Count > 0)
                {
                    UIManager.Instance.ChartSingle.ViewXY.LegendBoxes[0].Visible = true;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Applies a fixed black theme and records "black" as the tracked style. It differs from
        /// the "black" branch of ApplyScenarioChartStyle: the chart background is 96 gray instead
        /// of 128, the graph gradient is Solid instead of Linear, and the tick color differs. It
        /// does not redraw the chart, and exceptions are swallowed.
        /// </summary>
        void ApplyScenarioChartTheme()
        {
            try
            {
                LightningChart chart = UIManager.Instance.ChartSingle;
                if (chart == null || chart.ViewXY == null)
                    return;

                // The first two line-series cursors are hidden only when more than one cursor
                // exists.
                if (chart.ViewXY.LineSeriesCursors != null && chart.ViewXY.LineSeriesCursors.Count > 1)
                {
                    chart.ViewXY.LineSeriesCursors[0].Visible = false;
                    chart.ViewXY.LineSeriesCursors[1].Visible = false;
                }

                chart.ViewXY.GraphBackground.Color = Colors.Black;
                UIManager.Instance.ChartDisplayStyleName = "black";
                chart.ChartBackground.GradientFill = GradientFill.Cylindrical;
                chart.ChartBackground.Color = Color.FromArgb(255, 96, 96, 96);
                chart.ViewXY.GraphBackground.GradientFill = GradientFill.Solid;
                if (chart.ViewXY.XAxes.Count > 0)
                    chart.ViewXY.XAxes[0].LabelsColor = Colors.White;
                if (chart.ViewXY.YAxes.Count > 0)
                {
                    chart.ViewXY.YAxes[0].LabelsColor = Colors.White;
                    chart.ViewXY.YAxes[0].MajorDivTickStyle.Color = Color.FromArgb(255, 80, 200, 200);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Advances to the next style in the cycle after the current display name. Any exception
        /// returns the literal "next".
        /// </summary>
        string SwitchScenarioChartStyle()
        {
            try
            {
                string currentStyle = GetScenarioChartStyleDisplayName();
                string nextStyle = GetNextScenarioChartStyleName(currentStyle);
                return ApplyScenarioChartStyle(nextStyle);
            }
            catch
            {
                return "next";
            }
        }

        /// <summary>
        /// Normalizes the name, applies the matching colors, records it as the tracked style, syncs
        /// the combo box, redraws, and returns the display name. With no chart it returns the
        /// normalized name, or "unknown" if that is empty. On an exception it returns the same
        /// value.
        /// </summary>
        string ApplyScenarioChartStyle(string styleName)
        {
            string normalizedStyle = NormalizeScenarioStyleName(styleName);
            LightningChart chart = UIManager.Instance.ChartSingle;
            if (chart == null || chart.ViewXY == null)
                return normalizedStyle.Length == 0 ? "unknown" : normalizedStyle;

            try
            {
                if (chart.ViewXY.LineSeriesCursors != null && chart.ViewXY.LineSeriesCursors.Count > 1)
                {
                    chart.ViewXY.LineSeriesCursors[0].Visible = false;
                    chart.ViewXY.LineSeriesCursors[1].Visible = false;
                }

                if (normalizedStyle == "white")
                {
                    chart.ViewXY.GraphBackground.Color = Colors.White;
                    chart.ChartBackground.GradientFill = GradientFill.Solid;
                    chart.ChartBackground.Color = Colors.White;
                    chart.ViewXY.GraphBackground.GradientFill = GradientFill.Solid;
                    if (chart.ViewXY.XAxes.Count > 0)
                        chart.ViewXY.XAxes[0].LabelsColor = Colors.Black;
                    if (chart.ViewXY.YAxes.Count > 0)
                    {
                        chart.ViewXY.YAxes[0].LabelsColor = Colors.Black;
                        chart.ViewXY.YAxes[0].MajorDivTickStyle.Color = Colors.Black;
                    }
                }
                else if (normalizedStyle == "smooth_white")
                {
                    // Smooth white sets exactly the same chart properties as white. The two differ
                    // only in the tracked name and in which combo item is selected.
                    chart.ViewXY.GraphBackground.Color = Colors.White;
                    chart.ChartBackground.GradientFill = GradientFill.Solid;
                    chart.ChartBackground.Color = Colors.White;
                    chart.ViewXY.GraphBackground.GradientFill = GradientFill.Solid;
                    if (chart.ViewXY.XAxes.Count > 0)
                        chart.ViewXY.XAxes[0].LabelsColor = Colors.Black;
                    if (chart.ViewXY.YAxes.Count > 0)
                    {
                        chart.ViewXY.YAxes[0].LabelsColor = Colors.Black;
                        chart.ViewXY.YAxes[0].MajorDivTickStyle.Color = Colors.Black;
                    }
                }
                else if (normalizedStyle == "black")
                {
                    chart.ViewXY.GraphBackground.Color = Colors.Black;
                    chart.ChartBackground.GradientFill = GradientFill.Cylindrical;
                    chart.ChartBackground.Color = Color.FromArgb(255, 128, 128, 128);
                    chart.ViewXY.GraphBackground.GradientFill = GradientFill.Linear;
                    if (chart.ViewXY.XAxes.Count > 0)
                        chart.ViewXY.XAxes[0].LabelsColor = Colors.White;
                    if (chart.ViewXY.YAxes.Count > 0)
                    {
                        chart.ViewXY.YAxes[0].LabelsColor = Colors.White;
                        chart.ViewXY.YAxes[0].MajorDivTickStyle.Color = Color.FromArgb(255, 55, 255, 255);
                    }
                }
                else if (normalizedStyle == "dark")
                {
                    chart.ViewXY.GraphBackground.Color = Color.FromArgb(255, 64, 64, 64);
                    chart.ChartBackground.GradientFill = GradientFill.Cylindrical;
                    chart.ChartBackground.Color = Color.FromArgb(255, 128, 128, 128);
                    chart.ViewXY.GraphBackground.GradientFill = GradientFill.Linear;
                    if (chart.ViewXY.XAxes.Count > 0)
                        chart.ViewXY.XAxes[0].LabelsColor = Colors.White;
                    if (chart.ViewXY.YAxes.Count > 0)
                    {
                        chart.ViewXY.YAxes[0].LabelsColor = Colors.White;
                        chart.ViewXY.YAxes[0].MajorDivTickStyle.Color = Color.FromArgb(255, 55, 255, 255);
                    }
                }
                else
                {
                    // An unrecognized name normalizes to "" and lands here. The switch picks a
                    // name from GetNextScenarioChartStyleName, which always returns one of the
                    // four handled names, so this recursion goes only one level deep.
                    return SwitchScenarioChartStyle();
                }

                UIManager.Instance.ChartDisplayStyleName = normalizedStyle;
                UpdateSwitchStyleComboBoxSelection(normalizedStyle);
                UIManager.Instance.UpdateChartSingle();
                return GetScenarioChartStyleDisplayName();
            }
            catch
            {
                return normalizedStyle.Length == 0 ? "unknown" : normalizedStyle;
            }
        }

        /// <summary>
        /// Selects the combo item that matches a style. In split mode the style is forced to
        /// "split". The suppress flag is true only while SelectedItem is set here, so selection
        /// handlers can tell this is a programmatic change. The flag is reset in finally. If no
        /// item matches, the selection stays as it was.
        /// </summary>
        void UpdateSwitchStyleComboBoxSelection(string styleName)
        {
            string normalizedStyle = splitChromatogramEnabled ? "split" : NormalizeScenarioStyleName(styleName);
            if (SwitchStyleComboBox == null || normalizedStyle.Length == 0)
                return;

            suppressSwitchStyleComboSelectionChanged = true;
            try
            {
                foreach (object item in SwitchStyleComboBox.Items)
                {
                    ComboBoxItem comboItem = item as ComboBoxItem;
                    if (comboItem == null)
                        continue;

                    // A Tag of exactly "split" matches split mode; this is an ordinal,
                    // case-sensitive comparison. Otherwise the Tag text, or the Content text when
                    // there is no Tag, is normalized before comparing.
                    string comboStyle = string.Equals(comboItem.Tag as string, "split", StringComparison.Ordinal)
                        ? "split"
                        : NormalizeScenarioStyleName(comboItem.Tag == null ? comboItem.Content == null ? null : comboItem.Content.ToString() : comboItem.Tag.ToString());
                    if (comboStyle == normalizedStyle)
                    {
                        SwitchStyleComboBox.SelectedItem = comboItem;
                        break;
                    }
                }
            }
            finally
            {
                suppressSwitchStyleComboSelectionChanged = false;
            }
        }

        /// <summary>
        /// Reads the selected item's Tag, falling back to its Content, and normalizes it. Returns
        /// "" when no ComboBoxItem is selected. A "split" tag also normalizes to "" here.
        /// </summary>
        static string GetSwitchStyleComboBoxSelectedStyle(ComboBox comboBox)
        {
            ComboBoxItem item = comboBox == null ? null : comboBox.SelectedItem as ComboBoxItem;
            if (item == null)
                return "";

            string text = item.Tag == null ? null : item.Tag.ToString();
            if (text == null)
                text = item.Content == null ? null : item.Content.ToString();
            return NormalizeScenarioStyleName(text);
        }

        /// <summary>
        /// Prefers the tracked style name. Without one, it infers white, black or dark from the
        /// graph background color. Smooth white can never be inferred this way, because its colors
        /// match white. Returns "unknown" when there is no chart and "custom" otherwise, including
        /// after an exception.
        /// </summary>
        string GetScenarioChartStyleDisplayName()
        {
            try
            {
                LightningChart chart = UIManager.Instance.ChartSingle;
                if (chart == null || chart.ViewXY == null)
                    return "unknown";

                string trackedStyle = NormalizeScenarioStyleName(UIManager.Instance.ChartDisplayStyleName);
                if (trackedStyle.Length > 0)
                    return trackedStyle;

                Color background = chart.ViewXY.GraphBackground.Color;
                if (background == Colors.White)
                    return "white";
                if (background == Colors.Black)
                    return "black";
                if (background == Color.FromArgb(255, 64, 64, 64))
                    return "dark";
            }
            catch
            {
            }

            return "custom";
        }

        /// <summary>
        /// Maps aliases and the digits 1 to 4 to the four canonical names. For example, "
        /// Smooth-White " becomes "smooth_white", and "Dark Grey" becomes "dark_grey" and then
        /// "dark". Anything else returns "".
        /// </summary>
        static string NormalizeScenarioStyleName(string styleName)
        {
            string normalized = NormalizeScenarioToken(styleName);
            if (normalized == "1" || normalized == "dark" || normalized == "gray" || normalized == "grey" || normalized == "dark_gray" || normalized == "dark_grey")
                return "dark";
            if (normalized == "2" || normalized == "white" || normalized == "paper" || normalized == "light")
                return "white";
            if (normalized == "3" || normalized == "black" || normalized == "smooth_black" || normalized == "smoothed_black")
                return "black";
            if (normalized == "4" || normalized == "smooth_white" || normalized == "smoothed_white" || normalized == "white_smooth" || normalized == "white_smoothed" || normalized == "smooth_light" || normalized == "light_smooth")
                return "smooth_white";
            return "";
        }

        /// <summary>
        /// Cycles dark, white, black, smooth_white and back to dark. An unknown or empty style
        /// starts the cycle at dark.
        /// </summary>
        static string GetNextScenarioChartStyleName(string currentStyle)
        {
            string normalizedStyle = NormalizeScenarioStyleName(currentStyle);
            if (normalizedStyle == "dark")
                return "white";
            if (normalizedStyle == "white")
                return "black";
            if (normalizedStyle == "black")
                return "smooth_white";
            if (normalizedStyle == "smooth_white")
                return "dark";
            return "dark";
        }
        /// <summary>
        /// Recognizes scenario step tokens that start with "style_" or "switch_style_". For
        /// example, "Switch-Style White" becomes "switch_style_white" and yields "white". Smooth
        /// black maps to plain black. Digits are not accepted here. On no match it returns false
        /// with an empty name.
        /// </summary>
        static bool TryGetScenarioStyleStep(string step, out string styleName)
        {
            styleName = "";
            string normalized = NormalizeScenarioToken(step);
            if (normalized == "style_white" || normalized == "switch_style_white")
            {
                styleName = "white";
                return true;
            }
            if (normalized == "style_black" || normalized == "switch_style_black")
            {
                styleName = "black";
                return true;
            }
            if (normalized == "style_smooth_black" || normalized == "style_smoothed_black" ||
                normalized == "switch_style_smooth_black" || normalized == "switch_style_smoothed_black")
            {
                styleName = "black";
                return true;
            }
            if (normalized == "style_smooth_white" || normalized == "style_smoothed_white" ||
                normalized == "style_white_smooth" || normalized == "style_white_smoothed" ||
                normalized == "switch_style_smooth_white" || normalized == "switch_style_smoothed_white" ||
                normalized == "switch_style_white_smooth" || normalized == "switch_style_white_smoothed")
            {
                styleName = "smooth_white";
                return true;
            }
            if (normalized == "style_dark" || normalized == "style_gray" || normalized == "style_grey" ||
                normalized == "switch_style_dark" || normalized == "switch_style_gray" || normalized == "switch_style_grey")
            {
                styleName = "dark";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Null becomes "". Each hyphen and space is replaced on its own, so "a  b" becomes "a__b"
        /// rather than "a_b".
        /// </summary>
        static string NormalizeScenarioToken(string text)
        {
            return (text ?? "").Trim().ToLowerInvariant().Replace("-", "_").Replace(" ", "_");
        }

        /// <summary>
        /// Copies the listed fields into a new AreaData, so a snapshot holds its own area objects
        /// instead of the live ones. Null returns null.
        /// </summary>
        static AreaData CloneScenarioArea(AreaData area)
        {
            if (area == null)
                return null;

            return new AreaData
            {
                TimeFrom = area.TimeFrom,
                TimeTo = area.TimeTo,
                Integral = area.Integral,
                RT = area.RT,
                Maxvalue = area.Maxvalue,
                RT_From = area.RT_From,
                RT_To = area.RT_To,
                RT_From_y = area.RT_From_y,
                RT_To_y = area.RT_To_y,
                Peak_Width = area.Peak_Width,
                Baseline = area.Baseline,
                Ja = area.Ja,
                Area_value = area.Area_value,
                Intensity_threshold = area.Intensity_threshold
            };
        }

        /// <summary>
        /// Builds one snapshot per non-null compound. Each snapshot keeps a reference to the
        /// compound, its peak fields, and cloned areas. A null area list becomes an empty list.
        /// Restoring later writes back into these same compound objects.
        /// </summary>
        static List<ScenarioCompoundSnapshot> CaptureScenarioCompoundSnapshots(List<CompoundData> compounds)
        {
            if (compounds == null)
                return new List<ScenarioCompoundSnapshot>();

            return compounds
                .Where(data => data != null)
                .Select(data => new ScenarioCompoundSnapshot
                {
                    Data = data,
                    PeakJudgementTouched = data.PeakJudgementTouched,
                    Areas = data.Areas == null
                        ? new List<AreaData>()
                        : data.Areas.Select(CloneScenarioArea).Where(area => area != null).ToList(),
                    TimeFrom = data.TimeFrom,
                    TimeMiddle = data.TimeMiddle,
                    TimeTo = data.TimeTo,
                    Integral = data.Integral,
                    RT = data.RT,
                    Maxvalue = data.Maxvalue,
                    RT_From = data.RT_From,
                    RT_To = data.RT_To,
                    RT_From_y = data.RT_From_y,
                    RT_To_y = data.RT_To_y,
                    Peak_Width = data.Peak_Width,
                    Baseline = data.Baseline,
                    Ja = data.Ja,
                    Area_value = data.Area_value,
                    Intensity_threshold = data.Intensity_threshold
                })
                .ToList();
        }

        /// <summary>
        /// True when any snapshot has an area whose TimeTo exceeds its TimeFrom. Areas with zero or
        /// negative width do not count.
        /// </summary>
        static bool HasScenarioPeakRange(List<ScenarioCompoundSnapshot> snapshots)
        {
            return snapshots != null && snapshots.Any(snapshot => snapshot.Areas != null && snapshot.Areas.Any(area => area != null && area.TimeTo > area.TimeFrom));
        }

        /// <summary>
        /// Empties each compound's area list in place, or creates one if it is null, and zeroes the
        /// peak fields. Ja is set to the string "0". Area_value and Intensity_threshold are left as
        /// they are.
        /// </summary>
        static void ClearScenarioPeakRanges(List<CompoundData> compounds)
        {
            if (compounds == null)
                return;

            foreach (CompoundData data in compounds.Where(data => data != null))
            {
                if (data.Areas == null)
                    data.Areas = new List<AreaData>();
                else
                    data.Areas.Clear();

                data.TimeFrom = 0d;
                data.TimeMiddle = 0d;
                data.TimeTo = 0d;
                data.Integral = 0d;
                data.RT = 0d;
                data.Maxvalue = 0d;
                data.RT_From = 0d;
                data.RT_To = 0d;
                data.RT_From_y = 0d;
                data.RT_To_y = 0d;
                data.Peak_Width = 0d;
                data.Baseline = 0d;
                data.Ja = "0";
            }
        }

        /// <summary>
        /// Writes each snapshot back into its compound. Areas are cloned again, so the snapshot
        /// stays unchanged and can be restored a second time. Null snapshots, and snapshots without
        /// a compound, are skipped.
        /// </summary>
        static void RestoreScenarioCompoundSnapshots(List<ScenarioCompoundSnapshot> snapshots)
        {
            if (snapshots == null)
                return;

            foreach (ScenarioCompoundSnapshot snapshot in snapshots)
            {
                if (snapshot == null || snapshot.Data == null)
                    continue;

                CompoundData data = snapshot.Data;
                data.PeakJudgementTouched = snapshot.PeakJudgementTouched;
                data.Areas = snapshot.Areas == null
                    ? new List<AreaData>()
                    : snapshot.Areas.Select(CloneScenarioArea).Where(area => area != null).ToList();
                data.TimeFrom = snapshot.TimeFrom;
                data.TimeMiddle = snapshot.TimeMiddle;
                data.TimeTo = snapshot.TimeTo;
                data.Integral = snapshot.Integral;
                data.RT = snapshot.RT;
                data.Maxvalue = snapshot.Maxvalue;
                data.RT_From = snapshot.RT_From;
                data.RT_To = snapshot.RT_To;
                data.RT_From_y = snapshot.RT_From_y;
                data.RT_To_y = snapshot.RT_To_y;
                data.Peak_Width = snapshot.Peak_Width;
                data.Baseline = snapshot.Baseline;
                data.Ja = snapshot.Ja;
                data.Area_value = snapshot.Area_value;
                data.Intensity_threshold = snapshot.Intensity_threshold;
            }
        }

        /// <summary>
        /// Finds the smallest and largest X across every non-empty series. For example, one series
        /// spanning 1 to 5 and another spanning 3 to 9 give 1 to 9. Returns false when there is no
        /// data or when all points share one X, because the range must be strictly increasing.
        /// </summary>
        static bool TryGetScenarioSeriesRange(List<CompoundData> compounds, out double minX, out double maxX)
        {
            minX = double.MaxValue;
            maxX = double.MinValue;

            if (compounds == null)
                return false;

            foreach (CompoundData data in compounds.Where(data => data != null && data.SeriesPoints != null && data.SeriesPoints.Length > 0))
            {
                minX = Math.Min(minX, data.SeriesPoints.Min(point => point.X));
                maxX = Math.Max(maxX, data.SeriesPoints.Max(point => point.X));
            }

            return minX < maxX && minX != double.MaxValue && maxX != double.MinValue;
        }

        /// <summary>
        /// Spans the earliest TimeFrom to the latest TimeTo over areas of positive width. The
        /// sentinel values make the result false when no such area exists.
        /// </summary>
        static bool TryGetScenarioPeakRange(List<ScenarioCompoundSnapshot> snapshots, out double minX, out double maxX)
        {
            minX = double.MaxValue;
            maxX = double.MinValue;

            if (snapshots == null)
                return false;

            foreach (AreaData area in snapshots
                .Where(snapshot => snapshot != null && snapshot.Areas != null)
                .SelectMany(snapshot => snapshot.Areas)
                .Where(area => area != null))
            {
                if (area.TimeTo <= area.TimeFrom)
                    continue;
                minX = Math.Min(minX, area.TimeFrom);
                maxX = Math.Max(maxX, area.TimeTo);
            }

            return minX < maxX && minX != double.MaxValue && maxX != double.MinValue;
        }

        /// <summary>
        /// Sets the first X axis to the full series extent. Nothing changes when there is no chart
        /// or axis, or when the range is empty.
        /// </summary>
        void SetScenarioChartFullRange(List<CompoundData> compounds)
        {
            LightningChart chart = UIManager.Instance.ChartSingle;
            if (chart == null || chart.ViewXY == null || chart.ViewXY.XAxes.Count == 0)
                return;

            double minX;
            double maxX;
            if (!TryGetScenarioSeriesRange(compounds, out minX, out maxX))
                return;

            chart.ViewXY.XAxes[0].SetRange(minX, maxX);
        }
    }
}
