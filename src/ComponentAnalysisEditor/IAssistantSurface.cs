/*
 * Declares the surface the assistant works on: cancellable capture and plan execution, with an
 * event for failures.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ComponentAnalysisEditor
{
    internal interface IAssistantSurface
    {
        event System.Action<string> OperationFailed;
        Task<string> CaptureAsync(CancellationToken token, string filter = null);
        Task<string> ExecuteAsync(AssistantPlan plan, CancellationToken token);
    }
}
