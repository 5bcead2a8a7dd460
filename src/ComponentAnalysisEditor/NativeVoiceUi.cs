/*
 * Lists and operates the non-WPF top-level windows of the current process through UI Automation,
 * on thread-pool threads. CaptureDescriptionAsync walks every control of those windows, writes one
 * pipe-separated line for each on-screen control that offers at least one action, and then
 * replaces the shared id-to-element map. ExecuteAsync resolves its target only through that map,
 * so it can reach only controls from the latest capture. Before acting it checks that the owning
 * native window still exists and is enabled. It then performs one of four actions through the
 * matching automation pattern. Both methods take a lock on the map.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using NativeVoiceUi;

namespace NativeVoiceUi {
    internal static class Native {
        [DllImport("user32.dll")] internal static extern bool IsWindow(IntPtr handle);
        [DllImport("user32.dll")] internal static extern uint GetWindowThreadProcessId(IntPtr handle, out uint processId);
        [DllImport("user32.dll")] internal static extern bool IsWindowEnabled(IntPtr handle);
        [DllImport("user32.dll")] internal static extern bool EnableWindow(IntPtr handle, bool enable);
    }
}

namespace ComponentAnalysisEditor {
    // The native windows of this process (message boxes, file and folder dialogs, WinForms forms) through UI Automation;
    // WPF windows are VoiceUiController's and VoiceTableController's. UI Automation runs off the UI thread.
    // hosted: the window is a support window beside the application (kept enabled by SupportVoiceAvailability).
    internal sealed class NativeVoiceUi {
        /// <summary>
        /// Keys are "native:" plus the dotted runtime id. Each capture replaces the whole map, and
        /// ExecuteAsync reads it under the same lock.
        /// </summary>
        private readonly Dictionary<string, AutomationElement> elements = new Dictionary<string, AutomationElement>();
        internal NativeVoiceUi(Window window, bool hosted = true) { }

        internal Task<string> CaptureDescriptionAsync(CancellationToken token) {
            return Task.Run(() => {
                var builder = new StringBuilder(); var found = new Dictionary<string, AutomationElement>();
                // Limits the search to top-level windows owned by this process.
                var process = new PropertyCondition(AutomationElement.ProcessIdProperty, Process.GetCurrentProcess().Id);
                foreach (AutomationElement root in AutomationElement.RootElement.FindAll(TreeScope.Children, process)) {
                    token.ThrowIfCancellationRequested();
                    if (root.Current.FrameworkId == "WPF") continue;
                    // The root window's native handle lets the enabled flag below also reflect a
                    // window disabled as a whole, such as an owner behind a modal dialog.
                    var title = Label(root.Current.Name); var handle = new IntPtr(root.Current.NativeWindowHandle);
                    foreach (AutomationElement element in root.FindAll(TreeScope.Descendants, System.Windows.Automation.Condition.TrueCondition)) {
                        token.ThrowIfCancellationRequested();
                        var info = element.Current; var actions = Actions(element);
                        // Controls that are offscreen or offer no action are neither listed nor
                        // stored, so they can never be targeted.
                        if (info.IsOffscreen || actions.Length == 0) continue;
                        // A runtime id is an int array; for example {42, 1234, 5} becomes
                        // "native:42.1234.5".
                        var id = "native:" + string.Join(".", element.GetRuntimeId());
                        found[id] = element;
                        // For example, "ControlType.Button" becomes "button", which gives a line
                        // such as "native:42.1234.5 | window=Open | button=Cancel | enabled=true |
                        // actions=native_click".
                        builder.Append(id).Append(" | window=").Append(title).Append(" | ").Append(info.ControlType.ProgrammaticName.Replace("ControlType.", "").ToLowerInvariant()).Append('=').Append(Label(info.Name))
                            .Append(" | enabled=").Append(info.IsEnabled && Native.IsWindowEnabled(handle) ? "true" : "false").Append(State(element)).Append(" | actions=").Append(string.Join(",", actions)).AppendLine();
                    }
                }
                // The map is built locally first, so a capture cancelled midway leaves the
                // previous map untouched.
                lock (elements) { elements.Clear(); foreach (var pair in found) elements.Add(pair.Key, pair.Value); }
                return builder.ToString();
            }, token);
        }

        internal Task<string> ExecuteAsync(string action, string target, string value, CancellationToken token) {
            return Task.Run(() => {
                AutomationElement element;
                // A null target is looked up as "", which is never a key, so it fails with the
                // "not listed" message.
                lock (elements) if (!elements.TryGetValue(target ?? "", out element)) throw new InvalidOperationException("The specified native control is not listed. Refresh the screen list.");
                // Climbs control-view parents to the first element that has a native window
                // handle. If there is none, the handle stays zero, IsWindow fails, and the "cannot
                // be operated" error is raised.
                var root = TreeWalker.ControlViewWalker.GetParent(element); while (root != null && root.Current.NativeWindowHandle == 0) root = TreeWalker.ControlViewWalker.GetParent(root);
                var handle = root == null ? IntPtr.Zero : new IntPtr(root.Current.NativeWindowHandle);
                // Reading element.Current on a closed window throws ElementNotAvailableException,
                // which is turned into the refresh message.
                try { if (!Native.IsWindow(handle) || !element.Current.IsEnabled || !Native.IsWindowEnabled(handle)) throw new InvalidOperationException("The native control cannot be operated now. Finish the dialog in front first."); }
                catch (ElementNotAvailableException) { throw new InvalidOperationException("The native window was closed. Refresh the screen list."); }
                token.ThrowIfCancellationRequested();
                value = value ?? ""; var name = element.Current.Name;
                object pattern;
                // Click tries Invoke first, then Select, then Toggle, and uses the first pattern
                // the control supports.
                if (action == "native_click") {
                    if (element.TryGetCurrentPattern(InvokePattern.Pattern, out pattern)) ((InvokePattern)pattern).Invoke();
                    else if (element.TryGetCurrentPattern(SelectionItemPattern.Pattern, out pattern)) ((SelectionItemPattern)pattern).Select();
                    else if (element.TryGetCurrentPattern(TogglePattern.Pattern, out pattern)) ((TogglePattern)pattern).Toggle();
                    else throw new InvalidOperationException("This native control cannot be clicked.");
                    return "Clicked " + name + ".";
                }
                if (action == "native_set") {
                    if (!element.TryGetCurrentPattern(ValuePattern.Pattern, out pattern)) throw new InvalidOperationException("This native control takes no text.");
                    if (((ValuePattern)pattern).Current.IsReadOnly) throw new InvalidOperationException("This native control is read-only.");
                    ((ValuePattern)pattern).SetValue(value); return "Entered the value in " + name + ".";
                }
                if (action == "native_toggle") {
                    if (!element.TryGetCurrentPattern(TogglePattern.Pattern, out pattern)) throw new InvalidOperationException("This native control cannot be toggled.");
                    // An empty value flips the current state; any other value goes through
                    // bool.Parse, so text other than true or false throws FormatException.
                    var toggle = (TogglePattern)pattern; var wanted = value == "" ? (toggle.Current.ToggleState == ToggleState.On ? ToggleState.Off : ToggleState.On) : bool.Parse(value) ? ToggleState.On : ToggleState.Off;
                    // Three-state boxes cycle On→Off→Indeterminate→On, so going from Off to On
                    // takes two toggles. Three attempts cover any starting state.
                    for (var attempt = 0; attempt < 3 && toggle.Current.ToggleState != wanted; attempt++) toggle.Toggle();
                    if (toggle.Current.ToggleState != wanted) throw new InvalidOperationException("The check state could not be changed.");
                    return "Set " + name + " to " + (wanted == ToggleState.On ? "on." : "off.");
                }
                if (action == "native_select") {
                    // A control that is itself a selectable item is selected directly, and the
                    // value is ignored.
                    if (element.TryGetCurrentPattern(SelectionItemPattern.Pattern, out pattern)) { ((SelectionItemPattern)pattern).Select(); return "Selected " + name + "."; }
                    // Containers such as combo boxes are expanded so that their items exist in the
                    // tree; the finally block collapses them again even when no match is found.
                    object expand = null; var expanded = element.TryGetCurrentPattern(ExpandCollapsePattern.Pattern, out expand);
                    if (expanded) ((ExpandCollapsePattern)expand).Expand();
                    try {
                        // Matches item names exactly and keeps only elements that support
                        // SelectionItemPattern; exactly one match is required.
                        var matches = element.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.NameProperty, value)).Cast<AutomationElement>().Where(x => x.TryGetCurrentPattern(SelectionItemPattern.Pattern, out pattern)).ToArray();
                        if (matches.Length != 1) throw new InvalidOperationException(matches.Length == 0 ? "This value is not among the choices." : "Several choices have this name.");
                        ((SelectionItemPattern)matches[0].GetCurrentPattern(SelectionItemPattern.Pattern)).Select();
                    }
                    finally { if (expanded) ((ExpandCollapsePattern)expand).Collapse(); }
                    return "Selected " + value + " in " + name + ".";
                }
                throw new InvalidOperationException("Native actions are native_click / native_set / native_toggle / native_select.");
            }, token);
        }

        /// <summary>
        /// Builds the action list advertised in each line. Selection items count as clickable even
        /// without Invoke, and native_select is offered for both items and selection containers.
        /// </summary>
        private static string[] Actions(AutomationElement element) {
            var result = new List<string>(); object pattern;
            if (element.TryGetCurrentPattern(InvokePattern.Pattern, out pattern) || element.TryGetCurrentPattern(SelectionItemPattern.Pattern, out pattern)) result.Add("native_click");
            if (element.TryGetCurrentPattern(ValuePattern.Pattern, out pattern) && !((ValuePattern)pattern).Current.IsReadOnly) result.Add("native_set");
            if (element.TryGetCurrentPattern(TogglePattern.Pattern, out pattern)) result.Add("native_toggle");
            if (element.TryGetCurrentPattern(SelectionItemPattern.Pattern, out pattern) || element.TryGetCurrentPattern(SelectionPattern.Pattern, out pattern)) result.Add("native_select");
            return result.ToArray();
        }
        /// <summary>
        /// Only the first state that applies is reported. Password fields never expose their value.
        /// </summary>
        private static string State(AutomationElement element) {
            object pattern;
            if (element.TryGetCurrentPattern(TogglePattern.Pattern, out pattern)) return " | checked=" + (((TogglePattern)pattern).Current.ToggleState == ToggleState.On ? "true" : "false");
            if (element.TryGetCurrentPattern(SelectionItemPattern.Pattern, out pattern)) return " | selected=" + (((SelectionItemPattern)pattern).Current.IsSelected ? "true" : "false");
            if (element.Current.IsPassword || !element.TryGetCurrentPattern(ValuePattern.Pattern, out pattern)) return "";
            return " | value=" + Label(((ValuePattern)pattern).Current.Value);
        }
        /// <summary>
        /// Replaces CR, LF, tab and '|' with spaces so the fields of a line stay separable. Text
        /// longer than 200 characters is cut to 200 characters plus "…".
        /// </summary>
        private static string Label(string text) { text = Regex.Replace(text ?? "", "[\\r\\n\\t|]", " "); return text.Length > 200 ? text.Substring(0, 200) + "…" : text; }
    }
}
