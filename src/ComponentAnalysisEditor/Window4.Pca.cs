/*
 * Builds and runs a principal component analysis (PCA) over the report summary worksheet, and
 * recalculates that summary on demand. Button_PCA_Click waits for the live report to be current,
 * then reads the summary sheet into a raw compound-by-sample matrix through TryBuildPcaInput while
 * holding the wiz4 lock, and opens a scatter window with no PCA result yet. RunSelectedPcaAnalysis
 * takes that raw input and a set of chosen compound indices, builds a preprocessed matrix with
 * TryBuildSelectedPcaInputCore and TryScalePcaVariable, and computes components with CalculatePca
 * and a Jacobi eigen-decomposition. It then turns PC1 and PC2 into coloured score points and
 * writes the result to a "PCA" worksheet. Every workbook access here takes the wiz4 lock and
 * releases it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using SpreadsheetGear;

namespace ComponentAnalysisEditor
{
    public partial class Window4
    {
        /// <summary>
        /// Parses the detection limit before touching the report, so a bad value only shows an
        /// error and leaves the live report untouched. Otherwise it invalidates the live report and
        /// recalculates the summary under the workbook lock. The lock release and the viewport
        /// restore run even when the calculation throws. Only ReportMatchingException is caught and
        /// shown; any other exception propagates after cleanup.
        /// </summary>
        private void Button_Lipid_Index_Click(object sender, RoutedEventArgs e)
        {
            double detectionLimit;
            // The single-argument double.TryParse uses the current culture, so the decimal
            // separator must match the user's locale.
            if (!double.TryParse(TextBox_update3.Text, out detectionLimit))
            {
                TextBox_update.Text = "Detection Limit value Error";
                return;
            }
            InvalidateLiveReport();

            var viewportState = CaptureLayoutForDocking();
            wiz4.GetLock();
            try
            {
                // Both the row count and the captured transition rows are built from the samples
                // sorted by name, so the two arguments describe the same ordering.
                CalculateReportSummaryCore(
                    wiz4.ActiveWorkbook,
                    listbox_quan.SelectedIndex,
                    listbox_quan2.SelectedIndex,
                    detectionLimit,
                    BuildReportRows(DataManager.Instance.Samples.OrderBy(sample => sample.Name).ToList()).Count,
                    default(CancellationToken),
                    CaptureTransitionReportRows(DataManager.Instance.Samples.OrderBy(sample => sample.Name).ToList()));
                // These are recorded only when the calculation completed without an exception, so
                // they describe the last successful summary.
                lastReportSummaryQuantIndex = listbox_quan.SelectedIndex;
                lastReportSummaryDetectionLimitText = TextBox_update3.Text;
            }
            catch (ReportMatchingException exception)
            {
                // The message is kept in LiveReportError as well as shown in the status box, so it
                // outlives the next status update.
                LiveReportError = exception.Message;
                TextBox_update.Text = LiveReportError;
            }
            finally
            {
                wiz4.ReleaseLock();
                RestoreViewportForDocking(viewportState);
            }
        }

        /// <summary>
        /// An async void click handler that opens the PCA precheck view. It returns at once while a
        /// previous open is still running (statisticsOpening) or after the live report was closed.
        /// The configuration is reloaded on every click, so the button's enabled state follows the
        /// current PcaEnabled setting. No PCA is computed here: the scatter window receives the raw
        /// input and a null result.
        /// </summary>
        private async void Button_PCA_Click(object sender, RoutedEventArgs e)
        {
            if (statisticsOpening || liveReportClosed)
            {
                return;
            }
            AppConfig.Load();
            Button_PCA.IsEnabled = AppConfig.GetPcaEnabled();
            if (!AppConfig.GetPcaEnabled())
            {
                TextBox_update.Text = "Statistics disabled in Config " + DateTime.Now;
                return;
            }

            PcaInput input = null;
            // The flag and the disabled button block re-entry across the await below; the finally
            // block resets both on every exit path.
            statisticsOpening = true;
            Button_PCA.IsEnabled = false;
            try
            {
                if (!IsLiveReportPaused)
                {
                    // The waiting message is shown only when live updates are not paused.
                    CopilotService.ShowMessage("stats_waiting", GetReportDialogOwner());
                }
                // The window may be closed while this await is pending, so liveReportClosed is
                // checked again afterwards. Returning here still runs the outer finally.
                if (!await EnsureLiveReportCurrentAsync()
                    || liveReportClosed) return;
                // lockAcquired makes sure ReleaseLock is called only when GetLock actually
                // returned, so a failing GetLock does not cause an unmatched release.
                bool lockAcquired = false;
                try
                {
                    wiz4.GetLock();
                    lockAcquired = true;
                    var summaryWorksheet = wiz4.ActiveWorkbook.Worksheets[DefaultWorksheetName];
                    string errorMessage;
                    // The lock covers only the worksheet read. The scatter window is created after
                    // the lock is released.
                    if (!TryBuildPcaInput(summaryWorksheet, out input, out errorMessage))
                    {
                        TextBox_update.Text = "Stats: " + errorMessage + " " + DateTime.Now;
                        return;
                    }
                }
                finally
                {
                    if (lockAcquired)
                    {
                        wiz4.ReleaseLock();
                    }
                }

                // A null result tells the scatter window that only the input is available, without
                // computed components.
                ShowPcaScatter(input, null);
                TextBox_update.Text = "Statistics precheck shown: " +
                                      input.RawSampleNames.Count.ToString(CultureInfo.InvariantCulture) +
                                      " samples, " + input.RawCompoundNames.Count.ToString(CultureInfo.InvariantCulture) +
                                      " compounds " + DateTime.Now;
            }
            catch (Exception exception)
            {
                TextBox_update.Text = "Stats error: " + exception.Message + " " + DateTime.Now;
            }
            finally
            {
                statisticsOpening = false;
                // The button comes back only if the window is still open and PCA is still enabled
                // in the reloaded configuration.
                Button_PCA.IsEnabled = !liveReportClosed && AppConfig.GetPcaEnabled();
            }
        }

        /// <summary>
        /// Reads the summary sheet into an unscaled PcaInput. Row 0, from SummaryFirstSampleColumn
        /// onward, holds the sample names. Each later row, until column 0 is blank, is one
        /// compound. A cell that TryReadPcaCellValue cannot read becomes NaN and is counted; for
        /// example, 3 samples by 4 compounds with one empty cell gives missingValueCount 1. Values
        /// stays null because the scaled matrix is built later from RawValuesByCompoundSample for
        /// the chosen compounds. Returns false with a message when there are fewer than two samples
        /// or fewer than two compounds.
        /// </summary>
        private bool TryBuildPcaInput(IWorksheet summaryWorksheet, out PcaInput input, out string errorMessage)
        {
            input = new PcaInput();
            errorMessage = "";

            var cells = summaryWorksheet.Cells;
            var allSampleNames = new List<string>();
            int column;
            // The loop stops at the first header cell whose text is exactly empty. A header of
            // only spaces still counts and is stored as an empty trimmed name.
            for (column = SummaryFirstSampleColumn; cells[0, column].Text != ""; column++)
            {
                allSampleNames.Add(cells[0, column].Text.Trim());
            }

            if (allSampleNames.Count < 2)
            {
                errorMessage = "run Report Summary first, and use at least two samples";
                return false;
            }

            var allRawFeatureNames = new List<string>();
            var allCompounds = new List<double[]>();
            int missingValueCount = 0;
            int row;
            // Row 0 is the header, so data starts at row 1. The first row with empty column-0 text
            // ends the compound list.
            for (row = 1; cells[row, 0].Text != ""; row++)
            {
                var compound = new double[allSampleNames.Count];
                for (int sampleIndex = 0; sampleIndex < allSampleNames.Count; sampleIndex++)
                {
                    double value;
                    if (TryReadPcaCellValue(cells[row, SummaryFirstSampleColumn + sampleIndex], out value))
                    {
                        compound[sampleIndex] = value;
                    }
                    else
                    {
                        compound[sampleIndex] = double.NaN;
                        missingValueCount++;
                    }
                }

                // The feature name combines column 0 and column 1, so two rows with the same name
                // but different descriptions stay distinct.
                allRawFeatureNames.Add(BuildPcaFeatureName(cells, row));
                allCompounds.Add(compound);
            }

            if (allRawFeatureNames.Count < 2)
            {
                errorMessage = "run Report Summary first, and use at least two compounds";
                return false;
            }

            // Score mode 1 swaps the roles: compounds become the plotted points and samples become
            // the variables. Any other value plots samples.
            bool scoreByCompound = AppConfig.GetPcaScoreMode() == 1;
            var rawSampleNames = allSampleNames;
            var rawCompoundNames = allRawFeatureNames;
            var scoreNames = scoreByCompound ? rawCompoundNames : rawSampleNames;
            var featureNames = scoreByCompound ? rawSampleNames : rawCompoundNames;
            var scoreLabel = scoreByCompound ? "Compound" : "Sample";
            var featureLabel = scoreByCompound ? "Sample" : "Compound";
            if (scoreNames.Count < 2)
            {
                errorMessage = "use at least two " + scoreLabel.ToLowerInvariant() + "s for PCA";
                return false;
            }

            int preprocessMode = AppConfig.GetPcaPreprocessMode();
            int missingValueMode = AppConfig.GetPcaMissingValueMode();

            input.SampleNames = scoreNames;
            input.FeatureNames = featureNames;
            input.Values = null;
            input.QuantMode = GetSelectedQuantMode();
            input.ScoreByCompound = scoreByCompound;
            // ScoreGroupNames follows the chosen score axis, while RawSampleGroupNames below is
            // always built for samples (false).
            input.ScoreGroupNames = BuildPcaScoreGroupNames(scoreNames, scoreByCompound);
            input.RawSampleNames = rawSampleNames;
            input.RawCompoundNames = rawCompoundNames;
            // The rows collected above become a [compound, sample] array, which is the layout
            // TryBuildSelectedPcaInputCore indexes.
            input.RawValuesByCompoundSample = BuildRawSummaryMatrix(allCompounds, rawCompoundNames.Count, rawSampleNames.Count);
            input.RawSampleGroupNames = BuildPcaScoreGroupNames(rawSampleNames, false);
            input.ScoreLabel = scoreLabel;
            input.FeatureLabel = featureLabel;
            input.ScoreTargetDescription = scoreByCompound ? "Compounds" : "Samples";
            input.PreprocessMode = preprocessMode;
            input.MissingValueMode = missingValueMode;
            input.PreprocessDescription = GetPcaPreprocessDescription(preprocessMode, featureLabel.ToLowerInvariant());
            input.MissingValueDescription = GetPcaMissingValueDescription(missingValueMode, featureLabel.ToLowerInvariant());
            input.MissingValueCount = missingValueCount;
            // Zero here because no variable has been scaled or dropped yet; the selected-input
            // builder recounts it.
            input.ExcludedZeroVarianceFeatures = 0;
            return true;
        }

        /// <summary>
        /// Runs PCA on the chosen compounds and converts the result into plot data. It never
        /// throws: every exception, and every validation failure, ends up in ErrorMessage with
        /// Success left false. At least two components are needed because the plot uses PC1 against
        /// PC2.
        /// </summary>
        private PcaExecutionResult RunSelectedPcaAnalysis(PcaInput source, IList<int> selectedCompoundIndices)
        {
            var result = new PcaExecutionResult();
            try
            {
                PcaInput input;
                string errorMessage;
                if (!TryBuildSelectedPcaInput(source, selectedCompoundIndices, out input, out errorMessage))
                {
                    result.ErrorMessage = errorMessage;
                    return result;
                }

                var pca = CalculatePca(input.Values, PcaMaxComponents);
                // CalculatePca drops components whose eigenvalue is within PcaVarianceTolerance,
                // so a rank-1 matrix (for example, every variable proportional to one other) fails
                // here.
                if (pca == null || pca.ComponentCount < 2)
                {
                    result.ErrorMessage = "PCA requires at least two valid components.";
                    return result;
                }

                int groupMode = AppConfig.GetPcaGroupMode();
                // Row i of pca.Scores matches SampleNames[i], because TryBuildSelectedPcaInputCore
                // builds the matrix rows in SampleNames order.
                for (int i = 0; i < input.SampleNames.Count; i++)
                {
                    string sample = input.SampleNames[i];
                    string group = GetPcaScoreGroupName(input, i, groupMode);
                    result.Scores.Add(new PcaScorePoint
                    {
                        SampleName = sample,
                        GroupName = group,
                        ColorHex = AppConfig.GetSampleGroupColorHex(group),
                        PC1 = pca.Scores[i, 0],
                        PC2 = pca.Scores[i, 1]
                    });
                }

                result.Pc1Variance = pca.ExplainedVariance[0];
                result.Pc2Variance = pca.ExplainedVariance[1];
                result.ScoreLabel = input.ScoreLabel;
                result.PreprocessDescription = input.PreprocessDescription;
                // When compounds are scored, samples are the variables, so the sample count comes
                // from RawSampleNames rather than from the score list.
                result.UsedSampleCount = input.ScoreByCompound ? input.RawSampleNames.Count : input.SampleNames.Count;
                result.UsedCompoundCount = input.RawCompoundNames.Count;
                // Success is set before the report is written, so a worksheet failure only adds a
                // warning and the plot can still be shown.
                result.Success = true;
                result.ReportWarning = WriteSelectedPcaReport(input, pca);
                return result;
            }
            catch (Exception exception)
            {
                result.ErrorMessage = exception.Message;
                return result;
            }
        }

        /// <summary>
        /// Writes the PCA result to a sheet named "PCA", creating the sheet if needed, and returns
        /// an empty string on success or a warning text on any failure. The early return for a
        /// missing workbook still passes through the finally block, so the lock is released.
        /// </summary>
        private string WriteSelectedPcaReport(PcaInput input, PcaResult result)
        {
            bool lockAcquired = false;
            string reportWarning = "";
            try
            {
                wiz4.GetLock();
                lockAcquired = true;

                var workbook = wiz4.ActiveWorkbook;
                if (workbook == null)
                {
                    reportWarning = "The PCA worksheet was not updated because the report workbook is not available.";
                    return reportWarning;
                }

                var worksheet = GetOrCreateWorksheet(workbook, "PCA");
                WritePcaResult(worksheet, input, result);
                // The sheet already holds the data at this point, so a failure to make it the
                // active sheet is ignored.
                try
                {
                    wiz4.ActiveWorksheet = worksheet;
                }
                catch
                {
                }
            }
            catch (Exception exception)
            {
                reportWarning = "The PCA plot is available, but the PCA worksheet could not be updated: "
                    + exception.Message;
            }
            finally
            {
                if (lockAcquired)
                {
                    try
                    {
                        wiz4.ReleaseLock();
                    }
                    catch (Exception exception)
                    {
                        // A failed release is reported only if no earlier warning exists, so the
                        // first problem is the one shown.
                        if (String.IsNullOrWhiteSpace(reportWarning))
                        {
                            reportWarning = "The PCA plot is available, but the report workbook lock could not be released: "
                                + exception.Message;
                        }
                    }
                }
            }
            return reportWarning;
        }

        /// <summary>
        /// Convenience overload: builds the sample groups (false) and compound groups (true) from
        /// the source's raw names and runs without cancellation. With a null source it passes empty
        /// lists and the core reports the error.
        /// </summary>
        private bool TryBuildSelectedPcaInput(
            PcaInput source, IList<int> selectedCompoundIndices,
            out PcaInput input, out string errorMessage)
        {
            return TryBuildSelectedPcaInputCore(
                source, selectedCompoundIndices,
                source == null ? new List<string>() : BuildPcaScoreGroupNames(source.RawSampleNames, false),
                source == null ? new List<string>() : BuildPcaScoreGroupNames(source.RawCompoundNames, true),
                CancellationToken.None, out input, out errorMessage);
        }

        /// <summary>
        /// Static core that builds the preprocessed score-by-variable matrix. It can be given
        /// precomputed group lists and a cancellation token, and it checks the token inside every
        /// loop. Selected indices outside the stored matrix are dropped, then duplicates are
        /// removed and the rest are sorted; for example, {5, 2, 2, -1, 99} with 10 compounds
        /// becomes [2, 5]. Each variable is scaled on its own. A variable with no spread is skipped
        /// and counted in ExcludedZeroVarianceFeatures, so FeatureNames can be shorter than the
        /// candidate variable list.
        /// </summary>
        private static bool TryBuildSelectedPcaInputCore(
            PcaInput source, IList<int> selectedCompoundIndices,
            IList<string> sampleGroups, IList<string> compoundGroups,
            CancellationToken cancellation,
            out PcaInput input, out string errorMessage)
        {
            cancellation.ThrowIfCancellationRequested();
            input = new PcaInput();
            errorMessage = "";
            if (source == null || source.RawValuesByCompoundSample == null)
            {
                errorMessage = "Summary data is not available.";
                return false;
            }

            // Uses the smaller of the name count and the matrix dimension, so a name list and
            // matrix that disagree in length cannot index past either one.
            int rawCompoundCount = Math.Min(source.RawCompoundNames.Count,
                source.RawValuesByCompoundSample.GetLength(0));
            int rawSampleCount = Math.Min(source.RawSampleNames.Count,
                source.RawValuesByCompoundSample.GetLength(1));
            var selectedIndices = (selectedCompoundIndices ?? new List<int>())
                .Where(index => index >= 0 && index < rawCompoundCount)
                .Distinct()
                .OrderBy(index => index)
                .ToList();
            if (selectedIndices.Count == 0)
            {
                errorMessage = "Select at least one compound.";
                return false;
            }

            bool scoreByCompound = source.ScoreByCompound;
            var selectedCompoundNames = selectedIndices
                .Select(index => source.RawCompoundNames[index])
                .ToList();
            var scoreNames = scoreByCompound
                ? selectedCompoundNames
                : source.RawSampleNames.Take(rawSampleCount).ToList();
            var featureNames = scoreByCompound
                ? source.RawSampleNames.Take(rawSampleCount).ToList()
                : selectedCompoundNames;
            // With samples as points this needs two samples; with compounds as points it needs two
            // selected compounds, whatever the other count is.
            if (scoreNames.Count < 2)
            {
                errorMessage = "Use at least two " + (scoreByCompound ? "compounds" : "samples")
                    + " for PCA.";
                return false;
            }

            bool logEnabled = IsPcaLogTransformEnabled(source.PreprocessMode);
            bool autoscaleEnabled = IsPcaAutoscaleEnabled(source.PreprocessMode);

            var features = new List<string>();
            var values = new List<double[]>();
            int missingValueCount = 0;
            int excludedZeroVarianceFeatures = 0;
            // One pass per variable (column), collecting that variable's value for every score
            // row.
            for (int featureIndex = 0; featureIndex < featureNames.Count; featureIndex++)
            {
                cancellation.ThrowIfCancellationRequested();
                var raw = new double[scoreNames.Count];
                var missing = new bool[scoreNames.Count];
                for (int scoreIndex = 0; scoreIndex < scoreNames.Count; scoreIndex++)
                {
                    // Maps (score, variable) back to (compound, sample). For example, with
                    // compounds scored, scoreIndex 1 and featureIndex 3 read compound
                    // selectedIndices[1] at sample 3.
                    int compoundIndex = scoreByCompound ? selectedIndices[scoreIndex] : selectedIndices[featureIndex];
                    int sampleIndex = scoreByCompound ? featureIndex : scoreIndex;
                    double value = source.RawValuesByCompoundSample[compoundIndex, sampleIndex];
                    // Infinity is flagged as missing here, together with NaN, so
                    // TryScalePcaVariable replaces it through the missing flag.
                    if (Double.IsNaN(value) || Double.IsInfinity(value))
                    {
                        missing[scoreIndex] = true;
                        missingValueCount++;
                    }
                    // The raw value is kept even when flagged; the replacement happens inside
                    // TryScalePcaVariable.
                    raw[scoreIndex] = value;
                }

                double[] scaled;
                if (!TryScalePcaVariable(raw, missing, source.MissingValueMode, logEnabled, autoscaleEnabled,
                    out scaled))
                {
                    excludedZeroVarianceFeatures++;
                    continue;
                }

                features.Add(featureNames[featureIndex]);
                values.Add(scaled);
            }
            if (values.Count == 0)
            {
                errorMessage = "No valid variable remains after preprocessing.";
                return false;
            }

            // Transposes the per-variable arrays into [score, variable] layout, which is the
            // row-per-point shape CalculatePca expects.
            var matrix = new double[scoreNames.Count, values.Count];
            for (int column = 0; column < values.Count; column++)
            {
                cancellation.ThrowIfCancellationRequested();
                for (int row = 0; row < scoreNames.Count; row++)
                {
                    matrix[row, column] = values[column][row];
                }
            }

            // Only the selected compounds' unscaled values are copied, so the stored raw matrix
            // matches RawCompoundNames below.
            var rawCompoundValues = new double[selectedIndices.Count, rawSampleCount];
            for (int compoundRow = 0; compoundRow < selectedIndices.Count; compoundRow++)
            {
                cancellation.ThrowIfCancellationRequested();
                for (int sampleIndex = 0; sampleIndex < rawSampleCount; sampleIndex++)
                {
                    rawCompoundValues[compoundRow, sampleIndex] =
                        source.RawValuesByCompoundSample[selectedIndices[compoundRow], sampleIndex];
                }
            }
            var rawSampleNames = source.RawSampleNames.Take(rawSampleCount).ToList();
            var rawSampleGroupNames = sampleGroups.Take(rawSampleCount).ToList();

            input.SampleNames = scoreNames;
            input.FeatureNames = features;
            input.Values = matrix;
            input.QuantMode = source.QuantMode;
            input.ScoreByCompound = scoreByCompound;
            // Compound groups are looked up by original compound index. "All" is used when the
            // group list is shorter than that index.
            input.ScoreGroupNames = scoreByCompound
                ? selectedIndices.Select(index => index < compoundGroups.Count ? compoundGroups[index] : "All")
                    .ToList()
                : rawSampleGroupNames.ToList();
            input.RawSampleNames = rawSampleNames;
            input.RawCompoundNames = selectedCompoundNames;
            input.RawValuesByCompoundSample = rawCompoundValues;
            input.RawSampleGroupNames = rawSampleGroupNames;
            input.ScoreLabel = scoreByCompound ? "Compound" : "Sample";
            input.FeatureLabel = scoreByCompound ? "Sample" : "Compound";
            input.ScoreTargetDescription = scoreByCompound ? "Compounds" : "Samples";
            input.PreprocessMode = source.PreprocessMode;
            input.MissingValueMode = source.MissingValueMode;
            input.PreprocessDescription = GetPcaPreprocessDescription(source.PreprocessMode, input.FeatureLabel.ToLowerInvariant());
            input.MissingValueDescription = GetPcaMissingValueDescription(source.MissingValueMode, input.FeatureLabel.ToLowerInvariant());
            input.MissingValueCount = missingValueCount;
            input.ExcludedZeroVarianceFeatures = excludedZeroVarianceFeatures;
            return true;
        }

        /// <summary>
        /// Preprocesses one variable across all score rows. Missing entries become the mean of the
        /// non-NaN values in mode 1, otherwise 0. Next comes optional log10(max(0, x) + 1), then
        /// centering on the mean, and optionally division by the sample standard deviation. For
        /// example, [2, NaN, 4] in mode 1 becomes [2, 3, 4], with mean 3 and sd sqrt(2/2) = 1,
        /// giving [-1, 0, 1]. Returns false for an empty array or when the sd is at most
        /// PcaVarianceTolerance, so a constant variable is excluded.
        /// </summary>
        private static bool TryScalePcaVariable(double[] values, bool[] missingValues, int missingValueMode,
            bool useLogTransform, bool useAutoscale, out double[] scaledValues)
        {
            scaledValues = null;
            if (values == null || values.Length == 0) return false;
            double missingReplacement = 0.0;
            if (missingValueMode == 1)
            {
                double sum = 0.0;
                int count = 0;
                for (int i = 0; i < values.Length; i++)
                {
                    if (Double.IsNaN(values[i])) continue;
                    sum += values[i];
                    count++;
                }
                // If every value is NaN, count is 0 and the replacement falls back to 0, which
                // then gives a constant variable and a false return.
                missingReplacement = count > 0 ? sum / count : 0.0;
            }

            var transformed = new double[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                double value = values[i];
                if ((missingValues != null && missingValues[i])
                    || Double.IsNaN(value))
                {
                    value = missingReplacement;
                }
                if (useLogTransform)
                {
                    // Negative values are clamped to 0 before the shift, so they map to log10(1) =
                    // 0; for example, 9 becomes 1 and 99 becomes 2.
                    value = Math.Log10(Math.Max(0.0, value) + 1.0);
                }
                transformed[i] = value;
            }

            double mean = transformed.Average();
            double variance = 0.0;
            for (int i = 0; i < transformed.Length; i++)
            {
                double delta = transformed[i] - mean;
                variance += delta * delta;
            }
            // Uses the n−1 sample denominator, bounded below by 1. A single value therefore gives
            // sd 0 and is rejected below.
            double standardDeviation = Math.Sqrt(variance / Math.Max(1, transformed.Length - 1));
            // The spread test runs whether or not autoscaling is on, so constant variables are
            // also dropped in center-only modes.
            if (standardDeviation <= PcaVarianceTolerance) return false;
            scaledValues = new double[transformed.Length];
            for (int i = 0; i < transformed.Length; i++)
            {
                double centered = transformed[i] - mean;
                scaledValues[i] = useAutoscale ? centered / standardDeviation : centered;
            }
            return true;
        }

        /// <summary>
        /// Copies jagged compound rows into a rectangular [compound, sample] array. Missing rows
        /// and short rows are padded with NaN, and negative counts give an empty dimension. For
        /// example, compoundCount 3 with only 2 rows leaves the third row all NaN.
        /// </summary>
        private static double[,] BuildRawSummaryMatrix(List<double[]> compoundRows, int compoundCount, int sampleCount)
        {
            var values = new double[Math.Max(0, compoundCount), Math.Max(0, sampleCount)];
            for (int compound = 0; compound < compoundCount; compound++)
            {
                double[] row = compoundRows != null && compound < compoundRows.Count
                    ? compoundRows[compound] : null;
                for (int sample = 0; sample < sampleCount; sample++)
                {
                    values[compound, sample] = row != null && sample < row.Length
                        ? row[sample] : double.NaN;
                }
            }
            return values;
        }

        /// <summary>
        /// Preprocess modes: 0 centers only, 1 centers and autoscales, 2 applies the log and
        /// centers, 3 applies the log, centers and autoscales. This returns true for modes 2 and 3.
        /// </summary>
        private static bool IsPcaLogTransformEnabled(int preprocessMode)
        {
            return preprocessMode == 2
                || preprocessMode == 3;
        }

        /// <summary>
        /// True for modes 1 and 3, the autoscaling modes in the same numbering.
        /// </summary>
        private static bool IsPcaAutoscaleEnabled(int preprocessMode)
        {
            return preprocessMode == 1
                || preprocessMode == 3;
        }

        /// <summary>
        /// Builds the label shown with the results. variableLabel falls back to "compound" when
        /// blank.
        /// </summary>
        private static string GetPcaPreprocessDescription(int preprocessMode, string variableLabel)
        {
            if (String.IsNullOrWhiteSpace(variableLabel)) variableLabel = "compound";
            switch (preprocessMode)
            {
                case 0:
                    return "Mean centered by " + variableLabel;
                case 1:
                    return "Mean centered and autoscaled (z-score) by " + variableLabel;
                case 2:
                    return "Log10(x + 1), then mean centered by " + variableLabel;
                case 3:
                    return "Log10(x + 1), then mean centered and autoscaled (z-score) by " + variableLabel;
                default:
                    return "Mean centered and autoscaled (z-score) by " + variableLabel;
            }
        }

        /// <summary>
        /// Mode 1 matches the mean replacement in TryScalePcaVariable, and every other mode matches
        /// its replacement by 0.
        /// </summary>
        private static string GetPcaMissingValueDescription(int missingValueMode, string variableLabel)
        {
            if (String.IsNullOrWhiteSpace(variableLabel)) variableLabel = "compound";
            if (missingValueMode == 1)
            {
                return "Replaced by " + variableLabel + " mean";
            }
            return "Treated as 0";
        }

        /// <summary>
        /// Builds a display name from column 0, with column 1 appended in brackets when it is not
        /// blank. A blank name becomes "Row n" with the 1-based sheet row; for example, row index 4
        /// holding spaces and description "X" gives "Row 5 [X]".
        /// </summary>
        private static string BuildPcaFeatureName(IRange cells, int row)
        {
            var name = cells[row, 0].Text == null ? "" : cells[row, 0].Text.Trim();
            var description = cells[row, 1].Text == null ? "" : cells[row, 1].Text.Trim();
            if (name == "") name = "Row " + (row + 1);
            if (description != "") return name + " [" + description + "]";
            return name;
        }

        private string GetSelectedQuantMode()
        {
            // Falls back to "Area" when nothing is selected or the item has no content.
            var item = listbox_quan.SelectedItem as ListBoxItem;
            if (item == null || item.Content == null) return "Area";
            return item.Content.ToString();
        }

        private static bool TryReadPcaCellValue(IRange cell, out double value)
        {
            return TryReadReportNumber(cell, out value);
        }

        /// <summary>
        /// Accepts only finite numbers. It tries the current culture first and the invariant
        /// culture second, so text in either format can be read; for example, "1.234,5" parses as
        /// 1234.5 under a culture that uses a comma for decimals. Because thousands separators are
        /// allowed, text such as "1,5" under the invariant culture reads as 15.
        /// </summary>
        private static bool TryParsePcaDouble(string text, out double value)
        {
            value = 0.0;
            if (String.IsNullOrWhiteSpace(text)) return false;
            var styles = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
                | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint
                | NumberStyles.AllowThousands | NumberStyles.AllowExponent;
            if (double.TryParse(text.Trim(), styles, CultureInfo.CurrentCulture, out value))
            {
                return !double.IsNaN(value) && !double.IsInfinity(value);
            }
            return double.TryParse(text.Trim(), styles, CultureInfo.InvariantCulture, out value)
                && !double.IsNaN(value) && !double.IsInfinity(value);
        }

        private static PcaResult CalculatePca(double[,] matrix, int maxComponents)
        {
            return CalculatePcaCore(matrix, maxComponents, CancellationToken.None);
        }

        /// <summary>
        /// Computes PCA on a matrix whose rows are points and whose columns are already-centered
        /// variables. When there are more rows than columns it uses the variable covariance.
        /// Otherwise it eigen-decomposes the smaller row-by-row matrix X·Xᵀ/(n−1); for example, 5
        /// samples by 200 variables gives a 5×5 problem instead of a 200×200 one. Eigenvalues at or
        /// below PcaVarianceTolerance are dropped, and the rest are sorted in descending order and
        /// capped at maxComponents.
        /// </summary>
        private static PcaResult CalculatePcaCore(
            double[,] matrix, int maxComponents, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            int sampleCount = matrix.GetLength(0);
            int featureCount = matrix.GetLength(1);
            // Sample (n−1) denominator, bounded below by 1 so a single row does not divide by
            // zero.
            double denominator = Math.Max(1, sampleCount - 1);
            if (sampleCount > featureCount)
            {
                return CalculatePcaFromVariableCovariance(matrix, maxComponents, sampleCount, featureCount, denominator,
                    cancellation);
            }
            var covariance = new double[sampleCount, sampleCount];

            for (int a = 0; a < sampleCount; a++)
            {
                cancellation.ThrowIfCancellationRequested();
                // Only the upper triangle is computed; each value is mirrored because the matrix
                // is symmetric.
                for (int b = a; b < sampleCount; b++)
                {
                    cancellation.ThrowIfCancellationRequested();
                    double dot = 0.0;
                    for (int feature = 0; feature < featureCount; feature++)
                    {
                        dot += matrix[a, feature] * matrix[b, feature];
                    }

                    double value = dot / denominator;
                    covariance[a, b] = value;
                    covariance[b, a] = value;
                }
            }

            double[] eigenValues;
            double[,] eigenVectors;
            JacobiEigenDecomposition(covariance, out eigenValues, out eigenVectors, cancellation);

            var order = new List<int>();
            for (int i = 0; i < eigenValues.Length; i++)
            {
                if (eigenValues[i] > PcaVarianceTolerance)
                {
                    order.Add(i);
                }
            }
            // Sorting the index list in descending eigenvalue order makes output 0 the component
            // with the largest variance.
            order.Sort((left, right) => eigenValues[right].CompareTo(eigenValues[left]));

            int componentCount = Math.Min(maxComponents, order.Count);
            var result = new PcaResult();
            result.EigenValues = new double[componentCount];
            result.ExplainedVariance = new double[componentCount];
            result.CumulativeVariance = new double[componentCount];
            result.Scores = new double[sampleCount, componentCount];
            result.Loadings = new double[featureCount, componentCount];

            // Every positive eigenvalue counts, including those below the tolerance, so the
            // explained ratios of the kept components can sum to less than 1.
            double totalVariance = 0.0;
            for (int i = 0; i < eigenValues.Length; i++)
            {
                if (eigenValues[i] > 0.0) totalVariance += eigenValues[i];
            }

            double cumulative = 0.0;
            for (int output = 0; output < componentCount; output++)
            {
                cancellation.ThrowIfCancellationRequested();
                int sourceComponent = order[output];
                double eigenValue = Math.Max(0.0, eigenValues[sourceComponent]);
                // Singular value σ = sqrt(λ·(n−1)); for example, λ = 2 with n = 5 gives sqrt(8) ≈
                // 2.83. The scores are σ times the unit eigenvector, which equals X projected onto
                // the loading.
                double singularValue = Math.Sqrt(eigenValue * denominator);
                result.EigenValues[output] = eigenValue;
                result.ExplainedVariance[output] = totalVariance > 0.0 ? eigenValue / totalVariance : 0.0;
                cumulative += result.ExplainedVariance[output];
                result.CumulativeVariance[output] = cumulative;

                for (int sample = 0; sample < sampleCount; sample++)
                {
                    result.Scores[sample, output] = singularValue * eigenVectors[sample, sourceComponent];
                }

                // The loadings Xᵀu/σ are computed only when σ is above the tolerance; otherwise
                // they stay 0 and the sign normalization leaves the component unflipped.
                if (singularValue > PcaVarianceTolerance)
                {
                    for (int feature = 0; feature < featureCount; feature++)
                    {
                        double loading = 0.0;
                        for (int sample = 0; sample < sampleCount; sample++)
                        {
                            loading += matrix[sample, feature] * eigenVectors[sample, sourceComponent];
                        }
                        result.Loadings[feature, output] = loading / singularValue;
                    }
                }

                NormalizePcaComponentSign(result, output);
            }

            return result;
        }

        /// <summary>
        /// Path used when there are more points than variables. Here the eigenvectors of the
        /// variable covariance are the loadings themselves, and each score is the dot product of a
        /// data row with a loading. Ordering, explained variance and sign handling follow the
        /// row-matrix path.
        /// </summary>
        private static PcaResult CalculatePcaFromVariableCovariance(
            double[,] matrix, int maxComponents, int sampleCount, int featureCount, double denominator,
            CancellationToken cancellation = default(CancellationToken))
        {
            var covariance = new double[featureCount, featureCount];
            for (int a = 0; a < featureCount; a++)
            {
                cancellation.ThrowIfCancellationRequested();
                for (int b = a; b < featureCount; b++)
                {
                    cancellation.ThrowIfCancellationRequested();
                    double dot = 0.0;
                    for (int sample = 0; sample < sampleCount; sample++)
                    {
                        dot += matrix[sample, a] * matrix[sample, b];
                    }
                    double value = dot / denominator;
                    covariance[a, b] = value;
                    covariance[b, a] = value;
                }
            }

            double[] eigenValues;
            double[,] eigenVectors;
            JacobiEigenDecomposition(covariance, out eigenValues, out eigenVectors, cancellation);

            var order = new List<int>();
            for (int i = 0; i < eigenValues.Length; i++)
            {
                if (eigenValues[i] > PcaVarianceTolerance) order.Add(i);
            }
            order.Sort((left, right) => eigenValues[right].CompareTo(eigenValues[left]));

            int componentCount = Math.Min(maxComponents, order.Count);
            var result = new PcaResult();
            result.EigenValues = new double[componentCount];
            result.ExplainedVariance = new double[componentCount];
            result.CumulativeVariance = new double[componentCount];
            result.Scores = new double[sampleCount, componentCount];
            result.Loadings = new double[featureCount, componentCount];

            double totalVariance = 0.0;
            for (int i = 0; i < eigenValues.Length; i++)
            {
                if (eigenValues[i] > 0.0) totalVariance += eigenValues[i];
            }

            double cumulative = 0.0;
            for (int output = 0; output < componentCount; output++)
            {
                cancellation.ThrowIfCancellationRequested();
                int sourceComponent = order[output];
                double eigenValue = Math.Max(0.0, eigenValues[sourceComponent]);
                result.EigenValues[output] = eigenValue;
                result.ExplainedVariance[output] = totalVariance > 0.0 ? eigenValue / totalVariance : 0.0;
                cumulative += result.ExplainedVariance[output];
                result.CumulativeVariance[output] = cumulative;

                for (int feature = 0; feature < featureCount; feature++)
                {
                    result.Loadings[feature, output] = eigenVectors[feature, sourceComponent];
                }

                for (int sample = 0; sample < sampleCount; sample++)
                {
                    double score = 0.0;
                    for (int feature = 0; feature < featureCount; feature++)
                    {
                        score += matrix[sample, feature] * result.Loadings[feature, output];
                    }
                    result.Scores[sample, output] = score;
                }

                NormalizePcaComponentSign(result, output);
            }
            return result;
        }

        /// <summary>
        /// Eigenvectors are defined only up to sign, so each component is flipped when its
        /// largest-magnitude loading is negative, making repeated runs point the same way. On ties
        /// the first feature reached wins, and an all-zero loading column leaves the component as
        /// it is. Scores and loadings are flipped together so that their product is unchanged.
        /// </summary>
        private static void NormalizePcaComponentSign(PcaResult result, int component)
        {
            int dominantFeature = -1;
            double maxLoading = 0.0;
            int featureCount = result.Loadings.GetLength(0);
            for (int feature = 0; feature < featureCount; feature++)
            {
                double value = Math.Abs(result.Loadings[feature, component]);
                if (value > maxLoading)
                {
                    maxLoading = value;
                    dominantFeature = feature;
                }
            }

            if (dominantFeature < 0 || result.Loadings[dominantFeature, component] >= 0.0) return;
            int samples = result.Scores.GetLength(0);
            for (int sample = 0; sample < samples; sample++) result.Scores[sample, component] *= -1.0;
            for (int feature = 0; feature < featureCount; feature++) result.Loadings[feature, component] *= -1.0;
        }

        /// <summary>
        /// Cyclic-free Jacobi method for a symmetric matrix. It works on a copy, so the source is
        /// not modified. Each step finds the largest off-diagonal entry and rotates it to zero, and
        /// the eigenVectors matrix, starting from the identity, accumulates the rotations so its
        /// columns are the eigenvectors. The eigenvalues are returned unsorted in diagonal order;
        /// the callers sort them.
        /// </summary>
        private static void JacobiEigenDecomposition(double[,] source, out double[] eigenValues,
            out double[,] eigenVectors, CancellationToken cancellation = default(CancellationToken))
        {
            int size = source.GetLength(0);
            var matrix = new double[size, size];
            eigenVectors = new double[size, size];
            for (int i = 0; i < size; i++)
            {
                eigenVectors[i, i] = 1.0;
                for (int j = 0; j < size; j++) matrix[i, j] = source[i, j];
            }

            // A 0×0 or 1×1 matrix is already diagonal, so it is returned without iterating.
            if (size <= 1)
            {
                eigenValues = new double[size];
                if (size == 1) eigenValues[0] = matrix[0, 0];
                return;
            }

            // An iteration cap of 100·n², for example 900 for a 3×3 matrix, bounds the work when
            // the 1e-10 threshold is not reached.
            int maxIterations = Math.Max(1, 100 * size * size);
            for (int iteration = 0; iteration < maxIterations; iteration++)
            {
                cancellation.ThrowIfCancellationRequested();
                int p = 0;
                int q = 1;
                // The search starts from (0, 1) and scans only the upper triangle, which is enough
                // because the matrix is kept symmetric.
                double maxValue = Math.Abs(matrix[p, q]);
                for (int i = 0; i < size; i++)
                {
                    cancellation.ThrowIfCancellationRequested();
                    for (int j = i + 1; j < size; j++)
                    {
                        double value = Math.Abs(matrix[i, j]);
                        if (value > maxValue)
                        {
                            maxValue = value;
                            p = i;
                            q = j;
                        }
                    }
                }
                if (maxValue < 1e-10) break;

                double app = matrix[p, p];
                double aqq = matrix[q, q];
                double apq = matrix[p, q];
                // This angle, ½·atan2(2·apq, aqq − app), makes the rotated (p, q) entry zero,
                // which is why it is set to 0 explicitly below instead of being recomputed.
                double angle = 0.5 * Math.Atan2(2.0 * apq, aqq - app);
                double c = Math.Cos(angle);
                double s = Math.Sin(angle);

                // Updates row and column i for every index other than p and q, writing both halves
                // to keep the matrix symmetric.
                for (int i = 0; i < size; i++)
                {
                    if (i == p || i == q) continue;
                    double aip = matrix[i, p];
                    double aiq = matrix[i, q];
                    matrix[i, p] = c * aip - s * aiq;
                    matrix[p, i] = matrix[i, p];
                    matrix[i, q] = s * aip + c * aiq;
                    matrix[q, i] = matrix[i, q];
                }

                // Uses app, aqq and apq saved before the loop above, because the new diagonal must
                // be computed from the values before the rotation.
                matrix[p, p] = c * c * app - 2.0 * s * c * apq + s * s * aqq;
                matrix[q, q] = s * s * app + 2.0 * s * c * apq + c * c * aqq;
                matrix[p, q] = 0.0;
                matrix[q, p] = 0.0;

                // Applies the same rotation to the eigenvector columns p and q, so the
                // eigenvectors track every rotation applied to the matrix.
                for (int i = 0; i < size; i++)
                {
                    double vPrev = eigenVectors[i, p];
                    double vNext = eigenVectors[i, q];
                    eigenVectors[i, p] = c * vPrev - s * vNext;
                    eigenVectors[i, q] = s * vPrev + c * vNext;
                }
            }

            eigenValues = new double[size];
            for (int i = 0; i < size; i++) eigenValues[i] = matrix[i, i];
        }

        /// <summary>
        /// Returns the first sheet whose name matches exactly (an ordinal comparison); otherwise it
        /// appends a new sheet and gives it that name.
        /// </summary>
        private static IWorksheet GetOrCreateWorksheet(IWorkbook workbook, string sheetName)
        {
            for (int i = 0; i < workbook.Worksheets.Count; i++)
            {
                var candidate = workbook.Worksheets[i];
                if (candidate.Name == sheetName) return candidate;
            }

            var worksheet = workbook.Worksheets.Add();
            worksheet.Name = sheetName;
            return worksheet;
        }

        /// <summary>
        /// Owner for dialogs: this window if visible, otherwise the application's main window if
        /// visible, otherwise null so the dialog opens without an owner.
        /// </summary>
        private Window GetReportDialogOwner()
        {
            if (IsVisible) return this;
            var main = Application.Current == null ? null : Application.Current.MainWindow;
            return main != null && main.IsVisible ? main : null;
        }

        /// <summary>
        /// Opens the scatter window without blocking and returns the display-failure flag from
        /// CreatePcaScatterWindow. A null input opens nothing and returns false.
        /// </summary>
        private bool ShowPcaScatter(PcaInput input, PcaResult result)
        {
            if (input == null) return false;
            bool hasDisplayFailure;
            var window = CreatePcaScatterWindow(input, result, out hasDisplayFailure);
            window.Owner = GetReportDialogOwner();
            window.Show();
            return hasDisplayFailure;
        }

    }
}
