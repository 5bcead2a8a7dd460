/*
 * Covers the core peak model and settings: peak judgement by signal-to-noise, area, retention
 * time, height and width under the baseline modes, retention-time correction from standards,
 * standards read from an XIC sheet, config parsing with fallbacks, and the trial license window.
 * TestData builds synthetic chromatograms and rewrites the shared config file, reloading
 * AppConfig, which is global state. That is why the assembly turns off parallel test runs, and why
 * each CoreModelTests instance resets the config when it is created and disposed. The assistant
 * tests use TestData too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Arction.Wpf.Charting;
using ComponentAnalysisEditor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MCAT.Tests
{
    internal static class TestData
    {
        // A chromatogram from 0 to 10 min on a baseline of 100 with noise cycling through -1..1 and a Gaussian peak at apexMinutes.
        internal static SeriesPoint[] Peak(double height, double apexMinutes = 5.0, double sigma = 0.05, double baseline = 100, double noise = 1)
        {
            // 501 points at 0.02 min steps span 0 to 10 min inclusive.
            var points = new SeriesPoint[501];
            for (int i = 0; i < points.Length; i++)
            {
                double x = i * 0.02;
                // The noise term steps through −1, −0.5, 0, 0.5 and 1 times noise as i mod 5 runs
                // 0 to 4; the Gaussian adds height at apexMinutes with a width of sigma minutes.
                points[i] = new SeriesPoint(x, baseline + noise * (i % 5 - 2) / 2.0 + height * Math.Exp(-Math.Pow(x - apexMinutes, 2) / (2 * sigma * sigma)));
            }
            return points;
        }

        internal static CompoundData Chromatogram(string name, int id, SeriesPoint[] points, string q1 = "", string q3 = "")
        {
            // Q1 and Q3 default to empty strings.
            return new CompoundData(new Compound(name, id)) { SeriesPoints = points, Q1 = q1, Q3 = q3 };
        }

        internal static void WriteConfig(string text)
        {
            // Written as UTF-8 without a byte-order mark; AppConfig.Load then rereads the file so
            // the new values take effect at once.
            File.WriteAllText(ConfigFilePaths.GetPath("config.txt"), text, new UTF8Encoding(false));
            AppConfig.Load();
        }
    }

    public class CoreModelTests : IDisposable
    {
        /// <summary>
        /// An empty config before and after each test keeps one test's settings from leaking into
        /// the next.
        /// </summary>
        public CoreModelTests() { TestData.WriteConfig(""); }
        public void Dispose() { TestData.WriteConfig(""); }

        [Theory]
        [InlineData(100.0, "3")]   // high S/N: green
        [InlineData(4.0, "2")]     // S/N between 3 and 10: yellow
        [InlineData(1.0, "1")]     // S/N below 3: red
        public void DefaultFlowJudgesPeakBySignalToNoise(double height, string expectedCode)
        {
            // Baseline 100 with noise of amplitude 1, so the height alone sets the signal-to-noise
            // ratio.
            CompoundData data = TestData.Chromatogram("A", 1, TestData.Peak(height));
            // The Sample is discarded; constructing it makes it the compound's OwnerSample, as the
            // retention-time test checks, before the area is added.
            new Sample("S1", new List<CompoundData> { data });
            // The window 4.7 to 5.3 min is the apex ±0.3 min, six sigma of the default peak.
            data.AddArea(4.7, 5.3, "0", "above_zero");
            Assert.Equal(expectedCode, data.Ja);
        }

        [Fact]
        public void DefaultFlowGivesNoJudgementWithoutData()
        {
            // Height, baseline and noise are all zero, so the window holds a flat zero trace.
            CompoundData data = TestData.Chromatogram("A", 1, TestData.Peak(0, baseline: 0, noise: 0));
            new Sample("S1", new List<CompoundData> { data });
            data.AddArea(4.7, 5.3, "0", "above_zero");
            // Code 4 is the no-judgement result, apart from the three S/N codes above.
            Assert.Equal("4", data.Ja);
        }

        [Fact]
        public void RangeGivesAreaRtHeightAndWidthUnderBaselineModes()
        {
            // A triangle from 4 to 6 min, apex 10 at 5 min, standing on a flat baseline of 2.
            var points = new SeriesPoint[101];
            for (int i = 0; i < points.Length; i++)
            {
                // 101 points at 0.02 min from 4 to 6 min; the triangle is 10 − 10·|x − 5|, clipped
                // at zero and raised by 2.
                double x = 4 + i * 0.02;
                points[i] = new SeriesPoint(x, 2 + Math.Max(0, 10 - 10 * Math.Abs(x - 5)));
            }
            CompoundData data = TestData.Chromatogram("A", 1, points);
            // CalculateAll fills results by index: 0 RT, 1 height, 2 area and 7 width, as asserted
            // below.
            var ans = new double[11];
            data.CalculateAll(4, 6, 0, ans, "above_zero", 0);
            Assert.Equal(5.0, ans[0], 6);          // RT
            Assert.Equal(12.0, ans[1], 6);         // height
            Assert.Equal(2 * 2 + 10, ans[2], 1);   // area above zero: baseline rectangle plus triangle
            // At 80 % of the triangle's height, 10 − 10·|x − 5| = 8 gives |x − 5| = 0.2, so the
            // width is 0.4.
            Assert.Equal(0.4, ans[7], 1);          // 80 % width of the triangle above its base
            data.CalculateAll(4, 6, 0, ans, "above_start_point", 0);
            Assert.Equal(10.0, ans[2], 1);         // the baseline rectangle is no longer counted
            // The minimum intensity in the range is the flat baseline of 2, so this mode also
            // gives 10.
            data.CalculateAll(4, 6, 0, ans, "above_min_intensity", 0);
            Assert.Equal(10.0, ans[2], 1);
        }

        [Fact]
        public void RetentionTimeCorrectionShiftsSamplesByTheirStandards()
        {
            // The internal standard peaks at 5.1 min with Q1 300 and Q3 200, matching the rule
            // below, whose reference RT is 5.0.
            CompoundData standard = TestData.Chromatogram("IS", 1, TestData.Peak(1000, apexMinutes: 5.1), "300", "200");
            CompoundData target = TestData.Chromatogram("X", 2, TestData.Peak(1000, apexMinutes: 6.1));
            var sample = new Sample("S1", new List<CompoundData> { standard, target });
            var options = new RetentionTimeCorrectionOptions { Enabled = true };
            options.Standards.Add(new RetentionTimeStandardRule { CompoundName = "IS", Q1 = "300", Q3 = "200", ReferenceRtMinutes = 5.0 });

            // Build is given both compounds, and the shift found from the standard is expected to
            // apply to the target.
            RetentionTimeCorrectionContext context = RetentionTimeCorrection.Build(new[] { standard, target }, options, null, CancellationToken.None);
            Assert.True(context.TryGetShift(target, out double shift));
            // 5.1 observed − 5.0 reference = 0.1 min.
            Assert.Equal(0.1, shift, 2);

            // With Q3 201 the rule no longer matches the standard's transition, and Build throws a
            // warning exception instead of returning a context.
            options.Standards[0].Q3 = "201";
            Assert.Throws<RetentionTimeStandardWarningException>(() =>
                RetentionTimeCorrection.Build(new[] { standard, target }, options, null, CancellationToken.None));
            // Building a correction leaves the compound's owning sample unchanged.
            Assert.Same(sample, target.OwnerSample);
        }

        [Fact]
        public void XicSheetRowsWithReferenceRtBecomeTheRtStandards()
        {
            // The same temp file name is written and then overwritten by the second case below.
            string path = Path.Combine(Path.GetTempPath(), "mcat-xic-standards.csv");
            // Only the row with a value under RT, IS-1 at 5.0, becomes a standard; Analyte's RT
            // cell is empty.
            File.WriteAllText(path, "Target Name,Polarity,Mz,ppm,Da,Start,End,MzRef,Mz2,RT\nIS-1,+,300,,,,,,200,5.0\nAnalyte,+,400,,,,,,250,\n");
            var options = new RetentionTimeCorrectionOptions { Enabled = true };
            RetentionTimeCorrectionOptions resolved = XicRetentionTimeStandards.Resolve(options, path);
            RetentionTimeStandardRule standard = Assert.Single(resolved.Standards);
            Assert.Equal("IS-1", standard.CompoundName);
            Assert.Equal(5.0, standard.ReferenceRtMinutes);
            // The resolved options, holding one standard, pass validation.
            resolved.Validate();
            File.WriteAllText(path, "Target Name,Mz,Mz2,RT\nAnalyte,400,250,\n");
            // A sheet with no RT values yields options that fail Validate with ArgumentException.
            Assert.Throws<ArgumentException>(() => XicRetentionTimeStandards.Resolve(options, path).Validate());
        }

        [Fact]
        public void AppConfigReadsWindow1LinesAndFallsBackOnMalformedValues()
        {
            // Each line is "key: value"; several values are malformed or out of range on purpose.
            TestData.WriteConfig("area_unit_base: 1\r\nsmooth_sigma: 2.5\r\nmax_peak_count: abc\r\nai_train_device: CPU\r\n" +
                "show_compound_q1: 0\r\nsample_group_color_g2: #00ff00\r\nrt_correction_enabled: 1\r\nai_train_epochs: 999999\r\n");
            Assert.Equal(1, AppConfig.config_Area_unit);
            Assert.Equal(2.5, AppConfig.GetSmoothSigma());
            // "abc" does not parse, so the fallback of 1 is used.
            Assert.Equal(1, AppConfig.GetMaxPeakCount());
            // The device name comes back in lower case.
            Assert.Equal("cpu", AppConfig.GetAiTrainDevice());
            Assert.False(AppConfig.GetShowCompoundColumn("q1"));
            // q3 has no line and stays shown.
            Assert.True(AppConfig.GetShowCompoundColumn("q3"));
            // Looking up G2 finds the g2 line, and the colour comes back in upper case.
            Assert.Equal("#00FF00", AppConfig.GetSampleGroupColorHex("G2"));
            Assert.True(AppConfig.GetRetentionTimeCorrectionOptions().Enabled);
            // 999999 epochs is clamped to 100000.
            Assert.Equal(100000, AppConfig.config_AiTrainEpochs);
        }

        [Fact]
        public void TrialLicenseAuthorizesOnlyInsideItsWindow()
        {
            var start = new DateTime(2026, 10, 13);
            var end = new DateTime(2026, 12, 1);
            string config = ConfigFilePaths.GetPath("config.txt");
            // One minute before the end of the window is authorized.
            Assert.True(TrialLicensePolicy.TryAuthorize(false, new DateTime(2026, 11, 30, 23, 59, 0), config, start, end));
            // The end instant itself is refused, so the window does not include its end; later
            // times are refused too.
            Assert.False(TrialLicensePolicy.TryAuthorize(false, end, config, start, end));
            Assert.False(TrialLicensePolicy.TryAuthorize(false, new DateTime(2026, 12, 10), config, start, end));
        }
    }
}
