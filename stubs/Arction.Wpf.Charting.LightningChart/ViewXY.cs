// Stand-in for Arction LightningChart's XY view: real lists of axes, series, bands, cursors and legend boxes; ZoomToFit fits the axes to the series data;
// FitY also serves auto Y fit (on the chart's EndUpdate).
using System;
using System.Collections.Generic;
using System.Linq;
using Arction.Wpf.Charting.Annotations;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.SeriesXY;

namespace Arction.Wpf.Charting.Views.ViewXY
{
    public class ViewXY
    {
        internal ViewXY(LightningChart chart)
        {
            Chart = chart;
            XAxes.Add(new AxisX(this));
            YAxes.Add(new AxisY(this));
            LegendBoxes.Add(new LegendBoxXY());
        }

        internal LightningChart Chart { get; }

        public List<AxisX> XAxes { get; } = new List<AxisX>();
        public List<AxisY> YAxes { get; } = new List<AxisY>();
        public List<PointLineSeries> PointLineSeries { get; } = new List<PointLineSeries>();
        public List<PolygonSeries> PolygonSeries { get; } = new List<PolygonSeries>();
        public List<AnnotationXY> Annotations { get; } = new List<AnnotationXY>();
        public List<Band> Bands { get; } = new List<Band>();
        public List<LineSeriesCursor> LineSeriesCursors { get; } = new List<LineSeriesCursor>();
        public List<LegendBoxXY> LegendBoxes { get; } = new List<LegendBoxXY>();
        public ZoomPanOptions ZoomPanOptions { get; } = new ZoomPanOptions();
        public AxisLayoutOptions AxisLayout { get; } = new AxisLayoutOptions();
        public DataCursorOptions DataCursor { get; } = new DataCursorOptions();
        public Fill GraphBackground { get; } = new Fill();

        public void ZoomToFit()
        {
            var lines = PointLineSeries.Where(s => s.Visible && s.Points != null).ToList();
            var polygons = PolygonSeries.Where(s => s.Visible && s.Points != null).ToList();
            foreach (var axis in XAxes)
            {
                Fit(axis, lines.Where(s => s.AxisX == axis).SelectMany(s => s.Points.Select(p => p.X))
                    .Concat(polygons.Where(s => s.AxisX == axis).SelectMany(s => s.Points.Select(p => p.X))));
            }
            FitY(false);
        }

        // Fits each Y axis to the points of its visible series; for auto Y fit only the axes that allow it, and only the
        // points within their X axis's range.
        internal void FitY(bool autoFit)
        {
            foreach (var axis in YAxes.Where(a => !autoFit || a.AllowAutoYFit))
            {
                Fit(axis, PointLineSeries.Where(s => s.Visible && s.Points != null && s.AxisY == axis)
                    .SelectMany(s => s.Points.Where(p => !autoFit || InRange(s.AxisX, p.X)).Select(p => p.Y))
                    .Concat(PolygonSeries.Where(s => s.Visible && s.Points != null && s.AxisY == axis)
                        .SelectMany(s => s.Points.Where(p => !autoFit || InRange(s.AxisX, p.X)).Select(p => p.Y))));
            }
        }

        static bool InRange(AxisX axis, double x)
        {
            return x >= Math.Min(axis.Minimum, axis.Maximum) && x <= Math.Max(axis.Minimum, axis.Maximum);
        }

        static void Fit(AxisBase axis, IEnumerable<double> values)
        {
            double min = double.PositiveInfinity;
            double max = double.NegativeInfinity;
            foreach (double v in values.Where(v => !double.IsNaN(v) && !double.IsInfinity(v)))
            {
                min = Math.Min(min, v);
                max = Math.Max(max, v);
            }
            if (min > max)
            {
                return;
            }
            if (min == max)
            {
                min -= 1;
                max += 1;
            }
            axis.SetRange(min, max);
        }
    }

    public class LegendBoxXY
    {
        public bool Visible { get; set; } = true;
        public bool ShowCheckboxes { get; set; }
        public LegendBoxLayout Layout { get; set; }
        public LegendBoxPositionXY Position { get; set; }
    }

    public class AutoYFitOptions
    {
        public bool Enabled { get; set; }
    }

    public class ZoomPanOptions
    {
        public PanDirection PanDirection { get; set; }
        public RectangleZoomMode RectangleZoomMode { get; set; }
        public WheelZooming WheelZooming { get; set; }
        public RightToLeftZoomActionXY RightToLeftZoomAction { get; set; }
        public UserInteractiveDeviceButtonAction DevicePrimaryButtonAction { get; set; }
        public UserInteractiveDeviceButtonAction DeviceSecondaryButtonAction { get; set; }
        public AutoYFitOptions AutoYFit { get; } = new AutoYFitOptions();
    }

    public class AxisLayoutOptions
    {
        public bool AutoAdjustMargins { get; set; } = true;
    }

    public class DataCursorResults
    {
        public bool UseSeriesTitleColor { get; set; } = true;
        public WpfFont TitleFont { get; } = new WpfFont("Segoe UI", 10);
        public WpfFont DataRowFont { get; } = new WpfFont("Segoe UI", 10);
    }

    public class DataCursorOptions
    {
        public bool Visible { get; set; }
        public bool ShowTag { get; set; } = true;
        public bool ShowColorIndicator { get; set; } = true;
        public DataCursorResults Results { get; } = new DataCursorResults();
    }

    public class LineSeriesCursor
    {
        /// <summary>
        /// Both arguments are ignored in this stub, while the library's cursor keeps its owner view
        /// and the X axis it tracks.
        /// </summary>
        public LineSeriesCursor(ViewXY owner, AxisX axisX)
        {
        }

        public LineStyle LineStyle { get; } = new LineStyle();
        public PointShapeStyle TrackPoint { get; } = new PointShapeStyle();
        public bool SnapToPoints { get; set; }
        public bool Visible { get; set; } = true;
        public double ValueAtXAxis { get; set; }
    }
}
