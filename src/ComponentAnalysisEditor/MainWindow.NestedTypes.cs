/*
 * Nested helper types for the main window. The scenario autopilot plan gets text helpers: they
 * reduce step names to one canonical spelling, strip trailing comments, parse clamped booleans and
 * numbers, and resolve paths against a base directory. The file also holds a compound snapshot
 * record, a folder fingerprint compared field by field, a progress reporter that runs a delegate,
 * and small result, colour-summary and dialog-row records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        #region Scenario AI Pick / Range Selection Autopilot

        private sealed partial class ScenarioAutopilotPlan
        {
            /// <summary>
            /// Normalizes the key first and then maps known aliases to one canonical step name, so
            /// "Select-All" becomes "select_all" and then "select_all_samples". Smoothed black
            /// spellings map to "style_black". Any unmatched key comes back normalized but
            /// otherwise unchanged.
            /// </summary>
            private static string NormalizeStep(string step)
            {
                string s = NormalizeKey(step);
                if (s == "load" || s == "load_project_file") return "load_project";
                if (s == "select_samples" || s == "select_all") return "select_all_samples";
                if (s == "theme") return "apply_theme";
                if (s == "switchstyle" || s == "style_switch" || s == "switch_chart_style") return "switch_style";
                if (s == "white_style" || s == "paper_style" || s == "style_light" || s == "light_style") return "style_white";
                if (s == "black_style" || s == "style_black") return "style_black";
                if (s == "smooth_black_style" || s == "smoothed_black_style" || s == "style_smooth_black" || s == "style_smoothed_black") return "style_black";
                if (s == "smooth_white_style" || s == "smoothed_white_style" || s == "white_smooth_style" || s == "white_smoothed_style" || s == "style_smooth_white" || s == "style_smoothed_white" || s == "style_white_smooth" || s == "style_white_smoothed") return "style_smooth_white";
                if (s == "dark_style" || s == "gray_style" || s == "grey_style" || s == "style_dark" || s == "style_gray" || s == "style_grey") return "style_dark";
                if (s == "legend") return "legend_on";
                if (s == "compound_loop" || s == "compounds") return "for_each_compound";
                if (s == "end_for_each" || s == "end_loop" || s == "end_compound_loop" || s == "end_for_each_compound") return "end_for_each_compound";
                if (s == "ai" || s == "aipick") return "ai_pick";
                if (s == "zoom") return "peak_zoom";
                if (s == "monitor" || s == "monitor_folder") return "watch_folder";
                if (s == "trend" || s == "pca_trend" || s == "anomaly_analysis") return "trend_analysis";
                return s;
            }

            /// <summary>
            /// The speed percent is clamped to 10..500 and the delay is scaled by 100/speed. At
            /// 200%, 300 ms becomes 150. At 10%, 300 ms becomes 3000. A positive delay never drops
            /// below 1 ms, and zero or negative delays return 0.
            /// </summary>
            public int ScaleAnimationDelay(int millisecondsDelay)
            {
                if (millisecondsDelay <= 0) return 0;
                int speed = Math.Max(10, Math.Min(500, AnimationSpeedPercent));
                return Math.Max(1, (int)Math.Round(millisecondsDelay * 100.0 / speed));
            }

            /// <summary>
            /// Exposes the private alias mapping so the host can compare step names in the same
            /// canonical form the plan uses.
            /// </summary>
            public static string NormalizeStepNameForHost(string step)
            {
                return NormalizeStep(step);
            }

            private static string NormalizeKey(string text)
            {
                // Null becomes empty, and " Peak Zoom " becomes "peak_zoom". Hyphens and spaces
                // both become underscores, so "peak-zoom" matches too.
                return (text ?? "").Trim().ToLowerInvariant().Replace("-", "_").Replace(" ", "_");
            }

            private static string RemoveComment(string line)
            {
                if (line == null) return "";
                // Both '#' and ';' start a comment, and the line is cut at whichever comes first.
                // "zoom ; a # b" keeps "zoom ". Quotes are not considered.
                int hash = line.IndexOf('#');
                int semi = line.IndexOf(';');
                int cut = -1;
                if (hash >= 0) cut = hash;
                if (semi >= 0) cut = cut < 0 ? semi : Math.Min(cut, semi);
                if (cut >= 0) return line.Substring(0, cut);
                return line;
            }

            private static bool ParseBool(string value, bool fallback)
            {
                // Only the eight listed words are recognized, case-insensitively. Empty or
                // unrecognized text returns the fallback.
                string v = (value ?? "").Trim().ToLowerInvariant();
                if (v == "1" || v == "true" || v == "yes" || v == "on") return true;
                if (v == "0" || v == "false" || v == "no" || v == "off") return false;
                return fallback;
            }

            private static int ParseInt(string value, int fallback, int min, int max)
            {
                int v;
                // Parses with the invariant culture, so the result is the same on any locale. When
                // parsing fails, the fallback is returned without clamping.
                if (!int.TryParse((value ?? "").Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out v)) return fallback;
                // A parsed value is clamped, so "900" with max 500 gives 500.
                return Math.Max(min, Math.Min(max, v));
            }

            private static double ParseDouble(string value, double fallback, double min, double max)
            {
                double v;
                // The invariant culture means "1.5" parses on every machine while "1,5" fails and
                // yields the fallback. The fallback itself is not clamped.
                if (!double.TryParse((value ?? "").Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)) return fallback;
                return Math.Max(min, Math.Min(max, v));
            }

            private static string ResolveRelativePath(string path, string baseDirectory)
            {
                // Matching outer quotes are removed first, so a quoted path with spaces resolves
                // like an unquoted one.
                path = StripConfigQuotes(path);
                if (string.IsNullOrWhiteSpace(path)) return "";
                try
                {
                    // Environment variables are expanded before the rooted check, so a variable
                    // that expands to an absolute path is not combined with the base directory.
                    path = Environment.ExpandEnvironmentVariables(path.Trim());
                    if (!Path.IsPathRooted(path))
                    {
                        path = Path.Combine(baseDirectory, path);
                    }
                    return Path.GetFullPath(path);
                }
                catch
                {
                    // On any exception, the path is returned as far as it had been expanded or
                    // combined, rather than an empty string.
                    return path;
                }
            }

            private static string StripConfigQuotes(string value)
            {
                if (value == null) return "";
                value = value.Trim();
                if (value.Length >= 2)
                {
                    // Quotes are removed only when the same quote character opens and closes the
                    // value. A lone quote or mismatched pair is kept as is.
                    if ((value[0] == '"' && value[value.Length - 1] == '"') ||
                        (value[0] == '\'' && value[value.Length - 1] == '\''))
                    {
                        return value.Substring(1, value.Length - 2).Trim();
                    }
                }
                return value;
            }
        }

        /// <summary>
        /// Plain property bag that pairs a CompoundData with an area list and peak timing,
        /// integral, baseline and threshold values. It has no logic of its own.
        /// </summary>
        private sealed class ScenarioCompoundSnapshot
        {
            public CompoundData Data { get; set; }
            public bool PeakJudgementTouched { get; set; }
            public List<AreaData> Areas { get; set; }
            public double TimeFrom { get; set; }
            public double TimeMiddle { get; set; }
            public double TimeTo { get; set; }
            public double Integral { get; set; }
            public double RT { get; set; }
            public double Maxvalue { get; set; }
            public double RT_From { get; set; }
            public double RT_To { get; set; }
            public double RT_From_y { get; set; }
            public double RT_To_y { get; set; }
            public double Peak_Width { get; set; }
            public double Baseline { get; set; }
            public string Ja { get; set; }
            public string Area_value { get; set; }
            public string Intensity_threshold { get; set; }
        }
        #endregion

        /// <summary>
        /// Fingerprint of a path made of total size, newest write time in ticks and file count.
        /// </summary>
        private sealed class AutoPilotPathState
        {
            public long TotalLength { get; set; }
            public long LatestWriteTicks { get; set; }
            public int FileCount { get; set; }

            public bool Matches(AutoPilotPathState other)
            {
                // A null state never matches. Otherwise all three fields must be equal.
                return other != null && TotalLength == other.TotalLength && LatestWriteTicks == other.LatestWriteTicks && FileCount == other.FileCount;
            }
        }

        /// <summary>
        /// Adapts a delegate to IProgress&lt;T&gt;. Unlike Progress&lt;T&gt;, it does not post
        /// through a captured synchronization context. Report runs the callback immediately on the
        /// reporting thread, so UI work inside the callback must marshal itself. A null callback
        /// makes Report a no-op.
        /// </summary>
        private sealed class DelegateProgress<T> : IProgress<T>
        {
            private readonly Action<T> callback;

            public DelegateProgress(Action<T> callback)
            {
                this.callback = callback;
            }

            public void Report(T value)
            {
                callback?.Invoke(value);
            }
        }

        /// <summary>
        /// Holds only the counts of samples added and overwritten by a merge.
        /// </summary>
        private sealed class ProjectSampleMergeResult
        {
            public int AddedCount { get; set; }
            public int OverwrittenCount { get; set; }
        }

        private sealed class CopilotJaSummary
        {
            public int Green { get; set; }
            public int Yellow { get; set; }
            public int Red { get; set; }
            public int Gray { get; set; }
            public int Black { get; set; }
            public bool HasAny
            {
                // True when the five colour counts add up to more than zero.
                get { return Green + Yellow + Red + Gray + Black > 0; }
            }
        }

        /// <summary>
        /// Row for the open-data dialog. Kind and Modified are display strings, not typed values.
        /// </summary>
        private sealed class OpenDataDialogItem
        {
            public string Name { get; set; }
            public string FullPath { get; set; }
            public bool IsDirectory { get; set; }
            public string Kind { get; set; }
            public string Modified { get; set; }
        }
    }


}
