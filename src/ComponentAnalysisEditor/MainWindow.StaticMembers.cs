/*
 * Holds the window's static members: an AvalonDock theme class built from a resource dictionary,
 * the registration of a boolean dependency property, a pair of fixed date bounds and a fixed list
 * of scenario color names.
 */
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Annotations;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.SeriesXY;
using ComponentAnalysisEditor.Properties;
using Microsoft.Win32;
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using AvalonDock;
using AvalonDock.Controls;
using AvalonDock.Layout;
using AvalonDock.Layout.Serialization;
using AvalonDock.Themes;
using Path = System.IO.Path;

namespace ComponentAnalysisEditor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Passes the given ResourceDictionary to AvalonDock's DictionaryTheme base, so the dock
        /// chrome takes its styles from that dictionary.
        /// </summary>
        private sealed class McatDockChromeTheme : DictionaryTheme
        {
            public McatDockChromeTheme(ResourceDictionary resources) : base(resources)
            {
            }
        }

        /// <summary>
        /// BindsTwoWayByDefault makes bindings to this property write back to their source without
        /// an explicit Mode=TwoWay. The default value is false.
        /// </summary>
        public static readonly DependencyProperty IsCompoundAllTransitionsProperty =
            DependencyProperty.Register(
                nameof(IsCompoundAllTransitions),
                typeof(bool),
                typeof(MainWindow),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        private static readonly DateTime LicenseFreeAccessStart = new DateTime(2026, 10, 13);
        private static readonly DateTime LicenseFreeAccessEndExclusive = new DateTime(2026, 12, 1);
        /// <summary>
        /// Seven color names, kept in this fixed order.
        /// </summary>
        private static readonly string[] ScenarioColors = new string[] { "Blue", "Green", "Orange", "Purple", "Red", "Yellow", "White" };
    }
}
