/*
 * Backs the settings dialog. At load it reads license.txt and config.txt with tolerant,
 * case-insensitive regular expressions, clamps each value and pushes it into the controls through
 * the SafeSet* helpers. When the file is missing or unreadable it falls back to the Default*
 * constants. On OK, Button_Click reads every control with strict range checks and rewrites only
 * the matching key lines of config.txt through the Upsert* helpers, so unrelated lines and the
 * file's newline style survive; it then writes the file, reloads AppConfig and reapplies the
 * values to loaded samples and the main window. While that runs, the static IsApplyingSettings
 * flag and a SettingsApplyWaitScope disable the application's windows and block closing, and
 * allowSettingsClose lets only this window close once the work is done. Path settings are shown
 * and saved relative to the application base folder, and a small static API lets other code
 * validate and store single pick or PCA settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;
using ColorDialog = System.Windows.Forms.ColorDialog;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using SaveFileDialog = System.Windows.Forms.SaveFileDialog;

namespace ComponentAnalysisEditor
{
    public partial class Window1 : Window
    {
        /// <summary>
        /// Static, so it is shared by every Window1 instance. Only Button_Click sets it, for the
        /// whole save-and-apply run. The Closing handler from the constructor and Cancel_Click read
        /// it to refuse closing during that time, and it is internal so other code in the assembly
        /// can check whether settings are being applied.
        /// </summary>
        internal static bool IsApplyingSettings { get; private set; }

        /// <summary>
        /// Both file names are turned into full paths by ConfigFilePaths.GetPath; this class never
        /// builds the folder itself.
        /// </summary>
        private const string LicenseFileName = "license.txt";
        private const string ConfigFileName = "config.txt";
        /// <summary>
        /// The Default* constants serve both as control defaults and as clamp bounds elsewhere.
        /// DefaultPcaPointSize (20) is also the upper limit for the max peak count,
        /// DefaultAutoPickToMin (60) caps the TIC merge width and the RT correction values, and
        /// DefaultSampleGroupCount (9) is both the largest group count and the number of color
        /// boxes.
        /// </summary>
        private const int DefaultAreaUnitBase = 0;
        private const int DefaultLegendMode = 0;
        private const int DefaultDataCursorMode = 0;
        private const int DefaultAreaFillOpacity = 30;
        private const double DefaultSmoothSigma = 1.8;
        private const double DefaultSaturationIntensity = 0.0;
        private const int DefaultUseProcessedChromatogramForQuantitation = 0;
        private const int DefaultRawLineOpacity = 40;
        private const int DefaultSubtractBaselineForHeightThreshold = 0;
        private const int DefaultMaxPeakCount = 1;
        private const int DefaultLoadSampleParallelCount = 1;
        private const int DefaultSampleCacheMaxMb = 0;
        private const int DefaultLcdPumpPressure = 0;
        private const int DefaultLcdTic = 0;
        private const int DefaultReportLabSolDbEnabled = 0;
        private const double DefaultTicRtMergeWidthMinutes = 0.0;
        private const int DefaultWiffSampleNameMode = 0; // 0:FileName 1:wiff_sample_name
        private const int DefaultScanXicEnabled = 1;
        private const int DefaultAutopilotEnabled = 1;
        private const int DefaultCopilotEnabled = 1;
        private const int DefaultAutoPickEnabled = 1;
        private const double DefaultAutoPickFromMin = 0.0;
        private const double DefaultAutoPickToMin = 60.0;
        private const double DefaultAutoPickWidthMin = 1.0;
        private const int DefaultAiPickUseAi = 1;
        private const int DefaultAiPickUseMeta = 0;
        private const int DefaultAiTrainMode = 1; // 0:Disable 1:Ai 2:Meta
        private const int DefaultPcaEnabled = 1;
        private const int DefaultPcaScoreMode = 0; // 0:G1_G2 majority 1:FrequentG1_in_G1_G2
        private const int DefaultPcaPreprocessMode = 1; // 0:Raw 1:Normalized 2:Resolution 3:RawNormalized
        private const int DefaultPcaMissingValueMode = 0; // 0:Remove 1:Exclude feature
        private const int DefaultPcaShowLabels = 1;
        private const int DefaultPcaGroupMode = 1; // 0:G1_G2 1:All
        private const int DefaultPcaPointSize = 20;
        private const int DefaultPcaPointOpacity = 90;
        private const int DefaultSampleGroupCount = 9;
        private const int DefaultDarkMode = 0;
        private const int DefaultShowSampleGroup = 1;
        private const int DefaultShowSampleConc = 1;
        private const int DefaultAiTrainEpochs = 600;
        private const int DefaultAiTrainBatchSize = 8;
        private const int DefaultAiTargetLength = 2048;
        private const double DefaultAiLearningRate = 0.001;
        private const int DefaultAiUseStepLr = 1;
        private const int DefaultAiStepSize = 200;
        private const double DefaultAiGamma = 0.3;
        private const double DefaultAiMaxFinalLoss = 0.1;
        private const int DefaultAiRejectByLoss = 1;
        private const double DefaultAiValidationRatio = 0.2;
        private const int DefaultAiAugmentationCopies = 2;
        private const double DefaultAiRtShiftPercent = 2.0;
        private const double DefaultAiMinConfidence = 0.5;
        private const double DefaultAiMinSnr = 3.0;
        private const int DefaultAiUseTrainedPeakWidth = 1;
        /// <summary>
        /// Shown in the calibration units box when config.txt has no units line or cannot be read;
        /// a loaded value instead comes from AppConfig.ReadCalibrationConcentrationUnits.
        /// </summary>
        private const string DefaultCalibrationConcentrationUnits = "ppm, ppb, mM";
        /// <summary>
        /// Offered as the file name in the Save dialog when a new XIC sheet is created.
        /// </summary>
        private const string DefaultXicSheetFileName = "XIC_MPST000148.csv";
        /// <summary>
        /// Header row written by CreateXicSheetTemplate as the only line of a new XIC sheet; it has
        /// 13 comma-separated columns.
        /// </summary>
        private const string XicSheetTemplate = "Target Name,Polarity,Mz,ppm,Da,Start,End,MzRef,Mz2,RT,Molecular_formula,Smiles,Precursor_ion";
        private const string DefaultAutopilotFileName = "Autopilot.txt";
        private const string DefaultCopilotManualFileName = "Multi-ChromatoAnalysT_manual_ver2_0_1_3.html";
        /// <summary>
        /// Index i pairs the key with the i-th check box from GetShowCompoundColumnChecks, and both
        /// hold 25 entries in the same order. Each is saved as "show_compound_" plus the key, so
        /// reordering either list without the other would attach saved values to the wrong column.
        /// </summary>
        private static readonly string[] ShowCompoundColumnConfigKeys = new string[]      {"id", "compound", "start", "end", "rt", "height", "area", "ranges", "judgement", "peak_start", "peak_end", "peak_width", "rt_shift", "comment", "q1", "ce", "q3", "color", "istd", "calib", "baseline", "comment2", "status", "area_value", "intensity_threshold"};
        /// <summary>
        /// Key i belongs to the i-th combo from GetDisplayDecimalCombos and to
        /// DefaultDisplayDecimalPlaces[i]; all three hold 15 entries. Saved as "display_decimal_"
        /// plus the key.
        /// </summary>
        private static readonly string[] DisplayDecimalConfigKeys = new string[] {"sample_conc", "start", "end", "rt", "height", "area", "peak_start", "peak_end", "peak_width", "rt_shift", "q1", "ce", "q3", "baseline", "intensity_threshold"};
        /// <summary>
        /// Default decimal places, aligned by index with DisplayDecimalConfigKeys; for example
        /// sample_conc gets 4, height 0 and ce 1. GetDefaultDisplayDecimalPlaces hands out clones
        /// so this array is never changed.
        /// </summary>
        private static readonly int[] DefaultDisplayDecimalPlaces = new int[]             {4, 2, 2, 2, 0, 0, 2, 2, 2, 2, 4, 1, 4, 0, 0};
        /// <summary>
        /// Text written by CreateAutopilotTemplate. It begins with project-level key lines such as
        /// repeat and the delay values, then lists step lines, and the steps between
        /// for_each_compound and end_for_each_compound repeat for each compound.
        /// </summary>
        private const string AutopilotTemplate =
            "# Multi-ChromatoAnalysT AutoPilot procedure\r\n" +
            "# Lines starting with # or ; are comments.\r\n" +
            "# config/Autopilot.txt uses the MCAT executable folder for relative paths; other files use their own folder.\r\n" +
            "# Steps between for_each_compound and end_for_each_compound run for each compound.\r\n" +
            "project:\r\n" +
            "# Number of compounds retained for the focused G1/G2 comparison.\r\n" +
            "trend_compound_count: 10\r\n" +
            "repeat: true\r\n" +
            "cycle_delay_ms: 900\r\n" +
            "compound_delay_ms: 850\r\n" +
            "zoom_percent: 12\r\n" +
            "pan_percent: 28\r\n" +
            "animation_speed: 100\r\n" +
            "offset_x: 0.02\r\n" +
            "offset_y: 3000\r\n" +
            "wait_ms: 500\r\n" +
            "\r\n" +
            "step: load_project\r\n" +
            "step: select_all_samples\r\n" +
            "step: apply_theme\r\n" +
            "# chart_style: smooth_white\r\n" +
            "# Available chart_style values: dark, white, black, smooth_white. black is the smoothed dark style.\r\n" +
            "# Use step: switch_style to cycle to the next style.\r\n" +
            "step: legend_on\r\n" +
            "step: for_each_compound\r\n" +
            "step: full_range\r\n" +
            "step: ai_pick\r\n" +
            "step: peak_zoom\r\n" +
            "step: offsets\r\n" +
            "step: pan\r\n" +
            "step: end_for_each_compound\r\n" +
            "step: summary\r\n";

        /// <summary>
        /// Set once InitializeSampleGroupColorBoxes has hooked the box events, so a second call
        /// does not subscribe the handlers twice.
        /// </summary>
        private bool sampleGroupColorBoxesInitialized = false;
        /// <summary>
        /// Set once the decimal combos hold their 0–9 items; SafeSetDisplayDecimalPlaces also calls
        /// the initializer, so this keeps the items from being cleared and added again.
        /// </summary>
        private bool displayDecimalCombosInitialized = false;
        /// <summary>
        /// Raised by Button_Click just before it closes the window after a save; both the
        /// constructor's Closing handler and the wait scope's closing guard let this window close
        /// only while it is true.
        /// </summary>
        private bool allowSettingsClose = false;

        /// <summary>
        /// Subscribes Loaded for the config read and adds a Closing handler that cancels any close
        /// while settings are being applied, unless Button_Click itself has set allowSettingsClose.
        /// </summary>
        public Window1()
        {
            InitializeComponent();
            this.Loaded += Window1_Loaded;
            Closing += (sender, args) => {
                if (IsApplyingSettings && !allowSettingsClose) args.Cancel = true;
            };
        }

        /// <summary>
        /// Runs the startup steps in order. The license text comes first, then the parallel-count
        /// combo is filled and the color boxes and decimal combos are prepared, so that LoadConfig
        /// finds the items its SelectedIndex values point at.
        /// </summary>
        private void Window1_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The steps below have their own error handling except the first,
                // RefreshLicenseInformation, and the calibration reset at the top of LoadConfig,
                // so this catch mainly covers those; it then puts every control back to its
                // default.
                RefreshLicenseInformation();
                LoadLicense();
                PopulateLoadSampleParallelCountCombo();
                InitializeSampleGroupColorBoxes();
                InitializeDisplayDecimalCombos();
                LoadConfig();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Initialization error: " + ex.Message);
                serialBox.Text = "";
                passcodeBox.Text = "";
                SafeSetAreaUnitBase(DefaultAreaUnitBase);
                SafeSetLegendMode(DefaultLegendMode);
                SafeSetDataCursorMode(DefaultDataCursorMode);
                SafeSetAreaFillOpacity(DefaultAreaFillOpacity);
                SafeSetChromatogramSmoothOptions(DefaultSmoothSigma, DefaultRawLineOpacity);
                SafeSetSaturationIntensity(DefaultSaturationIntensity);
                SafeSetProcessedChromatogramQuantitation(DefaultUseProcessedChromatogramForQuantitation);
                SafeSetSubtractBaselineForHeightThreshold(DefaultSubtractBaselineForHeightThreshold);
                SafeSetMaxPeakCount(DefaultMaxPeakCount);
                SafeSetLoadSampleParallelCount(DefaultLoadSampleParallelCount);
                SafeSetSampleCacheMaxMb(DefaultSampleCacheMaxMb);
                SafeSetLcdOptionalChromatograms(DefaultLcdPumpPressure, DefaultLcdTic, DefaultTicRtMergeWidthMinutes);
                SafeSetReportLabSolDbEnabled(DefaultReportLabSolDbEnabled);
                SafeSetWiffSampleNameMode(DefaultWiffSampleNameMode);
                SafeSetCalibrationConcentrationUnits(DefaultCalibrationConcentrationUnits);
                SafeSetAutopilotEnabled(DefaultAutopilotEnabled);
                SafeSetCopilotEnabled(DefaultCopilotEnabled);
                SafeSetAiModes(DefaultAiTrainMode, DefaultAutoPickEnabled, DefaultAiPickUseAi, DefaultAiPickUseMeta);
                SafeSetAutoPickRange(DefaultAutoPickFromMin, DefaultAutoPickToMin, DefaultAutoPickWidthMin);
                SafeSetPcaOptions(DefaultPcaEnabled, DefaultPcaScoreMode, DefaultPcaPreprocessMode, DefaultPcaMissingValueMode, DefaultPcaShowLabels, DefaultPcaGroupMode);
                SafeSetPcaPointOptions(DefaultPcaPointSize, DefaultPcaPointOpacity);
                SafeSetSampleGroups(DefaultSampleGroupCount, GetDefaultSampleGroupColors());
                SafeSetDarkMode(DefaultDarkMode);
                SafeSetShowOptions(DefaultShowSampleGroup, DefaultShowSampleConc, GetDefaultShowCompoundColumns());
                SafeSetDisplayDecimalPlaces(GetDefaultDisplayDecimalPlaces());
                SafeSetAiTrainDevice("gpu");
                SafeSetAiTrainBatchMode("automatic");
                SafeSetRetentionTimeCorrection(new RetentionTimeCorrectionOptions());
                SafeSetAiTrainingValues(DefaultAiTrainEpochs, DefaultAiTrainBatchSize, DefaultAiTargetLength, DefaultAiLearningRate, DefaultAiUseStepLr, DefaultAiStepSize, DefaultAiGamma, DefaultAiMaxFinalLoss, DefaultAiRejectByLoss);
                SafeSetAiQualityValues(DefaultAiValidationRatio, DefaultAiAugmentationCopies, DefaultAiRtShiftPercent, DefaultAiMinConfidence, DefaultAiMinSnr, DefaultAiUseTrainedPeakWidth);
                SafeSetAiOnnxDirectory(AppConfig.GetDefaultAiOnnxDirectory());
                SafeSetScanXicEnabled(DefaultScanXicEnabled);
                SafeSetXicTraceType("MassRange");
                SafeSetXicSheetPath("");
                SafeSetAutopilotPath("");
                SafeSetCopilotPath();
                SafeSetCopilotManualPath(AppConfig.GetDefaultCopilotManualPath());
            }

            // Runs whether loading succeeded or not, so the advice for the tab that is open at
            // start is always shown.
            ShowSelectedConfigTabAdvice();
        }

        /// <summary>
        /// SelectionChanged bubbles up from nested selectors such as combo boxes inside the tabs,
        /// so only changes that come from ConfigTabs itself count; events before the window has
        /// loaded are ignored because Window1_Loaded shows the first advice itself.
        /// </summary>
        private void ConfigTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded || e.OriginalSource != ConfigTabs) return;
            ShowSelectedConfigTabAdvice();
        }

        /// <summary>
        /// The advice key is the selected tab's Tag. A tab without a Tag, or with a blank one,
        /// shows nothing, and CopilotService receives this window along with the key.
        /// </summary>
        private void ShowSelectedConfigTabAdvice()
        {
            var selectedTab = ConfigTabs == null ? null : ConfigTabs.SelectedItem as TabItem;
            string key = selectedTab == null || selectedTab.Tag == null ? "" : selectedTab.Tag.ToString();
            if (!string.IsNullOrWhiteSpace(key)) CopilotService.ShowMessage(key, this);
        }

        /// <summary>
        /// The version text comes from the executing assembly; an assembly without a version shows
        /// an empty string.
        /// </summary>
        private void RefreshLicenseInformation()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            VersionText.Text = version == null ? "" : version.ToString();
            // Prefers the window that owns this dialog and falls back to the application's main
            // window; when neither is a MainWindow, a fixed "Unavailable" text is shown in place
            // of the license period.
            var owner = (Owner as MainWindow) ?? (System.Windows.Application.Current?.MainWindow as MainWindow);
            LicensePeriodText.Text = owner == null ? "Unavailable (authentication status not available)" : owner.LicensePeriodDisplayText;
        }

        // 起動時にlicense.txt読込み serial/passcode をテキストボックスにセット
        private void LoadLicense()
        {
            try
            {
                string path = ConfigFilePaths.GetPath(LicenseFileName);
                // A missing license file is not an error: both boxes are simply cleared.
                if (!File.Exists(path))
                {
                    serialBox.Text = "";
                    passcodeBox.Text = "";
                    return;
                }

                string text = File.ReadAllText(path, Encoding.UTF8);

                // Multiline and case-insensitive, so "Serial : value" on any line matches; the
                // value must be a single token without spaces and must end the line, apart from
                // trailing blanks.
                var serialMatch = Regex.Match(
                    text,
                    @"(?im)^\s*serial\s*:\s*(\S+)\s*$");

                // Unlike the serial, the passcode may contain spaces: the lazy group stops before
                // trailing whitespace, so "passcode:  two words  " yields "two words".
                var passcodeMatch = Regex.Match(
                    text,
                    @"(?im)^\s*passcode\s*:\s*(.+?)\s*$");

                serialBox.Text = serialMatch.Success ? serialMatch.Groups[1].Value.Trim() : "";
                passcodeBox.Text = passcodeMatch.Success ? passcodeMatch.Groups[1].Value.Trim() : "";
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to read license.txt: " + ex.Message);
                serialBox.Text = "";
                passcodeBox.Text = "";
            }
        }

        // 起動時に config から読み込みして UI を初期化する（config が優先）
        private void LoadConfig()
        {
            // These two resets run before the try because the missing-file branch below returns
            // without touching the calibration and RT correction controls; they would otherwise
            // keep their designer values.
            SetCalibrationDisplayOptions(new CalibrationDisplayOptions());
            SafeSetRetentionTimeCorrection(new RetentionTimeCorrectionOptions());
            try
            {
                // With no config file, every control gets its Default* value and the method
                // returns; nothing is written until the user presses OK.
                string p = ConfigFilePaths.GetPath(ConfigFileName);
                if (!File.Exists(p))
                {
                    SafeSetAreaUnitBase(DefaultAreaUnitBase);
                    SafeSetLegendMode(DefaultLegendMode);
                    SafeSetDataCursorMode(DefaultDataCursorMode);
                    SafeSetAreaFillOpacity(DefaultAreaFillOpacity);
                    SafeSetChromatogramSmoothOptions(DefaultSmoothSigma, DefaultRawLineOpacity);
                    SafeSetSaturationIntensity(DefaultSaturationIntensity);
                    SafeSetProcessedChromatogramQuantitation(DefaultUseProcessedChromatogramForQuantitation);
                    SafeSetSubtractBaselineForHeightThreshold(DefaultSubtractBaselineForHeightThreshold);
                    SafeSetMaxPeakCount(DefaultMaxPeakCount);
                    SafeSetLoadSampleParallelCount(DefaultLoadSampleParallelCount);
                    SafeSetSampleCacheMaxMb(DefaultSampleCacheMaxMb);
                    SafeSetLcdOptionalChromatograms(DefaultLcdPumpPressure, DefaultLcdTic, DefaultTicRtMergeWidthMinutes);
                    SafeSetReportLabSolDbEnabled(DefaultReportLabSolDbEnabled);
                    SafeSetWiffSampleNameMode(DefaultWiffSampleNameMode);
                    SafeSetCalibrationConcentrationUnits(DefaultCalibrationConcentrationUnits);
                    SafeSetAutopilotEnabled(DefaultAutopilotEnabled);
                    SafeSetCopilotEnabled(DefaultCopilotEnabled);
                    SafeSetAiModes(DefaultAiTrainMode, DefaultAutoPickEnabled, DefaultAiPickUseAi, DefaultAiPickUseMeta);
                    SafeSetAutoPickRange(DefaultAutoPickFromMin, DefaultAutoPickToMin, DefaultAutoPickWidthMin);
                    SafeSetPcaOptions(DefaultPcaEnabled, DefaultPcaScoreMode, DefaultPcaPreprocessMode, DefaultPcaMissingValueMode, DefaultPcaShowLabels, DefaultPcaGroupMode);
                    SafeSetPcaPointOptions(DefaultPcaPointSize, DefaultPcaPointOpacity);
                    SafeSetSampleGroups(DefaultSampleGroupCount, GetDefaultSampleGroupColors());
                    SafeSetDarkMode(DefaultDarkMode);
                    SafeSetShowOptions(DefaultShowSampleGroup, DefaultShowSampleConc, GetDefaultShowCompoundColumns());
                    SafeSetDisplayDecimalPlaces(GetDefaultDisplayDecimalPlaces());
                    SafeSetAiTrainDevice("gpu");
                    SafeSetAiTrainBatchMode("automatic");
                    SafeSetAiTrainingValues(DefaultAiTrainEpochs, DefaultAiTrainBatchSize, DefaultAiTargetLength, DefaultAiLearningRate, DefaultAiUseStepLr, DefaultAiStepSize, DefaultAiGamma, DefaultAiMaxFinalLoss, DefaultAiRejectByLoss);
                    SafeSetAiQualityValues(DefaultAiValidationRatio, DefaultAiAugmentationCopies, DefaultAiRtShiftPercent, DefaultAiMinConfidence, DefaultAiMinSnr, DefaultAiUseTrainedPeakWidth);
                    SafeSetAiOnnxDirectory(AppConfig.GetDefaultAiOnnxDirectory());
                    SafeSetScanXicEnabled(DefaultScanXicEnabled);
                    SafeSetXicTraceType("MassRange");
                    SafeSetXicSheetPath("");
                    SafeSetAutopilotPath("");
                    SafeSetCopilotPath();
                    SafeSetCopilotManualPath(AppConfig.GetDefaultCopilotManualPath());
                    return;
                }
                string text = File.ReadAllText(p, Encoding.UTF8);
                // RT correction options are read by AppConfig and applied at once; every other
                // value below is first read into a local and applied later in one block.
                SafeSetRetentionTimeCorrection(AppConfig.ReadRetentionTimeCorrectionOptions(text));

                // area_unit_base または Area unit base を大文字・小文字区別なしで検索
                var m = Regex.Match(text, @"(?im)^\s*area[\s_]*unit[\s_]*base\s*:\s*(.+?)\s*$");
                // Only an explicit match changes the unit base; ParseAreaUnitBaseFromText turns
                // anything other than 1 or a "sec..." word into 0.
                int idx = DefaultAreaUnitBase;
                if (m.Success)
                {
                    idx = ParseAreaUnitBaseFromText(m.Groups[1].Value.Trim());
                }

                // Group 1 is the optional "mode" word, so the value sits in group 2; "legend:
                // sample" and "legend_mode: 1" both give 1.
                var mLegend = Regex.Match(text, @"(?im)^\s*legend[\s_]*(mode)?\s*:\s*(.+?)\s*$");
                int legendIdx = DefaultLegendMode;
                if (mLegend.Success)
                {
                    legendIdx = ParseLegendModeFromText(mLegend.Groups[2].Value.Trim());
                }

                // Same layout as the legend line: group 2 holds the value, and
                // ParseDataCursorModeFromText maps numbers outside 0–2 back to the default.
                var mCursor = Regex.Match(text, @"(?im)^\s*data[\s_]*cursor[\s_]*(mode)?\s*:\s*(.+?)\s*$");
                int cursorMode = DefaultDataCursorMode;
                if (mCursor.Success)
                {
                    cursorMode = ParseDataCursorModeFromText(mCursor.Groups[2].Value.Trim());
                }

                // Each ReadConfigInt or ReadConfigDouble call below takes a key pattern, whose
                // alternatives accept older key spellings, a default for an absent or non-numeric
                // value, and a range to clamp to. Out-of-range numbers are pulled to the nearest
                // bound instead of being rejected, so "area_fill_opacity: 150" loads as 100.
                int areaFillOpacity = ReadConfigInt(text, @"area[\s_]*fill[\s_]*opacity", DefaultAreaFillOpacity, 0, 100);
                double smoothSigma = ReadConfigDouble(text, @"(?:smooth[\s_]*sigma|smoothing[\s_]*sigma|chrom(?:atogram)?[\s_]*smooth[\s_]*sigma)", DefaultSmoothSigma, 0.2, 10.0);
                double saturationIntensity = ReadConfigDouble(text, @"(?:saturation[\s_]*(?:intensity|height|level)|chrom(?:atogram)?[\s_]*saturation)", DefaultSaturationIntensity, 0.0, 1e300);
                int useProcessedChromatogramForQuantitation = ReadConfigInt(text, @"(?:use[\s_]*processed[\s_]*chrom(?:atogram)?[\s_]*for[\s_]*quantitation|process[\s_]*chrom(?:atogram)?[\s_]*for[\s_]*quantitation|smoothing[\s_]*saturation[\s_]*quantitation)", DefaultUseProcessedChromatogramForQuantitation, 0, 1);
                int rawLineOpacity = ReadConfigInt(text, @"(?:raw[\s_]*(?:chrom(?:atogram)?[\s_]*)?line[\s_]*opacity|raw[\s_]*line[\s_]*alpha|raw[\s_]*opacity)", DefaultRawLineOpacity, 0, 100);
                int subtractBaselineForHeightThreshold = ReadConfigInt(text, @"(?:subtract[\s_]*baseline[\s_]*for[\s_]*(?:height|threshold)[\s_]*(?:and[\s_]*)?(?:threshold|height)?|height[\s_]*threshold[\s_]*subtract[\s_]*baseline|baseline[\s_]*correct[\s_]*(?:height|threshold)[\s_]*(?:and[\s_]*)?(?:threshold|height)?)", DefaultSubtractBaselineForHeightThreshold, 0, 1);
                // The upper bound is DefaultPcaPointSize (20), the same limit SafeSetMaxPeakCount
                // and Button_Click use, so a file value of 50 loads as 20.
                int maxPeakCount = ReadConfigInt(text, @"(?:max[\s_]*peak[\s_]*count|max[\s_]*peaks[\s_]*per[\s_]*chrom(?:atogram)?|max[\s_]*area[\s_]*count)", DefaultMaxPeakCount, 1, DefaultPcaPointSize);
                // Bounded by the same AppConfig maximum that PopulateLoadSampleParallelCountCombo
                // uses for the item count, so the clamped value always has a combo item.
                int loadSampleParallelCount = ReadConfigInt(text, @"(?:load[\s_]*sample[\s_]*parallel[\s_]*count|sample[\s_]*load[\s_]*parallel[\s_]*count|lcd[\s_]*parallel[\s_]*load[\s_]*count)", DefaultLoadSampleParallelCount, 1, AppConfig.GetMaxLoadSampleParallelCount());
                int sampleCacheMaxMb = ReadConfigInt(text, @"(?:sample[\s_]*cache[\s_]*max[\s_]*mb|cache[\s_]*max[\s_]*mb|sample[\s_]*cache[\s_]*size[\s_]*mb)", DefaultSampleCacheMaxMb, 0, 1048576);
                int lcdPumpPressure = ReadConfigInt(text, @"(?:lcd[\s_]*pump[\s_]*pressure|show[\s_]*lcd[\s_]*pump[\s_]*pressure|pump[\s_]*pressure[\s_]*lcd|lcd[\s_]*pressure)", DefaultLcdPumpPressure, 0, 1);
                int lcdTic = ReadConfigInt(text, @"(?:lcd[\s_]*tic|show[\s_]*lcd[\s_]*tic|tic[\s_]*lcd|total[\s_]*ion[\s_]*chrom(?:atogram)?)", DefaultLcdTic, 0, 1);
                int reportLabSolDbEnabled = ReadConfigInt(text, @"report[\s_]*labsol[\s_]*db[\s_]*enabled", DefaultReportLabSolDbEnabled, 0, 1);
                // The upper bound is DefaultAutoPickToMin, 60 minutes; Button_Click checks typed
                // values against the same 60.
                double ticRtMergeWidthMinutes = ReadConfigDouble(text, @"(?:tic[\s_]*rt[\s_]*merge[\s_]*width[\s_]*(?:min|minutes)|tic[\s_]*merge[\s_]*rt[\s_]*(?:min|minutes))", DefaultTicRtMergeWidthMinutes, 0.0, DefaultAutoPickToMin);
                int wiffSampleNameMode = ReadConfigInt(text, @"(?:wiff[\s_]*sample[\s_]*name[\s_]*(?:mode|source)|wiff[\s_]*name[\s_]*mode)", DefaultWiffSampleNameMode, 0, 1);
                int autopilotEnabled = ReadConfigInt(text, @"(?:autopilot[\s_]*enabled|enable[\s_]*autopilot|auto[\s_]*pilot[\s_]*enabled)", DefaultAutopilotEnabled, 0, 1);
                int copilotEnabled = ReadConfigInt(text, @"(?:copilot[\s_]*enabled|enable[\s_]*copilot)", DefaultCopilotEnabled, 0, 1);
                int autoPickEnabled = ReadConfigInt(text, @"(?:auto[\s_]*pick[\s_]*enabled|enable[\s_]*auto[\s_]*pick)", DefaultAutoPickEnabled, 0, 1);
                double autoPickFromMin = ReadConfigDouble(text, @"(?:auto[\s_]*pick[\s_]*from[\s_]*min|auto[\s_]*pick[\s_]*from)", DefaultAutoPickFromMin, 0.0, 100000.0);
                double autoPickToMin = ReadConfigDouble(text, @"(?:auto[\s_]*pick[\s_]*to[\s_]*min|auto[\s_]*pick[\s_]*to)", DefaultAutoPickToMin, 0.0, 100000.0);
                double autoPickWidthMin = ReadConfigDouble(text, @"(?:auto[\s_]*pick[\s_]*width[\s_]*min|auto[\s_]*pick[\s_]*width)", DefaultAutoPickWidthMin, 1e-8, 100000.0);
                int aiPickUseAi = ReadConfigInt(text, @"(?:ai[\s_]*pick[\s_]*enabled|enable[\s_]*ai[\s_]*pick)", DefaultAiPickUseAi, 0, 1);
                // The meta pick default depends on the AI pick value just read: a file with
                // "ai_pick_enabled: 0" and no meta line turns meta picking on, while an absent AI
                // line keeps meta off.
                int aiPickUseMeta = ReadConfigInt(text, @"(?:meta[\s_]*pick[\s_]*enabled|enable[\s_]*meta[\s_]*pick)", aiPickUseAi == 0 ? 1 : DefaultAiPickUseMeta, 0, 1);
                // The two legacy train flags only supply a fallback for ReadAiTrainMode. With
                // "ai_train_enabled: 0" and no meta line, metaTrainEnabled defaults to 1 and the
                // fallback mode is 2 (Meta); an explicit ai_train_mode line always wins.
                int aiTrainEnabled = ReadConfigInt(text, @"(?:ai[\s_]*train[\s_]*enabled|enable[\s_]*ai[\s_]*train)", DefaultAiPickUseAi, 0, 1);
                int metaTrainEnabled = ReadConfigInt(text, @"(?:meta[\s_]*train[\s_]*enabled|enable[\s_]*meta[\s_]*train)", aiTrainEnabled == 0 ? 1 : 0, 0, 1);
                int aiTrainMode = ReadAiTrainMode(text, aiTrainEnabled != 0 ? 1 : metaTrainEnabled != 0 ? 2 : 0);
                int pcaEnabled = ReadConfigInt(text, @"(?:pca[\s_]*enabled|enable[\s_]*pca)", DefaultPcaEnabled, 0, 1);
                int pcaScoreMode = ReadConfigInt(text, @"(?:pca[\s_]*score[\s_]*mode|pca[\s_]*target[\s_]*mode|pca[\s_]*scores|pca[\s_]*target)", DefaultPcaScoreMode, 0, 1);
                int pcaPreprocessMode = ReadConfigInt(text, @"pca[\s_]*preprocess[\s_]*mode", DefaultPcaPreprocessMode, 0, 3);
                int pcaMissingValueMode = ReadConfigInt(text, @"pca[\s_]*missing[\s_]*value[\s_]*mode", DefaultPcaMissingValueMode, 0, 1);
                int pcaShowLabels = ReadConfigInt(text, @"pca[\s_]*show[\s_]*labels", DefaultPcaShowLabels, 0, 1);
                int pcaGroupMode = ReadConfigInt(text, @"pca[\s_]*group[\s_]*mode", DefaultPcaGroupMode, 0, 1);
                int pcaPointSize = ReadConfigInt(text, @"pca[\s_]*point[\s_]*size", DefaultPcaPointSize, 4, 80);
                int pcaPointOpacity = ReadConfigInt(text, @"pca[\s_]*point[\s_]*opacity", DefaultPcaPointOpacity, 0, 100);
                // Clamped to 1–9 so SafeSetSampleGroups can always select index count − 1.
                int sampleGroupCount = ReadConfigInt(text, @"(?:sample[\s_]*group[\s_]*count|pca[\s_]*sample[\s_]*group[\s_]*count)", DefaultSampleGroupCount, 1, DefaultSampleGroupCount);
                string[] sampleGroupColors = ReadSampleGroupColors(text);
                int darkMode = ReadConfigInt(text, @"(?:dark[\s_]*mode|show[\s_]*dark[\s_]*mode|ui[\s_]*dark[\s_]*mode)", DefaultDarkMode, 0, 1);
                int showSampleGroup = ReadConfigInt(text, @"show[\s_]*sample[\s_]*group", DefaultShowSampleGroup, 0, 1);
                int showSampleConc = ReadConfigInt(text, @"show[\s_]*sample[\s_]*conc(?:entration)?", DefaultShowSampleConc, 0, 1);
                int[] showCompoundColumns = ReadShowCompoundColumns(text);
                int[] displayDecimalPlaces = ReadDisplayDecimalPlaces(text);
                int aiTrainEpochs = ReadConfigInt(text, @"ai[\s_]*train[\s_]*epochs", DefaultAiTrainEpochs, 1, 100000);
                int aiTrainBatchSize = ReadConfigInt(text, @"ai[\s_]*train[\s_]*batch[\s_]*size", DefaultAiTrainBatchSize, 1, 1024);
                int aiTargetLength = ReadConfigInt(text, @"ai[\s_]*target[\s_]*len(gth)?", DefaultAiTargetLength, 128, 65536);
                double aiLearningRate = ReadConfigDouble(text, @"ai[\s_]*learning[\s_]*rate", DefaultAiLearningRate, 1e-8, 10.0);
                int aiUseStepLr = ReadConfigInt(text, @"ai[\s_]*use[\s_]*steplr", DefaultAiUseStepLr, 0, 1);
                int aiStepSize = ReadConfigInt(text, @"ai[\s_]*step[\s_]*size", DefaultAiStepSize, 1, 100000);
                double aiGamma = ReadConfigDouble(text, @"ai[\s_]*gamma", DefaultAiGamma, 1e-8, 10.0);
                double aiMaxFinalLoss = ReadConfigDouble(text, @"ai[\s_]*max[\s_]*final[\s_]*loss", DefaultAiMaxFinalLoss, 1e-8, 100.0);
                int aiRejectByLoss = ReadConfigInt(text, @"ai[\s_]*(?:reject[\s_]*by[\s_]*loss|loss[\s_]*rejection[\s_]*enabled)", DefaultAiRejectByLoss, 0, 1);
                double aiValidationRatio = ReadConfigDouble(text, @"ai[\s_]*validation[\s_]*ratio", DefaultAiValidationRatio, 0.0, 0.9);
                int aiAugmentationCopies = ReadConfigInt(text, @"ai[\s_]*augmentation[\s_]*copies", DefaultAiAugmentationCopies, 0, 100);
                double aiRtShiftPercent = ReadConfigDouble(text, @"ai[\s_]*rt[\s_]*shift[\s_]*percent", DefaultAiRtShiftPercent, 0.0, 25.0);
                double aiMinConfidence = ReadConfigDouble(text, @"ai[\s_]*min[\s_]*confidence", DefaultAiMinConfidence, 0.01, 0.99);
                double aiMinSnr = ReadConfigDouble(text, @"ai[\s_]*min[\s_]*snr", DefaultAiMinSnr, 0.0, 1000.0);
                int aiUseTrainedPeakWidth = ReadConfigInt(text, @"ai[\s_]*use[\s_]*trained[\s_]*peak[\s_]*width", DefaultAiUseTrainedPeakWidth, 0, 1);
                // An empty value is kept here; SafeSetAiOnnxDirectory resolves blank text to
                // AppConfig's default ONNX folder.
                string aiOnnxDirectory = ReadConfigString(text, @"ai[\s_]*onnx[\s_]*(directory|folder|dir)", "");
                int scanXicEnabled = ReadConfigInt(text, @"(?:scan[\s_]*xic[\s_]*(?:enabled|extract)|xic[\s_]*extraction[\s_]*enabled|enable[\s_]*scan[\s_]*xic)", DefaultScanXicEnabled, 0, 1);
                string xicTraceType = AppConfig.ReadXicTraceType(text);
                string xicSheetPath = ReadConfigString(text, @"(?:scan[\s_]*xic[\s_]*sheet|xic[\s_]*sheet[\s_]*path|xic[\s_]*target[\s_]*(sheet|csv|file))", "");
                string autopilotPath = ReadConfigString(text, @"(?:autopilot[\s_]*(path|file|txt)|auto[\s_]*pilot[\s_]*(path|file|txt))", "");
                // The default is a bare file name; ResolveCopilotManualPathForDisplay later roots
                // it in the application base folder.
                string copilotManualPath = ReadConfigString(text, @"(?:copilot[\s_]*manual[\s_]*(?:path|file|html)|manual[\s_]*html[\s_]*path)", DefaultCopilotManualFileName);

                // Apply phase. All reads above happen before any of these calls, so an exception
                // while reading goes to the catch below with the controls still holding the reset
                // values set above.
                SafeSetAreaUnitBase(idx);
                SafeSetLegendMode(legendIdx);
                SafeSetDataCursorMode(cursorMode);
                SafeSetAreaFillOpacity(areaFillOpacity);
                SafeSetChromatogramSmoothOptions(smoothSigma, rawLineOpacity);
                SafeSetSaturationIntensity(saturationIntensity);
                SafeSetProcessedChromatogramQuantitation(useProcessedChromatogramForQuantitation);
                SafeSetSubtractBaselineForHeightThreshold(subtractBaselineForHeightThreshold);
                SafeSetMaxPeakCount(maxPeakCount);
                SafeSetLoadSampleParallelCount(loadSampleParallelCount);
                SafeSetSampleCacheMaxMb(sampleCacheMaxMb);
                SafeSetLcdOptionalChromatograms(lcdPumpPressure, lcdTic, ticRtMergeWidthMinutes);
                SafeSetReportLabSolDbEnabled(reportLabSolDbEnabled);
                SafeSetWiffSampleNameMode(wiffSampleNameMode);
                SafeSetCalibrationConcentrationUnits(AppConfig.ReadCalibrationConcentrationUnits(text));
                SafeSetAutopilotEnabled(autopilotEnabled);
                SafeSetCopilotEnabled(copilotEnabled);
                SafeSetAiModes(aiTrainMode, autoPickEnabled, aiPickUseAi, aiPickUseMeta);
                SafeSetAutoPickRange(autoPickFromMin, autoPickToMin, autoPickWidthMin);
                SafeSetPcaOptions(pcaEnabled, pcaScoreMode, pcaPreprocessMode, pcaMissingValueMode, pcaShowLabels, pcaGroupMode);
                SafeSetPcaPointOptions(pcaPointSize, pcaPointOpacity);
                SafeSetSampleGroups(sampleGroupCount, sampleGroupColors);
                SafeSetDarkMode(darkMode);
                SetCalibrationDisplayOptions(AppConfig.ReadCalibrationDisplayOptions(text));
                SafeSetShowOptions(showSampleGroup, showSampleConc, showCompoundColumns);
                SafeSetDisplayDecimalPlaces(displayDecimalPlaces);
                SafeSetAiTrainDevice(AppConfig.ReadAiTrainDevice(text));
                SafeSetAiTrainBatchMode(AppConfig.ReadAiTrainBatchMode(text));
                SafeSetAiTrainingValues(aiTrainEpochs, aiTrainBatchSize, aiTargetLength, aiLearningRate, aiUseStepLr, aiStepSize, aiGamma, aiMaxFinalLoss, aiRejectByLoss);
                SafeSetAiQualityValues(aiValidationRatio, aiAugmentationCopies, aiRtShiftPercent, aiMinConfidence, aiMinSnr, aiUseTrainedPeakWidth);
                SafeSetAiOnnxDirectory(aiOnnxDirectory);
                SafeSetScanXicEnabled(scanXicEnabled);
                SafeSetXicTraceType(xicTraceType);
                SafeSetXicSheetPath(xicSheetPath);
                SafeSetAutopilotPath(autopilotPath);
                SafeSetCopilotPath();
                SafeSetCopilotManualPath(copilotManualPath);
            }
            catch (Exception ex)
            {
                // Any exception from reading or applying the file shows this message and resets
                // every control, including the calibration and RT groups, to its default.
                MessageBox.Show("Failed to read config.txt: " + ex.Message);
                SetCalibrationDisplayOptions(new CalibrationDisplayOptions());
                SafeSetRetentionTimeCorrection(new RetentionTimeCorrectionOptions());
                SafeSetAreaUnitBase(DefaultAreaUnitBase);
                SafeSetLegendMode(DefaultLegendMode);
                SafeSetDataCursorMode(DefaultDataCursorMode);
                SafeSetAreaFillOpacity(DefaultAreaFillOpacity);
                SafeSetChromatogramSmoothOptions(DefaultSmoothSigma, DefaultRawLineOpacity);
                SafeSetSaturationIntensity(DefaultSaturationIntensity);
                SafeSetProcessedChromatogramQuantitation(DefaultUseProcessedChromatogramForQuantitation);
                SafeSetSubtractBaselineForHeightThreshold(DefaultSubtractBaselineForHeightThreshold);
                SafeSetMaxPeakCount(DefaultMaxPeakCount);
                SafeSetLoadSampleParallelCount(DefaultLoadSampleParallelCount);
                SafeSetSampleCacheMaxMb(DefaultSampleCacheMaxMb);
                SafeSetLcdOptionalChromatograms(DefaultLcdPumpPressure, DefaultLcdTic, DefaultTicRtMergeWidthMinutes);
                SafeSetReportLabSolDbEnabled(DefaultReportLabSolDbEnabled);
                SafeSetWiffSampleNameMode(DefaultWiffSampleNameMode);
                SafeSetCalibrationConcentrationUnits(DefaultCalibrationConcentrationUnits);
                SafeSetAutopilotEnabled(DefaultAutopilotEnabled);
                SafeSetCopilotEnabled(DefaultCopilotEnabled);
                SafeSetAiModes(DefaultAiTrainMode, DefaultAutoPickEnabled, DefaultAiPickUseAi, DefaultAiPickUseMeta);
                SafeSetAutoPickRange(DefaultAutoPickFromMin, DefaultAutoPickToMin, DefaultAutoPickWidthMin);
                SafeSetPcaOptions(DefaultPcaEnabled, DefaultPcaScoreMode, DefaultPcaPreprocessMode, DefaultPcaMissingValueMode, DefaultPcaShowLabels, DefaultPcaGroupMode);
                SafeSetPcaPointOptions(DefaultPcaPointSize, DefaultPcaPointOpacity);
                SafeSetSampleGroups(DefaultSampleGroupCount, GetDefaultSampleGroupColors());
                SafeSetDarkMode(DefaultDarkMode);
                SafeSetShowOptions(DefaultShowSampleGroup, DefaultShowSampleConc, GetDefaultShowCompoundColumns());
                SafeSetDisplayDecimalPlaces(GetDefaultDisplayDecimalPlaces());
                SafeSetAiTrainDevice("gpu");
                SafeSetAiTrainBatchMode("automatic");
                SafeSetAiTrainingValues(DefaultAiTrainEpochs, DefaultAiTrainBatchSize, DefaultAiTargetLength, DefaultAiLearningRate, DefaultAiUseStepLr, DefaultAiStepSize, DefaultAiGamma, DefaultAiMaxFinalLoss, DefaultAiRejectByLoss);
                SafeSetAiQualityValues(DefaultAiValidationRatio, DefaultAiAugmentationCopies, DefaultAiRtShiftPercent, DefaultAiMinConfidence, DefaultAiMinSnr, DefaultAiUseTrainedPeakWidth);
                SafeSetAiOnnxDirectory(AppConfig.GetDefaultAiOnnxDirectory());
                SafeSetScanXicEnabled(DefaultScanXicEnabled);
                SafeSetXicTraceType("MassRange");
                SafeSetXicSheetPath("");
                SafeSetAutopilotPath("");
                SafeSetCopilotPath();
                SafeSetCopilotManualPath(AppConfig.GetDefaultCopilotManualPath());
            }
        }

        /// <summary>
        /// Modes outside 0–2 become DefaultAiTrainMode (1, AI) and not the caller's default, so
        /// "ai_train_mode: 5" loads as AI even if the legacy flags pointed to Meta.
        /// </summary>
        private static int NormalizeAiTrainMode(int mode)
        {
            if (mode < 0 || mode > 2) return DefaultAiTrainMode;
            return mode;
        }

        /// <summary>
        /// Gives the explicit ai_train_mode line priority over the caller's fallback, which
        /// LoadConfig derives from the legacy enable flags; null text behaves like an empty file.
        /// </summary>
        private static int ReadAiTrainMode(string text, int defaultValue)
        {
            defaultValue = NormalizeAiTrainMode(defaultValue);
            Match match = Regex.Match(
                text ?? "",
                @"(?im)^\s*ai[\s_]*train[\s_]*mode\s*:\s*(?<value>.+?)\s*$");

            if (!match.Success)
            {
                return defaultValue;
            }

            // Quotes are stripped first, so ai_train_mode: "Meta" is read as Meta.
            string value = StripConfigQuotes(match.Groups["value"].Value).Trim();
            int numericValue;
            // A number goes through NormalizeAiTrainMode, so 0, 1 and 2 pass and anything else
            // becomes 1.
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out numericValue))
            {
                return NormalizeAiTrainMode(numericValue);
            }

            // Words are matched by prefix in this order: "disabled", "off" and "none" give 0,
            // "meta..." gives 2, and "ai..." gives 1; any other word falls back to the caller's
            // default.
            string lower = value.ToLowerInvariant();
            if (lower.StartsWith("disable") || lower.StartsWith("off") || lower.StartsWith("none")) return 0;
            if (lower.StartsWith("meta")) return 2;
            if (lower.StartsWith("ai")) return 1;

            return defaultValue;
        }

        /// <summary>
        /// Only the AI and Meta radios are checked; any state where neither is checked counts as 0,
        /// Disabled, without looking at the Disabled radio.
        /// </summary>
        private int GetAiTrainModeFromUi()
        {
            if (AiTrainModeAiRadio != null && AiTrainModeAiRadio.IsChecked == true) return 1;
            if (AiTrainModeMetaRadio != null && AiTrainModeMetaRadio.IsChecked == true) return 2;
            return 0;
        }

        /// <summary>
        /// Maps the area unit base text to 1 only for the number 1 or a word starting with "sec";
        /// every other value, including other numbers, gives 0.
        /// </summary>
        private static int ParseAreaUnitBaseFromText(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return DefaultAreaUnitBase;
            // 数値指定がある場合はそのまま解釈
            int n;
            // Numeric input is strict: "1" gives 1, while "2" or "-1" give 0 rather than an error.
            if (int.TryParse(s.Trim(), out n)) return n == 1 ? 1 : DefaultAreaUnitBase;
            string t = s.Trim().ToLowerInvariant();
            if (t.StartsWith("sec")) return 1;
            if (t.StartsWith("min")) return DefaultAreaUnitBase;
            // その他はミニット扱い
            return DefaultAreaUnitBase;
        }

        /// <summary>
        /// Accepts 0–2 or a leading word: "both" gives 0, "sample..." gives 1 and "compound..."
        /// gives 2; out-of-range numbers and unknown words give the default 0.
        /// </summary>
        private static int ParseLegendModeFromText(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return DefaultLegendMode;
            int n;
            if (int.TryParse(s.Trim(), out n))
            {
                if (n < 0 || n > 2) return DefaultLegendMode;
                return n;
            }
            string t = s.Trim().ToLowerInvariant();
            if (t.StartsWith("both")) return DefaultLegendMode;
            if (t.StartsWith("sample")) return 1;
            if (t.StartsWith("compound")) return 2;
            return DefaultLegendMode;
        }

        /// <summary>
        /// Same mapping as the legend mode, with "same" added as a second word for 0.
        /// </summary>
        private static int ParseDataCursorModeFromText(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return DefaultDataCursorMode;
            int n;
            if (int.TryParse(s.Trim(), out n))
            {
                if (n < 0 || n > 2) return DefaultDataCursorMode;
                return n;
            }
            string t = s.Trim().ToLowerInvariant();
            if (t.StartsWith("same")) return DefaultDataCursorMode;
            if (t.StartsWith("both")) return DefaultDataCursorMode;
            if (t.StartsWith("sample")) return 1;
            if (t.StartsWith("compound")) return 2;
            return DefaultDataCursorMode;
        }

        /// <summary>
        /// Only index 1 is kept as 1; any other value selects the first item. Like most SafeSet*
        /// helpers, it ignores a missing control and swallows exceptions.
        /// </summary>
        private void SafeSetAreaUnitBase(int idx)
        {
            try
            {
                if (AreabaseunitCombo != null)
                    AreabaseunitCombo.SelectedIndex = (idx == 1) ? 1 : 0;
            }
            catch { }
        }

        /// <summary>
        /// Out-of-range indexes are replaced by the default before selection, so an index of -1
        /// never clears the selection.
        /// </summary>
        private void SafeSetLegendMode(int idx)
        {
            try
            {
                if (LegendModeCombo != null)
                {
                    if (idx < 0 || idx > 2) idx = DefaultLegendMode;
                    LegendModeCombo.SelectedIndex = idx;
                }
            }
            catch { }
        }

        /// <summary>
        /// Same guard as SafeSetLegendMode, for the data cursor combo.
        /// </summary>
        private void SafeSetDataCursorMode(int idx)
        {
            try
            {
                if (DataCursorModeCombo != null)
                {
                    if (idx < 0 || idx > 2) idx = DefaultDataCursorMode;
                    DataCursorModeCombo.SelectedIndex = idx;
                }
            }
            catch { }
        }

        /// <summary>
        /// Selects the item whose text parses to the clamped percentage, so the combo's items carry
        /// their numbers in their content, for example "30%" for 30.
        /// </summary>
        private void SafeSetAreaFillOpacity(int opacity)
        {
            try
            {
                if (AreaFillOpacityCombo == null) return;
                if (opacity < 0) opacity = 0;
                if (opacity > 100) opacity = 100;

                // Items that are not ComboBoxItem or have non-text content parse to -1 and can
                // never match, since the opacity was clamped to 0–100.
                for (int i = 0; i < AreaFillOpacityCombo.Items.Count; i++)
                {
                    var item = AreaFillOpacityCombo.Items[i] as ComboBoxItem;
                    int value = ParsePercentText(item == null ? null : item.Content as string, -1);
                    if (value == opacity)
                    {
                        AreaFillOpacityCombo.SelectedIndex = i;
                        return;
                    }
                }

                // When no item matches, the fourth item is selected.
                AreaFillOpacityCombo.SelectedIndex = 3;
            }
            catch { }
        }

        /// <summary>
        /// Fills the sigma and raw-opacity boxes; sigma is shown with at most three decimals, so
        /// 1.8 appears as "1.8".
        /// </summary>
        private void SafeSetChromatogramSmoothOptions(double sigma, int rawLineOpacity)
        {
            try
            {
                // NaN and infinity become the default before clamping to 0.2–10, so 15 shows as 10
                // and 0.1 as 0.2.
                if (double.IsNaN(sigma) || double.IsInfinity(sigma)) sigma = DefaultSmoothSigma;
                sigma = Math.Max(0.2, Math.Min(10.0, sigma));
                rawLineOpacity = Math.Max(0, Math.Min(100, rawLineOpacity));

                if (SmoothSigmaConfigBox != null)
                    SmoothSigmaConfigBox.Text = sigma.ToString("0.###", CultureInfo.InvariantCulture);
                if (RawLineOpacityBox != null)
                    RawLineOpacityBox.Text = rawLineOpacity.ToString(CultureInfo.InvariantCulture);
            }
            catch { }
        }

        /// <summary>
        /// Negative, NaN or infinite intensities become the default 0; positive values are shown in
        /// general ("G") format.
        /// </summary>
        private void SafeSetSaturationIntensity(double intensity)
        {
            try
            {
                if (double.IsNaN(intensity) || double.IsInfinity(intensity) || intensity < 0.0) intensity = DefaultSaturationIntensity;
                if (SaturationIntensityBox != null)
                    SaturationIntensityBox.Text = intensity.ToString("G", CultureInfo.InvariantCulture);
            }
            catch { }
        }

        private void SafeSetProcessedChromatogramQuantitation(int enabled)
        {
            try
            {
                if (UseProcessedChromatogramForQuantitationCheck != null)
                    UseProcessedChromatogramForQuantitationCheck.IsChecked = enabled != 0;
            }
            catch { }
        }

        private void SafeSetSubtractBaselineForHeightThreshold(int enabled)
        {
            try
            {
                if (SubtractBaselineForHeightThresholdCheck != null)
                    SubtractBaselineForHeightThresholdCheck.IsChecked = enabled != 0;
            }
            catch { }
        }

        /// <summary>
        /// Maps count n to index n − 1, so the combo must list 1, 2, 3 … in order.
        /// </summary>
        private void SafeSetMaxPeakCount(int count)
        {
            try
            {
                if (MaxPeakCountCombo == null) return;
                if (count < 1) count = DefaultMaxPeakCount;
                // Capped at DefaultPcaPointSize (20): a count of 25 selects index 19.
                if (count > DefaultPcaPointSize) count = DefaultPcaPointSize;
                MaxPeakCountCombo.SelectedIndex = count - 1;
            }
            catch { }
        }

        /// <summary>
        /// Depends on PopulateLoadSampleParallelCountCombo having run, since index count − 1 must
        /// exist; Window1_Loaded fills the combo before LoadConfig.
        /// </summary>
        private void SafeSetLoadSampleParallelCount(int count)
        {
            try
            {
                if (LoadSampleParallelCountCombo == null) return;
                int max = AppConfig.GetMaxLoadSampleParallelCount();
                if (count < 1) count = DefaultLoadSampleParallelCount;
                if (count > max) count = max;
                LoadSampleParallelCountCombo.SelectedIndex = count - 1;
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds the items as the numbers 1 up to AppConfig's maximum, so index i always means i
        /// + 1 parallel loads, and selects the first item.
        /// </summary>
        private void PopulateLoadSampleParallelCountCombo()
        {
            try
            {
                if (LoadSampleParallelCountCombo == null) return;
                LoadSampleParallelCountCombo.Items.Clear();
                int max = AppConfig.GetMaxLoadSampleParallelCount();
                for (int i = 1; i <= max; i++)
                {
                    LoadSampleParallelCountCombo.Items.Add(new ComboBoxItem { Content = i.ToString(CultureInfo.InvariantCulture) });
                }
                LoadSampleParallelCountCombo.SelectedIndex = 0;
            }
            catch { }
        }

        /// <summary>
        /// Matches on each item's Tag rather than its text; the Tag holds the megabyte value, and
        /// the displayed text may differ.
        /// </summary>
        private void SafeSetSampleCacheMaxMb(int megabytes)
        {
            try
            {
                if (SampleCacheMaxMbCombo == null) return;
                if (megabytes < 0) megabytes = DefaultSampleCacheMaxMb;
                if (megabytes > 1048576) megabytes = 1048576;

                for (int i = 0; i < SampleCacheMaxMbCombo.Items.Count; i++)
                {
                    var item = SampleCacheMaxMbCombo.Items[i] as ComboBoxItem;
                    int value;
                    // Items without a numeric Tag are skipped; when nothing matches, the first
                    // item is selected.
                    if (item != null && item.Tag != null && int.TryParse(item.Tag.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && value == megabytes)
                    {
                        SampleCacheMaxMbCombo.SelectedIndex = i;
                        return;
                    }
                }

                SampleCacheMaxMbCombo.SelectedIndex = 0;
            }
            catch { }
        }

        /// <summary>
        /// The check boxes reflect non-zero flags, and the merge width is shown in general format
        /// without clamping.
        /// </summary>
        private void SafeSetLcdOptionalChromatograms(int pumpPressure, int tic, double ticRtMergeWidthMinutes)
        {
            try
            {
                if (LcdPumpPressureCheck != null)
                    LcdPumpPressureCheck.IsChecked = pumpPressure != 0;
                if (LcdTicCheck != null)
                    LcdTicCheck.IsChecked = tic != 0;
                if (TicRtMergeWidthBox != null)
                    TicRtMergeWidthBox.Text = ticRtMergeWidthMinutes.ToString("G", CultureInfo.InvariantCulture);
            }
            catch { }
        }

        /// <summary>
        /// Unlike most SafeSet* helpers it has no try/catch, so an exception from the check box
        /// reaches the caller.
        /// </summary>
        private void SafeSetReportLabSolDbEnabled(int enabled)
        {
            if (ReportLabSolDbEnabledCheck != null)
                ReportLabSolDbEnabledCheck.IsChecked = enabled != 0;
        }

        /// <summary>
        /// Null becomes empty text; no try/catch, as in SafeSetReportLabSolDbEnabled.
        /// </summary>
        private void SafeSetCalibrationConcentrationUnits(string units)
        {
            if (CalibrationConcentrationUnitsBox != null)
                CalibrationConcentrationUnitsBox.Text = units ?? "";
        }

        private void SafeSetWiffSampleNameMode(int mode)
        {
            try
            {
                if (WiffSampleNameModeCombo != null)
                    WiffSampleNameModeCombo.SelectedIndex = (mode == 1) ? 1 : 0;
            }
            catch { }
        }

        /// <summary>
        /// AppConfig.NormalizeAiTrainDevice yields the lower-case form compared here: "cpu" selects
        /// index 1, "both" index 2, and anything else index 0, which GetAiTrainDeviceFromUi reads
        /// back as GPU.
        /// </summary>
        private void SafeSetAiTrainDevice(string device)
        {
            if (AiTrainDeviceCombo == null) return;
            string normalized = AppConfig.NormalizeAiTrainDevice(device);
            AiTrainDeviceCombo.SelectedIndex = normalized == "cpu" ? 1 : normalized == "both" ? 2 : 0;
        }

        /// <summary>
        /// Inverse of SafeSetAiTrainDevice: index 2 gives "Both", 1 gives "CPU", and any other
        /// index, or a missing combo, gives "GPU".
        /// </summary>
        private string GetAiTrainDeviceFromUi()
        {
            switch (AiTrainDeviceCombo == null ? 0 : AiTrainDeviceCombo.SelectedIndex)
            {
                case 2: return "Both";
                case 1: return "CPU";
                default: return "GPU";
            }
        }

        /// <summary>
        /// Index 1 is Manual and index 0 is Automatic, matching GetAiTrainBatchModeFromUi.
        /// </summary>
        private void SafeSetAiTrainBatchMode(string mode)
        {
            if (AiTrainBatchModeCombo != null)
                AiTrainBatchModeCombo.SelectedIndex = AppConfig.NormalizeAiTrainBatchMode(mode) == "manual" ? 1 : 0;
        }

        /// <summary>
        /// The options object must not be null, as every property is read; there is no try/catch,
        /// and each number is shown in general format.
        /// </summary>
        private void SafeSetRetentionTimeCorrection(RetentionTimeCorrectionOptions options)
        {
            if (RtCorrectionEnabledCheck != null) RtCorrectionEnabledCheck.IsChecked = options.Enabled;
            if (RtCorrectionMaxShiftBox != null) RtCorrectionMaxShiftBox.Text = options.MaxShiftMinutes.ToString("G", CultureInfo.InvariantCulture);
            if (RtCorrectionSearchToleranceBox != null) RtCorrectionSearchToleranceBox.Text = options.SearchToleranceMinutes.ToString("G", CultureInfo.InvariantCulture);
            if (RtCorrectionAgreementToleranceBox != null) RtCorrectionAgreementToleranceBox.Text = options.StandardAgreementToleranceMinutes.ToString("G", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the four RT correction values strictly. Each time value must be a finite number
        /// from 1e-8 to 60 minutes, otherwise an InvalidOperationException naming the field aborts
        /// the save.
        /// </summary>
        private RetentionTimeCorrectionOptions ReadRetentionTimeCorrectionFromUi()
        {
            var options = new RetentionTimeCorrectionOptions
            {
                Enabled = CheckToInt(RtCorrectionEnabledCheck) != 0,
                MaxShiftMinutes = ReadFiniteRtText(RtCorrectionMaxShiftBox.Text, "Maximum RT shift"),
                SearchToleranceMinutes = ReadFiniteRtText(RtCorrectionSearchToleranceBox.Text, "Peak search tolerance"),
                StandardAgreementToleranceMinutes = ReadFiniteRtText(RtCorrectionAgreementToleranceBox.Text, "Standard agreement")
            };
            // The finished options are checked against the XIC sheet named in the path box; an
            // empty box resolves to an empty path. Any exception from that check aborts the save
            // before config.txt is written.
            ValidateRetentionTimeCorrectionOptionsForSave(options, ResolveXicSheetPathForDisplay(XicSheetPathBox == null ? "" : XicSheetPathBox.Text));
            return options;
        }

        /// <summary>
        /// Internal and static so other code can run the same check that the settings dialog runs
        /// before saving.
        /// </summary>
        internal static void ValidateRetentionTimeCorrectionOptionsForSave(RetentionTimeCorrectionOptions options, string xicSheetPath)
        {
            XicRetentionTimeStandards.Resolve(options, xicSheetPath).Validate();
        }

        /// <summary>
        /// ReadTextBoxDouble's range test lets NaN through, since every comparison with NaN is
        /// false; the extra check here rejects "NaN" typed into an RT field.
        /// </summary>
        private static double ReadFiniteRtText(string text, string label)
        {
            double value = ReadTextBoxDouble(text, label, 1e-8, DefaultAutoPickToMin);
            if (double.IsNaN(value) || double.IsInfinity(value)) throw new InvalidOperationException(label + " must be a finite number.");
            return value;
        }

        /// <summary>
        /// Returns the display spellings "Manual" or "Automatic"; UpsertAiTrainBatchModeLine
        /// normalizes them again before writing.
        /// </summary>
        private string GetAiTrainBatchModeFromUi()
        {
            return AiTrainBatchModeCombo != null && AiTrainBatchModeCombo.SelectedIndex == 1 ? "Manual" : "Automatic";
        }

        /// <summary>
        /// Writes the training values as given, without clamping; LoadConfig has already clamped
        /// them through ReadConfigInt and ReadConfigDouble.
        /// </summary>
        private void SafeSetAiTrainingValues(int epochs, int batchSize, int targetLength, double learningRate, int useStepLr, int stepSize, double gamma, double maxFinalLoss, int rejectByLoss)
        {
            try
            {
                if (AiTrainEpochsBox != null) AiTrainEpochsBox.Text = epochs.ToString(CultureInfo.InvariantCulture);
                if (AiTrainBatchSizeBox != null) AiTrainBatchSizeBox.Text = batchSize.ToString(CultureInfo.InvariantCulture);
                if (AiTargetLengthBox != null) AiTargetLengthBox.Text = targetLength.ToString(CultureInfo.InvariantCulture);
                if (AiLearningRateBox != null) AiLearningRateBox.Text = learningRate.ToString("G", CultureInfo.InvariantCulture);
                if (AiUseStepLrCheck != null) AiUseStepLrCheck.IsChecked = useStepLr != 0;
                if (AiStepSizeBox != null) AiStepSizeBox.Text = stepSize.ToString(CultureInfo.InvariantCulture);
                if (AiGammaBox != null) AiGammaBox.Text = gamma.ToString("G", CultureInfo.InvariantCulture);
                if (AiMaxFinalLossBox != null) AiMaxFinalLossBox.Text = maxFinalLoss.ToString("G", CultureInfo.InvariantCulture);
                if (AiRejectByLossCheck != null) AiRejectByLossCheck.IsChecked = rejectByLoss != 0;
            }
            catch { }
        }

        /// <summary>
        /// Same pattern as SafeSetAiTrainingValues, for the validation and pick-quality fields.
        /// </summary>
        private void SafeSetAiQualityValues(double validationRatio, int augmentationCopies, double rtShiftPercent, double minConfidence, double minSnr, int useTrainedPeakWidth)
        {
            try
            {
                if (AiValidationRatioBox != null) AiValidationRatioBox.Text = validationRatio.ToString("G", CultureInfo.InvariantCulture);
                if (AiAugmentationCopiesBox != null) AiAugmentationCopiesBox.Text = augmentationCopies.ToString(CultureInfo.InvariantCulture);
                if (AiRtShiftPercentBox != null) AiRtShiftPercentBox.Text = rtShiftPercent.ToString("G", CultureInfo.InvariantCulture);
                if (AiMinConfidenceBox != null) AiMinConfidenceBox.Text = minConfidence.ToString("G", CultureInfo.InvariantCulture);
                if (AiMinSnrBox != null) AiMinSnrBox.Text = minSnr.ToString("G", CultureInfo.InvariantCulture);
                if (AiUseTrainedPeakWidthCheck != null) AiUseTrainedPeakWidthCheck.IsChecked = useTrainedPeakWidth != 0;
            }
            catch { }
        }

        /// <summary>
        /// Shows the folder relative to the application base, or as the literal "onnx" when it
        /// resolves to AppConfig's default ONNX folder; blank input resolves to that default.
        /// </summary>
        private void SafeSetAiOnnxDirectory(string directory)
        {
            try
            {
                if (AiOnnxDirectoryBox != null)
                    AiOnnxDirectoryBox.Text = ToConfigDisplayPath(ResolveAiOnnxDirectoryForDisplay(directory), AppConfig.GetDefaultAiOnnxDirectory(), "onnx", true);
            }
            catch { }
        }

        /// <summary>
        /// A blank path leaves the box blank, meaning no sheet is configured, instead of filling in
        /// the default sheet.
        /// </summary>
        private void SafeSetXicSheetPath(string path)
        {
            try
            {
                if (XicSheetPathBox != null)
                {
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        XicSheetPathBox.Text = "";
                    }
                    else
                    {
                        // A path that resolves to the default sheet is shown as the default's
                        // relative form; any other path is shown relative to the application base
                        // when possible.
                        string defaultPath = AppConfig.GetDefaultXicSheetPath();
                        XicSheetPathBox.Text = ToConfigDisplayPath(ResolveXicSheetPathForDisplay(path), defaultPath, MakeRelativePathFromApplicationBase(defaultPath), false);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Non-zero enables XIC extraction; the same pattern holds for the other single-flag
        /// SafeSet* helpers below.
        /// </summary>
        private void SafeSetScanXicEnabled(int enabled)
        {
            try
            {
                if (ScanXicEnabledCheck != null)
                    ScanXicEnabledCheck.IsChecked = enabled != 0;
            }
            catch { }
        }

        /// <summary>
        /// Only "BasePeak", in any letter case, selects index 1; every other value, including null,
        /// selects MassRange at index 0.
        /// </summary>
        private void SafeSetXicTraceType(string traceType)
        {
            try
            {
                if (XicTraceTypeCombo != null)
                    XicTraceTypeCombo.SelectedIndex = string.Equals(traceType, "BasePeak", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            }
            catch { }
        }

        /// <summary>
        /// Mirrors SafeSetXicSheetPath, but the path is resolved through
        /// ConfigFilePaths.ResolveAutopilotPath and compared with the default Autopilot file.
        /// </summary>
        private void SafeSetAutopilotPath(string path)
        {
            try
            {
                if (AutopilotPathBox != null)
                {
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        AutopilotPathBox.Text = "";
                    }
                    else
                    {
                        string defaultPath = AppConfig.GetDefaultAutopilotPath();
                        AutopilotPathBox.Text = ToConfigDisplayPath(ResolveAutopilotPathForDisplay(path), defaultPath, MakeRelativePathFromApplicationBase(defaultPath), false);
                    }
                }
            }
            catch { }
        }

        private void SafeSetAutopilotEnabled(int enabled)
        {
            try
            {
                if (AutopilotEnabledCheck != null)
                    AutopilotEnabledCheck.IsChecked = enabled != 0;
            }
            catch { }
        }

        private void SafeSetCopilotEnabled(int enabled)
        {
            try
            {
                if (CopilotEnabledCheck != null)
                    CopilotEnabledCheck.IsChecked = enabled != 0;
            }
            catch { }
        }

        /// <summary>
        /// The advice file path comes from CopilotService, not from config, and the Open button is
        /// enabled only while that file exists.
        /// </summary>
        private void SafeSetCopilotPath()
        {
            try
            {
                if (CopilotPathBox != null)
                    CopilotPathBox.Text = MakeRelativePathFromApplicationBase(CopilotService.AdvicePath);
                if (CopilotOpenButton != null)
                    CopilotOpenButton.IsEnabled = File.Exists(CopilotService.AdvicePath);
            }
            catch { }
        }

        /// <summary>
        /// A blank or unresolvable path clears the box and disables Open; a resolved path that does
        /// not exist is still shown, but Open stays disabled.
        /// </summary>
        private void SafeSetCopilotManualPath(string path)
        {
            try
            {
                string resolved = ResolveCopilotManualPathForDisplay(path);
                if (CopilotManualPathBox != null)
                    CopilotManualPathBox.Text = string.IsNullOrWhiteSpace(resolved) ? "" : MakeRelativePathFromApplicationBase(resolved);
                if (CopilotManualOpenButton != null)
                    CopilotManualOpenButton.IsEnabled = !string.IsNullOrWhiteSpace(resolved) && File.Exists(resolved);
            }
            catch { }
        }

        /// <summary>
        /// The train mode is normalized to 0–2 first, so exactly one of the three radios ends up
        /// checked.
        /// </summary>
        private void SafeSetAiModes(int aiTrainMode, int autoPickEnabled, int aiPickUseAi, int aiPickUseMeta)
        {
            try
            {
                aiTrainMode = NormalizeAiTrainMode(aiTrainMode);
                if (AiTrainModeDisabledRadio != null) AiTrainModeDisabledRadio.IsChecked = aiTrainMode == 0;
                if (AiTrainModeAiRadio != null) AiTrainModeAiRadio.IsChecked = aiTrainMode == 1;
                if (AiTrainModeMetaRadio != null) AiTrainModeMetaRadio.IsChecked = aiTrainMode == 2;
                if (AutoPickEnabledCheck != null)
                    AutoPickEnabledCheck.IsChecked = autoPickEnabled != 0;
                if (AiPickUseAiCheck != null)
                    AiPickUseAiCheck.IsChecked = aiPickUseAi != 0;
                if (AiPickUseMetaCheck != null)
                    AiPickUseMetaCheck.IsChecked = aiPickUseMeta != 0;
            }
            catch { }
        }

        /// <summary>
        /// The three auto-pick times are shown in general format without checking that From is
        /// below To.
        /// </summary>
        private void SafeSetAutoPickRange(double fromMin, double toMin, double widthMin)
        {
            try
            {
                if (AutoPickFromMinBox != null)
                    AutoPickFromMinBox.Text = fromMin.ToString("G", CultureInfo.InvariantCulture);
                if (AutoPickToMinBox != null)
                    AutoPickToMinBox.Text = toMin.ToString("G", CultureInfo.InvariantCulture);
                if (AutoPickWidthMinBox != null)
                    AutoPickWidthMinBox.Text = widthMin.ToString("G", CultureInfo.InvariantCulture);
            }
            catch { }
        }

        /// <summary>
        /// Each combo index outside its range is replaced by that field's own default: score,
        /// missing-value and group modes accept 0–1, and the preprocessing mode accepts 0–3.
        /// </summary>
        private void SafeSetPcaOptions(int enabled, int scoreMode, int preprocessMode, int missingValueMode, int showLabels, int groupMode)
        {
            try
            {
                if (PcaEnabledCheck != null)
                    PcaEnabledCheck.IsChecked = enabled != 0;
                if (PcaScoreModeCombo != null)
                {
                    if (scoreMode < 0 || scoreMode > 1) scoreMode = DefaultPcaScoreMode;
                    PcaScoreModeCombo.SelectedIndex = scoreMode;
                }
                if (PcaPreprocessModeCombo != null)
                {
                    if (preprocessMode < 0 || preprocessMode > 3) preprocessMode = DefaultPcaPreprocessMode;
                    PcaPreprocessModeCombo.SelectedIndex = preprocessMode;
                }
                if (PcaMissingValueModeCombo != null)
                {
                    if (missingValueMode < 0 || missingValueMode > 1) missingValueMode = DefaultPcaMissingValueMode;
                    PcaMissingValueModeCombo.SelectedIndex = missingValueMode;
                }
                if (PcaShowLabelsCheck != null)
                    PcaShowLabelsCheck.IsChecked = showLabels != 0;
                if (PcaGroupModeCombo != null)
                {
                    if (groupMode < 0 || groupMode > 1) groupMode = DefaultPcaGroupMode;
                    PcaGroupModeCombo.SelectedIndex = groupMode;
                }
            }
            catch { }
        }

        /// <summary>
        /// Clamps to the same ranges Button_Click accepts: point size 4–80 and opacity 0–100.
        /// </summary>
        private void SafeSetPcaPointOptions(int pointSize, int pointOpacity)
        {
            try
            {
                if (PcaPointSizeBox != null)
                {
                    pointSize = Math.Max(4, Math.Min(80, pointSize));
                    PcaPointSizeBox.Text = pointSize.ToString(CultureInfo.InvariantCulture);
                }
                if (PcaPointOpacityBox != null)
                {
                    pointOpacity = Math.Max(0, Math.Min(100, pointOpacity));
                    PcaPointOpacityBox.Text = pointOpacity.ToString(CultureInfo.InvariantCulture);
                }
            }
            catch { }
        }

        /// <summary>
        /// The count is clamped to 1–9 and selected as index count − 1.
        /// </summary>
        private void SafeSetSampleGroups(int groupCount, string[] colors)
        {
            try
            {
                if (SampleGroupCountCombo != null)
                {
                    groupCount = Math.Max(1, Math.Min(DefaultSampleGroupCount, groupCount));
                    SampleGroupCountCombo.SelectedIndex = groupCount - 1;
                }

                var boxes = GetSampleGroupColorBoxes();
                string[] defaults = GetDefaultSampleGroupColors();
                for (int i = 0; i < boxes.Length; i++)
                {
                    if (boxes[i] != null)
                    {
                        // For each of the nine boxes, the color comes from the given array when it
                        // has an entry for that index, otherwise from the default. Invalid text
                        // also falls back to the default, so null colors or "red" both give the
                        // group's default hex.
                        string value = colors != null && i < colors.Length ? colors[i] : defaults[i];
                        boxes[i].Text = NormalizeColorHex(value, defaults[i]);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Column flags pair by index with GetShowCompoundColumnChecks; a null or short array fills
        /// the missing entries with the default 1, which means shown.
        /// </summary>
        private void SafeSetShowOptions(int sampleGroup, int sampleConc, int[] compoundColumns)
        {
            try
            {
                if (ShowSampleGroupCheck != null)
                    ShowSampleGroupCheck.IsChecked = sampleGroup != 0;

                if (ShowSampleConcCheck != null)
                    ShowSampleConcCheck.IsChecked = sampleConc != 0;

                var boxes = GetShowCompoundColumnChecks();
                int[] defaults = GetDefaultShowCompoundColumns();
                for (int i = 0; i < boxes.Length; i++)
                {
                    if (boxes[i] != null)
                    {
                        int value = compoundColumns != null && i < compoundColumns.Length ? compoundColumns[i] : defaults[i];
                        boxes[i].IsChecked = value != 0;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Fills each decimal combo with "0" to "9", so a combo's SelectedIndex equals its number
        /// of decimal places.
        /// </summary>
        private void InitializeDisplayDecimalCombos()
        {
            if (displayDecimalCombosInitialized) return;
            displayDecimalCombosInitialized = true;

            foreach (var combo in GetDisplayDecimalCombos())
            {
                if (combo == null) continue;
                combo.Items.Clear();
                for (int i = 0; i <= 9; i++) combo.Items.Add(i.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Calls the initializer itself so the items exist whatever the call order; missing entries
        /// use the defaults, and values are clamped to 0–9.
        /// </summary>
        private void SafeSetDisplayDecimalPlaces(int[] decimalPlaces)
        {
            try
            {
                InitializeDisplayDecimalCombos();
                var combos = GetDisplayDecimalCombos();
                int[] defaults = GetDefaultDisplayDecimalPlaces();
                for (int i = 0; i < combos.Length; i++)
                {
                    if (combos[i] != null)
                    {
                        int value = decimalPlaces != null && i < decimalPlaces.Length ? decimalPlaces[i] : defaults[i];
                        combos[i].SelectedIndex = Math.Max(0, Math.Min(9, value));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// The order must match DisplayDecimalConfigKeys and DefaultDisplayDecimalPlaces, since all
        /// three are paired by index.
        /// </summary>
        private ComboBox[] GetDisplayDecimalCombos()
        {
            return new ComboBox[]
            {
                DecimalSampleConcCombo,
                DecimalCompoundStartCombo, DecimalCompoundEndCombo, DecimalCompoundRtCombo, DecimalCompoundHeightCombo, DecimalCompoundAreaCombo,
                DecimalCompoundPeakStartCombo, DecimalCompoundPeakEndCombo, DecimalCompoundPeakWidthCombo, DecimalCompoundRtShiftCombo,
                DecimalCompoundQ1Combo, DecimalCompoundCeCombo, DecimalCompoundQ3Combo, DecimalCompoundBaselineCombo, DecimalCompoundIntensityThresholdCombo
            };
        }

        /// <summary>
        /// No null checks: this runs before LoadConfig's try, so an exception here reaches the
        /// catch in Window1_Loaded.
        /// </summary>
        private void SetCalibrationDisplayOptions(CalibrationDisplayOptions options)
        {
            CalibrationSelectedSamplesCheck.IsChecked = options.ShowSelectedSamples;
            CalibrationOriginalCurveCheck.IsChecked = options.ShowOriginalCurve;
            CalibrationOriginalR2Check.IsChecked = options.ShowOriginalRSquared;
            CalibrationNewCurveCheck.IsChecked = options.ShowNewCurve;
            CalibrationNewR2Check.IsChecked = options.ShowNewRSquared;
        }

        private void SafeSetDarkMode(int enabled)
        {
            try
            {
                if (DarkModeCheck != null)
                    DarkModeCheck.IsChecked = enabled != 0;
            }
            catch { }
        }

        /// <summary>
        /// The order must match ShowCompoundColumnConfigKeys; the reading and writing helpers both
        /// pair entries by index.
        /// </summary>
        private CheckBox[] GetShowCompoundColumnChecks()
        {
            return new CheckBox[]
            {
                ShowCompoundIdCheck,
                ShowCompoundCompoundCheck,
                ShowCompoundStartCheck,
                ShowCompoundEndCheck,
                ShowCompoundRtCheck,
                ShowCompoundHeightCheck,
                ShowCompoundAreaCheck,
                ShowCompoundRangesCheck,
                ShowCompoundJudgementCheck,
                ShowCompoundPeakStartCheck,
                ShowCompoundPeakEndCheck,
                ShowCompoundPeakWidthCheck,
                ShowCompoundRtShiftCheck,
                ShowCompoundCommentCheck,
                ShowCompoundQ1Check,
                ShowCompoundCeCheck,
                ShowCompoundQ3Check,
                ShowCompoundColorCheck,
                ShowCompoundIstdCheck,
                ShowCompoundCalibCheck,
                ShowCompoundBaselineCheck,
                ShowCompoundComment2Check,
                ShowCompoundStatusCheck,
                ShowCompoundAreaValueCheck,
                ShowCompoundIntensityThresholdCheck
            };
        }

        /// <summary>
        /// Box i belongs to group i + 1 and to the config key sample_group_color_g(i + 1).
        /// </summary>
        private TextBox[] GetSampleGroupColorBoxes()
        {
            return new TextBox[]
            {
                SampleGroupColorG1Box,
                SampleGroupColorG2Box,
                SampleGroupColorG3Box,
                SampleGroupColorG4Box,
                SampleGroupColorG5Box,
                SampleGroupColorG6Box,
                SampleGroupColorG7Box,
                SampleGroupColorG8Box,
                SampleGroupColorG9Box
            };
        }

        /// <summary>
        /// Each box gets live background updates as its text changes and a color picker on
        /// double-click; the initial background is painted from the current text.
        /// </summary>
        private void InitializeSampleGroupColorBoxes()
        {
            if (sampleGroupColorBoxesInitialized) return;
            sampleGroupColorBoxesInitialized = true;

            foreach (var box in GetSampleGroupColorBoxes())
            {
                if (box == null) continue;
                box.TextChanged += SampleGroupColorBox_TextChanged;
                box.MouseDoubleClick += SampleGroupColorBox_MouseDoubleClick;
                ApplySampleGroupColorBoxBackground(box);
            }
        }

        private void SampleGroupColorBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplySampleGroupColorBoxBackground(sender as TextBox);
        }

        /// <summary>
        /// Opens the color dialog on the box's current color, or on white when the text is not
        /// valid #RRGGBB.
        /// </summary>
        private void SampleGroupColorBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var box = sender as TextBox;
            if (box == null) return;

            string normalized;
            if (!TryNormalizeColorHex(box.Text, out normalized)) normalized = "#FFFFFF";
            var selectedColor = ParseWpfColor(normalized, System.Windows.Media.Colors.White);

            using (var dialog = new ColorDialog())
            {
                dialog.FullOpen = true;
                // The dialog needs a System.Drawing color, so the WPF color's RGB channels are
                // copied over and alpha is dropped.
                dialog.Color = System.Drawing.Color.FromArgb(selectedColor.R, selectedColor.G, selectedColor.B);
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // The chosen color is written back as upper-case #RRGGBB, the same form
                    // TryNormalizeColorHex produces, so it passes the check on save.
                    box.Text = string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", dialog.Color.R, dialog.Color.G, dialog.Color.B);
                    ApplySampleGroupColorBoxBackground(box);
                }
            }

            // Marks the double-click handled so the event goes no further after the dialog closes.
            e.Handled = true;
        }

        /// <summary>
        /// Invalid text paints a light red background with black text as a warning. Valid text
        /// paints the color itself, with the text color chosen by luma.
        /// </summary>
        private static void ApplySampleGroupColorBoxBackground(TextBox box)
        {
            if (box == null) return;

            string normalized;
            if (!TryNormalizeColorHex(box.Text, out normalized))
            {
                box.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 224, 224));
                box.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
                return;
            }

            var color = ParseWpfColor(normalized, System.Windows.Media.Colors.White);
            box.Background = new System.Windows.Media.SolidColorBrush(color);
            // Weighted brightness 0.299 R + 0.587 G + 0.114 B; below 140 the text turns white.
            // #2060A0 gives about 84, so white text, and #FFFF00 about 226, so black text.
            double brightness = (color.R * 0.299) + (color.G * 0.587) + (color.B * 0.114);
            box.Foreground = new System.Windows.Media.SolidColorBrush(brightness < 140 ? System.Windows.Media.Colors.White : System.Windows.Media.Colors.Black);
        }

        /// <summary>
        /// Reads the sigma from AppConfig, so it must run after AppConfig.Load; the single chart is
        /// redrawn only when one exists, and errors are swallowed.
        /// </summary>
        private static void ApplyChromatogramSmoothConfigToMainWindow()
        {
            try
            {
                UIManager.Instance.SmoothSigma = AppConfig.GetSmoothSigma();
                if (UIManager.Instance.ChartSingle != null)
                    UIManager.Instance.UpdateChartSingle();
            }
            catch { }
        }

        /// <summary>
        /// Recomputes the areas of every compound in every loaded sample from its current ranges.
        /// The loop is outside any try, so an exception reaches Button_Click and shows the "saved,
        /// but applying failed" message; only the list refresh afterwards is guarded.
        /// </summary>
        private static void RecalculateLoadedAreasForChromatogramProcessing()
        {
            foreach (var sample in DataManager.Instance.Samples)
            {
                if (sample == null || sample.Data == null) continue;
                foreach (var cmp in sample.Data)
                {
                    if (cmp != null) cmp.RecalculateAreasFromCurrentRanges();
                }
            }

            try
            {
                UIManager.Instance.UpdateCompoundListParam();
            }
            catch { }
        }

        /// <summary>
        /// Lets each loaded sample refresh its own group appearance; any exception stops the loop
        /// silently.
        /// </summary>
        private static void RefreshSampleGroupAppearanceForLoadedData()
        {
            try
            {
                foreach (var sample in DataManager.Instance.Samples)
                {
                    if (sample != null) sample.RefreshGroupAppearance();
                }
            }
            catch { }
        }

        // 「OK」ボタンで保存する
        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            // The handler is async and yields, so a second click during an apply would otherwise
            // start another run; it is simply ignored.
            if (IsApplyingSettings)
            {
                return;
            }

            // Set before the wait scope exists so the Closing handler from the constructor already
            // blocks closing this window.
            IsApplyingSettings = true;
            SettingsApplyWaitScope wait = null;
            bool configSaved = false;
            Exception failure = null;
            try
            {
                try
                {
                    wait = new SettingsApplyWaitScope(this);
                    // Yields to the dispatcher until the application is idle, so pending
                    // rendering, including the wait window just shown, completes before the long
                    // synchronous reads and writes.
                    await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                    // Captured from AppConfig before the write, because AppConfig.Load further
                    // down replaces them; they decide whether loaded areas must be recalculated.
                    bool previousUseProcessedChromatogramForQuantitation = AppConfig.GetUseProcessedChromatogramForQuantitation();
                    double previousSmoothSigma = AppConfig.GetSmoothSigma();
                    double previousSaturationIntensity = AppConfig.GetSaturationIntensity();
                    // Reading phase: every value is taken from the controls before config.txt is
                    // touched, and the ReadCombo* and ReadTextBox* helpers throw on bad or
                    // out-of-range input. Any failure here ends in the catch with configSaved
                    // still false.
                    int areaUnitBase =
                        (AreabaseunitCombo != null && AreabaseunitCombo.SelectedIndex == 1) ? 1 : DefaultAreaUnitBase;
                    // Taken as the raw index, so -1 with nothing selected is written as is; on the
                    // next load ParseLegendModeFromText maps -1 back to 0.
                    int legendMode = LegendModeCombo != null ? LegendModeCombo.SelectedIndex : DefaultLegendMode;
                    int dataCursorMode = DataCursorModeCombo != null ? DataCursorModeCombo.SelectedIndex : DefaultDataCursorMode;
                    int areaFillOpacity = ReadComboPercent(AreaFillOpacityCombo, "Area fill opacity", 0, 100);
                    double smoothSigma = ReadTextBoxDouble(SmoothSigmaConfigBox == null ? "" : SmoothSigmaConfigBox.Text, "Smooth sigma", 0.2, 10.0);
                    double saturationIntensity = ReadTextBoxDouble(SaturationIntensityBox == null ? "" : SaturationIntensityBox.Text, "Saturation intensity", 0.0, 1e300);
                    int useProcessedChromatogramForQuantitation = CheckToInt(UseProcessedChromatogramForQuantitationCheck);
                    int rawLineOpacity = ReadTextBoxInt(RawLineOpacityBox == null ? "" : RawLineOpacityBox.Text, "Raw line opacity", 0, 100);
                    int subtractBaselineForHeightThreshold = CheckToInt(SubtractBaselineForHeightThresholdCheck);
                    int maxPeakCount = ReadComboInt(MaxPeakCountCombo, "Max peaks / chromatogram", 1, DefaultPcaPointSize);
                    int loadSampleParallelCount = ReadComboInt(LoadSampleParallelCountCombo, "Load sample parallel count", 1, AppConfig.GetMaxLoadSampleParallelCount());
                    int sampleCacheMaxMb = ReadSampleCacheMaxMb(SampleCacheMaxMbCombo);
                    int lcdPumpPressure = LcdPumpPressureCheck != null && LcdPumpPressureCheck.IsChecked == true ? 1 : 0;
                    int lcdTic = LcdTicCheck != null && LcdTicCheck.IsChecked == true ? 1 : 0;
                    int reportLabSolDbEnabled = ReportLabSolDbEnabledCheck != null && ReportLabSolDbEnabledCheck.IsChecked == true ? 1 : 0;
                    // A blank box means the default 0; otherwise the value must be between 0 and
                    // 60 minutes.
                    double ticRtMergeWidthMinutes = string.IsNullOrWhiteSpace(TicRtMergeWidthBox == null ? "" : TicRtMergeWidthBox.Text)
                        ? DefaultTicRtMergeWidthMinutes
                        : ReadTextBoxDouble(TicRtMergeWidthBox.Text, "TIC merge RT", 0.0, DefaultAutoPickToMin);
                    int wiffSampleNameMode = GetComboSelectedIndex(WiffSampleNameModeCombo, DefaultWiffSampleNameMode, 0, 1);
                    int autopilotEnabled = AutopilotEnabledCheck != null && AutopilotEnabledCheck.IsChecked == true ? 1 : 0;
                    int copilotEnabled = CopilotEnabledCheck != null && CopilotEnabledCheck.IsChecked == true ? 1 : 0;
                    int autoPickEnabled = AutoPickEnabledCheck != null && AutoPickEnabledCheck.IsChecked == true ? 1 : 0;
                    double autoPickFromMin = ReadTextBoxDouble(AutoPickFromMinBox.Text, "Auto pick From", 0.0, 100000.0);
                    double autoPickToMin = ReadTextBoxDouble(AutoPickToMinBox.Text, "Auto pick To", 0.0, 100000.0);
                    double autoPickWidthMin = ReadTextBoxDouble(AutoPickWidthMinBox.Text, "Auto pick Width", 1e-8, 100000.0);
                    int aiPickUseAi = AiPickUseAiCheck != null && AiPickUseAiCheck.IsChecked == true ? 1 : 0;
                    int aiPickUseMeta = AiPickUseMetaCheck != null && AiPickUseMetaCheck.IsChecked == true ? 1 : 0;
                    // Train mode 1 or 2 is also written as the legacy ai_train_enabled and
                    // meta_train_enabled flags below, so the fallback in LoadConfig gives back the
                    // same mode.
                    int aiTrainModeRaw = GetAiTrainModeFromUi();
                    int aiTrainEnabled = aiTrainModeRaw == 1 ? 1 : 0;
                    int metaTrainEnabled = aiTrainModeRaw == 2 ? 1 : 0;
                    int pcaEnabled = PcaEnabledCheck != null && PcaEnabledCheck.IsChecked == true ? 1 : 0;
                    int pcaScoreMode = GetComboSelectedIndex(PcaScoreModeCombo, DefaultPcaScoreMode, 0, 1);
                    int pcaPreprocessMode = GetComboSelectedIndex(PcaPreprocessModeCombo, DefaultPcaPreprocessMode, 0, 3);
                    int pcaMissingValueMode = GetComboSelectedIndex(PcaMissingValueModeCombo, DefaultPcaMissingValueMode, 0, 1);
                    int pcaShowLabels = PcaShowLabelsCheck != null && PcaShowLabelsCheck.IsChecked == true ? 1 : 0;
                    int pcaGroupMode = GetComboSelectedIndex(PcaGroupModeCombo, DefaultPcaGroupMode, 0, 1);
                    int pcaPointSize = ReadTextBoxInt(PcaPointSizeBox.Text, "PCA point size", 4, 80);
                    int pcaPointOpacity = ReadTextBoxInt(PcaPointOpacityBox.Text, "PCA point opacity", 0, 100);
                    int sampleGroupCount = ReadComboInt(SampleGroupCountCombo, "Sample group count", 1, DefaultSampleGroupCount);
                    string[] sampleGroupColors = ReadSampleGroupColorsFromUi();
                    int darkMode = CheckToInt(DarkModeCheck);
                    int showSampleGroup = CheckToInt(ShowSampleGroupCheck);
                    int showSampleConc = CheckToInt(ShowSampleConcCheck);
                    int[] showCompoundColumns = ReadShowCompoundColumnsFromUi();
                    int[] displayDecimalPlaces = ReadDisplayDecimalPlacesFromUi();
                    string aiTrainDevice = GetAiTrainDeviceFromUi();
                    string aiTrainBatchMode = GetAiTrainBatchModeFromUi();
                    // Can throw for a non-finite time or when XicRetentionTimeStandards rejects
                    // the options, which stops the save.
                    RetentionTimeCorrectionOptions retentionTimeCorrection = ReadRetentionTimeCorrectionFromUi();
                    int aiTrainEpochs = ReadTextBoxInt(AiTrainEpochsBox.Text, "AI training Epochs", 1, 100000);
                    int aiTrainBatchSize = ReadTextBoxInt(AiTrainBatchSizeBox.Text, "AI training Batch size", 1, 1024);
                    int aiTargetLength = ReadTextBoxInt(AiTargetLengthBox.Text, "AI training Target length", 128, 65536);
                    double aiLearningRate = ReadTextBoxDouble(AiLearningRateBox.Text, "AI training Learning rate", 1e-8, 10.0);
                    int aiUseStepLr = AiUseStepLrCheck != null && AiUseStepLrCheck.IsChecked == true ? 1 : 0;
                    int aiStepSize = ReadTextBoxInt(AiStepSizeBox.Text, "AI training Step size", 1, 100000);
                    double aiGamma = ReadTextBoxDouble(AiGammaBox.Text, "AI training Gamma", 1e-8, 10.0);
                    double aiMaxFinalLoss = ReadTextBoxDouble(AiMaxFinalLossBox.Text, "AI training Max final loss", 1e-8, 100.0);
                    int aiRejectByLoss = CheckToInt(AiRejectByLossCheck);
                    double aiValidationRatio = ReadTextBoxDouble(AiValidationRatioBox.Text, "AI training Validation ratio", 0.0, 0.9);
                    int aiAugmentationCopies = ReadTextBoxInt(AiAugmentationCopiesBox.Text, "AI training Augment copies", 0, 100);
                    double aiRtShiftPercent = ReadTextBoxDouble(AiRtShiftPercentBox.Text, "AI training RT shift percent", 0.0, 25.0);
                    double aiMinConfidence = ReadTextBoxDouble(AiMinConfidenceBox.Text, "AI Pick Minimum confidence", 0.01, 0.99);
                    double aiMinSnr = ReadTextBoxDouble(AiMinSnrBox.Text, "AI Pick Minimum S/N", 0.0, 1000.0);
                    int aiUseTrainedPeakWidth = CheckToInt(AiUseTrainedPeakWidthCheck);
                    // The ONNX text is resolved to a full path and then saved as "onnx" for the
                    // default folder or as a path relative to the application base.
                    string aiOnnxDirectory = GetAiOnnxConfigValueForSave(ResolveAiOnnxDirectoryForDisplay(AiOnnxDirectoryBox == null ? "" : AiOnnxDirectoryBox.Text));
                    int scanXicEnabled = CheckToInt(ScanXicEnabledCheck);
                    string xicTraceType = (XicTraceTypeCombo != null && XicTraceTypeCombo.SelectedIndex == 1) ? "BasePeak" : "MassRange";
                    string xicSheetPath = GetXicSheetConfigValueForSave(ResolveXicSheetPathForDisplay(XicSheetPathBox == null ? "" : XicSheetPathBox.Text));
                    string autopilotPath = GetAutopilotConfigValueForSave(ResolveAutopilotPathForDisplay(AutopilotPathBox == null ? "" : AutopilotPathBox.Text));
                    string copilotManualPath = GetCopilotManualConfigValueForSave(ResolveCopilotManualPathForDisplay(CopilotManualPathBox == null ? "" : CopilotManualPathBox.Text));
                    string p = ConfigFilePaths.GetPath(ConfigFileName);
                    string calibrationConcentrationUnits = AppConfig.NormalizeCalibrationConcentrationUnits(CalibrationConcentrationUnitsBox.Text);

                    // An absent file gives empty text, so every Upsert call below appends its key
                    // and a new file is written.
                    string oldText = File.Exists(p) ? File.ReadAllText(p, Encoding.UTF8) : "";
                    // Keeps the existing file's line break style; a new or single-line file uses
                    // the platform newline.
                    string newline = DetectNewline(oldText) ?? Environment.NewLine;
                    // Each Upsert call rewrites the first line that matches its key in place, or
                    // appends a line when there is none, so comments, unknown keys and line order
                    // elsewhere in the file are kept.
                    string text = UpsertAreaUnitBaseLine(oldText, areaUnitBase, newline);
                    text = UpsertLegendModeLine(text, legendMode, newline);
                    text = UpsertDataCursorModeLine(text, dataCursorMode, newline);
                    text = UpsertSimpleConfigLine(text, "area_fill_opacity", areaFillOpacity.ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "smooth_sigma", smoothSigma.ToString("G", CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "saturation_intensity", saturationIntensity.ToString("G", CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "use_processed_chromatogram_for_quantitation", useProcessedChromatogramForQuantitation.ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "raw_line_opacity", rawLineOpacity.ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "subtract_baseline_for_height_threshold", subtractBaselineForHeightThreshold.ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "max_peak_count", maxPeakCount.ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "load_sample_parallel_count", loadSampleParallelCount.ToString(CultureInfo.InvariantCulture), newline);
                    // Written under the canonical key cache_max_mb, which LoadConfig's alias
                    // pattern reads back.
                    text = UpsertCacheMaxMbLine(text, sampleCacheMaxMb, newline);
                    text = UpsertSimpleConfigLine(text, "lcd_pump_pressure", lcdPumpPressure.ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "lcd_tic", lcdTic.ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "report_labsol_db_enabled", reportLabSolDbEnabled.ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "tic_rt_merge_width_min", ticRtMergeWidthMinutes.ToString("G", CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "wiff_sample_name_mode", wiffSampleNameMode.ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertCalibrationConcentrationUnitsLine(text, calibrationConcentrationUnits, newline);
                    text = UpsertSimpleConfigLine(text, "autopilot_enabled", autopilotEnabled.ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "copilot_enabled", copilotEnabled.ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "auto_pick_enabled", autoPickEnabled.ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "auto_pick_from_min", autoPickFromMin.ToString("G", CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "auto_pick_to_min", autoPickToMin.ToString("G", CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "auto_pick_width_min", autoPickWidthMin.ToString("G", CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "ai_pick_enabled", aiPickUseAi.ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "meta_pick_enabled", aiPickUseMeta.ToString(CultureInfo.InvariantCulture), newline);
                    // Mode 0 writes both legacy flags as 0, so an older reader also sees training
                    // disabled.
                    text = UpsertSimpleConfigLine(text, "ai_train_mode", aiTrainModeRaw.ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "ai_train_enabled", aiTrainEnabled.ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "meta_train_enabled", metaTrainEnabled.ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "pca_enabled", pcaEnabled.ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "pca_score_mode", pcaScoreMode.ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "pca_preprocess_mode", pcaPreprocessMode.ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "pca_missing_value_mode", pcaMissingValueMode.ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "pca_show_labels", pcaShowLabels.ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "pca_group_mode", pcaGroupMode.ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "pca_point_size", pcaPointSize.ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "pca_point_opacity", pcaPointOpacity.ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "sample_group_count", sampleGroupCount.ToString(CultureInfo.InvariantCulture), newline);
                    // All nine colors are written whatever the group count, so the colors of
                    // hidden groups are kept for later.
                    for (int i = 0; i < sampleGroupColors.Length; i++)
                        text = UpsertSimpleConfigLine(text, "sample_group_color_g" + (i + 1).ToString(CultureInfo.InvariantCulture), sampleGroupColors[i], newline);
                    text = UpsertSimpleConfigLine(text, "dark_mode", darkMode.ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "calibration_show_selected_samples", CheckToInt(CalibrationSelectedSamplesCheck).ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "calibration_show_original_curve", CheckToInt(CalibrationOriginalCurveCheck).ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "calibration_show_original_r2", CheckToInt(CalibrationOriginalR2Check).ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "calibration_show_new_curve", CheckToInt(CalibrationNewCurveCheck).ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "calibration_show_new_r2", CheckToInt(CalibrationNewR2Check).ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "show_sample_group", showSampleGroup.ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "show_sample_conc", showSampleConc.ToString(CultureInfo.InvariantCulture), newline);
                    // The loop stops at the shorter of the two arrays, so a length mismatch writes
                    // only the paired entries.
                    for (int i = 0; i < showCompoundColumns.Length && i < ShowCompoundColumnConfigKeys.Length; i++)
                        text = UpsertSimpleConfigLine(text, "show_compound_" + ShowCompoundColumnConfigKeys[i], showCompoundColumns[i].ToString(CultureInfo.InvariantCulture), newline);
                    for (int i = 0; i < displayDecimalPlaces.Length && i < DisplayDecimalConfigKeys.Length; i++)
                        text = UpsertSimpleConfigLine(text, "display_decimal_" + DisplayDecimalConfigKeys[i], displayDecimalPlaces[i].ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertAiTrainDeviceLine(text, aiTrainDevice, newline);
                    text = UpsertAiTrainBatchModeLine(text, aiTrainBatchMode, newline);
                    text = UpsertSimpleConfigLine(text, "rt_correction_enabled", retentionTimeCorrection.Enabled ? "1" : "0", newline);
                    text = UpsertSimpleConfigLine(text, "rt_correction_max_shift_min", retentionTimeCorrection.MaxShiftMinutes.ToString("G", CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "rt_correction_search_tolerance_min", retentionTimeCorrection.SearchToleranceMinutes.ToString("G", CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "rt_correction_agreement_tolerance_min", retentionTimeCorrection.StandardAgreementToleranceMinutes.ToString("G", CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "ai_train_epochs", aiTrainEpochs.ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "ai_train_batch_size", aiTrainBatchSize.ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "ai_target_length", aiTargetLength.ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "ai_learning_rate", aiLearningRate.ToString("G", CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "ai_use_steplr", aiUseStepLr.ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "ai_step_size", aiStepSize.ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "ai_gamma", aiGamma.ToString("G", CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "ai_max_final_loss", aiMaxFinalLoss.ToString("G", CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "ai_reject_by_loss", aiRejectByLoss.ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "ai_validation_ratio", aiValidationRatio.ToString("G", CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "ai_augmentation_copies", aiAugmentationCopies.ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "ai_rt_shift_percent", aiRtShiftPercent.ToString("G", CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "ai_min_confidence", aiMinConfidence.ToString("G", CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "ai_min_snr", aiMinSnr.ToString("G", CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "ai_use_trained_peak_width", aiUseTrainedPeakWidth.ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertSimpleConfigLine(text, "ai_onnx_directory", aiOnnxDirectory, newline);
                    text = UpsertSimpleConfigLine(text, "scan_xic_enabled", scanXicEnabled.ToString(CultureInfo.InvariantCulture), newline);
                    text = UpsertXicTraceTypeLine(text, xicTraceType, newline);
                    text = UpsertSimpleConfigLine(text, "scan_xic_sheet", xicSheetPath, newline);
                    text = UpsertSimpleConfigLine(text, "autopilot_path", autopilotPath, newline);
                    text = UpsertSimpleConfigLine(text, "copilot_manual_path", copilotManualPath, newline);
                    // configSaved is set only after the write returns, which decides later whether
                    // the error message says the settings were saved.
                    TrialLicensePolicy.WriteConfig(p, text, new UTF8Encoding(false));
                    configSaved = true;

                    // Reloading makes the AppConfig getters used below, such as GetSmoothSigma,
                    // return the values just saved.
                    AppConfig.Load();

                    try
                    {
                        UIManager.Instance.UpdateCompoundListParam();
                    }
                    catch { }

                    bool currentUseProcessedChromatogramForQuantitation = useProcessedChromatogramForQuantitation != 0;
                    // Areas are recalculated when processed-chromatogram quantitation is switched
                    // on or off, or when it stays on and sigma or saturation changed. For example,
                    // with it on, a sigma change from 1.8 to 2.0 recalculates; with it off both
                    // before and after, the same change does not.
                    if (previousUseProcessedChromatogramForQuantitation != currentUseProcessedChromatogramForQuantitation ||
                        (previousUseProcessedChromatogramForQuantitation && (previousSmoothSigma != smoothSigma || previousSaturationIntensity != saturationIntensity)))
                    {
                        RecalculateLoadedAreasForChromatogramProcessing();
                    }

                    // Pushes the new smoothing into the chart, refreshes group names and
                    // appearance, then trims loaded peaks to the new limit.
                    ApplyChromatogramSmoothConfigToMainWindow();
                    Sample.RefreshAvailableGroupNames();
                    RefreshSampleGroupAppearanceForLoadedData();
                    ApplyConfiguredPeakLimitToLoadedData();

                    // Prefers the owner, then the application's main window; with no MainWindow,
                    // only the open settings views of Window2 are refreshed.
                    var owner = Owner as MainWindow ?? System.Windows.Application.Current?.MainWindow as MainWindow;
                    if (owner != null)
                        await owner.ApplySavedSettingsAsync();
                    else
                        Window2.RefreshOpenSettingsViews();

                    // Lets both the constructor's Closing handler and the wait scope's guard allow
                    // this window's close.
                    allowSettingsClose = true;
                    // Setting DialogResult throws when the window was not opened with ShowDialog,
                    // so that case is ignored and Close still runs.
                    try { DialogResult = true; } catch { }
                    Close();
                }
                catch (Exception ex)
                {
                    // The error is kept rather than shown, so the message box appears only after
                    // the finally block has re-enabled the windows and cleared the flags.
                    failure = ex;
                }
            }
            finally
            {
                try
                {
                    try
                    {
                        // Disposing re-enables the windows and closes the wait window; its own
                        // exception is kept only when nothing failed earlier, so the first cause
                        // wins.
                        if (wait != null) wait.Dispose();
                    }
                    catch (Exception ex)
                    {
                        if (failure == null)
                        {
                            failure = ex;
                        }
                    }
                }
                finally
                {
                    // The nested finally resets both flags even if recording the dispose failure
                    // throws.
                    allowSettingsClose = false;
                    IsApplyingSettings = false;
                }
            }

            // The message depends on how far the run got: before the write it reports that nothing
            // was saved, after it that the file is saved but applying failed.
            if (failure != null)
            {
                MessageBox.Show((configSaved
                        ? "Settings were saved, but applying them failed.\n\n"
                        : "Settings could not be saved.\n\n") +
                        failure.Message,
                    "Setting", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Ignored while an apply is in progress; otherwise closes with a false DialogResult,
        /// tolerating a window that was not opened modally.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (IsApplyingSettings)
            {
                return;
            }

            try { DialogResult = false; } catch { }
            Close();
        }

        /// <summary>
        /// Scoped busy state for Button_Click. Construction disables the application's open
        /// windows, guards their closing, shows a modal-looking wait window and sets the wait
        /// cursor, and Dispose undoes all of it.
        /// </summary>
        private sealed class SettingsApplyWaitScope : IDisposable
        {
            private readonly Window1 settingsWindow;
            /// <summary>
            /// Each window is stored with its IsEnabled value from before disabling, so a window
            /// that was already disabled stays disabled afterwards.
            /// </summary>
            private readonly List<KeyValuePair<Window, bool>> windowStates = new List<KeyValuePair<Window, bool>>();
            private readonly CancelEventHandler closingGuard;
            private readonly Cursor previousCursor;
            private Window waitWindow;
            private bool disposed;

            internal SettingsApplyWaitScope(Window1 settingsWindow)
            {
                this.settingsWindow = settingsWindow;
                previousCursor = Mouse.OverrideCursor;
                // Cancels any close of a guarded window until disposal, except this settings
                // window once allowSettingsClose is set.
                closingGuard = (sender, args) =>
                {
                    if (!disposed && (sender != this.settingsWindow || !this.settingsWindow.allowSettingsClose))
                        args.Cancel = true;
                };

                try
                {
                    // The window list is copied before changes; without an Application only the
                    // settings window is guarded. The wait window is created after the copy, so it
                    // is never disabled.
                    var windows = System.Windows.Application.Current == null
                        ? new Window[] { settingsWindow }
                        : System.Windows.Application.Current.Windows.Cast<Window>().ToArray();
                    foreach (Window window in windows)
                    {
                        windowStates.Add(new KeyValuePair<Window, bool>(window, window.IsEnabled));
                        window.Closing += closingGuard;
                        window.IsEnabled = false;
                    }

                    var panel = new StackPanel { Margin = new Thickness(24) };
                    panel.Children.Add(new TextBlock
                    {
                        Text = "Applying settings...",
                        FontSize = 16,
                        Margin = new Thickness(0, 0, 0, 16)
                    });
                    panel.Children.Add(new ProgressBar
                    {
                        IsIndeterminate = true,
                        Height = 12
                    });
                    waitWindow = new Window
                    {
                        Title = "Wait",
                        Width = 360,
                        SizeToContent = SizeToContent.Height,
                        ResizeMode = ResizeMode.NoResize,
                        WindowStyle = WindowStyle.ToolWindow,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        ShowInTaskbar = false,
                        Content = panel
                    };
                    // The wait window centers on a visible owner; otherwise it centers on the
                    // screen, since CenterOwner needs an owner.
                    var owner = settingsWindow.Owner ?? System.Windows.Application.Current?.MainWindow;
                    if (owner != null && owner.IsVisible)
                        waitWindow.Owner = owner;
                    else
                        waitWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    waitWindow.Closing += closingGuard;
                    // The previous override cursor was saved in the field above and is restored in
                    // Dispose.
                    Mouse.OverrideCursor = Cursors.Wait;
                    waitWindow.Show();
                }
                catch
                {
                    // A failure part way through construction is rolled back by Dispose before the
                    // exception goes on, so no window stays disabled; Button_Click then has no
                    // scope to dispose.
                    Dispose();
                    throw;
                }
            }

            /// <summary>
            /// Runs once. It closes the wait window, re-enables windows, restores the cursor, and
            /// then rethrows the first cleanup failure wrapped in an InvalidOperationException.
            /// </summary>
            public void Dispose()
            {
                if (disposed) return;
                // Set first, so the closing guard stops cancelling and a repeated call returns at
                // once.
                disposed = true;
                Exception firstFailure = null;
                try
                {
                    if (waitWindow != null)
                    {
                        // The guard is removed before Close, so it cannot cancel the wait window's
                        // own close.
                        waitWindow.Closing -= closingGuard;
                        waitWindow.Close();
                    }
                }
                catch (Exception exception)
                {
                    firstFailure = exception;
                }
                finally
                {
                    foreach (var state in windowStates)
                    {
                        try
                        {
                            state.Key.Closing -= closingGuard;
                            // IsEnabled is not restored once the dispatcher is shutting down; the
                            // guard is still removed.
                            if (!state.Key.Dispatcher.HasShutdownStarted)
                                state.Key.IsEnabled = state.Value;
                        }
                        catch (Exception exception)
                        {
                            if (firstFailure == null) firstFailure = exception;
                        }
                    }
                    Mouse.OverrideCursor = previousCursor;
                }
                // Every window is restored before this throw, even when an earlier step failed.
                if (firstFailure != null)
                {
                    throw new InvalidOperationException("Could not restore a window after applying settings.", firstFailure);
                }
            }
        }

        /// <summary>
        /// Starts the folder dialog in the current ONNX folder when it exists; the choice goes
        /// through SafeSetAiOnnxDirectory, so it is shown relative or as "onnx".
        /// </summary>
        private void AiOnnxBrowseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (var dlg = new FolderBrowserDialog())
                {
                    dlg.Description = "Select ONNX folder";
                    dlg.ShowNewFolderButton = true;

                    string current = ResolveAiOnnxDirectoryForDisplay(AiOnnxDirectoryBox == null ? "" : AiOnnxDirectoryBox.Text);
                    if (Directory.Exists(current)) dlg.SelectedPath = current;

                    if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        SafeSetAiOnnxDirectory(dlg.SelectedPath);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to select the ONNX folder: " + ex.Message);
            }
        }

        /// <summary>
        /// Starts in the current sheet's folder when the file exists, otherwise in the nearest
        /// existing ancestor of its folder.
        /// </summary>
        private void XicSheetBrowseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (var dlg = new OpenFileDialog())
                {
                    dlg.Title = "Select Scan XIC sheet";
                    dlg.Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*";

                    string current = ResolveXicSheetPathForDisplay(XicSheetPathBox == null ? "" : XicSheetPathBox.Text);
                    if (File.Exists(current))
                    {
                        dlg.FileName = current;
                        dlg.InitialDirectory = Path.GetDirectoryName(current);
                    }
                    else
                    {
                        // For a blank box the resolved path is empty, so the search ends at the
                        // application base folder.
                        string directory = GetExistingDirectoryOrDefault(Path.GetDirectoryName(current));
                        if (!string.IsNullOrEmpty(directory)) dlg.InitialDirectory = directory;
                    }

                    if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        SafeSetXicSheetPath(dlg.FileName);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to select the XIC sheet: " + ex.Message);
            }
        }

        /// <summary>
        /// Opens the configured sheet, or the default sheet when the box is blank, in the XIC
        /// editor.
        /// </summary>
        private void XicSheetOpenButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string current = ResolveXicSheetPathForDisplay(XicSheetPathBox == null ? "" : XicSheetPathBox.Text);
                if (string.IsNullOrWhiteSpace(current))
                    current = AppConfig.GetDefaultXicSheetPath();

                if (!File.Exists(current))
                {
                    var answer = MessageBox.Show("The XIC sheet does not exist. Do you want to create a template and open it?", "Scan XIC", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (answer != MessageBoxResult.Yes) return;
                    // Reached only when the file is missing, so an existing sheet is never
                    // overwritten here.
                    CreateXicSheetTemplate(current);
                }

                // Writes the opened path back, so a blank box now shows the default sheet it fell
                // back to.
                SafeSetXicSheetPath(current);
                OpenXicSheetEditor(current);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open the XIC sheet: " + ex.Message);
            }
        }

        /// <summary>
        /// If the user agrees to replace an existing file in the Save dialog,
        /// CreateXicSheetTemplate overwrites it with only the header row.
        /// </summary>
        private void XicSheetNewButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (var dlg = new SaveFileDialog())
                {
                    dlg.Title = "Create Scan XIC sheet";
                    dlg.Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*";
                    dlg.FileName = DefaultXicSheetFileName;

                    string directory = GetExistingDirectoryOrDefault(Path.GetDirectoryName(ResolveXicSheetPathForDisplay(XicSheetPathBox == null ? "" : XicSheetPathBox.Text)));
                    if (!string.IsNullOrEmpty(directory)) dlg.InitialDirectory = directory;

                    if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

                    CreateXicSheetTemplate(dlg.FileName);
                    SafeSetXicSheetPath(dlg.FileName);
                    OpenXicSheetEditor(dlg.FileName);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to create the XIC sheet: " + ex.Message);
            }
        }

        /// <summary>
        /// Same flow as the XIC browse, for the Autopilot text file.
        /// </summary>
        private void AutopilotBrowseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (var dlg = new OpenFileDialog())
                {
                    dlg.Title = "Select Autopilot.txt";
                    dlg.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";

                    string current = ResolveAutopilotPathForDisplay(AutopilotPathBox == null ? "" : AutopilotPathBox.Text);
                    if (File.Exists(current))
                    {
                        dlg.FileName = current;
                        dlg.InitialDirectory = Path.GetDirectoryName(current);
                    }
                    else
                    {
                        string directory = GetExistingDirectoryOrDefault(Path.GetDirectoryName(current));
                        if (!string.IsNullOrEmpty(directory)) dlg.InitialDirectory = directory;
                    }

                    if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        SafeSetAutopilotPath(dlg.FileName);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to select Autopilot.txt: " + ex.Message);
            }
        }

        /// <summary>
        /// Falls back to the default Autopilot path when the box is blank, offers to create the
        /// template when the file is missing, and opens the editor without changing the path box.
        /// </summary>
        private void AutopilotOpenButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string current = ResolveAutopilotPathForDisplay(AutopilotPathBox == null ? "" : AutopilotPathBox.Text);
                if (string.IsNullOrWhiteSpace(current))
                    current = AppConfig.GetDefaultAutopilotPath();

                if (!File.Exists(current))
                {
                    var answer = MessageBox.Show("Autopilot.txt does not exist. Do you want to create a template and open it?", "AutoPilot", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (answer != MessageBoxResult.Yes) return;
                    CreateAutopilotTemplate(current);
                }

                OpenAutopilotEditor(current);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open Autopilot.txt: " + ex.Message);
            }
        }

        /// <summary>
        /// The new file gets the full Autopilot template, becomes the configured path and opens in
        /// the editor.
        /// </summary>
        private void AutopilotNewButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (var dlg = new SaveFileDialog())
                {
                    dlg.Title = "Create Autopilot.txt";
                    dlg.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
                    dlg.FileName = DefaultAutopilotFileName;

                    string directory = GetExistingDirectoryOrDefault(Path.GetDirectoryName(ResolveAutopilotPathForDisplay(AutopilotPathBox == null ? "" : AutopilotPathBox.Text)));
                    if (!string.IsNullOrEmpty(directory)) dlg.InitialDirectory = directory;

                    if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

                    CreateAutopilotTemplate(dlg.FileName);
                    SafeSetAutopilotPath(dlg.FileName);
                    OpenAutopilotEditor(dlg.FileName);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to create Autopilot.txt: " + ex.Message);
            }
        }

        /// <summary>
        /// A missing advice file shows a message and refreshes the box and the Open button's state,
        /// which disables the button.
        /// </summary>
        private void CopilotOpenButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string path = CopilotService.AdvicePath;
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    MessageBox.Show("Assistant.txt was not found.");
                    SafeSetCopilotPath();
                    return;
                }

                // Shell execution opens the file with whatever application is associated with its
                // type.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open Assistant.txt: " + ex.Message);
            }
        }

        /// <summary>
        /// Same flow as the other browse handlers; the selection is resolved and shown relative to
        /// the application base.
        /// </summary>
        private void CopilotManualBrowseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (var dlg = new OpenFileDialog())
                {
                    dlg.Title = "Select the Assistant HTML manual";
                    dlg.Filter = "HTML files (*.html;*.htm)|*.html;*.htm|All files (*.*)|*.*";

                    string current = ResolveCopilotManualPathForDisplay(CopilotManualPathBox == null ? "" : CopilotManualPathBox.Text);
                    if (File.Exists(current))
                    {
                        dlg.FileName = current;
                        dlg.InitialDirectory = Path.GetDirectoryName(current);
                    }
                    else
                    {
                        string directory = GetExistingDirectoryOrDefault(Path.GetDirectoryName(current));
                        if (!string.IsNullOrEmpty(directory)) dlg.InitialDirectory = directory;
                    }

                    if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        SafeSetCopilotManualPath(dlg.FileName);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to select the Assistant HTML manual: " + ex.Message);
            }
        }

        /// <summary>
        /// When the manual is missing, the resolved path is fed back through
        /// SafeSetCopilotManualPath so the Open button becomes disabled.
        /// </summary>
        private void CopilotManualOpenButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string path = ResolveCopilotManualPathForDisplay(CopilotManualPathBox == null ? "" : CopilotManualPathBox.Text);
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    MessageBox.Show("The Assistant HTML manual was not found.");
                    SafeSetCopilotManualPath(path);
                    return;
                }

                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open the Assistant HTML manual: " + ex.Message);
            }
        }

        /// <summary>
        /// Trims the stored areas of every loaded compound to the configured maximum and refreshes
        /// the compound summaries, the list and the chart. Compounds without areas are skipped, and
        /// all errors are swallowed.
        /// </summary>
        private static void ApplyConfiguredPeakLimitToLoadedData()
        {
            try
            {
                int maxCount = CompoundData.GetConfiguredMaxAreaCount();
                foreach (var sample in DataManager.Instance.Samples)
                {
                    if (sample == null || sample.Data == null) continue;
                    foreach (var compound in sample.Data)
                    {
                        if (compound == null || compound.Areas == null || compound.Areas.Count == 0) continue;
                        // Trimming comes first so the summary is rebuilt from the trimmed areas.
                        compound.TrimAreasToLimit(maxCount);
                        compound.ApplyAreasToSummary();
                    }
                }

                try { UIManager.Instance.UpdateCompoundListParam(); }
                catch { }

                try
                {
                    if (UIManager.Instance.ChartSingle != null)
                        UIManager.Instance.UpdateChartSingle();
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Writes the area unit base as a number. The first matching line is rewritten in place,
        /// keeping the spaced "Area unit base" spelling when NormalizeKey recognizes the key, and
        /// otherwise the line is appended.
        /// </summary>
        private static string UpsertAreaUnitBaseLine(string original, int aub, string newline)
        {
            // マッチは先に変化しないように、先にマッチ情報を取得してから文字列を組み立てる
            var re = new Regex(@"(?im)^[ \t]*(area[\s_]*unit[\s_]*base)[ \t]*:[ \t]*[^\r\n]*");
            if (re.IsMatch(original))
            {
                bool replaced = false;
                // The replacement count of 1 limits the change to the first matching line; later
                // duplicates stay as they are.
                string result = re.Replace(original, m =>
                {
                    if (replaced) return m.Value;
                    replaced = true;
                    // 元のキー表記を維持するため、元の表記を簡易チェック
                    string origKey = NormalizeKey(m.Groups[1].Value);
                    // 値は常に数値で保存
                    string valueText = aub.ToString();
                    // NormalizeKey returns "Area unit base" for keys such as "area_unit_base" or
                    // "Area  Unit  Base", since it collapses spaces and underscores.
                    if (origKey == "Area unit base") return "Area unit base: " + valueText;
                    return "area_unit_base: " + valueText;
                }, 1);
                return result;
            }
            // 存在しないならファイル末尾に追記（数値で保存）
            var endBuilder = new StringBuilder();
            endBuilder.Append(original);
            // A file whose last line has no line break gets one first, so the new key never joins
            // the last line.
            if (!string.IsNullOrEmpty(original) && !original.EndsWith("\n") && !original.EndsWith("\r")) endBuilder.Append(newline);
            endBuilder.Append(string.Format("area_unit_base: {0}", aub));
            endBuilder.Append(newline);
            return endBuilder.ToString();
        }

        /// <summary>
        /// Rewrites the first legend line as legend_mode, whether it was written as "legend:" or
        /// "legend mode:", or appends one.
        /// </summary>
        private static string UpsertLegendModeLine(string original, int legendMode, string newline)
        {
            var re = new Regex(@"(?im)^[ \t]*legend[\s_]*(mode)?[ \t]*:[ \t]*[^\r\n]*");
            if (re.IsMatch(original))
            {
                bool replaced = false;
                return re.Replace(original, m =>
                {
                    if (replaced) return m.Value;
                    replaced = true;
                    return string.Format("legend_mode: {0}", legendMode);
                }, 1);
            }

            var endBuilder = new StringBuilder();
            endBuilder.Append(original);
            if (!string.IsNullOrEmpty(original) && !original.EndsWith("\n") && !original.EndsWith("\r")) endBuilder.Append(newline);
            endBuilder.Append(string.Format("legend_mode: {0}", legendMode));
            endBuilder.Append(newline);
            return endBuilder.ToString();
        }

        /// <summary>
        /// Same approach as the legend line, writing data_cursor_mode.
        /// </summary>
        private static string UpsertDataCursorModeLine(string original, int dataCursorMode, string newline)
        {
            var re = new Regex(@"(?im)^[ \t]*data[\s_]*cursor[\s_]*(mode)?[ \t]*:[ \t]*[^\r\n]*");
            if (re.IsMatch(original))
            {
                bool replaced = false;
                return re.Replace(original, m =>
                {
                    if (replaced) return m.Value;
                    replaced = true;
                    return string.Format("data_cursor_mode: {0}", dataCursorMode);
                }, 1);
            }

            var endBuilder = new StringBuilder();
            endBuilder.Append(original);
            if (!string.IsNullOrEmpty(original) && !original.EndsWith("\n") && !original.EndsWith("\r")) endBuilder.Append(newline);
            endBuilder.Append(string.Format("data_cursor_mode: {0}", dataCursorMode));
            endBuilder.Append(newline);
            return endBuilder.ToString();
        }

        /// <summary>
        /// Builds one canonical units line, used both for replacing and for appending.
        /// </summary>
        private static string UpsertCalibrationConcentrationUnitsLine(string original, string units, string newline)
        {
            var re = new Regex(@"(?im)^[ \t]*calibration[ \t_]*concentration[ \t_]*units[ \t]*:[^\r\n]*");
            string line = "calibration_concentration_units: " + units;
            // Without a count, every matching units line is replaced by the same canonical line.
            if (re.IsMatch(original))
                return re.Replace(original, match => line);

            return original + (original.Length > 0 && !original.EndsWith("\n") && !original.EndsWith("\r") ? newline : "") + line + newline;
        }

        /// <summary>
        /// Writes CPU, GPU or Both after normalizing the input; existing lines may use ':' or '='
        /// as separator.
        /// </summary>
        private static string UpsertAiTrainDeviceLine(string original, string value, string newline)
        {
            string normalized = AppConfig.NormalizeAiTrainDevice(value);
            string display = normalized == "cpu" ? "CPU" : normalized == "both" ? "Both" : "GPU";
            // Only the first matching line is rewritten; with no match, UpsertSimpleConfigLine
            // appends the line.
            var re = new Regex(@"(?im)^[ \t]*ai[ \t_]*train[ \t_]*device[ \t]*[:=][^\r\n]*");
            if (re.IsMatch(original ?? ""))
                return re.Replace(original, match => "ai_train_device: " + display, 1);

            return UpsertSimpleConfigLine(original ?? "", "ai_train_device", display, newline);
        }

        /// <summary>
        /// Like the device line, but every matching batch-mode line is rewritten, and the value is
        /// either Manual or Automatic.
        /// </summary>
        private static string UpsertAiTrainBatchModeLine(string original, string value, string newline)
        {
            string display = AppConfig.NormalizeAiTrainBatchMode(value) == "manual" ? "Manual" : "Automatic";
            var re = new Regex(@"(?im)^[ \t]*ai[ \t_]*train[ \t_]*batch[ \t_]*mode[ \t]*[:=][^\r\n]*");
            if (re.IsMatch(original ?? ""))
                return re.Replace(original, match => "ai_train_batch_mode: " + display);

            return UpsertSimpleConfigLine(original ?? "", "ai_train_batch_mode", display, newline);
        }

        /// <summary>
        /// Rewrites the first trace-type line or appends one.
        /// </summary>
        private static string UpsertXicTraceTypeLine(string original, string traceType, string newline)
        {
            // Line starts are found as the start of the text or a position after CR or LF, rather
            // than with (?m)^, so a file with lone CR line breaks also matches; .NET's multiline
            // anchors recognize only LF.
            var re = new Regex(@"(?i)(?:\A|(?<=[\r\n]))[ \t]*scan[ \t_]*xic[ \t_]*trace[ \t_]*type[ \t]*[:=][ \t]*[^\r\n]*(?=\r|\n|\z)");
            if (re.IsMatch(original))
                return re.Replace(original, "scan_xic_trace_type: " + traceType, 1);

            return UpsertSimpleConfigLine(original, "scan_xic_trace_type", traceType, newline);
        }

        /// <summary>
        /// Generic upsert used for most keys: rewrites the first line for the key as "key: value",
        /// or appends that line with a line break.
        /// </summary>
        private static string UpsertSimpleConfigLine(string original, string key, string value, string newline)
        {
            // Each underscore in the key becomes [\s_]*, so "smooth sigma: 2" or "smoothsigma: 2"
            // is found and rewritten as "smooth_sigma: 2"; other characters of the key are
            // escaped.
            var re = new Regex(@"(?im)^[ \t]*" + Regex.Escape(key).Replace("_", @"[\s_]*") + @"[ \t]*:[ \t]*[^\r\n]*");
            if (re.IsMatch(original))
            {
                bool replaced = false;
                return re.Replace(original, m =>
                {
                    if (replaced) return m.Value;
                    replaced = true;
                    // The value is written as given, so callers format numbers with the invariant
                    // culture first.
                    return key + ": " + value;
                }, 1);
            }

            var builder = new StringBuilder();
            builder.Append(original);
            if (!string.IsNullOrEmpty(original) && !original.EndsWith("\n") && !original.EndsWith("\r")) builder.Append(newline);
            builder.Append(key); builder.Append(": "); builder.Append(value); builder.Append(newline);
            return builder.ToString();
        }

        /// <summary>
        /// Any of the three cache key spellings is rewritten to cache_max_mb; without one the
        /// canonical line is appended.
        /// </summary>
        private static string UpsertCacheMaxMbLine(string original, int value, string newline)
        {
            string pattern = @"(?:sample[\s_]*cache[\s_]*max[\s_]*mb|cache[\s_]*max[\s_]*mb|sample[\s_]*cache[\s_]*size[\s_]*mb)";
            var re = new Regex(@"(?im)^[ \t]*" + pattern + @"[ \t]*:[ \t]*[^\r\n]*");
            string textValue = value.ToString(CultureInfo.InvariantCulture);
            if (re.IsMatch(original))
            {
                bool replaced = false;
                return re.Replace(original, m =>
                {
                    if (replaced) return m.Value;
                    replaced = true;
                    return "cache_max_mb: " + textValue;
                }, 1);
            }
            return UpsertSimpleConfigLine(original, "cache_max_mb", textValue, newline);
        }

        /// <summary>
        /// Reads the first line whose key matches and whose whole value is an integer; "30%" or
        /// "3.5" do not match and give the default. In-range values pass, others are clamped, so
        /// "max_peak_count: 0" reads as 1.
        /// </summary>
        private static int ReadConfigInt(string text, string keyPattern, int defaultValue, int min, int max)
        {
            // Only the first match in the file is used, the same line the Upsert helpers rewrite,
            // so reading and writing always refer to the same line.
            Match match = Regex.Match(text, @"(?im)^\s*" + keyPattern + @"\s*:\s*(?<value>[-+]?\d+)\s*$");
            if (!match.Success) return defaultValue;

            int value;
            if (!int.TryParse(match.Groups["value"].Value, out value)) return defaultValue;
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Returns the combo's index when it is within range, otherwise the default; with nothing
        /// selected, -1 becomes the default, and the clamps below apply only if the default itself
        /// is out of range.
        /// </summary>
        private static int GetComboSelectedIndex(ComboBox combo, int defaultValue, int min, int max)
        {
            int value = combo == null ? defaultValue : combo.SelectedIndex;
            if (value < min || value > max) value = defaultValue;
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Reads a percentage from the selected item, or from the typed text when the selection is
        /// not a ComboBoxItem; a non-number or a value outside min–max throws an error that names
        /// the field.
        /// </summary>
        private static int ReadComboPercent(ComboBox combo, string label, int min, int max)
        {
            string content = null;
            if (combo != null)
            {
                var selected = combo.SelectedItem as ComboBoxItem;
                // combo.Text covers editable combos and items that are not ComboBoxItem objects.
                content = selected == null ? combo.Text : selected.Content as string;
            }

            int value = ParsePercentText(content, int.MinValue);
            if (value == int.MinValue) throw new InvalidOperationException(label + " must be a percent number.");
            if (value < min || value > max) throw new InvalidOperationException(label + " must be from " + min.ToString(CultureInfo.InvariantCulture) + " to " + max.ToString(CultureInfo.InvariantCulture) + ".");
            return value;
        }

        /// <summary>
        /// Strict integer read from a combo's selection or text; it throws rather than clamping,
        /// unlike the config readers.
        /// </summary>
        private static int ReadComboInt(ComboBox combo, string label, int min, int max)
        {
            string content = null;
            if (combo != null)
            {
                var selected = combo.SelectedItem as ComboBoxItem;
                content = selected == null ? combo.Text : selected.Content as string;
            }

            int value;
            // The invariant culture is tried first, then the current culture.
            if (!int.TryParse((content ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) &&
                !int.TryParse((content ?? "").Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out value))
                throw new InvalidOperationException(label + " must be a number.");
            if (value < min || value > max) throw new InvalidOperationException(label + " must be from " + min.ToString(CultureInfo.InvariantCulture) + " to " + max.ToString(CultureInfo.InvariantCulture) + ".");
            return value;
        }

        /// <summary>
        /// Uses the selected item's numeric Tag, clamped to 0–1048576 MB, and falls back to the
        /// item's text, read strictly.
        /// </summary>
        private static int ReadSampleCacheMaxMb(ComboBox combo)
        {
            if (combo != null)
            {
                var selected = combo.SelectedItem as ComboBoxItem;
                int value;
                if (selected != null && selected.Tag != null && int.TryParse(selected.Tag.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                    return Math.Max(0, Math.Min(value, 1048576));
            }

            return ReadComboInt(combo, "Cache max MB", 0, 1048576);
        }

        /// <summary>
        /// Removes every '%' before parsing, so "45 %" gives 45; unparsable text returns the
        /// caller's fallback, which lets callers tell "no number" from any real value.
        /// </summary>
        private static int ParsePercentText(string text, int fallback)
        {
            string t = (text ?? "").Trim().Replace("%", "");
            int value;
            if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) &&
                !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out value))
            {
                return fallback;
            }
            return value;
        }

        /// <summary>
        /// Like ReadConfigInt for decimals: first matching line, clamped to min–max, default when
        /// absent.
        /// </summary>
        private static double ReadConfigDouble(string text, string keyPattern, double defaultValue, double min, double max)
        {
            // The value pattern allows a sign, a decimal point and an exponent, such as "1.8" or
            // "2e-3", but not ".5" or "1,8", which give the default.
            Match match = Regex.Match(text, @"(?im)^\s*" + keyPattern + @"\s*:\s*(?<value>[-+]?\d+(?:\.\d+)?(?:[eE][-+]?\d+)?)\s*$");
            if (!match.Success) return defaultValue;

            double value;
            string raw = match.Groups["value"].Value;
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
                !double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
            {
                return defaultValue;
            }
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Returns the rest of the first matching line with surrounding spaces, tabs, a trailing CR
        /// and one pair of matching quotes removed, or the default when no line matches.
        /// </summary>
        private static string ReadConfigString(string text, string keyPattern, string defaultValue)
        {
            // The lazy value group stops before trailing blanks, so "autopilot_path: "Run 1.txt"
            // " gives "Run 1.txt" after quote stripping.
            Match match = Regex.Match(text, @"(?im)^\s*" + keyPattern + @"[ \t]*:[ \t]*(?<value>[^\r\n]*?)[ \t\r]*$");
            if (!match.Success) return defaultValue;
            return StripConfigQuotes(match.Groups["value"].Value.Trim());
        }

        /// <summary>
        /// Each group accepts three key spellings, and any invalid or missing color keeps that
        /// group's default.
        /// </summary>
        private static string[] ReadSampleGroupColors(string text)
        {
            string[] values = GetDefaultSampleGroupColors();
            for (int i = 0; i < values.Length; i++)
            {
                string n = (i + 1).ToString(CultureInfo.InvariantCulture);
                string raw = ReadConfigString(text ?? "", "(?:sample[\\s_]*group[\\s_]*color[\\s_]*g" + n + "|sample[\\s_]*group[\\s_]*g" + n + "[\\s_]*color|pca[\\s_]*group[\\s_]*color[\\s_]*g" + n + ")", values[i]);
                values[i] = NormalizeColorHex(raw, values[i]);
            }
            return values;
        }

        /// <summary>
        /// One flag per column key, all 1, so every column is shown by default.
        /// </summary>
        private static int[] GetDefaultShowCompoundColumns()
        {
            int[] result = new int[ShowCompoundColumnConfigKeys.Length];
            for (int i = 0; i < result.Length; i++) result[i] = 1;
            return result;
        }

        /// <summary>
        /// Reads "show_compound_&lt;key&gt;" for every column, with spaces or underscores in the
        /// key, clamped to 0 or 1.
        /// </summary>
        private static int[] ReadShowCompoundColumns(string text)
        {
            int[] result = GetDefaultShowCompoundColumns();
            for (int i = 0; i < ShowCompoundColumnConfigKeys.Length; i++)
            {
                result[i] = ReadConfigInt(text, "show[\\s_]*compound[\\s_]*" + BuildShowColumnKeyPattern(ShowCompoundColumnConfigKeys[i]), result[i], 0, 1);
            }
            return result;
        }

        /// <summary>
        /// Columns whose check box is missing read as 0 through CheckToInt, not as the default 1.
        /// </summary>
        private int[] ReadShowCompoundColumnsFromUi()
        {
            int[] result = GetDefaultShowCompoundColumns();
            CheckBox[] boxes = GetShowCompoundColumnChecks();
            for (int i = 0; i < boxes.Length && i < result.Length; i++)
                result[i] = CheckToInt(boxes[i]);
            return result;
        }

        /// <summary>
        /// Returns a copy so callers can fill the array without changing the shared defaults.
        /// </summary>
        private static int[] GetDefaultDisplayDecimalPlaces()
            {
            return (int[])DefaultDisplayDecimalPlaces.Clone();
        }

        /// <summary>
        /// Reads "display_decimal_&lt;key&gt;" for each of the 15 fields, clamped to 0–9.
        /// </summary>
        private static int[] ReadDisplayDecimalPlaces(string text)
        {
            int[] result = GetDefaultDisplayDecimalPlaces();
            for (int i = 0; i < DisplayDecimalConfigKeys.Length; i++)
                result[i] = ReadConfigInt(text, "display[\\s_]*decimal[\\s_]*" + BuildShowColumnKeyPattern(DisplayDecimalConfigKeys[i]), result[i], 0, 9);
            return result;
        }

        /// <summary>
        /// A combo with nothing selected keeps that field's default.
        /// </summary>
        private int[] ReadDisplayDecimalPlacesFromUi()
        {
            int[] result = GetDefaultDisplayDecimalPlaces();
            var combos = GetDisplayDecimalCombos();
            for (int i = 0; i < combos.Length && i < result.Length; i++)
            {
                if (combos[i] != null && combos[i].SelectedIndex >= 0)
                    result[i] = Math.Max(0, Math.Min(9, combos[i].SelectedIndex));
            }
            return result;
        }

        /// <summary>
        /// Unchecked, indeterminate or missing check boxes all count as 0.
        /// </summary>
        private static int CheckToInt(CheckBox check)
        {
            return check != null && check.IsChecked == true ? 1 : 0;
        }

        /// <summary>
        /// Escapes the key and lets each underscore match any run of spaces or underscores:
        /// "peak_start" becomes "peak[\s_]*start".
        /// </summary>
        private static string BuildShowColumnKeyPattern(string key)
        {
            return Regex.Escape(key ?? "").Replace("_", @"[\s_]*");
        }

        /// <summary>
        /// All nine boxes must hold valid #RRGGBB, otherwise the save is aborted with an error; a
        /// missing box contributes its default color.
        /// </summary>
        private string[] ReadSampleGroupColorsFromUi()
        {
            var defaults = GetDefaultSampleGroupColors();
            var boxes = GetSampleGroupColorBoxes();
            var result = new string[defaults.Length];
            for (int i = 0; i < result.Length; i++)
            {
                string normalized;
                if (!TryNormalizeColorHex(boxes[i] == null ? defaults[i] : boxes[i].Text, out normalized))
                    throw new InvalidOperationException("Sample group color must be #RRGGBB.");
                result[i] = normalized;
            }
            return result;
        }

        /// <summary>
        /// Group numbers are 1-based in the AppConfig call, so index 0 holds the color of G1.
        /// </summary>
        private static string[] GetDefaultSampleGroupColors()
        {
            var colors = new string[DefaultSampleGroupCount];
            for (int i = 0; i < colors.Length; i++)
                colors[i] = AppConfig.GetDefaultSampleGroupColorHex(i + 1);
            return colors;
        }

        /// <summary>
        /// Returns the normalized color or the given fallback, never an invalid string.
        /// </summary>
        private static string NormalizeColorHex(string color, string fallback)
        {
            string normalized;
            if (!TryNormalizeColorHex(color, out normalized)) return fallback;
            return normalized;
        }

        /// <summary>
        /// Adds a missing '#' and requires exactly six hex digits, then upper-cases them: "a1b2c3"
        /// gives "#A1B2C3", while "#abc", "red" and blank text fail.
        /// </summary>
        private static bool TryNormalizeColorHex(string color, out string normalized)
        {
            normalized = "";
            string t = (color ?? "").Trim();
            if (t.Length == 0) return false;
            if (!t.StartsWith("#")) t = "#" + t;
            if (!Regex.IsMatch(t, @"^#[0-9A-Fa-f]{6}$")) return false;
            normalized = t.ToUpperInvariant();
            return true;
        }

        /// <summary>
        /// ColorConverter throws on text it cannot read; that and any non-color result return the
        /// fallback.
        /// </summary>
        private static System.Windows.Media.Color ParseWpfColor(string colorHex, System.Windows.Media.Color fallback)
        {
            try
            {
                object value = System.Windows.Media.ColorConverter.ConvertFromString(colorHex);
                if (value is System.Windows.Media.Color) return (System.Windows.Media.Color)value;
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Strict read for typed integers: non-numbers and values outside min–max throw an error
        /// that names the field.
        /// </summary>
        private static int ReadTextBoxInt(string text, string label, int min, int max)
        {
            int value;
            if (!int.TryParse((text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) &&
                !int.TryParse((text ?? "").Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out value))
                throw new InvalidOperationException(label + " must be a number.");
            if (value < min || value > max) throw new InvalidOperationException(label + " must be from " + min.ToString(CultureInfo.InvariantCulture) + " to " + max.ToString(CultureInfo.InvariantCulture) + ".");
            return value;
        }

        /// <summary>
        /// Strict read for typed decimals, invariant culture first. The range test cannot reject
        /// NaN, since comparisons with NaN are false.
        /// </summary>
        private static double ReadTextBoxDouble(string text, string label, double min, double max)
        {
            double value;
            if (!double.TryParse((text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
                !double.TryParse((text ?? "").Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out value))
                throw new InvalidOperationException(label + " must be a number.");
            if (value < min || value > max) throw new InvalidOperationException(label + " must be from " + min.ToString("G", CultureInfo.InvariantCulture) + " to " + max.ToString("G", CultureInfo.InvariantCulture) + ".");
            return value;
        }

        /// <summary>
        /// Blank text means the default ONNX folder. Otherwise environment variables are expanded
        /// and a relative path is rooted at the application base, so "onnx" becomes
        /// &lt;base&gt;\onnx; an invalid path also falls back to the default.
        /// </summary>
        private static string ResolveAiOnnxDirectoryForDisplay(string value)
        {
            string t = StripConfigQuotes(value);
            if (string.IsNullOrWhiteSpace(t)) return AppConfig.GetDefaultAiOnnxDirectory();
            try
            {
                t = Environment.ExpandEnvironmentVariables(t.Trim());
                if (!Path.IsPathRooted(t)) t = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, t);
                return Path.GetFullPath(t);
            }
            catch { return AppConfig.GetDefaultAiOnnxDirectory(); }
        }

        /// <summary>
        /// The default folder is saved as the literal "onnx" so the config stays portable; any
        /// other folder is saved relative to the application base when possible.
        /// </summary>
        private static string GetAiOnnxConfigValueForSave(string directory)
        {
            string full = ResolveAiOnnxDirectoryForDisplay(directory);
            string defaultFull = AppConfig.GetDefaultAiOnnxDirectory();
            if (AreSameDirectory(full, defaultFull)) return "onnx";
            return MakeRelativePathFromApplicationBase(full);
        }

        /// <summary>
        /// Unlike the ONNX folder, a blank sheet path stays blank; an invalid path also becomes
        /// blank.
        /// </summary>
        private static string ResolveXicSheetPathForDisplay(string value)
        {
            string t = StripConfigQuotes(value);
            if (string.IsNullOrWhiteSpace(t)) return "";
            try
            {
                t = Environment.ExpandEnvironmentVariables(t.Trim());
                if (!Path.IsPathRooted(t)) t = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, t);
                return Path.GetFullPath(t);
            }
            catch { return ""; }
        }

        /// <summary>
        /// A blank value is saved as blank; any other sheet is saved relative to the application
        /// base.
        /// </summary>
        private static string GetXicSheetConfigValueForSave(string path)
        {
            string full = ResolveXicSheetPathForDisplay(path);
            if (string.IsNullOrWhiteSpace(full)) return "";
            string defaultFull = AppConfig.GetDefaultXicSheetPath();
            if (AreSameFile(full, defaultFull)) return MakeRelativePathFromApplicationBase(defaultFull);
            return MakeRelativePathFromApplicationBase(full);
        }

        /// <summary>
        /// After expanding and rooting, the final path comes from
        /// ConfigFilePaths.ResolveAutopilotPath.
        /// </summary>
        private static string ResolveAutopilotPathForDisplay(string value)
        {
            string t = StripConfigQuotes(value);
            if (string.IsNullOrWhiteSpace(t)) return "";
            try
            {
                t = Environment.ExpandEnvironmentVariables(t.Trim());
                if (!Path.IsPathRooted(t)) t = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, t);
                return ConfigFilePaths.ResolveAutopilotPath(t);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Same saving rule as the XIC sheet, compared with the default Autopilot path.
        /// </summary>
        private static string GetAutopilotConfigValueForSave(string path)
        {
            string full = ResolveAutopilotPathForDisplay(path);
            if (string.IsNullOrWhiteSpace(full)) return "";
            string defaultFull = AppConfig.GetDefaultAutopilotPath();
            if (AreSameFile(full, defaultFull)) return MakeRelativePathFromApplicationBase(defaultFull);
            return MakeRelativePathFromApplicationBase(full);
        }

        /// <summary>
        /// Same resolution as the XIC sheet path, for the manual HTML file.
        /// </summary>
        private static string ResolveCopilotManualPathForDisplay(string value)
        {
            string t = StripConfigQuotes(value);
            if (string.IsNullOrWhiteSpace(t)) return "";
            try
            {
                t = Environment.ExpandEnvironmentVariables(t.Trim());
                if (!Path.IsPathRooted(t)) t = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, t);
                return Path.GetFullPath(t);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Same saving rule as the XIC sheet, compared with the default manual path.
        /// </summary>
        private static string GetCopilotManualConfigValueForSave(string path)
        {
            string full = ResolveCopilotManualPathForDisplay(path);
            if (string.IsNullOrWhiteSpace(full)) return "";
            string defaultFull = AppConfig.GetDefaultCopilotManualPath();
            if (AreSameFile(full, defaultFull)) return MakeRelativePathFromApplicationBase(defaultFull);
            return MakeRelativePathFromApplicationBase(full);
        }

        /// <summary>
        /// A blank path or one equal to the default is shown as the caller's default text; any
        /// other path is shown relative to the application base.
        /// </summary>
        private static string ToConfigDisplayPath(string resolvedPath, string defaultPath, string defaultRelativePath, bool isDirectory)
        {
            if (string.IsNullOrWhiteSpace(resolvedPath)) return defaultRelativePath;
            bool isDefault = isDirectory ? AreSameDirectory(resolvedPath, defaultPath) : AreSameFile(resolvedPath, defaultPath);
            if (isDefault) return defaultRelativePath;
            return MakeRelativePathFromApplicationBase(resolvedPath);
        }

        /// <summary>
        /// Turns a path into one relative to the application base folder through
        /// Uri.MakeRelativeUri; any failure returns the input unchanged.
        /// </summary>
        private static string MakeRelativePathFromApplicationBase(string path)
        {
            try
            {
                string baseDir = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
                // A trailing separator makes the Uri treat the base as a folder; without it the
                // last folder name would be dropped from the relative path.
                if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()) &&
                    !baseDir.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                {
                    baseDir += Path.DirectorySeparatorChar;
                }

                string fullPath = Path.GetFullPath(path ?? "");
                Uri baseUri = new Uri(baseDir);
                Uri targetUri = new Uri(fullPath);
                if (!string.Equals(baseUri.Scheme, targetUri.Scheme, StringComparison.OrdinalIgnoreCase)) return fullPath;

                // Unescaping turns "%20" back into spaces, and the URI slashes become platform
                // separators: with base C:\App\, C:\App\onnx\m gives "onnx\m" and C:\Data\x.csv
                // gives "..\Data\x.csv".
                string relative = Uri.UnescapeDataString(baseUri.MakeRelativeUri(targetUri).ToString())
                    .Replace('/', Path.DirectorySeparatorChar);
                // The base folder itself gives an empty relative path, shown as ".".
                return string.IsNullOrWhiteSpace(relative) ? "." : relative;
            }
            catch
            {
                return path ?? "";
            }
        }

        /// <summary>
        /// Compares full paths as text, ignoring letter case and trailing separators; a path that
        /// cannot be resolved counts as different.
        /// </summary>
        private static bool AreSameFile(string left, string right)
        {
            try
            {
                string leftFull = Path.GetFullPath(left ?? "").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string rightFull = Path.GetFullPath(right ?? "").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return string.Equals(leftFull, rightFull, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Walks up from the given folder to the nearest one that exists: for C:\data\xic\new where
        /// only C:\data exists, it returns C:\data; when none exists, it returns the application
        /// base folder.
        /// </summary>
        private static string GetExistingDirectoryOrDefault(string directory)
        {
            try
            {
                while (!string.IsNullOrWhiteSpace(directory))
                {
                    if (Directory.Exists(directory)) return directory;
                    DirectoryInfo parent = Directory.GetParent(directory);
                    directory = parent == null ? null : parent.FullName;
                }
            }
            catch { }
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Creates missing folders and writes the header row with a line break, replacing any
        /// existing content.
        /// </summary>
        private static void CreateXicSheetTemplate(string path)
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory)) Directory.CreateDirectory(directory);
            // UTF8Encoding(false) writes no byte order mark.
            File.WriteAllText(path, XicSheetTemplate + Environment.NewLine, new UTF8Encoding(false));
        }

        /// <summary>
        /// The sheet editor opens modally, owned by this window, so the settings dialog waits until
        /// it closes.
        /// </summary>
        private void OpenXicSheetEditor(string path)
        {
            var editor = new Window3(path) { Owner = this };
            editor.ShowDialog();
        }

        /// <summary>
        /// Same as the XIC template, writing the Autopilot template text without a byte order mark.
        /// </summary>
        private static void CreateAutopilotTemplate(string path)
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory)) Directory.CreateDirectory(directory);
            File.WriteAllText(path, AutopilotTemplate, new UTF8Encoding(false));
        }

        private void OpenAutopilotEditor(string path)
        {
            var editor = new AutoPilotEditorWindow(path) { Owner = this };
            editor.ShowDialog();
        }

        /// <summary>
        /// Same textual comparison as AreSameFile, used for the ONNX folder.
        /// </summary>
        private static bool AreSameDirectory(string left, string right)
        {
            try
            {
                string leftFull = Path.GetFullPath(left ?? "").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string rightFull = Path.GetFullPath(right ?? "").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return string.Equals(leftFull, rightFull, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Trims and removes one pair of matching outer quotes, single or double; mismatched quotes
        /// such as "abc' are kept, and null becomes empty.
        /// </summary>
        private static string StripConfigQuotes(string value)
        {
            if (value == null) return "";
            value = value.Trim();
            if (value.Length >= 2 && ((value[0] == '"' && value[value.Length - 1] == '"') || (value[0] == '\'' && value[value.Length - 1] == '\'')))
                return value.Substring(1, value.Length - 2).Trim();
            return value;
        }

        /// <summary>
        /// "Area_Unit_Base" becomes "area unit base" and returns the spaced form; a key without
        /// separators, such as "areaunitbase", returns "area_unit_base".
        /// </summary>
        private static string NormalizeKey(string key)
        {
            // normalize spaces/underscores for comparison
            string k = Regex.Replace(key.Trim(), @"\s+", " ").Replace("_", " ").ToLowerInvariant();
            if (k == "area unit base") return "Area unit base";
            return "area_unit_base";
        }

        /// <summary>
        /// Judges by the first LF: CR before it means CRLF, otherwise LF; text with only CR returns
        /// CR, and empty or single-line text returns null so callers use the platform newline.
        /// </summary>
        private static string DetectNewline(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            int idx = text.IndexOf('\n');
            if (idx > 0 && text[idx - 1] == '\r') return "\r\n";
            if (idx >= 0) return "\n";
            if (text.Contains("\r")) return "\r";
            return null;
        }

        /// <summary>
        /// Both editors open modally, owned by this dialog.
        /// </summary>
        private void OpenPeakJudgementEditor_Click(object sender, RoutedEventArgs e)
        {
            var editor = new PeakJudgementEditorWindow { Owner = this };
            editor.ShowDialog();
        }

        private void OpenDemonstrationFlowEditor_Click(object sender, RoutedEventArgs e)
        {
            var editor = new DemonstrationFlowEditorWindow { Owner = this };
            editor.ShowDialog();
        }

        /// <summary>
        /// Turns one requested pick or PCA setting into the config keys and values to write, after
        /// strict validation; any key outside this list is rejected with an exception.
        /// </summary>
        internal static Dictionary<string, string> SupportPickSettingValues(string key, string value)
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            switch (key)
            {
                case "ai_pick_enabled":
                case "meta_pick_enabled":
                case "auto_pick_enabled":
                case "ai_use_trained_peak_width":
                case "pca_enabled":
                    values.Add(key, SupportOperationArguments.OnOff(value) ? "1" : "0");
                    break;
                case "auto_pick_range":
                    double from, to;
                    SupportOperationArguments.Range(value, out from, out to);
                    // Only the upper end is checked here; whatever checks the lower end and the
                    // ordering belong to SupportOperationArguments.Range.
                    if (to > 100000) throw new InvalidOperationException("AutoPick retention time must not exceed 100000 minutes.");
                    // "G17" keeps full double precision, so the value read back equals the value
                    // written.
                    values.Add("auto_pick_from_min", from.ToString("G17", CultureInfo.InvariantCulture));
                    values.Add("auto_pick_to_min", to.ToString("G17", CultureInfo.InvariantCulture));
                    break;
                case "ai_min_confidence":
                case "auto_pick_width_min":
                case "ai_min_snr":
                    double number;
                    // Bounds per key: width 1e-8 to 100000, confidence 0.01 to 0.99, and S/N 0 to
                    // 1000, the same ranges the dialog fields enforce; "0.995" for confidence
                    // throws.
                    double lower = key == "auto_pick_width_min" ? 1e-8 : (key == "ai_min_confidence" ? 0.01 : 0d);
                    double upper = key == "auto_pick_width_min" ? 100000d : (key == "ai_min_confidence" ? 0.99 : 1000d);
                    if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ||
                        double.IsNaN(number) || double.IsInfinity(number) || number < lower || number > upper)
                    {
                        throw new InvalidOperationException("Enter a setting value between " + lower.ToString(CultureInfo.InvariantCulture) + " and " + upper.ToString(CultureInfo.InvariantCulture) + ".");
                    }
                    values.Add(key, number.ToString("G17", CultureInfo.InvariantCulture));
                    break;
                case "pca_preprocess_mode":
                case "pca_missing_value_mode":
                case "pca_score_mode":
                    int selectedIndex;
                    // NumberStyles.None rejects signs and blanks, so "-1" or " 1" fail;
                    // preprocessing allows indexes 0–3 and the other two keys 0–1.
                    if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out selectedIndex) ||
                        selectedIndex < 0 || selectedIndex > (key == "pca_preprocess_mode" ? 3 : 1))
                    {
                        throw new InvalidOperationException("The statistical setting index is out of range.");
                    }
                    values.Add(key, selectedIndex.ToString(CultureInfo.InvariantCulture));
                    break;
                default:
                    throw new InvalidOperationException("This setting cannot be changed by voice. Check the requested setting.");
            }
            return values;
        }

        /// <summary>
        /// Pure text transform: the validation runs once before any line is changed, so invalid
        /// input throws without a partial edit, and the original line break style is kept.
        /// </summary>
        internal static string UpdateSupportPickSettingsText(string original, string key, string value)
        {
            string text = original ?? "";
            string lineEnding = DetectNewline(original ?? "") ?? Environment.NewLine;
            foreach (var setting in SupportPickSettingValues(key, value))
            {
                text = UpsertSimpleConfigLine(text, setting.Key, setting.Value, lineEnding);
            }
            return text;
        }

        /// <summary>
        /// Read, update, write and reload; AppConfig.Load afterwards makes the getters used by
        /// RefreshSupportPickSetting return the new value.
        /// </summary>
        internal static void SaveSupportPickSetting(string key, string value)
        {
            string path = ConfigFilePaths.GetPath(ConfigFileName);
            string original = File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : "";
            TrialLicensePolicy.WriteConfig(path, UpdateSupportPickSettingsText(original, key, value), new UTF8Encoding(false));
            AppConfig.Load();
        }

        /// <summary>
        /// Copies the reloaded AppConfig value for one key back into its control, so an open dialog
        /// matches the file after SaveSupportPickSetting; unknown keys are ignored.
        /// </summary>
        internal void RefreshSupportPickSetting(string key)
        {
            switch (key)
            {
                case "ai_pick_enabled": AiPickUseAiCheck.IsChecked = AppConfig.GetAiPickEnabled(); break;
                case "meta_pick_enabled": AiPickUseMetaCheck.IsChecked = AppConfig.GetMetaPickEnabled(); break;
                case "auto_pick_enabled": AutoPickEnabledCheck.IsChecked = AppConfig.GetAutoPickEnabled(); break;
                case "auto_pick_range":
                    AutoPickFromMinBox.Text = AppConfig.GetAutoPickFromMin().ToString("G", CultureInfo.InvariantCulture);
                    AutoPickToMinBox.Text = AppConfig.GetAutoPickToMin().ToString("G", CultureInfo.InvariantCulture);
                    break;
                case "auto_pick_width_min":
                    AutoPickWidthMinBox.Text = AppConfig.GetAutoPickWidthMin().ToString("G", CultureInfo.InvariantCulture);
                    break;
                case "ai_min_confidence":
                    AiMinConfidenceBox.Text = AppConfig.config_AiMinConfidence.ToString("G", CultureInfo.InvariantCulture);
                    break;
                case "ai_min_snr":
                    AiMinSnrBox.Text = AppConfig.config_AiMinSnr.ToString("G", CultureInfo.InvariantCulture);
                    break;
                case "ai_use_trained_peak_width":
                    AiUseTrainedPeakWidthCheck.IsChecked = AppConfig.config_AiUseTrainedPeakWidth != 0;
                    break;
                case "pca_enabled": PcaEnabledCheck.IsChecked = AppConfig.GetPcaEnabled(); break;
                case "pca_preprocess_mode": PcaPreprocessModeCombo.SelectedIndex = AppConfig.config_PcaPreprocessMode; break;
                case "pca_missing_value_mode": PcaMissingValueModeCombo.SelectedIndex = AppConfig.config_PcaMissingValueMode; break;
                case "pca_score_mode": PcaScoreModeCombo.SelectedIndex = AppConfig.config_PcaScoreMode; break;
            }
        }
    }
}
