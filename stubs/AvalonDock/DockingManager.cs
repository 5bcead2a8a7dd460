// Stand-in for AvalonDock's DockingManager, pane controls and themes: shows the layout as Grids split by orientation
// with GridSplitters, each pane as a LayoutAnchorablePaneControl with a tab per anchorable (the dock context menu on
// the tab's header only), floating anchorables in owned windows; no auto-hide side bars, no drag-docking. Theme is
// only stored.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using AvalonDock.Controls;
using AvalonDock.Layout;
using AvalonDock.Themes;

namespace AvalonDock
{
    [ContentProperty(nameof(Layout))]
    public class DockingManager : Control
    {
        private readonly Border view = new Border();
        // The tab or floating window presenting each shown anchorable.
        private readonly Dictionary<LayoutAnchorable, ContentControl> hosts = new Dictionary<LayoutAnchorable, ContentControl>();
        private readonly HashSet<LayoutElement> changes = new HashSet<LayoutElement>();
        private LayoutRoot layout;
        private bool updateQueued;
        private bool rebuild;

        public DockingManager()
        {
            AddVisualChild(view);
            Loaded += (sender, args) => QueueUpdate(null);
            Layout = new LayoutRoot { RootPanel = new LayoutPanel() };
        }

        public LayoutRoot Layout
        {
            get { return layout; }
            set
            {
                if (layout != null)
                {
                    layout.Updated -= Layout_Updated;
                }
                layout = value;
                layout.Updated += Layout_Updated;
                QueueUpdate(null);
            }
        }

        public ContextMenu AnchorableContextMenu { get; set; }
        /// <summary>
        /// Stored only: this stub builds no document tabs, so the menu is never shown, unlike
        /// AvalonDock, which opens it on document tab headers.
        /// </summary>
        public ContextMenu DocumentContextMenu { get; set; }
        public DataTemplate AnchorableTitleTemplate { get; set; }
        public DataTemplate AnchorableHeaderTemplate { get; set; }
        public Style AnchorablePaneControlStyle { get; set; }
        public DictionaryTheme Theme { get; set; }

        // Raised before an anchorable is hidden through its tab's context menu; Cancel keeps it.
        public event EventHandler<AnchorableHidingEventArgs> AnchorableHiding;

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index)
        {
            return view;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            view.Measure(constraint);
            return view.DesiredSize;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            view.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }

        internal void Hide(LayoutAnchorable anchorable)
        {
            var args = new AnchorableHidingEventArgs { Anchorable = anchorable };
            AnchorableHiding?.Invoke(this, args);
            if (!args.Cancel)
            {
                anchorable.Hide();
            }
        }

        private void Layout_Updated(object sender, LayoutElement element)
        {
            QueueUpdate(element);
        }

        // Changes are gathered and applied once the model operation that made them has finished.
        private void QueueUpdate(LayoutElement element)
        {
            if (element == null)
            {
                rebuild = true;
            }
            else
            {
                changes.Add(element);
            }
            if (!updateQueued)
            {
                updateQueued = true;
                Dispatcher.BeginInvoke(new Action(Update));
            }
        }

        private void Update()
        {
            updateQueued = false;
            List<LayoutElement> changed = changes.ToList();
            changes.Clear();
            if (!rebuild && changed.All(e => e is LayoutAnchorable a && (a.IsHidden || hosts.ContainsKey(a))))
            {
                // Only the content, title or activation of shown anchorables changed: their hosts stay.
                foreach (LayoutAnchorable anchorable in changed.Cast<LayoutAnchorable>().Where(hosts.ContainsKey))
                {
                    Present(anchorable, hosts[anchorable]);
                    if (anchorable.IsActive && hosts[anchorable] is TabItem tab)
                    {
                        tab.IsSelected = true;
                    }
                }
                return;
            }
            rebuild = false;
            var floating = new HashSet<LayoutAnchorable>(IsLoaded
                ? Layout.Descendents().OfType<LayoutAnchorable>().Where(a => a.IsFloating)
                : Enumerable.Empty<LayoutAnchorable>());
            foreach (KeyValuePair<LayoutAnchorable, ContentControl> entry in hosts.ToList())
            {
                if (!(entry.Value is Window && floating.Contains(entry.Key)))
                {
                    hosts.Remove(entry.Key);
                    entry.Value.Content = null;
                    (entry.Value as Window)?.Close();
                }
            }
            view.Child = Build(Layout.RootPanel);
            foreach (LayoutAnchorable anchorable in floating)
            {
                if (hosts.ContainsKey(anchorable))
                {
                    Present(anchorable, hosts[anchorable]);
                }
                else
                {
                    ShowFloating(anchorable);
                }
            }
        }

        private UIElement Build(LayoutElement element)
        {
            if (element is LayoutAnchorablePane pane)
            {
                return BuildPane(pane);
            }
            if (!(element is LayoutGroup<LayoutElement> group))
            {
                return null;
            }
            bool horizontal = ((element as LayoutPanel)?.Orientation ?? ((LayoutAnchorablePaneGroup)element).Orientation) == Orientation.Horizontal;
            var grid = new Grid();
            var shown = new List<LayoutElement>();
            foreach (LayoutElement child in group.Children)
            {
                UIElement childView = Build(child);
                if (childView == null)
                {
                    continue;
                }
                if (shown.Count > 0)
                {
                    var splitter = new GridSplitter
                    {
                        ResizeBehavior = GridResizeBehavior.PreviousAndNext,
                        ResizeDirection = horizontal ? GridResizeDirection.Columns : GridResizeDirection.Rows,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Stretch
                    };
                    // Keeps the sizes the user drags to in the layout, so they survive rebuilds and saving.
                    splitter.DragCompleted += (sender, args) =>
                    {
                        for (int i = 0; i < shown.Count; i++)
                        {
                            SetDockSize(shown[i], horizontal, horizontal ? grid.ColumnDefinitions[2 * i].Width : grid.RowDefinitions[2 * i].Height);
                        }
                    };
                    AddCell(grid, horizontal, new GridLength(5), splitter);
                }
                AddCell(grid, horizontal, GetDockSize(child, horizontal), childView);
                shown.Add(child);
            }
            return shown.Count == 0 ? null : grid;
        }

        private static void AddCell(Grid grid, bool horizontal, GridLength size, UIElement cell)
        {
            if (horizontal)
            {
                Grid.SetColumn(cell, grid.ColumnDefinitions.Count);
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = size });
            }
            else
            {
                Grid.SetRow(cell, grid.RowDefinitions.Count);
                grid.RowDefinitions.Add(new RowDefinition { Height = size });
            }
            grid.Children.Add(cell);
        }

        private static GridLength GetDockSize(LayoutElement element, bool horizontal)
        {
            var pane = element as LayoutAnchorablePane;
            var group = element as LayoutGroup<LayoutElement>;
            return horizontal ? (pane?.DockWidth ?? group.DockWidth) : (pane?.DockHeight ?? group.DockHeight);
        }

        private static void SetDockSize(LayoutElement element, bool horizontal, GridLength size)
        {
            var pane = element as LayoutAnchorablePane;
            var group = element as LayoutGroup<LayoutElement>;
            if (horizontal && pane != null)
            {
                pane.DockWidth = size;
            }
            else if (pane != null)
            {
                pane.DockHeight = size;
            }
            else if (horizontal)
            {
                group.DockWidth = size;
            }
            else
            {
                group.DockHeight = size;
            }
        }

        private UIElement BuildPane(LayoutAnchorablePane pane)
        {
            List<LayoutAnchorable> anchorables = pane.Children.ToList();
            if (anchorables.Count == 0)
            {
                return null;
            }
            var tabs = new LayoutAnchorablePaneControl();
            if (AnchorablePaneControlStyle != null)
            {
                tabs.Style = AnchorablePaneControlStyle;
            }
            foreach (LayoutAnchorable anchorable in anchorables)
            {
                var tab = new TabItem();
                hosts[anchorable] = tab;
                Present(anchorable, tab);
                tabs.Items.Add(tab);
            }
            tabs.SelectedItem = hosts[anchorables.FirstOrDefault(a => a.IsActive) ?? anchorables[0]];
            tabs.SelectionChanged += (sender, args) =>
            {
                if (args.OriginalSource != tabs)
                {
                    return;
                }
                for (int i = 0; i < anchorables.Count; i++)
                {
                    bool selected = ((TabItem)tabs.Items[i]).IsSelected;
                    if (anchorables[i].IsActive != selected)
                    {
                        anchorables[i].IsActive = selected;
                    }
                }
            };
            return tabs;
        }

        private void ShowFloating(LayoutAnchorable anchorable)
        {
            var window = new Window
            {
                Owner = Window.GetWindow(this),
                ShowInTaskbar = false,
                Left = anchorable.FloatingLeft,
                Top = anchorable.FloatingTop,
                Width = anchorable.FloatingWidth,
                Height = anchorable.FloatingHeight
            };
            hosts[anchorable] = window;
            Present(anchorable, window);
            window.LocationChanged += (sender, args) =>
            {
                anchorable.FloatingLeft = window.Left;
                anchorable.FloatingTop = window.Top;
            };
            window.SizeChanged += (sender, args) =>
            {
                anchorable.FloatingWidth = window.ActualWidth;
                anchorable.FloatingHeight = window.ActualHeight;
            };
            window.Closed += (sender, args) =>
            {
                if (!hosts.TryGetValue(anchorable, out ContentControl current) || current != window)
                {
                    return;
                }
                // Closed by the user: the anchorable docks again, unless the main window is closing too.
                hosts.Remove(anchorable);
                window.Content = null;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (IsVisible)
                    {
                        anchorable.Dock();
                    }
                }));
            };
            window.Show();
        }

        private void Present(LayoutAnchorable anchorable, ContentControl host)
        {
            if (!ReferenceEquals(host.Content, anchorable.Content))
            {
                host.Content = anchorable.Content;
            }
            if (host is TabItem tab)
            {
                // The tab also stands for the pane's title bar, so the title template (with its buttons) comes first.
                // The dock menu sits on the header only: WPF routes a right-click in the tab's content to the TabItem.
                DataTemplate template = AnchorableTitleTemplate ?? AnchorableHeaderTemplate;
                var header = new Border
                {
                    Background = Brushes.Transparent,
                    ContextMenu = AnchorableContextMenu,
                    Child = new ContentPresenter { Content = template != null ? anchorable : anchorable.Title, ContentTemplate = template }
                };
                header.ContextMenuOpening += (sender, args) =>
                {
                    if (header.ContextMenu != null)
                    {
                        header.ContextMenu.DataContext = new AnchorableCommands(this, anchorable);
                    }
                };
                tab.Header = header;
            }
            else
            {
                ((Window)host).Title = anchorable.Title;
            }
        }
    }

    // The DataContext of AnchorableContextMenu: the commands its items bind, for one anchorable.
    internal sealed class AnchorableCommands
    {
        public AnchorableCommands(DockingManager manager, LayoutAnchorable anchorable)
        {
            FloatCommand = new AnchorableCommand(anchorable.Float, () => !anchorable.IsFloating);
            DockCommand = new AnchorableCommand(() =>
            {
                if (anchorable.IsAutoHidden)
                {
                    anchorable.ToggleAutoHide();
                }
                anchorable.Dock();
            }, () => anchorable.IsFloating || anchorable.IsAutoHidden);
            AutoHideCommand = new AnchorableCommand(anchorable.ToggleAutoHide, () => anchorable.CanAutoHide);
            HideCommand = new AnchorableCommand(() => manager.Hide(anchorable), () => anchorable.CanHide);
        }

        public ICommand FloatCommand { get; }
        public ICommand DockCommand { get; }
        public ICommand AutoHideCommand { get; }
        public ICommand HideCommand { get; }
    }

    internal sealed class AnchorableCommand : ICommand
    {
        private readonly Action execute;
        private readonly Func<bool> canExecute;

        public AnchorableCommand(Action execute, Func<bool> canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return canExecute();
        }

        public void Execute(object parameter)
        {
            execute();
        }
    }

    public class AnchorableHidingEventArgs : CancelEventArgs
    {
        public LayoutAnchorable Anchorable { get; set; }
        /// <summary>
        /// Never read in this stub: Hide always calls anchorable.Hide() when the event is not
        /// cancelled, unlike AvalonDock, which closes the anchorable instead of hiding it when a
        /// handler sets this to true.
        /// </summary>
        public bool CloseInsteadOfHide { get; set; }
    }
}

namespace AvalonDock.Controls
{
    /// <summary>
    /// An empty control that nothing here creates, unlike AvalonDock, where it draws a pane's title
    /// bar with its buttons; this stub puts the title template inside each tab's header instead.
    /// </summary>
    public class AnchorablePaneTitle : Control
    {
    }

    /// <summary>
    /// Derives from Control and is never created here, unlike AvalonDock, where this floating
    /// window control is itself a Window; this stub shows floating anchorables in plain owned
    /// Window objects instead.
    /// </summary>
    public class LayoutAnchorableFloatingWindowControl : Control
    {
    }

    public class LayoutAnchorablePaneControl : TabControl
    {
    }
}

namespace AvalonDock.Themes
{
    public class DictionaryTheme
    {
        public DictionaryTheme(ResourceDictionary resources)
        {
            ThemeResourceDictionary = resources;
        }

        public ResourceDictionary ThemeResourceDictionary { get; }
    }
}
