/*
 * Presents compounds as rows of a WPF ListView, groups the rows into transition groups named from
 * each compound's comment, and keeps the rows, the selection, the chart range and the per-sample
 * judgement marks in step with the loaded samples. Rows are CompoundViewData objects in the
 * observable Data collection; UpdateCompoundListParam copies formatted values from CompoundData
 * into them, and a selection change resolves the chosen rows in every selected sample before
 * UIManager redraws the single chart. Judgement results are cached per sample in
 * SampleJudgementCache, so a full refresh re-evaluates only groups whose inputs changed.
 * TryRefreshChangedTransitionJudgements narrows this further to the groups touched by given
 * transitions, falling back to a full refresh when its snapshot of the displayed state no longer
 * matches.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace ComponentAnalysisEditor
{
    //----------------------------------------------------------------------------
    // ListViewに表示するデータを扱うクラスの定義
    class WpfCompoundView : ICompoundView
    {
        /// <summary>
        /// Set while this class changes ListView.SelectedItems in bulk, so that
        /// ListView_SelectionChanged does not redraw the chart once for every item added or
        /// removed; every place that sets it clears it again in a finally block and then triggers
        /// at most one refresh itself.
        /// </summary>
        private bool suppressSelectionChanged;
        /// <summary>
        /// Row selections captured by SaveTmpSelected and consumed by ApplyTempSelected, which
        /// resets this to null; null means no selection is waiting to be restored.
        /// </summary>
        private List<CompoundIdentityMap.Selection> savedCompoundSelections;
        /// <summary>
        /// These fields record what the last full judgement refresh displayed: the loaded samples
        /// in order, their names, the selected samples, the group dictionary, the height mode and
        /// the area limit. TryRefreshChangedTransitionJudgements compares the current state with
        /// them and asks for a full refresh on any difference; ClearTransitionJudgementCache nulls
        /// them, which forces that fallback.
        /// </summary>
        private Sample[] displayedJudgementSamples;
        private Sample[] displayedJudgementSelection;
        private string[] displayedJudgementSampleNames;
        private Dictionary<string, TransitionGroup> displayedJudgementGroups;
        private bool displayedJudgementHeightMode;
        private int displayedJudgementMaxAreas;

        private ListView ListView { get; set; }
        public ObservableCollection<CompoundViewData> Data { get; }
        /// <summary>
        /// Current groups keyed by group name with ordinal comparison. Every row's TransitionGroup
        /// is one of these values, and a group's Members list holds its rows in the order they were
        /// added to Data.
        /// </summary>
        private readonly Dictionary<string, TransitionGroup> transitionGroups =
            new Dictionary<string, TransitionGroup>(StringComparer.Ordinal);
        /// <summary>
        /// Names of groups that were expanded when the groups were last discarded, so that a group
        /// recreated under the same name after a clear or a regroup opens in the same state; a name
        /// is removed again when its group was seen collapsed.
        /// </summary>
        private readonly HashSet<string> expandedTransitionGroups =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by Sample reference rather than by Sample equality, so two samples that compare
        /// equal still keep separate caches. Entries for samples that are no longer loaded are
        /// dropped at the start of each full refresh.
        /// </summary>
        private readonly Dictionary<Sample, SampleJudgementCache> sampleJudgementCache =
            new Dictionary<Sample, SampleJudgementCache>(JudgementReferenceComparer<Sample>.Instance);

        /// <summary>
        /// Order matters: Data must exist before it becomes the DataContext and before
        /// InitializeTransitionGroups adds grouping to the default collection view of Data.
        /// </summary>
        public WpfCompoundView(ListView listView)
        {
            this.ListView = listView;
            Initialize();
            Data = new ObservableCollection<CompoundViewData>();
            ListView.DataContext = Data;
            InitializeTransitionGroups();
        }

        /// <summary>
        /// Hooks the selection handler and shows the name of the first selected sample in TextBox1
        /// when a selection exists.
        /// </summary>
        private void Initialize()
        {
            ListView.SelectionChanged += ListView_SelectionChanged;
            if (UIManager.Instance.CurrentSelectedSamples != null)
            {
                UIManager.Instance.TextBox1.Text = UIManager.Instance.CurrentSelectedSamples[0].Name;
            }
        }

        /// <summary>
        /// Each new row is also appended to its transition group, and the group is created the
        /// first time its name occurs.
        /// </summary>
        public void AddCompoundToList(Compound compound)
        {
            Data.Add(CreateTransitionRow(compound));
        }

        public void AddRangeCompoundToList(Compound[] compounds)
        {
            foreach (var c in compounds)
            {
                Data.Add(CreateTransitionRow(c));
            }
        }

        public void RemoveCompoundFromList(int index) { Data.RemoveAt(index); }

        /// <summary>
        /// Expansion states are recorded before the groups are dropped, so rows added later to
        /// groups with the same names reopen expanded. Clearing the judgement cache also nulls the
        /// displayed-state snapshot, so the next changed-only refresh falls back to a full one.
        /// </summary>
        public void ClearCompoundList()
        {
            RememberExpandedTransitionGroups();
            Data.Clear();
            transitionGroups.Clear();
            ClearTransitionJudgementCache();
        }

        /// <summary>
        /// Null input counts as an empty list. Rows are kept only when the count matches and every
        /// position has the same Id and ordinally equal Name; for example existing rows
        /// (1,"A"),(2,"B") survive incoming (1,"A"),(2,"B"), while incoming (2,"B"),(1,"A") clears
        /// the list and rebuilds every row and group.
        /// </summary>
        public void ReplaceCompoundList(Compound[] compounds)
        {
            compounds = compounds ?? Array.Empty<Compound>();
            // Transition IDs are row positions. Reuse the rows when the ordered
            // compound identities match; replacing rows would also replace the
            // model/container association before a chart refresh can finish.
            if (!(Data.Count == compounds.Length &&
                  Data.Select((row, i) => row.Compound.Id == compounds[i].Id &&
                                       string.Equals(row.Compound.Name, compounds[i].Name, StringComparison.Ordinal)).All(same => same)))
            {
                ClearCompoundList();
                AddRangeCompoundToList(compounds);
            }

            // The compounds are the exact loaded model objects. Rebind their rows
            // to that ownership before chart selection reads through CompoundViewData.
            var owner = UIManager.Instance.CurrentSelectedSamples?.FirstOrDefault();
            // Rebinding needs the first selected sample's Data to have exactly as many entries as
            // compounds, and a row is bound only where that entry refers to the very same Compound
            // object; other rows keep the model they had.
            if (owner?.Data != null && owner.Data.Count == compounds.Length)
            {
                for (int index = 0; index < compounds.Length; index++)
                {
                    if (ReferenceEquals(owner.Data[index]?.Compound, compounds[index]))
                    {
                        Data[index].BindSourceModel(owner.Data[index]);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the current culture, as do the double.Parse calls in ListView_SelectionChanged, so
        /// a text that passes this check also parses there.
        /// </summary>
        private bool IsNumeric(string text)
        {
            double result;
            return double.TryParse(text, out result);
        }

        /// <summary>
        /// Also called directly by SelectTransitionGroup with null event arguments; null passes the
        /// source check and goes on to the redraw.
        /// </summary>
        private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes raised by nested controls are not a compound-selection change.
            if (e != null && e.OriginalSource != ListView)
            {
                return;
            }

            if (suppressSelectionChanged)
            {
                return;
            }

            // The chart is refreshed and zoomed to fit first, so the ranges typed into the three
            // text boxes below override the fitted range rather than being replaced by it.
            UpdateViews();

            UIManager.Instance.ChartSingle.ViewXY.ZoomToFit();

            // 範囲、YMAXの指定
            string sx1 = UIManager.Instance.show_range1.Text;
            string sx2 = UIManager.Instance.show_range2.Text;
            string sy = UIManager.Instance.show_range3.Text;
            // The X range is applied only when both texts parse and the upper bound exceeds the
            // lower; for "5" and "2" the fitted range stays. A positive Y text fixes the Y axis to
            // 0..Y with automatic Y fitting turned off, while zero, a negative number or
            // non-numeric text turns automatic fitting back on.
            if (IsNumeric(sx1) && IsNumeric(sx2))
            {
                double x1 = double.Parse(sx1);
                double x2 = double.Parse(sx2);
                if (x2 > x1)
                {
                    UIManager.Instance.ChartSingle.ViewXY.XAxes[0].Minimum = x1;
                    UIManager.Instance.ChartSingle.ViewXY.XAxes[0].Maximum = x2;
                }
            }
            if (IsNumeric(sy))
            {
                double y = double.Parse(sy);
                if (y > 0)
                {
                    UIManager.Instance.ChartSingle.ViewXY.ZoomPanOptions.AutoYFit.Enabled = false;
                    UIManager.Instance.ChartSingle.ViewXY.YAxes[0].SetRange(0, y);
                }
                else
                {
                    UIManager.Instance.ChartSingle.ViewXY.ZoomPanOptions.AutoYFit.Enabled = true;
                }
            }
            else
            {
                UIManager.Instance.ChartSingle.ViewXY.ZoomPanOptions.AutoYFit.Enabled = true;
            }
        }

        /// <summary>
        /// Expects data to line up by index with Data, entry i describing row i, and to hold at
        /// least Data.Count entries. Values of the currently sorted columns are compared before and
        /// after each row is updated, so the list is re-sorted only when a sort key really changed.
        /// </summary>
        public void UpdateCompoundListParam(List<CompoundData> data)
        {
            // Sort descriptions name CompoundViewData properties; names with no matching public
            // property are dropped, so they take no part in the change detection.
            var sortedProperties = ListView.Items.SortDescriptions
                .Select(sort => typeof(CompoundViewData).GetProperty(sort.PropertyName))
                .Where(property => property != null)
                .ToArray();
            bool miscompareFlag = false;
            for (int i = 0; i < Data.Count; i++)
            {
                // 水平分析やMPを開いた後にも、Transition表示は選択Sampleの正本Dataへ戻す。
                Data[i].BindSourceModel(data[i]);
                // Values of the sorted properties are read here, before the formatted fields below
                // are reassigned, to compare with the values read after them.
                var oldRowParameters = sortedProperties
                    .Select(property => property.GetValue(Data[i]))
                    .ToArray();
                // Multi-area values are joined into one text per column, capped to the configured
                // maximum area count by GetDisplayAreas.
                var areas = GetDisplayAreas(data[i]);
                Data[i].From = FormatAreaValues(areas, a => a.TimeFrom, "start");
                Data[i].To = FormatAreaValues(areas, a => a.TimeTo, "end");
                Data[i].Integral = FormatAreaValues(areas, a => a.Integral, "area", true);
                Data[i].AreaCount = areas.Count;
                Data[i].RT = FormatAreaValues(areas, a => a.RT, "rt");
                Data[i].Height = FormatAreaValues(areas, a => a.Maxvalue, "height", true);
                Data[i].Peak_Start = FormatAreaValues(areas, a => a.RT_From, "peak_start");
                Data[i].Peak_End = FormatAreaValues(areas, a => a.RT_To, "peak_end");
                Data[i].Peak_Width = FormatAreaValues(areas, a => a.Peak_Width, "peak_width");
                Data[i].Baseline = FormatAreaValues(areas, a => a.Baseline, "baseline");
                Data[i].Alignment = AppConfig.FormatDisplayNumber(data[i].Alignment, "rt_shift");
                Data[i].Comment = data[i].Comment;
                Data[i].SetComment2FromModel(data[i].Comment2);
                Data[i].SetStatusFromModel(data[i].Status);
                Data[i].Ja = FormatAreaStrings(areas, a => a.Ja);
                // The row's overall judgement is the worst state among its displayed areas,
                // falling back to the model's own Ja value.
                Data[i].JaState = GetWorstJaState(areas, data[i].Ja);
                // Q1 is often an MRM transition such as 123.4/56.7. Format the
                // leading mass without changing the underlying data, and keep
                // sorting numeric even for invalid text.
                Data[i].Q1 = AppConfig.FormatDisplayNumericText(data[i].Q1, "q1");
                // For example "123.4/56.7" gives sort group 0 with value 123.4, while "n/a" gives
                // group 1 with value 0, placing it after every parsed value when the group is
                // sorted ascending first.
                double q1Value;
                if (TryReadFirstDouble(data[i].Q1, out q1Value)) {
                    Data[i].Q1SortGroup = 0;
                    Data[i].Q1SortValue = q1Value;
                } else {
                    Data[i].Q1SortGroup = 1;
                    Data[i].Q1SortValue = 0;
                }
                Data[i].Q2 = AppConfig.FormatDisplayNumericText(data[i].Q2, "ce");
                Data[i].Q3 = AppConfig.FormatDisplayNumericText(data[i].Q3, "q3");
                Data[i].Chromato_color = data[i].Chromato_color;
                Data[i].Chromato_line = data[i].Chromato_line;
                Data[i].Smoothing = data[i].Smoothing;
                Data[i].ISTD = data[i].ISTD;
                Data[i].Samplename = data[i].Samplename;
                Data[i].Area_value = FormatAreaStrings(areas, a => a.Area_value);
                Data[i].Intensity_threshold = FormatAreaStrings(areas, a => a.Intensity_threshold, "intensity_threshold");
                Data[i].Y_Alignment = data[i].Y_Alignment;
                Data[i].Calib = data[i].Calib;
                Data[i].IsChecked = data[i].IsChecked;
                Data[i].SetTransitionModel(data[i]);
                // Equals(object, object) compares boxed numbers by value, so an unchanged int or
                // double does not count as a change; any single difference in any row sets the
                // flag.
                for (int sortIndex = 0; sortIndex < sortedProperties.Length; sortIndex++)
                {
                    object newValue = sortedProperties[sortIndex].GetValue(Data[i]);
                    if (!Equals(oldRowParameters[sortIndex], newValue))
                    {
                        miscompareFlag = true;
                    }
                }
                // An empty property name tells bindings that every property may have changed; this
                // is needed because most setters above are auto-properties that raise nothing
                // themselves.
                Data[i].NotifyModelValuesChanged();
            }

            // When regrouping happened it has already refreshed the items and restored the scroll
            // position, so the refresh below would be redundant.
            bool regrouped = RegroupTransitionRowsIfNeeded();
            RefreshTransitionAlerts();

            // 変更があった場合は、描画更新
            if (miscompareFlag && !regrouped)
            {
                // Rebuilding the view releases row containers and can reset the
                // grouped horizontal scroll position. Restore both axes after the
                // new containers have been measured.
                RefreshItemsPreservingScroll();
            }
        }

        /// <summary>
        /// Clearing and re-adding the same sort descriptions inside DeferRefresh makes the view
        /// re-sort once when the deferral ends. The first UpdateLayout measures the regenerated
        /// containers so the saved offsets fall within the new extent; the second applies the
        /// scroll. Without a ScrollViewer the re-sort still happens.
        /// </summary>
        private void RefreshItemsPreservingScroll()
        {
            var scrollViewer = FindCompoundScrollViewer(ListView);
            double verticalOffset = scrollViewer?.VerticalOffset ?? 0;
            double horizontalOffset = scrollViewer?.HorizontalOffset ?? 0;
            var sortDescriptions = ListView.Items.SortDescriptions.ToArray();

            using (ListView.Items.DeferRefresh())
            {
                ListView.Items.SortDescriptions.Clear();
                foreach (var sort in sortDescriptions)
                {
                    ListView.Items.SortDescriptions.Add(sort);
                }
            }

            if (scrollViewer == null)
            {
                return;
            }

            ListView.UpdateLayout();
            scrollViewer.ScrollToHorizontalOffset(horizontalOffset);
            scrollViewer.ScrollToVerticalOffset(verticalOffset);
            ListView.UpdateLayout();
        }

        /// <summary>
        /// Depth-first search of the visual tree that returns the first ScrollViewer found, which
        /// may be the element passed in itself; it returns null when none exists, for example
        /// before the template is applied.
        /// </summary>
        private static ScrollViewer FindCompoundScrollViewer(DependencyObject parent)
        {
            var scrollViewer = parent as ScrollViewer;
            if (scrollViewer != null)
            {
                return scrollViewer;
            }

            int childCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childCount; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                var result = FindCompoundScrollViewer(child);
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }

        /// <summary>
        /// With stored areas, returns the list itself or a copy of its first entries when it
        /// exceeds the configured maximum; with five areas and a maximum of three, the first three
        /// are shown. Without areas, one area is built from the top-level fields when TimeTo is
        /// after TimeFrom, otherwise the list is empty. The result may be the model's own list, so
        /// callers only read it.
        /// </summary>
        private static List<AreaData> GetDisplayAreas(CompoundData data)
        {
            var infos = new List<AreaData>();
            if (data.Areas != null && data.Areas.Count > 0)
            {
                int maxAreaCount = CompoundData.GetConfiguredMaxAreaCount();
                return data.Areas.Count > maxAreaCount
                    ? data.Areas.GetRange(0, maxAreaCount)
                    : data.Areas;
            }

            if (data.TimeTo > data.TimeFrom)
            {
                infos.Add(new AreaData
                {
                    TimeFrom = data.TimeFrom,
                    TimeTo = data.TimeTo,
                    Integral = data.Integral,
                    RT = data.RT,
                    Maxvalue = data.Maxvalue,
                    RT_From = data.RT_From,
                    RT_To = data.RT_To,
                    RT_From_y = data.RT_From_y,
                    RT_To_y = data.RT_To_y,
                    Peak_Width = data.Peak_Width,
                    Baseline = data.Baseline,
                    Ja = data.Ja,
                    Area_value = data.Area_value,
                    Intensity_threshold = data.Intensity_threshold
                });
            }
            return infos;
        }

        // The native maximum of one leaves the display unchanged. Any raised
        // maximum, including two, labels every value by area position.
        private static bool ShouldPrefixAreaIndex()
        {
            return CompoundData.GetConfiguredMaxAreaCount() > 1;
        }

        /// <summary>
        /// Each value goes through AppConfig.FormatDisplayNumber under the given decimal key. When
        /// the maximum area count is above one, every value gets its 1-based position, so two areas
        /// give "1:x; 2:y"; with a maximum of one the single value appears bare. Null or empty
        /// input gives "".
        /// </summary>
        private static string FormatAreaValues(List<AreaData> areas, Func<AreaData, double> selector, string decimalFieldKey, bool useThousandsSeparator = false)
        {
            if (areas == null || areas.Count == 0)
            {
                return "";
            }

            var values = new List<string>();
            bool prefixIndex = ShouldPrefixAreaIndex();
            for (int i = 0; i < areas.Count; i++)
            {
                string value = AppConfig.FormatDisplayNumber(selector(areas[i]), decimalFieldKey, useThousandsSeparator);
                values.Add(prefixIndex ? (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + value : value);
            }
            return string.Join("; ", values);
        }

        /// <summary>
        /// Same joining and position prefixes as FormatAreaValues, but for text fields; null texts
        /// become empty, and numeric formatting is applied only when a decimal key is given.
        /// </summary>
        private static string FormatAreaStrings(List<AreaData> areas, Func<AreaData, string> selector, string decimalFieldKey = null)
        {
            if (areas == null || areas.Count == 0)
            {
                return "";
            }

            var values = new List<string>();
            bool prefixIndex = ShouldPrefixAreaIndex();
            for (int i = 0; i < areas.Count; i++)
            {
                string value = selector(areas[i]) ?? "";
                if (!string.IsNullOrEmpty(decimalFieldKey))
                {
                    value = AppConfig.FormatDisplayNumericText(value, decimalFieldKey);
                }
                values.Add(prefixIndex ? (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + value : value);
            }
            return string.Join("; ", values);
        }

        // Q1 may be an m/z value, an MRM transition, or arrive as arbitrary
        // text. Extract its leading numeric value for sorting without coercing
        // the displayed/stored value.
        private static bool TryReadFirstDouble(string text, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text)) { return false; }
            var s = text.Trim();
            for (int i = 0; i < s.Length; i++) {
                char c = s[i];
                if (!(char.IsDigit(c) || c == '-' || c == '+' || c == '.')) { continue; }
                if (i > 0 && char.IsLetter(s[i - 1])) { continue; }
                int end = i + 1;
                while (end < s.Length) {
                    char e = s[end];
                    if (!(char.IsDigit(e) || e == '-' || e == '+' || e == '.' ||
                          e == 'e' || e == 'E')) { break; }
                    end++;
                }
                if (double.TryParse(s.Substring(i, end - i).Replace(',', '.'),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out value)) {
                    return true;
                }
                i = end - 1;
            }
            return false;
        }

        /// <summary>
        /// Precedence: any "1" returns at once; otherwise "2" beats "3", which beats "4". Without
        /// any of these, all-"5" areas give "5" and a "5" mixed with other values gives "0". No
        /// areas, or only values outside "1"–"5", give the fallback. For example "3","2" yields "2"
        /// and "5","" yields "0".
        /// </summary>
        private static string GetWorstJaState(List<AreaData> areas, string fallback)
        {
            bool hasYellow = false;
            bool hasGreen = false;
            bool hasGray = false;
            if (areas != null)
            {
                foreach (var area in areas)
                {
                    if (area.Ja == "1") return "1";
                    if (area.Ja == "2") hasYellow = true;
                    else if (area.Ja == "3") hasGreen = true;
                    else if (area.Ja == "4") hasGray = true;
                }
            }
            if (hasYellow) return "2";
            if (hasGreen) return "3";
            if (hasGray) return "4";
            if (areas != null && areas.Count > 0)
            {
                if (areas.All(area => area.Ja == "5")) return "5";
                if (areas.Any(area => area.Ja == "5")) return "0";
            }
            return fallback;
        }

        /// <summary>
        /// Selected rows are captured as identities relative to the first selected sample's Data
        /// and then resolved in every selected sample, so two selected samples and two selected
        /// rows yield up to four CompoundData. Identities that resolve to nothing are dropped,
        /// duplicates are skipped, and an empty result sets CurrentSelectedCompounds to null before
        /// the chart is redrawn.
        /// </summary>
        private void UpdateViews()
        {
            RefreshTransitionGroupSelection();
            var samples = UIManager.Instance.CurrentSelectedSamples ?? new List<Sample>();
            var identity = new CompoundIdentityMap(samples.FirstOrDefault()?.Data);
            var selections = ListView.SelectedItems.Cast<CompoundViewData>()
                .Select(row => identity.Capture(row.TransitionModel))
                .Where(selection => selection != null)
                .ToArray();

            // The Transition key is a row position. Resolve replacement CompoundData
            // objects through the loaded Sample identity itself.
            List<CompoundData> l_selectedCompounds = new List<CompoundData>();
            var seenCompounds = new HashSet<CompoundData>();
            foreach (var sample in samples)
            {
                var sampleIdentity = new CompoundIdentityMap(sample?.Data);
                foreach (var selection in selections)
                {
                    var data = sampleIdentity.Resolve(selection);
                    if (data != null && seenCompounds.Add(data))
                    {
                        l_selectedCompounds.Add(data);
                    }
                }
            }

            UIManager.Instance.CurrentSelectedCompounds = l_selectedCompounds.Count > 0 ? l_selectedCompounds : null;
            UIManager.Instance.CurrentDisplayedCompound = l_selectedCompounds.FirstOrDefault();
            UIManager.Instance.UpdateChartSingle();
            if (UIManager.Instance.CurrentSelectedSamples != null && UIManager.Instance.CurrentSelectedSamples.Count > 0)
            {
                UIManager.Instance.TextBox1.Text = UIManager.Instance.CurrentSelectedSamples[0].Name;
            }
            RefreshTransitionAlerts();
        }

        // 選択を一時退避する
        public void SaveTmpSelected()
        {
            // Besides the identities, the Index values of the selected rows are stored in
            // UIManager.SelectedCompoundIndicesTemp, replacing any earlier list.
            var identity = new CompoundIdentityMap(UIManager.Instance.CurrentSelectedSamples?.FirstOrDefault()?.Data);
            savedCompoundSelections = ListView.SelectedItems.Cast<CompoundViewData>()
                .Select(row => identity.Capture(row.TransitionModel))
                .Where(selection => selection != null)
                .ToList();
            UIManager.Instance.SelectedCompoundIndicesTemp = new List<int>();
            foreach (var i in ListView.SelectedItems)
            {
                UIManager.Instance.SelectedCompoundIndicesTemp.Add(((CompoundViewData)i).Index);
            }
        }

        // 一時退避した選択を適用する
        public void ApplyTempSelected()
        {
            // Each saved identity is resolved in the first selected sample and matched to the row
            // whose TransitionModel is that exact object. Selected rows not in the result are
            // removed and missing ones added, with the handler suppressed; the temporary state is
            // then cleared and UpdateViews runs once. When nothing was saved, the selection is
            // left as it is but UpdateViews still runs.
            suppressSelectionChanged = true;
            try
            {
                if (savedCompoundSelections != null)
                {
                    var identity = new CompoundIdentityMap(UIManager.Instance.CurrentSelectedSamples?.FirstOrDefault()?.Data);
                    var ownersToSelect = new List<CompoundViewData>();
                    foreach (var selection in savedCompoundSelections)
                    {
                        var model = identity.Resolve(selection);
                        var view = model == null ? null : Data.FirstOrDefault(row => ReferenceEquals(row.TransitionModel, model));
                        if (view != null && !ownersToSelect.Contains(view))
                        {
                            ownersToSelect.Add(view);
                        }
                    }
                    foreach (CompoundViewData transition in ListView.SelectedItems.Cast<CompoundViewData>().ToArray())
                    {
                        if (!ownersToSelect.Contains(transition))
                        {
                            ListView.SelectedItems.Remove(transition);
                        }
                    }
                    foreach (var transition in ownersToSelect)
                    {
                        if (!ListView.SelectedItems.Contains(transition))
                        {
                            ListView.SelectedItems.Add(transition);
                        }
                    }
                }
            }
            finally
            {
                suppressSelectionChanged = false;
            }
            UIManager.Instance.SelectedCompoundIndicesTemp = null;
            savedCompoundSelections = null;
            UpdateViews();
        }

        /// <summary>
        /// True when grouping is removed and every transition is listed flat;
        /// GetAdjacentTransitionGroup and GetTransitionGroupHeader return null in this mode, and
        /// rows show Id instead of their transition label.
        /// </summary>
        public bool IsShowingAllTransitions { get; private set; }

        private void InitializeTransitionGroups()
        {
            // The group key is the row's TransitionGroup object itself, so rows sharing a
            // TransitionGroup instance fall into one view group; TransitionGroup.ToString supplies
            // its name.
            CollectionViewSource.GetDefaultView(Data).GroupDescriptions.Add(new PropertyGroupDescription("TransitionGroup"));
        }

        // Switches between the grouped view and a flat list of all transitions,
        // keeping the selection and the scroll position.
        public void SetShowAllTransitions(bool showAllTransitions)
        {
            // Calling with the current mode does nothing. Expansion states are recorded only when
            // leaving the grouped view, because the flat view has no group headers to change them.
            if (IsShowingAllTransitions == showAllTransitions)
            {
                return;
            }
            if (showAllTransitions)
            {
                RememberExpandedTransitionGroups();
            }

            var view = CollectionViewSource.GetDefaultView(Data);
            var scrollViewer = FindCompoundScrollViewer(ListView);
            double verticalOffset = scrollViewer?.VerticalOffset ?? 0;
            double horizontalOffset = scrollViewer?.HorizontalOffset ?? 0;
            // Changing the group descriptions can drop the selection, so selected items are saved
            // and re-added afterwards, but only those still present in the items.
            var selectedItems = ListView.SelectedItems.Cast<object>().ToArray();
            suppressSelectionChanged = true;
            try
            {
                using (view.DeferRefresh())
                {
                    view.GroupDescriptions.Clear();
                    if (!showAllTransitions)
                    {
                        view.GroupDescriptions.Add(new PropertyGroupDescription("TransitionGroup"));
                    }
                }
                ListView.SelectedItems.Clear();
                foreach (var item in selectedItems)
                {
                    if (ListView.Items.Contains(item))
                    {
                        ListView.SelectedItems.Add(item);
                    }
                }
                IsShowingAllTransitions = showAllTransitions;
                // Every row's CompoundDisplayLabel depends on IsShowingAllTransitions, so the mode
                // is set before the rows are notified.
                foreach (var row in Data)
                {
                    row.NotifyDisplayModeChanged();
                }
            }
            finally
            {
                suppressSelectionChanged = false;
            }

            ListView.UpdateLayout();
            if (scrollViewer != null)
            {
                scrollViewer.ScrollToHorizontalOffset(horizontalOffset);
                scrollViewer.ScrollToVerticalOffset(verticalOffset);
                ListView.UpdateLayout();
            }
            RefreshTransitionGroupSelection();
        }

        private CompoundViewData CreateTransitionRow(Compound compound)
        {
            // Initial grouping uses the name derived from the compound name, or "Compound <Id>"
            // when that is empty; RegroupTransitionRowsIfNeeded later moves rows to the name
            // derived from their model's comment.
            string groupName = TransitionSettings.GroupName(compound.Name);
            if (string.IsNullOrEmpty(groupName))
            {
                groupName = "Compound " + compound.Id.ToString();
            }
            TransitionGroup group;
            if (!transitionGroups.TryGetValue(groupName, out group))
            {
                group = new TransitionGroup { Name = groupName, IsExpanded = expandedTransitionGroups.Contains(groupName) };
                transitionGroups.Add(groupName, group);
            }
            var row = new CompoundViewData(compound) { TransitionOwner = this, TransitionGroup = group };
            group.Members.Add(row);
            // CountText is computed from Members, so its binding must be told that the count
            // changed.
            group.Notify("CountText");
            return row;
        }

        private void RememberExpandedTransitionGroups()
        {
            foreach (var group in transitionGroups.Values)
            {
                if (group.IsExpanded)
                {
                    expandedTransitionGroups.Add(group.Name);
                }
                else
                {
                    expandedTransitionGroups.Remove(group.Name);
                }
            }
        }

        /// <summary>
        /// Walks the groups in current view order, skipping empty ones, and only the sign of
        /// direction counts: -3 moves to the previous group. It returns null for a null group, zero
        /// direction, the flat view, a group not in view, or a step past either end.
        /// </summary>
        public TransitionGroup GetAdjacentTransitionGroup(TransitionGroup current, int direction)
        {
            if (current == null || direction == 0 || IsShowingAllTransitions || ListView.Items.Groups == null)
            {
                return null;
            }
            var groups = ListView.Items.Groups.OfType<CollectionViewGroup>()
                .Where(group => group.Items.Count > 0)
                .Select(group => group.Name as TransitionGroup)
                .Where(group => group != null)
                .ToList();
            int index = groups.FindIndex(group => ReferenceEquals(group, current));
            if (index < 0)
            {
                return null;
            }
            int next = index + Math.Sign(direction);
            if (next < 0 || next >= groups.Count)
            {
                return null;
            }
            return groups[next];
        }

        /// <summary>
        /// Finds the element named "CompoundGroupHeader" in the group's GroupItem template. Under
        /// virtualization the container may not exist yet, so the first member is scrolled into
        /// view to generate it; the horizontal offset is restored afterwards even if that fails. It
        /// returns null when grouping is off, the group is empty, or no container appears.
        /// </summary>
        public FrameworkElement GetTransitionGroupHeader(TransitionGroup group)
        {
            if (group == null || IsShowingAllTransitions || ListView.Items.Groups == null)
            {
                return null;
            }
            var viewGroup = ListView.Items.Groups.OfType<CollectionViewGroup>()
                .FirstOrDefault(candidate => ReferenceEquals(candidate.Name, group));
            if (viewGroup == null || viewGroup.Items.Count == 0)
            {
                return null;
            }

            var container = ListView.ItemContainerGenerator.ContainerFromItem(viewGroup) as GroupItem;
            if (container == null)
            {
                // Bring the group into view so that its container is generated,
                // without moving the horizontal scroll position.
                var scrollViewer = FindCompoundScrollViewer(ListView);
                double horizontalOffset = scrollViewer?.HorizontalOffset ?? 0;
                try
                {
                    ListView.ScrollIntoView(viewGroup.Items[0]);
                    ListView.UpdateLayout();
                    container = ListView.ItemContainerGenerator.ContainerFromItem(viewGroup) as GroupItem;
                }
                finally
                {
                    if (scrollViewer != null && scrollViewer.HorizontalOffset != horizontalOffset)
                    {
                        scrollViewer.ScrollToHorizontalOffset(horizontalOffset);
                        ListView.UpdateLayout();
                    }
                }
            }
            if (container == null)
            {
                return null;
            }
            container.ApplyTemplate();
            return container.Template?.FindName("CompoundGroupHeader", container) as FrameworkElement;
        }

        /// <summary>
        /// Without additive the selection becomes exactly the group's rows. With additive, a group
        /// whose rows are all selected is deselected, and otherwise its missing rows are added:
        /// clicking a fully selected group twice with additive toggles it off. The handler runs
        /// once afterwards instead of once per row.
        /// </summary>
        public void SelectTransitionGroup(TransitionGroup group, bool additive)
        {
            if (group == null)
            {
                return;
            }
            suppressSelectionChanged = true;
            try
            {
                bool deselect = additive && group.Members.All(row => ListView.SelectedItems.Contains(row));
                if (!additive)
                {
                    ListView.SelectedItems.Clear();
                }
                foreach (var row in group.Members)
                {
                    if (deselect)
                    {
                        ListView.SelectedItems.Remove(row);
                    }
                    else if (!ListView.SelectedItems.Contains(row))
                    {
                        ListView.SelectedItems.Add(row);
                    }
                }
            }
            finally
            {
                suppressSelectionChanged = false;
            }
            ListView_SelectionChanged(ListView, null);
        }

        /// <summary>
        /// A group counts as selected when at least one of its rows is selected, so partially
        /// selected groups are marked too.
        /// </summary>
        private void RefreshTransitionGroupSelection()
        {
            foreach (var group in transitionGroups.Values)
            {
                group.IsSelected = group.Members.Any(row => ListView.SelectedItems.Contains(row));
            }
        }

        // Rewrites the comment of the matching transition in every loaded sample.
        private void ApplyTransitionSetting(CompoundViewData row, Func<CompoundData, string> makeComment)
        {
            if (row.TransitionModel == null)
            {
                return;
            }
            // The row's identity is captured in the first selected sample and resolved in every
            // loaded sample, not only the selected ones. When no resolved transition gets a
            // different comment, nothing is written or refreshed.
            var identity = new CompoundIdentityMap(UIManager.Instance.CurrentSelectedSamples?.FirstOrDefault()?.Data);
            var selection = identity.Capture(row.TransitionModel);
            if (selection == null)
            {
                return;
            }
            var changes = DataManager.Instance.Samples
                .Select(sample => new CompoundIdentityMap(sample?.Data).Resolve(selection))
                .Where(data => data != null)
                .Distinct()
                .Select(data => new { Data = data, Comment = makeComment(data) })
                .ToList();
            if (changes.All(change => change.Data.Comment == change.Comment))
            {
                return;
            }
            // All comments are written before any peak judgement group is re-evaluated, so each
            // re-evaluation already sees the final comments of its sibling transitions.
            foreach (var change in changes)
            {
                change.Data.Comment = change.Comment;
            }
            foreach (var change in changes)
            {
                change.Data.OwnerSample?.ReevaluatePeakJudgementGroup(change.Data, null);
            }
            // Every row re-reads its model, since role, ratio limits and labels derive from the
            // comment; rows whose comment moved them to another group are then regrouped.
            foreach (var view in Data)
            {
                if (view.TransitionModel != null)
                {
                    view.SetTransitionModel(view.TransitionModel);
                }
            }
            RegroupTransitionRowsIfNeeded();
            RefreshTransitionAlerts();
            UIManager.Instance.NotifyTransitionSettingsChanged();
        }

        /// <summary>
        /// Both wrappers end in the full cached refresh, which re-checks every loaded sample but
        /// re-evaluates only groups marked dirty.
        /// </summary>
        internal void RefreshTransitionAlerts()
        {
            RefreshTransitionGroupJudgements();
        }

        private void RefreshTransitionGroupJudgements()
        {
            RefreshCachedTransitionJudgements();
        }

        /// <summary>
        /// Each transition's state comes from GetWorstJaState, with null counted as "0". The order
        /// is: any "1"; any "2"; "3" when every state other than "4" and "5" is "3" and one exists;
        /// "4" when some "4" exists and the rest are "4" or "5"; "5" when all are "5"; otherwise
        /// "0". For example "3","4","5" gives "3", "3","0" gives "0", and no transitions gives "0".
        /// </summary>
        internal static string AggregateCompoundJudgement(IEnumerable<CompoundData> transitions)
        {
            var states = (transitions ?? Enumerable.Empty<CompoundData>())
                .Where(data => data != null)
                .Select(data => GetWorstJaState(GetDisplayAreas(data), data.Ja) ?? "0")
                .ToList();
            if (states.Any(state => state == "1")) return "1";
            if (states.Any(state => state == "2")) return "2";
            var judged = states.Where(state => state != "4" && state != "5").ToList();
            if (judged.Count > 0 && judged.All(state => state == "3")) return "3";
            if (states.Any(state => state == "4") && states.All(state => state == "4" || state == "5")) return "4";
            if (states.Count > 0 && states.All(state => state == "5")) return "5";
            return "0";
        }

        // Rebuilds the groups when a comment change moved a transition to another group.
        private bool RegroupTransitionRowsIfNeeded()
        {
            // A row needs moving when its group name differs from the base name of its model's
            // comment; rows without a model never trigger a rebuild.
            if (!Data.Any(row => row.TransitionModel != null &&
                                 row.TransitionGroup.Name != TransitionSettings.CommentBaseName(row.TransitionModel)))
            {
                return false;
            }

            // New TransitionGroup objects replace the old ones, so the displayed-state snapshot no
            // longer matches by reference and the next changed-only judgement refresh falls back
            // to a full one. Rows without a model use the name derived from Id, and an empty name
            // becomes "Compound <Index>".
            RememberExpandedTransitionGroups();
            transitionGroups.Clear();
            using (CollectionViewSource.GetDefaultView(Data).DeferRefresh())
            {
                foreach (var row in Data)
                {
                    string groupName = row.TransitionModel == null
                        ? TransitionSettings.GroupName(row.Id)
                        : TransitionSettings.CommentBaseName(row.TransitionModel);
                    if (string.IsNullOrEmpty(groupName))
                    {
                        groupName = "Compound " + row.Index.ToString();
                    }
                    TransitionGroup group;
                    if (!transitionGroups.TryGetValue(groupName, out group))
                    {
                        group = new TransitionGroup { Name = groupName, IsExpanded = expandedTransitionGroups.Contains(groupName) };
                        transitionGroups.Add(groupName, group);
                    }
                    row.TransitionGroup = group;
                    group.Members.Add(row);
                    row.NotifyTransitionGroup();
                }
            }
            // Returns true so that UpdateCompoundListParam skips its own refresh, which this one
            // already covers.
            RefreshItemsPreservingScroll();
            RefreshTransitionGroupSelection();
            return true;
        }

        /// <summary>
        /// Counts of group and ratio evaluations, and the Judgement... properties below, report how
        /// much work the cache did and how much it holds; they are exposed internally and not read
        /// in this class.
        /// </summary>
        internal long JudgementGroupEvaluationCount { get; private set; }
        internal long JudgementRatioEvaluationCount { get; private set; }

        internal int JudgementCachedSampleCount
        {
            get { return sampleJudgementCache.Count; }
        }

        internal int JudgementCachedTransitionCount
        {
            get { return sampleJudgementCache.Values.Sum(cache => cache.Rows.Count(row => row != null)); }
        }

        internal int JudgementCachedGroupCount
        {
            get { return sampleJudgementCache.Values.Sum(cache => cache.Groups.Count); }
        }

        internal int JudgementCachedIndicatorCount
        {
            get { return sampleJudgementCache.Values.Sum(cache => cache.Indicators.Count); }
        }

        /// <summary>
        /// Nulling the snapshot makes TryRefreshChangedTransitionJudgements return false until a
        /// full refresh has run again.
        /// </summary>
        private void ClearTransitionJudgementCache()
        {
            sampleJudgementCache.Clear();
            displayedJudgementSamples = null;
            displayedJudgementSelection = null;
            displayedJudgementSampleNames = null;
            displayedJudgementGroups = null;
        }

        /// <summary>
        /// Comparing raw bit patterns makes the change checks treat a NaN as equal to itself, where
        /// == would call two NaN values different and keep re-evaluating, and it distinguishes 0.0
        /// from -0.0.
        /// </summary>
        private static long Bits(double value)
        {
            return BitConverter.DoubleToInt64Bits(value);
        }

        /// <summary>
        /// Clean groups are skipped. Otherwise the state is aggregated from all members, and ratio
        /// alerts are computed only for members whose effective role is QualBetween, using height
        /// or area as chosen. Each non-empty alert is stored under the member with its label, the
        /// group's detail joins them with new lines, and Dirty is cleared last.
        /// </summary>
        private void EvaluateCachedJudgement(CachedJudgementGroup group, bool height)
        {
            if (!group.Dirty)
            {
                return;
            }
            JudgementGroupEvaluationCount++;
            string state = AggregateCompoundJudgement(group.Members);
            var warnings = new List<CachedMemberWarning>();
            var memberWarnings = new Dictionary<CompoundData, string>(JudgementReferenceComparer<CompoundData>.Instance);
            foreach (var member in group.Members)
            {
                if (TransitionSettings.EffectiveRole(member) == TransitionRole.QualBetween)
                {
                    JudgementRatioEvaluationCount++;
                    string alert = TransitionSettings.RatioAlert(member, group.Members, height);
                    if (alert.Length != 0)
                    {
                        string detail = TransitionSettings.TransitionLabel(member) + " — " + alert;
                        warnings.Add(new CachedMemberWarning { Member = member, Detail = detail });
                        memberWarnings[member] = detail;
                    }
                }
            }
            group.State = state;
            group.Warnings = warnings;
            group.MemberWarnings = memberWarnings;
            group.AlertDetail = string.Join(Environment.NewLine, warnings.Select(warning => warning.Detail));
            group.Dirty = false;
        }

        /// <summary>
        /// Drops caches of unloaded samples, refreshes every sample's inputs and drops indicators
        /// of groups no longer shown. Then, for each displayed group and each sample, it evaluates
        /// the dirty cached group and updates that sample's indicator, collects alerts from
        /// selected samples only, and gives rows the front sample's member warnings. Last it stores
        /// the snapshot used by the changed-only path.
        /// </summary>
        private void RefreshCachedTransitionJudgements()
        {
            var samples = (DataManager.Instance.Samples ?? new List<Sample>())
                .Where(sample => sample != null)
                .ToList();
            var loaded = new HashSet<Sample>(samples, JudgementReferenceComparer<Sample>.Instance);
            foreach (var staleSample in sampleJudgementCache.Keys.Where(sample => !loaded.Contains(sample)).ToArray())
            {
                sampleJudgementCache.Remove(staleSample);
            }

            var selectedSamples = UIManager.Instance.CurrentSelectedSamples ?? new List<Sample>();
            var selected = new HashSet<Sample>(selectedSamples, JudgementReferenceComparer<Sample>.Instance);
            var front = selectedSamples.FirstOrDefault();
            bool useHeight = UIManager.Instance.UseHeightForTransitionRatio;
            int maxAreas = CompoundData.GetConfiguredMaxAreaCount();
            var visibleGroups = new HashSet<string>(transitionGroups.Keys, StringComparer.Ordinal);

            foreach (var sample in samples)
            {
                SampleJudgementCache cache;
                if (!sampleJudgementCache.TryGetValue(sample, out cache))
                {
                    cache = new SampleJudgementCache();
                    sampleJudgementCache[sample] = cache;
                }
                // Changing the height mode or the area limit marks every cached group of the
                // sample dirty inside RefreshInputs.
                cache.RefreshInputs(sample, useHeight, maxAreas);
                foreach (var staleKey in cache.Indicators.Keys.Where(key => !visibleGroups.Contains(key)).ToArray())
                {
                    cache.Indicators.Remove(staleKey);
                }
            }

            foreach (var group in transitionGroups.Values)
            {
                // Indicators follow the sample order; SetSampleJudgements then reorders, reuses or
                // inserts entries in the group's observable collection instead of replacing it.
                var indicators = new List<SampleJudgementIndicator>(samples.Count);
                var alerts = new List<string>();
                CachedJudgementGroup frontGroup = null;
                foreach (var sample in samples)
                {
                    var sampleCache = sampleJudgementCache[sample];
                    CachedJudgementGroup cached;
                    sampleCache.Groups.TryGetValue(group.Name, out cached);
                    if (cached != null)
                    {
                        EvaluateCachedJudgement(cached, useHeight);
                    }
                    SampleJudgementIndicator indicator;
                    if (!sampleCache.Indicators.TryGetValue(group.Name, out indicator))
                    {
                        indicator = new SampleJudgementIndicator { Sample = sample };
                        sampleCache.Indicators[group.Name] = indicator;
                    }
                    bool isFront = ReferenceEquals(sample, front);
                    // A sample without a cached group of this name is shown as state "0" with no
                    // alert.
                    indicator.Update(sample.Name, cached?.State ?? "0", cached?.AlertDetail ?? "", isFront);
                    indicators.Add(indicator);
                    if (cached != null)
                    {
                        if (selected.Contains(sample))
                        {
                            foreach (var warning in cached.Warnings)
                            {
                                alerts.Add(sample.Name + ": " + warning.Detail);
                            }
                        }
                        if (isFront)
                        {
                            frontGroup = cached;
                        }
                    }
                }
                group.SetAlert(string.Join(Environment.NewLine, alerts));
                // Row alerts come only from the first selected sample, prefixed with its name;
                // rows whose model has no warning there get an empty alert.
                foreach (var row in group.Members)
                {
                    string detail;
                    row.SetTransitionAlert(frontGroup != null && row.TransitionModel != null &&
                        frontGroup.MemberWarnings.TryGetValue(row.TransitionModel, out detail)
                        ? front.Name + ": " + detail : "");
                }
                group.SetSampleJudgements(indicators);
            }

            // Snapshot compared by TryRefreshChangedTransitionJudgements; the group dictionary is
            // copied so later changes to transitionGroups show up as a mismatch.
            displayedJudgementSamples = samples.ToArray();
            displayedJudgementSampleNames = samples.Select(sample => sample.Name).ToArray();
            displayedJudgementSelection = selectedSamples.ToArray();
            displayedJudgementGroups = new Dictionary<string, TransitionGroup>(transitionGroups, StringComparer.Ordinal);
            displayedJudgementHeightMode = useHeight;
            displayedJudgementMaxAreas = maxAreas;
        }

        /// <summary>
        /// Null means the caller does not know what changed, so a full refresh runs; a failed
        /// partial refresh also falls back to the full one.
        /// </summary>
        private void RefreshCachedTransitionJudgements(IReadOnlyCollection<CompoundData> changed)
        {
            if (changed == null || !TryRefreshChangedTransitionJudgements(changed))
            {
                RefreshCachedTransitionJudgements();
            }
        }

        // Re-evaluates only the groups touched by the changed transitions. Returns
        // false when the displayed state no longer matches and a full refresh is needed.
        private bool TryRefreshChangedTransitionJudgements(IReadOnlyCollection<CompoundData> changed)
        {
            // An empty change set needs no work and counts as success.
            if (changed.Count == 0)
            {
                return true;
            }
            var samples = (DataManager.Instance.Samples ?? new List<Sample>())
                .Where(sample => sample != null)
                .ToList();
            var selectedSamples = UIManager.Instance.CurrentSelectedSamples ?? new List<Sample>();
            // The samples must match the snapshot in count, order, reference and name, the
            // selection in count, order and reference, and the groups by name and reference;
            // height mode and area limit must also be unchanged. Any difference returns false for
            // a full refresh.
            if (displayedJudgementSamples == null || displayedJudgementSelection == null || displayedJudgementGroups == null ||
                samples.Count != displayedJudgementSamples.Length ||
                selectedSamples.Count != displayedJudgementSelection.Length ||
                transitionGroups.Count != displayedJudgementGroups.Count ||
                sampleJudgementCache.Count != samples.Count)
            {
                return false;
            }
            for (int i = 0; i < samples.Count; i++)
            {
                if (!ReferenceEquals(samples[i], displayedJudgementSamples[i]) || samples[i].Name != displayedJudgementSampleNames[i])
                {
                    return false;
                }
            }
            for (int i = 0; i < selectedSamples.Count; i++)
            {
                if (!ReferenceEquals(selectedSamples[i], displayedJudgementSelection[i]))
                {
                    return false;
                }
            }
            foreach (var pair in transitionGroups)
            {
                TransitionGroup displayed;
                if (!displayedJudgementGroups.TryGetValue(pair.Key, out displayed) || !ReferenceEquals(pair.Value, displayed))
                {
                    return false;
                }
            }
            bool useHeight = UIManager.Instance.UseHeightForTransitionRatio;
            int maxAreas = CompoundData.GetConfiguredMaxAreaCount();
            if (useHeight != displayedJudgementHeightMode || maxAreas != displayedJudgementMaxAreas)
            {
                return false;
            }

            var changedGroupsBySample = new Dictionary<Sample, HashSet<string>>(JudgementReferenceComparer<Sample>.Instance);
            // Changed transitions are handled per owning sample; one with no owner, or whose owner
            // has no cache, forces the full refresh.
            foreach (var owned in changed.Where(data => data != null).GroupBy(data => data.OwnerSample))
            {
                SampleJudgementCache cache;
                if (owned.Key == null || !sampleJudgementCache.TryGetValue(owned.Key, out cache))
                {
                    return false;
                }
                var groupNames = new HashSet<string>(StringComparer.Ordinal);
                if (!cache.TryRefreshChangedInputs(owned.Key, owned, useHeight, maxAreas, groupNames))
                {
                    return false;
                }
                changedGroupsBySample[owned.Key] = groupNames;
            }

            var front = selectedSamples.FirstOrDefault();
            // Each group touched in any sample is visited once. Only the indicators of samples
            // where the group changed are updated, but the alert text and row alerts are rebuilt
            // from all samples, since they combine every selected sample's warnings.
            foreach (var groupName in new HashSet<string>(changedGroupsBySample.Values.SelectMany(names => names), StringComparer.Ordinal))
            {
                TransitionGroup group;
                if (!transitionGroups.TryGetValue(groupName, out group))
                {
                    continue;
                }
                // A differing indicator count means this group's indicators were not fully built
                // for the current samples, so the partial path cannot patch them.
                if (group.SampleJudgements.Count != samples.Count)
                {
                    return false;
                }
                var alerts = new List<string>();
                CachedJudgementGroup frontGroup = null;
                foreach (var sample in samples)
                {
                    var sampleCache = sampleJudgementCache[sample];
                    SampleJudgementIndicator indicator;
                    if (!sampleCache.Indicators.TryGetValue(groupName, out indicator))
                    {
                        return false;
                    }
                    CachedJudgementGroup cached;
                    sampleCache.Groups.TryGetValue(groupName, out cached);
                    HashSet<string> sampleGroups;
                    if (changedGroupsBySample.TryGetValue(sample, out sampleGroups) && sampleGroups.Contains(groupName))
                    {
                        if (cached != null)
                        {
                            EvaluateCachedJudgement(cached, useHeight);
                        }
                        indicator.Update(sample.Name, cached?.State ?? "0", cached?.AlertDetail ?? "", ReferenceEquals(sample, front));
                    }
                    if (cached != null)
                    {
                        if (selectedSamples.Contains(sample))
                        {
                            foreach (var warning in cached.Warnings)
                            {
                                alerts.Add(sample.Name + ": " + warning.Detail);
                            }
                        }
                        if (ReferenceEquals(sample, front))
                        {
                            frontGroup = cached;
                        }
                    }
                }
                group.SetAlert(string.Join(Environment.NewLine, alerts));
                foreach (var row in group.Members)
                {
                    string detail;
                    row.SetTransitionAlert(frontGroup != null && row.TransitionModel != null &&
                        frontGroup.MemberWarnings.TryGetValue(row.TransitionModel, out detail)
                        ? front.Name + ": " + detail : "");
                }
            }
            return true;
        }

        /// <summary>
        /// Null changed means all rows, while an empty collection means nothing to do. Each
        /// matching row gets its judgement text, worst state and status recomputed; the list is
        /// re-sorted only when one of those values changed in a column that is currently sorted.
        /// </summary>
        internal void RefreshConcentrationJudgementDisplays(IReadOnlyCollection<CompoundData> changed)
        {
            if (Data == null || ListView == null || (changed != null && changed.Count == 0))
            {
                return;
            }
            var changedSet = changed == null ? null : new HashSet<CompoundData>(changed.Where(data => data != null));
            var sortedNames = new HashSet<string>(ListView.Items.SortDescriptions.Select(sort => sort.PropertyName));
            bool sortChanged = false;
            foreach (var row in Data)
            {
                var model = row?.TransitionModel;
                if (model == null || (changedSet != null && !changedSet.Contains(model)))
                {
                    continue;
                }
                var areas = GetDisplayAreas(model);
                string judgement = FormatAreaStrings(areas, area => area.Ja);
                string state = GetWorstJaState(areas, model.Ja);
                string status = model.Status ?? "";
                sortChanged |= (sortedNames.Contains("Ja") && row.Ja != judgement) ||
                               (sortedNames.Contains("JaState") && row.JaState != state) ||
                               (sortedNames.Contains("Status") && row.Status != status);
                row.SetConcentrationJudgementValues(judgement, state, status);
            }
            // Passing the set lets the judgement cache refresh only the groups of the changed
            // transitions, or everything when the set is null.
            RefreshCachedTransitionJudgements(changedSet);
            if (sortChanged)
            {
                RefreshItemsPreservingScroll();
            }
        }

        /// <summary>
        /// Row object bound to the ListView. It holds the Compound and the CompoundData model it
        /// shows, most display fields are plain properties refreshed by one all-properties
        /// notification, and role and ratio-limit edits are written back to the model's comment
        /// through the owning view.
        /// </summary>
        public class CompoundViewData : INotifyPropertyChanged
        {
            public CompoundViewData(Compound compound)
            {
                // Index takes the compound's Id and Id takes its Name; BindSourceModel reassigns
                // both from later models.
                this.Compound = compound;
                this.Index = compound.Id;
                this.Id = compound.Name;
            }

            private bool _isChecked;

            /// <summary>
            /// The check is written through to the model only when that model belongs to the first
            /// selected sample's Data, as found by GetCurrentSourceModel.
            /// </summary>
            public bool IsChecked
            {
                get { return _isChecked; }
                set
                {
                    if (_isChecked != value)
                    {
                        _isChecked = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
                        var source = GetCurrentSourceModel();
                        if (source != null)
                        {
                            source.IsChecked = value;
                        }
                    }
                }
            }

            private string _name;

            public string Name
            {
                get { return _name; }
                set
                {
                    if (_name != value)
                    {
                        _name = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
                    }
                }
            }
            public int Index { get; set; }
            public string Id { get; set; }
            public string From { get; set; }
            public string To { get; set; }
            public string Integral { get; set; }
            public int AreaCount { get; set; }
            public string RT { get; set; }
            public string Height { get; set; }
            public string Peak_Start { get; set; }
            public string Peak_End { get; set; }
            public string Peak_Width { get; set; }
            public string Baseline { get; set; }
            public string Alignment { get; set; }
            public string Comment { get; set; }
            private string _comment2 = "";
            /// <summary>
            /// Edits from the UI are written to the model through ApplyCommentToModel; values
            /// coming from the model go through SetComment2FromModel instead, which updates and
            /// notifies without writing back. Null is stored as "".
            /// </summary>
            public string Comment2 { get { return _comment2; } set {
                value = value ?? "";
                if (_comment2 == value) { return; }
                _comment2 = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Comment2"));
                ApplyCommentToModel(2, value);
            } }
            private string _status = "";
            /// <summary>
            /// Read-only for bindings; it changes only through SetStatusFromModel, which notifies
            /// only on real changes.
            /// </summary>
            public string Status { get { return _status; } }
            public string Ja { get; set; }
            public string JaState { get; set; }
            public string Q1 { get; set; }
            // Row-level sort keys preserve Q1 semantics while the visible text
            // may be padded per area. A null/non-number group sorts last.
            public int Q1SortGroup { get; set; }
            public double Q1SortValue { get; set; }
            public string Q2 { get; set; }
            public string Q3 { get; set; }
            public string Chromato_color { get; set; }
            public int Chromato_line { get; set; }
            public int Smoothing { get; set; }
            public string ISTD { get; set; }
            public string Calib { get; set; }
            public string Samplename { get; set; }
            public string Area_value { get; set; }
            public string Intensity_threshold { get; set; }
            public double Y_Alignment { get; set; }

            public Compound Compound { get; private set; }
            public string TransitionAlert { get; private set; } = "";
            public string TransitionAlertDetail { get; private set; } = "";

            public event PropertyChangedEventHandler PropertyChanged;

            internal void NotifyModelValuesChanged()
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
            }

            public void SetComment2FromModel(string value)
            {
                value = value ?? "";
                if (_comment2 == value) { return; }
                _comment2 = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Comment2)));
            }

            internal void SetStatusFromModel(string value)
            {
                value = value ?? "";
                if (_status == value) { return; }
                _status = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
            }

            // 編集元は常にその行の化合物が属する Sample。
            private void ApplyCommentToModel(int commentIndex, string value)
            {
                // When the row's model is not in the first selected sample's Data nothing is
                // written. Otherwise the comment field is set and Window2 updates its open comment
                // cells at the model's position in that sample.
                var source = GetCurrentSourceModel();
                if (source == null) { return; }
                var owner = UIManager.Instance.CurrentSelectedSamples[0];
                CompoundCommentFields.Set(source, commentIndex, value);
                Window2.UpdateOpenCommentCells(owner, owner.Data.IndexOf(source), commentIndex, value);
            }

            /// <summary>
            /// Returns the model only when the first selected sample's Data contains it, so edits
            /// cannot reach data of other samples through this row.
            /// </summary>
            private CompoundData GetCurrentSourceModel()
            {
                var owner = UIManager.Instance.CurrentSelectedSamples?.FirstOrDefault();
                return TransitionModel != null && owner?.Data != null &&
                    owner.Data.Contains(TransitionModel) ? TransitionModel : null;
            }

            /// <summary>
            /// A model without a Compound still becomes the TransitionModel, but Compound, Index,
            /// Id and Comment keep their values. No notification is raised here; callers notify
            /// afterwards.
            /// </summary>
            internal void BindSourceModel(CompoundData model)
            {
                TransitionModel = model;
                if (model?.Compound == null) { return; }
                Compound = model.Compound;
                Index = model.Compound.Id;
                Id = model.Compound.Name;
                Comment = model.Comment;
            }

            public TransitionGroup TransitionGroup { get; internal set; }
            internal WpfCompoundView TransitionOwner;
            internal CompoundData TransitionModel;
            /// <summary>
            /// Rows without a model fall back to Id; CompoundDisplayLabel shows Id in the flat view
            /// and this label in the grouped view.
            /// </summary>
            public string TransitionLabel { get { return TransitionModel == null ? Id : TransitionSettings.TransitionLabel(TransitionModel); } }
            public string CompoundDisplayLabel
            {
                get { return (TransitionOwner?.IsShowingAllTransitions ?? false) ? Id : TransitionLabel; }
            }
            /// <summary>
            /// One shared set of choices for every row; each label names the comment suffix in
            /// parentheses.
            /// </summary>
            private static readonly TransitionRoleOption[] roleOptions = new[] {
                new TransitionRoleOption{Value=TransitionRole.Auto,Label="Primary (no suffix)"},
                new TransitionRoleOption{Value=TransitionRole.Quan,Label="Sum (_quan)"},
                new TransitionRoleOption{Value=TransitionRole.QuanPlus,Label="Add (_quanplus)"},
                new TransitionRoleOption{Value=TransitionRole.QuanMin,Label="Min (_quanmin)"},
                new TransitionRoleOption{Value=TransitionRole.QuanMax,Label="Max (_quanmax)"},
                new TransitionRoleOption{Value=TransitionRole.QuanSubtract,Label="Subtract (_quansubt)"},
                new TransitionRoleOption{Value=TransitionRole.Qual,Label="Exclude (_qual)"},
                new TransitionRoleOption{Value=TransitionRole.QualPlus,Label="Require (_qualplus)"},
                new TransitionRoleOption{Value=TransitionRole.QualBetween,Label="Ratio (_qualbetween)"}
            };
            public IEnumerable<TransitionRoleOption> RoleOptions { get { return roleOptions; } }
            public TransitionRole Role
            {
                // The role is read from the comment each time; setting a different role rewrites
                // the comment of the matching transition in every loaded sample, passing the row's
                // current limits along.
                get { return TransitionModel == null ? TransitionRole.Auto : TransitionSettings.CommentRole(TransitionModel.Comment); }
                set
                {
                    if (TransitionModel != null && value != Role)
                    {
                        // Keep explicit limits when moving between non-between roles.
                        double min = ParsePercent(MinimumPercent), max = ParsePercent(MaximumPercent);
                        TransitionOwner.ApplyTransitionSetting(this, d => TransitionSettings.RewriteComment(d, value, min, max));
                    }
                }
            }
            public string EffectiveRoleText { get {
                return TransitionModel == null ? "" : "Comment: " + TransitionModel.Comment + ". Selecting a role rewrites the Comment suffix for uniquely matching transitions in loaded samples.";
            } }
            public bool CanCheckRatio { get { return TransitionModel != null && TransitionSettings.IsQualifier(TransitionSettings.EffectiveRole(TransitionModel)); } }
            public bool CheckRatio
            {
                get { if (TransitionModel == null) return false; bool enabled; double min, max; TransitionSettings.GetLimits(TransitionModel, out enabled, out min, out max); return enabled; }
                // Enabling selects the QualBetween role and disabling selects Qual, both through
                // the Role setter.
                set { if (TransitionModel != null && value != CheckRatio) { Role = value ? TransitionRole.QualBetween : TransitionRole.Qual; } }
            }
            public string MinimumPercent
            {
                get { if (TransitionModel == null) return ""; bool enabled; double min, max; TransitionSettings.GetLimits(TransitionModel, out enabled, out min, out max); return TransitionSettings.FormatPercent(min); }
                set
                {
                    // The new minimum is checked against the current maximum and written with the
                    // QualBetween role. With a maximum of 150, "200" throws and "50" rewrites the
                    // limits to 50..150; unparseable text throws from ParsePercent before anything
                    // is written.
                    double number = ParsePercent(value), max = ParsePercent(MaximumPercent);
                    if (number > max) { throw new ArgumentException("Minimum must not exceed maximum."); }
                    TransitionOwner.ApplyTransitionSetting(this, d => TransitionSettings.RewriteComment(d, TransitionRole.QualBetween, number, max));
                }
            }
            public string MaximumPercent
            {
                get { if (TransitionModel == null) return ""; bool enabled; double min, max; TransitionSettings.GetLimits(TransitionModel, out enabled, out min, out max); return TransitionSettings.FormatPercent(max); }
                set
                {
                    // Mirror of MinimumPercent: the new maximum may not be below the current
                    // minimum, and the QualBetween role is written with the old minimum kept.
                    double number = ParsePercent(value), min = ParsePercent(MinimumPercent);
                    if (number < min) { throw new ArgumentException("Maximum must not be below minimum."); }
                    TransitionOwner.ApplyTransitionSetting(this, d => TransitionSettings.RewriteComment(d, TransitionRole.QualBetween, min, number));
                }
            }
            /// <summary>
            /// Parses with invariant culture, so "12.5" gives 12.5; "-1", "NaN", infinity and text
            /// that does not parse all throw.
            /// </summary>
            private static double ParsePercent(string text)
            {
                double value;
                if (!double.TryParse(text, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out value) ||
                    double.IsNaN(value) || double.IsInfinity(value) || value < 0)
                { throw new ArgumentException("Enter a finite, non-negative percentage."); }
                return value;
            }
            /// <summary>
            /// Comment and every property derived from it are announced, so role, ratio and label
            /// bindings re-read the new model.
            /// </summary>
            internal void SetTransitionModel(CompoundData model)
            {
                TransitionModel = model;
                Comment = model.Comment;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Comment)));
                foreach (var name in new[] { "Role", "EffectiveRoleText", "CanCheckRatio", "CheckRatio", "MinimumPercent", "MaximumPercent", "TransitionLabel", "CompoundDisplayLabel" })
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
                }
            }
            /// <summary>
            /// The "!" marker shows exactly when the detail is non-empty; both properties are
            /// announced only when the detail changed, and the detail must not be null.
            /// </summary>
            internal void SetTransitionAlert(string detail)
            {
                if (TransitionAlertDetail == detail) { return; }
                TransitionAlertDetail = detail;
                TransitionAlert = detail.Length == 0 ? "" : "!";
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TransitionAlert)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TransitionAlertDetail)));
            }
            internal void NotifyTransitionGroup()
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TransitionGroup)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CompoundDisplayLabel)));
            }

            internal void NotifyDisplayModeChanged()
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CompoundDisplayLabel)));
            }

            /// <summary>
            /// Ja and JaState are announced only when they changed; Status does its own check in
            /// SetStatusFromModel.
            /// </summary>
            internal void SetConcentrationJudgementValues(string judgement, string state, string status)
            {
                bool judgementChanged = Ja != judgement;
                bool stateChanged = JaState != state;
                Ja = judgement;
                JaState = state;
                SetStatusFromModel(status);
                if (judgementChanged)
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Ja)));
                }
                if (stateChanged)
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(JaState)));
                }
            }
        }

        public sealed class TransitionRoleOption
        {
            public TransitionRole Value { get; set; }
            public string Label { get; set; }
        }


        /// <summary>
        /// Grouping key for the list view. Members is filled and replaced by the owning view,
        /// IsExpanded always notifies while IsSelected notifies only on change, and the alert and
        /// per-sample judgements are pushed in by the judgement refresh.
        /// </summary>
        public sealed class TransitionGroup : INotifyPropertyChanged
        {
            public TransitionGroup()
            {
            }

            public readonly List<CompoundViewData> Members = new List<CompoundViewData>();
            public string Name { get; set; }

            public string CountText
            {
                // Gives "1 transition" for one member and "<n> transitions" otherwise, including
                // "0 transitions".
                get { return Members.Count.ToString() + (Members.Count == 1 ? " transition" : " transitions"); }
            }

            private bool expanded;

            public bool IsExpanded
            {
                get { return expanded; }
                set
                {
                    expanded = value;
                    Notify(nameof(IsExpanded));
                }
            }

            private bool selected;

            public bool IsSelected
            {
                get { return selected; }
                set
                {
                    if (selected == value)
                    {
                        return;
                    }
                    selected = value;
                    Notify(nameof(IsSelected));
                }
            }

            public string Alert { get; private set; } = "";
            public string AlertDetail { get; private set; } = "";
            public ObservableCollection<SampleJudgementIndicator> SampleJudgements { get; } =
                new ObservableCollection<SampleJudgementIndicator>();
            public event PropertyChangedEventHandler PropertyChanged;
            internal void Notify(string name) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }
            internal void SetAlert(string detail)
            {
                if (AlertDetail == detail) { return; }
                AlertDetail = detail;
                Alert = detail.Length == 0 ? "" : "!";
                Notify(nameof(Alert));
                Notify(nameof(AlertDetail));
            }

            /// <summary>
            /// Reconciles the observable collection in place, matching entries by sample. With
            /// current [A,B,C] and desired [C,A]: position 0 finds C at 2 and moves it to [C,A,B],
            /// position 1 already holds A, and the trailing B is removed. An entry for the right
            /// sample that is a different object is updated with the desired values rather than
            /// replaced, so bound elements survive.
            /// </summary>
            internal void SetSampleJudgements(IEnumerable<SampleJudgementIndicator> judgements)
            {
                var desired = (judgements ?? Enumerable.Empty<SampleJudgementIndicator>()).ToList();
                for (int index = 0; index < desired.Count; index++)
                {
                    var judgement = desired[index];
                    if (index >= SampleJudgements.Count || !SameSample(SampleJudgements[index], judgement))
                    {
                        int existing = -1;
                        for (int search = index + 1; search < SampleJudgements.Count; search++)
                        {
                            if (SameSample(SampleJudgements[search], judgement))
                            {
                                existing = search;
                                break;
                            }
                        }
                        if (existing >= 0)
                        {
                            SampleJudgements.Move(existing, index);
                        }
                        else
                        {
                            SampleJudgements.Insert(index, judgement);
                        }
                    }
                    var current = SampleJudgements[index];
                    if (!ReferenceEquals(current, judgement))
                    {
                        current.Update(judgement.SampleName, judgement.State, judgement.AlertDetail, judgement.IsFront);
                    }
                }
                while (SampleJudgements.Count > desired.Count)
                {
                    SampleJudgements.RemoveAt(SampleJudgements.Count - 1);
                }
            }

            private static bool SameSample(SampleJudgementIndicator first, SampleJudgementIndicator second)
            {
                // Entries match when they are the same object or refer to the same non-null
                // Sample.
                return ReferenceEquals(first, second) ||
                    (first.Sample != null && ReferenceEquals(first.Sample, second.Sample));
            }

            public override string ToString() { return Name; }
        }

        // Judgement of one sample for one transition group, shown as a coloured mark.
        public sealed class SampleJudgementIndicator : INotifyPropertyChanged
        {
            private Sample sample;
            private bool isFront;
            private string sampleName;
            private string state;
            private string alertDetail = "";

            public event PropertyChangedEventHandler PropertyChanged;

            public Sample Sample
            {
                get { return sample; }
                set
                {
                    if (ReferenceEquals(sample, value))
                    {
                        return;
                    }
                    sample = value;
                    Notify(nameof(Sample));
                }
            }

            public bool IsFront
            {
                get { return isFront; }
                set { Update(sampleName, state, alertDetail, value); }
            }

            public string SampleName
            {
                get { return sampleName; }
                set { Update(value, state, alertDetail, isFront); }
            }

            public string State
            {
                get { return state; }
                set { Update(sampleName, value, alertDetail, isFront); }
            }

            public string AlertDetail
            {
                get { return alertDetail; }
                set { Update(sampleName, state, value, isFront); }
            }

            private void Notify(string name)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }

            /// <summary>
            /// All property setters route through here. Null detail is stored as "", and each
            /// dependent property is announced only when one of its inputs changed: Fill with the
            /// state, Alert with the detail, WarningBackground with either, ToolTip with name,
            /// state or detail.
            /// </summary>
            internal void Update(string name, string judgement, string detail, bool front)
            {
                detail = detail ?? "";
                bool nameChanged = sampleName != name;
                bool stateChanged = state != judgement;
                bool detailChanged = alertDetail != detail;
                bool frontChanged = isFront != front;
                if (!nameChanged && !stateChanged && !detailChanged && !frontChanged)
                {
                    return;
                }
                sampleName = name;
                state = judgement;
                alertDetail = detail;
                isFront = front;
                if (nameChanged)
                {
                    Notify(nameof(SampleName));
                }
                if (stateChanged)
                {
                    Notify(nameof(State));
                    Notify(nameof(Fill));
                }
                if (detailChanged)
                {
                    Notify(nameof(AlertDetail));
                    Notify(nameof(Alert));
                }
                if (stateChanged || detailChanged)
                {
                    Notify(nameof(WarningBackground));
                }
                if (nameChanged || stateChanged || detailChanged)
                {
                    Notify(nameof(ToolTip));
                }
                if (frontChanged)
                {
                    Notify(nameof(IsFront));
                }
            }

            public string Alert
            {
                get { return string.IsNullOrEmpty(AlertDetail) ? "" : "!"; }
            }

            public Brush Fill
            {
                get
                {
                    // "1" to "5" map to red, gold, lime green, gray and black; any other state,
                    // including null and "0", is transparent.
                    switch (State)
                    {
                        case "1": return Brushes.Red;
                        case "2": return Brushes.Gold;
                        case "3": return Brushes.LimeGreen;
                        case "4": return Brushes.Gray;
                        case "5": return Brushes.Black;
                        default: return Brushes.Transparent;
                    }
                }
            }

            public Brush WarningBackground
            {
                get
                {
                    // White shows only for a sample with an alert but no coloured state, so such
                    // an alert remains visible on an otherwise empty mark.
                    if (Alert.Length <= 0 || Fill != Brushes.Transparent)
                    {
                        return Brushes.Transparent;
                    }
                    return Brushes.White;
                }
            }

            public string ToolTip
            {
                get
                {
                    // For example a sample "S1" with state "2" and an alert gives "S1: Yellow"
                    // followed by the alert on a new line.
                    string stateText = State == "1" ? "Red"
                        : State == "2" ? "Yellow"
                        : State == "3" ? "Green"
                        : State == "4" ? "Gray"
                        : State == "5" ? "Black"
                        : "Not judged";
                    return SampleName + ": " + stateText +
                        (string.IsNullOrEmpty(AlertDetail) ? "" : Environment.NewLine + AlertDetail);
                }
            }
        }

        /// <summary>
        /// Compares by object identity and uses the runtime identity hash, so any Equals or
        /// GetHashCode overrides of the keyed types are ignored.
        /// </summary>
        private sealed class JudgementReferenceComparer<T> : IEqualityComparer<T> where T : class
        {
            internal static readonly JudgementReferenceComparer<T> Instance = new JudgementReferenceComparer<T>();

            public bool Equals(T first, T second)
            {
                return ReferenceEquals(first, second);
            }

            public int GetHashCode(T value)
            {
                return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(value);
            }
        }

        // Snapshot of the judgement-relevant values of one area.
        private sealed class JudgementAreaInput
        {
            internal AreaData Area;
            internal long Integral;
            internal long Height;
            internal string State;

            internal JudgementAreaInput(AreaData area)
            {
                Area = area;
                if (area == null)
                {
                    return;
                }
                Integral = Bits(area.Integral);
                Height = Bits(area.Maxvalue);
                State = area.Ja;
            }

            internal bool Matches(AreaData area)
            {
                // Matches only the same AreaData object; for a non-null area the integral and
                // height bit patterns and the Ja text must also be unchanged.
                return ReferenceEquals(Area, area) &&
                    (area == null || (Integral == Bits(area.Integral) && Height == Bits(area.Maxvalue) && State == area.Ja));
            }
        }

        // Snapshot of the judgement-relevant values of one transition.
        private sealed class JudgementTransitionInput
        {
            internal readonly CompoundData Data;
            /// <summary>
            /// SourceIndex is the row's position in the sample's Data and is checked again by
            /// TryRefreshChangedInputs; GroupName is recomputed on every capture from the comment
            /// and compound name.
            /// </summary>
            internal int SourceIndex;
            internal string GroupName;
            private Compound compound;
            private string name;
            private string comment;
            private string q1;
            private string q2;
            private string q3;
            private string state;
            private long integral;
            private long height;
            private long from;
            private long to;
            private List<AreaData> areas;
            private JudgementAreaInput[] areaInputs;

            internal JudgementTransitionInput(CompoundData data)
            {
                Data = data;
                Capture();
            }

            // Returns true when the values changed since the last capture.
            internal bool Refresh()
            {
                if (Matches())
                {
                    return false;
                }
                Capture();
                return true;
            }

            private bool Matches()
            {
                // Only the compound reference, name, comment, the three Q texts, Ja, the four
                // numbers by bit pattern, the Areas list reference and each area's own snapshot
                // are compared; a change elsewhere in the model does not trigger a recapture.
                if (!ReferenceEquals(compound, Data.Compound) ||
                    name != Data.Compound?.Name ||
                    comment != Data.Comment ||
                    q1 != Data.Q1 ||
                    q2 != Data.Q2 ||
                    q3 != Data.Q3 ||
                    state != Data.Ja ||
                    integral != Bits(Data.Integral) ||
                    height != Bits(Data.Maxvalue) ||
                    from != Bits(Data.TimeFrom) ||
                    to != Bits(Data.TimeTo) ||
                    !ReferenceEquals(areas, Data.Areas) ||
                    areaInputs.Length != (Data.Areas?.Count ?? 0))
                {
                    return false;
                }
                for (int index = 0; index < areaInputs.Length; index++)
                {
                    if (!areaInputs[index].Matches(Data.Areas[index]))
                    {
                        return false;
                    }
                }
                return true;
            }

            private void Capture()
            {
                compound = Data.Compound;
                name = Data.Compound?.Name;
                comment = Data.Comment;
                q1 = Data.Q1;
                q2 = Data.Q2;
                q3 = Data.Q3;
                state = Data.Ja;
                integral = Bits(Data.Integral);
                height = Bits(Data.Maxvalue);
                from = Bits(Data.TimeFrom);
                to = Bits(Data.TimeTo);
                areas = Data.Areas;
                areaInputs = areas == null
                    ? Array.Empty<JudgementAreaInput>()
                    : areas.Select(area => new JudgementAreaInput(area)).ToArray();
                // Refresh updates GroupName through this call, so callers read the previous name
                // before calling Refresh.
                GroupName = TransitionSettings.CommentBaseName(comment, name);
            }
        }

        private sealed class CachedMemberWarning
        {
            internal CompoundData Member;
            internal string Detail;
        }

        private sealed class CachedJudgementGroup
        {
            internal List<CompoundData> Members;
            /// <summary>
            /// A new group starts dirty with state "0", so it is evaluated the first time a refresh
            /// looks at it.
            /// </summary>
            internal bool Dirty = true;
            internal string State = "0";
            internal string AlertDetail = "";
            internal List<CachedMemberWarning> Warnings = new List<CachedMemberWarning>();
            internal Dictionary<CompoundData, string> MemberWarnings =
                new Dictionary<CompoundData, string>(JudgementReferenceComparer<CompoundData>.Instance);
        }

        // Per-sample cache of transition inputs, group memberships and indicators.
        private sealed class SampleJudgementCache
        {
            /// <summary>
            /// The sample's Data list last seen, compared by reference to notice a replaced list,
            /// together with the parameters of the last evaluation.
            /// </summary>
            private List<CompoundData> sourceData;
            private bool parametersInitialized;
            private bool heightMode;
            private int maxAreas;

            internal JudgementTransitionInput[] Rows = Array.Empty<JudgementTransitionInput>();
            internal readonly Dictionary<string, CachedJudgementGroup> Groups =
                new Dictionary<string, CachedJudgementGroup>(StringComparer.Ordinal);
            internal readonly Dictionary<string, SampleJudgementIndicator> Indicators =
                new Dictionary<string, SampleJudgementIndicator>(StringComparer.Ordinal);
            private readonly Dictionary<CompoundData, JudgementTransitionInput> sourceRows =
                new Dictionary<CompoundData, JudgementTransitionInput>(JudgementReferenceComparer<CompoundData>.Instance);

            internal void RefreshInputs(Sample sample, bool useHeight, int areaLimit)
            {
                // Ratio alerts depend on the height mode and the aggregated states on the area
                // limit, so a change to either, or the first call, marks every cached group dirty.
                if (!parametersInitialized || heightMode != useHeight || maxAreas != areaLimit)
                {
                    foreach (var cachedGroup in Groups.Values)
                    {
                        cachedGroup.Dirty = true;
                    }
                    parametersInitialized = true;
                    heightMode = useHeight;
                    maxAreas = areaLimit;
                }

                var data = sample.Data;
                // The row list counts as changed when Data is a different list, has a different
                // count, or holds a different object at any position. Rebuilt rows reuse earlier
                // inputs for the same objects, keeping their captured values, and get their new
                // positions.
                bool rowsChanged = !ReferenceEquals(sourceData, data) || Rows.Length != (data?.Count ?? 0);
                if (!rowsChanged)
                {
                    for (int index = 0; index < Rows.Length; index++)
                    {
                        if (!ReferenceEquals(Rows[index]?.Data, data[index]))
                        {
                            rowsChanged = true;
                            break;
                        }
                    }
                }
                if (rowsChanged)
                {
                    var previous = new Dictionary<CompoundData, JudgementTransitionInput>(JudgementReferenceComparer<CompoundData>.Instance);
                    foreach (var row in Rows)
                    {
                        if (row != null)
                        {
                            previous[row.Data] = row;
                        }
                    }
                    Rows = new JudgementTransitionInput[data?.Count ?? 0];
                    sourceRows.Clear();
                    for (int index = 0; index < Rows.Length; index++)
                    {
                        var item = data[index];
                        if (item != null)
                        {
                            JudgementTransitionInput input;
                            Rows[index] = previous.TryGetValue(item, out input) ? input : new JudgementTransitionInput(item);
                            Rows[index].SourceIndex = index;
                            sourceRows[item] = Rows[index];
                        }
                    }
                    sourceData = data;
                }

                HashSet<string> dirtyGroups = null;
                bool membershipChanged = rowsChanged;
                foreach (var row in Rows)
                {
                    if (row == null)
                    {
                        continue;
                    }
                    // A changed row dirties both its previous and its current group, since
                    // removing or adding it changes both; a changed group name also forces a
                    // membership rebuild.
                    string previousGroup = row.GroupName;
                    if (row.Refresh())
                    {
                        if (dirtyGroups == null)
                        {
                            dirtyGroups = new HashSet<string>(StringComparer.Ordinal);
                        }
                        dirtyGroups.Add(previousGroup);
                        dirtyGroups.Add(row.GroupName);
                        membershipChanged |= previousGroup != row.GroupName;
                    }
                }
                // Membership is rebuilt before the dirty marks are applied; groups it creates are
                // already dirty, and groups it removes need no mark.
                if (membershipChanged)
                {
                    RebuildMembership();
                }
                if (dirtyGroups != null)
                {
                    foreach (var groupName in dirtyGroups)
                    {
                        CachedJudgementGroup group;
                        if (Groups.TryGetValue(groupName, out group))
                        {
                            group.Dirty = true;
                        }
                    }
                }
            }

            /// <summary>
            /// Returns false, asking for a full refresh, when parameters changed, the sample's list
            /// was replaced or resized, a changed transition is not cached at its recorded
            /// position, or its group name would change. All these checks run before any input is
            /// refreshed. Every touched group name is reported, even when the refresh found no
            /// difference.
            /// </summary>
            internal bool TryRefreshChangedInputs(Sample sample, IEnumerable<CompoundData> changed, bool useHeight, int areaLimit, HashSet<string> changedGroups)
            {
                if (!parametersInitialized || heightMode != useHeight || maxAreas != areaLimit ||
                    !ReferenceEquals(sourceData, sample.Data) || Rows.Length != (sample.Data?.Count ?? 0))
                {
                    return false;
                }
                var inputs = new List<JudgementTransitionInput>();
                foreach (var data in changed)
                {
                    JudgementTransitionInput input;
                    if (!sourceRows.TryGetValue(data, out input) ||
                        input.SourceIndex >= Rows.Length ||
                        !ReferenceEquals(sample.Data[input.SourceIndex], data) ||
                        input.GroupName != TransitionSettings.CommentBaseName(data.Comment, data.Compound?.Name))
                    {
                        return false;
                    }
                    inputs.Add(input);
                }
                foreach (var input in inputs)
                {
                    CachedJudgementGroup group;
                    if (!Groups.TryGetValue(input.GroupName, out group))
                    {
                        return false;
                    }
                    if (input.Refresh())
                    {
                        group.Dirty = true;
                    }
                    changedGroups.Add(input.GroupName);
                }
                return true;
            }

            /// <summary>
            /// Rows are grouped by name in Rows order. An existing group whose members are the same
            /// objects in the same order keeps its cached result; otherwise it gets the new list,
            /// is marked dirty and loses its warnings. For rows A(g1), B(g1), C(g2) after C moves
            /// to g1, g1 becomes [A,B,C] and dirty, and g2 is removed.
            /// </summary>
            private void RebuildMembership()
            {
                var current = new Dictionary<string, List<CompoundData>>(StringComparer.Ordinal);
                foreach (var row in Rows)
                {
                    if (row == null)
                    {
                        continue;
                    }
                    List<CompoundData> members;
                    if (!current.TryGetValue(row.GroupName, out members))
                    {
                        members = new List<CompoundData>();
                        current[row.GroupName] = members;
                    }
                    members.Add(row.Data);
                }

                foreach (var pair in current)
                {
                    CachedJudgementGroup group;
                    if (!Groups.TryGetValue(pair.Key, out group))
                    {
                        Groups[pair.Key] = new CachedJudgementGroup { Members = pair.Value };
                        continue;
                    }
                    if (group.Members.Count == pair.Value.Count &&
                        group.Members.Select((member, index) => ReferenceEquals(member, pair.Value[index])).All(same => same))
                    {
                        continue;
                    }
                    group.Members = pair.Value;
                    group.Dirty = true;
                    group.Warnings.Clear();
                    group.MemberWarnings.Clear();
                }

                foreach (var staleKey in Groups.Keys.Where(key => !current.ContainsKey(key)).ToArray())
                {
                    Groups.Remove(staleKey);
                }
            }
        }
    }
}
