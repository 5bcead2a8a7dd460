/*
 * A WPF element that draws one fixed-size square per indicator taken from ItemsSource, in a single
 * horizontal row, and raises SampleInvoked when a square is clicked, chosen with the keyboard or
 * invoked through UI Automation. ItemsSource is mirrored into a private list. That list is rebuilt
 * whenever the source is replaced or a change cannot be applied by index, and it is patched in
 * place for ordinary adds, removes and moves. The focus, pressed and hovered indices all point
 * into that list and are re-derived after every change to it. A nested automation peer exposes the
 * row as a horizontal list with one cached child peer per item, and the items marked IsFront are
 * reported as selected.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Event data for a request to display a compound sample's chromatogram.
    /// </summary>
    public sealed class CompoundSampleInvokedEventArgs : EventArgs
    {
        public Sample Sample { get; }
        public int SampleIndex { get; }

        /// <summary>
        /// InvokeSample builds these only after checking that the item's Sample is not null, and
        /// SampleIndex is the item's position in the strip at that moment.
        /// </summary>
        internal CompoundSampleInvokedEventArgs(Sample sample, int index)
        {
            Sample = sample;
            SampleIndex = index;
        }
    }

    /// <summary>
    /// One uniformly sized square for each sample. Variable row width is therefore
    /// represented by count and order, never by square size.
    /// </summary>
    public sealed class CompoundSampleJudgementStrip : FrameworkElement
    {
        #region Drawing and data contract

        /// <summary>
        /// Each 16-wide slot holds a 14-wide square drawn 1 unit in from the slot edge, which
        /// leaves a 2-unit gap between neighbours; for example, index 3 spans X 49 to 63.
        /// </summary>
        private const double SquareSize = 14d;
        private const double SlotWidth = 16d;

        /// <summary>
        /// The "!" glyphs are built on first use and rebuilt only when the DPI changes;
        /// warningPixelsPerDip records the DPI they were built for.
        /// </summary>
        private FormattedText warningText;
        private FormattedText blackWarningText;
        private double warningPixelsPerDip;

        private static readonly Pen BorderPen = FrozenPen(new SolidColorBrush(Color.FromRgb(48, 48, 48)), 1d);
        /// <summary>
        /// Used instead of BorderPen for items whose State is "5", together with the white "!" text
        /// drawn for that same state.
        /// </summary>
        private static readonly Pen BlackBorderPen = FrozenPen(Brushes.LightGray, 1d);
        private static readonly Pen FrontPen = FrozenPen(Brushes.White, 1d);
        private static readonly Pen FocusPen = CreateFocusPen();
        private static readonly Typeface WarningTypeface = new Typeface(new FontFamily("Segoe UI"),
            FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

        /// <summary>
        /// Freezing the brush and pen makes the shared static pens unmodifiable and usable from any
        /// thread.
        /// </summary>
        private static Pen FrozenPen(Brush brush, double width)
        {
            if (brush.CanFreeze && !brush.IsFrozen) brush.Freeze();
            Pen pen = new Pen(brush, width);
            pen.Freeze();
            return pen;
        }

        private static Pen CreateFocusPen()
        {
            Pen pen = new Pen(new SolidColorBrush(Color.FromRgb(0, 103, 192)), 1d)
            {
                DashStyle = DashStyles.Dot
            };
            pen.Freeze();
            return pen;
        }

        #endregion

        /// <summary>
        /// Every new value, including null, goes through ReplaceSource, which rebuilds all cached
        /// item state from scratch.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            "ItemsSource", typeof(IEnumerable), typeof(CompoundSampleJudgementStrip),
            new FrameworkPropertyMetadata(null, OnItemsSourceChanged));

        /// <summary>
        /// Holds the collection currently subscribed to, so its weak collection-changed handler can
        /// be removed once the source is replaced.
        /// </summary>
        private INotifyCollectionChanged notifyingSource;
        /// <summary>
        /// Holds only the SampleJudgementIndicator elements of the source, in source order, so it
        /// never contains null; all index fields and hit tests refer to positions in this list.
        /// </summary>
        private readonly List<WpfCompoundView.SampleJudgementIndicator> items = new List<WpfCompoundView.SampleJudgementIndicator>();
        /// <summary>
        /// This is true only when every source element is an indicator, so source indices equal
        /// list indices; when false, change notifications cannot be applied by index and trigger a
        /// full rebuild.
        /// </summary>
        private bool sourceIndicesMatch = true;
        /// <summary>
        /// The item that carries the keyboard focus cue and serves as the base for arrow keys; it
        /// is -1 only while the list is empty.
        /// </summary>
        private int focusIndex = -1;
        /// <summary>
        /// The square under the pointer when the button went down, or -1; a release counts as a
        /// click only over this same square.
        /// </summary>
        private int pressedIndex = -1;
        /// <summary>
        /// The square whose tooltip is currently shown, or -1.
        /// </summary>
        private int hoveredIndex = -1;

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public event EventHandler<CompoundSampleInvokedEventArgs> SampleInvoked;

        public CompoundSampleJudgementStrip()
        {
            Focusable = true;
            // Tooltips stay up for 20 seconds, and a 100 ms between-show delay lets the tooltip
            // switch quickly as the pointer moves from square to square.
            ToolTipService.SetShowDuration(this, 20000);
            ToolTipService.SetBetweenShowDelay(this, 100);
            // Requests with an empty target rectangle ask for the whole strip and are swallowed,
            // so the surrounding scroll viewer only ever scrolls to the specific squares passed in
            // by BringIntoView(Square(i)).
            RequestBringIntoView += (sender, args) =>
            {
                if (args.TargetObject == this && args.TargetRect.IsEmpty)
                    args.Handled = true;
            };
        }

        internal Sample FocusedSample
        {
            get { return ValidIndex(focusIndex) ? items[focusIndex].Sample : null; }
        }

        /// <summary>
        /// The target is the square holding the given sample, falling back to the front item and
        /// then to the first item. The focus index is set before Focus() so OnGotKeyboardFocus
        /// already sees it. The scroll is explicit because SetFocusIndex only scrolls once the
        /// strip has keyboard focus. The method returns false if the strip is disabled or empty, or
        /// if Focus() fails.
        /// </summary>
        internal bool FocusSample(Sample sample)
        {
            int index = items.FindIndex(item => item.Sample == sample);
            if (index < 0)
                index = items.FindIndex(item => item.IsFront);
            if (index < 0 && items.Count > 0)
                index = 0;
            if (!IsEnabled || !ValidIndex(index))
                return false;
            SetFocusIndex(index);
            if (!Focus())
                return false;
            BringIntoView(Square(index));
            return true;
        }

        private static void OnItemsSourceChanged(DependencyObject owner, DependencyPropertyChangedEventArgs args)
        {
            ((CompoundSampleJudgementStrip)owner).ReplaceSource();
        }

        private void Observe(WpfCompoundView.SampleJudgementIndicator item, bool add)
        {
            INotifyPropertyChanged notifying = item;
            if (notifying == null) return;
            // An empty property name subscribes to every property change. The weak event manager
            // keeps the items from holding the strip alive.
            if (add)
                PropertyChangedEventManager.AddHandler(notifying, OnItemPropertyChanged, string.Empty);
            else
                PropertyChangedEventManager.RemoveHandler(notifying, OnItemPropertyChanged, string.Empty);
        }

        /// <summary>
        /// Old items are unsubscribed before the list is cleared, because afterwards their
        /// references are gone. Press state, hover and tooltip are reset because their indices may
        /// no longer refer to the same items.
        /// </summary>
        private void ReplaceSource()
        {
            if (notifyingSource != null)
                CollectionChangedEventManager.RemoveHandler(notifyingSource, OnCollectionChanged);
            foreach (WpfCompoundView.SampleJudgementIndicator item in items)
                Observe(item, false);
            items.Clear();
            // The source is enumerated once into a snapshot, so the type check and the copy see
            // the same elements.
            object[] source = ItemsSource == null ? new object[0] : ItemsSource.Cast<object>().ToArray();
            sourceIndicesMatch = source.All(item => item is WpfCompoundView.SampleJudgementIndicator);
            foreach (WpfCompoundView.SampleJudgementIndicator item in source.OfType<WpfCompoundView.SampleJudgementIndicator>())
            {
                items.Add(item);
                Observe(item, true);
            }
            notifyingSource = ItemsSource as INotifyCollectionChanged;
            if (notifyingSource != null)
                CollectionChangedEventManager.AddHandler(notifyingSource, OnCollectionChanged);
            focusIndex = items.FindIndex(item => item.IsFront);
            if (focusIndex < 0 && items.Count > 0)
                focusIndex = 0;
            CancelPress();
            hoveredIndex = -1;
            ToolTip = null;
            InvalidateMeasure();
            InvalidateVisual();
            NotifyAutomationStructure();
        }

        /// <summary>
        /// The focused item object is remembered before any change, so focus follows it when its
        /// index shifts. For example, with items [A,B,C] and focus on C at index 2, removing A
        /// leaves focus on C at index 1.
        /// </summary>
        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            WpfCompoundView.SampleJudgementIndicator focused = ValidIndex(focusIndex) ? items[focusIndex] : null;
            // A full rebuild is used for a Reset, for a source containing non-indicators, for new
            // elements that are not indicators (including null), and for any change that does not
            // report its index.
            if (!sourceIndicesMatch || args.Action == NotifyCollectionChangedAction.Reset ||
                (args.NewItems != null && args.NewItems.Cast<object>().Any(item => !(item is WpfCompoundView.SampleJudgementIndicator))) ||
                (args.OldItems != null && args.OldStartingIndex < 0) ||
                (args.NewItems != null && args.NewStartingIndex < 0))
            {
                ReplaceSource();
                return;
            }
            if (args.Action == NotifyCollectionChangedAction.Move)
            {
                // The moved block is removed first and then inserted at NewStartingIndex, which
                // addresses the shortened list. No re-subscription is needed because the items
                // stay the same.
                List<WpfCompoundView.SampleJudgementIndicator> moved = items.GetRange(args.OldStartingIndex, args.OldItems.Count);
                items.RemoveRange(args.OldStartingIndex, moved.Count);
                items.InsertRange(args.NewStartingIndex, moved);
            }
            else
            {
                // A Replace supplies both OldItems and NewItems, so the old range is removed and
                // the new items are inserted at the same position.
                if (args.OldItems != null)
                {
                    foreach (WpfCompoundView.SampleJudgementIndicator item in items.GetRange(args.OldStartingIndex, args.OldItems.Count))
                        Observe(item, false);
                    items.RemoveRange(args.OldStartingIndex, args.OldItems.Count);
                }
                if (args.NewItems != null)
                {
                    int index = args.NewStartingIndex;
                    foreach (WpfCompoundView.SampleJudgementIndicator item in args.NewItems.Cast<WpfCompoundView.SampleJudgementIndicator>())
                    {
                        items.Insert(index++, item);
                        Observe(item, true);
                    }
                }
            }
            focusIndex = focused == null ? -1 : items.IndexOf(focused);
            // If the focused item was removed, focus falls back to the first item, or to -1 when
            // the list is now empty.
            if (!ValidIndex(focusIndex))
                focusIndex = items.Count == 0 ? -1 : 0;
            CancelPress();
            hoveredIndex = -1;
            ToolTip = null;
            InvalidateMeasure();
            InvalidateVisual();
            NotifyAutomationStructure();
        }

        /// <summary>
        /// Every item property change redraws the whole strip and refreshes the shown tooltip if it
        /// belongs to the changed item, then forwards the change to the item's automation peer.
        /// </summary>
        private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (ValidIndex(hoveredIndex) && items[hoveredIndex] == sender)
                ToolTip = items[hoveredIndex].ToolTip;
            InvalidateVisual();
            (UIElementAutomationPeer.FromElement(this) as StripAutomationPeer)?.ItemChanged(
                sender as WpfCompoundView.SampleJudgementIndicator, args.PropertyName);
        }

        private void NotifyAutomationStructure()
        {
            (UIElementAutomationPeer.FromElement(this) as StripAutomationPeer)?.ItemsChanged();
        }

        /// <summary>
        /// The available size is ignored, so the strip always asks for one slot per item at square
        /// height; for example, 10 items give a 160 by 14 request and an empty list gives zero
        /// width.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            return new Size(items.Count * SlotWidth, SquareSize);
        }

        private Rect Square(int index)
        {
            // When the strip is taller than a square, the square is centred vertically; for
            // example, with ActualHeight 20, index 2 gives (33, 3, 14, 14).
            return new Rect(index * SlotWidth + 1d, Math.Max(0d, (ActualHeight - SquareSize) / 2d), SquareSize, SquareSize);
        }

        /// <summary>
        /// Walks from the strip up through its visual ancestors and intersects the square with each
        /// clipping region, converted into strip coordinates: the bounds of an explicit Clip, or
        /// the render size where ClipToBounds is set or the element is a scroll viewport. It
        /// returns Rect.Empty as soon as nothing is left.
        /// </summary>
        private Rect VisibleSquare(int index)
        {
            if (!ValidIndex(index))
                return Rect.Empty;
            Rect visible = Square(index);
            for (DependencyObject current = this; current != null; current = VisualTreeHelper.GetParent(current))
            {
                FrameworkElement element = current as FrameworkElement;
                if (element == null)
                    continue;
                if (element.ClipToBounds || element is ScrollContentPresenter || element.Clip != null)
                {
                    Rect clip = element.Clip == null ? new Rect(element.RenderSize) : element.Clip.Bounds;
                    if (element != this)
                        clip = element.TransformToDescendant(this).TransformBounds(clip);
                    visible.Intersect(clip);
                    if (visible.IsEmpty || visible.Width <= 0d || visible.Height <= 0d)
                        return Rect.Empty;
                }
            }
            return visible;
        }

        private bool ValidIndex(int index)
        {
            return index >= 0 && index < items.Count;
        }

        private int HitIndex(Point point)
        {
            // The slot is found from X alone, and then the point must fall inside that slot's
            // square. For example, X 47.5 gives slot 2, whose square ends at 47, so the result is
            // -1. Gaps, the area above and below, and NaN coordinates all miss.
            int index = (int)Math.Floor(point.X / SlotWidth);
            if (!ValidIndex(index))
                return -1;
            Rect square = Square(index);
            if (!(point.X >= square.Left) || !(point.X < square.Right) || !(point.Y >= square.Top) || !(point.Y < square.Bottom))
                return -1;
            return index;
        }

        protected override void OnRender(DrawingContext drawing)
        {
            base.OnRender(drawing);
            // The transparent fill makes the whole element hit-testable, including the gaps and
            // margins, so mouse moves and leaves keep arriving between squares.
            drawing.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
            double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            for (int i = 0; i < items.Count; i++)
            {
                WpfCompoundView.SampleJudgementIndicator item = items[i];
                Rect square = Square(i);
                drawing.DrawRectangle(item.WarningBackground, null, square);
                // Offsetting by half a unit centres the 1-wide strokes on pixel centres when the
                // square sits on whole-unit coordinates, and the 13 by 13 inner rectangle keeps
                // the border inside the 14 by 14 square.
                Rect inner = new Rect(square.X + 0.5, square.Y + 0.5, 13d, 13d);
                drawing.DrawRectangle(item.Fill, item.State == "5" ? BlackBorderPen : BorderPen, inner);
                if (item.IsFront)
                {
                    drawing.DrawLine(BorderPen, new Point(square.X + 1.5, square.Y + 1.5), new Point(square.X + 1.5, square.Bottom - 1.5));
                    drawing.DrawLine(BorderPen, new Point(square.Right - 1.5, square.Y + 1.5), new Point(square.Right - 1.5, square.Bottom - 1.5));
                    drawing.DrawRectangle(null, FrontPen, new Rect(square.X + 2.5, square.Y + 2.5, 9d, 9d));
                }
                if (!string.IsNullOrEmpty(item.Alert))
                {
                    // The glyphs are built lazily here because DPI is only known at render time.
                    if (warningText == null || warningPixelsPerDip != pixelsPerDip)
                    {
                        warningText = new FormattedText("!", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                            WarningTypeface, 12d, Brushes.Black, pixelsPerDip) { LineHeight = 12d };
                        blackWarningText = new FormattedText("!", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                            WarningTypeface, 12d, Brushes.White, pixelsPerDip) { LineHeight = 12d };
                        warningPixelsPerDip = pixelsPerDip;
                    }
                    FormattedText text = item.State == "5" ? blackWarningText : warningText;
                    // The glyph is centred in the square: x = square.X + (14 - text width) / 2,
                    // and y is computed likewise from the text height.
                    drawing.DrawText(text, new Point(square.X + (SquareSize - text.Width) / 2d, square.Y + (SquareSize - text.Height) / 2d));
                }
                // The focus cue is drawn only while the strip holds keyboard focus, which is why
                // gaining and losing focus both invalidate the visual.
                if (IsKeyboardFocused && focusIndex == i)
                    drawing.DrawRectangle(null, FocusPen, inner);
            }
        }

        protected override void OnMouseMove(MouseEventArgs args)
        {
            base.OnMouseMove(args);
            UpdateHover(args.GetPosition(this));
        }

        private void UpdateHover(Point point)
        {
            int index = HitIndex(point);
            // The tooltip is reassigned only when the pointer crosses into a different square (or
            // a gap), not on every move within the same square.
            if (hoveredIndex == index)
                return;
            hoveredIndex = index;
            ToolTip = ValidIndex(index) ? items[index].ToolTip : null;
        }

        protected override void OnMouseLeave(MouseEventArgs args)
        {
            base.OnMouseLeave(args);
            hoveredIndex = -1;
            ToolTip = null;
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs args)
        {
            // Marking the preview handled stops the paired bubbling MouseLeftButtonDown/Up from
            // reaching ordinary handlers, including those of containing controls.
            args.Handled = true;
            PointerDown(args.GetPosition(this));
            base.OnPreviewMouseLeftButtonDown(args);
        }

        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs args)
        {
            args.Handled = true;
            PointerUp(args.GetPosition(this));
            base.OnPreviewMouseLeftButtonUp(args);
        }

        /// <summary>
        /// A hit focuses the square and takes keyboard focus. Capturing the mouse makes the release
        /// arrive here even when it happens outside the strip.
        /// </summary>
        private void PointerDown(Point point)
        {
            int index = HitIndex(point);
            pressedIndex = index;
            if (ValidIndex(index))
            {
                SetFocusIndex(index);
                Focus();
                CaptureMouse();
            }
        }

        private void PointerUp(Point point)
        {
            int index = HitIndex(point);
            // The pressed index is copied first because releasing capture in CancelPress raises
            // OnLostMouseCapture, which clears pressedIndex.
            int pressed = pressedIndex;
            CancelPress();
            if (index == pressed && ValidIndex(index))
                InvokeSample(index);
        }

        protected override void OnLostMouseCapture(MouseEventArgs args)
        {
            // If capture is lost some other way, for example to another window, the pending click
            // is abandoned.
            pressedIndex = -1;
            base.OnLostMouseCapture(args);
        }

        private void CancelPress()
        {
            pressedIndex = -1;
            if (IsMouseCaptured)
                ReleaseMouseCapture();
        }

        /// <summary>
        /// Invalid indices are ignored; for example, End on an empty list passes -1 and nothing
        /// changes. Scrolling happens only while keyboard-focused, and the automation focus event
        /// fires only for an item whose peer already exists.
        /// </summary>
        private void SetFocusIndex(int index)
        {
            if (!ValidIndex(index))
                return;
            focusIndex = index;
            InvalidateVisual();
            if (IsKeyboardFocused)
                BringIntoView(Square(index));
            (UIElementAutomationPeer.FromElement(this) as StripAutomationPeer)?.Focused(index);
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs args)
        {
            // This guarantees that a visible focus cue exists whenever there are items.
            if (!ValidIndex(focusIndex) && items.Count > 0)
                focusIndex = 0;
            InvalidateVisual();
            base.OnGotKeyboardFocus(args);
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs args)
        {
            InvalidateVisual();
            base.OnLostKeyboardFocus(args);
        }

        protected override void OnKeyDown(KeyEventArgs args)
        {
            switch (args.Key)
            {
                case Key.Left:
                    // Left and Right move and invoke at once. At either end, the clamped index
                    // equals focusIndex, so nothing is invoked; on an empty list, Right clamps to
                    // Min(-1, 0) = -1 and is ignored.
                    MoveAndInvokeSample(Math.Max(0, focusIndex - 1));
                    break;
                case Key.Right:
                    MoveAndInvokeSample(Math.Min(items.Count - 1, Math.Max(0, focusIndex + 1)));
                    break;
                // Home and End only move the focus cue and do not invoke.
                case Key.Home:
                    SetFocusIndex(0);
                    break;
                case Key.End:
                    SetFocusIndex(items.Count - 1);
                    break;
                case Key.Return:
                case Key.Space:
                    // Auto-repeat is ignored, so holding Return or Space invokes the sample once.
                    if (!args.IsRepeat)
                        InvokeSample(focusIndex);
                    break;
                // Unhandled keys go to the base class and return early, so they are not marked
                // handled.
                default:
                    base.OnKeyDown(args);
                    return;
            }
            args.Handled = true;
        }

        private void MoveAndInvokeSample(int index)
        {
            if (ValidIndex(index) && index != focusIndex)
                InvokeSample(index);
        }

        protected override void OnKeyUp(KeyEventArgs args)
        {
            // The key-up of an activation key is consumed to match its handled key-down.
            if (args.Key == Key.Return || args.Key == Key.Space)
            {
                args.Handled = true;
                return;
            }
            base.OnKeyUp(args);
        }

        /// <summary>
        /// The checks match the automation peer's IsEnabledCore. Focus moves before the event is
        /// raised, so a listener that reads FocusedSample sees the invoked sample.
        /// </summary>
        private void InvokeSample(int index)
        {
            if (!IsEnabled || !ValidIndex(index) || items[index].Sample == null)
                return;
            SetFocusIndex(index);
            SampleInvoked?.Invoke(this, new CompoundSampleInvokedEventArgs(items[index].Sample, index));
        }

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new StripAutomationPeer(this);
        }

        /// <summary>
        /// Exposes the strip as a horizontal list whose selection is the set of items marked
        /// IsFront. Child peers are cached per item object so that the same peer is returned across
        /// queries, and entries for removed items are pruned on structural changes.
        /// </summary>
        private sealed class StripAutomationPeer : FrameworkElementAutomationPeer, ISelectionProvider
        {
            internal readonly CompoundSampleJudgementStrip Strip;
            private readonly Dictionary<WpfCompoundView.SampleJudgementIndicator, SampleAutomationPeer> peers =
                new Dictionary<WpfCompoundView.SampleJudgementIndicator, SampleAutomationPeer>();

            internal StripAutomationPeer(CompoundSampleJudgementStrip owner) : base(owner)
            {
                Strip = owner;
            }

            protected override string GetClassNameCore()
            {
                return "CompoundSampleJudgementStrip";
            }

            protected override string GetNameCore()
            {
                return "Sample judgements";
            }

            protected override AutomationControlType GetAutomationControlTypeCore()
            {
                return AutomationControlType.List;
            }

            protected override AutomationOrientation GetOrientationCore()
            {
                return AutomationOrientation.Horizontal;
            }

            public override object GetPattern(PatternInterface pattern)
            {
                if (pattern != PatternInterface.Selection)
                    return base.GetPattern(pattern);
                return this;
            }

            /// <summary>
            /// A peer is created lazily the first time the item is needed, and then reused.
            /// </summary>
            internal SampleAutomationPeer Peer(WpfCompoundView.SampleJudgementIndicator item)
            {
                SampleAutomationPeer peer;
                if (!peers.TryGetValue(item, out peer))
                    peers[item] = peer = new SampleAutomationPeer(this, item);
                return peer;
            }

            protected override List<AutomationPeer> GetChildrenCore()
            {
                return Strip.items.Select(item => (AutomationPeer)Peer(item)).ToList();
            }

            /// <summary>
            /// Peers for items no longer in the list are dropped before the strip's peer is
            /// invalidated, so the children are rebuilt from the current list.
            /// </summary>
            internal void ItemsChanged()
            {
                foreach (WpfCompoundView.SampleJudgementIndicator stale in peers.Keys.Where(item => !Strip.items.Contains(item)).ToArray())
                    peers.Remove(stale);
                InvalidatePeer();
            }

            /// <summary>
            /// Only items that already have a peer are notified. Becoming the front item raises
            /// ElementSelected; losing that state raises no event here.
            /// </summary>
            internal void ItemChanged(WpfCompoundView.SampleJudgementIndicator item, string property)
            {
                SampleAutomationPeer peer;
                if (item == null || !peers.TryGetValue(item, out peer))
                    return;
                peer.InvalidatePeer();
                if (property == "IsFront" && item.IsFront)
                    peer.RaiseAutomationEvent(AutomationEvents.SelectionItemPatternOnElementSelected);
            }

            internal void Focused(int index)
            {
                SampleAutomationPeer peer;
                if (Strip.ValidIndex(index) && peers.TryGetValue(Strip.items[index], out peer))
                    peer.RaiseAutomationEvent(AutomationEvents.AutomationFocusChanged);
            }

            internal IRawElementProviderSimple Provider(AutomationPeer peer)
            {
                return ProviderFromPeer(peer);
            }

            bool ISelectionProvider.CanSelectMultiple
            {
                get { return false; }
            }

            bool ISelectionProvider.IsSelectionRequired
            {
                // A selection counts as required whenever at least one item is currently front.
                get { return Strip.items.Any(item => item.IsFront); }
            }

            IRawElementProviderSimple[] ISelectionProvider.GetSelection()
            {
                return Strip.items.Where(item => item.IsFront).Select(item => Provider(Peer(item))).ToArray();
            }
        }

        /// <summary>
        /// Index is looked up live by item identity, so a peer kept by a client after its item was
        /// removed reports -1, and then reads as disabled, returns empty bounds and throws on
        /// actions.
        /// </summary>
        private sealed class SampleAutomationPeer : AutomationPeer, IInvokeProvider, ISelectionItemProvider
        {
            private readonly StripAutomationPeer parent;
            private readonly WpfCompoundView.SampleJudgementIndicator item;

            private CompoundSampleJudgementStrip Strip
            {
                get { return parent.Strip; }
            }

            private int Index
            {
                get { return Strip.items.IndexOf(item); }
            }

            internal SampleAutomationPeer(StripAutomationPeer owner, WpfCompoundView.SampleJudgementIndicator data)
            {
                parent = owner;
                item = data;
            }

            public override object GetPattern(PatternInterface pattern)
            {
                switch (pattern)
                {
                    case PatternInterface.Invoke:
                    case PatternInterface.SelectionItem:
                        return this;
                }
                return null;
            }

            protected override string GetClassNameCore()
            {
                return "SampleJudgement";
            }

            protected override string GetNameCore()
            {
                return item.ToolTip;
            }

            protected override string GetHelpTextCore()
            {
                return "Display this sample's chromatogram.";
            }

            protected override AutomationControlType GetAutomationControlTypeCore()
            {
                return AutomationControlType.ListItem;
            }

            protected override string GetAutomationIdCore()
            {
                // The id follows the current position, so it changes when items before this one
                // are added or removed.
                return "SampleJudgement" + Index.ToString(CultureInfo.InvariantCulture);
            }

            protected override string GetAcceleratorKeyCore()
            {
                return "";
            }

            protected override string GetAccessKeyCore()
            {
                return "";
            }

            protected override List<AutomationPeer> GetChildrenCore()
            {
                return null;
            }

            protected override string GetItemStatusCore()
            {
                // The alert detail is reported as status, with null turned into an empty string.
                return item.AlertDetail ?? "";
            }

            protected override string GetItemTypeCore()
            {
                return "Sample";
            }

            protected override AutomationPeer GetLabeledByCore()
            {
                return null;
            }

            protected override AutomationOrientation GetOrientationCore()
            {
                return AutomationOrientation.None;
            }

            protected override bool IsContentElementCore()
            {
                return true;
            }

            protected override bool IsControlElementCore()
            {
                return true;
            }

            /// <summary>
            /// These conditions mirror the ones InvokeSample checks, so an item reported as enabled
            /// can be invoked.
            /// </summary>
            protected override bool IsEnabledCore()
            {
                return Index >= 0 && Strip.IsEnabled && item.Sample != null;
            }

            protected override bool IsKeyboardFocusableCore()
            {
                return IsEnabledCore();
            }

            protected override bool HasKeyboardFocusCore()
            {
                return Strip.IsKeyboardFocused && Strip.focusIndex == Index;
            }

            protected override bool IsPasswordCore()
            {
                return false;
            }

            protected override bool IsRequiredForFormCore()
            {
                return false;
            }

            protected override bool IsOffscreenCore()
            {
                if (Strip.IsVisible)
                    return GetBoundingRectangleCore().IsEmpty;
                return true;
            }

            /// <summary>
            /// The result is in screen coordinates. It is empty when the item has been removed, the
            /// strip is hidden or not connected to a presentation source, or the square is clipped
            /// away entirely; PointToScreen failures also give an empty result.
            /// </summary>
            protected override Rect GetBoundingRectangleCore()
            {
                int index = Index;
                if (index < 0 || !Strip.IsVisible || PresentationSource.FromVisual(Strip) == null)
                    return Rect.Empty;
                Rect visible = Strip.VisibleSquare(index);
                if (visible.IsEmpty)
                    return Rect.Empty;
                try
                {
                    return new Rect(Strip.PointToScreen(visible.TopLeft), Strip.PointToScreen(visible.BottomRight));
                }
                catch (InvalidOperationException)
                {
                    return Rect.Empty;
                }
            }

            protected override Point GetClickablePointCore()
            {
                Rect bounds = GetBoundingRectangleCore();
                if (!bounds.IsEmpty)
                    return new Point(bounds.X + bounds.Width / 2d, bounds.Y + bounds.Height / 2d);
                // NaN coordinates indicate that there is no clickable point.
                return new Point(double.NaN, double.NaN);
            }

            /// <summary>
            /// Automation calls may arrive on another thread, so the action is marshalled
            /// synchronously to the strip's dispatcher. The availability and enabled checks run
            /// inside the marshalled delegate, so they see the strip's state on its own thread.
            /// </summary>
            private void OnOwner(Action action)
            {
                Action checkedAction = () =>
                {
                    if (Index < 0)
                        throw new ElementNotAvailableException();
                    if (!Strip.IsEnabled || item.Sample == null)
                        throw new ElementNotEnabledException();
                    action();
                };
                if (Strip.Dispatcher.CheckAccess())
                {
                    checkedAction();
                    return;
                }
                Strip.Dispatcher.Invoke(checkedAction);
            }

            /// <summary>
            /// Moves the focus cue and keyboard focus without invoking the sample.
            /// </summary>
            protected override void SetFocusCore()
            {
                OnOwner(() =>
                {
                    Strip.SetFocusIndex(Index);
                    Strip.Focus();
                });
            }

            void IInvokeProvider.Invoke()
            {
                // Invoke, Select and AddToSelection all raise SampleInvoked for this item.
                // IsSelected reflects the item's IsFront, which this class only reads.
                OnOwner(() => Strip.InvokeSample(Index));
            }

            bool ISelectionItemProvider.IsSelected
            {
                get { return Index >= 0 && item.IsFront; }
            }

            IRawElementProviderSimple ISelectionItemProvider.SelectionContainer
            {
                get { return parent.Provider(parent); }
            }

            void ISelectionItemProvider.Select()
            {
                OnOwner(() => Strip.InvokeSample(Index));
            }

            void ISelectionItemProvider.AddToSelection()
            {
                OnOwner(() => Strip.InvokeSample(Index));
            }

            void ISelectionItemProvider.RemoveFromSelection()
            {
                // The selection cannot be emptied through automation; only selecting another
                // sample can change it.
                throw new InvalidOperationException("Select another sample to change the front sample.");
            }
        }
    }
}
