/*
 * Runs the trainer executable found beside the test assembly as a child process on a two-compound
 * JSON input, and checks how the editor's AI training classes follow it. Output lines are queued
 * asynchronously. One test drives pause, resume and cancel through AiTrainingSession and reads the
 * matching events back through AiTrainingTelemetry. The other lets a short run finish and checks
 * its telemetry, its last summary line and the completion policy.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ComponentAnalysisEditor;
using Xunit;

namespace MCAT.Tests
{
    // AI Train's session and completion rules against the stand-in trainer (stubs/MCAT.TorchSharp.Trainer), run as MCAT runs it.
    public class TrainerTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own folder for the input JSON and any models the trainer
        /// writes.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "mcat_trainer_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A thread-safe queue fed from the process's output event, which tests drain while the
        /// trainer is still running.
        /// </summary>
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();

        public TrainerTests()
        {
            Directory.CreateDirectory(folder);
            // x runs from 0.0 to 1.1 in steps of 0.1, formatted with the invariant culture so the
            // JSON decimals are points.
            string x = string.Join(",", Enumerable.Range(0, 12).Select(i => (i / 10.0).ToString(System.Globalization.CultureInfo.InvariantCulture)));
            // y is 1000 at indices 4 to 6 (x 0.4–0.6) and 10 elsewhere, a peak inside the
            // 0.35–0.65 range given for each record.
            string y = string.Join(",", Enumerable.Range(0, 12).Select(i => i >= 4 && i <= 6 ? "1000" : "10"));
            // Two checked chromatograms of two compounds, in the form Edit Sheet exports them.
            File.WriteAllText(Path.Combine(folder, "selected_train.json"), "{\"records\":[" + string.Join(",", new[] { "Caffeine", "Theophylline" }.Select(name =>
                "{\"compound_name\":\"" + name + "\",\"sample_name\":\"S1\",\"metadata\":{\"Start\":\"0.35\",\"End\":\"0.65\"},\"x\":[" + x + "],\"y\":[" + y + "],\"ranges\":[[0.35,0.65]]}")) + "]}");
        }

        public void Dispose() { Directory.Delete(folder, true); }

        private Process StartTrainer(int epochs, bool control)
        {
            string trainer = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MCAT.TorchSharp.Trainer.exe");
            // Standard input is redirected only for runs started with --interactive-control, which
            // are the ones the session controls.
            Process process = new Process { StartInfo = new ProcessStartInfo(trainer, "--input \"" + Path.Combine(folder, "selected_train.json") + "\" --output-dir \"" + folder
                + "\" --epochs " + epochs + " --device cpu" + (control ? " --interactive-control" : "")) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = control } };
            // A null Data marks the end of the output stream and is not queued.
            process.OutputDataReceived += (sender, args) => { if (args.Data != null) lines.Add(args.Data); };
            process.Start();
            process.BeginOutputReadLine();
            return process;
        }

        /// <summary>
        /// Takes lines until one parses to the wanted event type, discarding the earlier ones; each
        /// take waits up to 20 s, and a timeout fails the test.
        /// </summary>
        private void WaitForEvent(AiTrainingTelemetry telemetry, string type)
        {
            string line, eventType = null;
            while (eventType != type)
            {
                Assert.True(lines.TryTake(out line, 20000), "The trainer sent no " + type + " event.");
                telemetry.ReadLine(line, out eventType);
            }
        }

        [Fact]
        public void SessionPausesResumesAndCancelsTheTrainer()
        {
            AiTrainingSession session = new AiTrainingSession(new SupportOperationJob(1, "train_model"));
            AiTrainingTelemetry telemetry = new AiTrainingTelemetry();
            // 1000 epochs keep the trainer running long enough to pause and cancel it.
            using (Process process = StartTrainer(1000, true))
            {
                session.Attach(process, line => { });
                WaitForEvent(telemetry, "compound_start");
                // The RT centre of 0.5 is the middle of the 0.35–0.65 range.
                Assert.Equal(new[] { 0.5 }, telemetry.Compounds["Caffeine"].RtCenters);
                session.Request("PAUSE");
                WaitForEvent(telemetry, "paused");
                session.Request("RESUME");
                WaitForEvent(telemetry, "resumed");
                session.Request("CANCEL");
                Assert.True(process.WaitForExit(20000));
                // A cancelled run must exit with 130, not 0.
                Assert.Equal(130, process.ExitCode);
                Assert.True(session.IsCancellationRequested);
            }
            // A cancelled run leaves no unet1d_ model files behind.
            Assert.Empty(Directory.GetFiles(folder, "unet1d_*"));
        }

        [Fact]
        public void FinishedRunSavesTheModelsThatCompleteTheJob()
        {
            DateTime started = DateTime.UtcNow;
            using (Process process = StartTrainer(3, false))
            {
                Assert.True(process.WaitForExit(20000));
                // The parameterless WaitForExit also waits for asynchronous output handling to
                // finish, so every line is queued before it is read.
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
            AiTrainingTelemetry telemetry = new AiTrainingTelemetry();
            string type;
            // Enumerating the BlockingCollection reads the lines without removing them, so
            // lines.Last() below still sees the final one.
            foreach (string line in lines) telemetry.ReadLine(line, out type);
            Assert.Equal(new[] { 3, 3 }, telemetry.Compounds.Values.Select(compound => compound.Epochs.Count));
            Assert.Equal(new[] { "saved", "saved" }, telemetry.Compounds.Values.Select(compound => compound.Result));
            int saved, rejected, skipped;
            // The last output line is the summary that carries the saved, rejected and skipped
            // counts.
            Assert.True(AiTrainingSummary.TryParse(lines.Last(), out saved, out rejected, out skipped));
            Assert.StartsWith("Training finished. Saved models: 2, Rejected: 0, Skipped: 0", SupportTrainingCompletionPolicy.Verify(
                folder, new[] { "Caffeine", "Theophylline" }, saved, rejected, skipped, 2, 2, "auto", started));
        }
    }
}
