/*
 * Builds the chart output for a class summary and reads the edited classification table back. Add
 * creates the "Charts", "Class Share Data" and "Pie Chart Data" sheets and adds the stacked chart
 * before the pie chart. SelectPieSample relies on those sheet names and on the pie being the shape
 * at index 1, so it can only refill the pie after Add has run. ReadEditedRules is independent of
 * the charts and compares the "Classification" sheet row by row with the rules it was built from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SpreadsheetGear;

namespace ComponentAnalysisEditor
{
    internal static class SupportSummaryCharts
    {
        /// <summary>Class composition graphs and selectable pie data.</summary>
        internal static void Add(IWorkbook workbook, LipidSummaryResult result)
        {
            IWorksheet ch = workbook.Worksheets.Add(); ch.Name = "Charts";
            SupportLipidWorkbook.Text(ch.Cells[0, 0], "Peak area share by class (%)");
            SupportLipidWorkbook.Text(ch.Cells[1, 0],
                "The denominator is the valid peak area in each sample. These are not concentration, molar, or mass ratios. A zero denominator is shown as missing.");
            ch.Cells[0, 0].Font.Size = 18; ch.Cells[0, 0].Font.Bold = true;
            ch.Cells[1, 0, 2, 15].Merge(); ch.Cells[1, 0].WrapText = true;

            // Samples keep their first-appearance order, while classes are sorted ordinally.
            // SelectPieSample repeats the same class ordering so that its rows line up with the
            // pie sheet.
            var samples = result.Rows.Select(r => r.Sample).Distinct().ToList();
            var classes = result.Rows.Select(r => r.LipidClass).Distinct().OrderBy(x => x, StringComparer.Ordinal).ToList();
            // Each sample's rows are keyed by class. Two rows with the same class in one sample
            // would make the inner ToDictionary throw.
            var lookup = result.Rows.GroupBy(r => r.Sample, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.ToDictionary(r => r.LipidClass, StringComparer.Ordinal), StringComparer.Ordinal);

            IWorksheet data = workbook.Worksheets.Add(); data.Name = "Class Share Data";
            SupportLipidWorkbook.Text(data.Cells[0, 0], "Sample");
            for (int j = 0; j < classes.Count; j++) SupportLipidWorkbook.Text(data.Cells[0, j + 1], classes[j]);
            for (int i = 0; i < samples.Count; i++)
            {
                SupportLipidWorkbook.Text(data.Cells[i + 1, 0], samples[i]);
                var summary = lookup[samples[i]];
                // If no class in a sample has a Percent, that sample's cells stay empty, and with
                // DisplayBlanksAs.NotPlotted it shows as missing. Otherwise a class absent from
                // the sample is written as 0. Percent 25 is stored as 0.25 and displayed as
                // 25.00%.
                bool any = summary.Values.Any(r => r.Percent != null);
                for (int j = 0; j < classes.Count; j++)
                {
                    summary.TryGetValue(classes[j], out var row);
                    if (any) data.Cells[i + 1, j + 1].Value = (row?.Percent ?? 0.0) / 100.0;
                    data.Cells[i + 1, j + 1].NumberFormat = "0.00%";
                }
            }
            // Math.Max keeps the AutoFit range on the header row even when there are no samples.
            data.Cells[0, 0, Math.Max(0, samples.Count), classes.Count].Columns.AutoFit();
            // In this case no charts and no pie data sheet are created, so a later SelectPieSample
            // call returns without doing anything.
            if (samples.Count == 0 || classes.Count == 0)
            {
                SupportLipidWorkbook.Text(ch.Cells[4, 0], "No compounds are included. Check the inclusion settings in the classification table.");
                ch.Select();
                return;
            }

            var stacked = ch.Shapes.AddChart(12, 65, 485, 375).Chart;
            stacked.ChartType = SpreadsheetGear.Charts.ChartType.ColumnStacked100;
            // The source range has the sample names in column 0 and one class per column. With
            // Columns, each class becomes a series, and the 100% stacking scales each sample's
            // column to full height.
            stacked.SetSourceData(data.Cells[0, 0, samples.Count, classes.Count], SpreadsheetGear.Charts.RowCol.Columns);
            stacked.HasTitle = true;
            stacked.ChartTitle.Text = "Class composition by sample (valid peak area share)";
            stacked.DisplayBlanksAs = SpreadsheetGear.Charts.DisplayBlanksAs.NotPlotted;
            var axis = stacked.Axes[SpreadsheetGear.Charts.AxisType.Value];
            axis.MinimumScale = 0; axis.MaximumScale = 1; axis.TickLabels.NumberFormat = "0%";
            axis.HasTitle = true; axis.AxisTitle.Text = "Peak area share (%)";
            // Labels are added only for small tables: 12 samples by 8 classes gets labels, while
            // 13 samples or 9 classes gets none.
            if (samples.Count <= 12 && classes.Count <= 8)
            {
                for (int si = 0; si < stacked.SeriesCollection.Count; si++)
                {
                    var s = stacked.SeriesCollection[si];
                    s.HasDataLabels = true; s.DataLabels.NumberFormat = "0.0%"; s.DataLabels.ShowValue = true;
                }
            }

            IWorksheet pie = workbook.Worksheets.Add(); pie.Name = "Pie Chart Data";
            SupportLipidWorkbook.Text(pie.Cells[0, 0], "Class"); SupportLipidWorkbook.Text(pie.Cells[0, 1], "Peak area share");
            // Only the class names are written here. The values in column 1 are filled in by
            // SelectPieSample at the end of Add.
            for (int i = 0; i < classes.Count; i++) SupportLipidWorkbook.Text(pie.Cells[i + 1, 0], classes[i]);
            var pieChart = ch.Shapes.AddChart(509, 65, 300, 375).Chart;
            pieChart.ChartType = SpreadsheetGear.Charts.ChartType.Pie;
            pieChart.SetSourceData(pie.Cells[0, 0, classes.Count, 1], SpreadsheetGear.Charts.RowCol.Columns);
            pieChart.HasTitle = true;
            pieChart.SeriesCollection[0].HasDataLabels = true;
            pieChart.SeriesCollection[0].DataLabels.ShowPercentage = true;
            pieChart.SeriesCollection[0].DataLabels.ShowValue = false;
            pieChart.SeriesCollection[0].DataLabels.NumberFormat = "0.0%";
            // Samples is non-empty at this point, so DefaultSample returns a real sample name.
            SelectPieSample(workbook, result, DefaultSample(result));
            SupportLipidWorkbook.Text(ch.Cells[34, 0], "Select a sample above to change the pie chart. Aggregation prioritizes Comment and uses a common representative when no role is specified. The sheets show the selected transitions, values, classification basis, and exclusion reasons.");
            ch.Select();
        }

        internal static string DefaultSample(LipidSummaryResult result)
        {
            // Prefers the first row that has a Percent and falls back to the first row of any
            // kind. It returns null when there are no rows.
            var s = result.Rows.FirstOrDefault(r => r.Percent != null)?.Sample
                ?? result.Rows.FirstOrDefault()?.Sample;
            return s;
        }

        internal static void SelectPieSample(IWorkbook workbook, LipidSummaryResult result, string sample)
        {
            // A missing pie sheet, as after an empty Add, is a silent no-op, but an unknown sample
            // throws.
            var sheet = workbook.Worksheets["Pie Chart Data"]; if (sheet == null) return;
            var rows = result.Rows.Where(r => r.Sample == sample).ToList();
            if (rows.Count == 0) throw new InvalidOperationException("The sample selected for the pie chart is not in the summary results.");
            var classes = result.Rows.Select(r => r.LipidClass).Distinct().OrderBy(x => x, StringComparer.Ordinal).ToList();
            bool haveData = rows.Any(r => r.Percent != null);
            for (int i = 0; i < classes.Count; i++)
            {
                // The cell is cleared before the conditional write, so a sample with no valid data
                // leaves blanks rather than the previous sample's values.
                sheet.Cells[i + 1, 1].ClearContents();
                if (haveData) sheet.Cells[i + 1, 1].Value = (rows.FirstOrDefault(r => r.LipidClass == classes[i])?.Percent ?? 0.0) / 100.0;
                sheet.Cells[i + 1, 1].NumberFormat = "0.00%";
            }
            // The title is set on the shape at index 1, which is the pie chart because Add created
            // the stacked chart first.
            workbook.Worksheets["Charts"].Shapes[1].Chart.ChartTitle.Text = sample + (haveData ? ": Peak area share (%)" :
                ": share unavailable because valid peak area is zero");
        }

        /// <summary>Reads the classification sheet after a user edit.</summary>
        internal static List<LipidClassRule> ReadEditedRules(IWorkbook workbook, IList<LipidClassRule> original)
        {
            // Row 0 is the header, so rule r is read from row r+1, in columns 0 to 3. The compound
            // cell must match exactly, so row order and names are fixed to the original list.
            IWorksheet sheet = workbook.Worksheets["Classification"]; if (sheet == null)
                throw new InvalidOperationException("The Classification sheet is missing.");
            var result = new List<LipidClassRule>();
            for (int r = 0; r < original.Count; r++)
            {
                int row = r + 1;
                for (int c = 0; c < 4; c++)
                    if (sheet.Cells[row, c].HasFormula)
                        throw new InvalidOperationException("Formulas are not allowed in the classification table. Enter class names as text.");
                if (sheet.Cells[row, 0].Text != original[r].Compound)
                    throw new InvalidOperationException("Compound names and row order in the classification table cannot be changed. Edit only the class and inclusion settings.");
                string lipidClass = sheet.Cells[row, 1].Text.Trim();
                string include = sheet.Cells[row, 2].Text.Trim();
                // The two non-English spellings are normalized to Include and Exclude before
                // validation.
                if (include == "含む") include = "Include"; else if (include == "除外") include = "Exclude";
                if (lipidClass.Length == 0 || lipidClass.Length > 120 || lipidClass.Any(char.IsControl))
                    throw new InvalidOperationException("Class names in the classification table must contain 1 to 120 characters.");
                if (include != "Include" && include != "Exclude")
                    throw new InvalidOperationException("Enter Include or Exclude for the inclusion setting.");
                string basis = original[r].Basis ?? "";
                // The basis gets the review prefix only when the class or the inclusion changed.
                // If the original basis already carries a prefix, the new one is added in front of
                // it.
                if (lipidClass != original[r].LipidClass || (include == "Include") != original[r].Include)
                    basis = "Reviewed or changed by the user in the classification table. Previous basis: " + basis;
                result.Add(new LipidClassRule { Compound = original[r].Compound, LipidClass = lipidClass, Include = include == "Include", Basis = basis });
            }
            // used is one past the last used row. With 5 rules in rows 1–5 and a used range
            // covering rows 0–7, used is 8 and rows 6–7 are checked. Any text in columns 0–3 of
            // those rows is treated as an added compound.
            int used = sheet.UsedRange.Row + sheet.UsedRange.RowCount;
            for (int extra = original.Count + 1; extra < used; extra++)
                if (Enumerable.Range(0, 4).Any(c => !string.IsNullOrWhiteSpace(sheet.Cells[extra, c].Text)))
                    throw new InvalidOperationException("Compounds cannot be added to the classification table. Load the measured data, then classify it again.");
            return result;
        }
    }
}
