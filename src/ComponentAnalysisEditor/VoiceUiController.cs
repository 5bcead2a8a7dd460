/*
 * Lets the assistant list and operate ordinary WPF controls in the open windows.
 * CaptureDescription walks each visible window except the support window and gives every listed
 * control a short id, held through a weak reference. It writes one line per control with its
 * window, kind, name, enabled state, value and allowed actions. ExecuteAsync later resolves such
 * an id and runs ui_click, ui_toggle, ui_set or ui_select on it. Both run on the UI dispatcher and
 * share the id table, so a control must be listed before it can be operated.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using SpreadsheetGear.Windows.Controls;

namespace ComponentAnalysisEditor {
    // The WPF controls of the visible windows (ids ui-<n>) other than the support window itself; tables are VoiceTableController's.
    // Clicks are queued on the dispatcher so a dialog they open does not hold the caller; their failures come through OperationFailed.
    internal sealed class VoiceUiController {
        /// <summary>
        /// This window is left out of listings, and its dispatcher is the one operations run on.
        /// </summary>
        private readonly Window support;
        /// <summary>
        /// Only ever grows, so an id is never reused for another control during the controller's
        /// life.
        /// </summary>
        private int nextId;
        /// <summary>
        /// Weak references let controls of closed windows be collected; stale entries are pruned on
        /// the next listing.
        /// </summary>
        private readonly Dictionary<string, WeakReference> controls = new Dictionary<string, WeakReference>();
        internal event Action<string> OperationFailed;
        internal VoiceUiController(Window support) { this.support = support; }

        /// <summary>
        /// A control counts as enabled only if its window is enabled in WPF and, once the window
        /// has a handle, in Win32 as well. A modal dialog in front therefore makes it disabled.
        /// </summary>
        private static bool OwnerEnabled(FrameworkElement control) {
            var owner = Window.GetWindow(Shown(control));
            if (owner == null || !owner.IsEnabled) return false;
            var handle = new WindowInteropHelper(owner).Handle;
            return handle == IntPtr.Zero || global::NativeVoiceUi.Native.IsWindowEnabled(handle);
        }

        internal string CaptureDescription(string filter) {
            if (Application.Current == null) return "";
            // When called off the UI thread, it reruns itself synchronously on the dispatcher.
            if (!Application.Current.Dispatcher.CheckAccess())
                return Application.Current.Dispatcher.Invoke(() => CaptureDescription(filter));
            // Drops ids whose control was collected or whose window is hidden, so those ids
            // resolve as missing.
            foreach (var stale in controls.Where(p => !(p.Value.Target is FrameworkElement) || Window.GetWindow(Shown((FrameworkElement)p.Value.Target))?.IsVisible != true).Select(p => p.Key).ToArray()) controls.Remove(stale);
            var builder = new StringBuilder();
            foreach (var root in Application.Current.Windows.OfType<Window>().Where(w => w.IsVisible && w != support).ToArray()) {
                foreach (var element in Walk(root).OfType<FrameworkElement>().Where(IsControl)) {
                    if (!Shown(element).IsVisible) continue;
                    var line = " | window=" + Label(root.Title) + " | " + Kind(element) + "=" + Label(Name(element)) + " | enabled=" + (element.IsEnabled && OwnerEnabled(element) ? "true" : "false") + State(element) + " | actions=" + Actions(element);
                    // The filter matches anywhere in the line, such as a window title, kind or
                    // value, ignoring case. The id is not part of the match.
                    if (!string.IsNullOrWhiteSpace(filter) && line.IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) < 0) continue;
                    // Register reuses an existing id, so a control keeps the same id across
                    // listings.
                    builder.Append(Register(element)).Append(line).AppendLine();
                }
            }
            return builder.ToString();
        }

        internal async Task<string> ExecuteAsync(string action, string target, string value, CancellationToken token) {
            token.ThrowIfCancellationRequested();
            var dispatcher = support?.Dispatcher ?? Application.Current?.Dispatcher;
            if (dispatcher == null) throw new InvalidOperationException("Open the screen before operating it.");
            // Marshals to the dispatcher and unwraps the inner task, so the caller awaits the
            // whole operation.
            if (!dispatcher.CheckAccess()) return await dispatcher.InvokeAsync(() => ExecuteAsync(action, target, value, token)).Task.Unwrap();
            var control = Resolve(target);
            // Checked again because the state may have changed since the listing.
            if (!control.IsEnabled || !OwnerEnabled(control)) throw new InvalidOperationException("This control cannot be operated now. Finish the dialog in front first.");
            var result = Execute(control, action, value ?? "");
            // Yields at Background priority, which is lower than the Input priority of a queued
            // click. The click therefore gets its turn, and bindings can settle, before the result
            // returns.
            await Dispatcher.Yield(DispatcherPriority.Background);
            return result;
        }
        private string Execute(FrameworkElement control, string action, string value) {
            var name = Name(control);
            if (action == "ui_click") {
                // A tab is selected rather than clicked.
                if (control is TabItem tab) { tab.SetCurrentValue(TabItem.IsSelectedProperty, true); return "Opened the tab " + name + "."; }
                if (!(control is ButtonBase) && !(control is MenuItem)) throw new InvalidOperationException("This control cannot be clicked; use " + Actions(control) + ".");
                control.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => {
                    // The enabled check is repeated because the state can change before the queued
                    // click runs. Exceptions go to OperationFailed because the caller has already
                    // received its answer.
                    try { if (!control.IsEnabled) throw new InvalidOperationException(name + " was disabled before the click ran."); Call(control, "OnClick"); }
                    catch (Exception ex) { OperationFailed?.Invoke(ex.Message); }
                }));
                return "Clicked " + name + ".";
            }
            if (action == "ui_toggle") {
                var toggle = control as ToggleButton ?? throw new InvalidOperationException("This control cannot be toggled.");
                // An empty value flips the current state. A null state counts as unchecked, so it
                // becomes true.
                bool wanted = value == "" ? toggle.IsChecked != true : Flag(value);
                // Up to three handler calls, which lets a three-state box pass through its
                // indeterminate state to the wanted value.
                for (var attempt = 0; attempt < 3 && toggle.IsChecked != wanted; attempt++) Call(toggle, "OnClick");
                if (toggle.IsChecked != wanted) throw new InvalidOperationException("The check state could not be changed.");
                // Pushes the checked state to the bound source in case its binding updates on
                // another trigger.
                toggle.GetBindingExpression(ToggleButton.IsCheckedProperty)?.UpdateSource();
                return "Set " + name + " to " + (wanted ? "on." : "off.");
            }
            if (action == "ui_set") {
                if (control is TextBox text) {
                    if (text.IsReadOnly) throw new InvalidOperationException("This text box is read-only.");
                    // A MaxLength of 0 means no limit.
                    if (text.MaxLength > 0 && value.Length > text.MaxLength) throw new InvalidDataException("The text is longer than the box allows.");
                    // The old text is kept so a value that fails validation can be put back.
                    var original = text.Text; text.Focus(); text.SetCurrentValue(TextBox.TextProperty, value);
                    var binding = text.GetBindingExpression(TextBox.TextProperty); binding?.UpdateSource();
                    // On a validation error the text is restored and the target refreshed from the
                    // source, and then the method throws.
                    if (Validation.GetHasError(text)) { text.SetCurrentValue(TextBox.TextProperty, original); binding?.UpdateTarget(); throw new InvalidDataException("The value does not meet this box's conditions."); }
                }
                else if (control is ComboBox combo && combo.IsEditable) { combo.SetCurrentValue(ComboBox.TextProperty, value); combo.GetBindingExpression(ComboBox.TextProperty)?.UpdateSource(); }
                else if (control is Slider slider) {
                    // Parsed in the invariant culture, so write 0.5 rather than 0,5. The value
                    // must lie within Minimum..Maximum inclusive.
                    double number; if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number) || number < slider.Minimum || number > slider.Maximum) throw new InvalidDataException("Give a number from " + slider.Minimum.ToString(CultureInfo.InvariantCulture) + " to " + slider.Maximum.ToString(CultureInfo.InvariantCulture) + ".");
                    slider.SetCurrentValue(RangeBase.ValueProperty, number); slider.GetBindingExpression(RangeBase.ValueProperty)?.UpdateSource();
                }
                else throw new InvalidOperationException("This control takes no typed value; use " + Actions(control) + ".");
                // Checked for every control type after the value has been pushed to its source.
                if (Validation.GetHasError(control)) throw new InvalidDataException("The value does not meet this control's conditions.");
                return "Entered the value in " + name + ".";
            }
            if (action == "ui_select") {
                if (control is TabItem tab) { tab.SetCurrentValue(TabItem.IsSelectedProperty, true); return "Opened the tab " + name + "."; }
                // A radio button is clicked only when it is not yet checked, so selecting it twice
                // leaves it on.
                if (control is RadioButton radio) { if (radio.IsChecked != true) Call(radio, "OnClick"); return "Selected " + name + "."; }
                var selector = control as Selector ?? throw new InvalidOperationException("This control has no choices; use " + Actions(control) + ".");
                // Items match by their displayed text, ignoring case. Zero or several matches
                // throw instead of picking one.
                var matches = selector.Items.Cast<object>().Where(x => string.Equals(DisplayItem(selector, x), value, StringComparison.CurrentCultureIgnoreCase)).ToArray();
                if (matches.Length != 1) throw new InvalidDataException(matches.Length == 0 ? "This value is not among the choices." : "Several choices have this name.");
                // Both the SelectedItem and SelectedValue bindings are updated, since a selector
                // may bind either one.
                selector.SetCurrentValue(Selector.SelectedItemProperty, matches[0]); selector.GetBindingExpression(Selector.SelectedItemProperty)?.UpdateSource(); selector.GetBindingExpression(Selector.SelectedValueProperty)?.UpdateSource();
                if (Validation.GetHasError(selector)) throw new InvalidDataException("The choice does not meet this control's conditions.");
                return "Selected " + value + " in " + name + ".";
            }
            throw new InvalidDataException("Screen actions are ui_click / ui_toggle / ui_set / ui_select.");
        }
        // Runs the control's own protected handler, as a mouse click does (click event, command, toggling, dialog cancel).
        private static void Call(FrameworkElement control, string method) {
            // The handler is found by name among non-public, parameterless instance methods. Its
            // inner exception is rethrown with the original stack, so callers see the handler's
            // own error.
            try { control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null).Invoke(control, null); }
            catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); }
        }
        private static bool Flag(string value) {
            bool flag; if (bool.TryParse(value, out flag)) return flag;
            // After bool parsing, which ignores case, only the lower-case texts "1", "on", "0" and
            // "off" are accepted.
            if (value == "1" || value == "on") return true; if (value == "0" || value == "off") return false;
            throw new InvalidDataException("Give true or false.");
        }
        private string Register(FrameworkElement control) {
            // A linear search by identity that returns the id first recorded for the control.
            foreach (var pair in controls) if (pair.Value.Target == control) return pair.Key;
            var id = "ui-" + (++nextId).ToString(CultureInfo.InvariantCulture);
            controls.Add(id, new WeakReference(control));
            return id;
        }
        private FrameworkElement Resolve(string target) {
            WeakReference reference;
            var control = controls.TryGetValue(target ?? "", out reference) ? reference.Target as FrameworkElement : null;
            // Unknown, collected or hidden controls, and controls in hidden windows, all throw the
            // same message.
            if (control == null || !Shown(control).IsVisible || Window.GetWindow(Shown(control))?.IsVisible != true) throw new InvalidOperationException("The specified control is not shown now. Open it and refresh the screen list.");
            return control;
        }

        /// <summary>
        /// TabControl is left out so that its tabs are listed on their own.
        /// </summary>
        private static bool IsControl(FrameworkElement element) { return (element is ButtonBase || element is MenuItem || element is TabItem || element is TextBox || element is Slider || element is Selector && !(element is TabControl)) && !IsTable(element); }
        private static bool IsTable(FrameworkElement element) { return element is WorkbookView || element is DataGrid || element is ListView; }
        // A menu's sub-items stand for their top-level menu while every menu above them is visible, though their popup is closed.
        private static FrameworkElement Shown(FrameworkElement control) {
            // Example: for File > Save > As with every item visible, As resolves to the File item,
            // whose visibility then stands for all three.
            return control is MenuItem item && item.Visibility == Visibility.Visible && ItemsControl.ItemsControlFromItemContainer(item) is MenuItem menu ? Shown(menu) : control;
        }
        private static IEnumerable<DependencyObject> Walk(DependencyObject root) {
            yield return root;
            // Menu sub-items are reached through Items rather than the visual tree, so items of
            // closed sub-menus are listed too.
            if (root is MenuItem menu) foreach (var item in menu.Items.OfType<MenuItem>()) foreach (var child in Walk(item)) yield return child;
            // Walking stops at listed controls, tables, password boxes and scroll bars, so their
            // inner parts are never listed. A password box is never listed itself.
            if (root is FrameworkElement element && (IsControl(element) || IsTable(element) || element is PasswordBox || element is ScrollBar)) yield break;
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++) foreach (var child in Walk(VisualTreeHelper.GetChild(root, i))) yield return child;
        }
        private static string Kind(FrameworkElement control) {
            // Order matters: RadioButton and CheckBox are ToggleButtons, which are ButtonBases, so
            // the most specific tests come first.
            return control is RadioButton ? "radio" : control is CheckBox ? "check" : control is ToggleButton ? "toggle" : control is ButtonBase ? "button" : control is MenuItem ? "menu" : control is TabItem ? "tab" : control is TextBox ? "text" : control is Slider ? "slider" : control is ComboBox ? "combo" : "list";
        }
        private static string Actions(FrameworkElement control) {
            // Any selector not matched earlier, including a non-editable combo box, gets
            // ui_select.
            return control is RadioButton ? "ui_select" : control is ToggleButton ? "ui_toggle,ui_click" : control is ButtonBase || control is MenuItem ? "ui_click" : control is TabItem ? "ui_select,ui_click" : control is TextBox || control is Slider ? "ui_set" : control is ComboBox combo && combo.IsEditable ? "ui_select,ui_set" : "ui_select";
        }
        private static string State(FrameworkElement control) {
            if (control is ToggleButton toggle) return " | checked=" + (toggle.IsChecked?.ToString() ?? "unset").ToLowerInvariant();
            if (control is TabItem tab) return " | selected=" + (tab.IsSelected ? "true" : "false");
            if (control is TextBox text) return " | value=" + Label(text.Text) + (text.IsReadOnly ? " | readOnly=true" : "");
            if (control is Slider slider) return " | value=" + slider.Value.ToString(CultureInfo.InvariantCulture) + " | range=" + slider.Minimum.ToString(CultureInfo.InvariantCulture) + ".." + slider.Maximum.ToString(CultureInfo.InvariantCulture);
            // Lists at most 30 choices and adds an ellipsis when there are more.
            if (control is Selector selector) return " | value=" + Label(selector is ComboBox combo && combo.IsEditable ? combo.Text : DisplayItem(selector, selector.SelectedItem)) + " | choices=" + string.Join(", ", selector.Items.Cast<object>().Take(30).Select(x => Label(DisplayItem(selector, x)))) + (selector.Items.Count > 30 ? ", …" : "");
            return "";
        }
        private static string Name(FrameworkElement control) {
            var name = AutomationProperties.GetName(control);
            // Fallback order: the automation name, then the header or content text, then a string
            // tooltip, and finally the element's Name.
            if (string.IsNullOrWhiteSpace(name)) name = control is HeaderedItemsControl items ? Header(items.Header) : control is HeaderedContentControl headered ? Header(headered.Header) : control is ContentControl content ? Header(content.Content) : "";
            if (string.IsNullOrWhiteSpace(name)) name = control.ToolTip as string;
            name = string.IsNullOrWhiteSpace(name) ? control.Name : name;
            // Sub-menu items are prefixed by their parent menus, giving names such as "File >
            // Open".
            return control is MenuItem item && ItemsControl.ItemsControlFromItemContainer(item) is MenuItem menu ? Name(menu) + " > " + name : name;
        }
        private static string Header(object header) {
            // A visual header is read as the texts of its TextBlocks followed by those of its
            // AccessTexts, joined with spaces. Any other header is converted to a string.
            return header is DependencyObject node ? string.Join(" ", DescendantsAndSelf(node).OfType<TextBlock>().Select(t => t.Text).Concat(DescendantsAndSelf(node).OfType<AccessText>().Select(t => t.Text))) : Convert.ToString(header, CultureInfo.CurrentCulture) ?? "";
        }
        private static IEnumerable<DependencyObject> DescendantsAndSelf(DependencyObject root) {
            yield return root;
            if (root is Visual) for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++) foreach (var child in DescendantsAndSelf(VisualTreeHelper.GetChild(root, i))) yield return child;
        }
        private static string DisplayItem(ItemsControl items, object item) {
            if (item is ContentControl container) return Header(container.Content);
            // Without DisplayMemberPath the item's string form is used. Otherwise a throwaway
            // TextBlock binding evaluates the path against the item.
            if (string.IsNullOrEmpty(items.DisplayMemberPath)) return Convert.ToString(item, CultureInfo.CurrentCulture) ?? "";
            var label = new TextBlock();
            BindingOperations.SetBinding(label, TextBlock.TextProperty, new Binding(items.DisplayMemberPath) { Source = item, Mode = BindingMode.OneWay });
            var result = label.Text; BindingOperations.ClearAllBindings(label); return result ?? "";
        }
        /// <summary>
        /// Replaces line breaks, tabs and '|' with spaces so a value cannot break the one-line " |
        /// " format. Text longer than 200 characters is cut and ends with an ellipsis.
        /// </summary>
        private static string Label(string text) { text = Regex.Replace(text ?? "", "[\\r\\n\\t|]", " "); return text.Length > 200 ? text.Substring(0, 200) + "…" : text; }
    }
}
