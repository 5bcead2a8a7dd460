/*
 * Tracks background support jobs, checks training resume options and model folders before a run,
 * and checks the trainer's reported counts against model files on disk afterwards. It relays
 * PAUSE, RESUME and CANCEL to a worker process over its standard input, and turns prefixed JSON
 * lines from the trainer's output into per-compound epoch and retention-time data that can be
 * exported as CSV. SupportOperationJob holds the shared status: AiTrainingSession reads it to
 * decide whether control requests still apply. The resume and completion policies both build model
 * paths from SafeName, so a compound always maps to the same unet1d_<name>.onnx file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Thread-safe status record whose status moves once from running to completed, failed or
    /// cancelled; the first Finish call wins and every later Report or Finish is ignored.
    /// </summary>
    internal sealed class SupportOperationJob
    {
        internal readonly string Id = Guid.NewGuid().ToString("N");
        internal readonly long Sequence;
        internal readonly string Kind;
        private readonly object gate = new object();
        /// <summary>
        /// Continuations awaiting Completion are queued rather than run inline inside TrySetResult
        /// on the thread that finished the job.
        /// </summary>
        private readonly TaskCompletionSource<SupportJobSnapshot> completion = new TaskCompletionSource<SupportJobSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
        private string status = "running";
        private string message = "Started.";
        private readonly DateTime startedUtc = DateTime.UtcNow;
        private DateTime? finishedUtc;

        internal SupportOperationJob(long sequence, string kind) { Sequence = sequence; Kind = kind; }
        internal Task<SupportJobSnapshot> Completion { get { return completion.Task; } }
        /// <summary>
        /// Progress is dropped once the job has finished, so a late report cannot overwrite the
        /// final message.
        /// </summary>
        internal void Report(string value) { lock (gate) if (status == "running") message = Limit(value); }
        internal void Complete(string value) { Finish("completed", value); }
        internal void Fail(string value) { Finish("failed", value); }
        internal void Cancel(string value) { Finish("cancelled", value); }

        /// <summary>
        /// The snapshot is taken under the lock so it matches the final status, while the task is
        /// resolved outside the lock; the running check makes TrySetResult happen at most once.
        /// </summary>
        private void Finish(string next, string value)
        {
            SupportJobSnapshot snapshot;
            lock (gate)
            {
                if (status != "running") return;
                status = next;
                message = Limit(value);
                finishedUtc = DateTime.UtcNow;
                snapshot = SnapshotCore();
            }
            completion.TrySetResult(snapshot);
        }

        internal SupportJobSnapshot Snapshot() { lock (gate) return SnapshotCore(); }
        private SupportJobSnapshot SnapshotCore()
        {
            return new SupportJobSnapshot { Id = Id, Kind = Kind, Status = status, Message = message, StartedUtc = startedUtc, FinishedUtc = finishedUtc };
        }

        /// <summary>
        /// Null becomes an empty string and longer text is cut to its first 8000 characters, so a
        /// 9000-character message keeps 8000.
        /// </summary>
        private static string Limit(string text)
        {
            string value = text ?? "";
            return value.Length > 8000 ? value.Substring(0, 8000) : value;
        }
    }

    internal static class SupportTrainingOptions
    {
        // {"resume":"auto"|"existing"|"fresh"} selects checkpoint behaviour.
        internal static string ParseResume(string json)
        {
            // Blank input means auto; text over 1024 characters is refused before any parsing.
            if (string.IsNullOrWhiteSpace(json)) return "auto";
            if (json.Length > 1024) throw new InvalidOperationException("Training options are too long.");
            Dictionary<string, object> value;
            // Anything that is not a JSON object (an array or a bare value) fails the cast to a
            // dictionary and ends up null, which the next check rejects.
            try { value = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>; }
            catch (ArgumentException ex) { throw new InvalidOperationException("Training options must be a JSON object.", ex); }
            // Every key other than resume is refused; an empty object {} passes and falls through
            // to auto.
            if (value == null || value.Keys.Any(delegate(string key) { return key != "resume"; })) throw new InvalidOperationException("Training options support only resume.");
            object raw;
            if (!value.TryGetValue("resume", out raw)) return "auto";
            // A non-string value such as a number becomes null here and is rejected by the
            // allowed-values check.
            string resume = raw as string;
            if (resume != "auto" && resume != "existing" && resume != "fresh") throw new InvalidOperationException("resume must be auto, existing or fresh.");
            return resume;
        }
    }

    internal static class SupportTrainingResumePolicy
    {
        /// <summary>
        /// Every character that is not a letter or digit becomes an underscore and the length is
        /// kept, so "Caffeine-d3" becomes "Caffeine_d3" and null becomes "".
        /// </summary>
        internal static string SafeName(string name)
        {
            return new string((name ?? "").Select(delegate(char c) { return char.IsLetterOrDigit(c) ? c : '_'; }).ToArray());
        }

        /// <summary>
        /// Preconditions for starting training: each name must map to a distinct model file, fresh
        /// needs no existing model or checkpoint, and existing needs real prior weights; auto adds
        /// no per-name checks.
        /// </summary>
        internal static void Validate(string directory, IEnumerable<string> compoundNames, string resume,
            Func<string, string, bool> learnedModel)
        {
            if (resume != "auto" && resume != "existing" && resume != "fresh") throw new InvalidOperationException("resume must be auto, existing or fresh.");
            string[] names = compoundNames.ToArray();
            if (names.Length == 0 || names.Any(string.IsNullOrWhiteSpace)) throw new InvalidOperationException("No checked training chromatograms with at least 10 points were found.");
            // Collisions are compared ignoring case, so "A-1" and "a 1" (A_1 and a_1) are refused
            // as one file name.
            if (names.Select(SafeName).Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Length)
                throw new InvalidOperationException("Compound names produce the same model file name. Separate the targets before training.");
            foreach (string name in names)
            {
                string safe = SafeName(name);
                string model = Path.Combine(directory, "unet1d_" + safe + ".onnx");
                string checkpoint = Path.Combine(directory, ".mcat-training", safe);
                bool checkpointPresent = Directory.Exists(checkpoint);
                // Fresh refuses if either the ONNX file or the checkpoint directory already
                // exists, so nothing on disk is overwritten.
                if (resume == "fresh" && (File.Exists(model) || checkpointPresent))
                    throw new InvalidOperationException("Fresh training would replace existing model/checkpoint data for '" + name + "'. Choose a separate empty ONNX folder in Config; no existing model was changed.");
                // Existing is met by a checkpoint current.json, or by a model file that the
                // learnedModel callback accepts for that compound.
                if (resume == "existing" && !File.Exists(Path.Combine(checkpoint, "current.json")) &&
                    !(File.Exists(model) && learnedModel(model, name)))
                    throw new InvalidOperationException("Existing learned weights/checkpoint were not found for '" + name + "'. Metadata-only models cannot satisfy resume=existing.");
            }
        }
    }

    internal static class SupportTrainingCompletionPolicy
    {
        /// <summary>
        /// Turns the trainer's counts into a summary and returns it only on full success; partial
        /// or empty results throw with the summary in the message.
        /// </summary>
        internal static string Verify(string directory, string[] names, int saved, int rejected, int skipped,
            int compoundCount, int recordCount, string resume, DateTime startedUtc)
        {
            // The three counts must add up to the compound count exactly; the long cast keeps a
            // large sum from overflowing.
            if (saved < 0 || rejected < 0 || skipped < 0 || (long)saved + rejected + skipped != compoundCount)
                throw new InvalidDataException("The trainer's result counts do not match the captured training targets.");
            // A model counts only if it exists, is non-empty and was written no earlier than two
            // seconds before the job started.
            int confirmed = names.Count(delegate(string name)
            {
                FileInfo model = new FileInfo(Path.Combine(directory, "unet1d_" + SupportTrainingResumePolicy.SafeName(name) + ".onnx"));
                return model.Exists && model.Length > 0 && model.LastWriteTimeUtc >= startedUtc.AddSeconds(-2);
            });
            // Older model files cannot make the current attempt succeed; only newly saved/confirmed models can.
            if (confirmed < saved) throw new InvalidDataException("The reported newly saved model files could not be confirmed on disk. Older model files do not prove this job succeeded.");
            string result = "Training finished. Saved models: " + saved + ", Rejected: " + rejected + ", Skipped: " + skipped +
                ", Checked compounds: " + compoundCount + ", New/selected records: " + recordCount + ", Resume: " + resume + ", Folder: " + directory + ".";
            // Valid counts can still throw: with saved 3, rejected 1, skipped 0 and 4 compounds,
            // the sum check passes, and if 3 files are confirmed the partial-save check below
            // throws.
            if (saved == 0) throw new InvalidOperationException(result + " No model was saved; existing models were retained.");
            if (rejected > 0 || skipped > 0) throw new InvalidOperationException(result + " Only part of the requested models was saved; successfully saved models are retained.");
            return result;
        }
    }

    /// <summary>
    /// Links a job to its worker process and keeps the last requested command, so a command
    /// requested before Attach is sent as soon as a process is attached.
    /// </summary>
    internal sealed class AiTrainingSession
    {
        internal readonly SupportOperationJob Job;
        internal string LogPath { get; set; }
        private readonly object gate = new object();
        private Process process;
        private Action<string> log;
        private string requested;
        internal AiTrainingSession(SupportOperationJob job) { Job = job; }
        internal bool IsRunning { get { return Job.Snapshot().Status == "running"; } }
        /// <summary>
        /// Once CANCEL is recorded it is never replaced, so this stays true for the rest of the
        /// session.
        /// </summary>
        internal bool IsCancellationRequested { get { lock (gate) return requested == "CANCEL"; } }
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        internal CancellationToken CancellationToken { get { return cancellation.Token; } }

        internal void Attach(Process worker, Action<string> writeLog)
        {
            lock (gate)
            {
                process = worker;
                log = writeLog;
                // Replays the latest request (for example a CANCEL made while no process was
                // attached) to the new worker.
                if (requested != null) SendCore(requested);
            }
        }

        /// <summary>
        /// After Detach, requests are still recorded and cancel the token but are not sent until
        /// another Attach.
        /// </summary>
        internal void Detach() { lock (gate) { process = null; log = null; } }

        internal void Request(string command)
        {
            if (command != "PAUSE" && command != "RESUME" && command != "CANCEL") throw new ArgumentException("Unknown training control command.", "command");
            lock (gate)
            {
                // Requests are ignored after the job stops or after CANCEL, so a later PAUSE or
                // RESUME cannot undo a cancel; reading IsRunning takes the job's lock while the
                // session lock is held.
                if (!IsRunning || requested == "CANCEL") return;
                requested = command;
                if (command == "CANCEL") cancellation.Cancel();
                if (process != null) SendCore(command);
            }
        }

        /// <summary>
        /// Runs under the session lock and writes the command as one line to standard input,
        /// flushing it at once.
        /// </summary>
        private void SendCore(string command)
        {
            try
            {
                if (process.HasExited) return;
                process.StandardInput.WriteLine(command);
                process.StandardInput.Flush();
                if (log != null) log("control requested: " + command);
            }
            catch (InvalidOperationException) { }
            catch (IOException ex) { throw new InvalidOperationException("The training control channel closed. Check the training log.", ex); }
        }
    }

    /// <summary>
    /// Metrics for one epoch as reported by the trainer; validation loss may be absent.
    /// </summary>
    internal sealed class AiTrainingEpoch
    {
        public int Epoch, TotalEpochs;
        public double TrainingLoss;
        public double? ValidationLoss;
        public double LearningRate, ElapsedSeconds;
    }

    /// <summary>
    /// Telemetry collected for one compound across events; arrays start empty so readers never see
    /// null.
    /// </summary>
    internal sealed class AiTrainingCompoundTelemetry
    {
        public string Name, Device, Result, RtSource;
        public int Records, TrainingRecords, ValidationRecords, TotalEpochs;
        public readonly List<AiTrainingEpoch> Epochs = new List<AiTrainingEpoch>();
        public double[] RtCenters = new double[0], ChromatogramX = new double[0], ChromatogramY = new double[0], ChromatogramMask = new double[0];
    }

    // Logs are evidence only; this parser never changes training weights, ONNX selection
    // or the app's RT/tolerance writeback policy.
    internal sealed class AiTrainingTelemetry
    {
        internal const string EventPrefix = "MCAT_TRAIN_EVENT ";
        public readonly Dictionary<string, AiTrainingCompoundTelemetry> Compounds = new Dictionary<string, AiTrainingCompoundTelemetry>(StringComparer.Ordinal);
        /// <summary>
        /// The JSON length limit is raised to 16 MiB to fit events that carry whole chromatogram
        /// arrays.
        /// </summary>
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
        public string CurrentCompound;
        public string ControlState;

        public void Clear() { Compounds.Clear(); CurrentCompound = null; ControlState = null; }

        /// <summary>
        /// Returns false for lines without the prefix and true for every event line, including
        /// unknown types, which set eventType but change no state; bad content throws
        /// FormatException.
        /// </summary>
        public bool ReadLine(string line, out string eventType)
        {
            eventType = null;
            if (line == null || !line.StartsWith(EventPrefix, StringComparison.Ordinal)) return false;
            Dictionary<string, object> item = serializer.DeserializeObject(line.Substring(EventPrefix.Length)) as Dictionary<string, object>;
            if (item == null) throw new FormatException("The training event must be a JSON object.");
            eventType = GetString(item, "type");
            // Control events only record the latest control state and do not touch compound data.
            if (eventType == "paused" || eventType == "resumed" || eventType == "pause_requested" || eventType == "cancel_requested")
            {
                ControlState = eventType;
                return true;
            }
            if (eventType != "compound_start" && eventType != "epoch" && eventType != "compound_result") return true;
            string name = GetString(item, "compound");
            if (string.IsNullOrWhiteSpace(name)) throw new FormatException("The training event has no compound name.");
            AiTrainingCompoundTelemetry value;
            // Any compound event creates the entry on first sight, so an epoch arriving before
            // compound_start yields a compound with default fields.
            if (!Compounds.TryGetValue(name, out value)) { value = new AiTrainingCompoundTelemetry { Name = name }; Compounds.Add(name, value); }
            CurrentCompound = name;
            // compound_start overwrites descriptive fields but keeps any epochs already collected.
            if (eventType == "compound_start")
            {
                value.Device = GetString(item, "device");
                value.Records = GetInt(item, "records");
                value.TrainingRecords = GetInt(item, "training_records");
                value.ValidationRecords = GetInt(item, "validation_records");
                value.TotalEpochs = GetInt(item, "epochs");
                value.RtCenters = GetArray(item, "rt_centers");
                value.RtSource = GetString(item, "rt_source");
                value.ChromatogramX = GetArray(item, "chromatogram_x");
                value.ChromatogramY = GetArray(item, "chromatogram_y");
                value.ChromatogramMask = GetArray(item, "mask");
            }
            else if (eventType == "epoch")
            {
                AiTrainingEpoch epoch = new AiTrainingEpoch {
                    Epoch = GetInt(item, "epoch"), TotalEpochs = GetInt(item, "total_epochs"),
                    TrainingLoss = GetDouble(item, "train_loss"), ValidationLoss = GetNullableDouble(item, "validation_loss"),
                    LearningRate = GetDouble(item, "learning_rate"), ElapsedSeconds = GetDouble(item, "elapsed_seconds") };
                // Rejects impossible values, for example epoch 3 of 2 or a negative loss or
                // learning rate.
                if (epoch.Epoch < 1 || epoch.TotalEpochs < epoch.Epoch || epoch.TrainingLoss < 0 || epoch.LearningRate < 0 || (epoch.ValidationLoss.HasValue && epoch.ValidationLoss.Value < 0))
                    throw new FormatException("The training event contains invalid epoch metrics.");
                // Epoch numbers must strictly increase per compound: 1, 2, 2 fails on the second
                // 2.
                if (value.Epochs.Count > 0 && value.Epochs[value.Epochs.Count - 1].Epoch >= epoch.Epoch) throw new FormatException("The training event epochs are not increasing.");
                // The latest epoch event sets the compound's total epoch count.
                value.Epochs.Add(epoch); value.TotalEpochs = epoch.TotalEpochs;
            }
            else value.Result = GetString(item, "result");
            return true;
        }

        /// <summary>
        /// One row per collected epoch; a missing validation loss leaves its column empty.
        /// </summary>
        public string CreateMetricsCsv()
        {
            StringBuilder sb = new StringBuilder("compound,epoch,total_epochs,train_loss,validation_loss,learning_rate,elapsed_seconds\r\n");
            foreach (AiTrainingCompoundTelemetry compound in Compounds.Values)
                foreach (AiTrainingEpoch epoch in compound.Epochs)
                    sb.Append(Csv(compound.Name)).Append(',').Append(epoch.Epoch).Append(',').Append(epoch.TotalEpochs).Append(',').Append(Number(epoch.TrainingLoss)).Append(',')
                      .Append(epoch.ValidationLoss.HasValue ? Number(epoch.ValidationLoss.Value) : "").Append(',').Append(Number(epoch.LearningRate)).Append(',').Append(Number(epoch.ElapsedSeconds)).Append("\r\n");
            return sb.ToString();
        }

        /// <summary>
        /// One row per RT center, with peaks numbered from 1.
        /// </summary>
        public string CreateRtCsv()
        {
            StringBuilder sb = new StringBuilder("compound,peak_number,rt_center_minutes\r\n");
            foreach (AiTrainingCompoundTelemetry compound in Compounds.Values)
                for (int i = 0; i < compound.RtCenters.Length; i++)
                    sb.Append(Csv(compound.Name)).Append(',').Append(i + 1).Append(',').Append(Number(compound.RtCenters[i])).Append("\r\n");
            return sb.ToString();
        }

        /// <summary>
        /// Linear interpolation on presorted input: for [1,2,4,8] and 0.5, position 1.5 gives 2 +
        /// (4-2)*0.5 = 3; null or empty input gives NaN.
        /// </summary>
        internal static double Quantile(double[] sortedValues, double fraction)
        {
            if (sortedValues == null || sortedValues.Length == 0) return double.NaN;
            if (fraction < 0 || fraction > 1) throw new ArgumentOutOfRangeException("fraction");
            double position = (sortedValues.Length - 1) * fraction; int low = (int)Math.Floor(position), high = (int)Math.Ceiling(position);
            return sortedValues[low] + (sortedValues[high] - sortedValues[low]) * (position - low);
        }

        /// <summary>
        /// Every field is quoted with inner quotes doubled; a leading =, +, -, @, tab or CR gets an
        /// apostrophe so a spreadsheet does not read the cell as a formula.
        /// </summary>
        private static string Csv(string value)
        {
            string text = value ?? "";
            if (text.Length > 0 && (text[0] == '=' || text[0] == '+' || text[0] == '-' || text[0] == '@' || text[0] == '\t' || text[0] == '\r')) text = "'" + text;
            return "\"" + text.Replace("\"", "\"\"") + "\"";
        }
        /// <summary>
        /// Round-trip format with invariant culture keeps a dot decimal point and lets the value
        /// parse back exactly.
        /// </summary>
        private static string Number(double value) { return value.ToString("R", CultureInfo.InvariantCulture); }
        private static string GetString(Dictionary<string, object> item, string key)
        {
            // A missing key or null value gives null; other values are converted to text with
            // invariant culture.
            object value; return item.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;
        }
        /// <summary>
        /// Must be a whole number from 0 to int.MaxValue: 3.0 is accepted, 2.5 or -1 throws, and a
        /// missing key throws via GetDouble.
        /// </summary>
        private static int GetInt(Dictionary<string, object> item, string key) { double value = GetDouble(item, key); if (value != Math.Truncate(value) || value < 0 || value > int.MaxValue) throw new FormatException("Invalid integer metric: " + key); return (int)value; }
        /// <summary>
        /// Missing or null values throw, as do NaN and infinities after invariant conversion.
        /// </summary>
        private static double GetDouble(Dictionary<string, object> item, string key) { object value; if (!item.TryGetValue(key, out value) || value == null) throw new FormatException("Missing training metric: " + key); double number = Convert.ToDouble(value, CultureInfo.InvariantCulture); if (double.IsNaN(number) || double.IsInfinity(number)) throw new FormatException("Non-finite training metric: " + key); return number; }
        /// <summary>
        /// An absent or null key gives null; a present value must pass the same checks as
        /// GetDouble.
        /// </summary>
        private static double? GetNullableDouble(Dictionary<string, object> item, string key) { object value; return item.TryGetValue(key, out value) && value != null ? GetDouble(item, key) : null; }
        private static double[] GetArray(Dictionary<string, object> item, string key)
        {
            // A missing or null array gives an empty array; a string is refused even though it is
            // enumerable, and every element must convert to a finite number.
            object value; if (!item.TryGetValue(key, out value) || value == null) return new double[0];
            System.Collections.IEnumerable values = value as System.Collections.IEnumerable; if (values == null || value is string) throw new FormatException("Invalid training array: " + key);
            List<double> result = new List<double>(); foreach (object element in values) { double number = Convert.ToDouble(element, CultureInfo.InvariantCulture); if (double.IsNaN(number) || double.IsInfinity(number)) throw new FormatException("Non-finite training array: " + key); result.Add(number); }
            return result.ToArray();
        }
    }
}
