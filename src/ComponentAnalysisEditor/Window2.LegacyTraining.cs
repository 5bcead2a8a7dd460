/*
 * Runs one support-training job on a thread-pool task and then settles its outcome.
 * RunSupportTrainingAsync copies the captured settings into an AiTrainingArgs bundle and awaits
 * RunAiTraining through Task.Run. It then maps the result's exit code: 130 means cancelled, any
 * other non-zero code means failed, and zero is checked by SupportTrainingCompletionPolicy.
 * Whatever happens, the finally block deletes the input file, detaches the session, clears the
 * shared trainingSession field if it still holds this session, and updates the taskbar, the
 * training window and the start and open buttons. It also reports to the session's job through
 * exactly one of Fail, Cancel or Complete.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Window = System.Windows.Window;

namespace ComponentAnalysisEditor
{
    public partial class Window2 : Window
    {
        private enum AiOutputKind
        {
            LegacyAuto,
            Logits,
            Probabilities
        }

        private enum IsCheckedBulkScope
        {
            All,
            Rows,
            Columns
        }

        /// <summary>
        /// Holds one run's parameters, filled from CapturedSupportTrainingSettings in
        /// RunSupportTrainingAsync. ResumeModelZip is null when the caller passed a blank resume
        /// value.
        /// </summary>
        private sealed class AiTrainingArgs
        {
            internal string InputPath, ModelDir, ResumeModelZip, Mode, Backend, DataSplitMode, ValidationSetName;
            internal int Epochs, Batch, Dim, Layers, Heads, Ffn, Seed, EarlyStoppingPatience;
            internal double Lr, Dropout, ValidationRatio;
            internal bool NoEpoch, EarlyStoppingRequested;
            internal CapturedSupportTrainingSettings Settings;
            internal AiTrainingSession Session;
        }

        // The trainer takes the settings captured for this run; PAUSE/RESUME/CANCEL reach it through the run's session.
        private static AiTrainingProcessResult RunAiTraining(AiTrainingArgs args, CancellationToken token, IProgress<string> progress)
        {
            // Only the paths, the resume value, the settings and the session are forwarded. A null
            // ResumeModelZip becomes "auto", so a blank resume such as "  " ends up as "auto"
            // here.
            return RunAiTrainingProcessControlled(args.InputPath, args.ModelDir, progress, args.ResumeModelZip ?? "auto",
                args.Settings, args.Session);
        }

        private async Task RunSupportTrainingAsync(IProgress<string> externalProgress, string inputPath, string modelDir, string resume, CapturedSupportTrainingSettings settings, AiTrainingSession session, string[] names, int compoundCount, int recordCount)
        {
            string completionMessage = null;
            Exception trainingError = null;
            bool cancelled = false;
            var job = session.Job;
            // Taken before the worker starts and handed to the completion check as the run's start
            // time.
            DateTime startedUtc = DateTime.UtcNow;
            try
            {
                try
                {
                    // AI解析はGUIスレッドから完全に分離し、WPFのレイアウト/配色/UI更新処理へ干渉させない
                    AiTrainingArgs args = new AiTrainingArgs
                    {
                        InputPath = inputPath,
                        ModelDir = modelDir,
                        ResumeModelZip = string.IsNullOrWhiteSpace(resume) ? null : resume,
                        Mode = settings.ModeInput,
                        Epochs = settings.EpochInput,
                        Batch = settings.BatchInput,
                        Lr = settings.LearningRate,
                        Dim = settings.Dimension,
                        Layers = settings.Layers,
                        Heads = settings.Heads,
                        Ffn = settings.FeedForward,
                        Dropout = settings.Dropout,
                        Backend = settings.BackendMode,
                        Seed = settings.Seed,
                        NoEpoch = settings.DisableEpochSnapshots,
                        DataSplitMode = settings.DataSplitMode,
                        ValidationSetName = settings.ValidationSetName,
                        ValidationRatio = settings.ValidationRatio,
                        EarlyStoppingRequested = settings.UseEarlyStopping,
                        EarlyStoppingPatience = settings.EarlyStoppingPatience,
                        Settings = settings,
                        Session = session
                    };
                    CancellationToken token = session.CancellationToken;
                    // Progress<T> captures the SynchronizationContext current at construction, so
                    // worker reports are posted back to the caller's context before being
                    // forwarded to externalProgress.
                    IProgress<string> workerProgress = new Progress<string>(status => externalProgress?.Report(status));
                    // The await resumes on the caller's captured context, so SetAiStatus and the
                    // finally block run there rather than on the worker.
                    var trainingResult = await Task.Run(() => RunAiTraining(args, token, workerProgress));
                    // Exit code 130 is handled as a cancellation, not an error. A SavedCount of -1
                    // is shown as 0 because of Math.Max.
                    if (trainingResult.ExitCode == 130)
                    {
                        cancelled = true;
                        completionMessage = "Training cancelled. Previously saved models and completed compounds were retained. Saved in this run: "
                            + Math.Max(0, trainingResult.SavedCount) + ". Log: " + trainingResult.LogPath;
                    }
                    else
                    {
                        // Any other non-zero code throws into the catch below, so it ends as a
                        // failure. The log path and detail are appended only when they are
                        // non-blank.
                        if (trainingResult.ExitCode != 0)
                        {
                            throw new InvalidOperationException(
                                "AI training failed. Exit code: " + trainingResult.ExitCode
                                + (string.IsNullOrWhiteSpace(trainingResult.LogPath) ? "" : "\nLog: " + trainingResult.LogPath)
                                + (string.IsNullOrWhiteSpace(trainingResult.Detail) ? "" : "\n" + trainingResult.Detail));
                        }
                        // A zero exit is reported as success only through Verify's message. If
                        // Verify throws, the run is recorded as failed by the same catch.
                        completionMessage = SupportTrainingCompletionPolicy.Verify(modelDir, names, trainingResult.SavedCount, trainingResult.RejectedCount, trainingResult.SkippedCount, compoundCount, recordCount, resume, startedUtc);
                    }
                    SetAiStatus(completionMessage);
                }
                catch (Exception ex)
                {
                    // The error is kept, not rethrown, so the task completes normally and the
                    // failure reaches the job through job.Fail in the finally block.
                    trainingError = ex;
                    SetAiStatus("AI training error: " + ex.Message);
                }
            }
            finally
            {
                SafeDeleteFile(inputPath);
                session.Detach();
                // Clears the shared field only when it still refers to this session, so a session
                // assigned to it later is left in place.
                if (ReferenceEquals(trainingSession, session))
                {
                    trainingSession = null;
                }
                try
                {
                    ClearTaskbarProgress();
                }
                catch (Exception ex)
                {
                    // A taskbar failure marks the run as failed only when no earlier error exists,
                    // so the first error's message is the one reported.
                    if (trainingError == null)
                    {
                        trainingError = new InvalidOperationException("Training finished but the UI refresh could not be confirmed. " + ex.Message);
                    }
                }
                // The outcome follows the precedence error, then cancelled, then completed.
                string outcome = trainingError != null ? "failed" : cancelled ? "cancelled" : "completed";
                string finishMessage = trainingError != null ? trainingError.Message : completionMessage;
                try
                {
                    trainingWindow?.FinishSession(outcome, finishMessage, session.LogPath);
                }
                catch (Exception ex)
                {
                    // A training-window failure is only traced by exception type, so the job
                    // reporting below still runs.
                    Trace.WriteLine("MCAT training window: " + ex.GetType().Name);
                }
                // The start button is enabled only when AppConfig.GetAiTrainMode() returns 1.
                trainingWindow?.SetStartAvailability(AppConfig.GetAiTrainMode() == 1);
                if (trainingError != null)
                {
                    job.Fail(trainingError.Message);
                }
                else if (cancelled)
                {
                    job.Cancel(completionMessage);
                }
                else
                {
                    job.Complete(completionMessage);
                }
                RefreshOpenAiButtonAvailability();
            }
        }
    }
}
