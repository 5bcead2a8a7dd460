/*
 * Checks the analysis helpers against a fixture that gives each test its own temporary directory
 * and rebuilds a small two-sample lipid data set. The tests cover option parsing for peak picking,
 * result conditions and training, and lipid class summaries with their cached history. They also
 * cover weighted calibration regression and an expiring local cache. A PubChem client is driven
 * through a stub HTTP handler. The remaining tests check demonstration flow validation and
 * persistence, training telemetry parsing and the cycle runner's call order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ComponentAnalysisEditor;
using Xunit;

namespace MCAT.Tests
{
    public partial class AnalysisTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets a directory with
        /// its own GUID-based name.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "mcat-analysis-" + Guid.NewGuid().ToString("N"));
        public AnalysisTests() { Directory.CreateDirectory(dir); TestData.WriteConfig(""); }
        /// <summary>
        /// An IOException during cleanup is ignored so that it does not fail the test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(dir, true); } catch (IOException) { } }

        private static CompoundData Peak(string name, int id, double height, string comment = null, string istd = null)
        {
            // Zero baseline and zero noise leave only the peak on the trace.
            CompoundData data = TestData.Chromatogram(name, id, TestData.Peak(height, baseline: 0, noise: 0));
            data.Comment = comment; data.ISTD = istd;
            return data;
        }

        /// <summary>
        /// Builds S1 and S2, which differ only in PC 34:1: its height is 300 in S1 and 600 in S2.
        /// PE 36:2 and PC 15:0, the internal standard of PC 34:1, are the same in both.
        /// </summary>
        private static List<Sample> LipidSamples()
        {
            var samples = new List<Sample>();
            foreach (var scale in new[] { 1.0, 2.0 })
            {
                var data = new List<CompoundData> { Peak("PC 34:1", 1, 300 * scale, istd: "PC 15:0"), Peak("PE 36:2", 2, 100), Peak("PC 15:0", 3, 500) };
                // Doubles 1.0 and 2.0 print as "1" and "2", so the sample names are S1 and S2.
                samples.Add(new Sample("S" + scale, data));
                // Areas are added after the Sample is built, through the same list objects; each
                // compound gets one area from 4.7 to 5.3 min.
                foreach (var d in data) d.AddArea(4.7, 5.3, "0", "above_zero");
            }
            return samples;
        }

        [Fact]
        public void PeakPickOptionsResolveModeAndCompoundsById()
        {
            var samples = new List<Sample> { new Sample("S1", new List<CompoundData> { Peak("A", 1, 10), Peak("B", 2, 10) }) };
            // The mode is lower-cased, and the compound list mixes an id reference with a name,
            // one per line.
            var options = SupportPeakPickOptions.Parse("{\"mode\":\"META\",\"compounds\":\"id:2\\nA\"}");
            Assert.Equal("meta", options.Mode);
            // Targets come back in the listed order, id 2 first, not in data order.
            Assert.Equal(new[] { "B", "A" }, options.ResolveTargets(samples, null).Select(d => d.Compound.Name));
            Assert.Throws<InvalidOperationException>(() => SupportPeakPickOptions.Parse("fast"));
            // An unknown compound name parses fine and fails only when resolved against the
            // samples.
            Assert.Throws<InvalidOperationException>(() => SupportPeakPickOptions.Parse("{\"compounds\":\"C\"}").ResolveTargets(samples, null));
        }

        [Fact]
        public void ResultConditionCombinesMetricsWithAllAndAny()
        {
            // The condition tree reads any(snr < 3, all(judgement = red, area outside 10..20)).
            var options = SupportResultConditionOptions.Parse("{\"compounds\":\"all\",\"condition\":{\"any\":[{\"metric\":\"snr\",\"operator\":\"lt\",\"value\":3}," +
                "{\"all\":[{\"metric\":\"judgement\",\"operator\":\"eq\",\"value\":\"red\"},{\"metric\":\"area\",\"operator\":\"outside\",\"min\":10,\"max\":20}]}]}}", false);
            Func<double?, double?, string, bool> matches = (snr, area, ja) => options.Condition.Matches(
                new SupportResultMeasurement(new Dictionary<string, double?> { { "snr", snr }, { "area", area } }, ja));
            Assert.True(matches(2, 15, "3"));
            // The all branch holds here: area 25 lies outside 10..20, and judgement code "1"
            // counts as red.
            Assert.True(matches(50, 25, "1"));
            // Area 15 lies inside the range, so the all branch fails, and snr 50 fails the first
            // branch.
            Assert.False(matches(50, 15, "1"));
            Assert.False(matches(null, 25, "3"));   // a missing value matches no comparison
            Assert.True(options.Condition.UsesMetric("judgement"));
            Assert.Throws<InvalidOperationException>(() => SupportResultConditionOptions.Parse("{\"compounds\":\"all\",\"condition\":{\"metric\":\"mass\",\"operator\":\"gt\",\"value\":1}}", false));
            // With the final flag set, the "missing" operator is refused.
            Assert.Throws<InvalidOperationException>(() => SupportResultConditionOptions.Parse("{\"compounds\":\"all\",\"condition\":{\"metric\":\"rt\",\"operator\":\"missing\"}}", true));
        }

        [Fact]
        public void LipidClassSummaryGivesClassSharesWithoutInternalStandard()
        {
            var samples = LipidSamples();
            // Classes come from the name prefix, and the internal standard PC 15:0 is the rule
            // left out.
            var rules = LipidClassSummary.CreateRules(samples);
            Assert.Equal(new[] { "PC", "PC", "PE" }, rules.Select(r => r.LipidClass));
            Assert.False(rules.Single(r => r.Compound == "PC 15:0").Include);
            var result = LipidClassSummary.Summarize(samples, rules);
            Func<int, int, double> area = (s, c) => samples[s].Data[c].Areas[0].Integral;
            var pc = result.Rows.Single(r => r.Sample == "2: S2" && r.LipidClass == "PC");
            // The PC share in S2 is 100 × PC 34:1 / (PC 34:1 + PE 36:2); the excluded standard is
            // not part of the denominator.
            Assert.Equal(100 * area(1, 0) / (area(1, 0) + area(1, 1)), pc.Percent.Value, 6);
            Assert.Equal(4, result.Rows.Count);
            Assert.Contains(result.Notes, n => n.Contains("PC 15:0: marked for exclusion"));
            rules.Add(new LipidClassRule { Compound = "PE 36:2", LipidClass = "PE" });
            // A second rule for a compound that already has one makes the summary throw.
            Assert.Throws<InvalidDataException>(() => LipidClassSummary.Summarize(samples, rules));
        }

        [Fact]
        public void WeightedRegressionSkipsExcludedPoints()
        {
            var points = new List<CalibrationCurvePoint> { new CalibrationCurvePoint { Concentration = 1, Response = 3 },
                new CalibrationCurvePoint { Concentration = 2, Response = 5 }, new CalibrationCurvePoint { Concentration = 10, Response = 15 },
                new CalibrationCurvePoint { Concentration = 4, Response = 100, IsExcluded = true } };
            double slope, intercept, r2;
            // Expected slope and intercept for each mode index: unweighted, 1/x and 1/x² least
            // squares over the three included points. For example, the unweighted slope is (3·163
            // − 13·23)/(3·105 − 13²) = 190/146, and the 1/x slope is (1.6·23 − 3·7)/(1.6·13 − 3²)
            // = 15.8/11.8.
            var expected = new[] { new[] { 190 / 146.0, (23 - 13 * 190 / 146.0) / 3 }, new[] { 15.8 / 11.8, (7 - 3 * 15.8 / 11.8) / 1.6 }, new[] { 1.78 / 1.22, (4.4 - 1.6 * 1.78 / 1.22) / 1.26 } };
            // Each enum value indexes the expected array by its integer value, so the test holds
            // only if the enum has exactly these three modes, numbered 0 to 2 in this order.
            foreach (CalibrationWeightingMode mode in Enum.GetValues(typeof(CalibrationWeightingMode)))
            {
                // The excluded point at concentration 4 with response 100 would pull the slope far
                // up if it were counted.
                Assert.True(CalibrationWeighting.TryCalculateRegression(points, true, mode, out slope, out intercept, out r2));
                Assert.Equal(expected[(int)mode][0], slope, 9);
                Assert.Equal(expected[(int)mode][1], intercept, 9);
                Assert.InRange(r2, 0.9, 1);
                CalibrationWeightingMode parsed;
                Assert.True(CalibrationWeighting.TryParse(CalibrationWeighting.GetDisplayName(mode), out parsed));
                Assert.Equal(mode, parsed);
            }
            // Without an intercept the fit passes through the origin: slope = Σxy/Σx² = 163/105.
            Assert.True(CalibrationWeighting.TryCalculateRegression(points, false, CalibrationWeightingMode.None, out slope, out intercept, out r2));
            Assert.Equal(163 / 105.0, slope, 9);
            Assert.Equal(0, intercept);
            // 1/x cannot weight a blank (concentration 0): with it, only one usable point is left.
            var blank = new List<CalibrationCurvePoint> { new CalibrationCurvePoint { Concentration = 0, Response = 1 }, points[0] };
            Assert.True(CalibrationWeighting.TryCalculateRegression(blank, true, CalibrationWeightingMode.None, out slope, out intercept, out r2));
            Assert.False(CalibrationWeighting.TryCalculateRegression(blank, true, CalibrationWeightingMode.InverseX, out slope, out intercept, out r2));
        }

        [Fact]
        public void AnalysisHistoryRestoresSummaryForUnchangedData()
        {
            var samples = LipidSamples();
            var cache = new SupportLocalCache(dir);
            var history = new SupportAnalysisHistory(cache);
            var rules = LipidClassSummary.CreateRules(samples);
            var result = LipidClassSummary.Summarize(samples, rules);
            // Save records the summary along with a fingerprint of the samples; restore then
            // reproduces every row for the same samples and rules.
            Assert.NotNull(history.Save(samples, result));
            LipidSummaryResult restored;
            Assert.True(history.TryRestore(samples, rules, out restored));
            Assert.Equal(result.Rows.Select(r => r.Sample + r.LipidClass + r.Area), restored.Rows.Select(r => r.Sample + r.LipidClass + r.Area));
            Assert.Single(history.ListEntries());
            string before = history.Fingerprint(samples);
            // Doubling one integral must change the fingerprint and make the restore fail.
            samples[0].Data[1].Areas[0].Integral *= 2;
            Assert.NotEqual(before, history.Fingerprint(samples));
            Assert.False(history.TryRestore(samples, rules, out restored));
        }

        [Fact]
        public void LocalCacheRoundTripsAndExpires()
        {
            DateTime now = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The injected clock lets the test move time forward, and entries live for one day.
            var cache = new SupportLocalCache(dir, TimeSpan.FromDays(1), 10, 1 << 20, 1 << 16, () => now);
            string key = SupportLocalCache.Hash("question");
            cache.Write("answers", key, new List<string> { "a", "b" });
            List<string> value;
            Assert.True(cache.TryRead("answers", key, out value));
            Assert.Equal(new[] { "a", "b" }, value);
            // Entries are looked up by group name as well as key, so the same key misses under a
            // different group.
            Assert.False(cache.TryRead("other", key, out value));
            // None of the stored files may contain the value's plain JSON text.
            Assert.DoesNotContain("[\"a\",\"b\"]", string.Concat(Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(File.ReadAllText)));
            // Two days later the one-day lifetime has passed, and the read misses.
            now = now.AddDays(2);
            Assert.False(cache.TryRead("answers", key, out value));
        }

        private sealed class PubChemHandler : HttpMessageHandler
        {
            internal readonly List<string> Paths = new List<string>();
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            {
                // Paths are recorded in request order with the "/rest/pug/" prefix removed.
                string path = request.RequestUri.PathAndQuery.Replace("/rest/pug/", "");
                Paths.Add(path);
                // Canned replies are chosen by path prefix, and any other path gets a 404.
                string body = path.StartsWith("compound/name/caffeine/") ? "{\"IdentifierList\":{\"CID\":[2519]}}"
                    : path.StartsWith("compound/name/xanthines/") ? "{\"IdentifierList\":{\"CID\":[1188,2519]}}"
                    : path.StartsWith("compound/cid/2519/property/") ? "{\"PropertyTable\":{\"Properties\":[{\"CID\":2519,\"Title\":\"Caffeine\",\"MolecularFormula\":\"C8H10N4O2\",\"MolecularWeight\":\"194.19\"}]}}"
                    : path.StartsWith("compound/cid/1188,2519/property/") ? "{\"PropertyTable\":{\"Properties\":[{\"CID\":1188,\"Title\":\"Xanthine\"},{\"CID\":2519,\"Title\":\"Caffeine\"}]}}"
                    : path.StartsWith("compound/cid/2519/description/") ? "{\"InformationList\":{\"Information\":[{\"CID\":2519,\"Description\":\"A stimulant.\",\"DescriptionSourceName\":\"ChEBI\"}]}}"
                    : null;
                return Task.FromResult(body == null ? new HttpResponseMessage(HttpStatusCode.NotFound)
                    : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
            }
        }

        [Fact]
        public async Task PubChemSearchFollowsNameCidsPropertiesAndTreats404AsNoMatch()
        {
            var handler = new PubChemHandler();
            using (var client = new PubChemClient(handler))
            {
                // The name resolves to one CID, whose properties and description are then fetched.
                var found = await client.SearchAsync("caffeine", CancellationToken.None);
                Assert.Equal("C8H10N4O2", found.Compounds.Single().Formula);
                Assert.Equal("A stimulant.", found.Compounds[0].Description);
                Assert.False(found.IsAmbiguous);
                var several = await client.SearchAsync("xanthines", CancellationToken.None);
                // Two CIDs for one name mark the result as ambiguous, and the second compound's
                // description stays null.
                Assert.True(several.IsAmbiguous);
                Assert.Null(several.Compounds[1].Description);
                // A 404 on the name lookup gives an empty result rather than an exception.
                Assert.Empty((await client.SearchAsync("no such compound", CancellationToken.None)).Compounds);
                await Assert.ThrowsAsync<InvalidOperationException>(() => client.SearchAsync("CID 0", CancellationToken.None));
            }
            // Six requests are made across the four searches, and the first is the name-to-CID
            // lookup with complete name matching.
            Assert.Equal(6, handler.Paths.Count);
            Assert.EndsWith("cids/JSON?name_type=complete", handler.Paths[0]);
        }

        [Fact]
        public void DemonstrationFlowValidatesOrdersSavesAndLoads()
        {
            var flow = DemonstrationFlow.CreateDefault();
            Assert.Empty(flow.Validate());
            var order = flow.TopologicalOrder().Select(n => n.Id).ToList();
            Assert.Equal("START", order[0]);
            Assert.Equal("END", order.Last());
            // In topological order each node comes after the nodes leading to it, so AI precedes
            // PICKED and AUTO precedes JUDGE.
            Assert.True(order.IndexOf("AI") < order.IndexOf("PICKED") && order.IndexOf("AUTO") < order.IndexOf("JUDGE"));
            flow.CompoundRules.Add(new DemonstrationCompoundRule { CompoundName = "A", ExpectedRetentionTimeMinutes = 5, SampleNames = { "S1" }, ReferenceSampleNames = { "S1" } });
            flow.RepeatMode = DemonstrationRepeatMode.FixedCycles;
            string path = Path.Combine(dir, "DemonstrationFlow.xml");
            DemonstrationFlowSettings.SaveFile(path, flow);
            var loaded = DemonstrationFlowSettings.LoadFile(path);
            Assert.Equal(DemonstrationRepeatMode.FixedCycles, loaded.RepeatMode);
            // Sample names round-trip through the XML and read back as joined text.
            Assert.Equal("S1", loaded.CompoundRules[0].SampleNamesText);
            // A rule whose name differs from A only in letter case is reported as ambiguous.
            flow.CompoundRules.Add(new DemonstrationCompoundRule { CompoundName = "a", ExpectedRetentionTimeMinutes = 6, SampleNames = { "S1" } });
            Assert.Contains("Ambiguous compound rules: A", flow.Validate());
            flow = DemonstrationFlow.CreateDefault();
            // Sending WAIT's yes branch to JUDGE closes a cycle; validation reports it, and saving
            // refuses the flow.
            flow.Nodes.Single(n => n.Id == "WAIT").Yes = "JUDGE";
            Assert.Contains(flow.Validate(), e => e.StartsWith("Cycles are not allowed"));
            Assert.Throws<ArgumentException>(() => DemonstrationFlowSettings.SaveFile(path, flow));
        }

        [Fact]
        public void TrainingOptionsResumeAndCompletionPolicies()
        {
            // An empty option string defaults the resume policy to auto, while an object holding
            // only epochs is rejected.
            Assert.Equal("auto", SupportTrainingOptions.ParseResume(""));
            Assert.Equal("fresh", SupportTrainingOptions.ParseResume("{\"resume\":\"fresh\"}"));
            Assert.Throws<InvalidOperationException>(() => SupportTrainingOptions.ParseResume("{\"epochs\":3}"));
            DateTime started = DateTime.UtcNow;
            // The model file name maps PC 34:1 to PC_34_1, and the policy checks below depend on
            // finding this file.
            File.WriteAllText(Path.Combine(dir, "unet1d_PC_34_1.onnx"), "model");
            var names = new[] { "PC 34:1", "PE 36:2" };
            // "fresh" refuses a directory that already holds a model, and "existing" refuses when
            // PE 36:2 has none.
            Assert.Throws<InvalidOperationException>(() => SupportTrainingResumePolicy.Validate(dir, names, "fresh", (m, n) => true));
            Assert.Throws<InvalidOperationException>(() => SupportTrainingResumePolicy.Validate(dir, names, "existing", (m, n) => true));
            // With PC 34:1 alone, whose model exists, "existing" passes.
            SupportTrainingResumePolicy.Validate(dir, names.Take(1), "existing", (m, n) => true);
            Assert.Throws<InvalidOperationException>(() => SupportTrainingResumePolicy.Validate(dir, new[] { "a b", "a-b" }, "auto", (m, n) => true));
            // The model was written after started was taken, so with one name, verification
            // returns a summary beginning with the saved model count.
            Assert.StartsWith("Training finished. Saved models: 1", SupportTrainingCompletionPolicy.Verify(dir, names.Take(1).ToArray(), 1, 0, 0, 1, 10, "auto", started));
            Assert.Throws<InvalidOperationException>(() => SupportTrainingCompletionPolicy.Verify(dir, names, 1, 1, 0, 2, 10, "auto", started));
            Assert.Throws<InvalidDataException>(() => SupportTrainingCompletionPolicy.Verify(dir, names, 2, 0, 0, 2, 10, "auto", started));
        }

        [Fact]
        public void TrainingTelemetryParsesEventLines()
        {
            var telemetry = new AiTrainingTelemetry();
            string type;
            // Lines without the MCAT_TRAIN_EVENT prefix are ordinary output and return false.
            Assert.False(telemetry.ReadLine("epoch 1 loss 0.5", out type));
            Assert.True(telemetry.ReadLine("MCAT_TRAIN_EVENT {\"type\":\"compound_start\",\"compound\":\"A\",\"records\":4,\"training_records\":3,\"validation_records\":1,\"epochs\":2,\"rt_centers\":[1.5]}", out type));
            Assert.True(telemetry.ReadLine("MCAT_TRAIN_EVENT {\"type\":\"epoch\",\"compound\":\"A\",\"epoch\":1,\"total_epochs\":2,\"train_loss\":0.5,\"validation_loss\":null,\"learning_rate\":0.001,\"elapsed_seconds\":2}", out type));
            Assert.True(telemetry.ReadLine("MCAT_TRAIN_EVENT {\"type\":\"paused\"}", out type));
            Assert.Equal("paused", telemetry.ControlState);
            Assert.Equal(4, telemetry.Compounds["A"].Records);
            // The metrics CSV uses CRLF line ends, quotes the compound and leaves a null
            // validation loss as an empty cell.
            Assert.Equal("compound,epoch,total_epochs,train_loss,validation_loss,learning_rate,elapsed_seconds\r\n\"A\",1,2,0.5,,0.001,2\r\n", telemetry.CreateMetricsCsv());
            Assert.EndsWith("\"A\",1,1.5\r\n", telemetry.CreateRtCsv());
            // An epoch event that omits validation_loss and elapsed_seconds throws, whereas the
            // explicit null above was accepted.
            Assert.Throws<FormatException>(() => telemetry.ReadLine("MCAT_TRAIN_EVENT {\"type\":\"epoch\",\"compound\":\"A\",\"epoch\":1,\"total_epochs\":2,\"train_loss\":0.4,\"learning_rate\":0.001}", out type));
        }

        [Fact]
        public async Task CycleRunnerRunsFixedCountAndUntilStopped()
        {
            var log = new List<string>();
            Func<int, CancellationToken, Task> cycle = (i, t) => { log.Add("c" + i); return Task.CompletedTask; };
            Func<CancellationToken, Task> wait = t => { log.Add("w"); return Task.CompletedTask; };
            Func<int, CancellationToken, Task> delay = (ms, t) => { log.Add("d" + ms); return Task.CompletedTask; };
            await DemonstrationCycleRunner.RunAsync(DemonstrationRepeatMode.FixedCycles, 3, 50, cycle, wait, delay, CancellationToken.None);
            // The wait runs before every cycle and the delay only between cycles, with none after
            // the last.
            Assert.Equal("w c1 d50 w c2 d50 w c3", string.Join(" ", log));
            log.Clear();
            using (var stop = new CancellationTokenSource())
            {
                // Cancelling the token from inside cycle 4 ends the until-stopped run.
                cycle = (i, t) => { log.Add("c" + i); if (i == 4) stop.Cancel(); return Task.CompletedTask; };
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => DemonstrationCycleRunner.RunAsync(DemonstrationRepeatMode.UntilStopped, 1, 0, cycle, wait, delay, stop.Token));
            }
            // In until-stopped mode the count of 1 is ignored: exactly four cycles ran before
            // cancellation was observed.
            Assert.Equal(4, log.Count(e => e.StartsWith("c")));
        }
    }
}
