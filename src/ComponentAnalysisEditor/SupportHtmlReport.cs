/*
 * Turns selected compound or class series into a peak-area heatmap and writes it as one
 * self-contained HTML page. Build normalizes the mode, caps the sample count, and gets rows in
 * sample order from SupportTimeSeries.Build. FromSeries validates those rows, can convert each row
 * to within-row z-scores, sets the shared color range and collects notes. CreateHtml renders that
 * result and colors cells through Fraction and Color. Every size limit throws
 * InvalidOperationException instead of truncating, so a report is either complete or not produced.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
namespace ComponentAnalysisEditor
{
    internal static class SupportHtmlReport
    {
        /// <summary>
        /// Each limit is enforced by throwing. At full width the cell limit binds first: 255 rows
        /// by 240 samples is 61,200 cells, so at 240 samples only 125 rows fit.
        /// </summary>
        internal const int MaxRows = 255;
        internal const int MaxSamples = 240;
        internal const int MaxCells = 30000;
        internal const int MaxHtmlCharacters = 4000000;

        internal static SupportHeatmapResult Build(IList<Sample> samples, IList<CompoundData> selected, IList<LipidClassRule> classification, string target, string mode, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // The mode is trimmed and lower-cased, so " Row_ZScore " selects z-scores, null or
            // blank means raw, and anything else throws.
            string normalized = string.IsNullOrWhiteSpace(mode) ? "raw" : mode.Trim().ToLowerInvariant();
            if (normalized != "raw" && normalized != "row_zscore") throw new InvalidOperationException("Specify raw (peak area) or row_zscore (within-row z-score) for the heatmap values.");
            // Checked before the series are built, so an oversized selection fails early;
            // FromSeries checks again against the built result.
            if (samples != null && samples.Count > MaxSamples) throw new InvalidOperationException("The HTML heatmap supports up to " + MaxSamples + " samples. There are currently " + samples.Count + " samples. Select fewer samples; no data has been omitted.");
            // The normalized mode becomes the rowZScore flag.
            return FromSeries(SupportTimeSeries.Build(samples, selected, classification, target, "{\"axis\":\"sample_order\"}", token), normalized == "row_zscore", token);
        }

        /// <summary>
        /// Each series entry becomes one row, in source order. Raw keeps the peak areas unchanged,
        /// and Values holds what is colored and printed.
        /// </summary>
        internal static SupportHeatmapResult FromSeries(SupportTimeSeriesResult source, bool rowZScore, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (source == null || source.Samples.Count == 0 || source.Series.Count == 0) throw new InvalidOperationException("No measured values are available for the heatmap.");
            // The product is taken as long so it cannot overflow int before the comparison with
            // MaxCells.
            if (source.Samples.Count > MaxSamples || source.Series.Count > MaxRows || (long)source.Series.Count * source.Samples.Count > MaxCells) throw new InvalidOperationException("The HTML heatmap supports up to " + MaxRows + " rows, " + MaxSamples + " samples, and " + MaxCells + " cells. There are currently " + source.Series.Count + " rows and " + source.Samples.Count + " samples. Select fewer compounds or classes; no data has been omitted.");
            SupportHeatmapResult result = new SupportHeatmapResult { RowZScore = rowZScore, Samples = source.Samples.ToList() };
            foreach (var item in source.Series)
            {
                token.ThrowIfCancellationRequested();
                // A row needs exactly one entry per sample, and each present value must be finite
                // and non-negative. One bad row fails the whole heatmap, while nulls are allowed
                // and stay missing.
                if (item.Value == null || item.Value.Count != result.Samples.Count || item.Value.Any(v => v.HasValue && (double.IsNaN(v.Value) || double.IsInfinity(v.Value) || v.Value < 0))) throw new InvalidOperationException("The number of measurements or the peak areas are invalid. Check the missing-value and exclusion reasons.");
                SupportHeatmapRow row = new SupportHeatmapRow { Name = item.Key, Raw = item.Value.ToList() };
                // Both branches keep nulls at the same positions, so a cell has a displayed value
                // exactly when it has an original peak area.
                row.Values = rowZScore ? ZScores(row.Raw) : row.Raw.ToList();
                result.Rows.Add(row);
            }
            List<double> values = result.Rows.SelectMany(row => row.Values).Where(value => value.HasValue).Select(value => value.Value).ToList();
            if (values.Count == 0) throw new InvalidOperationException("The heatmap cannot be displayed because no valid peak areas are available.");
            if (rowZScore)
            {
                // The z-score range is symmetric about zero. With scores from -1.2 to 2.0, the
                // range is -2.0 to 2.0, so zero stays white and both signs share one intensity
                // scale.
                double limit = values.Max(value => Math.Abs(value));
                result.Minimum = -limit; result.Maximum = limit;
            }
            else
            {
                result.Minimum = values.Min(); result.Maximum = values.Max();
            }
            result.Notes.Add("Columns follow the current sample order, not experiment or elapsed time. Rows are not reordered or clustered.");
            result.Notes.Add("Values are peak areas, with no conversion to concentration ratios, molar amounts, or mass. Negative or non-finite values and missing quantifier transitions are treated as missing. Missing values are blank, not replaced with zero. Valid measured zeros are displayed as numeric zero.");
            result.Notes.Add(rowZScore ? "Within-row z-score = (peak area - row mean) / row standard deviation. Only valid, non-missing values are used. The standard deviation uses N valid values as the denominator (population standard deviation). Rows with one valid value or a constant value have a z-score of zero. Scores show relative differences within a row, not peak area differences between rows." : "All cells use a shared linear color scale. White is the minimum peak area and blue is the maximum. If all values are equal, all cells are white.");
            // Source notes that begin with any of these three prefixes are dropped; the rest
            // follow the heatmap notes in their original order.
            result.Notes.AddRange(source.Notes.Where(note => !note.StartsWith("Retention times, file timestamps", StringComparison.Ordinal) && !note.StartsWith("The y-axis shows peak area", StringComparison.Ordinal) && !note.StartsWith("Measurements at the same time", StringComparison.Ordinal)));
            return result;
        }

        /// <summary>
        /// Gives population z-scores over the present values. Values are first divided by the row
        /// maximum, which leaves z-scores unchanged and keeps them between 0 and 1 before squaring.
        /// Example: 2, null, 4, 6 scales to 1/3, 2/3, 1, with mean 2/3 and deviation about 0.272,
        /// which gives about -1.22, null, 0, 1.22.
        /// </summary>
        private static List<double?> ZScores(IList<double?> values)
        {
            List<double> kept = values.Where(value => value.HasValue).Select(value => value.Value).ToList();
            if (kept.Count == 0) return values.Select(value => ((double?)null)).ToList();
            double scale = kept.Max();
            // A zero maximum with non-negative input means every present value is zero, so each
            // one scores 0.
            if (scale == 0) return values.Select(value => value.HasValue ? 0 : ((double?)null)).ToList();
            double mean = kept.Average(value => value / scale);
            double deviation = Math.Sqrt(kept.Average(value => { double q = value / scale - mean; return q * q; }));
            // A single present value or a constant row has deviation 0, and each present value
            // then scores 0 instead of dividing by zero.
            return values.Select(value => value.HasValue ? (deviation == 0 ? 0 : (value.Value / scale - mean) / deviation) : ((double?)null)).ToList();
        }

        /// <summary>
        /// The Content-Security-Policy allows only inline styles and blocks scripts, objects,
        /// frames and fetches. All text taken from the data passes through Encode.
        /// </summary>
        internal static string CreateHtml(SupportHeatmapResult result, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (result == null) throw new ArgumentNullException("result");
            StringBuilder html = new StringBuilder();
            html.Append("<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\">")
                .Append("<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; style-src 'unsafe-inline'; script-src 'none'; object-src 'none'; frame-src 'none'; connect-src 'none'\">")
                .Append("<title>AI support Heatmap</title><style>body{font-family:Meiryo,sans-serif;margin:24px;color:#243746;background:#fff}h1{font-size:24px;margin-bottom:8px}p,li{font-size:13px;line-height:1.6}.summary{color:#526574}.scroll{overflow:auto;border:1px solid #ccd6df;margin-top:16px}table{border-collapse:collapse;font-size:12px}th,td{border:1px solid #d4dde5;padding:9px;text-align:right;min-width:65px}th{background:#edf3f7;color:#203749;text-align:left;max-width:200px;word-wrap:break-word}.missing{background:#ededed}.legend{margin:16px 0}.legend span{display:inline-block;padding:6px 12px;border:1px solid #bbc8d2}h2{font-size:16px;margin-top:24px}.note{max-width:1100px}caption{text-align:left;padding:10px;font-size:13px}td{white-space:nowrap}</style></head><body>")
                .Append("<h1>Measured peak area heatmap</h1><p class=\"summary\">").Append(result.Rows.Count).Append(" rows x ").Append(result.Samples.Count).Append(" samples / ").Append(result.RowZScore ? "Within-row z-score" : "Peak area (shared linear color scale)").Append(". Columns follow sample order. Hover over a cell to see its original peak area and displayed value.</p>");
            html.Append("<div class=\"legend\">Color scale: ");
            // In z-score mode the legend shows blue, white and red swatches at Minimum, 0 and
            // Maximum; raw mode shows only the two ends.
            foreach (double value in result.RowZScore ? new[] { result.Minimum, 0, result.Maximum } : new[] { result.Minimum, result.Maximum })
                html.Append("<span style=\"background:").Append(Color(result, value)).Append(";color:").Append(Foreground(result, value)).Append("\">").Append(Encode(Format(value))).Append("</span> ");
            html.Append("<span class=\"missing\">Blank: missing</span></div><div class=\"scroll\"><table><caption>")
                .Append(result.RowZScore ? "Displayed values: within-row z-scores (population standard deviation; valid values only)" : "Displayed values: peak area")
                .Append("</caption><thead><tr><th scope=\"col\">Compound / class</th>");
            foreach (string sample in result.Samples) html.Append("<th scope=\"col\">").Append(Encode(sample)).Append("</th>");
            html.Append("</tr></thead><tbody>");
            foreach (SupportHeatmapRow row in result.Rows)
            {
                token.ThrowIfCancellationRequested();
                // The loop below indexes Raw and Values by sample position, and CreateHtml accepts
                // any result, so misaligned lists are rejected here.
                if (row.Raw.Count != result.Samples.Count || row.Values.Count != result.Samples.Count) throw new InvalidOperationException("The number of heatmap measurements does not match the number of samples.");
                html.Append("<tr><th scope=\"row\">").Append(Encode(row.Name)).Append("</th>");
                for (int index = 0; index < result.Samples.Count; index++)
                {
                    string cell = row.Name + " / " + result.Samples[index];
                    if (!row.Values[index].HasValue) html.Append("<td class=\"missing\" title=\"").Append(Encode(cell + ": missing (no original peak area)")).Append("\"></td>");
                    else
                    {
                        double value = row.Values[index].Value;
                        // The tooltip uses G17 so the exact double round-trips; the cell text uses
                        // six significant digits.
                        string tooltip = cell + " / Original peak area: " + row.Raw[index].Value.ToString("G17", CultureInfo.InvariantCulture) + " / " + (result.RowZScore ? "Within-row z-score: " : "Displayed value: ") + value.ToString("G17", CultureInfo.InvariantCulture);
                        html.Append("<td style=\"background:").Append(Color(result, value)).Append(";color:").Append(Foreground(result, value)).Append("\" title=\"").Append(Encode(tooltip)).Append("\">").Append(Encode(Format(value))).Append("</td>");
                    }
                }
                html.Append("</tr>");
                // The size is checked after each row and each note, so an oversized page stops as
                // soon as it passes the limit.
                CheckHtmlSize(html.Length);
            }
            html.Append("</tbody></table></div><h2>Definitions and Review Notes</h2><ul class=\"note\">");
            foreach (string note in result.Notes) { html.Append("<li>").Append(Encode(note)).Append("</li>"); CheckHtmlSize(html.Length); }
            html.Append("</ul></body></html>");
            CheckHtmlSize(html.Length);
            return html.ToString();
        }

        private static void CheckHtmlSize(int length)
        {
            if (length > MaxHtmlCharacters) throw new InvalidOperationException("The HTML report exceeds the display limit of " + MaxHtmlCharacters + " characters. Select fewer compounds or classes; no data has been omitted.");
        }
        /// <summary>
        /// A null string is written as empty. HtmlEncode also escapes quotes, which lets the same
        /// call serve the title attributes.
        /// </summary>
        private static string Encode(string text) { return WebUtility.HtmlEncode(text ?? ""); }
        private static string Format(double value) { return value.ToString("G6", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Maps a value to an intensity from 0 to 1. In z-score mode it is the magnitude over
        /// Maximum. In raw mode it is linear between the bounds: with bounds 10 and 110, a value of
        /// 60 gives 0.5. Equal bounds give 0.
        /// </summary>
        private static double Fraction(SupportHeatmapResult result, double value)
        {
            if (result.RowZScore) return result.Maximum == 0 ? 0 : Math.Min(1, Math.Abs(value) / result.Maximum);
            return result.Maximum == result.Minimum ? 0 : Math.Max(0, Math.Min(1, (value - result.Minimum) / (result.Maximum - result.Minimum)));
        }
        /// <summary>
        /// Above 0.68 intensity the fill is dark enough that the text switches to white.
        /// </summary>
        private static string Foreground(SupportHeatmapResult result, double value) { return Fraction(result, value) > 0.68 ? "#ffffff" : "#243746"; }
        /// <summary>
        /// Blends each channel from 255 toward a target: #1e68ac for raw values and non-positive
        /// z-scores, #b83e46 for positive z-scores. Fraction 0 gives #ffffff and fraction 1 gives
        /// the target.
        /// </summary>
        private static string Color(SupportHeatmapResult result, double value)
        {
            double fraction = Fraction(result, value);
            int red = result.RowZScore && value > 0 ? 184 : 30;
            int green = result.RowZScore && value > 0 ? 62 : 104;
            int blue = result.RowZScore && value > 0 ? 70 : 172;
            return "#" + ((int)Math.Round(255 + (red - 255) * fraction)).ToString("x2", CultureInfo.InvariantCulture) + ((int)Math.Round(255 + (green - 255) * fraction)).ToString("x2", CultureInfo.InvariantCulture) + ((int)Math.Round(255 + (blue - 255) * fraction)).ToString("x2", CultureInfo.InvariantCulture);
        }
    }
}
