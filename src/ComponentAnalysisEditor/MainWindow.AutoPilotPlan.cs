/*
 * Reads an autopilot plan file into a settings object that holds an ordered list of step names,
 * and supplies a converter that shows only the dock panel whose content id matches a fixed id.
 * Load goes through the file one line at a time. Lines of the form "key: value" go to
 * ApplyKeyValue, which may also append steps, and every other line goes to AddStep. AddStep keeps
 * each step once, ignoring case, so a step's place in the list is where it was first added.
 * HasStep, IsStepAfter and IsStepInsideCompoundLoop answer questions about that order. If the file
 * is missing or yields no steps, the plan falls back to a built-in default sequence.
 */
using Arction.Wpf.Charting;
using Arction.Wpf.Charting.Annotations;
using Arction.Wpf.Charting.Axes;
using Arction.Wpf.Charting.SeriesXY;
using ComponentAnalysisEditor.Properties;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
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
        /// Content ids of the dock panels, matched against values such as the one compared in
        /// DockContentIdVisibilityConverter; the comparison is ordinal, so case must match exactly.
        /// </summary>
        private const string DockContentIdSample = "Sample";
        private const string DockContentIdCompound = "Compound";
        private const string DockContentIdSingleSummary = "SingleSummary";
        private const string DockContentIdGroupSummary = "GroupSummary";
        private const string DockContentIdChromatogram = "Chromatogram";
        private const string DockContentIdRightBar = "RightBar";

        /// <summary>
        /// Each instance is built for one content id, so every panel needs its own converter
        /// instance.
        /// </summary>
        private sealed class DockContentIdVisibilityConverter : IValueConverter
        {
            private readonly string visibleContentId;

            public DockContentIdVisibilityConverter(string visibleContentId)
            {
                this.visibleContentId = visibleContentId;
            }

            /// <summary>
            /// A value that is not a string becomes null, and null never equals a non-null
            /// visibleContentId, so it yields Collapsed.
            /// </summary>
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                string contentId = value as string;
                return string.Equals(contentId, visibleContentId, StringComparison.Ordinal)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            /// <summary>
            /// Binding.DoNothing stops a two-way binding from writing a visibility change back to
            /// the content id.
            /// </summary>
            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return Binding.DoNothing;
            }
        }

        private sealed partial class ScenarioAutopilotPlan
        {
            public string FilePath { get; private set; }
            /// <summary>
            /// Unlike the other settings, ProjectPath and WatchFolder have public setters, so code
            /// outside the parser can change them after Load.
            /// </summary>
            public string ProjectPath { get; set; }
            public string WatchFolder { get; set; }
            public bool Repeat { get; private set; }
            public int CycleDelayMs { get; private set; }
            public int CompoundDelayMs { get; private set; }
            public int ZoomPercent { get; private set; }
            public int PanPercent { get; private set; }
            public int AnimationSpeedPercent { get; private set; }
            public int WaitMs { get; private set; }
            public string OffsetX { get; private set; }
            public string OffsetY { get; private set; }
            public string CommentText { get; private set; }
            public string ChartStyleName { get; private set; }
            public int WatchSettleMs { get; private set; }
            public int WatchRetryCount { get; private set; }
            public double TrendDistanceThreshold { get; private set; }
            public double TrendCompoundZThreshold { get; private set; }
            public int TrendCompoundCount { get; private set; }
            public int TrendMinimumReferenceSamples { get; private set; }
            /// <summary>
            /// Step order matters, because the query methods compare list indexes. A later "steps"
            /// key clears every step added before it, including those added as side effects of keys
            /// such as watch_folder.
            /// </summary>
            public List<string> Steps { get; private set; }

            /// <summary>
            /// These are the values a plan keeps for every key the file does not set. Each
            /// ApplyKeyValue branch passes the current value on as the parse fallback, so it stays
            /// the default.
            /// </summary>
            private ScenarioAutopilotPlan()
            {
                Repeat = true;
                CycleDelayMs = 900;
                CompoundDelayMs = 850;
                ZoomPercent = 12;
                PanPercent = 28;
                AnimationSpeedPercent = 100;
                WaitMs = 500;
                OffsetX = "0.02";
                OffsetY = "3000";
                CommentText = "";
                ChartStyleName = "";
                WatchFolder = "";
                WatchSettleMs = 8000;
                WatchRetryCount = 3;
                TrendDistanceThreshold = 3.0;
                TrendCompoundZThreshold = 3.0;
                TrendCompoundCount = 10;
                TrendMinimumReferenceSamples = 2;
                Steps = new List<string>();
            }

            /// <summary>
            /// The argument goes through the same NormalizeStep as stored steps, so lookups match
            /// whatever AddStep stored.
            /// </summary>
            public bool HasStep(string step)
            {
                string normalized = NormalizeStep(step);
                return Steps.Any(s => string.Equals(s, normalized, StringComparison.OrdinalIgnoreCase));
            }

            /// <summary>
            /// Returns false when either step is absent. With the default steps, "summary" (index
            /// 11) is after "for_each_compound" (index 3), so the call returns true.
            /// </summary>
            public bool IsStepAfter(string step, string anchorStep)
            {
                string normalizedStep = NormalizeStep(step);
                string normalizedAnchor = NormalizeStep(anchorStep);
                int stepIndex = Steps.FindIndex(s => string.Equals(s, normalizedStep, StringComparison.OrdinalIgnoreCase));
                int anchorIndex = Steps.FindIndex(s => string.Equals(s, normalizedAnchor, StringComparison.OrdinalIgnoreCase));
                return stepIndex >= 0 && anchorIndex >= 0 && stepIndex > anchorIndex;
            }

            /// <summary>
            /// A missing end marker counts as a loop that runs to the end of the list. With the
            /// defaults, the loop start is at 3 and the end at 10, so "pan" at index 8 is inside
            /// and "summary" at index 11 is not.
            /// </summary>
            public bool IsStepInsideCompoundLoop(string step)
            {
                string normalizedStep = NormalizeStep(step);
                int stepIndex = Steps.FindIndex(s => string.Equals(s, normalizedStep, StringComparison.OrdinalIgnoreCase));
                int loopStartIndex = Steps.FindIndex(s => string.Equals(s, "for_each_compound", StringComparison.OrdinalIgnoreCase));
                if (stepIndex < 0 || loopStartIndex < 0 || stepIndex <= loopStartIndex)
                {
                    return false;
                }

                int loopEndIndex = Steps.FindIndex(s => string.Equals(s, "end_for_each_compound", StringComparison.OrdinalIgnoreCase));
                return loopEndIndex < 0 || stepIndex < loopEndIndex;
            }

            /// <summary>
            /// A missing file or a blank path returns a plan with the default steps and default
            /// settings, without reading anything.
            /// </summary>
            public static ScenarioAutopilotPlan Load(string filePath)
            {
                ScenarioAutopilotPlan plan = CreateEmpty(filePath);
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                {
                    plan.AddDefaultSteps();
                    return plan;
                }

                // This directory is the base for resolving relative project and watch folder
                // paths. When the helper returns nothing, the application's own directory is used
                // instead.
                string baseDirectory = ConfigFilePaths.AutopilotBaseDirectory(filePath);
                if (string.IsNullOrEmpty(baseDirectory))
                {
                    baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                }

                foreach (string rawLine in File.ReadAllLines(filePath, Encoding.UTF8))
                {
                    string line = RemoveComment(rawLine).Trim();
                    if (line.Length == 0)
                    {
                        continue;
                    }

                    // A leading dash is dropped, so list-style lines such as "- wait" and "- step:
                    // wait" parse the same as "wait" and "step: wait".
                    if (line.StartsWith("-", StringComparison.Ordinal))
                    {
                        line = line.Substring(1).Trim();
                    }

                    // The split is at the first colon, so values may contain colons. For example,
                    // "project: C:\data\a" gives key "project" and value "C:\data\a".
                    int colon = line.IndexOf(':');
                    if (colon >= 0)
                    {
                        string key = NormalizeKey(line.Substring(0, colon));
                        string value = StripConfigQuotes(line.Substring(colon + 1).Trim());
                        ApplyKeyValue(plan, key, value, baseDirectory);
                    }
                    else
                    {
                        plan.AddStep(line);
                    }
                }

                // Defaults are added only when nothing produced a step. A file that sets only
                // "watch_folder: x" gets the single step "watch_folder" and none of the defaults,
                // while a file that sets only "project: x" gets the full defaults.
                if (plan.Steps.Count == 0)
                {
                    plan.AddDefaultSteps();
                }

                return plan;
            }

            /// <summary>
            /// FilePath can only be set here, because its setter is private and the constructor
            /// leaves it unset.
            /// </summary>
            private static ScenarioAutopilotPlan CreateEmpty(string filePath)
            {
                return new ScenarioAutopilotPlan()
                {
                    FilePath = filePath,
                    ProjectPath = "",
                    WatchFolder = ""
                };
            }

            /// <summary>
            /// Keys that match no branch are ignored silently. Several keys act as aliases for one
            /// setting, and some keys also append a step.
            /// </summary>
            private static void ApplyKeyValue(ScenarioAutopilotPlan plan, string key, string value, string baseDirectory)
            {
                if (key == "project" || key == "project_path" || key == "mcat_project")
                {
                    plan.ProjectPath = ResolveRelativePath(value, baseDirectory);
                    return;
                }
                // Setting a watch folder also schedules the "watch_folder" step at the current end
                // of the list, unless that step is already there.
                if (key == "watch_folder" || key == "monitor_folder" || key == "folder")
                {
                    plan.WatchFolder = ResolveRelativePath(value, baseDirectory);
                    plan.AddStep("watch_folder");
                    return;
                }
                if (key == "watch_settle_ms" || key == "file_settle_ms")
                {
                    plan.WatchSettleMs = ParseInt(value, plan.WatchSettleMs, 1000, 300000);
                    return;
                }
                if (key == "watch_retry_count" || key == "read_retry_count")
                {
                    plan.WatchRetryCount = ParseInt(value, plan.WatchRetryCount, 0, DwmwaUseImmersiveDarkMode);
                    return;
                }
                if (key == "trend_distance_threshold" || key == "pca_distance_threshold")
                {
                    plan.TrendDistanceThreshold = ParseDouble(value, plan.TrendDistanceThreshold, 0.1, 100.0);
                    return;
                }
                if (key == "trend_compound_z_threshold" || key == "compound_z_threshold")
                {
                    plan.TrendCompoundZThreshold = ParseDouble(value, plan.TrendCompoundZThreshold, 0.1, 100.0);
                    return;
                }
                if (key == "trend_compound_count" || key == "focused_compound_count")
                {
                    plan.TrendCompoundCount = ParseInt(value, plan.TrendCompoundCount, 2, 500);
                    return;
                }
                if (key == "trend_min_reference_samples" || key == "minimum_reference_samples")
                {
                    plan.TrendMinimumReferenceSamples = ParseInt(value, plan.TrendMinimumReferenceSamples, 2, 1000);
                    return;
                }
                if (key == "repeat" || key == "loop")
                {
                    plan.Repeat = ParseBool(value, plan.Repeat);
                    return;
                }
                if (key == "cycle_delay_ms" || key == "delay_ms")
                {
                    plan.CycleDelayMs = ParseInt(value, plan.CycleDelayMs, 0, 60000);
                    return;
                }
                if (key == "compound_delay_ms")
                {
                    plan.CompoundDelayMs = ParseInt(value, plan.CompoundDelayMs, 0, 60000);
                    return;
                }
                if (key == "zoom_percent")
                {
                    plan.ZoomPercent = ParseInt(value, plan.ZoomPercent, 1, 100);
                    return;
                }
                if (key == "pan_percent")
                {
                    plan.PanPercent = ParseInt(value, plan.PanPercent, 0, 100);
                    return;
                }
                if (key == "animation_speed")
                {
                    plan.AnimationSpeedPercent = ParseInt(value, plan.AnimationSpeedPercent, 10, 500);
                    return;
                }
                if (key == "offset_x")
                {
                    plan.OffsetX = value;
                    return;
                }
                if (key == "offset_y")
                {
                    plan.OffsetY = value;
                    return;
                }
                if (key == "wait_ms")
                {
                    plan.WaitMs = ParseInt(value, plan.WaitMs, 0, 60000);
                    return;
                }
                if (key == "comment_text")
                {
                    plan.CommentText = value ?? "";
                    return;
                }
                // A non-empty style name is stored and adds "switch_style". With an empty name,
                // only the "switch_style" and "switchstyle" keys still add the step, keeping any
                // earlier ChartStyleName; "style" and "chart_style" then do nothing.
                if (key == "style" || key == "chart_style" || key == "switch_style" || key == "switchstyle")
                {
                    string styleName = NormalizeScenarioStyleName(value);
                    if (styleName.Length > 0)
                    {
                        plan.ChartStyleName = styleName;
                        plan.AddStep("switch_style");
                    }
                    else if (key == "switch_style" || key == "switchstyle")
                    {
                        plan.AddStep("switch_style");
                    }
                    return;
                }
                if (key == "step")
                {
                    plan.AddStep(value);
                    return;
                }
                // "steps" replaces the list rather than appending to it. For example, "steps:
                // wait; pan" leaves exactly ["wait", "pan"], apart from anything later lines add.
                if (key == "steps")
                {
                    plan.Steps.Clear();
                    foreach (string step in value.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        plan.AddStep(step);
                    }
                }
            }

            /// <summary>
            /// "for_each_compound" and "end_for_each_compound" mark the per-compound block that
            /// IsStepInsideCompoundLoop checks.
            /// </summary>
            private void AddDefaultSteps()
            {
                AddStep("select_all_samples");
                AddStep("apply_theme");
                AddStep("legend_on");
                AddStep("for_each_compound");
                AddStep("full_range");
                AddStep("ai_pick");
                AddStep("peak_zoom");
                AddStep("offsets");
                AddStep("pan");
                AddStep("wait");
                AddStep("end_for_each_compound");
                AddStep("summary");
                AddStep("watch_folder");
                AddStep("trend_analysis");
            }

            private void AddStep(string step)
            {
                step = NormalizeStep(step);
                string styleName;
                // A step that names a style is stored as the generic "switch_style", and the style
                // name goes into ChartStyleName. A later style step overwrites the name but keeps
                // the first "switch_style" position.
                if (TryGetScenarioStyleStep(step, out styleName))
                {
                    ChartStyleName = styleName;
                    step = "switch_style";
                }
                if (step.Length == 0)
                {
                    return;
                }
                // A duplicate is dropped rather than moved, so repeating a step later in the file
                // does not change its position.
                if (!Steps.Any(s => string.Equals(s, step, StringComparison.OrdinalIgnoreCase)))
                {
                    Steps.Add(step);
                }
            }
        }
    }
}
