/*
 * Builds a peak-area chart from measured samples. Build first has ParseAxis turn a JSON axis
 * specification into ordered sample labels and x-coordinates. It then turns the target text into
 * include/exclude rules, summarizes peak areas through LipidClassSummary, and lines each series up
 * with the axis order. CreateWorkbook lays that result out as a SpreadsheetGear workbook with four
 * sheets: chart, data, classification and notes. SupportTimeSeriesWindow shows that workbook and
 * can save it as .xlsx; the heatmap classes at the end only hold data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using SpreadsheetGear;
using SpreadsheetGear.Charts;
using SpreadsheetGear.Windows.Controls;
namespace ComponentAnalysisEditor
{
    internal static class SupportTimeSeries
    {
        /// <summary>
        /// The axis is parsed before any summarizing, so a bad specification fails fast.
        /// Cancellation is checked after parsing and before each series is filled. Every failure
        /// surfaces as InvalidOperationException with a user-facing message. The target is
        /// "class:Name", "all", "selected", or one compound name.
        /// </summary>
        internal static SupportTimeSeriesResult Build(IList<Sample> samples, IList<CompoundData> selected, IList<LipidClassRule> classification, string target, string specification, System.Threading.CancellationToken token)
        {
            if (samples == null || samples.Count == 0) throw new InvalidOperationException("Load the measured samples to plot.");
            if (samples.Any(sample => sample == null)) throw new InvalidOperationException("The chart cannot be created because the sample list contains an empty entry.");
            SupportTimeSeriesResult result = ParseAxis(samples, specification);
            token.ThrowIfCancellationRequested();

            // The rules from CreateRules serve two roles: the fallback classification, and in
            // compound mode the only list of valid compound names. Compound mode ignores the
            // classification argument entirely.
            var classes = LipidClassSummary.CreateRules(samples);
            IList<LipidClassRule> source = classification ?? classes;
            string selector = (target ?? "").Trim();
            List<LipidClassRule> rules;
            if (selector.StartsWith("class:", StringComparison.OrdinalIgnoreCase))
            {
                // Substring(6) drops the six-character "class:" prefix after the whole selector
                // was trimmed. For example, "class: PC " becomes "class: PC" and then "PC".
                string requested = selector.Substring(6).Trim();
                // Classes are matched case-insensitively but made distinct ordinally. If the table
                // holds both "PC" and "pc", two names result and the next check rejects the
                // request as ambiguous.
                var names = source.Where(rule => string.Equals(rule.LipidClass, requested, StringComparison.OrdinalIgnoreCase)).Select(rule => rule.LipidClass).Distinct(StringComparer.Ordinal).ToList();
                if (requested.Length == 0 || names.Count != 1) throw new InvalidOperationException("The requested class is missing or ambiguous in the classification table. Review the compound classifications, then specify the class name.");
                string exact = names[0];
                // Each rule is copied rather than edited, so the caller's table is untouched. A
                // rule stays included only if it was already included and its class matches
                // exactly, so earlier exclusions survive.
                rules = source.Select(rule => new LipidClassRule{Compound = rule.Compound, LipidClass = rule.LipidClass, Include = rule.Include && rule.LipidClass == exact, Basis = rule.Basis}).ToList();
                if (!rules.Any(rule => rule.Include)) throw new InvalidOperationException("The requested class contains no included compounds. Check the classification table.");
                result.Notes.Add("Valid measured peak areas were summed for included compounds in the class. Exclusions in the classification table were preserved.");
            }
            else
            {
                // "all" takes every compound and "selected" maps the selected items through
                // TransitionSettings.CommentBaseName. Any other text must match exactly one
                // compound case-insensitively. Selected names absent from the CreateRules list are
                // rejected below rather than silently dropped.
                var names = classes.Select(rule => rule.Compound).ToList();
                List<string> chosen;
                if (selector.Equals("all", StringComparison.OrdinalIgnoreCase)) chosen = names;
                else if (selector.Equals("selected", StringComparison.OrdinalIgnoreCase)) chosen = (selected ?? new List<CompoundData>()).Where(data => data != null && data.Compound != null).Select(TransitionSettings.CommentBaseName).Distinct(StringComparer.Ordinal).ToList();
                else chosen = names.Where(name => string.Equals(name, selector, StringComparison.OrdinalIgnoreCase)).ToList();
                // A single-name selector matching two compounds that differ only in case, such as
                // "PC 34:1" and "pc 34:1", gives a count of 2 and is refused.
                if (chosen.Count == 0 || chosen.Any(name => !names.Contains(name)) || (!selector.Equals("all", StringComparison.OrdinalIgnoreCase) && !selector.Equals("selected", StringComparison.OrdinalIgnoreCase) && chosen.Count != 1)) throw new InvalidOperationException("Specify a compound name, the selected compounds, or class:ClassName to plot.");
                var chosenSet = new HashSet<string>(chosen, StringComparer.Ordinal);
                // Setting LipidClass to the compound name makes each compound its own series in
                // the summary. Every compound is listed, with only the chosen ones included.
                rules = classes.Select(rule => new LipidClassRule{Compound = rule.Compound, LipidClass = rule.Compound, Include = chosenSet.Contains(rule.Compound), Basis = "Measured peak area by compound (no inferred class)"}).ToList();
            }
            LipidSummaryResult summary = LipidClassSummary.Summarize(samples, rules);
            // A separate copy is kept for the result, so the classification sheet does not share
            // rule objects with the list given to Summarize.
            result.Classification = rules.Select(rule => new LipidClassRule{Compound = rule.Compound, LipidClass = rule.LipidClass, Include = rule.Include, Basis = rule.Basis}).ToList();
            // Series names are the distinct classes of the included rules. Class mode yields one
            // series, and compound mode yields one series per chosen compound.
            List<string> requestedNames = rules.Where(rule => rule.Include).Select(rule => rule.LipidClass).Distinct(StringComparer.Ordinal).ToList();
            // 255 is the chart's series limit; the check runs before any sheet is built.
            if (requestedNames.Count > 255) throw new InvalidOperationException("A chart can display up to 255 series. Select compounds or specify a class.");
            // Rows are indexed first by sample and then by class. The inner ToDictionary throws if
            // one sample has two rows with the same class.
            var bySample = summary.Rows.GroupBy(row => row.Sample, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.ToDictionary(row => row.LipidClass, StringComparer.Ordinal), StringComparer.Ordinal);
            foreach (string name in requestedNames)
            {
                token.ThrowIfCancellationRequested();
                // Each series list follows result.Samples, so index i lines up with
                // Coordinates[i]. A missing sample or class gives null, never zero.
                result.Series[name] = result.Samples.Select(sample => { Dictionary<string, LipidClassRow> values; LipidClassRow row = null; if (bySample.TryGetValue(sample, out values)) values.TryGetValue(name, out row); return row == null ? (double?)null : row.Area; }).ToList();
            }
            // Fails only when every value of every series is null; a series that is partly empty
            // is still plotted.
            if (!result.Series.Values.Any(values => values.Any(value => value.HasValue))) throw new InvalidOperationException("No valid peak areas are available for the requested targets. Check the missing-value and exclusion reasons and the peak-picking results.");
            result.Notes.Add("Retention times, file timestamps, and sample numbers are not treated as experiment times. The x-axis uses the specified time mapping or explicit sample order.");
            result.Notes.Add("The y-axis shows peak area, not concentration or molar amount. Negative or non-finite values and missing quantifier transitions are treated as missing; missing values are not replaced with zero.");
            result.Notes.Add("Classification and summary names use Comment, falling back to the compound name only when Comment is empty. When no quan/qual or other role is specified, the lowest-ID representative transition for each Comment name is used across all samples. ID ties are resolved by compound name, Q1, Q2, and Q3 in string order. Multiple peaks of the representative are summed. Samples lacking that representative are treated as missing. Explicit role suffixes in Comment retain their existing aggregation rules.");
            result.Notes.Add("Measurements at the same time are shown individually. No averaging, interpolation, smoothing, or prediction is applied.");
            result.Notes.AddRange(summary.Notes);
            return result;
        }
        /// <summary>
        /// Two shapes are accepted: {"axis":"sample_order"} alone, or
        /// {"axis":"time","unit":"h","times":[{"sample":"1: A","time":0},...]} with exactly those
        /// keys. JavaScriptSerializer yields Dictionary&lt;string, object&gt; for objects and
        /// object[] for arrays, which the type checks below rely on.
        /// </summary>
        internal static SupportTimeSeriesResult ParseAxis(IList<Sample> samples, string specification)
        {
            if (string.IsNullOrWhiteSpace(specification)) throw new InvalidOperationException("A time series requires a time and unit for each sample. For example: Show A at 0 h, B at 2 h, and C at 8 h. To show only measurement order, request sample order.");
            Dictionary<string, object> root;
            // MaxJsonLength and RecursionLimit bound the input size and nesting depth. Parser
            // errors are rethrown as the same guidance message the other shape checks use.
            try { root = new JavaScriptSerializer{MaxJsonLength = 60000, RecursionLimit = 12}.DeserializeObject(specification) as Dictionary<string, object>; }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException) { throw new InvalidOperationException("A time series requires a time and unit for each sample. For example: Show A at 0 h, B at 2 h, and C at 8 h. To show only measurement order, request sample order."); }
            object axisObject;
            if (root == null || !root.TryGetValue("axis", out axisObject) || !(axisObject is string)) throw new InvalidOperationException("A time series requires a time and unit for each sample. For example: Show A at 0 h, B at 2 h, and C at 8 h. To show only measurement order, request sample order.");
            string axis = (string)axisObject;
            SupportTimeSeriesResult result = new SupportTimeSeriesResult();
            // Labels are 1-based, as in "1: Blank", so samples that share a name still get
            // distinct labels and distinct chart categories.
            var names = samples.Select((sample, index) => (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + ": " + sample.Name).ToList();
            if (axis == "sample_order")
            {
                // Any key besides "axis" is refused, so a time or unit is never silently ignored
                // in sample-order mode.
                if (root.Count != 1) throw new InvalidOperationException("Sample order cannot include times or units. To use a time axis, provide a sample-to-time mapping.");
                result.AxisLabel = "Sample order (not time)";
                result.Samples = names;
                // Sample order keeps the input order and uses coordinates 1 to n.
                result.Coordinates = Enumerable.Range(1, samples.Count).Select(i => (double)i).ToList();
                return result;
            }
            object unitObject, timesObject;
            // The time axis needs exactly three keys: axis, unit and a times array.
            if (axis != "time" || root.Count != 3 || !root.TryGetValue("unit", out unitObject) || !(unitObject is string) || !root.TryGetValue("times", out timesObject) || !(timesObject is object[])) throw new InvalidOperationException("A time series requires a time and unit for each sample. For example: Show A at 0 h, B at 2 h, and C at 8 h. To show only measurement order, request sample order.");
            string unit = ((string)unitObject).Trim();
            // The unit is inserted into the axis label, so it is limited to 1–24 characters with
            // no control characters.
            if (unit.Length == 0 || unit.Length > 24 || unit.Any(char.IsControl)) throw new InvalidOperationException("Specify a time unit, such as h, hours, or minutes.");
            object[] timeArray = (object[])timesObject;
            // The array length must equal the sample count. Together with the duplicate check
            // below, this means every sample gets exactly one time.
            if (timeArray.Length != samples.Count) throw new InvalidOperationException("Specify a time for every sample. A time series requires a time and unit for each sample. For example: Show A at 0 h, B at 2 h, and C at 8 h. To show only measurement order, request sample order.");
            var bySample = new Dictionary<int, double>();
            foreach (object timeObject in timeArray)
            {
                Dictionary<string, object> item = timeObject as Dictionary<string, object>;
                object sampleObject, value;
                // Each entry must have exactly the two keys, with a string sample and a numeric
                // time. JSON numbers arrive as int, long, decimal or double.
                if (item == null || item.Count != 2 || !item.TryGetValue("sample", out sampleObject) || !(sampleObject is string) || !item.TryGetValue("time", out value) || !(value is int || value is long || value is decimal || value is double)) throw new InvalidOperationException("A time series requires a time and unit for each sample. For example: Show A at 0 h, B at 2 h, and C at 8 h. To show only measurement order, request sample order.");
                string sampleName = (string)sampleObject;
                // The full "n: Name" label is tried first, then the bare name if exactly one
                // sample has it. With two samples named "QC", "QC" fails while "2: QC" resolves to
                // index 1.
                int sampleIndex = names.IndexOf(sampleName);
                if (sampleIndex < 0)
                {
                    var matches = samples.Select((sample, at) => new { sample, at }).Where(match => match.sample.Name == sampleName).ToList();
                    if (matches.Count != 1) throw new InvalidOperationException("The sample name in the time mapping is missing or duplicated. Include its number, for example 1: SampleName: " + sampleName);
                    sampleIndex = matches[0].at;
                }
                // Invariant culture keeps the conversion independent of the machine's decimal
                // separator.
                double coordinate = Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
                if (double.IsNaN(coordinate) || double.IsInfinity(coordinate)) throw new InvalidOperationException("Time must be a finite number.");
                if (bySample.ContainsKey(sampleIndex)) throw new InvalidOperationException("A time was specified more than once for this sample: " + sampleName);
                bySample.Add(sampleIndex, coordinate);
            }
            result.IsTime = true;
            result.AxisLabel = "Time (" + unit + ")";
            // Points are ordered by time, and ties are broken by original sample index. For
            // example, times 8, 0 and 0 for samples 1, 2 and 3 give the order 2, 3, 1, and the two
            // zeros stay separate points.
            foreach (var pair in bySample.OrderBy(pair => pair.Value).ThenBy(pair => pair.Key))
            {
                result.Samples.Add(names[pair.Key]);
                result.Coordinates.Add(pair.Value);
            }
            return result;
        }
        /// <summary>
        /// The data sheet has sample labels in column A, coordinates in B, and one series per
        /// column from C. Row 0 holds the headers and rows 1..n hold the samples. The chart reads
        /// those columns, so layout changes must be made in both places.
        /// </summary>
        internal static IWorkbook CreateWorkbook(SupportTimeSeriesResult result)
        {
            IWorkbook workbook = Factory.GetWorkbook(System.Globalization.CultureInfo.InvariantCulture);
            IWorksheet chart = workbook.Worksheets[0];
            chart.Name = "Charts";
            string chartTitle = result.IsTime ? "Measured peak area over time" : "Peak area by sample order";
            // SupportLipidWorkbook.Text is used for every text cell.
            SupportLipidWorkbook.Text(chart.Cells[0, 0], chartTitle);
            chart.Cells[0, 0].Font.Size = 18d;
            chart.Cells[0, 0].Font.Bold = true;
            SupportLipidWorkbook.Text(chart.Cells[1, 0], "Missing values are blank. No concentration conversion, inferred times, or interpolation is applied.");

            IWorksheet data = workbook.Worksheets.Add();
            data.Name = "Measurements and X-axis";
            SupportLipidWorkbook.Text(data.Cells[0, 0], "Sample");
            SupportLipidWorkbook.Text(data.Cells[0, 1], result.AxisLabel);
            var seriesNames = result.Series.Keys.ToList();
            for (int series = 0; series < seriesNames.Count; series++) SupportLipidWorkbook.Text(data.Cells[0, series + 2], seriesNames[series]);
            for (int sampleIndex = 0; sampleIndex < result.Samples.Count; sampleIndex++)
            {
                SupportLipidWorkbook.Text(data.Cells[sampleIndex + 1, 0], result.Samples[sampleIndex]);
                data.Cells[sampleIndex + 1, 1].Value = result.Coordinates[sampleIndex];
                for (int series = 0; series < seriesNames.Count; series++)
                {
                    double? value = result.Series[seriesNames[series]][sampleIndex];
                    // A null value leaves the cell blank, which with DisplayBlanksAs.NotPlotted
                    // keeps missing points off the chart instead of drawing zeros. The number
                    // format is applied either way.
                    if (value.HasValue) data.Cells[sampleIndex + 1, series + 2].Value = value.Value;
                    data.Cells[sampleIndex + 1, series + 2].NumberFormat = "0.0000";
                }
            }
            // AutoFit covers the header row plus every sample row across the label, axis and
            // series columns.
            data.Cells[0, 0, result.Samples.Count, seriesNames.Count + 1].Columns.AutoFit();

            IChart native = chart.Shapes.AddChart(12d, 50d, 800d, 390d).Chart;
            // A scatter-with-lines chart spaces points by their numeric times. Sample order uses
            // clustered columns, with one category per label.
            native.ChartType = result.IsTime ? ChartType.XYScatterLines : ChartType.ColumnClustered;
            native.DisplayBlanksAs = DisplayBlanksAs.NotPlotted;
            // The range starts at column C on the header row, so each column becomes one series
            // named from its header.
            native.SetSourceData(data.Cells[0, 2, result.Samples.Count, seriesNames.Count + 1], RowCol.Columns);
            native.HasTitle = true;
            native.ChartTitle.Text = chartTitle;
            native.Axes[AxisType.Category].HasTitle = true;
            native.Axes[AxisType.Category].AxisTitle.Text = result.AxisLabel;
            native.Axes[AxisType.Value].HasTitle = true;
            native.Axes[AxisType.Value].AxisTitle.Text = "Peak area";
            // Time charts take numeric x-values from column B, and sample-order charts take the
            // labels in column A. The formula's rows 2 to n+1 are the A1-style form of zero-based
            // rows 1..n.
            string xColumn = result.IsTime ? "B" : "A";
            for (int series = 0; series < native.SeriesCollection.Count; series++)
                native.SeriesCollection[series].XValues = "='Measurements and X-axis'!$" + xColumn + "$2:$" + xColumn + "$" + (result.Samples.Count + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);

            IWorksheet map = workbook.Worksheets.Add();
            map.Name = "Classification and Inclusion";
            string[] headers = new string[] { "Compound", "Series / class", "Inclusion", "Basis" };
            for (int i = 0; i < headers.Length; i++) SupportLipidWorkbook.Text(map.Cells[0, i], headers[i]);
            for (int i = 0; i < result.Classification.Count; i++)
            {
                var rule = result.Classification[i];
                SupportLipidWorkbook.Text(map.Cells[i + 1, 0], rule.Compound);
                SupportLipidWorkbook.Text(map.Cells[i + 1, 1], rule.LipidClass);
                SupportLipidWorkbook.Text(map.Cells[i + 1, 2], rule.Include ? "Include" : "Exclude");
                SupportLipidWorkbook.Text(map.Cells[i + 1, 3], rule.Basis);
            }
            // The classification table has one row per rule after the header, across four columns.
            map.Cells[0, 0, result.Classification.Count, 3].Columns.AutoFit();

            IWorksheet notes = workbook.Worksheets.Add();
            notes.Name = "Definitions and Exclusions";
            notes.Cells[0, 0].ColumnWidth = 110d;
            for (int i = 0; i < result.Notes.Count; i++) SupportLipidWorkbook.Text(notes.Cells[i, 0], result.Notes[i]);
            // Selecting the chart sheet makes it the active sheet when the workbook opens.
            chart.Select();
            return workbook;
        }
    }
    /// <summary>
    /// Builds its workbook once from a finished result and only reads it afterwards. Access to the
    /// WorkbookView's workbook is wrapped in GetLock/ReleaseLock, as SpreadsheetGear requires.
    /// </summary>
    internal sealed class SupportTimeSeriesWindow : Window
    {
        private readonly WorkbookView workbookView;
        internal SupportTimeSeriesWindow(SupportTimeSeriesResult result)
        {
            Title = "AI support — " + (result.IsTime ? "Time-series Chart" : "Sample-order Chart");
            Width = 1180d;
            Height = 760d;
            MinWidth = 720d;
            MinHeight = 430d;
            // The window opens without taking focus from the editor and does not stay above other
            // windows.
            ShowActivated = false;
            ShowInTaskbar = true;
            Topmost = false;
            var root = new DockPanel { Margin = new Thickness(10d) };
            var toolbar = new DockPanel { Margin = new Thickness(0d, 0d, 0d, 8d) };
            var exportButton = new Button { Content = "Save as Excel", Padding = new Thickness(12d, 5d, 12d, 5d) };
            var status = new TextBlock { Text = "The sheets show measurements, x-axis mappings, and exclusion reasons. The original analysis data is unchanged.", Margin = new Thickness(12d, 0d, 0d, 0d), TextWrapping = TextWrapping.Wrap };
            workbookView = new WorkbookView { ActiveWorkbook = SupportTimeSeries.CreateWorkbook(result) };
            workbookView.GetLock();
            // The lock is released in finally, so a failed sheet lookup cannot leave the view
            // locked.
            try { workbookView.ActiveWorksheet = workbookView.ActiveWorkbook.Worksheets["Charts"]; }
            finally { workbookView.ReleaseLock(); }
            exportButton.Click += delegate
            {
                var dialog = new SaveFileDialog { Filter = "Excel Workbook (*.xlsx)|*.xlsx", FileName = "Peak Area Chart.xlsx", AddExtension = true, DefaultExt = ".xlsx" };
                // Cancelling the dialog returns before the lock is taken.
                if (dialog.ShowDialog(this) != true) return;
                workbookView.GetLock();
                try
                {
                    // The workbook is written through AtomicFile.Write's stream callback in Open
                    // XML format. Any error is shown in the status text instead of propagating out
                    // of the click handler.
                    AtomicFile.Write(dialog.FileName, stream => workbookView.ActiveWorkbook.SaveToStream(stream, FileFormat.OpenXMLWorkbook));
                    status.Text = "Saved.";
                }
                catch (Exception ex) { status.Text = "Could not save: " + ex.Message; }
                finally { workbookView.ReleaseLock(); }
            };
            // The button docks left and the status text fills the rest of the toolbar. The
            // workbook view, added last, fills the space below the toolbar.
            DockPanel.SetDock(exportButton, Dock.Left);
            toolbar.Children.Add(exportButton);
            toolbar.Children.Add(status);
            DockPanel.SetDock(toolbar, Dock.Top);
            root.Children.Add(toolbar);
            root.Children.Add(workbookView);
            Content = root;
        }
    }
    /// <summary>
    /// Holds one heatmap row: a name and two nullable value lists, Raw and Values. Nothing in this
    /// code fills them.
    /// </summary>
    internal sealed class SupportHeatmapRow
    {
        internal string Name;
        internal List<double?> Raw = new List<double?>();
        internal List<double?> Values = new List<double?>();
    }
    /// <summary>
    /// Heatmap data: a RowZScore flag, Minimum and Maximum bounds, sample labels, rows and notes,
    /// with each list initialized empty so callers can append directly.
    /// </summary>
    internal sealed class SupportHeatmapResult
    {
        internal bool RowZScore;
        internal double Minimum;
        internal double Maximum;
        internal List<string> Samples = new List<string>();
        internal List<SupportHeatmapRow> Rows = new List<SupportHeatmapRow>();
        internal List<string> Notes = new List<string>();
    }
}
