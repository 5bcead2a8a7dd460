/*
 * Builds and drives a split chromatogram view, with a front-sample chart stacked above the
 * existing overlay chart in a three-row grid and a draggable divider between them.
 * CreateChromatogramPlots builds the grid and InitializeSplitChromatogramBehavior hooks the
 * events. SetSplitChromatogramEnabled shows or hides the top rows and creates the front chart on
 * first use. The two X axes are kept in step by SynchronizeSplitTimeRange, with a shared flag so
 * one axis change does not echo back. Left-dragging on the front chart selects a peak range for
 * the first selected sample's compounds, and the split state, style and row ratio round-trip
 * through XML attributes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.SeriesXY;

namespace ComponentAnalysisEditor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the grid and assigns the header, host and splitter fields that
        /// SetSplitChromatogramEnabled later resizes and toggles. chartSingle must already exist,
        /// because it is moved into the bottom host here.
        /// </summary>
        private Grid CreateChromatogramPlots()
        {
			chromatogramPlots = new Grid();
			// Row 0 holds the front host and row 1 holds the splitter. Both start at zero height,
			// so the grid opens showing only the overlay row.
			chromatogramPlots.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0) });
			chromatogramPlots.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0) });
			chromatogramPlots.RowDefinitions.Add(new RowDefinition());

			frontChromatogramHeader = CreateChromatogramHeader("Front sample");
			overlayChromatogramHeader = CreateChromatogramHeader("Overlay (all selected samples)");
			// The front host has no Grid.SetRow call, so it sits in row 0 by default. The front
			// chart itself is added later by EnsureFrontSampleChart.
			frontChromatogramHost = new DockPanel { Visibility = Visibility.Collapsed };
			DockPanel.SetDock(frontChromatogramHeader, Dock.Top);
			frontChromatogramHost.Children.Add(frontChromatogramHeader);
			chromatogramPlots.Children.Add(frontChromatogramHost);

			// PreviousAndNext makes the splitter trade height between rows 0 and 2.
			// CaptureSplitChromatogramRatio later reads the heights that result from dragging it.
			chromatogramSplitDivider = new GridSplitter
			{
				Height = 5,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				VerticalAlignment = VerticalAlignment.Stretch,
				ResizeDirection = GridResizeDirection.Rows,
				ResizeBehavior = GridResizeBehavior.PreviousAndNext,
				Background = new SolidColorBrush(Color.FromRgb(110, 110, 110)),
				Visibility = Visibility.Collapsed,
				ToolTip = "Drag to resize the two chromatograms."
			};
			Grid.SetRow(chromatogramSplitDivider, 1);
			chromatogramPlots.Children.Add(chromatogramSplitDivider);

			var bottomChromatogramHost = new DockPanel();
			// The overlay header is only needed to tell the two charts apart, so it stays hidden
			// until split mode is enabled.
			overlayChromatogramHeader.Visibility = Visibility.Collapsed;
			DockPanel.SetDock(overlayChromatogramHeader, Dock.Top);
			bottomChromatogramHost.Children.Add(overlayChromatogramHeader);
			Grid.SetColumn(chartSingle, 0);
			Grid.SetRow(chartSingle, 0);
			bottomChromatogramHost.Children.Add(chartSingle);
			Grid.SetRow(bottomChromatogramHost, 2);
			chromatogramPlots.Children.Add(bottomChromatogramHost);
			return chromatogramPlots;
		}

		private static TextBlock CreateChromatogramHeader(string text)
		{
			return new TextBlock
			{
				Text = text,
				Padding = new Thickness(8, 3, 8, 3),
				FontSize = 12,
				FontWeight = FontWeights.SemiBold,
				TextTrimming = TextTrimming.CharacterEllipsis,
				Background = new SolidColorBrush(Color.FromRgb(50, 50, 50)),
				Foreground = Brushes.White
			};
		}

        /// <summary>
        /// Must run after CreateChromatogramPlots. The initialized flag is set first because
        /// SetSplitChromatogramEnabled, reached through ApplyRestoredSplitChromatogramLayout, stops
        /// before building the front chart while the flag is false. The lambda is kept in a field
        /// so DisposeSplitChromatogram can unsubscribe the same delegate.
        /// </summary>
        private void InitializeSplitChromatogramBehavior()
        {
			splitChromatogramInitialized = true;
			UIManager.Instance.ChartUpdated += OverlayChromatogramUpdated;
			overlayTimeRangeChanged = (sender, args) => SynchronizeSplitTimeRange(false);
			chartSingle.ViewXY.XAxes[0].RangeChanged += overlayTimeRangeChanged;
			ApplyRestoredSplitChromatogramLayout();
		}

		/// <summary>
		/// Can be called before the grid exists, in which case only the flag is stored, or before
		/// initialization, in which case only the layout changes. The ratio is captured before the
		/// flag is cleared, because CaptureSplitChromatogramRatio returns early when split mode is
		/// already off.
		/// </summary>
		private void SetSplitChromatogramEnabled(bool enabled)
		{
			if (!enabled) CancelFrontPeakRangeSelection();
			if (!enabled && splitChromatogramEnabled) CaptureSplitChromatogramRatio();
			splitChromatogramEnabled = enabled;
			if (chromatogramPlots == null) return;

			var visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
			frontChromatogramHost.Visibility = visibility;
			chromatogramSplitDivider.Visibility = visibility;
			overlayChromatogramHeader.Visibility = visibility;
			// Example: with a ratio of 0.4 the rows become 0.4*, 5 px and 0.6*. When split mode is
			// disabled they become 0, 0 and 1*.
			chromatogramPlots.RowDefinitions[0].Height = enabled
				? new GridLength(splitChromatogramTopRatio, GridUnitType.Star)
				: new GridLength(0);
			chromatogramPlots.RowDefinitions[1].Height = new GridLength(enabled ? 5 : 0);
			chromatogramPlots.RowDefinitions[2].Height = enabled
				? new GridLength(1 - splitChromatogramTopRatio, GridUnitType.Star)
				: new GridLength(1, GridUnitType.Star);
			if (!splitChromatogramInitialized) return;
			if (enabled)
			{
				EnsureFrontSampleChart();
				RefreshSplitChromatogramPreview();
			}
			UpdateSwitchStyleComboBoxSelection(UIManager.Instance.ChartDisplayStyleName);
		}

		/// <summary>
		/// Creates the front chart only once and reuses it until DisposeSplitChromatogram sets it
		/// to null. The primary button is given no zoom action, so left-drag is left free for the
		/// peak-range handlers, while the secondary button pans.
		/// </summary>
		private void EnsureFrontSampleChart()
		{
			if (frontSampleChart != null) return;
			frontSampleChart = new LightningChart { Margin = new Thickness(1) };
			frontSampleChart.ChartRenderOptions.UpdateType = ChartUpdateTypes.Sync;
			frontSampleChart.Title.Visible = false;
			frontSampleChart.ToolTip = "Drag to quantify the selected transitions of the Front Displayed Sample only. Click to clear only that sample's peak ranges. Right-drag or zoom to move both time axes.";
			var view = frontSampleChart.ViewXY;
			view.AxisLayout.AutoAdjustMargins = false;
			view.ZoomPanOptions.PanDirection = Arction.Wpf.Charting.PanDirection.Both;
			view.ZoomPanOptions.DevicePrimaryButtonAction = UserInteractiveDeviceButtonAction.None;
			view.ZoomPanOptions.DeviceSecondaryButtonAction = UserInteractiveDeviceButtonAction.Pan;
			view.ZoomPanOptions.AutoYFit.Enabled = true;
			view.XAxes[0].AllowScrolling = true;
			view.XAxes[0].Title.Text = "Retention time (min)";
			view.XAxes[0].LabelTicksGap = 0;
			view.XAxes[0].AutoDivSeparationPercent = 50;
			view.YAxes[0].LabelTicksGap = 0;
			view.YAxes[0].AutoDivSeparationPercent = 50;
			view.YAxes[0].AutoFormatLabels = false;
			view.YAxes[0].LabelsNumberFormat = "0.0E+00";
			view.YAxes[0].Title.Visible = false;
			view.YAxes[0].MinorGrid.Visible = false;
			view.YAxes[0].Minimum = 0;
			view.LegendBoxes[0].Layout = LegendBoxLayout.Vertical;
			view.LegendBoxes[0].Position = LegendBoxPositionXY.RightCenter;
			// The selection band starts at 0..0 and hidden, and users cannot move it. Only the
			// mouse handlers set its edges and visibility.
			frontPeakRangeBand = new Band
			{
				AssignXAxisIndex = 0,
				ValueBegin = 0,
				ValueEnd = 0,
				Visible = false,
				ShowInLegendBox = false,
				AllowUserInteraction = false,
				AllowMoveByUser = false,
				AllowResizeByUser = false
			};
			frontPeakRangeBand.Fill.Color = Color.FromArgb(100, 255, 255, 255);
			frontPeakRangeBand.Fill.GradientFill = GradientFill.Linear;
			view.Bands.Add(frontPeakRangeBand);
			frontSampleChart.MouseDown += OnMouseDownFrontSample;
			frontSampleChart.MouseMove += OnMouseMoveFrontSample;
			frontSampleChart.MouseUp += OnMouseUpFrontSample;
			frontSampleChart.LostMouseCapture += OnFrontSampleLostMouseCapture;
			// Stored in a field so DisposeSplitChromatogram can remove the same handler.
			frontTimeRangeChanged = (sender, args) => SynchronizeSplitTimeRange(true);
			view.XAxes[0].RangeChanged += frontTimeRangeChanged;
			frontChromatogramHost.Children.Add(frontSampleChart);
		}

		private void OverlayChromatogramUpdated(object sender, EventArgs e)
		{
			RefreshSplitChromatogramPreview();
		}

		/// <summary>
		/// Copies the overlay's look and X range onto the front chart, then has UIManager draw the
		/// front sample into it. Any drag in progress is cancelled because the series are being
		/// redrawn. The sync flag blocks the SetRange below from echoing back to the overlay, and
		/// the finally block restores both EndUpdate and the flag even if rendering throws.
		/// </summary>
		private void RefreshSplitChromatogramPreview()
		{
			if (!splitChromatogramInitialized || !splitChromatogramEnabled || frontSampleChart == null) return;
			CancelFrontPeakRangeSelection();
			synchronizingSplitTimeRange = true;
			frontSampleChart.BeginUpdate();
			try
			{
				var overlay = chartSingle.ViewXY;
				var front = frontSampleChart.ViewXY;
				// The theme is assigned before the individual colours below, so those explicit
				// copies are applied after it. It is only assigned when it differs from the
				// overlay's.
				if (frontSampleChart.ColorTheme != chartSingle.ColorTheme)
					frontSampleChart.ColorTheme = chartSingle.ColorTheme;
				frontSampleChart.ChartBackground.Color = chartSingle.ChartBackground.Color;
				frontSampleChart.ChartBackground.GradientFill = chartSingle.ChartBackground.GradientFill;
				front.GraphBackground.Color = overlay.GraphBackground.Color;
				front.GraphBackground.GradientFill = overlay.GraphBackground.GradientFill;
				front.XAxes[0].LabelsColor = overlay.XAxes[0].LabelsColor;
				front.YAxes[0].LabelsColor = overlay.YAxes[0].LabelsColor;
				front.YAxes[0].MajorDivTickStyle.Color = overlay.YAxes[0].MajorDivTickStyle.Color;
				front.XAxes[0].MajorGrid.Visible = overlay.XAxes[0].MajorGrid.Visible;
				front.YAxes[0].MajorGrid.Visible = overlay.YAxes[0].MajorGrid.Visible;
				front.LegendBoxes[0].Visible = overlay.LegendBoxes[0].Visible;
				front.DataCursor.Visible = UIManager.Instance.EnableCursorTracking;
				front.DataCursor.ShowTag = false;
				front.DataCursor.ShowColorIndicator = false;
				front.DataCursor.Results.UseSeriesTitleColor = false;
				front.DataCursor.Results.TitleFont.Size = 10;
				front.DataCursor.Results.DataRowFont.Size = 8;
				front.XAxes[0].SetRange(overlay.XAxes[0].Minimum, overlay.XAxes[0].Maximum);
				UIManager.Instance.RenderFrontSamplePreview(frontSampleChart);
				var selectedSamples = UIManager.Instance.CurrentSelectedSamples;
				// A null sample list or an empty one both fail the Count > 0 test, so the header
				// then reads "(none)".
				string title = selectedSamples?.Count > 0 ? selectedSamples[0].Name : "(none)";
				frontChromatogramHeader.Text = "Front sample: " + title;
				frontChromatogramHeader.ToolTip = title;
			}
			finally
			{
				frontSampleChart.EndUpdate();
				synchronizingSplitTimeRange = false;
			}
		}

		/// <summary>
		/// fromFront selects the direction of the copy. Calling SetRange on the target raises that
		/// axis's RangeChanged, which re-enters here with the opposite direction; the flag makes
		/// that nested call return at once.
		/// </summary>
		private void SynchronizeSplitTimeRange(bool fromFront)
		{
			if (synchronizingSplitTimeRange || !splitChromatogramEnabled || frontSampleChart == null) return;
			synchronizingSplitTimeRange = true;
			try
			{
				var sourceAxis = fromFront
					? frontSampleChart.ViewXY.XAxes[0]
					: chartSingle.ViewXY.XAxes[0];
				var targetAxis = fromFront
					? chartSingle.ViewXY.XAxes[0]
					: frontSampleChart.ViewXY.XAxes[0];
				if (sourceAxis.Minimum != targetAxis.Minimum || sourceAxis.Maximum != targetAxis.Maximum)
					targetAxis.SetRange(sourceAxis.Minimum, sourceAxis.Maximum);
			}
			finally
			{
				synchronizingSplitTimeRange = false;
			}
		}

		/// <summary>
		/// All of these must hold: split mode is on, the chart exists and is enabled, the shared
		/// peak-range check passes, range mode is off, at least one series is plotted, and at least
		/// one compound is selected. A null compound list compares false against 0.
		/// </summary>
		private bool CanSelectFrontPeakRange()
		{
			return splitChromatogramEnabled &&
				frontSampleChart != null &&
				frontSampleChart.IsEnabled &&
				CanSelectPeakRange() &&
				!showChromatogramRangeMode &&
				frontSampleChart.ViewXY.PointLineSeries.Count > 0 &&
				UIManager.Instance.CurrentSelectedCompounds?.Count > 0;
		}

		/// <summary>
		/// Rejects positions outside the chart's actual size and charts with no series. Otherwise
		/// it converts the pixel X to an axis value and takes the NearestX that the first series
		/// reports for it, so range edges fall on that series' X values.
		/// </summary>
		private bool TryGetFrontPeakRangeTime(Point position, out double time)
		{
			time = 0;
			if (frontSampleChart == null ||
				position.X < 0 || position.Y < 0 ||
				position.X > frontSampleChart.ActualWidth || position.Y > frontSampleChart.ActualHeight ||
				frontSampleChart.ViewXY.PointLineSeries.Count == 0)
				return false;
			frontSampleChart.ViewXY.XAxes[0].CoordToValue(
				(int)position.X,
				out double value,
				true,
				true);
			// NaN or infinite results make the method return false, so the caller ignores that
			// position.
			time = frontSampleChart.ViewXY.PointLineSeries[0].SolveYValueAtXValue(value).NearestX;
			return !double.IsNaN(time) && !double.IsInfinity(time);
		}

		/// <summary>
		/// Compares the compound snapshot taken at mouse-down element by element, in order, and the
		/// sample by reference. Any change to the selection during a drag makes this return false,
		/// and the handlers then cancel the drag.
		/// </summary>
		private bool FrontPeakRangeTargetsUnchanged()
		{
			var uiManager = UIManager.Instance;
			return frontPeakRangeTargets != null &&
				uiManager.CurrentSelectedCompounds != null &&
				frontPeakRangeTargets.SequenceEqual(uiManager.CurrentSelectedCompounds) &&
				ReferenceEquals(frontPeakRangeSample, uiManager.CurrentSelectedSamples?.FirstOrDefault());
		}

		/// <summary>
		/// Limits the range to selected compounds that also appear in the first sample's Data.
		/// Example: if A, B and C are selected and the sample holds B and C, only B and C are
		/// changed. If none match, or the sample or its Data is null, nothing is applied.
		/// </summary>
		private void ApplyFrontSamplePeakRange(double begin, double end, bool clear)
		{
			var uiManager = UIManager.Instance;
			var sample = uiManager.CurrentSelectedSamples?.FirstOrDefault();
			if (sample?.Data == null || uiManager.CurrentSelectedCompounds == null) return;
			var sampleCompounds = new HashSet<CompoundData>(sample.Data);
			var targets = uiManager.CurrentSelectedCompounds
				.Where(sampleCompounds.Contains)
				.ToArray();
			if (targets.Length == 0) return;
			ApplyPeakRangeToCompounds(targets, begin, end, clear);
		}

		/// <summary>
		/// Cancels both the overlay drag and the front drag first, so only one gesture is active at
		/// a time. A null GetNextAreaBand result also blocks selection. The dragging flag is set
		/// last, after the band is shown at zero width. On any exception the state is reset and the
		/// message is shown in the status bar.
		/// </summary>
		private void OnMouseDownFrontSample(object sender, MouseButtonEventArgs e)
		{
			if (e.ChangedButton != MouseButton.Left) return;
			CancelOverlayPeakRangeSelection();
			CancelFrontPeakRangeSelection();
			if (!CanSelectFrontPeakRange() || GetNextAreaBand() == null) return;
			try
			{
				if (!TryGetFrontPeakRangeTime(e.GetPosition(frontSampleChart), out double time)) return;
				frontPeakRangeStartTime = time;
				frontPeakRangeTargets = UIManager.Instance.CurrentSelectedCompounds.ToArray();
				frontPeakRangeSample = UIManager.Instance.CurrentSelectedSamples?.FirstOrDefault();
				frontSampleChart.BeginUpdate();
				try
				{
					frontPeakRangeBand.ValueBegin = time;
					frontPeakRangeBand.ValueEnd = time;
					frontPeakRangeBand.Visible = true;
				}
				finally { frontSampleChart.EndUpdate(); }
				frontPeakRangeDragging = true;
			}
			catch (Exception ex)
			{
				CancelFrontPeakRangeSelection();
				UIManager.Instance.SetOperationStatus("Peak range selection failed: " + ex.Message);
			}
		}

		private void OnMouseMoveFrontSample(object sender, MouseEventArgs e)
		{
			// Runs on every move, even when no front drag is active, so a stale overlay drag is
			// dropped as soon as the pointer is over this chart.
			CancelOverlayPeakRangeSelection();
			if (!frontPeakRangeDragging)
				return;
			// The drag is cancelled if the left button was released elsewhere, if selection is no
			// longer allowed, or if the sample or compound selection changed since mouse-down.
			if (e.LeftButton != MouseButtonState.Pressed ||
				!CanSelectFrontPeakRange() ||
				!FrontPeakRangeTargetsUnchanged())
			{
				CancelFrontPeakRangeSelection();
				return;
			}
			try
			{
				if (!TryGetFrontPeakRangeTime(e.GetPosition(frontSampleChart), out double time))
					return;
				frontSampleChart.BeginUpdate();
				try
				{
					// The start edge stays fixed and the end follows the pointer. The end may be
					// lower than the start when dragging left, because the order is sorted at
					// mouse-up.
					frontPeakRangeBand.ValueBegin = frontPeakRangeStartTime;
					frontPeakRangeBand.ValueEnd = time;
				}
				finally { frontSampleChart.EndUpdate(); }
			}
			catch (Exception ex)
			{
				CancelFrontPeakRangeSelection();
				UIManager.Instance.SetOperationStatus("Peak range selection failed: " + ex.Message);
			}
		}

		/// <summary>
		/// Applies the finished drag. The finally block cancels the drag on every exit path,
		/// including the early returns and exceptions.
		/// </summary>
		private void OnMouseUpFrontSample(object sender, MouseButtonEventArgs e)
		{
			if (e.ChangedButton != MouseButton.Left) return;
            CancelOverlayPeakRangeSelection();
            if (!frontPeakRangeDragging) return;
			try
			{
				if (!CanSelectFrontPeakRange() ||
					!FrontPeakRangeTargetsUnchanged() ||
					!TryGetFrontPeakRangeTime(e.GetPosition(frontSampleChart), out double time))
					return;
				double begin = frontPeakRangeStartTime;
				// A drag shorter than 0.000001 counts as a click and clears the ranges instead.
				// Example: start 4.2 and end 4.2 clears; start 6.1 and end 5.3 applies the range
				// 5.3 to 6.1.
				bool clear = Math.Abs(time - begin) < 0.000001;
				// Cancelling before applying hides the band and resets the drag state before
				// ApplyPeakRangeToCompounds and the refresh run.
				CancelFrontPeakRangeSelection();
				ApplyFrontSamplePeakRange(Math.Min(begin, time), Math.Max(begin, time), clear);
				RefreshPeakRangeSelection();
			}
			catch (Exception ex)
			{
				UIManager.Instance.SetOperationStatus("Peak range selection failed: " + ex.Message);
			}
			finally
			{
				CancelFrontPeakRangeSelection();
			}
		}

		/// <summary>
		/// The cancel is deferred to Input priority so that capture which is lost and then regained
		/// does not end the drag. The gesture version is captured here so that a callback belonging
		/// to an older gesture does nothing once a new one has started.
		/// </summary>
		private void OnFrontSampleLostMouseCapture(object sender, MouseEventArgs e)
		{
			if (!frontPeakRangeDragging || frontSampleChart == null)
				return;
			int gestureVersion = frontPeakRangeGestureVersion;
			frontSampleChart.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
			{
				if (gestureVersion == frontPeakRangeGestureVersion &&
					frontPeakRangeDragging &&
					frontSampleChart != null &&
					!frontSampleChart.IsMouseCaptureWithin)
					CancelFrontPeakRangeSelection();
			}));
		}

		/// <summary>
		/// Incrementing the version invalidates any pending lost-capture callback. This method can
		/// run before the front chart exists, because the band may still be null.
		/// </summary>
		private void CancelFrontPeakRangeSelection()
		{
			frontPeakRangeGestureVersion++;
			frontPeakRangeDragging = false;
			frontPeakRangeTargets = null;
			frontPeakRangeSample = null;
			if (frontPeakRangeBand != null)
				frontPeakRangeBand.Visible = false;
		}

        /// <summary>
        /// Acts only while an overlay drag is flagged. It then clears the flag and hides the
        /// overlay's band.
        /// </summary>
        private void CancelOverlayPeakRangeSelection()
        {
            if (!dragChartSingle)
                return;
            dragChartSingle = false;
            var band = GetNextAreaBand();
            if (band != null)
                band.Visible = false;
        }

		/// <summary>
		/// Reads the rendered heights of rows 0 and 2 and clamps the ratio to between 0.15 and
		/// 0.85. Example: 300 and 500 give 0.375; 50 and 950 give 0.05, which is raised to 0.15. A
		/// total of zero, as happens before layout, leaves the ratio unchanged.
		/// </summary>
		private void CaptureSplitChromatogramRatio()
		{
			if (!splitChromatogramEnabled || chromatogramPlots == null) return;
			double frontHeight = chromatogramPlots.RowDefinitions[0].ActualHeight;
			double overlayHeight = chromatogramPlots.RowDefinitions[2].ActualHeight;
			double total = frontHeight + overlayHeight;
			if (total > 0)
				splitChromatogramTopRatio = Math.Max(0.15, Math.Min(0.85, frontHeight / total));
		}

		/// <summary>
		/// Reads the three split attributes and then removes them, so root no longer carries them
		/// after this call.
		/// </summary>
		private void ReadSplitChromatogramLayout(XElement root)
		{
			if (root == null) return;
			// bool.TryParse writes false when it fails, so a missing or invalid attribute leaves
			// split mode off.
			bool.TryParse((string)root.Attribute("McatSplitChromatogram"), out splitChromatogramEnabled);
			restoredSplitChartStyle = NormalizeScenarioStyleName((string)root.Attribute("McatSplitChartStyle"));
			// A ratio that is unparsable, NaN or infinite leaves the previous value in place; any
			// other value is clamped like a captured ratio.
			if (double.TryParse((string)root.Attribute("McatSplitTopRatio"), NumberStyles.Float,
				CultureInfo.InvariantCulture, out double ratio) && !double.IsNaN(ratio) && !double.IsInfinity(ratio))
				splitChromatogramTopRatio = Math.Max(0.15, Math.Min(0.85, ratio));
			root.Attribute("McatSplitChromatogram")?.Remove();
			root.Attribute("McatSplitChartStyle")?.Remove();
			root.Attribute("McatSplitTopRatio")?.Remove();
		}

		/// <summary>
		/// Returns while not yet initialized, leaving the restored values in their fields until
		/// InitializeSplitChromatogramBehavior calls this method. The style is applied once and
		/// then set to null so later calls do not reapply it.
		/// </summary>
		private void ApplyRestoredSplitChromatogramLayout()
		{
			if (!splitChromatogramInitialized) return;
			if (!string.IsNullOrEmpty(restoredSplitChartStyle))
			{
				ApplyScenarioChartStyle(restoredSplitChartStyle);
				restoredSplitChartStyle = null;
			}
			SetSplitChromatogramEnabled(splitChromatogramEnabled);
		}

		/// <summary>
		/// Captures the ratio first so a splitter position the user dragged is saved. The "R"
		/// format with the invariant culture matches the parse in ReadSplitChromatogramLayout.
		/// </summary>
		private void WriteSplitChromatogramLayout(XElement root)
		{
			if (root == null) return;
			CaptureSplitChromatogramRatio();
			root.SetAttributeValue("McatSplitChromatogram", splitChromatogramEnabled);
			root.SetAttributeValue("McatSplitChartStyle", UIManager.Instance.ChartDisplayStyleName);
			root.SetAttributeValue("McatSplitTopRatio",
				splitChromatogramTopRatio.ToString("R", CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// Undoes the initialization. Clearing the initialized flag stops
		/// RefreshSplitChromatogramPreview and later SetSplitChromatogramEnabled calls from
		/// touching the charts. Once the front chart is set to null, a later EnsureFrontSampleChart
		/// call builds a fresh chart and band.
		/// </summary>
		private void DisposeSplitChromatogram()
		{
			CancelFrontPeakRangeSelection();
			splitChromatogramInitialized = false;
			UIManager.Instance.ChartUpdated -= OverlayChromatogramUpdated;
			if (overlayTimeRangeChanged != null)
				chartSingle.ViewXY.XAxes[0].RangeChanged -= overlayTimeRangeChanged;
			if (frontSampleChart != null)
			{
				frontSampleChart.MouseDown -= OnMouseDownFrontSample;
				frontSampleChart.MouseMove -= OnMouseMoveFrontSample;
				frontSampleChart.MouseUp -= OnMouseUpFrontSample;
				frontSampleChart.LostMouseCapture -= OnFrontSampleLostMouseCapture;
				frontSampleChart.ViewXY.XAxes[0].RangeChanged -= frontTimeRangeChanged;
				frontChromatogramHost.Children.Remove(frontSampleChart);
				frontSampleChart.Dispose();
				frontSampleChart = null;
				frontPeakRangeBand = null;
			}
		}

        public string str { get; set; }
        public DateTime datetime_limit { get; set; }
        public bool lisencefile { get; set; }
        internal bool IsLicenseFreeAccessActive => licenseFreeAccessActive;
        internal bool CanStartWithLicense { get; private set; }
        /// <summary>
        /// The checks run in order: not authenticated, then trial, then DateTime.MinValue meaning
        /// dongle, then a dated expiry. The trial end is exclusive, so one day is subtracted to
        /// show the last valid day.
        /// </summary>
        internal string LicensePeriodDisplayText
        {
            get
            {
                if (!lisencefile) return "Not authenticated (read-only)";
                if (licenseFreeAccessActive)
                    return "Trial: " +
                        LicenseFreeAccessStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) +
                        " to " +
                        LicenseFreeAccessEndExclusive.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                if (datetime_limit == DateTime.MinValue) return "USB dongle (no software expiry)";
                try
                {
                    // The text shows datetime_limit plus 30 days. AddDays throws
                    // ArgumentOutOfRangeException near DateTime.MaxValue, and that case is caught
                    // below.
                    return "Valid through " +
                        datetime_limit.AddDays(30).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
                catch (ArgumentOutOfRangeException)
                {
                    return "Expiry date unavailable";
                }
            }
        }
        public bool stack_graph { get; set; }
        public int sample_name_value { get; set; }
        public int themec { get; set; }
    }
}
