/*
 * Builds the light and dark WPF look for the main window's menus, separators, grid splitters,
 * scroll bars and list views. Menu items and separators get Style objects that are returned to the
 * caller. In dark mode the menu item style also replaces the control template with one built in
 * code, and the style and that template take their hover colours from the same two brush helpers.
 * The splitter and scroll bar methods store implicit styles, keyed by control type, in resources,
 * then also set local brushes on matching controls already in the visual tree, so calling again
 * with the other darkMode value swaps the theme.
 */
using System;
using System.Windows;


namespace ComponentAnalysisEditor
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns a MenuItem style and leaves it to the caller to decide where it is stored. Base
        /// setters give the idle colours, and triggers override them when the item is highlighted,
        /// when its submenu is open and when it is disabled. In dark mode the template from
        /// CreateDarkMenuItemTemplate binds its Border to these same Background, BorderBrush and
        /// BorderThickness values, so the setters here drive the drawn row.
        /// </summary>
        private static System.Windows.Style CreateMenuItemStyle(bool darkMode)
        {
            var style = new System.Windows.Style(typeof(System.Windows.Controls.MenuItem));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.MenuItem.ForegroundProperty, darkMode ? MakeBrush(235, 235, 235) : System.Windows.Media.Brushes.Black));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.MenuItem.BackgroundProperty, darkMode ? MakeBrush(30, 30, 30) : System.Windows.Media.Brushes.Transparent));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.MenuItem.BorderBrushProperty, darkMode ? MakeBrush(40, 40, 40) : System.Windows.Media.Brushes.Transparent));
            // BorderThickness stays 1 in both modes and in every state, so the hover border only
            // changes colour and the row never changes size when it appears.
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.MenuItem.BorderThicknessProperty, new System.Windows.Thickness(1.0)));

            // Light mode keeps the platform template and changes only the brush properties.
            if (darkMode)
            {
                style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.MenuItem.TemplateProperty, CreateDarkMenuItemTemplate()));
            }

            // Highlight covers both pointer hover and keyboard movement within the menu. In dark
            // mode it uses the shared hover brushes, so it matches the template's own highlight
            // trigger.
            var highlightedTrigger = new System.Windows.Trigger
            {
                Property = System.Windows.Controls.MenuItem.IsHighlightedProperty,
                Value = true
            };
            highlightedTrigger.Setters.Add(new System.Windows.Setter(System.Windows.Controls.MenuItem.ForegroundProperty, darkMode ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Black));
            highlightedTrigger.Setters.Add(new System.Windows.Setter(System.Windows.Controls.MenuItem.BackgroundProperty, darkMode ? CreateDarkMenuHoverBackgroundBrush() : MakeBrush(216, 232, 250)));
            highlightedTrigger.Setters.Add(new System.Windows.Setter(System.Windows.Controls.MenuItem.BorderBrushProperty, darkMode ? CreateDarkMenuHoverBorderBrush() : MakeBrush(160, 190, 225)));
            style.Triggers.Add(highlightedTrigger);

            // A header stays lit while its submenu is open, even after the pointer moves into the
            // submenu, because IsSubmenuOpen remains true; its setters copy the highlight ones.
            var submenuOpenTrigger = new System.Windows.Trigger
            {
                Property = System.Windows.Controls.MenuItem.IsSubmenuOpenProperty,
                Value = true
            };
            submenuOpenTrigger.Setters.Add(new System.Windows.Setter(System.Windows.Controls.MenuItem.ForegroundProperty, darkMode ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Black));
            submenuOpenTrigger.Setters.Add(new System.Windows.Setter(System.Windows.Controls.MenuItem.BackgroundProperty, darkMode ? CreateDarkMenuHoverBackgroundBrush() : MakeBrush(216, 232, 250)));
            submenuOpenTrigger.Setters.Add(new System.Windows.Setter(System.Windows.Controls.MenuItem.BorderBrushProperty, darkMode ? CreateDarkMenuHoverBorderBrush() : MakeBrush(160, 190, 225)));
            style.Triggers.Add(submenuOpenTrigger);

            // When two active triggers set the same property, the one added later wins, so adding
            // the disabled trigger last keeps the grey foreground on a disabled item even if
            // another trigger also applies.
            var disabledTrigger = new System.Windows.Trigger
            {
                Property = System.Windows.Controls.MenuItem.IsEnabledProperty,
                Value = false
            };
            disabledTrigger.Setters.Add(new System.Windows.Setter(System.Windows.Controls.MenuItem.ForegroundProperty, darkMode ? MakeBrush(130, 130, 130) : MakeBrush(120, 120, 120)));
            style.Triggers.Add(disabledTrigger);

            return style;
        }

        /// <summary>
        /// Builds the dark MenuItem template in code: a Border named templateRoot holding a
        /// one-cell Grid with the header, a text arrow and the submenu popup. Named parts let the
        /// triggers below retarget them for each MenuItem Role, so one template serves both menu
        /// bar entries and submenu rows. Its triggers repeat the style's hover and disabled colours
        /// directly on templateRoot.
        /// </summary>
        private static System.Windows.Controls.ControlTemplate CreateDarkMenuItemTemplate()
        {
            var template = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.MenuItem));

            var root = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            // The names templateRoot, headerPresenter, submenuArrow and PART_Popup are the
            // TargetName strings used by the triggers below, so renaming a part means renaming its
            // setters too.
            root.Name = "templateRoot";
            root.SetValue(System.Windows.UIElement.SnapsToDevicePixelsProperty, true);
            // TemplateBindings make the Border follow the MenuItem's own Background, BorderBrush
            // and BorderThickness, which CreateMenuItemStyle sets and its triggers change.
            root.SetValue(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.TemplateBindingExtension(System.Windows.Controls.MenuItem.BackgroundProperty));
            root.SetValue(System.Windows.Controls.Border.BorderBrushProperty, new System.Windows.TemplateBindingExtension(System.Windows.Controls.MenuItem.BorderBrushProperty));
            root.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new System.Windows.TemplateBindingExtension(System.Windows.Controls.MenuItem.BorderThicknessProperty));
            root.SetValue(System.Windows.Controls.Border.PaddingProperty, new System.Windows.Thickness(6, 2, 6, 2));

            // Header and arrow share the Grid's single cell. The arrow is right-aligned over the
            // header's 18-unit right margin, which keeps long headers from running under it.
            var grid = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Grid));

            var header = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            header.Name = "headerPresenter";
            // ContentSource Header makes the presenter show the MenuItem's Header, and
            // RecognizesAccessKey turns an underscore in that header into an access key.
            header.SetValue(System.Windows.Controls.ContentPresenter.ContentSourceProperty, "Header");
            header.SetValue(System.Windows.Controls.ContentPresenter.RecognizesAccessKeyProperty, true);
            header.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            header.SetValue(System.Windows.FrameworkElement.MarginProperty, new System.Windows.Thickness(4, 0, 18, 0));
            grid.AppendChild(header);

            var arrow = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
            arrow.Name = "submenuArrow";
            arrow.SetValue(System.Windows.Controls.TextBlock.TextProperty, ">");
            // Bound to the MenuItem's Foreground, so the arrow turns white together with the
            // header text when the highlight or open triggers set it.
            arrow.SetValue(System.Windows.Controls.TextBlock.ForegroundProperty, new System.Windows.TemplateBindingExtension(System.Windows.Controls.MenuItem.ForegroundProperty));
            arrow.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Right);
            arrow.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            arrow.SetValue(System.Windows.FrameworkElement.MarginProperty, new System.Windows.Thickness(10, 0, 3, 0));
            grid.AppendChild(arrow);

            var popup = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.Popup));
            // MenuItem finds its submenu popup through the template part name PART_Popup, so this
            // name has to stay as it is for submenus to open.
            popup.Name = "PART_Popup";
            // IsOpen follows the item's IsSubmenuOpen, so opening and closing are driven by the
            // MenuItem. The second binding has no path, so it passes the MenuItem itself as
            // PlacementTarget and anchors the popup to this row.
            popup.SetBinding(System.Windows.Controls.Primitives.Popup.IsOpenProperty, new System.Windows.Data.Binding("IsSubmenuOpen")
            {
                RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent
            });
            popup.SetBinding(System.Windows.Controls.Primitives.Popup.PlacementTargetProperty, new System.Windows.Data.Binding
            {
                RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent
            });
            // Right suits nested submenus. The TopLevelHeader trigger changes it to Bottom so that
            // menu bar dropdowns open below their entry.
            popup.SetValue(System.Windows.Controls.Primitives.Popup.PlacementProperty, System.Windows.Controls.Primitives.PlacementMode.Right);
            // The Fade animation has no effect on a popup unless AllowsTransparency is true.
            // Focusable false keeps keyboard focus on the menu rather than on the popup.
            popup.SetValue(System.Windows.Controls.Primitives.Popup.AllowsTransparencyProperty, true);
            popup.SetValue(System.Windows.UIElement.FocusableProperty, false);
            popup.SetValue(System.Windows.Controls.Primitives.Popup.PopupAnimationProperty, System.Windows.Controls.Primitives.PopupAnimation.Fade);

            var popupBorder = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            popupBorder.Name = "submenuBorder";
            // The popup panel uses fixed brushes that do not depend on the MenuItem's own
            // Background, so hover changes on the row do not recolour the open submenu.
            popupBorder.SetValue(System.Windows.Controls.Border.BackgroundProperty, MakeBrush(22, 22, 22));
            popupBorder.SetValue(System.Windows.Controls.Border.BorderBrushProperty, MakeBrush(42, 42, 42));
            popupBorder.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new System.Windows.Thickness(1));
            popupBorder.SetValue(System.Windows.Controls.Border.PaddingProperty, new System.Windows.Thickness(2));

            // The ItemsPresenter shows the child MenuItems. Cycle makes the arrow keys wrap from
            // the last child back to the first, and from the first to the last.
            var items = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ItemsPresenter));
            items.SetValue(System.Windows.Input.KeyboardNavigation.DirectionalNavigationProperty, System.Windows.Input.KeyboardNavigationMode.Cycle);
            popupBorder.AppendChild(items);
            popup.AppendChild(popupBorder);

            grid.AppendChild(popup);
            root.AppendChild(grid);
            template.VisualTree = root;

            // The MenuItem sets Role from its position and from whether it has children. Menu bar
            // entries with children use tighter padding, drop the header margin and the arrow, and
            // open their popup below the row.
            var topLevelHeaderTrigger = new System.Windows.Trigger
            {
                Property = System.Windows.Controls.MenuItem.RoleProperty,
                Value = System.Windows.Controls.MenuItemRole.TopLevelHeader
            };
            topLevelHeaderTrigger.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Border.PaddingProperty, new System.Windows.Thickness(7, 2, 7, 2), "templateRoot"));
            topLevelHeaderTrigger.Setters.Add(new System.Windows.Setter(System.Windows.FrameworkElement.MarginProperty, new System.Windows.Thickness(0), "headerPresenter"));
            topLevelHeaderTrigger.Setters.Add(new System.Windows.Setter(System.Windows.UIElement.VisibilityProperty, System.Windows.Visibility.Collapsed, "submenuArrow"));
            topLevelHeaderTrigger.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Primitives.Popup.PlacementProperty, System.Windows.Controls.Primitives.PlacementMode.Bottom, "PART_Popup"));
            template.Triggers.Add(topLevelHeaderTrigger);

            // Menu bar entries without children get the same compact layout. They have no submenu,
            // so the popup placement is left unchanged.
            var topLevelItemTrigger = new System.Windows.Trigger
            {
                Property = System.Windows.Controls.MenuItem.RoleProperty,
                Value = System.Windows.Controls.MenuItemRole.TopLevelItem
            };
            topLevelItemTrigger.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Border.PaddingProperty, new System.Windows.Thickness(7, 2, 7, 2), "templateRoot"));
            topLevelItemTrigger.Setters.Add(new System.Windows.Setter(System.Windows.FrameworkElement.MarginProperty, new System.Windows.Thickness(0), "headerPresenter"));
            topLevelItemTrigger.Setters.Add(new System.Windows.Setter(System.Windows.UIElement.VisibilityProperty, System.Windows.Visibility.Collapsed, "submenuArrow"));
            template.Triggers.Add(topLevelItemTrigger);

            // Submenu rows with children keep the arrow visible and the popup at Right. They also
            // get taller padding and a MinWidth of 235, so every submenu row has the same minimum
            // width.
            var submenuHeaderTrigger = new System.Windows.Trigger
            {
                Property = System.Windows.Controls.MenuItem.RoleProperty,
                Value = System.Windows.Controls.MenuItemRole.SubmenuHeader
            };
            submenuHeaderTrigger.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Border.PaddingProperty, new System.Windows.Thickness(7, 4, 7, 4), "templateRoot"));
            submenuHeaderTrigger.Setters.Add(new System.Windows.Setter(System.Windows.FrameworkElement.MinWidthProperty, 235.0, "templateRoot"));
            template.Triggers.Add(submenuHeaderTrigger);

            // Leaf rows inside a submenu share that size but hide the arrow.
            var submenuItemTrigger = new System.Windows.Trigger
            {
                Property = System.Windows.Controls.MenuItem.RoleProperty,
                Value = System.Windows.Controls.MenuItemRole.SubmenuItem
            };
            submenuItemTrigger.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Border.PaddingProperty, new System.Windows.Thickness(7, 4, 7, 4), "templateRoot"));
            submenuItemTrigger.Setters.Add(new System.Windows.Setter(System.Windows.FrameworkElement.MinWidthProperty, 235.0, "templateRoot"));
            submenuItemTrigger.Setters.Add(new System.Windows.Setter(System.Windows.UIElement.VisibilityProperty, System.Windows.Visibility.Collapsed, "submenuArrow"));
            template.Triggers.Add(submenuItemTrigger);

            // Hides the arrow whenever the item has no children, whatever its Role, so the arrow
            // shows only on rows that can open a submenu.
            var hasItemsTrigger = new System.Windows.Trigger
            {
                Property = System.Windows.Controls.ItemsControl.HasItemsProperty,
                Value = false
            };
            hasItemsTrigger.Setters.Add(new System.Windows.Setter(System.Windows.UIElement.VisibilityProperty, System.Windows.Visibility.Collapsed, "submenuArrow"));
            template.Triggers.Add(hasItemsTrigger);

            // Setters with a TargetName change only that part. The Foreground setter has no
            // TargetName, so it applies to the MenuItem itself, and the header text and the arrow
            // pick it up.
            var highlightedTrigger = new System.Windows.Trigger
            {
                Property = System.Windows.Controls.MenuItem.IsHighlightedProperty,
                Value = true
            };
            highlightedTrigger.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Border.BackgroundProperty, CreateDarkMenuHoverBackgroundBrush(), "templateRoot"));
            highlightedTrigger.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Border.BorderBrushProperty, CreateDarkMenuHoverBorderBrush(), "templateRoot"));
            highlightedTrigger.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.ForegroundProperty, System.Windows.Media.Brushes.White));
            template.Triggers.Add(highlightedTrigger);

            var submenuOpenTrigger = new System.Windows.Trigger
            {
                Property = System.Windows.Controls.MenuItem.IsSubmenuOpenProperty,
                Value = true
            };
            submenuOpenTrigger.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Border.BackgroundProperty, CreateDarkMenuHoverBackgroundBrush(), "templateRoot"));
            submenuOpenTrigger.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Border.BorderBrushProperty, CreateDarkMenuHoverBorderBrush(), "templateRoot"));
            submenuOpenTrigger.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.ForegroundProperty, System.Windows.Media.Brushes.White));
            template.Triggers.Add(submenuOpenTrigger);

            // Added last so that its colours win over the highlight and open triggers when more
            // than one is active. It also gives the Border its own fixed fill and border, which
            // override the TemplateBindings set on templateRoot.
            var disabledTrigger = new System.Windows.Trigger
            {
                Property = System.Windows.Controls.MenuItem.IsEnabledProperty,
                Value = false
            };
            disabledTrigger.Setters.Add(new System.Windows.Setter(System.Windows.Controls.MenuItem.ForegroundProperty, MakeBrush(115, 115, 115)));
            disabledTrigger.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Border.BackgroundProperty, MakeBrush(25, 25, 25), "templateRoot"));
            disabledTrigger.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Border.BorderBrushProperty, MakeBrush(28, 28, 28), "templateRoot"));
            template.Triggers.Add(disabledTrigger);

            return template;
        }

        /// <summary>
        /// Single definition of the dark hover fill, used by both the style triggers and the
        /// template triggers so that the two stay alike.
        /// </summary>
        private static System.Windows.Media.Brush CreateDarkMenuHoverBackgroundBrush()
        {
            return MakeBrush(150, 46, 46, 46);
        }

        /// <summary>
        /// Companion hover border brush, shared in the same way as the hover fill.
        /// </summary>
        private static System.Windows.Media.Brush CreateDarkMenuHoverBorderBrush()
        {
            return MakeBrush(150, 58, 58, 58);
        }

        /// <summary>
        /// Only Background is set, so the rest of the Separator's look comes from its current
        /// template. The caller decides where this style is stored.
        /// </summary>
        private static System.Windows.Style CreateSeparatorStyle(bool darkMode)
        {
            return new System.Windows.Style(typeof(System.Windows.Controls.Separator))
            {
                Setters =
                {
                    new System.Windows.Setter(
                        System.Windows.Controls.Control.BackgroundProperty,
                        darkMode ? MakeBrush(70, 70, 70) : MakeBrush(210, 210, 210)),
                }
            };
        }

        /// <summary>
        /// Stores an implicit GridSplitter style in MainRootGrid's resources for splitters created
        /// later, and writes the same brushes as local values on splitters already under
        /// MainRootGrid. Local values outrank style setters, so the loop is what recolours existing
        /// splitters, and a later call with the other flag overwrites them. When MainRootGrid is
        /// null, nothing is applied.
        /// </summary>
        private void ApplySplitterTheme(bool darkMode)
        {
            var baseBackground = darkMode ? MakeBrush(45, 45, 45) : MakeBrush(240, 240, 240);
            var handleBorder = darkMode ? MakeBrush(72, 72, 72) : MakeBrush(190, 190, 190);

            var style = new System.Windows.Style(typeof(System.Windows.Controls.GridSplitter));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BackgroundProperty, baseBackground));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BorderBrushProperty, handleBorder));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BorderThicknessProperty, new System.Windows.Thickness(1)));

            if (MainRootGrid != null)
            {
                MainRootGrid.Resources[typeof(System.Windows.Controls.GridSplitter)] = style;
                foreach (var splitter in FindVisualChildren<System.Windows.Controls.GridSplitter>(MainRootGrid))
                {
                    splitter.Background = baseBackground;
                    splitter.BorderBrush = handleBorder;
                    splitter.BorderThickness = new System.Windows.Thickness(1);
                }
            }
        }

        /// <summary>
        /// Stores implicit ScrollBar and Thumb styles in the window's resources, and also in
        /// MainRootGrid's resources when that grid exists, then sets local brushes on scroll bars
        /// that are already realised. Implicit styles are matched by exact type, so the Thumb style
        /// here does not reach Thumb subclasses such as GridSplitter.
        /// </summary>
        private void ApplyScrollBarTheme(bool darkMode)
        {
            var background = darkMode ? MakeBrush(30, 30, 30) : MakeBrush(245, 245, 245);
            var foreground = darkMode ? MakeBrush(86, 86, 86) : MakeBrush(178, 178, 178);
            var border = darkMode ? MakeBrush(58, 58, 58) : MakeBrush(210, 210, 210);
            var thumb = darkMode ? MakeBrush(84, 84, 84) : MakeBrush(185, 185, 185);

            var scrollBarStyle = new System.Windows.Style(typeof(System.Windows.Controls.Primitives.ScrollBar));
            scrollBarStyle.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BackgroundProperty, background));
            scrollBarStyle.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.ForegroundProperty, foreground));
            scrollBarStyle.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BorderBrushProperty, border));

            var thumbStyle = new System.Windows.Style(typeof(System.Windows.Controls.Primitives.Thumb));
            thumbStyle.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BackgroundProperty, thumb));
            thumbStyle.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BorderBrushProperty, border));
            thumbStyle.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BorderThicknessProperty, new System.Windows.Thickness(1)));

            // The window-level entries cover scroll bars outside MainRootGrid. Resource lookup
            // walks upward from each element, so controls inside the grid find the grid-level
            // copies first.
            this.Resources[typeof(System.Windows.Controls.Primitives.ScrollBar)] = scrollBarStyle;
            this.Resources[typeof(System.Windows.Controls.Primitives.Thumb)] = thumbStyle;
            if (MainRootGrid != null)
            {
                MainRootGrid.Resources[typeof(System.Windows.Controls.Primitives.ScrollBar)] = scrollBarStyle;
                MainRootGrid.Resources[typeof(System.Windows.Controls.Primitives.Thumb)] = thumbStyle;
            }

            // The first pass recolours the scroll bars present now. The second pass is queued on
            // the dispatcher and runs after the current work returns, reaching scroll bars whose
            // templates are applied in between. Both passes use the same brush instances captured
            // above.
            ApplyExistingScrollBarTheme(this, background, foreground, border);
            this.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                ApplyExistingScrollBarTheme(this, background, foreground, border);
            }));
        }

        /// <summary>
        /// Walks the visual tree under root with FindVisualChildren and sets Background, Foreground
        /// and BorderBrush as local values, which override the ScrollBar style setters. Thumb
        /// brushes are not touched here; they come from the Thumb style.
        /// </summary>
        private static void ApplyExistingScrollBarTheme(System.Windows.DependencyObject root, System.Windows.Media.Brush background, System.Windows.Media.Brush foreground, System.Windows.Media.Brush border)
        {
            foreach (var scrollBar in FindVisualChildren<System.Windows.Controls.Primitives.ScrollBar>(root))
            {
                scrollBar.Background = background;
                scrollBar.Foreground = foreground;
                scrollBar.BorderBrush = border;
            }
        }

        /// <summary>
        /// A null list view is ignored. Otherwise the control's own brushes are set as local
        /// values, compoundList is passed unchanged to CreateListViewItemStyle, and headerAlignment
        /// is passed on to ApplyGridViewHeaderTheme.
        /// </summary>
        private void ApplyListViewTheme(System.Windows.Controls.ListView listView, bool darkMode, bool compoundList, System.Windows.HorizontalAlignment headerAlignment)
        {
            if (listView == null)
            {
                return;
            }

            listView.Background = darkMode ? MakeBrush(18, 18, 18) : System.Windows.Media.Brushes.White;
            listView.Foreground = darkMode ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Black;
            listView.BorderBrush = darkMode ? MakeBrush(70, 70, 70) : System.Windows.Media.Brushes.DarkGray;
            // A new container style is assigned on each call, replacing whatever container style
            // was set before.
            listView.ItemContainerStyle = CreateListViewItemStyle(darkMode, compoundList);
            ApplyGridViewHeaderTheme(listView, darkMode, headerAlignment);
        }
    }
}
