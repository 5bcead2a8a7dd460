/*
 * Runs the pipe-driven session that lets a separately launched assistant process read and drive
 * the main window. The constructor starts an `AutomationPipeServer` under a fresh pipe name,
 * launches the companion executable with that name, and ties the session's end to the window
 * closing or the companion exiting. Each incoming request goes through `DispatchAsync` onto the
 * window's dispatcher. There `ExecuteAsync` routes it by method name to the host adapter or to one
 * of three UI surface bridges. Requests that read or change data must carry a state token from an
 * earlier capture; the token is checked against a bounded set of snapshots, and a new token is
 * returned whenever an action changes the data context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace ComponentAnalysisEditor
{
    internal sealed class AutomationHostSession : IDisposable
    {
#pragma warning disable CA2213 // The window owns the long-lived overlay; this session only rebinds it to automation.
        private readonly MainWindow window;
#pragma warning restore CA2213
        private readonly MainWindowAssistantHost host;
#pragma warning disable CA2213 // Disposed explicitly by AutomationHostSession.
        private readonly MCAT.Automation.AutomationPipeServer server;
#pragma warning restore CA2213
#pragma warning disable CA2213 // Lifetime objects are event-only surface bridges.
        /// <summary>
        /// The managed, table and native surface bridges are built once in the constructor and
        /// reused by every surface request until `Dispose`.
        /// </summary>
        private readonly VoiceUiController managed;
        private readonly VoiceTableController tables;
        private readonly NativeVoiceUi native;
#pragma warning restore CA2213
        private readonly IDisposable guidance;
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Interaction snapshots keyed by token. `stateOrder` records insertion order so the oldest
        /// token can be evicted once more than 24 are held.
        /// </summary>
        private readonly Dictionary<string, IAssistantStateSnapshot> states =
            new Dictionary<string, IAssistantStateSnapshot>();
        private readonly Queue<string> stateOrder = new Queue<string>();
        private string lastGuidance = "";
        /// <summary>
        /// The last failure reported by the managed bridge's `OperationFailed` event. It stays set
        /// until `CheckSurfaceFailure` reports it and clears it.
        /// </summary>
        private string surfaceFailure;
        /// <summary>
        /// Only one summary snapshot is held at a time; each `CaptureSummary` call replaces it and
        /// its token, so an older summary token stops matching.
        /// </summary>
        private string summaryStateId;
        private IAssistantStateSnapshot summaryState;
        private bool disposed;
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr handle);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr handle, int command);
        /// <summary>
        /// Set only after `Process.Start` succeeds, and nulled by `Dispose`; `IsRunning` depends on
        /// it.
        /// </summary>
        private Process companion;

        internal AutomationHostSession(MainWindow window)
        {
            this.window = window ?? throw new ArgumentNullException(nameof(window));
            host = new MainWindowAssistantHost(window);
            // These bridges stay alive across commands; their lifetime is the
            // pipe session (see lifetime contract in VoiceUiController.cs /
            // VoiceTableController.cs / NativeVoiceUi.cs).
#pragma warning disable CA2000
            managed = new VoiceUiController(null);
            tables = new VoiceTableController(null);
#pragma warning restore CA2000
            native = new NativeVoiceUi(window, hosted: false);
            managed.OperationFailed += message => surfaceFailure = message;
            guidance = host.SubscribeSupportGuidance(message => lastGuidance = message);
            // A new GUID per session gives each window's companion its own pipe name, and the
            // companion receives it through the `--pipe` argument.
            string pipeName = "MCAT-Autopilot-" + Guid.NewGuid().ToString("N");
            server = new MCAT.Automation.AutomationPipeServer(pipeName, DispatchAsync);
            string viewer = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "MCAT.Assistant.exe");
            // When the executable is missing, the server has not been started yet. The objects
            // created so far are disposed by hand because `Dispose` has not been wired up at this
            // point.
            if (!File.Exists(viewer))
            {
                guidance.Dispose();
                lifetime.Dispose();
                server.Dispose();
                throw new FileNotFoundException(
                    "The AI support application was not found. Place MCAT.Assistant.exe in the same folder as MCAT.",
                    viewer);
            }
            try
            {
                server.Start();
                companion = Process.Start(new ProcessStartInfo(viewer, "--pipe " + pipeName)
                {
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                    UseShellExecute = false
                });
                // The handler is attached before `EnableRaisingEvents` is set, so an exit that
                // happens right after raising is enabled still reaches `CompanionExited`.
                companion.Exited += CompanionExited;
                companion.EnableRaisingEvents = true;
                window.Closed += HostClosed;
            }
            catch
            {
                // Any failure while starting the server, the process or the window hook tears down
                // everything built so far, and then the original exception is rethrown to the
                // caller.
                Dispose();
                throw;
            }
        }

        internal bool IsRunning
        {
            // True only while the session is undisposed and the companion process has been started
            // and has not exited.
            get { return !disposed && companion != null && !companion.HasExited; }
        }

        internal void Activate()
        {
            if (!IsRunning) return;
            // `Refresh` discards cached process data so `MainWindowHandle` is read fresh. A zero
            // handle, such as a window that is not created yet, is skipped silently.
            companion.Refresh();
            IntPtr handle = companion.MainWindowHandle;
            if (handle != IntPtr.Zero)
            {
                ShowWindow(handle, 9);
                SetForegroundWindow(handle);
            }
        }

        /// <summary>
        /// Called by the pipe server for each request, on whatever thread the server uses. It
        /// returns the response that is sent back over the pipe.
        /// </summary>
        private async Task<MCAT.Automation.AutomationResponse> DispatchAsync(
            MCAT.Automation.AutomationRequest request,
            IProgress<string> progress,
            CancellationToken token)
        {
            // The linked token cancels when either the pipe request is cancelled or `Dispose`
            // cancels `lifetime`, so in-flight work stops in both cases.
            using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(
                token, lifetime.Token))
            {
                CancellationToken walkToken = linked.Token;
                walkToken.ThrowIfCancellationRequested();
                try
                {
                    // `ExecuteAsync` must run on the UI thread because it touches window state.
                    // `InvokeAsync` yields a `Task<Task<AutomationResponse>>`, and `Unwrap` waits
                    // for the inner asynchronous work as well.
                    return await window.Dispatcher.InvokeAsync(
                        () => ExecuteAsync(request, progress, linked.Token),
                        DispatcherPriority.Normal,
                        linked.Token).Task.Unwrap().ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation propagates to the pipe server unchanged instead of becoming an
                    // error response. Exceptions outside the filtered types below also propagate.
                    throw;
                }
                catch (Exception ex) when (ex is InvalidOperationException ||
                                           ex is System.IO.IOException ||
                                           ex is ArgumentException)
                {
                    // Semantic failures carry a normal user-facing message and
                    // are confined to the single operation that produced them.
                    return new MCAT.Automation.AutomationResponse
                    {
                        Id = request.Id,
                        Status = "Error",
                        Message = ex.Message
                    };
                }
            }
        }

        /// <summary>
        /// A new serializer is built for each call. It allows up to 32 × 1024 × 1024 = 33,554,432
        /// characters of JSON and nesting 128 levels deep.
        /// </summary>
        private static System.Web.Script.Serialization.JavaScriptSerializer Json()
        {
            return new System.Web.Script.Serialization.JavaScriptSerializer
            {
                MaxJsonLength = 32 * 1024 * 1024, RecursionLimit = 128
            };
        }

        private static string Encode(object value) { return Json().Serialize(value); }
        private static T Decode<T>(string text)
        {
            // A null payload is parsed as the JSON literal null, so a reference type decodes to
            // null rather than throwing.
            return Json().Deserialize<T>(text ?? "null");
        }

        /// <summary>
        /// Registers a snapshot under a new token. When the count exceeds 24, the oldest tokens are
        /// dropped: the 25th capture, for example, removes the 1st.
        /// </summary>
        private string Capture(IAssistantStateSnapshot state)
        {
            string token = Guid.NewGuid().ToString("N");
            states.Add(token, state);
            stateOrder.Enqueue(token);
            while (stateOrder.Count > 24) states.Remove(stateOrder.Dequeue());
            return token;
        }

        /// <summary>
        /// The summary token is checked first. Otherwise the token must be non-empty, still held in
        /// the bounded store, and its snapshot must report itself current.
        /// </summary>
        private bool IsCurrent(string id)
        {
            if (id != null && id == summaryStateId)
                return summaryState != null && summaryState.IsCurrent();
            IAssistantStateSnapshot state;
            return !string.IsNullOrEmpty(id) && states.TryGetValue(id, out state) &&
                state.IsCurrent();
        }

        /// <summary>
        /// Overwrites the previous summary snapshot and returns the token that now identifies it.
        /// </summary>
        private string CaptureSummary()
        {
            summaryState = host.CaptureSummaryState();
            summaryStateId = Guid.NewGuid().ToString("N");
            return summaryStateId;
        }

        /// <summary>
        /// Guards requests whose targets came from an earlier capture. A stale, evicted, null or
        /// unknown token raises `InvalidOperationException`, which `DispatchAsync` turns into an
        /// Error response.
        /// </summary>
        private void RequireCurrent(MCAT.Automation.AutomationRequest request)
        {
            if (!IsCurrent(request.ExpectedStateToken))
                throw new InvalidOperationException(
                    "The MCAT data, selection, settings, or control connection changed. Check the current targets and try again.");
        }

        /// <summary>
        /// Reads and clears the latched failure, so each failure is reported once and later
        /// requests start clean.
        /// </summary>
        private void CheckSurfaceFailure()
        {
            if (surfaceFailure != null)
            {
                string failure = surfaceFailure;
                surfaceFailure = null;
                throw new InvalidOperationException("Could not complete the UI action: " + failure);
            }
        }

        /// <summary>
        /// Runs on the dispatcher thread. Each case fills `payload`, and `changed` decides whether
        /// a new interaction token comes back to the caller.
        /// </summary>
        private async Task<MCAT.Automation.AutomationResponse> ExecuteAsync(
            MCAT.Automation.AutomationRequest request,
            IProgress<string> progress,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // A request that was queued on the dispatcher before `Dispose` ran still finds
            // `disposed` set here and is cancelled.
            if (disposed) throw new OperationCanceledException();
            string message = "", payload;
            bool changed = false;
            switch (request.Method)
            {
                case "ping":
                    payload = Encode(new
                    {
                        ManualPath = AppConfig.GetCopilotManualPath()
                    });
                    break;
                case "current_samples":
                    payload = Encode(host.CurrentSamples.Select(sample => sample.Name).ToArray());
                    break;
                case "selected_compounds":
                    RequireCurrent(request);
                    payload = Encode(host.GetSelectedCompoundNames());
                    break;
                case "capture_summary":
                    payload = CaptureSummary();
                    break;
                case "capture_interaction":
                    payload = Capture(host.CaptureInteractionState(true));
                    break;
                case "check_state":
                    // `check_state` expects the token in `Payload`, not in `ExpectedStateToken`,
                    // and answers with the literal strings "true" or "false".
                    payload = IsCurrent(request.Payload) ? "true" : "false";
                    break;
                case "guidance":
                    CheckSurfaceFailure();
                    payload = lastGuidance;
                    break;
                case "advice":
                    payload = host.GetSupportAdvice();
                    break;
                case "memory":
                    payload = host.GetSupportMemorySummary();
                    break;
                case "search_guidance":
                    payload = host.SearchSupportGuidance(request.Target);
                    break;
                case "manual":
                    payload = host.OpenSupportManual();
                    break;
                case "guidance_action":
                    payload = host.ExecuteSupportGuidanceAction(request.Action);
                    break;
                case "operation_context":
                    payload = await host.GetSupportAutomationContextAsync(token);
                    break;
                case "capture_surface":
                    CheckSurfaceFailure();
                    // The three bridge descriptions are joined with newlines in a fixed order:
                    // managed, then table, then native.
                    string managedSurface = managed.CaptureDescription(request.Target);
                    string tableSurface = tables.CaptureDescription();
                    string nativeSurface = await native.CaptureDescriptionAsync(token);
                    payload = managedSurface + "\n" + tableSurface + "\n" + nativeSurface;
                    break;
                case "execute_surface":
                    RequireCurrent(request);
                    CheckSurfaceFailure();
                    var surfacePlan = ReadPlan(request);
                    if (!SupportCommandCatalog.IsSurfaceAction(surfacePlan))
                        throw new InvalidOperationException("This UI action is not supported.");
                    // The tracker mark is taken before the action runs, so the later wait only
                    // covers UI jobs started by this action.
                    long jobMark = SupportOperationTracker.Shared.Mark();
                    if (surfacePlan.Action == "ui_list")
                    {
                        // `ui_list` only describes the surfaces and changes nothing, which is why
                        // `changed` ends up false for it.
                        string managedList = managed.CaptureDescription(surfacePlan.Target);
                        string tableList = tables.CaptureDescription();
                        string nativeList = await native.CaptureDescriptionAsync(token);
                        payload = managedList + "\n" + tableList + "\n" + nativeList;
                    }
                    else if (SupportCommandCatalog.TableActions.Contains(surfacePlan.Action))
                        payload = await tables.ExecuteAsync(surfacePlan.Action,
                            surfacePlan.Target, surfacePlan.Value, token);
                    else if (SupportCommandCatalog.NativeActions.Contains(surfacePlan.Action))
                        payload = await native.ExecuteAsync(surfacePlan.Action,
                            surfacePlan.Target, surfacePlan.Value, token);
                    else
                        payload = await managed.ExecuteAsync(surfacePlan.Action,
                            surfacePlan.Target, surfacePlan.Value, token);
                    // An empty call at `ApplicationIdle` priority returns only after the
                    // dispatcher has processed the higher-priority work queued by the action.
                    await window.Dispatcher.InvokeAsync(() => { },
                        DispatcherPriority.ApplicationIdle, token);
                    // Waits for tracked UI jobs started since `jobMark`, reporting progress. Any
                    // non-empty status is appended to the action's output.
                    string jobStatus = await window.WaitForPendingSupportUiWorkAsync(
                        jobMark, progress, token);
                    if (!string.IsNullOrEmpty(jobStatus)) payload = payload + "\n" + jobStatus;
                    // A second check catches failures the managed bridge reported while the action
                    // or its follow-up work was running.
                    CheckSurfaceFailure();
                    changed = surfacePlan.Action != "ui_list";
                    break;
                case "execute_data":
                    RequireCurrent(request);
                    var dataPlan = ReadPlan(request);
                    if (!new[] { "load_folder", "analyze_folder", "analyze_current",
                        "summarize_current" }.Contains(dataPlan.Action))
                        throw new InvalidOperationException("This data action is not supported.");
                    // Only the four data actions listed above reach the host. The host's resulting
                    // samples are then captured into a snapshot.
                    List<Sample> dataResult = await host.ExecuteChatGptPlanAsync(dataPlan,
                        request.Folder, progress, token);
                    token.ThrowIfCancellationRequested();
                    // The summary is re-captured after the data changes, and its token is embedded
                    // in the snapshot so the caller can check it later.
                    string summaryToken = CaptureSummary();
                    // Each sample gets a new GUID string as its identifier in the snapshot.
                    AutomationSampleSnapshot snapshot =
                        AutomationSampleSnapshotCodec.Capture(
                            dataResult, sample => Guid.NewGuid().ToString("N"),
                            host.GetSourceIdentity, host.GetAnalysisFingerprint(dataResult),
                            summaryToken, host.LastSupportPickExplanation);
                    payload = Encode(snapshot);
                    changed = SupportCommandCatalog.ChangesDataContext(dataPlan);
                    break;
                case "execute_operation":
                    var operationPlan = ReadPlan(request);
                    // Only operations that the catalog marks as state-dependent require a current
                    // token; the rest run without a prior capture.
                    if (SupportCommandCatalog.RequiresCurrentState(operationPlan))
                        RequireCurrent(request);
                    payload = await host.ExecuteSupportOperationAsync(operationPlan,
                        request.Folder, progress, token);
                    changed = SupportCommandCatalog.ChangesDataContext(operationPlan);
                    break;
                case "execute_file":
                    RequireCurrent(request);
                    var filePlan = ReadPlan(request);
                    payload = await host.ExecuteSupportFileOperationAsync(filePlan, token);
                    changed = SupportCommandCatalog.ChangesDataContext(filePlan);
                    break;
                case "compound_details":
                    RequireCurrent(request);
                    payload = await host.ShowSupportCompoundDetailsAsync(request.Target, token);
                    break;
                case "list_data":
                    RequireCurrent(request);
                    payload = host.ListSupportData(request.Action ?? request.Target);
                    break;
                case "time_series":
                case "heatmap":
                    RequireCurrent(request);
                    // The lipid rule list is decoded from `Payload`. A missing payload decodes to
                    // null and is passed on as null.
                    var lipidRules = Decode<List<LipidClassRule>>(request.Payload);
                    payload = request.Method == "heatmap"
                        ? await host.ShowSupportHeatmapAsync(
                            request.Target, request.Value, token, lipidRules)
                        : await host.ShowSupportTimeSeriesAsync(
                            request.Target, request.Value, token, lipidRules);
                    break;
                default:
                    throw new InvalidOperationException("This AI support request is not supported.");
            }
            token.ThrowIfCancellationRequested();
            // When the action changed the data context, a new interaction snapshot is captured
            // after it finishes, and its token is returned for the next request.
            return new MCAT.Automation.AutomationResponse
            {
                Id = request.Id, Status = "ok", Message = message, Payload = payload,
                StateToken = changed ? Capture(host.CaptureInteractionState(true)) : null
            };
        }

        /// <summary>
        /// Decodes the plan from `Payload`. An empty or null payload decodes to null and is
        /// rejected before validation.
        /// </summary>
        private static AssistantPlan ReadPlan(MCAT.Automation.AutomationRequest request)
        {
            AssistantPlan plan = Decode<AssistantPlan>(request.Payload);
            if (plan == null) throw new InvalidDataException("No action was requested.");
            // Validation receives a one-element folder list when the request names a folder, and
            // an empty list otherwise.
            SupportCommandCatalog.Validate(plan, string.IsNullOrWhiteSpace(request.Folder)
                ? Array.Empty<string>() : new[] { "folder1" });
            return plan;
        }

        private void HostClosed(object sender, EventArgs args) { Dispose(); }
        /// <summary>
        /// The exit event can arrive off the UI thread, so `Dispose` is posted to the dispatcher
        /// unless the dispatcher is already shutting down.
        /// </summary>
        private void CompanionExited(object sender, EventArgs args)
        {
            if (!window.Dispatcher.HasShutdownStarted)
                window.Dispatcher.BeginInvoke(new Action(Dispose));
        }

        /// <summary>
        /// Idempotent: the `disposed` flag makes repeat calls, such as from both the window closing
        /// and the companion exiting, return at once.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            window.Closed -= HostClosed;
            // Cancelling `lifetime` ends every in-flight request through its linked token before
            // the server and the guidance subscription are released.
            lifetime.Cancel();
            server.Dispose();
            guidance.Dispose();
            states.Clear();
            stateOrder.Clear();
            summaryState = null;
            if (companion != null)
            {
                companion.Exited -= CompanionExited;
                companion.Dispose();
                companion = null;
            }
        }
    }
}
