/*
 * Builds the WPF styling for list views in light and dark modes, plus a menu handler that loads
 * data files. The item style stacks several trigger layers: fills keyed on a bound JaState value,
 * then hover, then selection. Later triggers in a style win when several set the same property, so
 * the order in which the layers are added decides which colours show. For column headers, the
 * header theme copies each header's original local brushes into the originalHeader dictionaries
 * before overriding them, so switching back to light mode can restore them. Every brush helper
 * freezes what it returns.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Web.Script.Serialization;

namespace ComponentAnalysisEditor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns a new style on each call. darkMode picks the palette and compoundList adds the
        /// JaState-keyed layers. The order is base setters, JaState fills, generic hover, JaState
        /// hover, generic selection, JaState selection, so each later layer overrides the earlier
        /// ones wherever both set Background, Foreground or BorderBrush.
        /// </summary>
        private Style CreateListViewItemStyle(bool darkMode, bool compoundList)
        {
            var style = new Style(typeof(ListViewItem));
            style.Setters.Add(new Setter(Control.BackgroundProperty, darkMode ? MakeBrush(18, 18, 18) : Brushes.White));
            style.Setters.Add(new Setter(Control.ForegroundProperty, darkMode ? Brushes.White : Brushes.Black));
            style.Setters.Add(new Setter(Control.BorderBrushProperty, darkMode ? MakeBrush(48, 48, 48) : Brushes.Transparent));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(2, 0, 2, 0)));
            style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            // On load, each item binds its MinWidth to the enclosing ListView's width, so rows and
            // their borders reach the right edge even when the content is narrow.
            style.Setters.Add(new EventSetter(FrameworkElement.LoadedEvent, new RoutedEventHandler(ListViewItem_LoadedStretchToListView)));

            // JaState values 1 to 4 get tinted fills that depend on the palette. Any other value,
            // or a row without JaState, keeps the base colours above.
            if (compoundList)
            {
                if (darkMode)
                {
                    AddCompoundStateTrigger(style, 1, MakeBrush(92, 34, 34), Brushes.White);
                    AddCompoundStateTrigger(style, 2, MakeBrush(86, 75, 18), Brushes.White);
                    AddCompoundStateTrigger(style, 3, MakeBrush(26, 74, 42), Brushes.White);
                    AddCompoundStateTrigger(style, 4, MakeBrush(64, 64, 64), Brushes.White);
                }
                else
                {
                    AddCompoundStateTrigger(style, 1, MakeBrush(255, 208, 208), Brushes.Black);
                    AddCompoundStateTrigger(style, 2, MakeBrush(255, 255, 175), Brushes.Black);
                    AddCompoundStateTrigger(style, 3, MakeBrush(224, 255, 224), Brushes.Black);
                    AddCompoundStateTrigger(style, 4, MakeBrush(224, 224, 224), Brushes.Black);
                }

                // State 5 looks the same in both modes and is the only base state that also
                // replaces the border, here with LightGray.
                AddCompoundStateTrigger(style, 5, Brushes.Black, Brushes.White, Brushes.LightGray);
            }

            // This trigger follows the JaState fill triggers, so while the mouse is over a
            // compound row its Background would replace the state tint. The per-state hover
            // triggers added next restore a tinted hover for states 1 to 5.
            var hoverTrigger = new Trigger
            {
                Property = IsMouseOverProperty,
                Value = true
            };
            hoverTrigger.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(2)));
            hoverTrigger.Setters.Add(new Setter(Control.BorderBrushProperty, darkMode ? MakeBrush(82, 82, 82) : MakeBrush(95, 125, 160)));
            // Both dark-mode branches give (34,34,34), so only light mode differs, with
            // (232,240,250).
            hoverTrigger.Setters.Add(new Setter(Control.BackgroundProperty, darkMode && compoundList ? MakeBrush(34, 34, 34) : darkMode ? MakeBrush(34, 34, 34) : MakeBrush(232, 240, 250)));
            style.Triggers.Add(hoverTrigger);

            // These are slightly stronger versions of the state tints. Because they come after the
            // generic hover trigger, they win over it for rows whose JaState matches.
            if (compoundList)
            {
                if (darkMode)
                {
                    AddCompoundHoverStateTrigger(style, 1, MakeBrush(116, 42, 42), Brushes.White, MakeBrush(86, 86, 86));
                    AddCompoundHoverStateTrigger(style, 2, MakeBrush(112, 96, 28), Brushes.White, MakeBrush(86, 86, 86));
                    AddCompoundHoverStateTrigger(style, 3, MakeBrush(34, 96, 54), Brushes.White, MakeBrush(86, 86, 86));
                    AddCompoundHoverStateTrigger(style, 4, MakeBrush(80, 80, 80), Brushes.White, MakeBrush(86, 86, 86));
                }
                else
                {
                    AddCompoundHoverStateTrigger(style, 1, MakeBrush(255, 196, 196), Brushes.Black, MakeBrush(95, 125, 160));
                    AddCompoundHoverStateTrigger(style, 2, MakeBrush(246, 238, 148), Brushes.Black, MakeBrush(95, 125, 160));
                    AddCompoundHoverStateTrigger(style, 3, MakeBrush(196, 246, 196), Brushes.Black, MakeBrush(95, 125, 160));
                    AddCompoundHoverStateTrigger(style, 4, MakeBrush(214, 214, 214), Brushes.Black, MakeBrush(95, 125, 160));
                }

                AddCompoundHoverStateTrigger(style, 5, Brushes.Black, Brushes.White, Brushes.LightSteelBlue);
            }

            // The selection trigger is added after every hover trigger, so a row that is both
            // selected and hovered shows the selection colours.
            var selectedTrigger = new Trigger
            {
                Property = ListBoxItem.IsSelectedProperty,
                Value = true
            };
            selectedTrigger.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(2)));
            selectedTrigger.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Bold));
            if (darkMode)
            {
                // The four-argument MakeBrush takes alpha first. In compound mode the fill is
                // alpha 150 of (54,74,100), partly transparent rather than opaque.
                selectedTrigger.Setters.Add(new Setter(
                    Control.BackgroundProperty,
                    compoundList ? MakeBrush(150, 54, 74, 100) : MakeBrush(42, 82, 128)));
                selectedTrigger.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
                selectedTrigger.Setters.Add(new Setter(
                    Control.BorderBrushProperty,
                    compoundList ? MakeBrush(210, 185, 120) : MakeBrush(170, 205, 255)));
            }
            else
            {
                selectedTrigger.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.Black));
                // Light compound selection uses alpha 120 over (232,241,255), while plain lists
                // get the opaque (215,235,255).
                selectedTrigger.Setters.Add(new Setter(
                    Control.BackgroundProperty,
                    compoundList ? MakeBrush(120, 232, 241, 255) : MakeBrush(215, 235, 255)));
                selectedTrigger.Setters.Add(new Setter(
                    Control.BorderBrushProperty,
                    compoundList ? MakeBrush(90, 90, 90) : MakeBrush(48, 120, 208)));
            }
            style.Triggers.Add(selectedTrigger);

            // These come last, so for a selected row with JaState 1 to 5 they replace the generic
            // selected fill and border. For example, a selected state-3 row in dark mode gets ARGB
            // (210,48,120,68) with a (230,210,120) border. Rows with any other state keep the
            // generic selection colours.
            if (compoundList)
            {
                if (darkMode)
                {
                    AddCompoundSelectedStateTrigger(style, 1, MakeBrush(210, 145, 55, 55), Brushes.White, MakeBrush(230, 210, 120));
                    AddCompoundSelectedStateTrigger(style, 2, MakeBrush(210, 145, 125, 35), Brushes.White, MakeBrush(230, 210, 120));
                    AddCompoundSelectedStateTrigger(style, 3, MakeBrush(210, 48, 120, 68), Brushes.White, MakeBrush(230, 210, 120));
                    AddCompoundSelectedStateTrigger(style, 4, MakeBrush(210, 105, 105, 105), Brushes.White, MakeBrush(230, 210, 120));
                }
                else
                {
                    AddCompoundSelectedStateTrigger(style, 1, MakeBrush(205, 255, 184, 184), Brushes.Black, MakeBrush(80, 80, 80));
                    AddCompoundSelectedStateTrigger(style, 2, MakeBrush(205, 246, 226, 122), Brushes.Black, MakeBrush(80, 80, 80));
                    AddCompoundSelectedStateTrigger(style, 3, MakeBrush(205, 184, 240, 184), Brushes.Black, MakeBrush(80, 80, 80));
                    AddCompoundSelectedStateTrigger(style, 4, MakeBrush(205, 208, 208, 208), Brushes.Black, MakeBrush(80, 80, 80));
                }

                AddCompoundSelectedStateTrigger(style, 5, Brushes.Black, Brushes.White, Brushes.LightGoldenrodYellow);
            }

            return style;
        }

        /// <summary>
        /// The binding has no source, so it reads JaState from the row's data item. The compare
        /// value is the number as invariant-culture text, so 3 becomes "3". When borderBrush is
        /// null, no border setter is added and the border comes from the base setters or another
        /// trigger.
        /// </summary>
        private static void AddCompoundStateTrigger(Style style, int jaState, Brush background, Brush foreground, Brush borderBrush = null)
        {
            var trigger = new DataTrigger
            {
                Binding = new System.Windows.Data.Binding("JaState"),
                Value = jaState.ToString(System.Globalization.CultureInfo.InvariantCulture)
            };
            trigger.Setters.Add(new Setter(Control.BackgroundProperty, background));
            trigger.Setters.Add(new Setter(Control.ForegroundProperty, foreground));
            if (borderBrush != null)
            {
                trigger.Setters.Add(new Setter(Control.BorderBrushProperty, borderBrush));
            }

            style.Triggers.Add(trigger);
        }

        /// <summary>
        /// A MultiDataTrigger fires only when all its conditions hold. IsSelected is read from the
        /// ListViewItem itself through the Self relative source, while JaState still comes from the
        /// data item.
        /// </summary>
        private static void AddCompoundSelectedStateTrigger(Style style, int jaState, Brush background, Brush foreground, Brush borderBrush)
        {
            var trigger = new MultiDataTrigger();
            trigger.Conditions.Add(new Condition
            {
                Binding = new System.Windows.Data.Binding("IsSelected") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.Self) },
                Value = true
            });
            trigger.Conditions.Add(new Condition
            {
                Binding = new System.Windows.Data.Binding("JaState"),
                Value = jaState.ToString(System.Globalization.CultureInfo.InvariantCulture)
            });
            trigger.Setters.Add(new Setter(Control.BackgroundProperty, background));
            trigger.Setters.Add(new Setter(Control.ForegroundProperty, foreground));
            trigger.Setters.Add(new Setter(Control.BorderBrushProperty, borderBrush));
            style.Triggers.Add(trigger);
        }

        /// <summary>
        /// This mirrors the selected variant, except the first condition is the item's own
        /// IsMouseOver, which makes it a hover tint for one state.
        /// </summary>
        private static void AddCompoundHoverStateTrigger(Style style, int jaState, Brush background, Brush foreground, Brush borderBrush)
        {
            var trigger = new MultiDataTrigger();
            trigger.Conditions.Add(new Condition
            {
                Binding = new System.Windows.Data.Binding("IsMouseOver") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.Self) },
                Value = true
            });
            trigger.Conditions.Add(new Condition
            {
                Binding = new System.Windows.Data.Binding("JaState"),
                Value = jaState.ToString(System.Globalization.CultureInfo.InvariantCulture)
            });
            trigger.Setters.Add(new Setter(Control.BackgroundProperty, background));
            trigger.Setters.Add(new Setter(Control.ForegroundProperty, foreground));
            trigger.Setters.Add(new Setter(Control.BorderBrushProperty, borderBrush));
            style.Triggers.Add(trigger);
        }

        /// <summary>
        /// The handler is attached through the item style's Loaded EventSetter. If sender is not a
        /// ListViewItem, item is null, FindVisualParent returns null without walking and the
        /// handler returns. Any exception is caught and ignored, so the item keeps its default
        /// width.
        /// </summary>
        private void ListViewItem_LoadedStretchToListView(object sender, RoutedEventArgs e)
        {
            try
            {
                var item = sender as ListViewItem;
                var listView = FindVisualParent<ListView>(item);
                if (item == null || listView == null) return;

                // The OneWay binding keeps MinWidth in step with the ListView as it resizes.
                var binding = new System.Windows.Data.Binding("ActualWidth")
                {
                    Source = listView,
                    Mode = System.Windows.Data.BindingMode.OneWay
                };
                item.SetBinding(FrameworkElement.MinWidthProperty, binding);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The walk starts at the parent, so child itself is never returned even if it is a T. It
        /// returns the nearest matching ancestor, or null once the root's null parent is reached.
        /// </summary>
        private static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            while (child != null)
            {
                child = VisualTreeHelper.GetParent(child);
                if (child is T match)
                {
                    return match;
                }
            }

            return null;
        }

        /// <summary>
        /// This is a lazy, depth-first, pre-order walk. Descendants of a match are also searched,
        /// so nested matches are yielded too. A null root yields nothing.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject root) where T : DependencyObject
        {
            if (root == null)
            {
                yield break;
            }

            int childCount = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is T match)
                {
                    yield return match;
                }

                foreach (var descendant in FindVisualChildren<T>(child))
                {
                    yield return descendant;
                }
            }
        }

        /// <summary>
        /// The header style goes into the ListView's resources under the header type, so it applies
        /// implicitly to headers this ListView generates. In light mode it only sets alignment.
        /// Headers that are explicit GridViewColumnHeader objects also get local values, which
        /// override the style. Other header contents are skipped.
        /// </summary>
        private void ApplyGridViewHeaderTheme(ListView listView, bool darkMode, HorizontalAlignment headerAlignment)
        {
            var headerStyle = new Style(typeof(GridViewColumnHeader));
            headerStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, headerAlignment));

            if (darkMode)
            {
                headerStyle.Setters.Add(new Setter(Control.BackgroundProperty, MakeBrush(36, 36, 36)));
                headerStyle.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
                headerStyle.Setters.Add(new Setter(Control.BorderBrushProperty, MakeBrush(58, 58, 58)));
                headerStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 1, 1)));
                headerStyle.Setters.Add(new Setter(Control.TemplateProperty, CreateDarkGridViewHeaderTemplate(false)));
            }

            // Assigning the key replaces whatever style an earlier call stored, so repeated theme
            // switches do not pile up styles.
            listView.Resources[typeof(GridViewColumnHeader)] = headerStyle;

            if (!(listView.View is GridView gridView))
            {
                return;
            }

            foreach (var column in gridView.Columns)
            {
                if (!(column.Header is GridViewColumnHeader header))
                {
                    continue;
                }

                // This must run before any local value is set, so the first call records the
                // header's real originals. Later calls leave those entries untouched.
                CaptureOriginalHeaderValues(header);
                if (darkMode)
                {
                    // Accent detection reads the captured original background, not the dark value
                    // set on an earlier pass, so the result stays the same across repeated dark
                    // calls.
                    bool accentHeader = HasOriginalHeaderAccent(header);
                    header.Background = accentHeader ? MakeBrush(58, 35, 50) : MakeBrush(36, 36, 36);
                    header.Foreground = Brushes.White;
                    header.BorderBrush = accentHeader ? MakeBrush(92, 58, 75) : MakeBrush(58, 58, 58);
                    header.BorderThickness = new Thickness(0, 0, 1, 1);
                    header.Template = CreateDarkGridViewHeaderTemplate(accentHeader);
                }
                else
                {
                    // Light mode restores each captured brush, or clears it when there was no
                    // original local value. Thickness and Template were never captured, so they
                    // are always cleared.
                    RestoreOriginalHeaderValue(header, Control.BackgroundProperty, originalHeaderBackgrounds);
                    RestoreOriginalHeaderValue(header, Control.ForegroundProperty, originalHeaderForegrounds);
                    RestoreOriginalHeaderValue(header, Control.BorderBrushProperty, originalHeaderBorderBrushes);
                    header.ClearValue(Control.BorderThicknessProperty);
                    header.ClearValue(Control.TemplateProperty);
                }
            }
        }

        /// <summary>
        /// The Border named headerRoot draws the header's own Background and BorderBrush through
        /// template bindings. The Triggers target it by name for hover and pressed colours. Despite
        /// its name, normalBackground is only applied on hover.
        /// </summary>
        private static ControlTemplate CreateDarkGridViewHeaderTemplate(bool accentHeader)
        {
            var template = new ControlTemplate(typeof(GridViewColumnHeader));

            Brush normalBackground = accentHeader ? MakeBrush(72, 44, 62) : MakeBrush(42, 42, 42);
            Brush normalBorder = accentHeader ? MakeBrush(110, 68, 88) : MakeBrush(64, 64, 64);
            Brush pressedBackground = accentHeader ? MakeBrush(46, 30, 42) : MakeBrush(34, 34, 34);
            Brush pressedBorder = accentHeader ? MakeBrush(124, 78, 98) : MakeBrush(78, 78, 78);

            var root = new FrameworkElementFactory(typeof(Border));
            root.Name = "headerRoot";
            // Template bindings let the header's local values, or the style's values, show
            // whenever no trigger is active.
            root.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            root.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            root.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            root.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
            root.SetValue(Border.PaddingProperty, new Thickness(5, 2, 5, 2));

            var grid = new FrameworkElementFactory(typeof(Grid));

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.ContentSourceProperty, "Content");
            content.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            content.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
            grid.AppendChild(content);

            var gripper = new FrameworkElementFactory(typeof(Thumb));
            // GridViewColumnHeader looks up a Thumb named PART_HeaderGripper to drag-resize
            // columns. Here it is a transparent 6-pixel strip on the right edge, invisible but
            // still grabbable.
            gripper.Name = "PART_HeaderGripper";
            gripper.SetValue(FrameworkElement.WidthProperty, 6.0);
            gripper.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
            gripper.SetValue(Control.BackgroundProperty, Brushes.Transparent);
            gripper.SetValue(Control.BorderBrushProperty, Brushes.Transparent);
            grid.AppendChild(gripper);

            root.AppendChild(grid);
            template.VisualTree = root;

            var mouseOverTrigger = new Trigger() { Property = UIElement.IsMouseOverProperty, Value = true };
            mouseOverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, normalBackground, "headerRoot"));
            mouseOverTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, normalBorder, "headerRoot"));
            template.Triggers.Add(mouseOverTrigger);

            // GridViewColumnHeader derives from ButtonBase, so IsPressed applies. This trigger is
            // added after the mouse-over trigger, so the pressed colours win while a pressed
            // header is also hovered.
            var pressedTrigger = new Trigger() { Property = ButtonBase.IsPressedProperty, Value = true };
            pressedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, pressedBackground, "headerRoot"));
            pressedTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, pressedBorder, "headerRoot"));
            template.Triggers.Add(pressedTrigger);

            return template;
        }

        /// <summary>
        /// The result is false for a null header, a header with no captured entry, or one with no
        /// original local background. Any non-solid brush counts as accent. A solid colour counts
        /// only if it is visible and near magenta-white: (255,240,255) qualifies, but pure white
        /// fails because G 255 exceeds 250.
        /// </summary>
        private bool HasOriginalHeaderAccent(GridViewColumnHeader header)
        {
            if (header == null || !originalHeaderBackgrounds.TryGetValue(header, out object background) || background == DependencyProperty.UnsetValue)
            {
                return false;
            }

            if (!(background is SolidColorBrush brush))
            {
                return background is Brush;
            }

            var color = brush.Color;
            return color.A > 0 && color.R >= 245 && color.G <= 250 && color.B >= 245;
        }

        /// <summary>
        /// The background dictionary acts as the "already captured" marker for all three
        /// dictionaries. ReadLocalValue returns UnsetValue when no local value exists, and restore
        /// treats that as "clear".
        /// </summary>
        private void CaptureOriginalHeaderValues(GridViewColumnHeader header)
        {
            if (!originalHeaderBackgrounds.ContainsKey(header))
            {
                originalHeaderBackgrounds[header] = header.ReadLocalValue(Control.BackgroundProperty);
                originalHeaderForegrounds[header] = header.ReadLocalValue(Control.ForegroundProperty);
                originalHeaderBorderBrushes[header] = header.ReadLocalValue(Control.BorderBrushProperty);
            }
        }

        /// <summary>
        /// If the target is not a header, has no entry, or its original was unset, the property is
        /// cleared so the style or default value applies again. Otherwise the captured local value
        /// is put back.
        /// </summary>
        private static void RestoreOriginalHeaderValue(
            DependencyObject target,
            DependencyProperty property,
            Dictionary<GridViewColumnHeader, object> values)
        {
            var header = target as GridViewColumnHeader;
            if (header == null || !values.TryGetValue(header, out object value) || value == DependencyProperty.UnsetValue)
            {
                target.ClearValue(property);
                return;
            }

            target.SetValue(property, value);
        }

        /// <summary>
        /// A frozen brush cannot be changed afterwards and can be shared freely between elements
        /// and threads.
        /// </summary>
        private static Brush MakeBrush(byte red, byte green, byte blue)
        {
            var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
            brush.Freeze();
            return brush;
        }

        private static Brush MakeBrush(byte alpha, byte red, byte green, byte blue)
        {
            var brush = new SolidColorBrush(Color.FromArgb(alpha, red, green, blue));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// The vertical gradient puts its stops at 0.5 and 0.5001, which leaves almost no blend
        /// zone. The result is a hard split: the top colour fills the upper half and the bottom
        /// colour the lower half.
        /// </summary>
        private static Brush MakeTopHalfBrush(byte topRed, byte topGreen, byte topBlue, byte bottomRed, byte bottomGreen, byte bottomBlue)
        {
            var brush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 1)
            };

            var topColor = Color.FromRgb(topRed, topGreen, topBlue);
            var bottomColor = Color.FromRgb(bottomRed, bottomGreen, bottomBlue);

            brush.GradientStops.Add(new GradientStop(topColor, 0.0));
            brush.GradientStops.Add(new GradientStop(topColor, 0.5));
            brush.GradientStops.Add(new GradientStop(bottomColor, 0.5001));
            brush.GradientStops.Add(new GradientStop(bottomColor, 1.0));

            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// This is a vertical fade from white near the top to (240,240,240) at the bottom.
        /// </summary>
        private static Brush CreateLightMenuBackground()
        {
            var brush = new LinearGradientBrush
            {
                StartPoint = new Point(0.5, 0),
                EndPoint = new Point(0.5, 1),
                GradientStops =
                {
                    new GradientStop(Colors.White, 0.008),
                    new GradientStop(Color.FromRgb(240, 240, 240), 1.0)
                }
            };

            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// SelectOpenDataPaths returning nothing is treated as a cancel. If no sample view exists,
        /// the selected paths are ignored. As an async void handler, it lets any exception from
        /// loading reach the dispatcher.
        /// </summary>
        private async void MenuItemOpenDataFile_Click(object sender, RoutedEventArgs e)
        {
            var paths = SelectOpenDataPaths();
            if (paths.Count == 0)
            {
                return;
            }

            if (UIManager.Instance.SampleView != null)
            {
                await UIManager.Instance.SampleView.LoadSamplesFromPathsAsync(paths.ToArray());
            }
        }
    }
}
