/*
 * Exercises the series and report builders on the shared lipid samples. A time series orders
 * samples by mapped times and plots class areas. Its export workbook is saved, and the scatter
 * chart inside it is read back through NPOI. An HTML heat map turns each compound's values into
 * row z-scores. A retention-time sheet is matched against the loaded compounds and then quantified
 * around each found apex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ComponentAnalysisEditor;
using NPOI.XSSF.UserModel;
using Xunit;

namespace MCAT.Tests
{
    // Time series and HTML heat map.
    public partial class AnalysisTests
    {
        [Fact]
        public void TimeSeriesPlotsClassAreasAlongMappedTimes()
        {
            var samples = LipidSamples();
            var series = SupportTimeSeries.Build(samples, null, null, "class:pc",
                "{\"axis\":\"time\",\"unit\":\"h\",\"times\":[{\"sample\":\"S1\",\"time\":8},{\"sample\":\"2: S2\",\"time\":0}]}", CancellationToken.None);
            // Samples come back sorted by their mapped time, not in load order: S2 at 0 h comes
            // before S1 at 8 h. Both keep their "n: name" labels, and S1 was matched by its bare
            // name.
            Assert.Equal(new[] { "2: S2", "1: S1" }, series.Samples);
            Assert.Equal(new[] { 0.0, 8.0 }, series.Coordinates);
            Assert.Equal("Time (h)", series.AxisLabel);
            // PC 15:0 is the internal standard named by PC 34:1, so the PC series holds only PC
            // 34:1's integral, one value per sample in time order.
            Assert.Equal(new double?[] { samples[1].Data[0].Areas[0].Integral, samples[0].Data[0].Areas[0].Integral }, series.Series["PC"]);   // the ISTD stays excluded
            // Both calls are expected to throw. The first maps a time for S1 only, and the second
            // names a class, TG, that no loaded compound carries.
            Assert.Throws<InvalidOperationException>(() => SupportTimeSeries.Build(samples, null, null, "all", "{\"axis\":\"time\",\"unit\":\"h\",\"times\":[{\"sample\":\"S1\",\"time\":8}]}", CancellationToken.None));
            Assert.Throws<InvalidOperationException>(() => SupportTimeSeries.Build(samples, null, null, "class:TG", "{\"axis\":\"sample_order\"}", CancellationToken.None));
        }

        [Fact]
        public void TimeSeriesWorkbookSavesAScatterChartWithOneSeriesPerCompoundAlongTheTimeColumn()
        {
            var samples = LipidSamples();
            var series = SupportTimeSeries.Build(samples, samples[0].Data.Take(2).ToList(), null, "selected",
                "{\"axis\":\"time\",\"unit\":\"h\",\"times\":[{\"sample\":\"S1\",\"time\":0},{\"sample\":\"S2\",\"time\":2}]}", CancellationToken.None);
            var stream = new MemoryStream();
            SupportTimeSeries.CreateWorkbook(series).SaveToStream(stream, SpreadsheetGear.FileFormat.OpenXMLWorkbook);
            // The workbook is written with SpreadsheetGear and read back with NPOI, so the chart's
            // stored series references can be checked directly.
            var drawing = ((XSSFSheet)new XSSFWorkbook(new MemoryStream(stream.ToArray())).GetSheet("Charts")).GetDrawingPatriarch();
            var points = Assert.Single(drawing.GetCharts()).GetCTChart().plotArea.scatterChart[0].ser;
            Assert.Equal(new[] { "PC 34:1", "PE 36:2" }, points.Select(s => s.tx.v));
            // Each compound gets its own column starting at C, and rows 2 to 3 hold the two
            // samples under a header row.
            Assert.Equal(new[] { "'Measurements and X-axis'!$C$2:$C$3", "'Measurements and X-axis'!$D$2:$D$3" }, points.Select(s => s.yVal.numRef.f));
            Assert.All(points, s => Assert.Equal("'Measurements and X-axis'!$B$2:$B$3", s.xVal.numRef.f));   // the times are the X values, not a series
        }

        [Fact]
        public void HtmlHeatmapShowsRowZScoresPerCompound()
        {
            var samples = LipidSamples();
            // The sample name is changed to contain angle brackets to check that the HTML output
            // escapes sample labels.
            samples[1] = new Sample("S<2>", samples[1].Data);
            var map = SupportHtmlReport.Build(samples, null, null, "all", "row_zscore", CancellationToken.None);
            Assert.Equal(new[] { "PC 15:0", "PC 34:1", "PE 36:2" }, map.Rows.Select(r => r.Name));
            // The asserted values imply the population standard deviation. For areas a and 2a the
            // mean is 1.5a and the deviation is 0.5a, giving -1 and 1. Rounding to 9 places
            // absorbs floating-point error.
            Assert.Equal(new double?[] { -1, 1 }, map.Rows[1].Values.Select(v => (double?)Math.Round(v.Value, 9)));
            // PE 36:2 has the same peak in both samples, and zero spread yields 0 rather than NaN.
            Assert.Equal(new double?[] { 0, 0 }, map.Rows[2].Values);
            Assert.Equal(1, map.Maximum, 9);
            string html = SupportHtmlReport.CreateHtml(map, CancellationToken.None);
            Assert.Contains("3 rows x 2 samples", html);
            Assert.Contains("2: S&lt;2&gt;", html);
            Assert.Throws<InvalidOperationException>(() => SupportHtmlReport.Build(samples, null, null, "all", "log", CancellationToken.None));
        }
    }
}

namespace MCAT.Tests
{
    public partial class AnalysisTests
    {
        [Fact]
        public void RetentionTimeSheetPlanMatchesLoadedCompoundsAndQuantifiesAroundTheApex()
        {
            TestData.WriteConfig("");
            CompoundData present = TestData.Chromatogram("Caffeine", 1, TestData.Peak(1000, apexMinutes: 5.05));
            CompoundData absent = TestData.Chromatogram("Theophylline", 2, TestData.Peak(0, baseline: 0, noise: 0));
            var samples = new List<Sample> { new Sample("S1", new List<CompoundData> { present, absent }) };
            var table = new RetentionTimeTable { SourcePath = "rt.xlsx" };
            // Lower-case "caffeine" still matches the loaded "Caffeine", while "Unknown" matches
            // nothing and stays in the plan as a problem row.
            table.Entries.Add(new RetentionTimeEntry { CompoundName = "caffeine", RtMinutes = 5.0, SourceRow = 2 });
            table.Entries.Add(new RetentionTimeEntry { CompoundName = "Theophylline", RtMinutes = 3.0, SourceRow = 3 });
            table.Entries.Add(new RetentionTimeEntry { CompoundName = "Unknown", RtMinutes = 4.0, SourceRow = 4 });

            RetentionTimeQuantitationPlan plan = RetentionTimeQuantitation.Build(table, samples, new RetentionTimeSupportOptions { PeakWidthMinutes = 0.2 });
            Assert.Equal(new[] { present, absent }, plan.Targets);
            Assert.StartsWith("Unmatched", plan.Rows[2].Problem);
            Assert.False(plan.HasAmbiguities);

            RetentionTimeQuantitationResult result = RetentionTimeQuantitation.Calculate(plan, plan.Targets, "0", null, CancellationToken.None);
            Assert.Equal(1, result.Detected);
            Assert.Equal(1, result.NotDetected);
            // The area is centred on the detected apex near 5.05 min rather than on the table's
            // 5.0 min, and it is written into the target CompoundData itself.
            Assert.InRange(present.Areas[0].RT, 5.0, 5.1);
            Assert.Equal(0.2, present.Areas[0].TimeTo - present.Areas[0].TimeFrom, 6);
        }
    }
}
