/*
 * Draws connector lines between rectangular nodes on a WPF Canvas. DrawConnections first removes
 * the connectors it drew before, then asks CreateRoutes for one Route per usable edge. It draws
 * each route as a wide halo in the background colour, a thin coloured stroke, an arrowhead and an
 * optional label, and grows the canvas to fit them. CreateRoutes gives each edge a source port and
 * a target port. It uses a cubic curve when the curve keeps clear of other nodes. Otherwise it
 * tries orthogonal detours, then an A* search on a sparse grid, and finally a lane below every
 * node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ComponentAnalysisEditor
{
    internal sealed class FlowDiagramNode
    {
        public string Id { get; set; }
        public Rect Bounds { get; set; }
    }

    internal sealed class FlowDiagramEdge
    {
        public string SourceId { get; set; }
        public string TargetId { get; set; }
        public string Label { get; set; }
        public Brush Color { get; set; }
    }

    internal static class FlowDiagramRenderer
    {
        /// <summary>
        /// Marker stored in Tag on every element this class adds, so a later call can find and
        /// remove only its own elements and leave the nodes alone.
        /// </summary>
        private static readonly object ConnectorTag = new object();

        /// <summary>
        /// Gap kept around each node box when testing for collisions; it also sets how far above
        /// the start port a label sits.
        /// </summary>
        private const double Clearance = 16.0;
        /// <summary>
        /// Largest corner radius used by Rounded; shorter segments get a smaller radius.
        /// </summary>
        private const double CornerRadius = 12.0;

        /// <summary>
        /// Can be called again and again on the same canvas, because each call first removes the
        /// previous connectors. A null canvas throws; null node or edge sequences simply produce no
        /// routes.
        /// </summary>
        public static void DrawConnections(
            Canvas canvas,
            IEnumerable<FlowDiagramNode> nodes,
            IEnumerable<FlowDiagramEdge> edges)
        {
            if (canvas == null)
                throw new ArgumentNullException("canvas");

            // The matches are copied to a list before removing, so Children is not changed while
            // it is being enumerated.
            var stale = canvas.Children.OfType<FrameworkElement>()
                .Where(e => e.Tag == ConnectorTag).ToList();
            foreach (var element in stale)
                canvas.Children.Remove(element);

            var routes = CreateRoutes(nodes, edges);
            var background = canvas.Background ?? Brushes.WhiteSmoke;
            double maxWidth = 0;
            double maxHeight = 0;

            foreach (var route in routes)
            {
                var color = route.Edge.Color ?? Brushes.SlateGray;
                // The halo uses the same geometry as the stroke but is wider and painted in the
                // canvas background colour. It clears a gap wherever a later connector crosses an
                // earlier one.
                Add(canvas, new Path
                {
                    Data = route.Geometry,
                    Stroke = background,
                    StrokeThickness = 6,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round
                });
                Add(canvas, new Path
                {
                    Data = route.Geometry,
                    Stroke = color,
                    StrokeThickness = 1.9,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round
                });

                // Arrow half-height follows how closely packed the target's ports are, kept
                // between 1.2 and 3.8. For example, a spacing of 5 gives 1.8, while a spacing of
                // 14 would give 5.04 and is capped at 3.8.
                double arrowHalf = Math.Min(3.8, Math.Max(1.2, route.IncomingSpacing * 0.36));
                Add(canvas, new Polygon
                {
                    Points = new PointCollection
                    {
                        route.To,
                        new Point(route.To.X - 8, route.To.Y - arrowHalf),
                        new Point(route.To.X - 8, route.To.Y + arrowHalf)
                    },
                    Fill = color
                });

                if (!string.IsNullOrWhiteSpace(route.Edge.Label))
                {
                    var label = new TextBlock
                    {
                        Text = route.Edge.Label,
                        FontSize = 10.5,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = color,
                        Background = background,
                        Padding = new Thickness(2, 0, 2, 0)
                    };
                    Canvas.SetLeft(label, route.From.X + 3);
                    Canvas.SetTop(label, Math.Max(0, route.From.Y - Clearance));
                    Add(canvas, label);
                    // The label is measured so its right edge can count toward the canvas width.
                    // Its height is not counted, because it sits above the start port.
                    label.Measure(new Size(
                        double.PositiveInfinity, double.PositiveInfinity));
                    maxWidth = Math.Max(
                        maxWidth,
                        route.From.X + 3 + label.DesiredSize.Width);
                }

                maxWidth = Math.Max(maxWidth, route.Geometry.Bounds.Right);
                maxHeight = Math.Max(maxHeight, route.Geometry.Bounds.Bottom);
            }

            // The canvas only grows, never shrinks: an Auto (NaN) or infinite size counts as 0,
            // and 30 pixels of margin are added beyond the furthest connector or label.
            canvas.Width = Math.Max(FiniteSize(canvas.Width), maxWidth + 30);
            canvas.Height = Math.Max(FiniteSize(canvas.Height), maxHeight + 30);
        }

        private static double FiniteSize(double value)
        {
            return double.IsNaN(value) || double.IsInfinity(value) ? 0 : value;
        }

        /// <summary>
        /// Connectors ignore the mouse and sit at z-index 0, so clicks pass through to whatever
        /// lies beneath them.
        /// </summary>
        private static void Add(Canvas canvas, FrameworkElement element)
        {
            element.Tag = ConnectorTag;
            element.IsHitTestVisible = false;
            Panel.SetZIndex(element, 0);
            canvas.Children.Add(element);
        }

        /// <summary>
        /// Returns routes in the order of the usable edges. Edges whose ends are missing, or point
        /// to nodes with invalid bounds, are dropped without error.
        /// </summary>
        internal static List<Route> CreateRoutes(
            IEnumerable<FlowDiagramNode> nodes,
            IEnumerable<FlowDiagramEdge> edges)
        {
            // For duplicate ids only the first valid node is kept.
            var map = (nodes ?? Enumerable.Empty<FlowDiagramNode>())
                .Where(n => n != null && !string.IsNullOrEmpty(n.Id) && Valid(n.Bounds))
                .GroupBy(n => n.Id)
                .ToDictionary(g => g.Key, g => g.First());
            var usable = (edges ?? Enumerable.Empty<FlowDiagramEdge>())
                .Where(e => e != null && e.SourceId != null && e.TargetId != null
                    && map.ContainsKey(e.SourceId) && map.ContainsKey(e.TargetId))
                .ToList();

            // Each source's outgoing edges take ports top to bottom in edge order; a port number
            // is the position of the edge index in this list.
            var outgoing = usable.Select((edge, index) => new { edge, index })
                .GroupBy(x => x.edge.SourceId)
                .ToDictionary(g => g.Key, g => g.Select(x => x.index).ToList());
            // Incoming ports are ordered by the source node's top, then its left, then the edge
            // index. A target's ports therefore follow the vertical order of the nodes that feed
            // them, which helps keep lines from crossing.
            var incoming = usable.Select((edge, index) => new { edge, index })
                .GroupBy(x => x.edge.TargetId)
                .ToDictionary(g => g.Key, g => g.OrderBy(x => map[x.edge.SourceId].Bounds.Top)
                    .ThenBy(x => map[x.edge.SourceId].Bounds.Left)
                    .ThenBy(x => x.index).Select(x => x.index).ToList());
            // Includes every node, source and target too; CubicClear skips the two ends itself,
            // and CoreClear does not test the stub segments that touch them.
            var boxes = map.Values.Select(n => n.Bounds).ToList();
            var routes = new List<Route>();

            for (int i = 0; i < usable.Count; i++)
            {
                var edge = usable[i];
                var source = map[edge.SourceId].Bounds;
                var target = map[edge.TargetId].Bounds;
                var sourcePorts = outgoing[edge.SourceId];
                var targetPorts = incoming[edge.TargetId];
                int sourcePort = sourcePorts.IndexOf(i);
                int targetPort = targetPorts.IndexOf(i);
                var from = new Point(source.Right,
                    PortY(source, sourcePort, sourcePorts.Count));
                var to = new Point(target.Left,
                    PortY(target, targetPort, targetPorts.Count));
                // IncomingSpacing is the target's usable height shared among its ports. For
                // example, a target 60 high with 3 incoming edges gives (60 − 18) / 3 = 14.
                var route = new Route
                {
                    Edge = edge,
                    From = from,
                    To = to,
                    IncomingSpacing = Math.Max(0, target.Height - 18)
                        / Math.Max(1, targetPorts.Count)
                };

                double dx = to.X - from.X;
                // A curve is tried only when the target is at least 50 pixels to the right.
                // Shorter or backward edges go straight to orthogonal routing.
                if (dx >= 50)
                {
                    // The control points reach out horizontally by 45% of dx, kept between 24 and
                    // 120. For example, dx = 200 gives 90, so the curve leaves and enters both
                    // nodes level.
                    double c1 = Math.Max(24, Math.Min(120, dx * 0.45));
                    var control1 = new Point(from.X + c1, from.Y);
                    var control2 = new Point(to.X - c1, to.Y);
                    if (CubicClear(from, control1, control2, to, boxes, source, target))
                        route.Geometry = Cubic(from, control1, control2, to);
                }
                if (route.Geometry == null)
                    route.Geometry = Rounded(RouteAroundNodes(
                        from, to, sourcePort, targetPort, i, boxes));

                // Freezing makes the geometry read-only before it is shared by the halo path and
                // the stroke path.
                route.Geometry.Freeze();
                routes.Add(route);
            }
            return routes;
        }

        /// <summary>
        /// Rejects empty, zero-sized, negative-origin and non-finite rectangles, so the routing
        /// arithmetic only sees finite positive boxes.
        /// </summary>
        private static bool Valid(Rect bounds)
        {
            return !bounds.IsEmpty && bounds.Width > 0 && bounds.Height > 0
                && bounds.Left >= 0 && bounds.Top >= 0
                && !double.IsNaN(bounds.Right) && !double.IsNaN(bounds.Bottom)
                && !double.IsInfinity(bounds.Right) && !double.IsInfinity(bounds.Bottom);
        }

        /// <summary>
        /// Spreads count ports evenly inside an inset of at most 9 pixels (a quarter of the height
        /// for short boxes). For example, with height 60 and count 2, the ports sit at top+23 and
        /// top+37.
        /// </summary>
        private static double PortY(Rect bounds, int index, int count)
        {
            double inset = Math.Min(9, bounds.Height / 4);
            return bounds.Top + inset
                + (bounds.Height - inset * 2) * (index + 1) / (count + 1);
        }

        private static Geometry Cubic(Point from, Point control1, Point control2, Point to)
        {
            return new PathGeometry(new[]
            {
                new PathFigure(from, new PathSegment[]
                {
                    new BezierSegment(control1, control2, to, true)
                }, false)
            });
        }

        /// <summary>
        /// Approximates the curve by chords and rejects it if any chord enters an inflated box
        /// other than the source or target. Rect equality compares values.
        /// </summary>
        private static bool CubicClear(Point p0, Point p1, Point p2, Point p3,
            IList<Rect> boxes, Rect source, Rect target)
        {
            // Sample count is the Manhattan span divided by 8, kept between 24 and 160. For
            // example, a span of 200 across and 40 down gives 30 chords.
            int sampleCount = Math.Max(
                24,
                Math.Min(160, (int)((Math.Abs(p3.X - p0.X) + Math.Abs(p3.Y - p0.Y)) / 8)));
            var prev = p0;
            for (int s = 1; s <= sampleCount; s++)
            {
                double t = s / (double)sampleCount;
                double u = 1 - t;
                var point = new Point(
                    u * u * u * p0.X + 3 * u * u * t * p1.X + 3 * u * t * t * p2.X + t * t * t * p3.X,
                    u * u * u * p0.Y + 3 * u * u * t * p1.Y + 3 * u * t * t * p2.Y + t * t * t * p3.Y);
                foreach (var rect in boxes)
                {
                    if (rect == source || rect == target)
                        continue;
                    var expanded = rect;
                    expanded.Inflate(Clearance, Clearance);
                    if (IntersectsInterior(prev, point, expanded))
                        return false;
                }
                prev = point;
            }
            return true;
        }

        /// <summary>
        /// Builds candidate orthogonal paths and returns the shortest one whose middle segments are
        /// clear. If none is clear it uses the grid search, and if that fails too it returns a lane
        /// below all boxes without checking it.
        /// </summary>
        private static List<Point> RouteAroundNodes(Point from, Point to,
            int sourcePort, int targetPort, int edgeIndex, IList<Rect> boxes)
        {
            // Each edge gets its own lane offset, so parallel detours from different edges do not
            // lie on top of each other.
            double lane = edgeIndex * 9;
            var p1 = new Point(from.X + 18 + sourcePort * 8, from.Y);
            // Stubs step out from the ports by 18 plus 8 per port index, keeping neighbouring
            // edges apart. The target stub never goes left of x = 2.
            var p2 = new Point(Math.Max(2, to.X - 18 - targetPort * 8), to.Y);
            var candidates = new List<List<Point>>();
            // A Z-shaped path is possible only when the target stub lies right of the source stub.
            // Its vertical leg is near the midpoint, shifted by the source port and held between
            // the two stubs.
            if (p2.X > p1.X)
            {
                double v = Math.Max(p1.X, Math.Min(p2.X, (p1.X + p2.X) / 2 + sourcePort * 8));
                candidates.Add(new List<Point>
                {
                    from, p1, new Point(v, from.Y), new Point(v, to.Y), p2, to
                });
            }
            double bottom = boxes.Count == 0
                ? Math.Max(from.Y, to.Y) : boxes.Max(r => r.Bottom);
            // Candidate horizontal lanes for U-shaped detours: below both endpoints, below every
            // box, and just below or just above each box. An upper lane is added only if it stays
            // at least 5 pixels below the top edge.
            var laneY = new List<double>
            {
                Math.Max(from.Y, to.Y) + 42 + lane,
                bottom + 28 + edgeIndex * 12
            };
            foreach (var rect in boxes)
            {
                laneY.Add(rect.Bottom + 20 + lane);
                if (rect.Top > 25 + lane)
                    laneY.Add(rect.Top - 20 - lane);
            }
            foreach (double y in laneY.Distinct())
            {
                candidates.Add(new List<Point>
                {
                    from, p1, new Point(p1.X, y), new Point(p2.X, y), p2, to
                });
            }
            // Candidates are ranked by Euclidean length; ties keep insertion order, so the Z-shape
            // wins over equal detours.
            var clear = candidates.Where(p => CoreClear(p, boxes))
                .OrderBy(Length).FirstOrDefault();
            if (clear != null)
                return Simplify(clear);

            // Grid search runs between the stubs, not the ports, because the ports lie on box
            // edges that the inflated boxes would block.
            var grid = GridRoute(p1, p2, boxes);
            if (grid != null)
            {
                grid.Insert(0, from);
                grid.Add(to);
                return Simplify(grid);
            }

            double safeY = bottom + 28 + edgeIndex * 12;
            return Simplify(new List<Point>
            {
                from, p1, new Point(p1.X, safeY), new Point(p2.X, safeY), p2, to
            });
        }

        /// <summary>
        /// Tests only the segments between the first and last stubs. The segments from the port to
        /// the stub and from the stub to the port start on node edges and would always touch their
        /// own inflated box.
        /// </summary>
        private static bool CoreClear(IList<Point> points, IList<Rect> boxes)
        {
            for (int i = 2; i < points.Count - 1; i++)
                if (!SegmentClear(points[i - 1], points[i], boxes))
                    return false;
            return true;
        }

        private static bool SegmentClear(Point from, Point to, IList<Rect> boxes)
        {
            foreach (var rect in boxes)
            {
                var expanded = rect;
                expanded.Inflate(Clearance, Clearance);
                if (IntersectsInterior(from, to, expanded))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Shrinking by 0.01 lets a segment that only runs along a box edge count as clear. A quick
        /// bounding test comes before the Liang–Barsky clip. Rect is a struct, so the caller's box
        /// is not changed.
        /// </summary>
        private static bool IntersectsInterior(Point a, Point b, Rect rect)
        {
            rect.Inflate(-0.01, -0.01);
            if (Math.Max(a.X, b.X) < rect.Left || Math.Min(a.X, b.X) > rect.Right
                || Math.Max(a.Y, b.Y) < rect.Top || Math.Min(a.Y, b.Y) > rect.Bottom)
                return false;
            double t0 = 0, t1 = 1;
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            return Clip(-dx, a.X - rect.Left, ref t0, ref t1)
                && Clip(dx, rect.Right - a.X, ref t0, ref t1)
                && Clip(-dy, a.Y - rect.Top, ref t0, ref t1)
                && Clip(dy, rect.Bottom - a.Y, ref t0, ref t1);
        }

        /// <summary>
        /// One Liang–Barsky step. A segment parallel to this edge passes only if it lies on the
        /// inner side (q ≥ 0). Otherwise the entry or exit parameter is narrowed, and the step
        /// fails once entry would pass exit.
        /// </summary>
        private static bool Clip(double p, double q, ref double first, ref double last)
        {
            if (Math.Abs(p) < 0.000001)
                return q >= 0;
            double r = q / p;
            if (p < 0)
            {
                if (r > last) return false;
                first = Math.Max(first, r);
            }
            else
            {
                if (r < first) return false;
                last = Math.Min(last, r);
            }
            return true;
        }

        /// <summary>
        /// A* over a sparse grid built from the endpoints, x = 2, y = 2, and lines just outside
        /// each inflated box. Moves go only to adjacent grid points, and only along clear segments.
        /// It returns null if the goal cannot be reached or the search stops after 12000
        /// expansions.
        /// </summary>
        private static List<Point> GridRoute(Point from, Point to, IList<Rect> boxes)
        {
            var xSet = new SortedSet<double>();
            var ySet = new SortedSet<double>();
            xSet.Add(from.X); xSet.Add(to.X); xSet.Add(2);
            ySet.Add(from.Y); ySet.Add(to.Y); ySet.Add(2);
            foreach (var rect in boxes)
            {
                // Lines left of or above a box are added only when they stay clear of the canvas
                // origin.
                if (rect.Left > 18) xSet.Add(rect.Left - Clearance - 2);
                xSet.Add(rect.Right + Clearance + 2);
                if (rect.Top > 18) ySet.Add(rect.Top - Clearance - 2);
                ySet.Add(rect.Bottom + Clearance + 2);
            }
            var xs = xSet.ToArray();
            var ys = ySet.ToArray();
            int width = xs.Length;
            // Cells are numbered row * width + column; IndexOf finds the endpoints exactly because
            // their own coordinates were added to the sets.
            int start = Array.IndexOf(ys, from.Y) * width + Array.IndexOf(xs, from.X);
            int goal = Array.IndexOf(ys, to.Y) * width + Array.IndexOf(xs, to.X);
            var cost = new Dictionary<int, double> { [start] = 0 };
            var previous = new Dictionary<int, int>();
            var open = new SortedSet<GridVisit>(new GridVisitComparer());
            int serial = 0;
            open.Add(new GridVisit { Index = start, Cost = 0, Score = Manhattan(from, to), Serial = serial++ });

            int expanded = 0;
            while (open.Count > 0 && expanded++ < 12000)
            {
                var current = open.Min;
                open.Remove(current);
                // Visits superseded by a cheaper path stay in the open set and are skipped here
                // instead of being removed when the cheaper path is found.
                if (current.Cost > cost[current.Index] + 0.001)
                    continue;
                if (current.Index == goal)
                {
                    var path = new List<Point>();
                    var index = goal;
                    while (true)
                    {
                        path.Add(new Point(xs[index % width], ys[index / width]));
                        if (index == start) break;
                        index = previous[index];
                    }
                    path.Reverse();
                    return path;
                }
                int x = current.Index % width;
                int y = current.Index / width;
                var neighbors = new List<int>(4);
                if (x > 0) neighbors.Add(current.Index - 1);
                if (x + 1 < width) neighbors.Add(current.Index + 1);
                if (y > 0) neighbors.Add(current.Index - width);
                if (y + 1 < ys.Length) neighbors.Add(current.Index + width);
                var p1 = new Point(xs[x], ys[y]);
                foreach (var next in neighbors)
                {
                    var p2 = new Point(xs[next % width], ys[next / width]);
                    double c = current.Cost + Manhattan(p1, p2);
                    double old;
                    if (cost.TryGetValue(next, out old) && c >= old - 0.001) continue;
                    if (!SegmentClear(p1, p2, boxes)) continue;
                    cost[next] = c;
                    previous[next] = current.Index;
                    open.Add(new GridVisit
                    {
                        Index = next,
                        Cost = c,
                        Score = c + Manhattan(p2, to),
                        Serial = serial++
                    });
                }
            }
            return null;
        }

        private static double Manhattan(Point a, Point b)
        {
            return Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y);
        }

        /// <summary>
        /// Sum of Euclidean segment lengths, used only to rank candidate paths.
        /// </summary>
        private static double Length(IList<Point> points)
        {
            double length = 0;
            for (int i = 1; i < points.Count; i++)
                length += (points[i] - points[i - 1]).Length;
            return length;
        }

        /// <summary>
        /// Drops points within 0.001 of the previous one, and removes middle points where the path
        /// keeps going in the same direction. For example, (0,0),(5,0),(10,0) becomes (0,0),(10,0),
        /// while a point where the path reverses is kept.
        /// </summary>
        private static List<Point> Simplify(IList<Point> points)
        {
            var result = new List<Point>();
            foreach (var point in points)
            {
                if (result.Count > 0 && (result[result.Count - 1] - point).Length < 0.001)
                    continue;
                while (result.Count >= 2)
                {
                    var before = result[result.Count - 2];
                    var middle = result[result.Count - 1];
                    var a = middle - before;
                    var b = point - middle;
                    if (Math.Abs(Vector.CrossProduct(a, b)) > 0.001 || Vector.Multiply(a, b) < 0)
                        break;
                    result.RemoveAt(result.Count - 1);
                }
                result.Add(point);
            }
            return result;
        }

        /// <summary>
        /// Replaces each interior corner with a quadratic curve whose control point is the corner
        /// itself. Needs at least one point.
        /// </summary>
        private static Geometry Rounded(IList<Point> points)
        {
            var figure = new PathFigure { StartPoint = points[0], IsClosed = false };
            for (int i = 1; i < points.Count - 1; i++)
            {
                var previous = points[i - 1];
                var current = points[i];
                var next = points[i + 1];
                var a = current - previous;
                var b = next - current;
                // The radius is capped at half the shorter neighbouring segment, so corners do not
                // overlap. For example, segments of 40 and 10 give a radius of 5.
                double radius = Math.Min(CornerRadius,
                    Math.Min(a.Length, b.Length) / 2);
                // Skips corners next to zero-length segments, where Normalize would give NaN.
                if (radius < 0.001) continue;
                a.Normalize();
                b.Normalize();
                var beforeCorner = current - a * radius;
                var afterCorner = current + b * radius;
                figure.Segments.Add(new LineSegment(beforeCorner, true));
                figure.Segments.Add(new QuadraticBezierSegment(current, afterCorner, true));
            }
            figure.Segments.Add(new LineSegment(points[points.Count - 1], true));
            return new PathGeometry(new[] { figure });
        }

        /// <summary>
        /// Result for one edge: its endpoints, the frozen geometry, and the port spacing used to
        /// size the arrowhead.
        /// </summary>
        internal sealed class Route
        {
            internal FlowDiagramEdge Edge;
            internal Point From;
            internal Point To;
            internal Geometry Geometry;
            internal double IncomingSpacing;
        }

        /// <summary>
        /// Open-set entry for GridRoute: Cost is the path length so far, Score adds the Manhattan
        /// estimate to the goal.
        /// </summary>
        private sealed class GridVisit
        {
            internal int Index;
            internal int Serial;
            internal double Cost;
            internal double Score;
        }

        /// <summary>
        /// Orders visits by score, then by creation order. Ties never compare equal, so SortedSet
        /// keeps every entry instead of dropping equal-scored ones.
        /// </summary>
        private sealed class GridVisitComparer : IComparer<GridVisit>
        {
            public int Compare(GridVisit a, GridVisit b)
            {
                int score = a.Score.CompareTo(b.Score);
                return score == 0 ? a.Serial.CompareTo(b.Serial) : score;
            }
        }
    }
}
