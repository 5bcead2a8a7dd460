/*
 * Declares what an assistant can ask of its host: current samples and selected compound names,
 * state snapshots, support guidance and memory text, and asynchronous plan, file and chart
 * operations that report progress and accept a CancellationToken. A second interface offers only
 * an asynchronous automation-context query.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ComponentAnalysisEditor
{
    internal interface IAssistantHost
    {
        IReadOnlyList<Sample> CurrentSamples { get; }
        string[] GetSelectedCompoundNames();
        string GetSourceIdentity(Sample sample);
        string GetAnalysisFingerprint(IList<Sample> samples);
        IAssistantStateSnapshot CaptureSummaryState();
        /// <summary>
        /// When callers omit refresh, it is passed as true.
        /// </summary>
        IAssistantStateSnapshot CaptureInteractionState(bool refresh = true);
        string LastSupportPickExplanation { get; }
        string GetSupportAdvice();
        string GetSupportMemorySummary();
        /// <summary>
        /// The sink receives guidance strings, and the caller keeps the returned IDisposable for
        /// the subscription.
        /// </summary>
        IDisposable SubscribeSupportGuidance(Action<string> sink);
        string SearchSupportGuidance(string query);
        string ExecuteSupportGuidanceAction(string action);
        string OpenSupportManual();
        Task<List<Sample>> ExecuteChatGptPlanAsync(AssistantPlan plan, string folder, IProgress<string> progress, CancellationToken token);
        Task<string> ExecuteSupportOperationAsync(AssistantPlan plan, string registeredFolder, IProgress<string> progress, CancellationToken token);
        Task<string> ExecuteSupportFileOperationAsync(AssistantPlan plan, CancellationToken token);
        Task<string> ShowSupportCompoundDetailsAsync(string target, CancellationToken token);
        string ListSupportData(string action);
        /// <summary>
        /// In both chart methods classification is optional and defaults to null.
        /// </summary>
        Task<string> ShowSupportHeatmapAsync(string target, string value, CancellationToken token, IList<LipidClassRule> classification = null);
        Task<string> ShowSupportTimeSeriesAsync(string target, string value, CancellationToken token, IList<LipidClassRule> classification = null);
        string ExportSupportLipidClassSheet(LipidSummaryResult result, string target);
        /// <summary>
        /// The recalculate callback maps a rule list to a new result; applied defaults to null and
        /// showClassification to false.
        /// </summary>
        string ShowSupportLipidClassSheet(LipidSummaryResult result, Func<IList<LipidClassRule>, LipidSummaryResult> recalculate, Action<LipidSummaryResult> applied = null, bool showClassification = false);
        void AttachSupportHistoryLifetime(Window popup);
    }

    /// <summary>
    /// This is separate from IAssistantHost, so a class may implement either interface alone.
    /// </summary>
    internal interface IAssistantOperationStatus
    {
        Task<string> GetSupportAutomationContextAsync(CancellationToken token);
    }
}
