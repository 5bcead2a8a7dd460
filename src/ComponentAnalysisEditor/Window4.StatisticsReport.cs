/*
 * Builds the PCA score window and writes statistics results into sheets of the shared workbook. In
 * the AutoPilot path, the Summary is ensured, a PcaInput is built under the workbook lock, the
 * input is switched to sample-oriented scoring, a scatter window runs the trend analysis, and the
 * result is written to an "AutoPilot" sheet. Other reports (OPLS-DA, Volcano, Box Plot,
 * Dendrogram) are first validated, which also picks their sheet name, and are then written under
 * the lock through a switch on their kind. Each of these writers starts with a shared header
 * block. Group names for score points come from sample metadata in DataManager, matched by report
 * name, or else from the part of the name before the first separator. Every workbook access pairs
 * wiz4.GetLock with ReleaseLock through a locked flag, so the lock is released only after it was
 * actually taken.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SpreadsheetGear.Windows.Controls;
using System.Text.RegularExpressions;
using System.Linq;
using System.Data;
using NPOI.HSSF.UserModel;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using NPOI.OpenXmlFormats.Dml;
using System.Web.UI.WebControls;
using System.Windows.Shapes;
using SpreadsheetGear;
using Path = System.IO.Path;
using IWorkbook = SpreadsheetGear.IWorkbook;
using Color = SpreadsheetGear.Color;
using NPOI.Util;
using System.Security.Policy;

namespace ComponentAnalysisEditor
{
    public partial class Window4 : System.Windows.Window
    {
        /// <summary>
        /// With a null result or fewer than two components, the window gets no points and zero
        /// explained variances; the AutoPilot path relies on this by passing null and letting the
        /// window run its own analysis. The callbacks passed at the end let the window rebuild
        /// group names, run a PCA on a chosen compound subset, and write reports back, all bound to
        /// this same input.
        /// </summary>
        PcaScatterWindow CreatePcaScatterWindow(PcaInput input, PcaResult result, out bool hasPc2)
        {
            // Loaded before the group mode, the group colors and the label setting are read below,
            // so all of those reads come after it.
            AppConfig.Load();
            int groupMode = AppConfig.GetPcaGroupMode();
            var points = new List<PcaScorePoint>();
            // Reported to the caller through the out parameter so it can tell whether the window
            // was opened with plotted scores.
            hasPc2 = result != null && result.ComponentCount >= 2;
            if (hasPc2)
            {
                // Scores is indexed by the sample position i, so row i of the score matrix must
                // belong to SampleNames[i]; row 0 / column 0 is PC1 and column 1 is PC2.
                for (int i = 0; i < input.SampleNames.Count; i++)
                {
                    string scoreName = input.SampleNames[i];
                    string groupName = GetPcaScoreGroupName(input, i, groupMode);
                    points.Add(new PcaScorePoint
                    {
                        SampleName = scoreName,
                        GroupName = groupName,
                        ColorHex = AppConfig.GetSampleGroupColorHex(groupName),
                        PC1 = result.Scores[i, 0],
                        PC2 = result.Scores[i, 1],
                    });
                }
            }

            // Captured once here and shared by the analysis callback, the report callback and the
            // window itself, so every later check compares against the same snapshot of the
            // Summary taken at window creation.
            var sourceIsCurrent = CaptureStatisticsSourceValidity(input);

            return new PcaScatterWindow(
                points,
                hasPc2 ? result.ExplainedVariance[0] : 0,
                hasPc2 ? result.ExplainedVariance[1] : 0,
                input.ScoreLabel,
                input.QuantMode,
                input.PreprocessDescription,
                AppConfig.GetPcaShowLabels(),
                input.RawSampleNames,
                input.RawCompoundNames,
                input.RawValuesByCompoundSample,
                input.RawSampleGroupNames,
                input.PreprocessMode,
                input.MissingValueMode,
                () => BuildPcaScoreGroupNames(input.RawSampleNames, false),
                (selectedCompoundIndices, cancellation) => RunSelectedPcaAnalysisAsync(
                    input,
                    selectedCompoundIndices,
                    cancellation,
                    sourceIsCurrent),
                report => sourceIsCurrent() ? WriteStatisticsReport(report) : "Summary changed. Reopen Stats before applying results.",
                sourceIsCurrent);
        }

        /// <summary>
        /// Runs the AutoPilot trend analysis end to end and returns its report. A failure to build
        /// PCA input is written to the AutoPilot sheet and returned as a report, not thrown.
        /// Cancellation, or a Summary change during the run, surfaces as
        /// OperationCanceledException.
        /// </summary>
        public async Task<AutoPilotTrendReport> ShowAutoPilotTrendAnalysisAsync(
            AutoPilotTrendOptions options,
            CancellationToken cancellationToken)
        {
            // A null options object is replaced by defaults so SourcePath and the analysis
            // settings can be read without null checks.
            options = options ?? new AutoPilotTrendOptions();
            cancellationToken.ThrowIfCancellationRequested();
            // ConfigureAwait(true) keeps the continuation on the calling context, which the window
            // creation and TextBox update further down need because they touch WPF objects.
            await EnsureStatisticsSummaryAsync(cancellationToken).ConfigureAwait(true);

            PcaInput input = null;
            string prepError = "";
            // Set only after GetLock returns, so the finally block never calls ReleaseLock for a
            // lock that was not acquired.
            bool locked = false;
            try
            {
                wiz4.GetLock();
                locked = true;
                IWorkbook workbook = wiz4.ActiveWorkbook;
                // A null workbook or a missing Summary sheet leads to the fallback report; with a
                // null workbook the core writer returns at once, so the fallback is only returned,
                // not written.
                IWorksheet worksheet = workbook?.Worksheets[DefaultWorksheetName];
                if (worksheet == null || !TryBuildPcaInput(worksheet, out input, out prepError))
                {
                    var fallbackReport = new AutoPilotTrendReport
                    {
                        ExecutedAt = DateTime.Now,
                        SourcePath = options.SourcePath ?? "",
                        StatusMessage = string.IsNullOrWhiteSpace(prepError)
                            ? "AutoPilot trend analysis could not build Summary data."
                            : "AutoPilot trend analysis failed: " + prepError,
                    };
                    // The core writer takes no lock itself, so it is called here while this method
                    // still holds the lock taken above.
                    WriteAutoPilotTrendReportCore(workbook, fallbackReport);
                    return fallbackReport;
                }
            }
            finally
            {
                if (locked)
                {
                    wiz4.ReleaseLock();
                }
            }

            // Runs after the lock is released; it rewrites the input in place so the AutoPilot
            // window always scores samples, whatever mode the Summary was built in.
            ForceAutoPilotSamplePcaMode(input);
            // Only one AutoPilot window is kept; any exception from closing the previous one is
            // swallowed so a stale window cannot stop the new run.
            if (autoPilotStatisticsWindow != null)
            {
                try
                {
                    autoPilotStatisticsWindow.Close();
                }
                catch
                {
                }
            }

            // The null result makes the window start with no score points; the out value is not
            // used further in this method.
            PcaScatterWindow scatterWindow = CreatePcaScatterWindow(input, null, out bool startupHasPc2);
            scatterWindow.Owner = GetReportDialogOwner();
            // Clears the field only if it still refers to this window, so closing an older window
            // cannot drop the reference to a newer one.
            scatterWindow.Closed += (sender, args) =>
            {
                if (autoPilotStatisticsWindow == scatterWindow)
                {
                    autoPilotStatisticsWindow = null;
                }
            };
            autoPilotStatisticsWindow = scatterWindow;
            scatterWindow.Show();

            // The window performs the analysis and returns the report; the lock is not held while
            // this runs.
            var report = await scatterWindow
                .RunAutoPilotTrendAnalysisAsync(options, cancellationToken)
                .ConfigureAwait(true);
            cancellationToken.ThrowIfCancellationRequested();
            // A Summary changed during the run makes the report stale, so it is turned into a
            // cancellation instead of being written.
            if (!scatterWindow.HasCurrentStatisticsSource)
            {
                throw new OperationCanceledException(
                    "Summary changed during statistical analysis.",
                    cancellationToken);
            }

            // This wrapper takes the lock; its returned message is not checked here, and the
            // report is returned either way.
            WriteAutoPilotTrendReport(report);
            return report;
        }

        /// <summary>
        /// Rewrites a PcaInput so each raw sample is a score row and each raw compound a feature,
        /// with labels and descriptions to match. ToList makes new lists, so later edits to
        /// SampleNames or FeatureNames leave the raw lists unchanged. A null input is left as is.
        /// </summary>
        static void ForceAutoPilotSamplePcaMode(PcaInput input)
        {
            if (input == null)
                return;

            input.ScoreByCompound = false;
            input.SampleNames = input.RawSampleNames.ToList();
            input.FeatureNames = input.RawCompoundNames.ToList();
            // Group names are rebuilt here because the previous ScoreGroupNames may have been
            // built for compound scoring.
            input.ScoreGroupNames = BuildPcaScoreGroupNames(input.RawSampleNames, false);
            input.ScoreLabel = "Sample";
            input.FeatureLabel = "Compound";
            input.ScoreTargetDescription = "Samples";
            input.PreprocessDescription = GetPcaPreprocessDescription(input.PreprocessMode, "compound");
            input.MissingValueDescription = GetPcaMissingValueDescription(input.MissingValueMode, "compound");
        }

        /// <summary>
        /// Locking wrapper around the core writer. It returns an empty string on success and a
        /// message otherwise, including the message of any exception thrown while writing.
        /// </summary>
        string WriteAutoPilotTrendReport(AutoPilotTrendReport report)
        {
            bool locked = false;
            try
            {
                wiz4.GetLock();
                locked = true;
                IWorkbook workbook = wiz4.ActiveWorkbook;
                if (workbook == null)
                {
                    return "The report workbook is not available.";
                }

                WriteAutoPilotTrendReportCore(workbook, report);
                return "";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            finally
            {
                if (locked)
                {
                    wiz4.ReleaseLock();
                }
            }
        }

        /// <summary>
        /// Writes the AutoPilot sheet as label/value rows followed by a per-sample distance table
        /// and a per-compound difference table. A null workbook or report leaves the workbook
        /// untouched. The caller must hold the workbook lock.
        /// </summary>
        void WriteAutoPilotTrendReportCore(IWorkbook workbook, AutoPilotTrendReport report)
        {
            if (workbook == null || report == null)
            {
                return;
            }

            IWorksheet worksheet = GetOrCreateWorksheet(workbook, "AutoPilot");
            IRange cells = worksheet.Cells;
            // Clears the whole sheet so rows from an earlier, longer report cannot remain below
            // the new one.
            cells.Clear();

            int row = 0;
            cells[row, 0].Value = "AutoPilot trend report";
            cells[row, 0].Font.Bold = true;
            // An unset ExecutedAt (default DateTime) is replaced by the current time.
            cells[row, 1].Value = report.ExecutedAt == default(DateTime) ? DateTime.Now : report.ExecutedAt;
            row++;
            cells[row, 0].Value = "Status";
            cells[row, 1].Value = report.StatusMessage ?? "";
            // Anomaly (red) is checked first and wins over success (green); anything else gets
            // yellow.
            cells[row, 1].Interior.Color = report.IsAnomaly
                ? Color.FromArgb(255, 170, 170)
                : report.Success
                    ? Color.FromArgb(210, 245, 220)
                    : Color.FromArgb(255, 240, 180);
            row++;
            cells[row, 0].Value = "Source data";
            cells[row, 1].Value = report.SourcePath ?? "";
            row++;
            cells[row, 0].Value = "Quant mode";
            cells[row, 1].Value = report.QuantMode ?? "";
            row++;
            cells[row, 0].Value = "Preprocess";
            cells[row, 1].Value = report.PreprocessDescription ?? "";
            row++;
            cells[row, 0].Value = "G1 samples (initial folder)";
            // Sample lists are joined into one cell with ", " separators.
            cells[row, 1].Value = string.Join(", ", report.ReferenceSampleNames);
            row++;
            cells[row, 0].Value = "G2 samples (new data)";
            cells[row, 1].Value = string.Join(", ", report.EvaluationSampleNames);
            row++;
            cells[row, 0].Value = "PCA distance threshold";
            cells[row, 1].Value = report.PcaDistanceThreshold;
            row++;
            cells[row, 0].Value = "Maximum PCA distance";
            cells[row, 1].Value = report.MaximumPcaDistance;
            row++;
            cells[row, 0].Value = "Standardized difference warning threshold";
            cells[row, 1].Value = report.CompoundZThreshold;
            row++;
            cells[row, 0].Value = "Focused PCA compounds";
            cells[row, 1].Value = report.FocusedCompoundCount;
            row++;
            cells[row, 0].Value = "Dendrogram completed";
            cells[row, 1].Value = report.DendrogramCompleted ? "Yes" : "No";
            // The twelve summary rows occupy rows 0 to 11; adding two leaves row 12 blank, so the
            // distance table header lands on row 13 and its data starts on row 14.
            row += 2;

            WriteStatisticsTableHeader(
                cells,
                row,
                "Sample",
                "PC1",
                "PC2",
                "Standardized distance",
                "Warning");
            row++;
            foreach (AutoPilotSampleDistance item in report.SampleDistances)
            {
                cells[row, 0].Value = item.SampleName ?? "";
                cells[row, 1].Value = item.PC1;
                cells[row, 2].Value = item.PC2;
                cells[row, 3].Value = item.StandardizedDistance;
                // The comparison is inclusive: with a threshold of 3.0, a distance of exactly 3.0
                // is marked "Warning" and its cell is colored red.
                cells[row, 4].Value = item.StandardizedDistance >= report.PcaDistanceThreshold
                    ? "Warning"
                    : "Normal";
                if (item.StandardizedDistance >= report.PcaDistanceThreshold)
                {
                    cells[row, 4].Interior.Color = Color.FromArgb(255, 170, 170);
                }

                row++;
            }

            // One blank row separates the sample table from the compound table.
            row++;
            WriteStatisticsTableHeader(
                cells,
                row,
                "Compound",
                "G1 mean",
                "G2 mean",
                "Fold change",
                "Standardized mean difference",
                "Above threshold",
                "Focused analysis");
            row++;
            foreach (AutoPilotCompoundDifference item in report.CompoundDifferences)
            {
                cells[row, 0].Value = item.CompoundName ?? "";
                cells[row, 1].Value = item.ReferenceMean;
                cells[row, 2].Value = item.EvaluationMean;
                // A NaN or infinite fold change leaves the cell empty instead of writing a
                // non-finite number.
                if (!double.IsNaN(item.FoldChange) && !double.IsInfinity(item.FoldChange))
                {
                    cells[row, 3].Value = item.FoldChange;
                }

                cells[row, 4].Value = item.StandardizedDifference;
                cells[row, 5].Value = item.ExceedsThreshold ? "Yes" : "No";
                // Only compounds used in the focused PCA get a marker and an orange fill; the
                // others leave the cell blank.
                cells[row, 6].Value = item.SelectedForFocusedAnalysis ? "Used" : "";
                if (item.SelectedForFocusedAnalysis)
                {
                    cells[row, 6].Interior.Color = Color.FromArgb(255, 220, 170);
                }

                row++;
            }

            FinishStatisticsReport(worksheet);
            // Any failure to switch the visible sheet is ignored, because the report data has
            // already been written by this point.
            try
            {
                wiz4.ActiveWorksheet = worksheet;
            }
            catch
            {
            }

            // Updates a WPF control, so this must run on the UI thread; both callers reach it from
            // the UI context.
            TextBox_update.Text = "AutoPilot report updated " + DateTime.Now.ToString();
        }

        /// <summary>
        /// An explicit, non-blank entry in ScoreGroupNames wins, trimmed. Otherwise the name-based
        /// rule is used, with sample metadata consulted only in sample mode; a null input counts as
        /// sample mode. An index outside SampleNames yields an empty name and therefore "All".
        /// </summary>
        static string GetPcaScoreGroupName(PcaInput input, int scoreIndex, int groupMode)
        {
            if (input != null &&
                input.ScoreGroupNames != null &&
                scoreIndex >= 0 &&
                scoreIndex < input.ScoreGroupNames.Count &&
                !string.IsNullOrWhiteSpace(input.ScoreGroupNames[scoreIndex]))
            {
                return input.ScoreGroupNames[scoreIndex].Trim();
            }

            return GetPcaScoreGroupName(
                input != null && input.SampleNames != null && scoreIndex >= 0 && scoreIndex < input.SampleNames.Count
                    ? input.SampleNames[scoreIndex]
                    : "",
                groupMode,
                input == null || !input.ScoreByCompound);
        }

        /// <summary>
        /// Returns one group name per observation, in the same order, so the result count equals
        /// observationNames.Count (zero for null). Blank results become "All". In sample mode it
        /// first tries the sample at the same position in the name-sorted list, then a lookup by
        /// name, then the positional sample again.
        /// </summary>
        static List<string> BuildPcaScoreGroupNames(List<string> observationNames, bool scoreByCompound)
        {
            int groupMode = AppConfig.GetPcaGroupMode();
            var groupNames = new List<string>();
            var samples = GetSamplesInReportOrder();
            for (int i = 0; i < (observationNames == null ? 0 : observationNames.Count); i++)
            {
                string observationName = observationNames[i];
                string groupName = "";
                if (!scoreByCompound)
                {
                    // The positional guess assumes observations are in the same order as the
                    // samples sorted by name.
                    Sample sample = i >= 0 && i < samples.Count ? samples[i] : null;
                    if (!IsSampleReportNameMatch(sample, observationName))
                    {
                        sample = FindSampleByReportName(observationName);
                    }

                    // If the name lookup fails, the positional sample is used even though its name
                    // did not match.
                    if (sample == null && i >= 0 && i < samples.Count)
                    {
                        sample = samples[i];
                    }

                    if (sample != null && !string.IsNullOrWhiteSpace(sample.GroupName))
                    {
                        groupName = sample.GroupName.Trim();
                    }
                }

                if (string.IsNullOrWhiteSpace(groupName))
                {
                    // In sample mode this passes true, so the name-based rule can still find
                    // metadata by name before falling back to the separator prefix.
                    groupName = GetPcaScoreGroupName(observationName, groupMode, !scoreByCompound);
                }

                groupNames.Add(string.IsNullOrWhiteSpace(groupName) ? "All" : groupName.Trim());
            }

            return groupNames;
        }

        /// <summary>
        /// Returns the non-null samples ordered by Name; a null collection gives an empty list
        /// rather than null.
        /// </summary>
        static List<Sample> GetSamplesInReportOrder()
        {
            var samples = DataManager.Instance.Samples;
            if (samples == null)
            {
                return new List<Sample>();
            }

            return samples
                .Where(sample => sample != null)
                .OrderBy(sample => sample.Name)
                .ToList();
        }

        /// <summary>
        /// Resolves a group from a single name. Metadata, when requested and found, wins even when
        /// the grouping mode is None. Otherwise the text before the first '_', '-', space or '.' is
        /// used: "QC_01" gives "QC", "Blank" gives "All", and "_x" gives "All" because a separator
        /// at index 0 is ignored.
        /// </summary>
        static string GetPcaScoreGroupName(string sampleName, int groupMode, bool useSampleMetadata)
        {
            if (string.IsNullOrWhiteSpace(sampleName))
                return "All";

            sampleName = sampleName.Trim();
            if (useSampleMetadata)
            {
                Sample sample = FindSampleByReportName(sampleName);
                if (sample != null && !string.IsNullOrWhiteSpace(sample.GroupName))
                {
                    return sample.GroupName.Trim();
                }
            }

            if (groupMode == (int)PcaGroupingMode.None)
                return "All";

            int separatorIndex = sampleName.IndexOfAny(new[] { '_', '-', ' ', '.' });
            if (separatorIndex > 0)
                return sampleName.Substring(0, separatorIndex);

            return "All";
        }

        /// <summary>
        /// A null sample gives an empty string, so callers can compare the result without a null
        /// check.
        /// </summary>
        static string GetSampleReportName(Sample sample)
        {
            return sample == null ? "" : sample.GetReportSampleName();
        }

        /// <summary>
        /// A blank name never matches. Name and report name are compared case-insensitively; as a
        /// last resort, Name and target are compared after both pass through
        /// RemoveLegacyConcentration.
        /// </summary>
        static bool IsSampleReportNameMatch(Sample sample, string reportName)
        {
            if (sample == null || string.IsNullOrWhiteSpace(reportName))
            {
                return false;
            }

            string target = reportName.Trim();
            if (string.Equals(sample.Name, target, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(sample.GetReportSampleName(), target, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return string.Equals(
                Sample.RemoveLegacyConcentration(sample.Name),
                Sample.RemoveLegacyConcentration(target),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses two full passes so an exact Name or report-name match anywhere in the collection
        /// beats a concentration-stripped match that comes earlier in the list. Within a pass, the
        /// first match in collection order wins. A blank name or a null collection returns null.
        /// </summary>
        static Sample FindSampleByReportName(string sampleName)
        {
            string target = (sampleName ?? "").Trim();
            if (target.Length == 0)
            {
                return null;
            }

            string concentrationFreeTarget = Sample.RemoveLegacyConcentration(target);
            var samples = DataManager.Instance.Samples;
            if (samples == null)
            {
                return null;
            }

            foreach (var sample in samples)
            {
                if (sample == null)
                {
                    continue;
                }

                if (string.Equals(sample.Name, target, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(sample.GetReportSampleName(), target, StringComparison.OrdinalIgnoreCase))
                {
                    return sample;
                }
            }

            foreach (var sample in samples)
            {
                if (sample == null)
                {
                    continue;
                }

                if (string.Equals(
                    Sample.RemoveLegacyConcentration(sample.Name),
                    concentrationFreeTarget,
                    StringComparison.OrdinalIgnoreCase))
                {
                    return sample;
                }
            }

            return null;
        }

        /// <summary>
        /// A known sample answers for itself. Otherwise the text after the first "##" is parsed:
        /// "STD##2.5" gives 2.5, while "STD##" fails because nothing follows the marker. Invariant
        /// culture is tried before the current culture, so "2,5" parses only under a culture with a
        /// comma decimal separator. On failure, concentration is left at 0.
        /// </summary>
        static bool TryGetCalibrationConcentration(string sampleHeader, out double concentration)
        {
            concentration = 0;
            Sample sample = FindSampleByReportName(sampleHeader);
            if (sample != null)
            {
                return sample.TryGetCalibrationConcentration(out concentration);
            }

            string value = (sampleHeader ?? "").Trim();
            int markerIndex = value.IndexOf("##", StringComparison.Ordinal);
            if (markerIndex < 0 || markerIndex + 2 >= value.Length)
                return false;

            string concentrationText = value.Substring(markerIndex + 2).Trim();
            return double.TryParse(
                       concentrationText,
                       NumberStyles.Float,
                       CultureInfo.InvariantCulture,
                       out concentration) ||
                   double.TryParse(
                       concentrationText,
                       NumberStyles.Float,
                       CultureInfo.CurrentCulture,
                       out concentration);
        }

        /// <summary>
        /// Validation runs before the lock is taken, so invalid reports never block the workbook.
        /// It also fixes the target sheet name from the report kind. An empty return means success;
        /// any other value is the message to show.
        /// </summary>
        string WriteStatisticsReport(StatisticsReportData report)
        {
            string sheetName;
            string validationError;
            if (!TryValidateStatisticsReport(report, out sheetName, out validationError))
            {
                return validationError;
            }

            bool locked = false;
            try
            {
                wiz4.GetLock();
                locked = true;

                IWorkbook workbook = wiz4.ActiveWorkbook;
                if (workbook == null)
                {
                    return "The report workbook is not available.";
                }

                IWorksheet worksheet = GetOrCreateWorksheet(workbook, sheetName);
                // Stored on the report before writing, so the data carries the sheet it was
                // written to.
                report.SheetName = sheetName;
                WriteStatisticsReportWorksheet(worksheet, report);

                try
                {
                    wiz4.ActiveWorksheet = worksheet;
                }
                catch
                {
                }

                // Updates a WPF control, so callers must be on the UI thread.
                TextBox_update.Text = sheetName + " report updated " + DateTime.Now.ToString();
                return "";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            finally
            {
                if (locked)
                {
                    wiz4.ReleaseLock();
                }
            }
        }

        /// <summary>
        /// OPLS-DA and Volcano need at least one row and two non-blank groups that differ
        /// case-insensitively, so "Ctrl" against "ctrl" is rejected. Box Plot needs only one point.
        /// Dendrogram needs at least two leaves and one merge for both the sample tree and the
        /// compound tree. Any other kind is rejected.
        /// </summary>
        static bool TryValidateStatisticsReport(
            StatisticsReportData report,
            out string sheetName,
            out string error)
        {
            sheetName = "";
            error = "";
            if (report == null)
            {
                error = "No valid statistics result is available.";
                return false;
            }

            switch (report.Kind)
            {
                case StatisticsReportKind.OplsDa:
                    sheetName = "OPLS-DA";
                    if (report.OplsScores == null ||
                        report.OplsScores.Count == 0 ||
                        string.IsNullOrWhiteSpace(report.Group1) ||
                        string.IsNullOrWhiteSpace(report.Group2) ||
                        string.Equals(report.Group1, report.Group2, StringComparison.OrdinalIgnoreCase))
                    {
                        error = "The OPLS-DA result is not valid.";
                        return false;
                    }

                    break;

                case StatisticsReportKind.Volcano:
                    sheetName = "Volcano";
                    if (report.VolcanoPoints == null ||
                        report.VolcanoPoints.Count == 0 ||
                        string.IsNullOrWhiteSpace(report.Group1) ||
                        string.IsNullOrWhiteSpace(report.Group2) ||
                        string.Equals(report.Group1, report.Group2, StringComparison.OrdinalIgnoreCase))
                    {
                        error = "The Volcano result is not valid.";
                        return false;
                    }

                    break;

                case StatisticsReportKind.BoxPlot:
                    sheetName = "BoxPlot";
                    if (report.BoxPlotPoints == null || report.BoxPlotPoints.Count == 0)
                    {
                        error = "The Box Plot result is not valid.";
                        return false;
                    }

                    break;

                case StatisticsReportKind.Dendrogram:
                    sheetName = "Dendrogram";
                    if (report.DendrogramLeaves == null ||
                        report.DendrogramLeaves.Count < 2 ||
                        report.DendrogramMerges == null ||
                        report.DendrogramMerges.Count == 0 ||
                        report.DendrogramCompoundLeaves == null ||
                        report.DendrogramCompoundLeaves.Count < 2 ||
                        report.DendrogramCompoundMerges == null ||
                        report.DendrogramCompoundMerges.Count == 0)
                    {
                        error = "The Dendrogram result is not valid.";
                        return false;
                    }

                    break;

                default:
                    error = "The statistics report type is not supported.";
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Validation already rejects unknown kinds, so the default branch is reached only through
        /// direct calls; inside WriteStatisticsReport its exception is caught and returned as the
        /// message.
        /// </summary>
        static void WriteStatisticsReportWorksheet(IWorksheet worksheet, StatisticsReportData report)
        {
            switch (report.Kind)
            {
                case StatisticsReportKind.OplsDa:
                    WriteOplsDaReport(worksheet, report);
                    break;
                case StatisticsReportKind.Volcano:
                    WriteVolcanoReport(worksheet, report);
                    break;
                case StatisticsReportKind.BoxPlot:
                    WriteBoxPlotReport(worksheet, report);
                    break;
                case StatisticsReportKind.Dendrogram:
                    WriteDendrogramReport(worksheet, report);
                    break;
                default:
                    throw new InvalidOperationException("The statistics report type is not supported.");
            }
        }

        /// <summary>
        /// Clears the sheet and writes eight header rows (0 to 7). It returns 9, leaving row 8
        /// blank as a gap before the report-specific rows. The execution time is written as text
        /// here, while the AutoPilot writer stores a DateTime value.
        /// </summary>
        static int BeginStatisticsReport(IWorksheet worksheet, StatisticsReportData report, string title)
        {
            IRange cells = worksheet.Cells;
            cells.Clear();

            int row = 0;
            cells[row, 0].Value = title;
            cells[row, 0].Font.Bold = true;
            cells[row, 1].Value = (report.ExecutedAt == default(DateTime) ? DateTime.Now : report.ExecutedAt).ToString();
            row++;

            cells[row, 0].Value = "Source";
            // A blank Source falls back to the default Summary sheet name.
            cells[row, 1].Value = string.IsNullOrWhiteSpace(report.Source) ? DefaultWorksheetName : report.Source;
            row++;

            cells[row, 0].Value = "Quant mode";
            cells[row, 1].Value = report.QuantMode ?? "";
            row++;

            cells[row, 0].Value = "Analysis target";
            cells[row, 1].Value = report.AnalysisTarget ?? "";
            row++;

            cells[row, 0].Value = "Preprocess";
            cells[row, 1].Value = report.PreprocessDescription ?? "";
            row++;

            cells[row, 0].Value = "ND / non numeric";
            cells[row, 1].Value = report.MissingValueDescription ?? "";
            row++;

            cells[row, 0].Value = "Used samples";
            cells[row, 1].Value = report.SampleCount;
            row++;

            cells[row, 0].Value = "Used compounds";
            cells[row, 1].Value = report.CompoundCount;
            row += 2;

            return row;
        }

        /// <summary>
        /// Writes headers left to right starting at column 0, each in bold, so header i sits above
        /// column i of the data rows written by the callers.
        /// </summary>
        static void WriteStatisticsTableHeader(IRange cells, int row, params string[] headers)
        {
            for (int col = 0; col < headers.Length; col++)
            {
                cells[row, col].Value = headers[col];
                cells[row, col].Font.Bold = true;
            }
        }

        /// <summary>
        /// Called at the end of every report writer; its body is empty, so calling it leaves the
        /// sheet as it is.
        /// </summary>
        static void FinishStatisticsReport(IWorksheet worksheet)
        {
        }

        /// <summary>
        /// The group rows start at row 9, just after the shared header. R2Y sits on row 13, the
        /// "Scores" caption on row 15, the table header on row 16, and score rows from row 17 on.
        /// </summary>
        static void WriteOplsDaReport(IWorksheet worksheet, StatisticsReportData report)
        {
            IRange cells = worksheet.Cells;
            int row = BeginStatisticsReport(worksheet, report, "OPLS-DA");

            cells[row, 0].Value = "Group 1";
            cells[row, 1].Value = report.Group1;
            row++;

            cells[row, 0].Value = "Group 2";
            cells[row, 1].Value = report.Group2;
            row++;

            cells[row, 0].Value = "Variable count";
            cells[row, 1].Value = report.VariableCount;
            row++;

            cells[row, 0].Value = "R2X";
            cells[row, 1].Value = report.R2X;
            cells[row, 1].NumberFormat = "0.0000";
            row++;

            cells[row, 0].Value = "R2Y";
            cells[row, 1].Value = report.R2Y;
            cells[row, 1].NumberFormat = "0.0000";
            row += 2;

            cells[row, 0].Value = "Scores";
            cells[row, 0].Font.Bold = true;
            row++;
            WriteStatisticsTableHeader(
                cells,
                row,
                "Sample",
                "Group",
                "Predictive t[1]",
                "Orthogonal to[1]",
                "Fitted Y");
            row++;

            foreach (OplsDaScorePoint item in report.OplsScores)
            {
                cells[row, 0].Value = item.SampleName;
                cells[row, 1].Value = item.GroupName;
                cells[row, 2].Value = item.PredictiveScore;
                cells[row, 3].Value = item.OrthogonalScore;
                cells[row, 4].Value = item.FittedY;
                // Formats the three numeric columns (2 to 4) of the current row at once as one
                // range.
                cells[row, 2, row, 4].NumberFormat = "0.000000";
                row++;
            }

            FinishStatisticsReport(worksheet);
        }

        /// <summary>
        /// The group and threshold rows fill rows 9 to 12. The "Results" caption sits on row 14,
        /// the header on row 15, and compound rows start at row 16.
        /// </summary>
        static void WriteVolcanoReport(IWorksheet worksheet, StatisticsReportData report)
        {
            IRange cells = worksheet.Cells;
            int row = BeginStatisticsReport(worksheet, report, "Volcano");

            cells[row, 0].Value = "Group 1";
            cells[row, 1].Value = report.Group1;
            row++;

            cells[row, 0].Value = "Group 2";
            cells[row, 1].Value = report.Group2;
            row++;

            cells[row, 0].Value = "log2FC threshold";
            cells[row, 1].Value = report.FoldThreshold;
            cells[row, 1].NumberFormat = "0.0000";
            row++;

            cells[row, 0].Value = "p-value threshold";
            cells[row, 1].Value = report.PValueThreshold;
            cells[row, 1].NumberFormat = "0.000000";
            row += 2;

            cells[row, 0].Value = "Results";
            cells[row, 0].Font.Bold = true;
            row++;
            WriteStatisticsTableHeader(
                cells,
                row,
                "Compound",
                "Group 1",
                "Group 2",
                "Group 1 mean",
                "Group 2 mean",
                "log2 Fold Change",
                "p-value",
                "-log10(p)",
                "Direction");
            row++;

            foreach (VolcanoPoint item in report.VolcanoPoints)
            {
                cells[row, 0].Value = item.CompoundName;
                cells[row, 1].Value = item.Group1Name;
                cells[row, 2].Value = item.Group2Name;
                cells[row, 3].Value = item.Group1Mean;
                cells[row, 4].Value = item.Group2Mean;
                cells[row, 5].Value = item.Log2FoldChange;
                cells[row, 6].Value = item.PValue;
                cells[row, 7].Value = item.NegLog10P;
                cells[row, 8].Value = item.Direction;
                cells[row, 3, row, 5].NumberFormat = "0.000000";
                // p-values use scientific format while means, fold change and -log10(p) use six
                // fixed decimals.
                cells[row, 6].NumberFormat = "0.000000E+00";
                cells[row, 7].NumberFormat = "0.000000";
                row++;
            }

            FinishStatisticsReport(worksheet);
        }

        /// <summary>
        /// The "Statistics" caption sits on row 9, the header on row 10, and one row per compound
        /// starts at row 11. Only the five summary values (columns 2 to 6) get a number format, so
        /// the count stays an integer.
        /// </summary>
        static void WriteBoxPlotReport(IWorksheet worksheet, StatisticsReportData report)
        {
            IRange cells = worksheet.Cells;
            int row = BeginStatisticsReport(worksheet, report, "Box Plot");

            cells[row, 0].Value = "Statistics";
            cells[row, 0].Font.Bold = true;
            row++;
            WriteStatisticsTableHeader(
                cells,
                row,
                "Compound",
                "N",
                "Minimum",
                "Q1",
                "Median",
                "Q3",
                "Maximum");
            row++;

            foreach (BoxPlotPoint item in report.BoxPlotPoints)
            {
                cells[row, 0].Value = item.CompoundName;
                cells[row, 1].Value = item.Count;
                cells[row, 2].Value = item.Min;
                cells[row, 3].Value = item.Q1;
                cells[row, 4].Value = item.Median;
                cells[row, 5].Value = item.Q3;
                cells[row, 6].Value = item.Max;
                cells[row, 2, row, 6].NumberFormat = "0.000000";
                row++;
            }

            FinishStatisticsReport(worksheet);
        }

        /// <summary>
        /// Writes four tables in a fixed order: sample leaves, sample merges, compound leaves,
        /// compound merges. A blank row and a bold caption separate each one. Distance and linkage
        /// sit on rows 9 and 10, and the first caption on row 12.
        /// </summary>
        static void WriteDendrogramReport(IWorksheet worksheet, StatisticsReportData report)
        {
            IRange cells = worksheet.Cells;
            int row = BeginStatisticsReport(worksheet, report, "Dendrogram");

            cells[row, 0].Value = "Distance";
            cells[row, 1].Value = report.DistanceMethod;
            row++;

            cells[row, 0].Value = "Linkage";
            cells[row, 1].Value = report.LinkageMethod;
            row += 2;

            cells[row, 0].Value = "Sample leaves";
            cells[row, 0].Font.Bold = true;
            row++;
            WriteStatisticsTableHeader(
                cells,
                row,
                "Order",
                "Node",
                "Name",
                "Group");
            row++;

            foreach (DendrogramLeafReportRow item in report.DendrogramLeaves)
            {
                cells[row, 0].Value = item.Order;
                cells[row, 1].Value = item.NodeId;
                cells[row, 2].Value = item.Name;
                cells[row, 3].Value = item.GroupName;
                row++;
            }

            // One blank row separates the leaf table from the merge table that follows; the same
            // pattern repeats for each block below.
            row++;
            cells[row, 0].Value = "Sample merges";
            cells[row, 0].Font.Bold = true;
            row++;
            WriteStatisticsTableHeader(
                cells,
                row,
                "Merge",
                "Left node",
                "Right node",
                "Distance",
                "Leaf count");
            row++;

            foreach (DendrogramMergeReportRow item in report.DendrogramMerges)
            {
                cells[row, 0].Value = item.MergeId;
                cells[row, 1].Value = item.LeftNodeId;
                cells[row, 2].Value = item.RightNodeId;
                cells[row, 3].Value = item.Distance;
                // Only the merge distance is formatted; node ids and leaf counts are written as
                // they are.
                cells[row, 3].NumberFormat = "0.000000";
                cells[row, 4].Value = item.LeafCount;
                row++;
            }

            // The compound tree blocks repeat the sample tree layout exactly, so both trees can be
            // read with the same column meanings.
            row++;
            cells[row, 0].Value = "Compound leaves";
            cells[row, 0].Font.Bold = true;
            row++;
            WriteStatisticsTableHeader(
                cells,
                row,
                "Order",
                "Node",
                "Name",
                "Group");
            row++;

            foreach (DendrogramLeafReportRow item in report.DendrogramCompoundLeaves)
            {
                cells[row, 0].Value = item.Order;
                cells[row, 1].Value = item.NodeId;
                cells[row, 2].Value = item.Name;
                cells[row, 3].Value = item.GroupName;
                row++;
            }

            row++;
            cells[row, 0].Value = "Compound merges";
            cells[row, 0].Font.Bold = true;
            row++;
            WriteStatisticsTableHeader(
                cells,
                row,
                "Merge",
                "Left node",
                "Right node",
                "Distance",
                "Leaf count");
            row++;

            foreach (DendrogramMergeReportRow item in report.DendrogramCompoundMerges)
            {
                cells[row, 0].Value = item.MergeId;
                cells[row, 1].Value = item.LeftNodeId;
                cells[row, 2].Value = item.RightNodeId;
                cells[row, 3].Value = item.Distance;
                cells[row, 3].NumberFormat = "0.000000";
                cells[row, 4].Value = item.LeafCount;
                row++;
            }

            FinishStatisticsReport(worksheet);
        }
    }
}
