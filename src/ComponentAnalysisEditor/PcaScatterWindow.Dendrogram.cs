/*
 * Computes per-compound box-plot statistics and axis ranges, then turns the raw compound-by-sample
 * values into a clustered heat map drawn on a WPF canvas with a dendrogram above it and another
 * beside it. TryBuildDendrogramHeatMapDataCore preprocesses the selected compounds into a
 * DendrogramHeatMapData. BuildDendrogramCore merges the rows of a ClusterMatrix into a ClusterNode
 * tree. PublishDendrogram stores the data in currentDendrogramHeatMap, and RenderDendrogramHeatMap
 * draws it. Drawing needs SampleOrder, CompoundOrder, SampleRoot and CompoundRoot already filled
 * in, and it runs again on viewport resizes and through a dispatcher queue. The flags
 * renderingDendrogramHeatMap and dendrogramRenderQueued keep those triggers from nesting or piling
 * up.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Arction.Wpf.Charting.Axes;

namespace ComponentAnalysisEditor
{
    public partial class PcaScatterWindow : Window
    {
        /// <summary>
        /// Builds one box-plot entry per compound from its finite sample values. Each entry gets
        /// min, max, quartiles, missing count and rate, a zero-variance flag and a count of values
        /// beyond 3×IQR fences. Index is 1-based so it can serve as the x position on the box-plot
        /// axis.
        /// </summary>
        private List<BoxPlotPoint> BuildBoxPlotPoints()
        {
            var results = new List<BoxPlotPoint>();
            // Clamps to the smaller of the name list and the matrix dimension so neither is
            // indexed past its end; the same clamp is used for samples below.
            int compoundCount = Math.Min(rawCompoundNames.Count, rawValuesByCompoundSample.GetLength(0));
            int sampleCount = Math.Min(rawSampleNames.Count, rawValuesByCompoundSample.GetLength(1));

            for (int c = 0; c < compoundCount; c++)
            {
                var values = new List<double>();
                for (int s = 0; s < sampleCount; s++)
                {
                    double value = rawValuesByCompoundSample[c, s];
                    // NaN and infinite entries are treated as missing: they are left out of the
                    // statistics and counted in MissingCount instead.
                    if (!double.IsNaN(value) && !double.IsInfinity(value)) values.Add(value);
                }

                // Sorting is required because min and max are taken as the first and last elements
                // and the list is handed to Quantile.
                values.Sort();
                bool hasValues = values.Count > 0;
                double min = hasValues ? values.First() : 0d;
                double max = hasValues ? values.Last() : 0d;
                double lowerQuartile = hasValues ? Quantile(values, 0.25) : 0d;
                double median = hasValues ? Quantile(values, 0.50) : 0d;
                double upperQuartile = hasValues ? Quantile(values, 0.75) : 0d;
                // Relative tolerance so that large magnitudes are not judged non-constant by
                // rounding noise; for values around 5e6 the tolerance is 5e-6, and for values near
                // zero it never drops below 1e-12.
                double tolerance = Math.Max(1.0, Math.Max(Math.Abs(min), Math.Abs(max))) * 1e-12;
                // A single value or a range inside the tolerance counts as zero variance; such
                // compounds get no outlier count and start unselected.
                bool isZeroVariance = values.Count < 2 || Math.Abs(max - min) <= tolerance;
                double iqr = upperQuartile - lowerQuartile;
                // Fences at Q1 − 3·IQR and Q3 + 3·IQR; with Q1 = 2 and Q3 = 4 (IQR 2) they are −4
                // and 10, so only values below −4 or above 10 count as extreme.
                double extremeLowerLimit = lowerQuartile - 3.0 * iqr;
                double extremeUpperLimit = upperQuartile + 3.0 * iqr;
                int extremeOutlierCount = hasValues && !isZeroVariance
                    ? values.Count(value => value < extremeLowerLimit || value > extremeUpperLimit)
                    : 0;

                results.Add(new BoxPlotPoint
                {
                    Index = c + 1,
                    CompoundIndex = c,
                    CompoundName = rawCompoundNames[c],
                    Count = values.Count,
                    MissingCount = sampleCount - values.Count,
                    MissingRate = sampleCount == 0 ? 1d : (double)(sampleCount - values.Count) / sampleCount,
                    HasValues = hasValues,
                    IsZeroVariance = isZeroVariance,
                    IsSelected = hasValues && !isZeroVariance,
                    ExtremeLowerLimit = extremeLowerLimit,
                    ExtremeUpperLimit = extremeUpperLimit,
                    ExtremeOutlierCount = extremeOutlierCount,
                    Min = min,
                    Q1 = lowerQuartile,
                    Median = median,
                    Q3 = upperQuartile,
                    Max = max,
                    Values = values
                });
            }

            return results;
        }

        /// <summary>
        /// Sets the box-plot axes to cover every box with some padding; it does nothing until both
        /// axes exist.
        /// </summary>
        private void FitBoxPlotToData()
        {
            if (boxXAxis == null || boxYAxis == null) return;
            var validPoints = boxPlotPoints.Where(p => p.HasValues).ToList();
            // With no compound holding values, both axes fall back to the unit range so the chart
            // still has a valid extent.
            if (validPoints.Count == 0)
            {
                boxXAxis.SetRange(0, 1);
                boxYAxis.SetRange(0, 1);
                return;
            }

            double yMin = validPoints.Min(p => p.Min);
            double yMax = validPoints.Max(p => p.Max);
            // A flat y range is widened by 20% of its magnitude, at least 1, so a single level is
            // still visible; all values at 50 give 40..60.
            if (Math.Abs(yMax - yMin) < 1e-12)
            {
                double pad = Math.Max(Math.Abs(yMax) * 0.2, 1.0);
                yMin -= pad;
                yMax += pad;
            }
            else
            {
                // Otherwise 12% of the span is added on each side; yMin 2 and yMax 12 give a pad
                // of 1.2 and a range of 0.8..13.2.
                double pad = (yMax - yMin) * 0.12;
                yMin -= pad;
                yMax += pad;
            }

            // Boxes sit at x = 1..N (Index is c + 1 for every compound, including ones without
            // values), so 0.25..N + 0.75 leaves a margin at both ends.
            boxXAxis.SetRange(0.25, boxPlotPoints.Count + 0.75);
            boxYAxis.SetRange(yMin, yMax);
        }

        private void DendrogramViewport_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Skips resizes during control setup, before any data is published, and the layout
            // changes caused by a render already in progress, which would otherwise recurse.
            if (initializingControls || currentDendrogramHeatMap == null || renderingDendrogramHeatMap) return;
            RenderDendrogramHeatMap();
        }

        /// <summary>
        /// Coalesces render requests into one dispatcher callback at Loaded priority, so layout has
        /// run and the viewport's actual size is current when drawing happens.
        /// </summary>
        private void QueueDendrogramRender()
        {
            if (dendrogramRenderQueued || currentDendrogramHeatMap == null) return;
            dendrogramRenderQueued = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The flag is cleared when the callback starts, so a request made after this point
                // queues a fresh render.
                dendrogramRenderQueued = false;
                // Drawing is skipped when the window is no longer loaded, the data was cleared, or
                // the dendrogram tab is not showing; the viewport size could be stale in those
                // cases.
                if (!IsLoaded || currentDendrogramHeatMap == null || AnalysisTabs.SelectedItem != DendrogramTab) return;
                DendrogramViewport.UpdateLayout();
                RenderDendrogramHeatMap();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Replaces the displayed dendrogram with new data, rebuilds its report, renders
        /// immediately and queues a second render for after layout settles.
        /// </summary>
        private void PublishDendrogram(DendrogramHeatMapData heatMapData)
        {
            // Clearing both fields and disabling the button first means a failure in the report
            // build cannot leave the button pointing at the previous data.
            currentDendrogramReport = null;
            currentDendrogramHeatMap = null;
            DendrogramReportButton.IsEnabled = false;
            currentDendrogramHeatMap = heatMapData;
            currentDendrogramReport = BuildDendrogramReportData(heatMapData);
            // The report button is enabled only when a writer exists and the report was built.
            DendrogramReportButton.IsEnabled = reportWriter != null && currentDendrogramReport != null;
            // Forces layout so the immediate render sizes itself from the current viewport; the
            // queued render repeats it once the tab's layout has settled.
            DendrogramViewport.UpdateLayout();
            RenderDendrogramHeatMap();
            QueueDendrogramRender();
            StatusText.Text = string.Format(CultureInfo.InvariantCulture,
                "Dendrogram + Heat Map: {0} samples x {1} compounds.", heatMapData.SampleNames.Count, heatMapData.CompoundNames.Count);
        }
        /// <summary>
        /// Redraws at the current viewport size and scrolls back to the top-left corner.
        /// </summary>
        private void FitDendrogramToData()
        {
            if (currentDendrogramHeatMap == null) return;
            RenderDendrogramHeatMap();
            DendrogramViewport.ScrollToHorizontalOffset(0);
            DendrogramViewport.ScrollToVerticalOffset(0);
        }

        /// <summary>
        /// Synchronous entry point: captures the current request and builds the heat-map data with
        /// no cancellation.
        /// </summary>
        private bool TryBuildDendrogramHeatMapData(out DendrogramHeatMapData heatMapData, out string error)
        {
            return TryBuildDendrogramHeatMapDataCore(CaptureStatisticsRequest(null, null), System.Threading.CancellationToken.None,
                out heatMapData, out error);
        }

        /// <summary>
        /// Validates the selection, preprocesses each selected compound row, drops rows that fail
        /// scaling, and stores the rest as a compound-by-sample matrix and its transpose.
        /// SampleOrder, CompoundOrder and the tree roots are not set here.
        /// </summary>
        private bool TryBuildDendrogramHeatMapDataCore(StatisticsRequest request,
            System.Threading.CancellationToken cancellation, out DendrogramHeatMapData heatMapData, out string error)
        {
            heatMapData = null;
            error = "";
            int compoundCount = Math.Min(rawCompoundNames.Count, rawValuesByCompoundSample.GetLength(0));
            int sampleCount = Math.Min(rawSampleNames.Count, rawValuesByCompoundSample.GetLength(1));
            // Selected indices at or above the usable compound count are discarded before the size
            // check.
            var selectedCompounds = request.SelectedCompounds.Where(index => index < compoundCount).ToList();
            if (sampleCount < 2 || selectedCompounds.Count < 2)
            {
                error = "use at least two samples and two compounds.";
                return false;
            }

            var processedNames = new List<string>();
            var processedRows = new List<double[]>();
            foreach (int compoundIndex in selectedCompounds)
            {
                // Cancellation is checked once per compound, so a cancelled request stops between
                // rows with an OperationCanceledException.
                cancellation.ThrowIfCancellationRequested();
                var values = new double[sampleCount];
                var missing = new bool[sampleCount];
                for (int s = 0; s < sampleCount; s++)
                {
                    double value = rawValuesByCompoundSample[compoundIndex, s];
                    // NaN and infinity are passed through but flagged as missing, leaving
                    // TryScaleVariable to apply missingValueMode to them.
                    if (double.IsNaN(value) || double.IsInfinity(value)) missing[s] = true;
                    values[s] = value;
                }
                // Compounds that TryScaleVariable rejects are silently skipped, so CompoundNames
                // can be shorter than the selection and its indices refer only to the surviving
                // rows.
                if (!TryScaleVariable(values, missing, missingValueMode,
                    IsLogTransformEnabled(preprocessMode), IsAutoscaleEnabled(preprocessMode), out var processed)) continue;

                processedNames.Add(rawCompoundNames[compoundIndex]);
                processedRows.Add(processed);
            }
            // This second check matters because skipped compounds can leave fewer than two rows
            // even when two or more were selected.
            if (processedRows.Count < 2)
            {
                error = "use at least two compounds with valid variance after preprocessing.";
                return false;
            }

            // Two layouts of the same values: compounds as rows for clustering compounds and for
            // the heat map, samples as rows for clustering samples.
            var compoundByValues = new double[processedRows.Count, sampleCount];
            var sampleByValues = new double[sampleCount, processedRows.Count];
            for (int c = 0; c < processedRows.Count; c++)
            {
                double[] row = processedRows[c];
                for (int s = 0; s < sampleCount; s++)
                {
                    compoundByValues[c, s] = row[s];
                    sampleByValues[s, c] = row[s];
                }
            }

            heatMapData = new DendrogramHeatMapData
            {
                SampleNames = rawSampleNames.Take(sampleCount).ToList(),
                CompoundNames = processedNames,
                SampleGroups = request.SampleGroups.Take(sampleCount).ToList(),
                ValuesByCompoundSample = compoundByValues,
                SampleMatrix = new ClusterMatrix
                {
                    Names = rawSampleNames.Take(sampleCount).ToList(),
                    Values = sampleByValues
                },
                CompoundMatrix = new ClusterMatrix
                {
                    Names = processedNames,
                    Values = compoundByValues
                }
            };
            return true;
        }

        /// <summary>
        /// Replaces the dendrogram canvas content with a single grey message in its top-left
        /// corner, sized to at least 640×420 or the viewport less 20 px.
        /// </summary>
        private void ShowDendrogramMessage(string message)
        {
            DendrogramCanvas.Children.Clear();
            DendrogramCanvas.Width = Math.Max(640, DendrogramViewport.ActualWidth - 20);
            DendrogramCanvas.Height = Math.Max(420, DendrogramViewport.ActualHeight - 20);
            var text = new TextBlock
            {
                Text = message ?? "",
                Foreground = new SolidColorBrush(Color.FromRgb(75, 85, 99)),
                FontSize = 13
            };
            Canvas.SetLeft(text, 24);
            Canvas.SetTop(text, 24);
            DendrogramCanvas.Children.Add(text);
        }

        /// <summary>
        /// Redraws the whole canvas from currentDendrogramHeatMap: the sample tree above, the
        /// compound tree to the left, the heat-map bitmap, group markers, labels on two sides, a
        /// legend and two titles. It returns without drawing until both tree roots exist.
        /// </summary>
        private void RenderDendrogramHeatMap()
        {
            DendrogramHeatMapData data = currentDendrogramHeatMap;
            if (data == null || data.SampleRoot == null || data.CompoundRoot == null) return;
            // Marks the render in progress so size changes caused by resizing the canvas do not
            // start a nested render; the finally block always clears it.
            renderingDendrogramHeatMap = true;
            try
            {
                DendrogramCanvas.Children.Clear();

                // Fixed bands around the heat map: compound tree on the left, compound labels and
                // legend on the right, sample tree on top, rotated sample labels below, and a
                // footer.
                const double dendrogramWidth = 170;
                const double labelWidth = 220;
                const double rightMargin = 28;
                const double topHeight = 138;
                const double bottomHeight = 150;
                const double footerHeight = 24;
                int sampleCount = data.SampleOrder.Count;
                int compoundCount = data.CompoundOrder.Count;

                double viewportWidth = Math.Max(760, DendrogramViewport.ActualWidth - 20);
                double viewportHeight = Math.Max(500, DendrogramViewport.ActualHeight - 20);
                double availableHeatWidth = Math.Max(180, viewportWidth - dendrogramWidth - labelWidth - rightMargin);
                double availableHeatHeight = Math.Max(180, viewportHeight - topHeight - bottomHeight - footerHeight);
                // Cells use the space left by the bands, clamped to 12–64 px wide. In a 1180 px
                // viewport 762 px remain, so 20 samples get 38.1 px each, while 100 samples hit
                // the 12 px floor and make the canvas 1618 px wide, which the viewport then
                // scrolls.
                double cellWidth = Math.Max(12, Math.Min(64, availableHeatWidth / Math.Max(1, sampleCount)));
                // Same fit vertically with a 12–34 px clamp; 468 px of space for 30 compounds
                // gives 15.6 px rows.
                double cellHeight = Math.Max(12, Math.Min(34, availableHeatHeight / Math.Max(1, compoundCount)));
                double heatWidth = cellWidth * sampleCount;
                double heatHeight = cellHeight * compoundCount;
                double heatLeft = dendrogramWidth;
                double heatTop = topHeight;
                // The canvas is never smaller than the viewport and grows past it when the minimum
                // cell size pushes the heat map beyond the visible area.
                double canvasWidth = Math.Max(viewportWidth, heatLeft + heatWidth + labelWidth + rightMargin);
                double canvasHeight = Math.Max(viewportHeight, heatTop + heatHeight + bottomHeight + footerHeight);
                DendrogramCanvas.Width = canvasWidth;
                DendrogramCanvas.Height = canvasHeight;

                // Maps each original sample index to the x centre of its column in display order;
                // tree leaves are placed by looking up these positions.
                var leafCenters = new Dictionary<int, double>();
                for (int p = 0; p < sampleCount; p++) leafCenters[data.SampleOrder[p]] = heatLeft + ((p + 0.5) * cellWidth);
                var compoundCenters = new Dictionary<int, double>();
                for (int p = 0; p < compoundCount; p++) compoundCenters[data.CompoundOrder[p]] = heatTop + ((p + 0.5) * cellHeight);

                // The sample tree hangs from 10 px above the heat map up to y = 24. maxDistance is
                // floored at 1e-12 so a root at height 0 does not divide by zero.
                DrawSampleDendrogramNode(data.SampleRoot, leafCenters, heatTop - 10, 24, Math.Max(data.SampleRoot.Height, 1e-12));
                DrawCompoundDendrogramNode(data.CompoundRoot, compoundCenters, heatLeft - 6, 28, Math.Max(data.CompoundRoot.Height, 1e-12));

                // The scale is symmetric around zero and is stored on the data alongside the drawn
                // values.
                double colorScale = GetDendrogramHeatMapColorScale(data.ValuesByCompoundSample);
                data.ColorScale = colorScale;
                // The bitmap has one pixel per cell and is stretched with nearest-neighbour
                // scaling, so each cell stays a sharp solid block at any size.
                var heatImage = new Image
                {
                    Source = CreateDendrogramHeatMapBitmap(data, colorScale),
                    Width = heatWidth,
                    Height = heatHeight,
                    Stretch = Stretch.Fill,
                    SnapsToDevicePixels = true
                };
                RenderOptions.SetBitmapScalingMode(heatImage, BitmapScalingMode.NearestNeighbor);
                heatImage.MouseMove += DendrogramHeatMapImage_MouseMove;
                // Keeps the per-cell tooltip, which MouseMove rewrites, visible for up to a
                // minute.
                ToolTipService.SetShowDuration(heatImage, 60000);
                Canvas.SetLeft(heatImage, heatLeft);
                Canvas.SetTop(heatImage, heatTop);
                DendrogramCanvas.Children.Add(heatImage);

                var border = new Rectangle
                {
                    Width = heatWidth,
                    Height = heatHeight,
                    Fill = Brushes.Transparent,
                    Stroke = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
                    StrokeThickness = 1,
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(border, heatLeft);
                Canvas.SetTop(border, heatTop);
                DendrogramCanvas.Children.Add(border);

                for (int position = 0; position < sampleCount; position++)
                {
                    int sampleIndex = data.SampleOrder[position];
                    // SampleGroups is indexed by original sample index, like SampleNames.
                    string group = data.SampleGroups[sampleIndex];
                    Color groupColor = GetSampleGroupDisplayColor(group);
                    var marker = new Rectangle
                    {
                        Width = cellWidth,
                        Height = 7,
                        Fill = new SolidColorBrush(groupColor),
                        ToolTip = string.IsNullOrWhiteSpace(group) ? "All" : group
                    };
                    Canvas.SetLeft(marker, heatLeft + position * cellWidth);
                    Canvas.SetTop(marker, heatTop - 8);
                    DendrogramCanvas.Children.Add(marker);

                    var sampleLabel = new TextBlock
                    {
                        Text = data.SampleNames[sampleIndex],
                        Foreground = new SolidColorBrush(groupColor),
                        FontFamily = new FontFamily("Segoe UI"),
                        FontSize = 10,
                        FontWeight = FontWeights.SemiBold,
                        MaxWidth = 145,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        ToolTip = data.SampleNames[sampleIndex] + " | " + group,
                        RenderTransform = new RotateTransform(58)
                    };
                    Canvas.SetLeft(sampleLabel, heatLeft + ((position + 0.5) * cellWidth) + 3);
                    Canvas.SetTop(sampleLabel, heatTop + heatHeight + 6);
                    DendrogramCanvas.Children.Add(sampleLabel);
                }

                for (int position = 0; position < compoundCount; position++)
                {
                    int compoundIndex = data.CompoundOrder[position];
                    var compoundLabel = new TextBlock
                    {
                        Text = data.CompoundNames[compoundIndex],
                        Foreground = Brushes.Black,
                        FontFamily = new FontFamily("Segoe UI"),
                        FontSize = cellHeight < 14 ? 9 : 10,
                        Width = Math.Max(45, labelWidth - 12),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        ToolTip = data.CompoundNames[compoundIndex]
                    };
                    Canvas.SetLeft(compoundLabel, heatLeft + heatWidth + 8);
                    // Centres a label of about 13 px within its row; with rows of 13 px or less it
                    // is top-aligned instead of shifted upward.
                    Canvas.SetTop(compoundLabel, heatTop + (position * cellHeight) + Math.Max(0, (cellHeight - 13) * 0.5));
                    DendrogramCanvas.Children.Add(compoundLabel);
                }

                AddDendrogramHeatMapLegend(heatLeft + heatWidth + 8, 26, colorScale);
                var sampleTitle = new TextBlock
                {
                    Text = "Sample clustering",
                    Foreground = Brushes.Black,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 11
                };
                // Measuring before layout gives DesiredSize, which is used to centre the title
                // over the heat map.
                sampleTitle.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(sampleTitle, heatLeft + Math.Max(0, (heatWidth - sampleTitle.DesiredSize.Width) * 0.5));
                Canvas.SetTop(sampleTitle, 4);
                DendrogramCanvas.Children.Add(sampleTitle);
                var compoundTitle = new TextBlock
                {
                    Text = "Compound clustering",
                    Foreground = Brushes.Black,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 11,
                    RenderTransform = new RotateTransform(-90)
                };
                Canvas.SetLeft(compoundTitle, 4);
                Canvas.SetTop(compoundTitle, heatTop + Math.Max(120, heatHeight * 0.5 + 55));
                DendrogramCanvas.Children.Add(compoundTitle);
            }
            finally { renderingDendrogramHeatMap = false; }
        }

        /// <summary>
        /// Packs each cell's colour as a 32-bit 0xAARRGGBB integer, fully opaque. On little-endian
        /// machines that is the byte order B, G, R, A that Bgra32 expects. Rows follow
        /// CompoundOrder and columns follow SampleOrder, matching the drawn trees.
        /// </summary>
        private WriteableBitmap CreateDendrogramHeatMapBitmap(DendrogramHeatMapData data, double colorScale)
        {
            int width = data.SampleOrder.Count;
            int height = data.CompoundOrder.Count;
            var pixels = new int[width * height];
            for (int y = 0; y < height; y++)
            {
                int compoundIndex = data.CompoundOrder[y];
                for (int x = 0; x < width; x++)
                {
                    int sampleIndex = data.SampleOrder[x];
                    Color color = GetDendrogramHeatMapColor(data.ValuesByCompoundSample[compoundIndex, sampleIndex], colorScale);
                    pixels[y * width + x] = unchecked((int)0xFF000000) | (color.R << 16) | (color.G << 8) | color.B;
                }
            }

            var bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
            // The stride is four bytes per pixel times the width.
            bitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, width * 4, 0);
            // Freezing makes the bitmap immutable, which WPF requires before it can be shared
            // across threads.
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// Maps the pointer to a cell by its proportional position in the stretched image, then
        /// shows that cell's compound, sample, group and processed value.
        /// </summary>
        private void DendrogramHeatMapImage_MouseMove(object sender, MouseEventArgs e)
        {
            var image = sender as Image;
            DendrogramHeatMapData data = currentDendrogramHeatMap;
            if (image == null || data == null || image.ActualWidth <= 0 || image.ActualHeight <= 0) return;

            Point point = e.GetPosition(image);
            // Clamped so the far edge maps to the last cell. For a 600 px image with 20 samples, X
            // = 455 gives 455·20/600 = 15.17, so column 15, then SampleOrder[15].
            int x = Math.Max(0, Math.Min(data.SampleOrder.Count - 1, (int)(point.X * data.SampleOrder.Count / image.ActualWidth)));
            int y = Math.Max(0, Math.Min(data.CompoundOrder.Count - 1, (int)(point.Y * data.CompoundOrder.Count / image.ActualHeight)));
            int sampleIndex = data.SampleOrder[x];
            int compoundIndex = data.CompoundOrder[y];
            image.ToolTip = string.Format(CultureInfo.InvariantCulture,
                "Compound: {0}\nSample: {1}\nGroup: {2}\nProcessed value: {3:G6}",
                data.CompoundNames[compoundIndex],
                data.SampleNames[sampleIndex],
                data.SampleGroups[sampleIndex],
                data.ValuesByCompoundSample[compoundIndex, sampleIndex]);
        }

        /// <summary>
        /// Draws a 150 px colour bar with the same blue–white–red stops as
        /// GetDendrogramHeatMapColor, labelled −scale, 0 and +scale to match the heat-map mapping.
        /// </summary>
        private void AddDendrogramHeatMapLegend(double left, double top, double colorScale)
        {
            var gradient = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0.5),
                EndPoint = new Point(1, 0.5)
            };
            gradient.GradientStops.Add(new GradientStop(Color.FromRgb(33, 102, 172), 0));
            gradient.GradientStops.Add(new GradientStop(Color.FromRgb(247, 247, 247), 0.5));
            gradient.GradientStops.Add(new GradientStop(Color.FromRgb(178, 24, 43), 1));

            var bar = new Border
            {
                Width = 150,
                Height = 12,
                Background = gradient,
                BorderBrush = new SolidColorBrush(Color.FromRgb(156, 163, 175)),
                BorderThickness = new Thickness(1)
            };
            Canvas.SetLeft(bar, left);
            Canvas.SetTop(bar, top);
            DendrogramCanvas.Children.Add(bar);

            var minLabel = new TextBlock { Text = (-colorScale).ToString("0.###", CultureInfo.InvariantCulture), Foreground = Brushes.Black, FontSize = 9 };
            var midLabel = new TextBlock { Text = "0", Foreground = Brushes.Black, FontSize = 9 };
            var maxLabel = new TextBlock { Text = colorScale.ToString("0.###", CultureInfo.InvariantCulture), Foreground = Brushes.Black, FontSize = 9 };
            maxLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(minLabel, left);
            Canvas.SetTop(minLabel, top + 14);
            // Places the zero label near the bar's midpoint at 75 px, shifted 3 px left.
            Canvas.SetLeft(midLabel, left + 75 - 3);
            Canvas.SetTop(midLabel, top + 14);
            // Measured so the max label's right edge lines up with the bar's right edge.
            Canvas.SetLeft(maxLabel, left + 150 - maxLabel.DesiredSize.Width);
            Canvas.SetTop(maxLabel, top + 14);
            DendrogramCanvas.Children.Add(minLabel);
            DendrogramCanvas.Children.Add(midLabel);
            DendrogramCanvas.Children.Add(maxLabel);
        }

        /// <summary>
        /// Draws the sample tree recursively from the leaves up and returns the point where the
        /// parent's vertical line attaches. Leaves take the x of their heat-map column. A merge's y
        /// is interpolated linearly by height: height 0 lands on leafY and the maximum height on
        /// treeTop.
        /// </summary>
        private Point DrawSampleDendrogramNode(ClusterNode node, Dictionary<int, double> leafCenters,
            double leafY, double treeTop, double maxDistance)
        {
            if (node.IsLeaf) return new Point(leafCenters[GetFirstLeafIndex(node)], leafY);
            Point left = DrawSampleDendrogramNode(node.Left, leafCenters, leafY, treeTop, maxDistance);
            Point right = DrawSampleDendrogramNode(node.Right, leafCenters, leafY, treeTop, maxDistance);
            // With leafY 128, treeTop 24 and a node at half the root height, mergeY = 128 −
            // 0.5·104 = 76.
            double mergeY = leafY - ((node.Height / maxDistance) * (leafY - treeTop));
            Color leftColor = GetDendrogramNodeColor(node.Left, true);
            Color rightColor = GetDendrogramNodeColor(node.Right, true);
            Color mergedColor = GetDendrogramNodeColor(node, true);
            // Branches where IsSingleDendrogramGroup is true are drawn 2 px thick, other branches
            // 1 px.
            AddDendrogramCanvasLine(left.X, left.Y, left.X, mergeY, leftColor, IsSingleDendrogramGroup(node.Left) ? 2 : 1);
            AddDendrogramCanvasLine(right.X, right.Y, right.X, mergeY, rightColor, IsSingleDendrogramGroup(node.Right) ? 2 : 1);
            AddDendrogramCanvasLine(left.X, mergeY, right.X, mergeY, mergedColor, IsSingleDendrogramGroup(node) ? 2 : 1);
            // The parent's vertical line starts at the midpoint of this merge's horizontal bar.
            return new Point((left.X + right.X) * 0.5, mergeY);
        }

        /// <summary>
        /// Mirrors the sample tree sideways for compounds: leaves sit at leafX on the row centres,
        /// merges move left toward treeLeft in proportion to their height, and every line is a
        /// neutral grey.
        /// </summary>
        private Point DrawCompoundDendrogramNode(ClusterNode node, Dictionary<int, double> leafCenters,
            double leafX, double treeLeft, double maxDistance)
        {
            if (node.IsLeaf) return new Point(leafX, leafCenters[GetFirstLeafIndex(node)]);
            Point top = DrawCompoundDendrogramNode(node.Left, leafCenters, leafX, treeLeft, maxDistance);
            Point bottom = DrawCompoundDendrogramNode(node.Right, leafCenters, leafX, treeLeft, maxDistance);
            double mergeX = leafX - ((node.Height / maxDistance) * (leafX - treeLeft));
            Color neutral = Color.FromRgb(70, 70, 70);
            AddDendrogramCanvasLine(top.X, top.Y, mergeX, top.Y, neutral, 1);
            AddDendrogramCanvasLine(bottom.X, bottom.Y, mergeX, bottom.Y, neutral, 1);
            AddDendrogramCanvasLine(mergeX, top.Y, mergeX, bottom.Y, neutral, 1);
            return new Point(mergeX, (top.Y + bottom.Y) * 0.5);
        }

        /// <summary>
        /// Lines are not hit-testable, so they never take mouse input.
        /// </summary>
        private void AddDendrogramCanvasLine(double x1, double y1, double x2, double y2, Color color, double thickness)
        {
            var line = new Line
            {
                X1 = x1, Y1 = y1, X2 = x2, Y2 = y2,
                Stroke = new SolidColorBrush(color),
                StrokeThickness = thickness,
                SnapsToDevicePixels = true,
                IsHitTestVisible = false
            };
            DendrogramCanvas.Children.Add(line);
        }

        /// <summary>
        /// Returns the original indices of the root's leaves in the order CollectDendrogramLeaves
        /// visits them, using each leaf's first index.
        /// </summary>
        private static List<int> GetDendrogramLeafOrder(ClusterNode root)
        {
            var leaves = new List<ClusterNode>();
            CollectDendrogramLeaves(root, leaves);
            return leaves.Select(GetFirstLeafIndex).ToList();
        }

        /// <summary>
        /// Returns the largest absolute value in the matrix, floored at 1e-12 so an all-zero matrix
        /// still gives a usable divisor. Values spanning −2.5..1.8 give 2.5.
        /// </summary>
        private static double GetDendrogramHeatMapColorScale(double[,] values)
        {
            double scale = 0;
            for (int c = 0; c < values.GetLength(0); c++)
                for (int s = 0; s < values.GetLength(1); s++)
                    scale = Math.Max(scale, Math.Abs(values[c, s]));
            return Math.Max(scale, 1e-12);
        }

        /// <summary>
        /// Maps values onto a diverging scale: negatives blend from near-white toward blue,
        /// positives toward red, and anything beyond ±scale is clamped to the end colour.
        /// </summary>
        private static Color GetDendrogramHeatMapColor(double value, double scale)
        {
            double ratio = Math.Max(-1, Math.Min(1, value / Math.Max(scale, 1e-12)));
            var center = Color.FromRgb(247, 247, 247);
            if (ratio < 0)
                return InterpolateColor(center, Color.FromRgb(33, 102, 172), -ratio);
            return InterpolateColor(center, Color.FromRgb(178, 24, 43), ratio);
        }

        /// <summary>
        /// Blends each channel linearly and rounds. Halfway from (247,247,247) to (178,24,43) gives
        /// 212.5, 135.5 and 145, which Math.Round's round-half-to-even turns into (212,136,145).
        /// </summary>
        private static Color InterpolateColor(Color from, Color to, double amount)
        {
            amount = Math.Max(0, Math.Min(1, amount));
            return Color.FromRgb(
                (byte)Math.Round(from.R + (to.R - from.R) * amount),
                (byte)Math.Round(from.G + (to.G - from.G) * amount),
                (byte)Math.Round(from.B + (to.B - from.B) * amount));
        }

        // ================================================================
        //  Dendrogram
        // ================================================================
        private ClusterNode BuildDendrogram(ClusterMatrix matrix)
        {
            // Clusters without cancellation support.
            return BuildDendrogramCore(matrix, System.Threading.CancellationToken.None);
        }

        /// <summary>
        /// Agglomerative clustering: each row starts as its own leaf, and each step merges the
        /// closest pair of current clusters, which becomes a node whose Height is their distance.
        /// Distances to the new cluster come from AverageLinkageDistance over the original pairwise
        /// distances. With n rows there are n − 1 merges, ending with the root.
        /// </summary>
        private ClusterNode BuildDendrogramCore(ClusterMatrix matrix, System.Threading.CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            int sampleCount = matrix.Names.Count;
            double[,] originalDistances = CalculatePairwiseDistances(matrix.Values, cancellation);
            // 作業用距離行列（マージ後のクラスタ間距離で随時更新する）
            double[,] distances = (double[,])originalDistances.Clone();

            // activeIndices は現在残っているクラスタ（distances の行・列を指す）
            var activeIndices = Enumerable.Range(0, sampleCount).ToList();
            // nodes and activeIndices are kept in step: nodes[i] is the cluster whose distance row
            // is activeIndices[i], and both lists are always removed from and appended to
            // together.
            var nodes = new List<ClusterNode>();
            for (int i = 0; i < sampleCount; i++)
            {
                nodes.Add(new ClusterNode { Label = matrix.Names[i], Height = 0, Leaves = new List<int> { i } });
            }

            while (nodes.Count > 1)
            {
                cancellation.ThrowIfCancellationRequested();

                // 最小距離ペアを探す（作業用行列を参照するので O(n^2)/ステップ）
                int removeI = 0, removeJ = 1;
                double minDist = double.MaxValue;
                for (int i = 0; i < nodes.Count; i++)
                {
                    cancellation.ThrowIfCancellationRequested();
                    for (int j = i + 1; j < nodes.Count; j++)
                    {
                        double dist = distances[activeIndices[i], activeIndices[j]];
                        // The strict comparison keeps the first minimal pair found, so ties go to
                        // the lowest i, then the lowest j.
                        if (dist < minDist) { minDist = dist; removeI = i; removeJ = j; }
                    }
                }

                var left = nodes[removeJ];
                var right = nodes[removeI];
                // Left is the cluster at position removeI and Right the one at removeJ, and Leaves
                // lists removeI's leaves first.
                var merged = new ClusterNode
                {
                    Left = right,
                    Right = left,
                    Height = minDist,
                    Leaves = right.Leaves.Concat(left.Leaves).ToList()
                };
                // The merged cluster reuses removeI's distance row. removeJ's row drops out of
                // activeIndices and is never read again.
                int mergedRow = activeIndices[removeI];

                // removeJ is removed before removeI because removeJ > removeI, so removing it
                // first leaves removeI pointing at the same element.
                activeIndices.RemoveAt(removeJ);
                activeIndices.RemoveAt(removeI);
                nodes.RemoveAt(removeJ);
                nodes.RemoveAt(removeI);

                // マージ後も残っているクラスタとの距離を平均連結で更新
                for (int k = 0; k < nodes.Count; k++)
                {
                    cancellation.ThrowIfCancellationRequested();
                    double dist = AverageLinkageDistance(nodes[k], merged, originalDistances, cancellation);
                    distances[activeIndices[k], mergedRow] = dist;
                    distances[mergedRow, activeIndices[k]] = dist;
                }

                activeIndices.Add(mergedRow);
                nodes.Add(merged);
            }

            return nodes[0];
        }
    }
}
