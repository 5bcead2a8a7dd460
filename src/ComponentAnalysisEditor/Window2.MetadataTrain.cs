/*
 * Moves text metadata between loaded chromatograms and per-compound "unet1d_*.onnx" model files,
 * in both directions. Meta Pick applies metadata stored in the model files to the loaded
 * chromatograms. Meta Train writes spreadsheet-backed compound fields into those files. Both UI
 * entry points gather target chromatograms from the loaded samples, resolve the model folder
 * (which also deletes leftover json and log work files), and report through SetAiStatus and
 * message boxes. Train snapshots every planned write as an OnnxMetadataUpdate on the UI thread,
 * then rewrites each file's protobuf bytes on a worker thread: matching metadata entries are
 * dropped and fresh ones appended. Static entry points let non-window callers run AI or metadata
 * picks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ComponentAnalysisEditor
{
    public partial class Window2 : Window
    {
        /// <summary>
        /// Meta Pick from the UI. Each early return shows a warning before any UI state changes, so
        /// the finally block only runs after the AI button has really been disabled. Sheet, list
        /// and chart are refreshed only when the isolated pick completes without throwing.
        /// </summary>
        private async Task RunMetadataPickModeAsync()
        {
            List<CompoundData> selectedCompounds = GetAiTargetCompounds();
            if (selectedCompounds.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show("There are no chromatograms to apply metadata to. Load sample and compound data first.", "Metadata pick", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            string modelDir;
            try
            {
                // GetAiModelDirectory creates the folder and deletes work files, so it can throw
                // on IO or permission errors; the message points the user at the configured
                // folder.
                modelDir = GetAiModelDirectory();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Could not create the ONNX search folder.\nCheck the ONNX folder in Help > Config.\n\n" + ex.Message, "Metadata pick", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            // Only top-level files matching unet1d_*.onnx count. The Exists check keeps GetFiles
            // from throwing when the folder is missing.
            string[] modelFiles = Directory.Exists(modelDir)
                ? Directory.GetFiles(modelDir, "unet1d_*.onnx", SearchOption.TopDirectoryOnly)
                : Array.Empty<string>();
            if (modelFiles.Length == 0)
            {
                System.Windows.Forms.MessageBox.Show("No ONNX file containing metadata was found.\nCreate a metadata-only ONNX file with Meta Train first.\n\nSearch folder: " + modelDir, "Metadata pick", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            // UI locking starts here; everything from this point is undone in the finally block.
            ButtonAI.IsEnabled = false;
            ButtonAI.Content = "Meta...";
            SetTaskbarIndeterminate();
            SetAiStatus("Metadata pick started. Compounds: " + selectedCompounds.Count.ToString() + ", Model files: " + modelFiles.Length.ToString());

            try
            {
                // Progress<T> captures the UI synchronization context when constructed, so reports
                // raised during the pick are posted back to SetAiStatus on the UI thread.
                Progress<string> progress = new Progress<string>(SetAiStatus);

                // The threshold is read and normalized once and captured by the lambda, so every
                // compound in this run sees the same value.
                string intensityThresholdText = GetMainIntensityThresholdText();
                InteractivePickResult pickResult = await RunIsolatedPickWithChangesAsync(
                    selectedCompounds,
                    (working, cancellation) => ApplyOnnxMetadataOnly(
                        working,
                        modelFiles,
                        progress,
                        intensityThresholdText,
                        cancellation),
                    null);
                int updated = pickResult.Updated;
                // Changes reach the sheet only here, after a successful pick; cancellation or an
                // exception skips this, matching the "existing analysis data was retained" status.
                SynchronizeAfterSheetEdit(pickResult.Changes);
                UIManager.Instance.UpdateCompoundListParam();
                UIManager.Instance.UpdateChartSingle();

                SetAiStatus("Metadata pick finished. Updated: " + updated.ToString());
                System.Windows.Forms.MessageBox.Show("ONNX metadata was applied.\n\nTarget chromatograms: " + selectedCompounds.Count.ToString() + "\nModels: " + modelFiles.Length.ToString() + "\nUpdated: " + updated.ToString(), "Metadata pick", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Once the pick host has closed, all feedback is suppressed, including error
                // dialogs.
                if (pickHostClosed) return;
                if (ex is OperationCanceledException)
                {
                    SetAiStatus("Meta Pick cancelled. Existing analysis data was retained.");
                    return;
                }
                SetAiStatus("Metadata pick error: " + ex.Message);
                // RT standard warnings show only their message as a warning; any other exception
                // shows ToString with the stack trace as an error.
                bool retentionWarning = ex is RetentionTimeStandardWarningException;
                System.Windows.Forms.MessageBox.Show(retentionWarning ? ex.Message : ex.ToString(), retentionWarning ? "RT correction warning" : "Metadata pick error", System.Windows.Forms.MessageBoxButtons.OK, retentionWarning ? System.Windows.Forms.MessageBoxIcon.Warning : System.Windows.Forms.MessageBoxIcon.Error);
            }
            finally
            {
                ClearTaskbarProgress();
                // Buttons are re-enabled wholesale first, and RefreshAiButtonAvailability then has
                // the final say on which remain usable.
                SetAiButtonsEnabled(true);
                RefreshAiButtonAvailability();
            }
        }

        /// <summary>
        /// Meta Train from the UI. Spreadsheet metadata is applied to the compounds first. The full
        /// list of file writes is then planned on the UI thread, and the files are written on a
        /// worker thread under a SupportOperationJob named "metadata_train". A write count that
        /// differs from the plan is turned into a failure.
        /// </summary>
        private async Task RunMetadataTrainModeAsync()
        {
            List<OnnxMetadataUpdate> metadataUpdates;
            SupportOperationJob metadataJob = null;
            try
            {
                // Runs before targets or updates are built; if it throws, the method returns and
                // no file is touched.
                ApplySpreadsheetMetadataToCompounds();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Could not read metadata from the spreadsheet.\n\n" + ex.Message, "Metadata train", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            List<CompoundData> selectedCompounds = GetAiTargetCompounds();
            if (selectedCompounds.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show("There are no chromatograms to write metadata to. Load sample and compound data first.", "Metadata train", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            string modelDir;
            try
            {
                modelDir = GetAiModelDirectory();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Could not create the ONNX output folder.\nCheck the ONNX folder in Help > Config.\n\n" + ex.Message, "Metadata train", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            // An empty result is acceptable here, unlike in pick mode: compounds without a model
            // file get a new metadata-only file planned by BuildOnnxMetadataUpdates.
            string[] modelFiles = Directory.Exists(modelDir)
                ? Directory.GetFiles(modelDir, "unet1d_*.onnx", SearchOption.TopDirectoryOnly)
                : Array.Empty<string>();
            int updateModelCount;
            int updateCompoundCount;
            try
            {
                // All metadata is captured now, on the UI thread, so the worker thread below only
                // serializes bytes and never reads compound state.
                metadataUpdates = BuildOnnxMetadataUpdates(selectedCompounds, modelFiles, modelDir, out updateModelCount, out updateCompoundCount);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message, "Metadata train", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }
            if (updateModelCount == 0)
            {
                System.Windows.Forms.MessageBox.Show("No targets were found for creating or updating metadata ONNX files.\n\nSearch folder: " + modelDir, "Metadata train", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            SetAiButtonsEnabled(false);
            SetTaskbarIndeterminate();
            // The job is started only after every validation has passed, so early returns leave no
            // tracked job behind.
            metadataJob = SupportOperationTracker.Shared.Start("metadata_train");
            RefreshOpenAiButtonAvailability();
            ButtonAITrain.Content = "Meta...";
            SetAiStatus("Metadata train started. Models: " + updateModelCount.ToString() + ", Compounds: " + updateCompoundCount.ToString());

            try
            {
                // Messages are forwarded only while the job reports "running"; once it has been
                // completed, failed or stopped elsewhere, late reports from the worker no longer
                // overwrite the status.
                Progress<string> progress = new Progress<string>(message =>
                {
                    if (metadataJob.Snapshot().Status == "running")
                    {
                        metadataJob.Report(message);
                        SetAiStatus(message);
                    }
                });

                // File IO runs on the thread pool; WriteOnnxMetadataUpdates writes sequentially
                // and stops at the first exception.
                int updated = await Task.Run(() => WriteOnnxMetadataUpdates(metadataUpdates, progress));
                UIManager.Instance.UpdateCompoundListParam();

                SetAiStatus("Metadata train finished. Updated ONNX: " + updated.ToString());
                // WriteOnnxMetadataUpdates skips updates with a blank path without counting them,
                // so a shortfall is raised as an error. The job is then marked failed while files
                // already written stay on disk.
                if (updated != updateModelCount)
                {
                    throw new InvalidOperationException(
                        "Metadata writing did not complete for all captured target models."
                        + " Written: " + updated + ", Expected: " + updateModelCount + "."
                        + " Files already written are retained.");
                }
                metadataJob.Complete(
                    "ONNX metadata saved. Models: " + updated + ", Compounds: " + updateCompoundCount + ".");
                System.Windows.Forms.MessageBox.Show("ONNX metadata was written.\nFor compounds without existing ONNX files, metadata-only ONNX files were created.\n\nCreated/updated ONNX files: " + updated.ToString() + "\nCompounds: " + updateCompoundCount.ToString(), "Metadata train", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // The failure text tells the user that some files may already have been replaced,
                // because writes are not rolled back.
                metadataJob?.Fail(
                    "Metadata train failed: " + ex.Message
                    + ". Files already written may be retained.");
                SetAiStatus("Metadata train error: " + ex.Message);
                System.Windows.Forms.MessageBox.Show(ex.ToString(), "Metadata train error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            finally
            {
                ClearTaskbarProgress();
                RefreshOpenAiButtonAvailability();
            }
        }


        /// <summary>
        /// Convenience overload for callers without a cancellation token.
        /// </summary>
        public static int ApplyAiPickForScenario(List<CompoundData> selectedCompounds, IProgress<string> progress, string intensityThresholdText = null)
        {
            return ApplyAiPickForScenario(selectedCompounds, progress, intensityThresholdText, CancellationToken.None);
        }

        /// <summary>
        /// Window-independent pick entry point. Config is reloaded on every call. It returns 0
        /// without touching the disk when both picks are disabled or no usable compound remains.
        /// With models present, it dispatches to metadata-only or full prediction.
        /// </summary>
        public static int ApplyAiPickForScenario(
            List<CompoundData> selectedCompounds,
            IProgress<string> progress,
            string intensityThresholdText,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            AppConfig.Load();
            bool useAiPick = AppConfig.GetAiPickEnabled();
            bool useMetaPick = AppConfig.GetMetaPickEnabled();
            if (!useAiPick && !useMetaPick)
            {
                if (progress != null)
                {
                    progress.Report("AI Pick / Meta Pick is disabled in Config.");
                }
                return 0;
            }
            if (!useAiPick && progress != null)
            {
                progress.Report("AI Pick is disabled in Config. Applying ONNX metadata only.");
            }

            // A null list is treated as empty. Entries without a compound or without points are
            // dropped, and Distinct removes repeated entries.
            List<CompoundData> usableCompounds = (selectedCompounds == null)
                ? new List<CompoundData>()
                : selectedCompounds.Where(d => d != null && d.Compound != null && d.SeriesPoints != null && d.SeriesPoints.Length > 0).Distinct().ToList();

            if (usableCompounds.Count == 0)
            {
                return 0;
            }

            // Resolved only after the empty-input return, so a call with no usable compounds never
            // creates or cleans the model folder.
            string modelDir = GetAiModelDirectory();

            string[] modelFiles = Directory.Exists(modelDir)
                ? Directory.GetFiles(modelDir, "unet1d_*.onnx", SearchOption.TopDirectoryOnly)
                : new string[0];
            if (modelFiles.Length == 0)
            {
                throw new FileNotFoundException("No ONNX file was found. Search folder: " + modelDir);
            }

            // Both-disabled has already returned, so this branch is effectively "AI Pick off, Meta
            // Pick on".
            if (!useAiPick && useMetaPick)
            {
                return ApplyOnnxMetadataOnly(usableCompounds, modelFiles, progress, intensityThresholdText, cancellationToken);
            }

            if (progress != null)
            {
                progress.Report((useMetaPick ? "AI/Meta prediction" : "AI prediction") + " started. AutoPilot compounds: " + usableCompounds.Count.ToString() + ", Model files: " + modelFiles.Length.ToString());
            }

            // Whether Meta Pick is enabled is passed on to ApplyOnnxPredictions together with the
            // AI prediction request.
            return ApplyOnnxPredictions(usableCompounds, modelFiles, progress, useMetaPick, intensityThresholdText, cancellationToken);
        }

        /// <summary>
        /// Stricter entry point. It requires AI Pick to be enabled and reads the configured folder
        /// directly, without creating or cleaning it. It runs predictions with Meta Pick off, then
        /// throws unless every target ended up in the analyzed set. The return value is the number
        /// of distinct analyzed chromatograms.
        /// </summary>
        internal static int ApplyAiPickForAssistant(
            List<CompoundData> targets,
            IProgress<string> progress,
            string threshold,
            CancellationToken token)
        {
            AppConfig.Load();
            if (!AppConfig.GetAiPickEnabled())
                throw new InvalidOperationException("AI Pick is disabled.");
            string modelDirectory = AppConfig.GetAiOnnxDirectory();
            if (!Directory.Exists(modelDirectory))
                throw new DirectoryNotFoundException(
                    "解析用ONNXフォルダがありません: " + modelDirectory);
            string[] modelFiles = Directory.GetFiles(
                modelDirectory, "unet1d_*.onnx", SearchOption.TopDirectoryOnly);
            if (modelFiles.Length == 0)
                throw new FileNotFoundException("解析用ONNXモデルがありません: " + modelDirectory);
            var analyzed = new HashSet<CompoundData>();
            // The calculation scope wraps only the prediction call and is disposed before the
            // completeness check below.
            using (PeakJudgementCalculationScope.Begin())
                ApplyOnnxPredictionsCore(
                    targets, modelFiles, progress, false, threshold, token, analyzed);
            // Missing targets are reported by compound name, once each even when several
            // chromatograms share a name.
            List<string> missing = targets
                .Where(data => !analyzed.Contains(data))
                .Select(data => data.Compound.Name)
                .Distinct().ToList();
            if (missing.Count > 0)
                throw new InvalidOperationException(
                    "全対象のピーク解析が完了しなかったため結果を確定しません。"
                    + "モデル未対応または範囲未検出: " +
                    string.Join(", ", missing));
            return analyzed.Count;
        }

        /// <summary>
        /// A missing threshold control is treated as "0" before normalization.
        /// </summary>
        private static string GetMainIntensityThresholdText()
        {
            var text = UIManager.Instance.threshold == null
                ? "0"
                : UIManager.Instance.threshold.Text;
            return NormalizeThreshold(text);
        }

        /// <summary>
        /// Flattens the Data of every loaded sample into one list and keeps only chromatograms with
        /// a compound and at least one point. A null sample list yields an empty list.
        /// </summary>
        private static List<CompoundData> GetAiTargetCompounds()
        {
            List<Sample> samples = DataManager.Instance.Samples;
            if (samples == null)
            {
                return new List<CompoundData>();
            }

            return samples
                .Where(s => s != null && s.Data != null)
                .SelectMany(s => s.Data)
                .Where(d => d != null && d.Compound != null && d.SeriesPoints != null && d.SeriesPoints.Length > 0)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Same targets, restricted to rows the user has checked.
        /// </summary>
        private static List<CompoundData> GetAiTrainingTargetCompounds()
        {
            return GetAiTargetCompounds()
                .Where(d => d.IsChecked)
                .ToList();
        }

        /// <summary>
        /// Besides returning the configured folder, this creates it and removes leftover work
        /// files. Callers must therefore expect IO exceptions from it.
        /// </summary>
        private static string GetAiModelDirectory()
        {
            string modelDir = AppConfig.GetAiOnnxDirectory();
            Directory.CreateDirectory(modelDir);
            CleanAiOnnxRoot(modelDir);
            return modelDir;
        }

        /// <summary>
        /// Work files live under the sample cache directory rather than in the model folder.
        /// </summary>
        private static string GetAiWorkDirectory()
        {
            string workDir = Path.Combine(SampleCacheIO.GetCacheDirectory(), "onnx_work");
            Directory.CreateDirectory(workDir);
            return workDir;
        }

        private static void CleanAiOnnxRoot(string modelDir)
        {
            if (string.IsNullOrWhiteSpace(modelDir) || !Directory.Exists(modelDir))
            {
                return;
            }

            // Only these four work-file patterns are removed; .onnx files in the folder are never
            // touched.
            string[] patterns = new string[] { "selected_train_*.json", "metadata_update_*.json", "metadata_update_*.log", "ai_train_*.log" };
            foreach (string pattern in patterns)
            {
                foreach (string path in Directory.GetFiles(modelDir, pattern, SearchOption.TopDirectoryOnly))
                {
                    SafeDeleteFile(path);
                }
            }
        }

        /// <summary>
        /// Delete failures are swallowed so that one locked file does not stop the rest of the
        /// cleanup.
        /// </summary>
        private static void SafeDeleteFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The trainer executable must sit in an AiTrainer folder under the application base
        /// directory. Otherwise the exception carries the expected path as its file name.
        /// </summary>
        private static string GetAiTrainerExecutablePath()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AiTrainer", "MCAT.TorchSharp.Trainer.exe");
            if (File.Exists(exe))
            {
                return exe;
            }
            throw new FileNotFoundException(
                "TorchSharp学習プログラムが見つかりません。" +
                "AiTrainerフォルダを含む配布一式を使用してください。",
                exe);
        }

        /// <summary>
        /// Exports checked chromatograms with at least 10 points. recordCount counts chromatograms
        /// and compoundCount counts names case-insensitively. For example, checked rows "Caffeine",
        /// "caffeine" and "Theobromine" give recordCount 3 and compoundCount 2. The output is
        /// {"records":[...]}, written as UTF-8 without a BOM.
        /// </summary>
        private static string ExportSelectedTrainingJson(List<CompoundData> selectedCompounds, string workDir, out int recordCount, out int compoundCount)
        {
            List<CompoundData> compounds = selectedCompounds
                .Where(d => d != null && d.IsChecked && d.Compound != null && d.SeriesPoints != null && d.SeriesPoints.Length >= 10)
                .ToList();

            recordCount = compounds.Count;
            compoundCount = compounds.Select(d => d.Compound.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            if (recordCount == 0)
            {
                throw new InvalidOperationException("No checked chromatograms with at least 10 data points were found.");
            }

            Directory.CreateDirectory(workDir);
            // The timestamp has one-second resolution, so two exports within the same second write
            // to the same file name.
            string jsonPath = Path.Combine(workDir, "selected_train_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".json");
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            sb.Append("\"records\":");
            sb.Append("[");
            // One correction context is built from the whole exported set, and each record's
            // reference shift is derived from that shared context.
            RetentionTimeCorrectionContext rt = CreateRetentionTimeCorrection(
                compounds,
                null,
                CancellationToken.None);
            for (int i = 0; i < compounds.Count; i++)
            {
                if (i > 0) sb.Append(",");
                AppendTrainingRecordJsonCore(
                    sb,
                    compounds[i],
                    GetTrainingReferenceShift(compounds[i], rt));
            }
            sb.Append("]}");
            File.WriteAllText(jsonPath, sb.ToString(), new UTF8Encoding(false));
            return jsonPath;
        }

        /// <summary>
        /// Plans writes in two passes. The first pass maps existing model files to selected
        /// compound names and plans in-place updates. The second pass plans new files for every
        /// selected name left unmatched. For example, files unet1d_A and unet1d_X with selections A
        /// and B give an update of A, skip X, and create a file for B. modelCount is the number of
        /// planned writes; compoundCount counts names once.
        /// </summary>
        private static List<OnnxMetadataUpdate> BuildOnnxMetadataUpdates(List<CompoundData> selectedCompounds, string[] modelFiles, string modelDir, out int modelCount, out int compoundCount)
        {
            List<CompoundData> compounds = selectedCompounds
                .Where(d => d != null && d.Compound != null)
                .Distinct()
                .ToList();
            List<string> selectedNames = compounds.Select(d => d.Compound.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            List<OnnxMetadataUpdate> updates = new List<OnnxMetadataUpdate>();
            RetentionTimeCorrectionContext retentionTime = CreateRetentionTimeCorrection(
                compounds,
                null,
                CancellationToken.None);

            HashSet<string> updatedCompounds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Directory.CreateDirectory(modelDir);
            foreach (string modelFile in modelFiles ?? new string[0])
            {
                string baseName = Path.GetFileNameWithoutExtension(modelFile);
                // Files from the glob always carry the prefix; the check also handles paths passed
                // without it.
                if (baseName.StartsWith("unet1d_", StringComparison.OrdinalIgnoreCase))
                {
                    baseName = baseName.Substring("unet1d_".Length);
                }

                string compoundName = FindMatchingCompoundName(baseName, selectedNames);
                if (string.IsNullOrEmpty(compoundName))
                {
                    continue;
                }

                // When a compound appears in several samples, the first matching chromatogram
                // supplies the metadata.
                CompoundData data = compounds.FirstOrDefault(d => d != null && d.Compound != null && string.Equals(d.Compound.Name, compoundName, StringComparison.OrdinalIgnoreCase));
                if (data == null)
                {
                    continue;
                }

                updates.Add(new OnnxMetadataUpdate(
                    modelFile,
                    compoundName,
                    false,
                    CollectOnnxTextMetadataCore(
                        data,
                        GetTrainingReferenceShift(data, retentionTime))));
                // If two model files match the same compound, both are planned as updates, but the
                // compound is counted once.
                updatedCompounds.Add(compoundName);
            }

            foreach (string compoundName in selectedNames)
            {
                if (updatedCompounds.Contains(compoundName))
                {
                    continue;
                }

                CompoundData data = compounds.FirstOrDefault(d => d != null && d.Compound != null && string.Equals(d.Compound.Name, compoundName, StringComparison.OrdinalIgnoreCase));
                if (data == null)
                {
                    continue;
                }

                string safeName = SafeNameFromCompound(compoundName);
                if (string.IsNullOrWhiteSpace(safeName))
                {
                    // Fallback name built from the running update count; for example, when two
                    // updates are already planned this gives compound_3.
                    safeName = "compound_" + (updates.Count + 1).ToString(CultureInfo.InvariantCulture);
                }

                // New files follow the same unet1d_ naming, so the glob used by both modes finds
                // them on the next run.
                string savePath = Path.Combine(modelDir, "unet1d_" + safeName + ".onnx");
                updates.Add(new OnnxMetadataUpdate(
                    savePath,
                    compoundName,
                    true,
                    CollectOnnxTextMetadataCore(
                        data,
                        GetTrainingReferenceShift(data, retentionTime))));
                updatedCompounds.Add(compoundName);
            }

            modelCount = updates.Count;
            compoundCount = updatedCompounds.Count;
            return updates;
        }

        /// <summary>
        /// Single-compound variant. It builds the correction context from this compound alone,
        /// whereas BuildOnnxMetadataUpdates shares one context across all selected compounds.
        /// </summary>
        private static Dictionary<string, string> CollectOnnxTextMetadata(CompoundData data)
        {
            RetentionTimeCorrectionContext retentionTime = CreateRetentionTimeCorrection(
                new[] { data },
                null,
                CancellationToken.None);
            return CollectOnnxTextMetadataCore(
                data,
                GetTrainingReferenceShift(data, retentionTime));
        }

        /// <summary>
        /// Every value is a string. Null data yields empty strings, "false" for IsChecked and "0"
        /// for the alignment. Doubles use the "R" format with the invariant culture, so they
        /// round-trip regardless of the user's locale. Start and End come from the first sheet area
        /// only and are empty when there is none.
        /// </summary>
        private static Dictionary<string, string> CollectOnnxTextMetadataCore(
            CompoundData data,
            double referenceShift)
        {
            List<AreaData> areas = GetSheetAreas(data);
            string start = areas.Count > 0 ? FormatDouble(areas[0].TimeFrom, 9) : "";
            string end = areas.Count > 0 ? FormatDouble(areas[0].TimeTo, 9) : "";

            return new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "Comment", data == null ? "" : (data.Comment ?? "") },
                { "Comment2", data == null ? "" : (data.Comment2 ?? "") },
                { "Status", data == null ? "" : (data.Status ?? "") },
                { "Q1", data == null ? "" : (data.Q1 ?? "") },
                { "Q2", data == null ? "" : (data.Q2 ?? "") },
                { "Q3", data == null ? "" : (data.Q3 ?? "") },
                { "Chromato_color", data == null ? "" : (data.Chromato_color ?? "") },
                { "ISTD", data == null ? "" : (data.ISTD ?? "") },
                { "Area_value", data == null ? "" : (data.Area_value ?? "") },
                { "Intensity_threshold", data == null ? "" : (data.Intensity_threshold ?? "") },
                { "Calib", data == null ? "" : (data.Calib ?? "") },
                { "IsChecked", data != null && data.IsChecked ? "true" : "false" },
                { "Range_Start_End", data == null ? "" : FormatAreaRanges(data, 9) },
                { "RT_Reference_Alignment", data == null ? "0" : data.Alignment.ToString("R", CultureInfo.InvariantCulture) },
                { "RT_Reference_Shift", referenceShift.ToString("R", CultureInfo.InvariantCulture) },
                { "Start", start },
                { "End", end }
            };
        }

        /// <summary>
        /// Writes the planned updates in order and returns how many were written. A missing file
        /// that may not be created throws immediately, which abandons the remaining updates while
        /// earlier files stay written.
        /// </summary>
        private static int WriteOnnxMetadataUpdates(List<OnnxMetadataUpdate> updates, IProgress<string> progress)
        {
            if (updates == null || updates.Count == 0)
            {
                return 0;
            }

            int updated = 0;
            for (int i = 0; i < updates.Count; i++)
            {
                OnnxMetadataUpdate update = updates[i];
                if (update == null || string.IsNullOrWhiteSpace(update.Path))
                {
                    continue;
                }

                bool existingModel = File.Exists(update.Path);
                if (!existingModel && !update.CreateIfMissing)
                {
                    throw new FileNotFoundException("ONNX file was not found.", update.Path);
                }

                string dir = Path.GetDirectoryName(update.Path);
                if (!string.IsNullOrWhiteSpace(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                Dictionary<string, string> metadata = BuildOnnxMetadataMap(update);
                // New files start from the bytes produced by CreateMetadataOnlyOnnxBytes, then
                // receive the same metadata replacement as existing models.
                byte[] oldBytes = existingModel
                    ? File.ReadAllBytes(update.Path)
                    : CreateMetadataOnlyOnnxBytes();
                byte[] newBytes = ReplaceOnnxMetadata(
                    oldBytes,
                    metadata);

                WriteAllBytesAtomic(update.Path, newBytes);
                updated++;
                if (progress != null)
                {
                    progress.Report("Metadata train: " + (i + 1).ToString(CultureInfo.InvariantCulture) + "/" + updates.Count.ToString(CultureInfo.InvariantCulture) + ", compound=" + update.CompoundName + (existingModel ? ", updated" : ", created"));
                }
            }

            return updated;
        }

        /// <summary>
        /// Builds the final key set. compound_name is always present, and new files also get the
        /// metadata-only marker keys. Each key in OnnxTextMetadataKeys is written as "mcat_" plus
        /// the key, using an empty string when it is missing, so every such key replaces any older
        /// value in the file.
        /// </summary>
        private static Dictionary<string, string> BuildOnnxMetadataMap(OnnxMetadataUpdate update)
        {
            Dictionary<string, string> metadata = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "compound_name", update.CompoundName ?? "" }
            };
            if (update.CreateIfMissing)
            {
                metadata["version"] = "mcat_metadata_only_v1";
                metadata["target_len"] = "1";
                metadata["peak_count"] = "0";
                metadata["mcat_metadata_only"] = "1";
            }
            foreach (string key in OnnxTextMetadataKeys)
            {
                string value = "";
                if (update.TextMetadata != null)
                {
                    update.TextMetadata.TryGetValue(key, out value);
                }
                metadata["mcat_" + key] = value ?? "";
            }
            return metadata;
        }

        /// <summary>
        /// Writes to a ".tmp" sibling, copies it over the target with overwrite, then deletes the
        /// temp file. If the copy throws, the temp file is still removed in finally and the
        /// exception propagates to the caller.
        /// </summary>
        private static void WriteAllBytesAtomic(string path, byte[] bytes)
        {
            string tmpPath = path + ".tmp";
            File.WriteAllBytes(tmpPath, bytes);
            try
            {
                File.Copy(tmpPath, path, true);
            }
            finally
            {
                try { File.Delete(tmpPath); } catch { }
            }
        }

        /// <summary>
        /// Walks the top-level fields of the serialized ONNX ModelProto. Every field is copied byte
        /// for byte except metadata_props entries (field 14) whose key is about to be rewritten;
        /// all new entries are appended at the end. For example, existing entries compound_name and
        /// foo with a new map holding compound_name keep foo and replace compound_name. The output
        /// keeps the original order of all other fields.
        /// </summary>
        private static byte[] ReplaceOnnxMetadata(byte[] modelBytes, Dictionary<string, string> metadata)
        {
            if (modelBytes == null || modelBytes.Length == 0)
            {
                throw new InvalidDataException("ONNX data is empty.");
            }

            HashSet<string> targetKeys = new HashSet<string>(metadata.Keys, StringComparer.Ordinal);
            using (MemoryStream output = new MemoryStream(modelBytes.Length + 4096))
            {
                int pos = 0;
                while (pos < modelBytes.Length)
                {
                    int fieldStart = pos;
                    ulong tag = ReadProtoVarint(modelBytes, ref pos);
                    int fieldNumber = (int)(tag >> 3);
                    int wireType = (int)(tag & 7UL);

                    if (wireType == 2)
                    {
                        // Checked arithmetic turns an oversized length varint into an
                        // OverflowException instead of a wrapped negative offset.
                        int len = checked((int)ReadProtoVarint(modelBytes, ref pos));
                        int payloadStart = pos;
                        int payloadEnd = checked(payloadStart + len);
                        if (payloadEnd > modelBytes.Length)
                        {
                            throw new InvalidDataException("Invalid ONNX length-delimited field.");
                        }

                        bool drop = false;
                        if (fieldNumber == 14)
                        {
                            string key = ReadOnnxMetadataEntryKey(modelBytes, payloadStart, payloadEnd);
                            // Entries whose key is empty or unreadable are kept unchanged.
                            drop = !string.IsNullOrEmpty(key) && targetKeys.Contains(key);
                        }

                        if (!drop)
                        {
                            output.Write(modelBytes, fieldStart, payloadEnd - fieldStart);
                        }
                        pos = payloadEnd;
                    }
                    else
                    {
                        int payloadStart;
                        int payloadEnd;
                        // Other wire types are skipped by SkipProtoField, and the whole field from
                        // its tag to payloadEnd is copied.
                        SkipProtoField(modelBytes, wireType, ref pos, out payloadStart, out payloadEnd);
                        output.Write(modelBytes, fieldStart, payloadEnd - fieldStart);
                        pos = payloadEnd;
                    }
                }

                // New entries appear in the order in which the dictionary enumerates them.
                foreach (KeyValuePair<string, string> kv in metadata)
                {
                    WriteOnnxMetadataEntry(output, kv.Key, kv.Value ?? "");
                }

                return output.ToArray();
            }
        }

        /// <summary>
        /// Scans the fields of one metadata entry and returns the first string in field 1 (the
        /// key). It returns "" when there is none, and throws if a length runs past the entry's
        /// end.
        /// </summary>
        private static string ReadOnnxMetadataEntryKey(byte[] bytes, int start, int end)
        {
            int pos = start;
            while (pos < end)
            {
                ulong tag = ReadProtoVarint(bytes, ref pos);
                int fieldNumber = (int)(tag >> 3);
                int wireType = (int)(tag & 7UL);
                if (wireType == 2)
                {
                    int len = checked((int)ReadProtoVarint(bytes, ref pos));
                    int payloadStart = pos;
                    int payloadEnd = checked(payloadStart + len);
                    if (payloadEnd > end)
                    {
                        throw new InvalidDataException("Invalid ONNX metadata entry.");
                    }
                    if (fieldNumber == 1)
                    {
                        return Encoding.UTF8.GetString(bytes, payloadStart, len);
                    }
                    pos = payloadEnd;
                }
                else
                {
                    int payloadStart;
                    int payloadEnd;
                    SkipProtoField(bytes, wireType, ref pos, out payloadStart, out payloadEnd);
                    pos = payloadEnd;
                }
            }
            return "";
        }

        /// <summary>
        /// The entry body is built in a separate stream first because protobuf needs the length
        /// prefix before the payload, and that length is only known after key and value are
        /// encoded. The entry is then framed as field 14 with wire type 2.
        /// </summary>
        private static void WriteOnnxMetadataEntry(Stream output, string key, string value)
        {
            using (MemoryStream entry = new MemoryStream())
            {
                WriteProtoString(entry, 1, key ?? "");
                WriteProtoString(entry, 2, value ?? "");
                WriteProtoTag(output, 14, 2);
                WriteProtoVarint(output, (ulong)entry.Length);
                entry.Position = 0;
                entry.CopyTo(output);
            }
        }
    }
}
