using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ComponentAnalysisEditor
{
    // Settings of config/config.txt, read as the "key: value" lines Window1 writes, with Window1's defaults and limits.
    public static class AppConfig
    {
        private const string ConfigFileName = "config.txt";
        private const string DefaultCalibrationConcentrationUnits = "ppm, ppb, mM";
        private static readonly string[] DefaultGroupColors = { "#1F77B4", "#D62728", "#2CA02C", "#FF7F0E", "#9467BD", "#8C564B", "#E377C2", "#7F7F7F", "#17BECF" };
        private static readonly string[] DisplayDecimalKeys = { "sample_conc", "start", "end", "rt", "height", "area", "peak_start", "peak_end", "peak_width", "rt_shift", "q1", "ce", "q3", "baseline", "intensity_threshold" };
        /// <summary>
        /// Parallel to DisplayDecimalKeys, so the two arrays must keep the same length and order.
        /// </summary>
        private static readonly int[] DefaultDisplayDecimalPlaces = { 4, 2, 2, 2, 0, 0, 2, 2, 2, 2, 4, 1, 4, 0, 0 };
        private static readonly object Gate = new object();
        /// <summary>
        /// The raw file text shared by every reader. It is replaced as a whole on each Load.
        /// </summary>
        private static string text = "";
        private static bool loaded;
        private static string sessionXicSheet;

        public static int config_Area_unit { get; private set; }
        public static int config_Legend_mode { get; private set; }
        public static int config_DataCursor_mode { get; private set; }
        public static int config_AreaFillOpacity { get; private set; }
        public static int config_PcaScoreMode { get; private set; }
        public static int config_PcaPreprocessMode { get; private set; }
        public static int config_PcaMissingValueMode { get; private set; }
        public static int config_XicMissingMz2ZeroFill { get; private set; }
        /// <summary>
        /// Holds MassRange until Load runs, so reads before loading see the same default as an
        /// empty file.
        /// </summary>
        public static string config_XicTraceType { get; private set; } = "MassRange";
        public static double config_RtCorrectionSearchToleranceMinutes { get; private set; }
        public static int config_AiTrainEpochs { get; private set; }
        public static int config_AiTrainBatchSize { get; private set; }
        public static int config_AiTargetLength { get; private set; }
        public static double config_AiLearningRate { get; private set; }
        public static int config_AiUseStepLr { get; private set; }
        public static int config_AiStepSize { get; private set; }
        public static double config_AiGamma { get; private set; }
        public static double config_AiMaxFinalLoss { get; private set; }
        public static int config_AiRejectByLoss { get; private set; }
        public static double config_AiValidationRatio { get; private set; }
        public static int config_AiAugmentationCopies { get; private set; }
        public static double config_AiRtShiftPercent { get; private set; }
        public static double config_AiMinConfidence { get; private set; }
        public static double config_AiMinSnr { get; private set; }
        public static int config_AiUseTrainedPeakWidth { get; private set; }

        public static void EnsureLoaded()
        {
            if (!loaded) Load();
        }

        public static void Load()
        {
            lock (Gate)
            {
                string path = ConfigFilePaths.GetPath(ConfigFileName);
                string content = "";
                // A missing or unreadable file leaves the text empty, so every setting takes its
                // default. Other exceptions propagate.
                try { if (File.Exists(path)) content = File.ReadAllText(path, Encoding.UTF8); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                text = content;
                // Set before the reads below because Int, Double and String call EnsureLoaded, and
                // the lock is reentrant, so with loaded still false each read would call Load
                // again and recurse without end.
                loaded = true;
                config_Area_unit = ReadChoice("area_unit_base", 0, 1, "min", "sec");
                config_Legend_mode = ReadChoice("legend_mode", 0, 2, "both", "sample", "compound");
                config_DataCursor_mode = ReadChoice("data_cursor_mode", 0, 2, "same", "sample", "compound");
                config_AreaFillOpacity = Int("area_fill_opacity", 30, 0, 100);
                config_PcaScoreMode = Int("pca_score_mode", 0, 0, 1);
                config_PcaPreprocessMode = Int("pca_preprocess_mode", 1, 0, 3);
                config_PcaMissingValueMode = Int("pca_missing_value_mode", 0, 0, 1);
                config_XicMissingMz2ZeroFill = Int("xic_missing_mz2_zero_fill", 0, 0, 1);
                config_XicTraceType = ReadXicTraceType(content);
                config_RtCorrectionSearchToleranceMinutes = ReadRetentionTimeCorrectionOptions(content).SearchToleranceMinutes;
                config_AiTrainEpochs = Int("ai_train_epochs", 600, 1, 100000);
                config_AiTrainBatchSize = Int("ai_train_batch_size", 8, 1, 1024);
                config_AiTargetLength = Int("ai_target_length", 2048, 128, 65536);
                config_AiLearningRate = Double("ai_learning_rate", 0.001, 1e-8, 10.0);
                config_AiUseStepLr = Int("ai_use_steplr", 1, 0, 1);
                config_AiStepSize = Int("ai_step_size", 200, 1, 100000);
                config_AiGamma = Double("ai_gamma", 0.3, 1e-8, 10.0);
                config_AiMaxFinalLoss = Double("ai_max_final_loss", 0.1, 1e-8, 100.0);
                config_AiRejectByLoss = Int("ai_reject_by_loss", 1, 0, 1);
                config_AiValidationRatio = Double("ai_validation_ratio", 0.2, 0.0, 0.9);
                config_AiAugmentationCopies = Int("ai_augmentation_copies", 2, 0, 100);
                config_AiRtShiftPercent = Double("ai_rt_shift_percent", 2.0, 0.0, 25.0);
                config_AiMinConfidence = Double("ai_min_confidence", 0.5, 0.01, 0.99);
                config_AiMinSnr = Double("ai_min_snr", 3.0, 0.0, 1000.0);
                config_AiUseTrainedPeakWidth = Int("ai_use_trained_peak_width", 1, 0, 1);
            }
        }

        public static bool GetDarkModeEnabled() { return Flag("dark_mode", 0); }
        public static bool GetAutopilotEnabled() { return Flag("autopilot_enabled", 1); }
        public static bool GetCopilotEnabled() { return Flag("copilot_enabled", 1); }
        public static bool GetAutoPickEnabled() { return Flag("auto_pick_enabled", 1); }
        public static bool GetAiPickEnabled() { return Flag("ai_pick_enabled", 1); }
        /// <summary>
        /// With ai_pick_enabled off, meta picking defaults to on. With ai_pick_enabled on, meta
        /// picking defaults to off.
        /// </summary>
        public static bool GetMetaPickEnabled() { return Flag("meta_pick_enabled", GetAiPickEnabled() ? 0 : 1); }
        public static bool GetAnyPickEnabled() { return GetAiPickEnabled() || GetMetaPickEnabled(); }
        public static bool GetLcdPumpPressureEnabled() { return Flag("lcd_pump_pressure", 0); }
        public static bool GetLcdTicEnabled() { return Flag("lcd_tic", 0); }
        public static int GetWiffSampleNameMode() { return Int("wiff_sample_name_mode", 0, 0, 1); }
        public static bool GetReportLabSolDbEnabled() { return Flag("report_labsol_db_enabled", 0); }
        public static bool GetScanXicEnabled() { return Flag("scan_xic_enabled", 1); }
        public static bool GetXicBasePeakEnabled() { return config_XicTraceType == "BasePeak"; }
        public static bool GetXicMissingMz2ZeroFillEnabled() { return config_XicMissingMz2ZeroFill != 0; }
        public static bool GetPcaEnabled() { return Flag("pca_enabled", 1); }
        public static bool GetPcaShowLabels() { return Flag("pca_show_labels", 1); }
        public static bool GetShowSampleGroupColumn() { return Flag("show_sample_group", 1); }
        public static bool GetShowSampleConcColumn() { return Flag("show_sample_conc", 1); }
        public static bool GetShowCompoundColumn(string column) { return Flag("show_compound_" + column, 1); }
        public static bool GetSubtractBaselineForHeightThreshold() { return Flag("subtract_baseline_for_height_threshold", 0); }
        public static bool GetUseProcessedChromatogramForQuantitation() { return Flag("use_processed_chromatogram_for_quantitation", 0); }

        public static int GetAiTrainMode()
        {
            int aiTrain = Int("ai_train_enabled", 1, 0, 1);
            int fallback = aiTrain != 0 ? 1 : Int("meta_train_enabled", 1, 0, 1) != 0 ? 2 : 0;
            string value = String("ai_train_mode", "").ToLowerInvariant();
            int number;
            // A number outside 0..2 gives 1, not the fallback. The ai_train_enabled and
            // meta_train_enabled flags only matter when ai_train_mode is empty or matches no known
            // prefix.
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) return number >= 0 && number <= 2 ? number : 1;
            if (value.StartsWith("disable") || value.StartsWith("off") || value.StartsWith("none")) return 0;
            if (value.StartsWith("meta")) return 2;
            if (value.StartsWith("ai")) return 1;
            return fallback;
        }

        public static int GetMaxLoadSampleParallelCount() { return Math.Max(1, Environment.ProcessorCount); }
        /// <summary>
        /// The upper bound is the processor count, which is at least 1.
        /// </summary>
        public static int GetLoadSampleParallelCount() { return Int("load_sample_parallel_count", 1, 1, GetMaxLoadSampleParallelCount()); }
        public static int GetMaxPeakCount() { return Int("max_peak_count", 1, 1, 20); }
        public static int GetSampleGroupCount() { return Int("sample_group_count", 9, 1, 9); }
        public static int GetPcaGroupMode() { return Int("pca_group_mode", 1, 0, 1); }
        public static int GetPcaScoreMode() { return config_PcaScoreMode; }
        public static int GetPcaPreprocessMode() { return config_PcaPreprocessMode; }
        public static int GetPcaMissingValueMode() { return config_PcaMissingValueMode; }
        public static int GetPcaPointOpacity() { return Int("pca_point_opacity", 90, 0, 100); }
        /// <summary>
        /// Read as an integer within 4..80 and widened to double.
        /// </summary>
        public static double GetPcaPointSize() { return Int("pca_point_size", 20, 4, 80); }
        public static double GetAutoPickFromMin() { return Double("auto_pick_from_min", 0.0, 0.0, 100000.0); }
        public static double GetAutoPickToMin() { return Double("auto_pick_to_min", 60.0, 0.0, 100000.0); }
        public static double GetAutoPickWidthMin() { return Double("auto_pick_width_min", 1.0, 1e-8, 100000.0); }
        public static double GetSmoothSigma() { return Double("smooth_sigma", 1.8, 0.2, 10.0); }
        public static double GetSaturationIntensity() { return Double("saturation_intensity", 0.0, 0.0, 1e300); }
        public static double GetTicRtMergeWidthMinutes() { return Double("tic_rt_merge_width_min", 0.0, 0.0, 60.0); }
        public static double GetPeakJudgement80WidthLimitPercent() { return 90; }
        /// <summary>
        /// The multiplication is done in long because the 1048576 MB cap times 1024 * 1024 is 2^40,
        /// which would overflow int. A value of 0 is returned as 0 bytes.
        /// </summary>
        public static long GetSampleCacheMaxBytes() { return Int("cache_max_mb", 0, 0, 1048576) * 1024L * 1024L; }
        /// <summary>
        /// Maps a percentage to a byte alpha. For example, the default 40 gives 40 * 255 / 100.0 =
        /// 102.
        /// </summary>
        public static byte GetRawChromatogramLineAlpha() { return (byte)Math.Round(Int("raw_line_opacity", 40, 0, 100) * 255 / 100.0); }

        public static string GetDefaultAiOnnxDirectory() { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "onnx"); }
        public static string GetDefaultXicSheetPath() { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XIC_MPST000148.csv"); }
        public static string GetDefaultAutopilotPath() { return ConfigFilePaths.GetPath("Autopilot.txt"); }
        public static string GetDefaultCopilotManualPath() { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Multi-ChromatoAnalysT_manual_ver2_0_1_3.html"); }
        public static string GetAiOnnxDirectory() { return ResolvePath(String("ai_onnx_directory", ""), GetDefaultAiOnnxDirectory()); }
        public static string GetXicSheetPath() { return ResolvePath(String("scan_xic_sheet", ""), GetDefaultXicSheetPath()); }
        /// <summary>
        /// The session sheet overrides the configured path only when it is non-blank, and it is
        /// never written to the file.
        /// </summary>
        public static string GetXicSheetPathForExtraction() { return string.IsNullOrWhiteSpace(sessionXicSheet) ? GetXicSheetPath() : sessionXicSheet; }
        public static string GetAutopilotPath() { return ConfigFilePaths.ResolveAutopilotPath(ResolvePath(String("autopilot_path", ""), GetDefaultAutopilotPath())); }
        public static string GetCopilotManualPath() { return ResolvePath(String("copilot_manual_path", ""), GetDefaultCopilotManualPath()); }
        public static string GetAiTrainDevice() { return ReadAiTrainDevice(text); }
        public static string GetAiTrainBatchMode() { return ReadAiTrainBatchMode(text); }

        public static string GetDefaultSampleGroupColorHex(int groupNumber)
        {
            // Group numbers below 1 count as 1, and numbers past 9 wrap around, so group 10 gets
            // the first colour.
            return DefaultGroupColors[(Math.Max(1, groupNumber) - 1) % DefaultGroupColors.Length];
        }

        public static string GetSampleGroupColorHex(string group)
        {
            string name = (group ?? "").Trim().ToUpperInvariant();
            int number;
            // Accepts "G1" to "G9" in any case after trimming. NumberStyles.None rejects signs and
            // inner spaces, while "G01" still reads as 1. Anything else gets no colour.
            if (name.Length < 2 || name[0] != 'G' || !int.TryParse(name.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out number) || number < 1 || number > 9) return "";
            string fallback = GetDefaultSampleGroupColorHex(number);
            string value = String("sample_group_color_g" + number.ToString(CultureInfo.InvariantCulture), fallback).TrimStart('#');
            // The leading # is optional in the file. A value that is not exactly six hex digits
            // falls back to the default, so "ff0000" becomes "#FF0000".
            return value.Length == 6 && value.All(Uri.IsHexDigit) ? "#" + value.ToUpperInvariant() : fallback;
        }

        public static RetentionTimeCorrectionOptions GetRetentionTimeCorrectionOptions()
        {
            EnsureLoaded();
            return XicRetentionTimeStandards.Resolve(ReadRetentionTimeCorrectionOptions(text), GetXicSheetPathForExtraction());
        }

        public static RetentionTimeCorrectionOptions ReadRetentionTimeCorrectionOptions(string configText)
        {
            return new RetentionTimeCorrectionOptions
            {
                Enabled = ReadInt(configText, "rt_correction_enabled", 0, 0, 1) != 0,
                MaxShiftMinutes = ReadDouble(configText, "rt_correction_max_shift_min", 1.0, 1e-8, 60.0),
                SearchToleranceMinutes = ReadDouble(configText, "rt_correction_search_tolerance_min", 0.25, 1e-8, 60.0),
                StandardAgreementToleranceMinutes = ReadDouble(configText, "rt_correction_agreement_tolerance_min", 0.15, 1e-8, 60.0)
            };
        }

        public static CalibrationDisplayOptions GetCalibrationDisplayOptions()
        {
            EnsureLoaded();
            return ReadCalibrationDisplayOptions(text);
        }

        public static CalibrationDisplayOptions ReadCalibrationDisplayOptions(string configText)
        {
            return new CalibrationDisplayOptions
            {
                ShowSelectedSamples = ReadInt(configText, "calibration_show_selected_samples", 1, 0, 1) != 0,
                ShowOriginalCurve = ReadInt(configText, "calibration_show_original_curve", 1, 0, 1) != 0,
                ShowOriginalRSquared = ReadInt(configText, "calibration_show_original_r2", 1, 0, 1) != 0,
                ShowNewCurve = ReadInt(configText, "calibration_show_new_curve", 1, 0, 1) != 0,
                ShowNewRSquared = ReadInt(configText, "calibration_show_new_r2", 1, 0, 1) != 0
            };
        }

        public static string ReadXicTraceType(string configText)
        {
            // Any value starting with "base", in any case, selects BasePeak. Everything else,
            // including an empty value, selects MassRange.
            return ReadString(configText, "scan_xic_trace_type", "").Trim().StartsWith("base", StringComparison.OrdinalIgnoreCase) ? "BasePeak" : "MassRange";
        }

        public static string ReadAiTrainDevice(string configText) { return NormalizeAiTrainDevice(ReadString(configText, "ai_train_device", "gpu")); }
        public static string ReadAiTrainBatchMode(string configText) { return NormalizeAiTrainBatchMode(ReadString(configText, "ai_train_batch_mode", "automatic")); }
        public static string ReadCalibrationConcentrationUnits(string configText) { return NormalizeCalibrationConcentrationUnits(ReadString(configText, "calibration_concentration_units", "")); }

        public static string NormalizeAiTrainDevice(string value)
        {
            string t = (value ?? "").Trim().ToLowerInvariant();
            // cpu is checked before both, and any other value, including empty, means gpu.
            return t.StartsWith("cpu") ? "cpu" : t.StartsWith("both") ? "both" : "gpu";
        }

        public static string NormalizeAiTrainBatchMode(string value)
        {
            return (value ?? "").Trim().StartsWith("manual", StringComparison.OrdinalIgnoreCase) ? "manual" : "automatic";
        }

        public static string NormalizeCalibrationConcentrationUnits(string value)
        {
            // Splits on commas and semicolons and drops blanks and exact duplicates. Duplicates
            // are compared case-sensitively. For example, "ppm; ppb,,ppm" becomes "ppm, ppb", and
            // an empty result gives the default list.
            var units = (value ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(u => u.Trim()).Where(u => u.Length > 0).Distinct().ToArray();
            return units.Length == 0 ? DefaultCalibrationConcentrationUnits : string.Join(", ", units);
        }

        public static string FormatDisplayNumber(double value, string kind, bool useThousandsSeparator = false)
        {
            // NaN and infinities print their invariant names instead of going through the numeric
            // format.
            if (double.IsNaN(value) || double.IsInfinity(value)) return value.ToString(CultureInfo.InvariantCulture);
            // "N" adds group separators. For example, 1234.5 as "area" with 0 decimals prints
            // "1235" with F0 and "1,235" with N0.
            return value.ToString((useThousandsSeparator ? "N" : "F") + GetDisplayDecimalPlaces(kind).ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        public static string FormatDisplayNumericText(string value, string kind)
        {
            double number;
            // Text that is blank or does not parse is returned unchanged.
            if (string.IsNullOrWhiteSpace(value) || !double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return value;
            return FormatDisplayNumber(number, kind);
        }

        public static void SetSessionXicSheet(string path) { sessionXicSheet = path; }

        public static void SetXicMissingMz2ZeroFillEnabled(bool enabled)
        {
            lock (Gate)
            {
                string path = ConfigFilePaths.GetPath(ConfigFileName);
                string original = File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : "";
                string line = "xic_missing_mz2_zero_fill: " + (enabled ? "1" : "0");
                // The match stops before the line break, so replacing it keeps the file's own line
                // endings.
                Regex key = new Regex(@"(?im)^[ \t]*" + KeyPattern("xic_missing_mz2_zero_fill") + @"[ \t]*:[^\r\n]*");
                // Only the first matching line is replaced and every other line is kept. A missing
                // key is appended, with a newline added first if the file does not already end in
                // one.
                string updated = key.IsMatch(original) ? key.Replace(original, line, 1)
                    : original + (original.Length > 0 && !original.EndsWith("\n") ? Environment.NewLine : "") + line + Environment.NewLine;
                TrialLicensePolicy.WriteConfig(path, updated, new UTF8Encoding(false));
            }
            // Called after the lock is released so the cached config_ properties pick up the new
            // value. Load takes the lock itself.
            Load();
        }

        private static int GetDisplayDecimalPlaces(string kind)
        {
            int index = Array.IndexOf(DisplayDecimalKeys, (kind ?? "").Trim().ToLowerInvariant());
            // An unknown kind gets 2 decimals. A configured display_decimal_ value is clamped to
            // 0..9.
            return index < 0 ? 2 : Int("display_decimal_" + DisplayDecimalKeys[index], DefaultDisplayDecimalPlaces[index], 0, 9);
        }

        private static string ResolvePath(string value, string defaultPath)
        {
            string t = (value ?? "").Trim().Trim('"');
            if (t.Length == 0) return defaultPath;
            try
            {
                t = Environment.ExpandEnvironmentVariables(t);
                // Environment variables are expanded first. Relative paths resolve against the
                // application base directory, not the current directory.
                return Path.GetFullPath(Path.IsPathRooted(t) ? t : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, t));
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException) { return defaultPath; }
        }

        private static int ReadChoice(string key, int defaultValue, int max, params string[] words)
        {
            string value = String(key, "").ToLowerInvariant();
            int number;
            // Unlike ReadInt, an out-of-range number falls back to defaultValue rather than
            // clamping. Words match by prefix in the given order and return their index, so for
            // area_unit_base the value "seconds" gives 1.
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) return number >= 0 && number <= max ? number : defaultValue;
            for (int i = 0; i < words.Length; i++) if (value.StartsWith(words[i])) return i;
            return defaultValue;
        }

        private static bool Flag(string key, int defaultValue) { return Int(key, defaultValue, 0, 1) != 0; }
        private static int Int(string key, int defaultValue, int min, int max) { EnsureLoaded(); return ReadInt(text, key, defaultValue, min, max); }
        private static double Double(string key, double defaultValue, double min, double max) { EnsureLoaded(); return ReadDouble(text, key, defaultValue, min, max); }
        private static string String(string key, string defaultValue) { EnsureLoaded(); return ReadString(text, key, defaultValue); }

        /// <summary>
        /// Each underscore may match any run of whitespace or underscores, or nothing. For example,
        /// "dark_mode" also matches "Dark Mode" and "darkmode".
        /// </summary>
        private static string KeyPattern(string key) { return Regex.Escape(key).Replace("_", @"[\s_]*"); }

        private static string ReadString(string configText, string key, string defaultValue)
        {
            // The first matching line wins, and the key is matched case-insensitively at the start
            // of any line. The value runs to the end of the line, drops a trailing carriage return
            // and surrounding spaces, then loses enclosing double quotes. A key with no line
            // returns defaultValue, while a key present with an empty value returns "".
            Match match = Regex.Match(configText ?? "", @"(?im)^[ \t]*" + KeyPattern(key) + @"[ \t]*:[ \t]*(?<value>[^\r\n]*?)[ \t]*\r?$");
            return match.Success ? match.Groups["value"].Value.Trim().Trim('"') : defaultValue;
        }

        private static int ReadInt(string configText, string key, int defaultValue, int min, int max)
        {
            int value;
            // A missing or non-integer value, such as "1.5", gives the default. An integer outside
            // min..max is clamped instead, so area_fill_opacity: 150 reads as 100.
            if (!int.TryParse(ReadString(configText, key, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) return defaultValue;
            return Math.Max(min, Math.Min(max, value));
        }

        private static double ReadDouble(string configText, string key, double defaultValue, double min, double max)
        {
            double value;
            // NaN is rejected, but "Infinity" parses and is clamped to max.
            if (!double.TryParse(ReadString(configText, key, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out value) || double.IsNaN(value)) return defaultValue;
            return Math.Max(min, Math.Min(max, value));
        }
    }
}
