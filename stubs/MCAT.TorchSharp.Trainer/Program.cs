// Stand-in for MCAT.TorchSharp.Trainer.exe (the external TorchSharp 1D-UNet trainer, which cannot be had here).
// It TRAINS NOTHING and WRITES NO MODEL: it reads the selected-teacher JSON, speaks the trainer's protocol
// (--help, the training arguments, PAUSE/RESUME/CANCEL on stdin, MCAT_TRAIN_EVENT/MCAT_TRAIN_SUMMARY on stdout,
// exit 130 when cancelled) and reports every compound as skipped, so MCAT's session, control and completion paths run.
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
                Console.WriteLine("MCAT.TorchSharp.Trainer (stand-in: trains nothing, writes no model)");
                Console.WriteLine("Options: --input <json> --output-dir <dir> --epochs <n> --batch-size <n> --batch-mode <manual|automatic>");
                Console.WriteLine("  --target-len <n> --lr <x> --max-final-loss <x> --validation-ratio <x> --augmentation-copies <n>");
                Console.WriteLine("  --rt-shift-percent <x> --min-confidence <x> --min-snr <x> --opset <n> [--use-steplr --step-size <n> --gamma <x>]");
                Console.WriteLine("  [--use-fixed-peak-width] [--disable-loss-rejection] [--resume-dir <dir> | --fresh] --device <cuda|cpu|both>");
                Console.WriteLine("  [--interactive-control]  read PAUSE, RESUME and CANCEL lines on standard input");
                return 0;
            }
            string input, device;
            if (!options.TryGetValue("--input", out input) || !options.ContainsKey("--output-dir"))
            {
                Console.Error.WriteLine("--input and --output-dir are required.");
                return 2;
            }
            if (!options.TryGetValue("--device", out device)) device = "cpu";
            int epochs = options.ContainsKey("--epochs") ? int.Parse(options["--epochs"], CultureInfo.InvariantCulture) : 1;
            double validationRatio = options.ContainsKey("--validation-ratio") ? double.Parse(options["--validation-ratio"], CultureInfo.InvariantCulture) : 0;
            var records = ((object[])((Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(input)))["records"]).Cast<Dictionary<string, object>>().ToList();
            if (options.ContainsKey("--interactive-control")) new Thread(ReadControl) { IsBackground = true }.Start();

            Console.WriteLine("Stand-in trainer: no TorchSharp here; nothing is trained and no model is written.");
            var compounds = records.GroupBy(record => (string)record["compound_name"], StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var compound in compounds)
            {
                var first = compound.First();
                double[] x = Numbers(first["x"]);
                double from = Metadata(first, "Start"), to = Metadata(first, "End");
                int validation = (int)Math.Floor(compound.Count() * validationRatio);
                Event("compound_start", compound.Key, "device", device, "records", compound.Count(), "training_records", compound.Count() - validation,
                    "validation_records", validation, "epochs", epochs, "rt_source", "Range_Start_End",
                    "rt_centers", compound.Select(r => (Metadata(r, "Start") + Metadata(r, "End")) / 2).Where(c => !double.IsNaN(c)).ToArray(),
                    "chromatogram_x", x, "chromatogram_y", Numbers(first["y"]), "mask", x.Select(t => t >= from && t <= to ? 1.0 : 0.0).ToArray());
                for (int epoch = 1; epoch <= epochs; epoch++)
                {
                    if (!Step()) { Console.WriteLine("Training cancelled; no model was changed."); return 130; }
                    Console.WriteLine("Stand-in trainer: " + compound.Key + " pass " + epoch + "/" + epochs + " (not trained)");
                }
                Event("compound_result", compound.Key, "result", "skipped");
            }
            Console.WriteLine("MCAT_TRAIN_SUMMARY saved=0 rejected=0 skipped=" + compounds.Count);
            return 0;
        }

        // Waits 100 ms, and while paused; false once cancelled.
        private static bool Step()
        {
            lock (Gate)
            {
                Monitor.Wait(Gate, 100);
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

        private static double Metadata(Dictionary<string, object> record, string key)
        {
            object value;
            double number;
            Dictionary<string, object> metadata = record["metadata"] as Dictionary<string, object>;
            return metadata != null && metadata.TryGetValue(key, out value) && double.TryParse(value as string, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number : double.NaN;
        }

        private static double[] Numbers(object value)
        {
            return ((object[])value).Select(item => Convert.ToDouble(item, CultureInfo.InvariantCulture)).ToArray();
        }
    }
}
