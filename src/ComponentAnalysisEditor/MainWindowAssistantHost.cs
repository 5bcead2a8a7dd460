/*
 * Connects the assistant interfaces to the main window and the shared DataManager and UIManager
 * singletons. Reads return live samples and selections, while captured states are wrapped in
 * snapshots that later report whether the captured state still matches. Most calls forward to
 * MainWindow, and calls that start work go through WhenSettingsReady, which throws while Window1
 * is applying settings. SupportPickSequence runs a preferred pick on one batch and switches to an
 * automatic pick on another batch when the mode is "auto" or the preferred pick fails with
 * anything other than cancellation.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Web.Script.Serialization;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// Holds no data of its own besides the window; every answer comes from the window or the
    /// shared singletons at the moment of the call.
    /// </summary>
    internal sealed class MainWindowAssistantHost : IAssistantHost, IAssistantOperationStatus
    {
        /// <summary>
        /// Hides what kind of state was captured behind a callback, so callers can ask whether it
        /// is current without knowing its type.
        /// </summary>
        private sealed class StateSnapshot : IAssistantStateSnapshot
        {
            private readonly Func<bool> isCurrent;
            internal StateSnapshot(Func<bool> isCurrent) { this.isCurrent = isCurrent; }
            public bool IsCurrent() { return isCurrent(); }
        }

        private readonly MainWindow window;

        internal MainWindowAssistantHost(MainWindow window)
        {
            this.window = window ?? throw new ArgumentNullException(nameof(window));
        }

        /// <summary>
        /// Returns a read-only wrapper over the live sample list, so later changes made through
        /// DataManager show through it.
        /// </summary>
        public IReadOnlyList<Sample> CurrentSamples => DataManager.Instance.Samples.AsReadOnly();

        /// <summary>
        /// Names are reduced to the Comment base name, the same key used by the lipid summary
        /// grouping. A null selection gives an empty array, and duplicate names are kept.
        /// </summary>
        public string[] GetSelectedCompoundNames()
        {
            return (UIManager.Instance.CurrentSelectedCompounds ?? new List<CompoundData>())
                .Where(data => data?.Compound != null)
                .Select(TransitionSettings.CommentBaseName)
                .ToArray();
        }

        public string GetSourceIdentity(Sample sample)
        {
            // Returns an empty string when the sample view is not a WpfSampleView or yields null.
            return (UIManager.Instance.SampleView as WpfSampleView)?.GetSupportSourceIdentity(sample) ?? string.Empty;
        }

        public IAssistantStateSnapshot CaptureSummaryState()
        {
            // The state is captured now, but the lambda reads DataManager.Samples when checked, so
            // it compares against whatever samples are loaded at that later time.
            AssistantSummaryState state = AssistantSummaryState.Capture(DataManager.Instance.Samples);
            return new StateSnapshot(() => state.IsCurrent(DataManager.Instance.Samples));
        }

        public IAssistantStateSnapshot CaptureInteractionState(bool refresh = true)
        {
            SupportInteractionState state = SupportInteractionState.Capture(this.window);
            return new StateSnapshot(state.IsCurrent);
        }

        public string GetAnalysisFingerprint(IList<Sample> samples)
        {
            // Builds a new cache and history object on every call, rooted under the user's local
            // application data folder, and fingerprints using this host's source identities.
            SupportLocalCache cache = new SupportLocalCache(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MCAT", "OpenAI", "AssistantCache"));
            SupportAnalysisHistory history = new SupportAnalysisHistory(cache, GetSourceIdentity);
            return history.Fingerprint(samples);
        }

        public string LastSupportPickExplanation => this.window.LastSupportPickExplanation;
        public string GetSupportAdvice() { return this.window.GetSupportAdvice(); }
        public string GetSupportMemorySummary() { return this.window.GetSupportMemorySummary(); }
        public IDisposable SubscribeSupportGuidance(Action<string> sink) { return this.window.SubscribeSupportGuidance(sink); }
        public string SearchSupportGuidance(string query) { return this.window.SearchSupportGuidance(query); }
        /// <summary>
        /// Only calls that start work or open windows are guarded; plain reads such as
        /// ListSupportData run even while settings are being applied.
        /// </summary>
        public string ExecuteSupportGuidanceAction(string action) { return WhenSettingsReady(() => this.window.ExecuteSupportGuidanceAction(action)); }
        public string OpenSupportManual() { return WhenSettingsReady(() => this.window.OpenSupportManual()); }
        public Task<List<Sample>> ExecuteChatGptPlanAsync(AssistantPlan plan, string folder, IProgress<string> progress, CancellationToken token)
        {
            return WhenSettingsReady(() => this.window.ExecuteChatGptPlanAsync(plan, folder, progress, token));
        }
        public Task<string> ExecuteSupportOperationAsync(AssistantPlan plan, string registeredFolder, IProgress<string> progress, CancellationToken token)
        {
            // Job actions are tested first, then condition actions, and anything else becomes a
            // general operation; the routing runs inside the guard, so nothing is dispatched while
            // settings apply.
            return WhenSettingsReady(() =>
            {
                if (SupportCommandCatalog.IsJobAction(plan)) return this.window.ExecuteSupportJobAsync(plan, progress, token);
                if (SupportCommandCatalog.IsConditionAction(plan)) return this.window.ExecuteSupportConditionAsync(plan, progress, token);
                return this.window.ExecuteSupportOperationAsync(plan, registeredFolder, progress, token);
            });
        }
        public Task<string> GetSupportAutomationContextAsync(CancellationToken token)
        {
            // Cancellation is checked once before the synchronous work, and a completed task is
            // returned. The planning context arrives as JSON text and is parsed first so it nests
            // as an object next to feedback rather than as an escaped string.
            token.ThrowIfCancellationRequested();
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            object context = serializer.DeserializeObject(SupportOperationTracker.Shared.CapturePlanningContext());
            return Task.FromResult(serializer.Serialize(new { context, feedback = SupportOperationFeedback.Shared.CapturePlanningValue() }));
        }
        public Task<string> ExecuteSupportFileOperationAsync(AssistantPlan plan, CancellationToken token) { return WhenSettingsReady(() => this.window.ExecuteSupportFileOperationAsync(plan, token)); }
        public Task<string> ShowSupportCompoundDetailsAsync(string target, CancellationToken token) { return WhenSettingsReady(() => this.window.ShowSupportCompoundDetailsAsync(target, token)); }
        public string ListSupportData(string action) { return this.window.ListSupportData(action); }
        /// <summary>
        /// The heatmap and time-series calls run synchronously on the caller's thread;
        /// Task.FromResult only wraps their finished result.
        /// </summary>
        public Task<string> ShowSupportHeatmapAsync(string target, string value, CancellationToken token, IList<LipidClassRule>? classification = null) { return WhenSettingsReady(() => Task.FromResult(this.window.ShowSupportHeatmap(target, value, token, classification))); }
        public Task<string> ShowSupportTimeSeriesAsync(string target, string value, CancellationToken token, IList<LipidClassRule>? classification = null) { return WhenSettingsReady(() => Task.FromResult(this.window.ShowSupportTimeSeries(target, value, token, classification))); }
        public string ExportSupportLipidClassSheet(LipidSummaryResult result, string target) { return WhenSettingsReady(() => this.window.ExportSupportLipidClassSheet(result, target)); }
        public string ShowSupportLipidClassSheet(LipidSummaryResult result, Func<IList<LipidClassRule>, LipidSummaryResult> recalculate, Action<LipidSummaryResult>? applied = null, bool showClassification = false)
        { return WhenSettingsReady(() => this.window.ShowSupportLipidClassSheet(result, recalculate, applied, showClassification)); }
        public void AttachSupportHistoryLifetime(Window popup) { this.window.AttachSupportHistoryLifetime(popup); }

        /// <summary>
        /// The check happens when a method is called, not when a returned task later runs, so for
        /// asynchronous operations only their start is guarded.
        /// </summary>
        private static T WhenSettingsReady<T>(Func<T> operation)
        {
            if (Window1.IsApplyingSettings) throw new InvalidOperationException("Wait for settings to finish applying before starting another operation.");
            return operation();
        }
    }

    /// <summary>
    /// Batch is the batch that was actually processed, and Updated is the count returned by the
    /// pick that ran.
    /// </summary>
    internal sealed class SupportPickExecution
    {
        internal AnalysisBatchSnapshot Batch { get; set; }
        internal int Updated { get; set; }
        internal bool UsedAutoPick { get; set; }
    }

    internal static class SupportPickSequence
    {
        /// <summary>
        /// The preferred and automatic delegates receive different batches, so whatever the
        /// preferred pick changed in the primary batch is not carried into the fallback result.
        /// </summary>
        internal static async Task<SupportPickExecution> RunAsync(string mode, AnalysisBatchSnapshot primary, AnalysisBatchSnapshot fallback,
            Func<List<CompoundData>, CancellationToken, int> preferred, Func<List<CompoundData>, CancellationToken, int> automatic,
            IProgress<string> progress, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // The mode must equal "auto" exactly (case-sensitive); any other value tries the
            // preferred pick first.
            bool useAuto = mode == "auto";
            if (!useAuto)
            {
                try
                {
                    // The pick runs on a thread-pool thread, and cancellation is checked again
                    // after it returns so a late cancel still throws.
                    int updated = await Task.Run(() => preferred(primary.Targets, token), token);
                    token.ThrowIfCancellationRequested();
                    return new SupportPickExecution { Batch = primary, Updated = updated };
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // A cancel requested during a failure takes precedence over the fallback;
                    // otherwise the reason is reported and the automatic pick runs.
                    token.ThrowIfCancellationRequested();
                    progress?.Report("AI/MetaPick could not finish. Applying AutoPick to the original data. Reason: " + ex.Message);
                    useAuto = true;
                }
            }
            // Reached both for mode "auto" and after a failed preferred pick, so UsedAutoPick is
            // true on every result produced here.
            int fallbackUpdated = await Task.Run(() => automatic(fallback.Targets, token), token);
            token.ThrowIfCancellationRequested();
            return new SupportPickExecution { Batch = fallback, Updated = fallbackUpdated, UsedAutoPick = useAuto };
        }
    }
}
