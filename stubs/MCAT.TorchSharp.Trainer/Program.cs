// Stand-in for MCAT.TorchSharp.Trainer.exe (the external TorchSharp 1D-UNet trainer, which cannot be had here).
// It trains a small model instead of the 1D-UNet: per compound, a per-point logistic regression that maps the
// chromatogram, resampled to --target-len and normalised as AI Pick feeds it (robust P10/P99), at each point and its
// neighbours to the teacher's peak mask ("ranges"), fitted by Adam over --epochs at --lr (StepLR with --use-steplr),
// holding out --validation-ratio of the records. It writes unet1d_<compound>.onnx (Conv + Sigmoid, input and output
// [1,1,target_len], the metadata AI Pick and the AI Inspector read, with postprocess_version 2 as current models carry
// it, so AI Pick uses the current selection and not the legacy one) and speaks the trainer's protocol (--help, the
// training arguments, PAUSE/RESUME/CANCEL on stdin between epochs, MCAT_TRAIN_EVENT/MCAT_TRAIN_SUMMARY on stdout,
// exit 130 when cancelled). Batch, augmentation, loss-rejection and resume options are accepted and not used.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;

namespace MCAT.TorchSharp.Trainer
{
    internal static class Program
    {
        private static readonly string[] Switches = { "--use-steplr", "--use-fixed-peak-width", "--disable-loss-rejection", "--fresh", "--interactive-control", "--help" };
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private static readonly object Gate = new object();
        private static bool paused, cancelled;

        private static int Main(string[] args)
        {
            Console.OutputEncoding = new System.Text.UTF8Encoding(false);
            Dictionary<string, string> options = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 0; i < args.Length; i++)
            {
                if (Switches.Contains(args[i])) options[args[i]] = "";
                else if (args[i].StartsWith("--", StringComparison.Ordinal) && i + 1 < args.Length) options[args[i]] = args[++i];
                else { Console.Error.WriteLine("Unknown argument: " + args[i]); return 2; }
            }
            if (options.ContainsKey("--help"))
            {
                Console.WriteLine("MCAT.TorchSharp.Trainer (stand-in: fits a per-point logistic peak model, writes it as ONNX)");
                Console.WriteLine("Options: --input <json> --output-dir <dir> --epochs <n> --batch-size <n> --batch-mode <manual|automatic>");
                Console.WriteLine("  --target-len <n> --lr <x> --max-final-loss <x> --validation-ratio <x> --augmentation-copies <n>");
                Console.WriteLine("  --rt-shift-percent <x> --min-confidence <x> --min-snr <x> --opset <n> [--use-steplr --step-size <n> --gamma <x>]");
                Console.WriteLine("  [--use-fixed-peak-width] [--disable-loss-rejection] [--resume-dir <dir> | --fresh] --device <cuda|cpu|both>");
                Console.WriteLine("  [--interactive-control]  read PAUSE, RESUME and CANCEL lines on standard input");
                return 0;
            }
            string input, device, output;
            if (!options.TryGetValue("--input", out input) || !options.TryGetValue("--output-dir", out output))
            {
                Console.Error.WriteLine("--input and --output-dir are required.");
                return 2;
            }
            if (!options.TryGetValue("--device", out device)) device = "cpu";
            int epochs = (int)Option(options, "--epochs", 1), length = (int)Option(options, "--target-len", 2048), stepSize = (int)Option(options, "--step-size", 1);
            double validationRatio = Option(options, "--validation-ratio", 0), rate = Option(options, "--lr", 0.001), gamma = options.ContainsKey("--use-steplr") ? Option(options, "--gamma", 1) : 1;
            var records = ((object[])((Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(input)))["records"]).Cast<Dictionary<string, object>>().ToList();
            if (options.ContainsKey("--interactive-control")) new Thread(ReadControl) { IsBackground = true }.Start();
            Directory.CreateDirectory(output);

            Console.WriteLine("Stand-in trainer: no TorchSharp here; a per-point logistic peak model is fitted instead of the 1D-UNet.");
            var compounds = records.GroupBy(record => (string)record["compound_name"], StringComparer.OrdinalIgnoreCase).ToList();
            int saved = 0;
            foreach (var compound in compounds)
            {
                var first = compound.First();
                double[] x = Numbers(first["x"]);
                int validation = (int)Math.Floor(compound.Count() * validationRatio);
                List<Teacher> training = compound.Take(compound.Count() - validation).Select(record => new Teacher(record, length)).ToList();
                List<Teacher> held = compound.Skip(training.Count).Select(record => new Teacher(record, length)).ToList();
                Event("compound_start", compound.Key, "device", device, "records", compound.Count(), "training_records", training.Count,
                    "validation_records", validation, "epochs", epochs, "rt_source", "Range_Start_End",
                    "rt_centers", compound.Select(r => (Metadata(r, "Start") + Metadata(r, "End")) / 2).Where(c => !double.IsNaN(c)).ToArray(),
                    "chromatogram_x", x, "chromatogram_y", Numbers(first["y"]), "mask", x.Select(t => Teacher.Ranges(first).Any(r => t >= r[0] && t <= r[1]) ? 1.0 : 0.0).ToArray());
                List<Teacher> positives = training.Where(t => t.Peaks.Length > 0).ToList();
                if (positives.Count == 0)
                {
                    Console.WriteLine("Stand-in trainer: " + compound.Key + " has no training record with a peak range; skipped.");
                    Event("compound_result", compound.Key, "result", "skipped");
                    continue;
                }
                double[] weights = new double[2 * Half + 2], mean = new double[weights.Length], square = new double[weights.Length];
                double prior = Math.Min(0.5, Math.Max(1e-3, training.Average(t => t.Mask.Average()))), loss = 0;
                weights[2 * Half + 1] = Math.Log(prior / (1 - prior));
                System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
                for (int epoch = 1, step = 0; epoch <= epochs; epoch++)
                {
                    if (!Step()) { Console.WriteLine("Training cancelled; models saved before this compound are kept, this one was not written."); return 130; }
                    double learningRate = rate * Math.Pow(gamma, (epoch - 1) / stepSize);
                    foreach (Teacher teacher in training) Adam(weights, teacher, mean, square, learningRate, ++step);
                    loss = Loss(weights, training);
                    Event("epoch", compound.Key, "epoch", epoch, "total_epochs", epochs, "train_loss", loss, "validation_loss", held.Count > 0 ? Loss(weights, held) : null,
                        "learning_rate", learningRate, "elapsed_seconds", clock.Elapsed.TotalSeconds);
                }
                // The keys AI Pick and the AI Inspector read (Window2: BuildAiInspectionResult, ApplyOnnxPredictionsCore, GetRetentionTimeSearchWindows).
                double[][] widths = positives.SelectMany(t => t.Peaks.Select(r => new[] { t.Grid.Count(g => g >= r[0] && g <= r[1]), r[1] - r[0] })).ToArray();
                List<double[]> windows = new List<double[]>();
                foreach (double[] range in positives.SelectMany(t => t.Peaks.Select(r => new[] { r[0] - t.Shift, r[1] - t.Shift })).OrderBy(r => r[0]))
                    if (windows.Count > 0 && range[0] <= windows[windows.Count - 1][1]) windows[windows.Count - 1][1] = Math.Max(windows[windows.Count - 1][1], range[1]);
                    else windows.Add(range);
                Dictionary<string, string> metadata = new Dictionary<string, string>
                {
                    { "compound_name", compound.Key }, { "version", "mcat_standin_logistic_v1" }, { "output_kind", "probabilities" },
                    { "input_normalization", "robust_p10_p99_v1" }, { "postprocess_version", "2" }, { "target_len", Text(length) }, { "final_loss", Text(loss) },
                    { "train_records", Text(training.Count) }, { "positive_records", Text(positives.Count) },
                    { "negative_records", Text(training.Count - positives.Count) }, { "validation_records", Text(held.Count) },
                    { "peak_count", Text(positives.GroupBy(t => t.Peaks.Length).OrderByDescending(g => g.Count()).First().Key) },
                    { "peak_width_points_median", Text(Math.Round(Teacher.Percentile(widths.Select(w => w[0]), 0.5))) },
                    { "peak_width_minutes_median", Text(Teacher.Percentile(widths.Select(w => w[1]), 0.5)) }, { "train_rt_windows", Json.Serialize(windows.Take(20)) }
                };
                if (held.Count > 0) Validate(weights, held, metadata);
                string path = Path.Combine(output, "unet1d_" + new string(compound.Key.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray()) + ".onnx");
                File.WriteAllBytes(path + ".tmp", Onnx.Model(weights, length, (int)Option(options, "--opset", 17), metadata));
                if (File.Exists(path)) File.Replace(path + ".tmp", path, null);
                else File.Move(path + ".tmp", path);
                Console.WriteLine("Stand-in trainer: " + compound.Key + " saved " + path + " (final loss " + Text(loss) + ")");
                Event("compound_result", compound.Key, "result", "saved");
                saved++;
            }
            Console.WriteLine("MCAT_TRAIN_SUMMARY saved=" + saved + " rejected=0 skipped=" + (compounds.Count - saved));
            return 0;
        }

        // Neighbours on each side of a point that the model sees.
        internal const int Half = 8;

        // One Adam step on one chromatogram's mean binary cross-entropy; weights[2 * Half + 1] is the bias.
        private static void Adam(double[] weights, Teacher teacher, double[] mean, double[] square, double rate, int step)
        {
            double[] gradient = new double[weights.Length], probability = Predict(weights, teacher.Signal);
            for (int i = 0; i < probability.Length; i++)
                for (int k = 0; k < weights.Length; k++) gradient[k] += (probability[i] - teacher.Mask[i]) * Input(teacher.Signal, i, k) / probability.Length;
            for (int k = 0; k < weights.Length; k++)
            {
                mean[k] = 0.9 * mean[k] + 0.1 * gradient[k];
                square[k] = 0.999 * square[k] + 0.001 * gradient[k] * gradient[k];
                weights[k] -= rate * mean[k] / (1 - Math.Pow(0.9, step)) / (Math.Sqrt(square[k] / (1 - Math.Pow(0.999, step))) + 1e-8);
            }
        }

        private static double Input(double[] signal, int point, int k)
        {
            int j = point + k - Half;
            return k == 2 * Half + 1 ? 1 : j >= 0 && j < signal.Length ? signal[j] : 0;
        }

        // The ONNX graph's output: Sigmoid(Conv(input, weights, bias) with pads [Half, Half]).
        private static double[] Predict(double[] weights, double[] signal)
        {
            double[] result = new double[signal.Length];
            for (int i = 0; i < signal.Length; i++)
            {
                double sum = 0;
                for (int k = 0; k < weights.Length; k++) sum += weights[k] * Input(signal, i, k);
                result[i] = 1 / (1 + Math.Exp(-sum));
            }
            return result;
        }

        private static double Loss(double[] weights, List<Teacher> teachers)
        {
            return teachers.Average(teacher => Predict(weights, teacher.Signal).Select((p, i) =>
                -Math.Log(Math.Max(1e-7, teacher.Mask[i] > 0 ? p : 1 - p))).Average());
        }

        // Validation metrics at probability 0.5 over the held-out records.
        private static void Validate(double[] weights, List<Teacher> held, Dictionary<string, string> metadata)
        {
            double hit = 0, clean = 0, both = 0, predicted = 0, actual = 0;
            foreach (Teacher teacher in held)
            {
                double[] probability = Predict(weights, teacher.Signal);
                int picked = probability.Count(p => p >= 0.5), found = probability.Where((p, i) => p >= 0.5 && teacher.Mask[i] > 0).Count();
                both += found; predicted += picked; actual += teacher.Mask.Sum();
                if (teacher.Peaks.Length > 0 && found > 0) hit++;
                if (teacher.Peaks.Length == 0 && picked == 0) clean++;
            }
            int positives = held.Count(t => t.Peaks.Length > 0);
            double[] values = { 2 * both / (predicted + actual), both / (predicted + actual - both), both / predicted, both / actual, hit / positives, clean / (held.Count - positives) };
            string[] keys = { "validation_dice", "validation_iou", "validation_precision", "validation_recall", "validation_positive_hit_rate", "validation_negative_clean_rate" };
            for (int i = 0; i < keys.Length; i++) if (!double.IsNaN(values[i])) metadata[keys[i]] = Text(values[i]);
        }

        private static double Option(Dictionary<string, string> options, string key, double fallback)
        {
            string value;
            return options.TryGetValue(key, out value) ? double.Parse(value, CultureInfo.InvariantCulture) : fallback;
        }

        private static string Text(double value) { return value.ToString("R", CultureInfo.InvariantCulture); }

        // Waits 20 ms (an epoch's pace, so control lines arrive between epochs), and while paused; false once cancelled.
        private static bool Step()
        {
            lock (Gate)
            {
                Monitor.Wait(Gate, 20);
                if (paused && !cancelled)
                {
                    Event("paused", null);
                    while (paused && !cancelled) Monitor.Wait(Gate);
                    if (!cancelled) Event("resumed", null);
                }
                return !cancelled;
            }
        }

        private static void ReadControl()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null && line.Trim() != "CANCEL")
            {
                lock (Gate)
                {
                    if (line.Trim() == "PAUSE" && !paused) { paused = true; Event("pause_requested", null); }
                    else if (line.Trim() == "RESUME") paused = false;
                    Monitor.PulseAll(Gate);
                }
            }
            // CANCEL, or the host closed standard input.
            lock (Gate) { cancelled = true; Event("cancel_requested", null); Monitor.PulseAll(Gate); }
        }

        private static void Event(string type, string compound, params object[] pairs)
        {
            Dictionary<string, object> item = new Dictionary<string, object> { { "type", type } };
            if (compound != null) item["compound"] = compound;
            for (int i = 0; i + 1 < pairs.Length; i += 2) item[(string)pairs[i]] = pairs[i + 1];
            lock (Gate) { Console.WriteLine("MCAT_TRAIN_EVENT " + Json.Serialize(item)); Console.Out.Flush(); }
        }

        internal static double Metadata(Dictionary<string, object> record, string key)
        {
            object value;
            double number;
            Dictionary<string, object> metadata = record["metadata"] as Dictionary<string, object>;
            return metadata != null && metadata.TryGetValue(key, out value) && double.TryParse(value as string, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number : double.NaN;
        }

        internal static double[] Numbers(object value)
        {
            return ((object[])value).Select(item => Convert.ToDouble(item, CultureInfo.InvariantCulture)).ToArray();
        }
    }

    // One teacher record: the chromatogram resampled and normalised as AI Pick feeds it (Window2.ResampleChromatogram
    // and NormalizeRobustP10P99), and the peak mask of the record's "ranges" on the same grid.
    internal sealed class Teacher
    {
        internal readonly double[] Grid, Signal, Mask;
        internal readonly double[][] Peaks;
        internal readonly double Shift;

        internal Teacher(Dictionary<string, object> record, int length)
        {
            double[] x = Program.Numbers(record["x"]), y = Program.Numbers(record["y"]), signal = new double[length];
            Peaks = Ranges(record);
            Shift = Program.Metadata(record, "RT_Reference_Shift");
            if (double.IsNaN(Shift)) Shift = 0;
            Grid = new double[length];
            for (int i = 0, j = 0; i < length; i++)
            {
                Grid[i] = length == 1 ? x[0] : x[0] + (x[x.Length - 1] - x[0]) * i / (length - 1);
                while (j < x.Length - 2 && x[j + 1] < Grid[i]) j++;
                signal[i] = Math.Abs(x[j + 1] - x[j]) < 1e-12 ? y[j] : y[j] + (y[j + 1] - y[j]) * (Grid[i] - x[j]) / (x[j + 1] - x[j]);
            }
            double offset = Percentile(signal, 0.10);
            double[] shifted = signal.Select(v => Math.Max(0, v - offset)).ToArray();
            double scale = Percentile(shifted, 0.99);
            if (scale <= 1e-12) scale = shifted.Max();
            Signal = shifted.Select(v => scale <= 1e-12 ? 0 : Math.Min(4, v / scale)).ToArray();
            Mask = Grid.Select(t => Peaks.Any(r => t >= r[0] && t <= r[1]) ? 1.0 : 0.0).ToArray();
        }

        internal static double[][] Ranges(Dictionary<string, object> record)
        {
            object value;
            return record.TryGetValue("ranges", out value) && value != null ? ((object[])value).Select(Program.Numbers).ToArray() : new double[0][];
        }

        internal static double Percentile(IEnumerable<double> values, double fraction)
        {
            double[] sorted = values.OrderBy(v => v).ToArray();
            double position = fraction * (sorted.Length - 1);
            int lower = (int)Math.Floor(position), upper = Math.Min(sorted.Length - 1, lower + 1);
            return sorted[lower] * (1 - (position - lower)) + sorted[upper] * (position - lower);
        }
    }

    // The fitted model as ONNX bytes, written field by field in protobuf's wire format: ModelProto { ir_version, producer_name,
    // graph { Conv (pads [Half, Half]) then Sigmoid, initializers, input and output [1,1,length] }, opset_import, metadata_props }.
    internal static class Onnx
    {
        internal static byte[] Model(double[] weights, int length, int opset, Dictionary<string, string> metadata)
        {
            int width = weights.Length - 1;
            byte[] graph = Join(
                Message(1, Join(Text(1, "input"), Text(1, "weight"), Text(1, "bias"), Text(2, "logits"), Text(3, "conv"), Text(4, "Conv"),
                    Message(5, Join(Text(1, "pads"), Number(8, Program.Half), Number(8, Program.Half), Number(20, 7))))),
                Message(1, Join(Text(1, "logits"), Text(2, "output"), Text(3, "sigmoid"), Text(4, "Sigmoid"))),
                Text(2, "mcat_logistic_peak_mask"),
                Message(5, Tensor("weight", weights.Take(width), 1, 1, width)),
                Message(5, Tensor("bias", weights.Skip(width), 1)),
                Message(11, Value("input", length)), Message(12, Value("output", length)));
            return Join(new[] { Number(1, 8), Text(2, "MCAT.TorchSharp.Trainer stand-in"), Message(7, graph), Message(8, Number(2, opset)) }
                .Concat(metadata.Select(item => Message(14, Join(Text(1, item.Key), Text(2, item.Value))))).ToArray());
        }

        // TensorProto: dims, data_type FLOAT, name, raw_data (little-endian float32).
        private static byte[] Tensor(string name, IEnumerable<double> values, params long[] dims)
        {
            return Join(Join(dims.Select(d => Number(1, d)).ToArray()), Number(2, 1), Text(8, name), Message(9, values.SelectMany(v => BitConverter.GetBytes((float)v)).ToArray()));
        }

        // ValueInfoProto: name, type { tensor_type { elem_type FLOAT, shape { dim 1, dim 1, dim length } } }.
        private static byte[] Value(string name, int length)
        {
            return Join(Text(1, name), Message(2, Message(1, Join(Number(1, 1), Message(2, Join(Message(1, Number(1, 1)), Message(1, Number(1, 1)), Message(1, Number(1, length))))))));
        }

        private static byte[] Number(int field, long value) { return Join(Varint(field << 3), Varint(value)); }
        private static byte[] Text(int field, string value) { return Message(field, new System.Text.UTF8Encoding(false).GetBytes(value)); }
        private static byte[] Message(int field, byte[] body) { return Join(Varint(field << 3 | 2), Varint(body.Length), body); }
        private static byte[] Join(params byte[][] parts) { return parts.SelectMany(part => part).ToArray(); }

        private static byte[] Varint(long value)
        {
            List<byte> bytes = new List<byte>();
            for (; value > 0x7F; value >>= 7) bytes.Add((byte)(value & 0x7F | 0x80));
            bytes.Add((byte)value);
            return bytes.ToArray();
        }
    }
}
