using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace ComponentAnalysisEditor
{
    // The small always-on-top message window of the Assistant and of AutoPilot/Demonstration:
    // a title, the message, an optional memory line and a stop button.
    internal sealed class CopilotWindow : Window
    {
        private readonly TextBlock titleText = new TextBlock { FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) };
        private readonly TextBox messageText = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        private readonly TextBlock memoryText = new TextBlock { Margin = new Thickness(0, 6, 0, 0), Foreground = System.Windows.Media.Brushes.Gray };
        private readonly Button stopButton = new Button { Content = "End Assistant", Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 90 };
        private Action stopAction;

        public CopilotWindow()
        {
            Title = "Assistant";
            Width = 360;
            Height = 240;
            Topmost = true;
            ShowInTaskbar = false;
            // Not taking focus on show keeps typing in the main window uninterrupted; Configure
            // can turn activation back on per use.
            ShowActivated = false;
            WindowStyle = WindowStyle.ToolWindow;
            titleText.Text = Title;
            // Without a configured stop action, the button only closes this window.
            stopButton.Click += (sender, e) => { if (stopAction != null) stopAction(); else Close(); };
            var panel = new DockPanel { Margin = new Thickness(10) };
            DockPanel.SetDock(titleText, Dock.Top);
            DockPanel.SetDock(stopButton, Dock.Bottom);
            DockPanel.SetDock(memoryText, Dock.Bottom);
            // DockPanel stacks bottom-docked children from the edge inward in the order added, so
            // the stop button sits lowest with the memory line above it. The message box is added
            // last and fills the remaining space.
            panel.Children.Add(titleText);
            panel.Children.Add(stopButton);
            panel.Children.Add(memoryText);
            panel.Children.Add(messageText);
            Content = panel;
            // Hidden by default, so no memory figures are read until the panel is turned on.
            SetMemoryPanelVisible(false);
        }

        public void Configure(string title, string stopLabel, Action stop, bool showActivated)
        {
            Title = title;
            SetAssistantTitle(title);
            stopButton.Content = stopLabel;
            stopAction = stop;
            ShowActivated = showActivated;
        }

        public void SetMemoryPanelVisible(bool visible)
        {
            memoryText.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            // Clearing the text when hidden keeps an old figure from showing when the panel is
            // turned on again.
            memoryText.Text = visible ? GetMemorySummary() : "";
        }

        public void PlaceNear(Window window)
        {
            if (window == null || !window.IsVisible)
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                return;
            }
            // A maximized window's Left/Top are not where it is drawn, so the work area is used
            // instead. Example: Left 100, ActualWidth 1000, Width 360 gives left = 100 + 1000 -
            // 360 - 20 = 720.
            double left = window.WindowState == WindowState.Maximized ? SystemParameters.WorkArea.Right - Width - 20 : window.Left + window.ActualWidth - Width - 20;
            double top = window.WindowState == WindowState.Maximized ? SystemParameters.WorkArea.Bottom - Height - 20 : window.Top + window.ActualHeight - Height - 40;
            // Clamped only against the left and top of the virtual screen, not the right or
            // bottom.
            Left = Math.Max(SystemParameters.VirtualScreenLeft, left);
            Top = Math.Max(SystemParameters.VirtualScreenTop, top);
        }

        public void SetAssistantTitle(string title)
        {
            titleText.Text = title ?? "";
        }

        public void SetMessage(string message)
        {
            messageText.Text = message ?? "";
            // Each new message is shown from its start, not at the old scroll offset.
            messageText.ScrollToHome();
            // The memory line is refreshed only while it is visible.
            if (memoryText.Visibility == Visibility.Visible) memoryText.Text = GetMemorySummary();
        }

        public void SetLocalizedMessage(Func<string, string> message)
        {
            SetMessage(message == null ? "" : message(AssistantLocalization.Language));
        }

        public void BringToFrontWithoutActivation()
        {
            // Topmost is toggled so the window comes forward without taking the keyboard focus.
            Topmost = false;
            Topmost = true;
        }

        public static string GetMemorySummary()
        {
            using (Process process = Process.GetCurrentProcess())
            {
                // Bytes are divided by 1048576 to give MB, so 52428800 bytes shows as "50 MB".
                // GetTotalMemory(false) reads the heap without forcing a collection.
                return string.Format(CultureInfo.InvariantCulture, "Memory: working set {0:0} MB, managed heap {1:0} MB",
                    process.WorkingSet64 / 1048576.0, GC.GetTotalMemory(false) / 1048576.0);
            }
        }
    }
}
