// Stand-in for AvalonDock's DockingManager, pane controls and themes: a plain Control holding the layout and chrome settings; it draws nothing.
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using AvalonDock.Layout;
using AvalonDock.Themes;

namespace AvalonDock
{
    [ContentProperty(nameof(Layout))]
    public class DockingManager : Control
    {
        public LayoutRoot Layout { get; set; } = new LayoutRoot { RootPanel = new LayoutPanel() };
        public ContextMenu AnchorableContextMenu { get; set; }
        public ContextMenu DocumentContextMenu { get; set; }
        public DataTemplate AnchorableTitleTemplate { get; set; }
        public DataTemplate AnchorableHeaderTemplate { get; set; }
        public Style AnchorablePaneControlStyle { get; set; }
        public DictionaryTheme Theme { get; set; }

        // Raised when the user hides a pane through the docking UI, which this stand-in does not have.
        public event EventHandler<AnchorableHidingEventArgs> AnchorableHiding;
    }

    public class AnchorableHidingEventArgs : CancelEventArgs
    {
        public LayoutAnchorable Anchorable { get; set; }
        public bool CloseInsteadOfHide { get; set; }
    }
}

namespace AvalonDock.Controls
{
    public class AnchorablePaneTitle : Control
    {
    }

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
