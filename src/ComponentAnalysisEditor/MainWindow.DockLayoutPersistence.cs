/*
 * Saves and restores the AvalonDock layout of the main window as XML, and adds app state to that
 * XML: the compound all-transitions flag and the report worksheet name on the root, and a
 * placement marker on each anchorable. RestoreDockLayout reads and strips those extra attributes,
 * hands the rest to XmlLayoutSerializer, and applies the values only after deserialization
 * succeeds. SaveDockLayout serializes, writes the attributes back, and swaps a temporary file into
 * place. The window's Closing handler saves the layout only when closing is not blocked. The code
 * also builds the dock chrome theme, whose brushes are swapped for dark or light mode, and runs
 * the guarded start of a Demonstration flow.
 */
using AvalonDock;
using AvalonDock.Controls;
using AvalonDock.Layout;
using AvalonDock.Layout.Serialization;
using System.Windows.Shell;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Xml.Linq;
using WindowsFormsScreen = System.Windows.Forms.Screen;


namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Any failure from loading, parsing, deserializing or the fix-ups that follow falls into
        /// the catch, which resets state and builds the default layout instead.
        /// </summary>
        private void RestoreDockLayout()
        {
            // Prefers the current layout file and falls back to the legacy path only when the
            // current one is absent; if neither exists, the layout already on screen is kept
            // untouched.
            string restorePath = File.Exists(dockingLayoutPath) ? dockingLayoutPath : legacyDockingLayoutPath;
            if (!File.Exists(restorePath))
            {
                return;
            }
            try
            {
                XDocument document = XDocument.Load(restorePath);
                // The split chromatogram state is read from the root here, but
                // ApplyRestoredSplitChromatogramLayout is called only at the end, after the panes
                // have been deserialized and their visibility corrected.
                ReadSplitChromatogramLayout(document.Root);
                bool allTransitions = ReadCompoundDisplayLayout(document.Root);
                string reportWorksheet = ReadReportWorksheetLayout(document.Root);
                // Collects the ContentIds whose marker equals the current InitialPlacementVersion.
                // Anchorables with a missing or different marker are left out, so their contents
                // count as not yet initially placed. A missing ContentId is stored as an empty
                // string.
                HashSet<string> storedPlacements = new HashSet<string>(StringComparer.Ordinal);
                foreach (XElement element in document.Descendants("LayoutAnchorable"))
                {
                    if ((string)element.Attribute("McatInitialPlacement") == InitialPlacementVersion)
                    {
                        storedPlacements.Add((string)element.Attribute("ContentId") ?? "");
                    }
                    // The marker is stripped from every anchorable, matching or not, before the
                    // XML goes to the serializer.
                    element.Attribute("McatInitialPlacement")?.Remove();
                }
                Dictionary<string, object> contents = GetDockContents();
                XmlLayoutSerializer serializer = new XmlLayoutSerializer(dockingManager);
                // Maps each serialized pane to the live content with the same ContentId. A pane
                // with no model, or with an id not in GetDockContents, is cancelled and so is
                // dropped from the restored layout.
                serializer.LayoutSerializationCallback += (sender, e) =>
                {
                    if (e.Model != null && contents.TryGetValue(e.Model.ContentId, out object content))
                    {
                        e.Content = content;
                    }
                    else
                    {
                        e.Cancel = true;
                    }
                };
                // The serializer reads a stream, so the edited XDocument is written to memory
                // first. The stream is then rewound to position 0, because otherwise reading would
                // start at the end and find nothing.
                using (MemoryStream stream = new MemoryStream())
                {
                    document.Save(stream);
                    stream.Position = 0;
                    serializer.Deserialize(stream);
                }
                // These fields are assigned only after Deserialize returns, so a failed restore
                // never leaves half-applied values behind; the catch sets its own defaults.
                IsCompoundAllTransitions = allTransitions;
                savedReportWorksheetName = reportWorksheet;
                // Replaces the whole set rather than merging, so placement records from an earlier
                // session do not survive a restore.
                initiallyPlacedDockContents.Clear();
                initiallyPlacedDockContents.UnionWith(storedPlacements);
                EnsurePermanentDockContentsVisible();
                EnsureFloatingWindowsAreVisible();
                ApplyRestoredSplitChromatogramLayout();
            }
            catch
            {
                // The defaults used here match the fallbacks of the read helpers: false for the
                // all-transitions flag and "Summary" for the worksheet.
                IsCompoundAllTransitions = false;
                savedReportWorksheetName = "Summary";
                BuildDefaultDockLayout();
            }
        }

        /// <summary>
        /// Yields true only when the attribute exists and bool.TryParse reads it as true. For
        /// example, "true" or "True" give true, while "yes", an empty value, a missing attribute or
        /// a null root give false. The attribute is removed after reading.
        /// </summary>
        private static bool ReadCompoundDisplayLayout(XElement root)
        {
            XAttribute attribute = root?.Attribute("McatCompoundAllTransitions");
            bool restored = bool.TryParse((string)attribute, out bool showAllTransitions);
            attribute?.Remove();
            return restored && showAllTransitions;
        }

        private static void WriteCompoundDisplayLayout(XElement root, bool showAllTransitions)
        {
            // Writing a bool through SetAttributeValue produces "true" or "false", which
            // bool.TryParse in ReadCompoundDisplayLayout accepts.
            root?.SetAttributeValue("McatCompoundAllTransitions", showAllTransitions);
        }

        /// <summary>
        /// The attribute is removed once read. A missing, empty or whitespace-only value falls back
        /// to "Summary".
        /// </summary>
        private static string ReadReportWorksheetLayout(XElement root)
        {
            XAttribute attribute = root?.Attribute("McatReportWorksheet");
            string worksheet = (string)attribute;
            attribute?.Remove();
            return string.IsNullOrWhiteSpace(worksheet) ? "Summary" : worksheet;
        }

        private static void WriteReportWorksheetLayout(XElement root, string worksheetName)
        {
            // Applies the same "Summary" fallback on write, so a blank name is never persisted.
            root?.SetAttributeValue("McatReportWorksheet",
                string.IsNullOrWhiteSpace(worksheetName) ? "Summary" : worksheetName);
        }

        /// <summary>
        /// Errors are traced and not rethrown, so a failed save never blocks the caller, including
        /// the window's Closing handler. The finally block removes any temporary file left behind
        /// by a failure.
        /// </summary>
        private void SaveDockLayout()
        {
            string temporaryPath = null;
            try
            {
                // Creates the folder for the layout file if it is missing; no error is raised when
                // it already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(dockingLayoutPath));
                using (MemoryStream stream = new MemoryStream())
                {
                    XmlLayoutSerializer serializer = new XmlLayoutSerializer(dockingManager);
                    serializer.Serialize(stream);
                    stream.Position = 0;
                    XDocument document = XDocument.Load(stream);
                    WriteSplitChromatogramLayout(document.Root);
                    WriteCompoundDisplayLayout(document.Root, IsCompoundAllTransitions);
                    // Takes the worksheet active in the report window. If that window is null or
                    // reports no name, the previously saved name is kept.
                    savedReportWorksheetName = reportSheetWindow?.GetActiveWorksheetNameForDocking()
                        ?? savedReportWorksheetName;
                    WriteReportWorksheetLayout(document.Root, savedReportWorksheetName);
                    // The marker is written only for contents recorded in
                    // initiallyPlacedDockContents; all other anchorables are saved without it, so
                    // RestoreDockLayout will not mark them as placed.
                    foreach (XElement element in document.Descendants("LayoutAnchorable"))
                    {
                        if (initiallyPlacedDockContents.Contains((string)element.Attribute("ContentId") ?? ""))
                        {
                            element.SetAttributeValue("McatInitialPlacement", InitialPlacementVersion);
                        }
                    }
                    // The temporary file sits next to the target and gets a 32-hex-digit GUID
                    // suffix, so concurrent or leftover saves do not collide on the same name.
                    temporaryPath = dockingLayoutPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    document.Save(temporaryPath);
                    if (File.Exists(dockingLayoutPath))
                    {
                        // When a layout file already exists, File.Replace puts the new file in its
                        // place and keeps the previous one as a .bak copy; otherwise a plain move
                        // is enough.
                        File.Replace(temporaryPath, dockingLayoutPath, dockingLayoutPath + ".bak");
                    }
                    else
                    {
                        File.Move(temporaryPath, dockingLayoutPath);
                    }
                    // Clearing the path marks success, so the finally block deletes the temporary
                    // file only when an exception occurred after it was written.
                    temporaryPath = null;
                }
            }
            catch (Exception exception)
            {
                Trace.WriteLine("Unable to save MCAT layout: " + exception.Message);
            }
            finally
            {
                if (temporaryPath != null)
                {
                    // Cleanup failures are ignored so they cannot hide or replace the error
                    // already traced.
                    try { File.Delete(temporaryPath); } catch { }
                }
            }
        }

        /// <summary>
        /// Pulls floating panes back on screen when their saved position no longer falls within any
        /// monitor's working area. For example, a pane saved at left 3000 and width 800 on a
        /// monitor that has since been removed moves to 40,40 on the primary screen. It keeps its
        /// width of 800 when the working area is at least 880 wide.
        /// </summary>
        private void EnsureFloatingWindowsAreVisible()
        {
            foreach (LayoutAnchorable anchorable in dockingManager.Layout.Descendents().OfType<LayoutAnchorable>())
            {
                // A NaN coordinate means the pane has no stored floating position, so there is
                // nothing to check.
                if (double.IsNaN(anchorable.FloatingLeft) || double.IsNaN(anchorable.FloatingTop))
                {
                    continue;
                }
                // The floors of 160 by 100 give even zero-size panes an area that can intersect a
                // screen, and they also become the minimum size if the pane is moved.
                double width = Math.Max(160, anchorable.FloatingWidth);
                double height = Math.Max(100, anchorable.FloatingHeight);
                var bounds = new System.Drawing.Rectangle(
                    (int)anchorable.FloatingLeft,
                    (int)anchorable.FloatingTop,
                    (int)width,
                    (int)height);
                bool visible = WindowsFormsScreen.AllScreens.Any(screen => screen.WorkingArea.IntersectsWith(bounds));
                if (!visible)
                {
                    var area = WindowsFormsScreen.PrimaryScreen.WorkingArea;
                    anchorable.FloatingLeft = area.Left + 40;
                    anchorable.FloatingTop = area.Top + 40;
                    // The size is capped at the working area minus 80, which matches the 40-unit
                    // margin on each side.
                    anchorable.FloatingWidth = Math.Min(width, area.Width - 80);
                    anchorable.FloatingHeight = Math.Min(height, area.Height - 80);
                }
            }
        }

        /// <summary>
        /// Closing must be cancelled synchronously, before the first await, because the event has
        /// returned by the time the awaited work resumes. If a training session is active, the
        /// close is cancelled and training is stopped. Close is then called again once no session
        /// remains, which re-enters this handler and reaches SaveDockLayout.
        /// </summary>
        private async void MainWindow_DockingClosing(object sender, CancelEventArgs e)
        {
            if (Window1.IsApplyingSettings)
            {
                e.Cancel = true;
                return;
            }
            if (Window2.HasActiveTrainingSession)
            {
                e.Cancel = true;
                // A second close request during shutdown is still cancelled, but it does not start
                // another cancellation.
                if (trainingShutdownPending)
                {
                    return;
                }
                trainingShutdownPending = true;
                SetOperationStatus("Cancelling training safely before closing. Saved models are retained...");
                try
                {
                    await Window2.CancelTrainingForShutdownAsync();
                }
                catch (Exception exception)
                {
                    SetOperationStatus("Training shutdown: " + exception.Message);
                }
                finally
                {
                    // The flag is cleared even when cancellation throws, so a later close request
                    // can try again.
                    trainingShutdownPending = false;
                }
                if (!Window2.HasActiveTrainingSession)
                {
                    Close();
                }
                return;
            }
            // The layout is saved only on the path where the window actually closes.
            SaveDockLayout();
        }

        /// <summary>
        /// A CLR wrapper over IsCompoundAllTransitionsProperty. The title-bar toggle binds to it
        /// two-way, and it is restored from and saved to the layout XML.
        /// </summary>
        public bool IsCompoundAllTransitions
        {
            get { return (bool)GetValue(IsCompoundAllTransitionsProperty); }
            set { SetValue(IsCompoundAllTransitionsProperty, value); }
        }

        /// <summary>
        /// Builds the dock chrome theme on top of AvalonDock's generic theme. Colours are set as
        /// DynamicResource references to keys held in dockChromeResources, so ApplyDockChromeTheme
        /// can later swap the brushes without rebuilding any style.
        /// </summary>
        private void InitializeDockChromeTheme()
        {
            var baseResources = new ResourceDictionary
            {
                Source = new Uri("/AvalonDock;component/Themes/generic.xaml", UriKind.Relative)
            };
            dockChromeResources = new ResourceDictionary();
            dockChromeResources.MergedDictionaries.Add(baseResources);
            foreach (Type type in new[] { typeof(AnchorablePaneTitle), typeof(LayoutAnchorableFloatingWindowControl) })
            {
                var baseStyle = (Style)baseResources[type];
                var style = new Style(type, baseStyle);
                style.Setters.Add(new Setter(Control.BackgroundProperty,
                    new DynamicResourceExtension(DockChromeBackground)));
                style.Setters.Add(new Setter(Control.BorderBrushProperty,
                    new DynamicResourceExtension(DockChromeBorder)));
                // The Loaded handler lets DockChrome_Loaded restyle the buttons that each pane
                // title or floating window builds from its own template.
                style.Setters.Add(new EventSetter(FrameworkElement.LoadedEvent,
                    new RoutedEventHandler(DockChrome_Loaded)));
                dockChromeResources[type] = style;
            }
            // LastChildFill makes the title TextBlock, appended after the toggle, take the space
            // left over once the toggle is docked on the right.
            var titleTemplate = new FrameworkElementFactory(typeof(DockPanel));
            titleTemplate.SetValue(DockPanel.LastChildFillProperty, true);
            titleTemplate.SetValue(FrameworkElement.HorizontalAlignmentProperty,
                System.Windows.HorizontalAlignment.Stretch);
            var toggleButton = new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.ToggleButton));
            toggleButton.SetValue(DockPanel.DockProperty, System.Windows.Controls.Dock.Right);
            toggleButton.SetValue(ContentControl.ContentProperty, "🔷");
            toggleButton.SetValue(FrameworkElement.WidthProperty, 22.0);
            toggleButton.SetValue(FrameworkElement.HeightProperty, 18.0);
            toggleButton.SetValue(FrameworkElement.MarginProperty,
                new System.Windows.Thickness(2, 0, 2, 0));
            toggleButton.SetValue(Control.FontFamilyProperty, new System.Windows.Media.FontFamily("Segoe UI Emoji"));
            toggleButton.SetValue(Control.FontSizeProperty, 11.0);
            toggleButton.SetValue(Control.PaddingProperty, new System.Windows.Thickness(1, 0, 1, 0));
            toggleButton.SetValue(UIElement.FocusableProperty, false);
            // Without this setting, a toggle inside a floating window's caption area would be
            // treated as caption by WindowChrome and would not receive clicks.
            toggleButton.SetValue(WindowChrome.IsHitTestVisibleInChromeProperty, true);
            toggleButton.SetValue(FrameworkElement.ToolTipProperty,
                "Switch between grouped compounds and all transitions.");
            toggleButton.SetValue(FrameworkElement.StyleProperty, CreateDockChromeButtonStyle(typeof(System.Windows.Controls.Primitives.ToggleButton)));
            // The converter, built with PeaksContentId, decides the toggle's visibility from each
            // anchorable's ContentId.
            toggleButton.SetBinding(UIElement.VisibilityProperty, new Binding("ContentId")
            {
                Converter = new DockContentIdVisibilityConverter(PeaksContentId)
            });
            // The two-way binding keeps the toggle and IsCompoundAllTransitions in step in both
            // directions, so a restored value also updates the button.
            // CompoundTransitionViewToggle_Click runs on clicks in addition to this binding.
            toggleButton.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding(nameof(IsCompoundAllTransitions))
            {
                Source = this,
                Mode = BindingMode.TwoWay
            });
            toggleButton.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent,
                new RoutedEventHandler(CompoundTransitionViewToggle_Click));
            titleTemplate.AppendChild(toggleButton);
            var titleText = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
            titleText.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new Binding("Title"));
            titleText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,
                DockChromeForeground);
            titleText.SetValue(System.Windows.Controls.TextBlock.TextTrimmingProperty,
                System.Windows.TextTrimming.CharacterEllipsis);
            titleText.SetValue(FrameworkElement.VerticalAlignmentProperty,
                System.Windows.VerticalAlignment.Center);
            titleTemplate.AppendChild(titleText);
            dockingManager.AnchorableTitleTemplate = new DataTemplate { VisualTree = titleTemplate };
            // Tab headers use the same bound, trimmed title text but have no toggle.
            var headerTemplate = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
            headerTemplate.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new Binding("Title"));
            headerTemplate.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,
                DockChromeForeground);
            headerTemplate.SetValue(System.Windows.Controls.TextBlock.TextTrimmingProperty,
                System.Windows.TextTrimming.CharacterEllipsis);
            headerTemplate.SetValue(FrameworkElement.VerticalAlignmentProperty,
                System.Windows.VerticalAlignment.Center);
            dockingManager.AnchorableHeaderTemplate = new DataTemplate { VisualTree = headerTemplate };

            // Reuses the tab style that the base AnchorablePaneControlStyle sets as its
            // ItemContainerStyle. Single throws when there is no such setter or more than one.
            Style baseAnchorablePaneControlStyle = (Style)baseResources["AnchorablePaneControlStyle"];
            Setter baseItemContainerSetter = baseAnchorablePaneControlStyle.Setters.OfType<Setter>()
                .Single(setter => setter.Property == ItemsControl.ItemContainerStyleProperty);
            var tabItemStyle = new Style(typeof(System.Windows.Controls.TabItem),
                (Style)baseItemContainerSetter.Value);
            tabItemStyle.Setters.Add(new Setter(Control.ForegroundProperty,
                new DynamicResourceExtension(DockChromeForeground)));
            tabItemStyle.Setters.Add(new Setter(Control.BackgroundProperty,
                new DynamicResourceExtension(DockChromeBackground)));
            // The selected and hover triggers both apply the hover brush, so a selected tab and a
            // hovered tab look the same.
            var selectedTrigger = new Trigger
            {
                Property = System.Windows.Controls.TabItem.IsSelectedProperty,
                Value = true
            };
            selectedTrigger.Setters.Add(new Setter(Control.BackgroundProperty,
                new DynamicResourceExtension(DockChromeHover)));
            tabItemStyle.Triggers.Add(selectedTrigger);
            var hoverTrigger = new Trigger
            {
                Property = System.Windows.UIElement.IsMouseOverProperty,
                Value = true
            };
            hoverTrigger.Setters.Add(new Setter(Control.BackgroundProperty,
                new DynamicResourceExtension(DockChromeHover)));
            tabItemStyle.Triggers.Add(hoverTrigger);
            var anchorablePaneStyle = new Style(typeof(LayoutAnchorablePaneControl), baseAnchorablePaneControlStyle);
            anchorablePaneStyle.Setters.Add(new Setter(ItemsControl.ItemContainerStyleProperty, tabItemStyle));
            dockingManager.AnchorablePaneControlStyle = anchorablePaneStyle;
            // The theme wraps dockChromeResources. The current dark-mode setting is applied right
            // away so that every brush key has a value before the chrome renders.
            dockingManager.Theme = new McatDockChromeTheme(dockChromeResources);
            ApplyDockChromeTheme(AppConfig.GetDarkModeEnabled());
        }

        private void ApplyDockChromeTheme(bool darkMode)
        {
            // Returns without doing anything when called before InitializeDockChromeTheme has
            // created the dictionary.
            if (dockChromeResources == null)
            {
                return;
            }
            // Replacing the brushes under these keys updates every DynamicResource reference to
            // them in the dock styles.
            dockChromeResources[DockChromeBackground] =
                darkMode ? MakeBrush(38, 38, 42) : MakeBrush(240, 240, 240);
            dockChromeResources[DockChromeForeground] =
                darkMode ? System.Windows.Media.Brushes.WhiteSmoke : MakeBrush(25, 25, 25);
            dockChromeResources[DockChromeBorder] =
                darkMode ? MakeBrush(112, 112, 120) : MakeBrush(150, 150, 150);
            dockChromeResources[DockChromeHover] =
                darkMode ? MakeBrush(68, 82, 102) : MakeBrush(216, 232, 250);
            dockChromeResources[DockChromePressed] =
                darkMode ? MakeBrush(34, 100, 155) : MakeBrush(175, 208, 242);
            foreach (ContextMenu menu in new[] { dockingManager.AnchorableContextMenu, dockingManager.DocumentContextMenu })
            {
                if (menu != null)
                {
                    // The context menus receive the brushes as plain values, not as references, so
                    // they are reassigned on every theme change, together with fresh item and
                    // separator styles.
                    menu.Background = (System.Windows.Media.Brush)dockChromeResources[DockChromeBackground];
                    menu.Foreground = (System.Windows.Media.Brush)dockChromeResources[DockChromeForeground];
                    menu.BorderBrush = (System.Windows.Media.Brush)dockChromeResources[DockChromeBorder];
                    menu.Resources[typeof(MenuItem)] = CreateMenuItemStyle(darkMode);
                    menu.Resources[typeof(Separator)] = CreateSeparatorStyle(darkMode);
                }
            }
        }

        private void DockChrome_Loaded(object sender, RoutedEventArgs e)
        {
            var chrome = (FrameworkElement)sender;
            // Loaded is a routed event, so this handler also sees Loaded raised by descendants;
            // only the chrome element's own event is handled.
            if (e.OriginalSource != chrome)
            {
                return;
            }
            // Only buttons created by the chrome's own template are restyled. Buttons inside
            // hosted content have a different TemplatedParent and are left alone.
            var buttons = FindVisualChildren<System.Windows.Controls.Primitives.ButtonBase>(chrome)
                .Where(button => ReferenceEquals(button.TemplatedParent, chrome))
                .ToList();
            foreach (var button in buttons)
            {
                // Accepts an image given either directly as content or as the child of a Border.
                // Buttons without an image source are skipped. So is a button already converted,
                // because the replacement Border has no child.
                var image = button.Content as System.Windows.Controls.Image
                    ?? (button.Content as System.Windows.Controls.Border)?.Child as System.Windows.Controls.Image;
                if (image?.Source == null)
                {
                    continue;
                }
                // The image becomes an opacity mask over a 16 by 16 border whose background is
                // bound to the button's Foreground. The icon shape is therefore drawn in the theme
                // foreground colour and follows theme changes.
                var border = new System.Windows.Controls.Border
                {
                    Width = 16,
                    Height = 16,
                    IsHitTestVisible = false,
                    OpacityMask = new ImageBrush(image.Source) { Stretch = Stretch.Uniform }
                };
                border.SetBinding(System.Windows.Controls.Border.BackgroundProperty,
                    new Binding(nameof(button.Foreground)) { Source = button });
                button.Content = border;
                button.Style = CreateDockChromeButtonStyle(button.GetType());
            }
        }

        /// <summary>
        /// Replaces the control template with a Border and a centred ContentPresenter that are
        /// template-bound to the style's brushes. The button is transparent until one of the
        /// triggers applies.
        /// </summary>
        private static Style CreateDockChromeButtonStyle(Type type)
        {
            var style = new Style(type);
            style.Setters.Add(new Setter(Control.ForegroundProperty,
                new DynamicResourceExtension(DockChromeForeground)));
            style.Setters.Add(new Setter(Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent));
            style.Setters.Add(new Setter(Control.BorderBrushProperty, System.Windows.Media.Brushes.Transparent));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(3, 1, 3, 1)));
            var border = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            border.SetValue(System.Windows.Controls.Border.BackgroundProperty,
                new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(System.Windows.Controls.Border.BorderBrushProperty,
                new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(System.Windows.Controls.Border.BorderThicknessProperty,
                new TemplateBindingExtension(Control.BorderThicknessProperty));
            border.SetValue(System.Windows.Controls.Border.PaddingProperty,
                new TemplateBindingExtension(Control.PaddingProperty));
            var presenter = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            border.AppendChild(presenter);
            style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(type) { VisualTree = border }));
            // Triggers added later take precedence when they set the same property. The IsPressed
            // trigger follows the hover and focus triggers, so a pressed button shows the pressed
            // brush even while the mouse is over it.
            foreach (var property in new[]
            {
                System.Windows.UIElement.IsMouseOverProperty,
                System.Windows.UIElement.IsKeyboardFocusWithinProperty,
                System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty
            })
            {
                var trigger = new Trigger { Property = property, Value = true };
                trigger.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension(
                    property == System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty ? DockChromePressed : DockChromeHover)));
                trigger.Setters.Add(new Setter(Control.BorderBrushProperty,
                    new DynamicResourceExtension(DockChromeBorder)));
                style.Triggers.Add(trigger);
            }
            // Toggle buttons also get a checked state that uses the pressed brush. This trigger is
            // added after the hover triggers, so a checked toggle keeps that brush under the
            // mouse.
            if (typeof(System.Windows.Controls.Primitives.ToggleButton).IsAssignableFrom(type))
            {
                var checkedTrigger = new Trigger
                {
                    Property = System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                    Value = true
                };
                checkedTrigger.Setters.Add(new Setter(Control.BackgroundProperty,
                    new DynamicResourceExtension(DockChromePressed)));
                style.Triggers.Add(checkedTrigger);
            }
            var disabled = new Trigger { Property = System.Windows.UIElement.IsEnabledProperty, Value = false };
            // A disabled button is faded to 0.45 opacity instead of being recoloured.
            disabled.Setters.Add(new Setter(System.Windows.UIElement.OpacityProperty, 0.45));
            style.Triggers.Add(disabled);
            return style;
        }

        /// <summary>
        /// Checks, in order, for a running scenario and the lisencefile flag, then the
        /// Demonstration setting, then any data operation in progress. It then loads the flow, asks
        /// for start options, validates them, asks for a summary path and confirms before running.
        /// Every failed check or cancelled dialog returns without starting.
        /// </summary>
        private async void MenuItemStartDemonstration_Click(object sender, RoutedEventArgs e)
        {
            if (scenarioRunning || !lisencefile)
            {
                return;
            }
            if (!AppConfig.GetAutopilotEnabled())
            {
                MessageBox.Show(this,
                    "Enable Demonstration in Help > Setting first. Its analysis steps are configured in Flowchart > Demonstration.",
                    "Demonstration", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!listViewSamples.IsEnabled || importInProgress || Window2.IsInteractivePickInProgress || supportDataOperationRunning)
            {
                SetOperationStatus("Wait for the current data operation to finish before starting Demonstration.");
                return;
            }
            DemonstrationFlow flow;
            try
            {
                flow = DemonstrationFlowSettings.GetEditableCopy();
            }
            catch (Exception exception)
            {
                MessageBox.Show(this, exception.Message, "Demonstration", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var startDialog = new DemonstrationStartWindow(
                DataManager.Instance.Samples.Any(sample => sample?.Data?.Count > 0), flow)
            {
                Owner = this
            };
            if (startDialog.ShowDialog() != true)
            {
                return;
            }
            // The repeat mode, count and cycle delay from the dialog override those of both the
            // default flow and the edited flow.
            DemonstrationFlow effectiveFlow = startDialog.UseDefaultFlow
                ? DemonstrationFlow.CreateDefault()
                : flow.Copy();
            effectiveFlow.RepeatMode = startDialog.RepeatMode;
            effectiveFlow.RepeatCount = startDialog.RepeatCount;
            effectiveFlow.CycleDelayMilliseconds = startDialog.CycleDelayMilliseconds;
            string folder = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(startDialog.SelectedFolder))
                {
                    folder = Path.GetFullPath(startDialog.SelectedFolder);
                }
                // A settings load warning blocks only a custom flow. Throwing it routes the
                // message through the same warning box used for the other validation errors.
                if (!startDialog.UseDefaultFlow && !string.IsNullOrEmpty(DemonstrationFlowSettings.LoadWarning))
                {
                    throw new InvalidDataException(DemonstrationFlowSettings.LoadWarning + "\nChoose the default automatic flow or save a valid flow in Demonstration > Settings.");
                }
                DemonstrationFlowSettings.EnsureValid(effectiveFlow);
                // Loaded samples are validated only when no folder is chosen, since a folder run
                // reloads its samples in each cycle.
                if (folder == null)
                {
                    ValidateDemonstrationSamples(DataManager.Instance.Samples, effectiveFlow);
                }
            }
            catch (Exception exception)
            {
                MessageBox.Show(this, exception.Message, "Demonstration", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // An empty or whitespace result from the path selection means the user cancelled, and
            // nothing runs.
            string summaryPath = SelectDemonstrationSummaryPath(folder);
            if (string.IsNullOrWhiteSpace(summaryPath))
            {
                return;
            }
            // For three loaded samples the first step reads "Use the 3 loaded sample(s) in each
            // cycle."; the count is formatted with the invariant culture.
            string workflow = folder == null
                ? ("Use the " + DataManager.Instance.Samples.Count.ToString(CultureInfo.InvariantCulture) + " loaded sample(s) in each cycle.")
                : ("Load supported measurement data from this folder, including subfolders:\n" + folder + "\nRecheck and reload the folder in each cycle.");
            if (MessageBox.Show(this,
                "Demonstration will run the following sequence:\n" +
                "1. " + workflow + "\n" +
                "2. Process each compound using the selected flow: " + effectiveFlow.Name + ".\n" +
                "3. Update Report Sheet and save the Summary workbook after each completed cycle.\n" +
                "Repeat: " + DescribeDemonstrationRepeat(effectiveFlow) + ".\n" +
                "The same Summary file contains the latest completed cycle; it is replaced after each successful save.\n\n" +
                (folder == null ? "" : "Folder input rebuilds samples and transition metadata from the measurement files and current XIC settings. Manually edited sample groups, calibration concentrations and transition roles are not carried over; choose Loaded samples to keep them.\n\n") +
                "Existing peak integrations may be replaced. Statistics are not run.\n" +
                "Check Compound transition roles and Sample calibration concentrations before interpreting quantitative concentrations. The flow does not import these from reference results.\n" +
                "The source data files will not be changed. Continue?",
                "Demonstration", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }
            await RunDemonstrationAsync(summaryPath, effectiveFlow, folder);
        }

        private void MenuItemDemonstrationSettings_Click(object sender, RoutedEventArgs e)
        {
            // The flow editor cannot be opened while a scenario is running.
            if (scenarioRunning)
            {
                return;
            }
            new DemonstrationFlowEditorWindow { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// UntilStopped gives "loop until stopped", FixedCycles with a RepeatCount of 5 gives "5
        /// cycles", and any other mode gives "once".
        /// </summary>
        private static string DescribeDemonstrationRepeat(DemonstrationFlow flow)
        {
            if (flow.RepeatMode == DemonstrationRepeatMode.UntilStopped)
            {
                return "loop until stopped";
            }
            if (flow.RepeatMode == DemonstrationRepeatMode.FixedCycles)
            {
                return flow.RepeatCount.ToString(CultureInfo.InvariantCulture) + " cycles";
            }
            return "once";
        }
    }
}
