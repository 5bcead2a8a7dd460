    /*
     * Runs the assistant as a separate WPF process connected to MCAT over a pipe and serves the
     * assistant window's host interfaces by forwarding each call as a pipe request. Main validates
     * the --pipe argument, connects, and builds RemoteAssistantHost and the window, then lets the
     * window's closing end the process. On failure it shows a message and exits with code 1.
     * RemoteAssistantHost sends a state token with most requests and replaces it from responses.
     * It caches the last sample snapshot for fingerprint and source lookups. It also polls for
     * guidance once per second until the window closes or the connection drops.
     */
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web.Script.Serialization;
    using System.Windows;

    namespace ComponentAnalysisEditor
    {
        internal static class AssistantProgram
        {
            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            private static extern bool SetDllDirectory(string path);

            [STAThread]
            private static void Main(string[] args)
            {
                // If a lib folder sits beside the executable, it is added to the native DLL search
                // path before anything loads from it. Without the folder, the default search order
                // stays.
                string privateLibrary = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lib");
                if (Directory.Exists(privateLibrary)) SetDllDirectory(privateLibrary);

                // Explicit shutdown keeps the process alive through the asynchronous startup. It
                // switches to main-window-close only once the window exists.
                Application application = new Application
                {
                    ShutdownMode = ShutdownMode.OnExplicitShutdown
                };
                MCAT.Automation.AutomationPipeClient connection = null;
                RemoteAssistantHost host = null;
                // Null-conditional because startup can fail before either object is created.
                application.Exit += delegate { host?.Dispose(); connection?.Dispose(); };
                application.Startup += async delegate
                {
                    try
                    {
                        // Exactly two arguments are accepted, "--pipe" and a non-blank pipe name;
                        // anything else ends with the warning and exit code 1.
                        if (args.Length != 2 || args[0] != "--pipe" || String.IsNullOrWhiteSpace(args[1]))
                            throw new InvalidOperationException("Start the assistant from Help > AI Support in MCAT.");
                        // Gives up if the connection does not complete within ten seconds.
                        connection = await MCAT.Automation.AutomationPipeClient.ConnectAsync(
                            args[1], TimeSpan.FromSeconds(10), CancellationToken.None);
                        host = new RemoteAssistantHost(connection);
                        // The manual reference reads host.ManualPath lazily, and each read costs a
                        // ping round-trip.
                        var window = new ChatGptAssistantWindow(host, null, null, null, null, null, null,
                            new SupportManualReference(() => host.ManualPath, null));
                        application.MainWindow = window;
                        host.AttachWindow(window);
                        application.ShutdownMode = ShutdownMode.OnMainWindowClose;
                        window.Show();
                    }
                    catch (Exception error)
                    {
                        MessageBox.Show(error.Message, "MCAT AI support", MessageBoxButton.OK, MessageBoxImage.Warning);
                        application.Shutdown(1);
                    }
                };
                application.Run();
            }
        }

        /// <summary>
        /// Each public member maps to one pipe method name. Synchronous members block their caller
        /// until MCAT answers or the timeout expires.
        /// </summary>
        internal sealed class RemoteAssistantHost : IAssistantHost, IAssistantSurface, IAssistantOperationStatus, IDisposable
        {
            private readonly MCAT.Automation.AutomationPipeClient client;
            /// <summary>
            /// Samples and fingerprint from the last data plan; GetAnalysisFingerprint accepts only
            /// that same sample list.
            /// </summary>
            private List<Sample> snapshotSamples;
            private string snapshotFingerprint;
            /// <summary>
            /// Summary token from the last data plan, reused by CaptureSummaryState instead of
            /// asking MCAT again.
            /// </summary>
            private string summaryToken;
            /// <summary>
            /// Current state token, sent as ExpectedStateToken. It is replaced by any non-empty
            /// StateToken in a response and by capture_interaction payloads.
            /// </summary>
            private string interactionToken;
            private Window owner;
            private bool disposed;
            /// <summary>
            /// Set while a poll is in flight, so a slow request is not overlapped by the next
            /// one-second tick.
            /// </summary>
            private bool polling;
            private System.Windows.Threading.DispatcherTimer timer;
            /// <summary>
            /// Last guidance payload; subscribers are notified only when the text changes.
            /// </summary>
            private string lastGuidance;
            private event Action<string> guidanceReceived;
            public event Action<string> OperationFailed;

            public string ManualPath
            {
                get
                {
                    // Each read makes a ping round-trip and returns the ManualPath field, or null
                    // when it is missing or not a string.
                    var result = Decode<Dictionary<string, object>>(
                        Call("ping").Payload);
                    object path;
                    return result != null && result.TryGetValue("ManualPath", out path)
                        ? path as string : null;
                }
            }
            internal RemoteAssistantHost(MCAT.Automation.AutomationPipeClient client)
            {
                this.client = client ?? throw new ArgumentNullException(nameof(client));
                // The initial ping makes construction fail if MCAT does not answer with status ok.
                Call("ping");
            }

            internal void AttachWindow(Window window)
            {
                owner = window ?? throw new ArgumentNullException(nameof(window));
                // The timer runs on the window's dispatcher, so ticks, the awaits in PollAsync and
                // the window actions all resume on the UI thread.
                timer = new System.Windows.Threading.DispatcherTimer(
                    System.Windows.Threading.DispatcherPriority.Background, window.Dispatcher);
                timer.Interval = TimeSpan.FromSeconds(1);
                timer.Tick += async delegate { await PollAsync(); };
                timer.Start();
                // Closing the window disposes the host, which stops the timer and the pipe client.
                window.Closed += delegate { Dispose(); };
            }

            private async Task PollAsync()
            {
                if (disposed || polling) return;
                polling = true;
                try
                {
                    var response = await CallAsync(new MCAT.Automation.AutomationRequest
                    {
                        Method = "guidance"
                    });
                    // Disposal is checked after the await because Dispose may run while the
                    // request is pending. Blank guidance is recorded but not raised.
                    if (!disposed && response.Payload != lastGuidance)
                    {
                        lastGuidance = response.Payload;
                        if (!String.IsNullOrWhiteSpace(lastGuidance)) guidanceReceived?.Invoke(lastGuidance);
                    }
                }
                catch (Exception error)
                {
                    // Errors arriving after disposal are dropped. Below, a lost connection, an I/O
                    // failure or a disposed client closes the window rather than being reported.
                    if (disposed) return;
                    // Closing or losing the original MCAT process terminates the private host.
                    if (!client.IsConnected || error is IOException || error is ObjectDisposedException)
                    {
                        timer?.Stop();
                        if (owner is ChatGptAssistantWindow window)
                            window.ShutdownForHostClose();
                        else
                            owner?.Close();
                        return;
                    }
                    // Any other error is reported, and polling resumes on the next tick.
                    OperationFailed?.Invoke(error.Message);
                }
                finally { polling = false; }
            }
            private static JavaScriptSerializer Json()
            {
                // A new serializer on each call, allowing 32 MiB of JSON and nesting 128 levels
                // deep.
                return new JavaScriptSerializer
                {
                    MaxJsonLength = 32 * 1024 * 1024,
                    RecursionLimit = 128
                };
            }

            private static string Encode(object value) => Json().Serialize(value);
            /// <summary>
            /// A null payload decodes as JSON null, giving null for reference types; callers
            /// substitute empty arrays where needed.
            /// </summary>
            private static T Decode<T>(string text) => Json().Deserialize<T>(text ?? "null");
            private MCAT.Automation.AutomationResponse Call(
                string method, string target = null, string action = null,
                string payload = null, string value = null)
            {
                // Blocks the caller for up to 15 seconds. Task.Run starts the request on the
                // thread pool, so the wait does not depend on the calling thread's context, and
                // GetResult rethrows the original exception.
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
                    return Task.Run(() => CallAsync(new MCAT.Automation.AutomationRequest
                    {
                        Method = method,
                        Target = target,
                        Action = action,
                        Payload = payload,
                        Value = value,
                        ExpectedStateToken = interactionToken
                    }, token: timeout.Token)).GetAwaiter().GetResult();
            }

            private async Task<MCAT.Automation.AutomationResponse> CallAsync(
                MCAT.Automation.AutomationRequest request,
                IProgress<string> progress = null, CancellationToken token = default(CancellationToken))
            {
                // Once disposed, every request fails here instead of touching the client.
                if (disposed) throw new ObjectDisposedException(nameof(RemoteAssistantHost));
                var response = await client.ExecuteAsync(request, progress, token).ConfigureAwait(false);
                // Any status other than ok, compared case-insensitively, becomes an
                // InvalidOperationException carrying MCAT's message.
                if (!String.Equals(response.Status, "ok", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(response.Message ?? "MCAT could not accept the operation.");
                if (!String.IsNullOrEmpty(response.StateToken))
                    interactionToken = response.StateToken;
                return response;
            }
            private async Task<MCAT.Automation.AutomationResponse> ExecuteAsync(
                string method, AssistantPlan plan, string folder,
                IProgress<string> progress, CancellationToken token)
            {
                // Before the first state-checked operation, capture_interaction establishes the
                // baseline token the operation is checked against.
                if (String.IsNullOrEmpty(interactionToken))
                {
                    var baseline = await CallAsync(new MCAT.Automation.AutomationRequest
                    {
                        Method = "capture_interaction"
                    }, token: token);
                    // The capture payload becomes the token, overwriting any StateToken that
                    // CallAsync stored from the same response.
                    interactionToken = baseline.Payload;
                }
                // A blank message is filled in on a copy, leaving the caller's plan unchanged.
                if (plan != null && String.IsNullOrWhiteSpace(plan.Message))
                    plan = new AssistantPlan
                    {
                        Action = plan.Action,
                        Folder = plan.Folder,
                        Target = plan.Target,
                        Value = plan.Value,
                        Message = "Running the MCAT operation."
                    };
                // The plan travels as JSON in Payload; a null plan is sent as "null".
                return await CallAsync(new MCAT.Automation.AutomationRequest
                {
                    Method = method,
                    ExpectedStateToken = interactionToken,
                    Payload = Encode(plan),
                    Folder = folder
                }, progress, token);
            }
            private string ExecuteView(
                string method, string target, string value,
                IList<LipidClassRule> rules)
            {
                // Synchronous wrapper like Call, but with a 30-second limit.
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                    return Task.Run(() => ExecuteViewAsync(
                        method, target, value, rules, timeout.Token)).GetAwaiter().GetResult();
            }

            private async Task<string> ExecuteViewAsync(
                string method, string target, string value,
                IList<LipidClassRule> rules, CancellationToken token)
            {
                if (String.IsNullOrEmpty(interactionToken))
                {
                    var baseline = await CallAsync(new MCAT.Automation.AutomationRequest
                    {
                        Method = "capture_interaction"
                    }, token: token);
                    interactionToken = baseline.Payload;
                }
                // Classification rules are sent as JSON; null rules become "null".
                return (await CallAsync(new MCAT.Automation.AutomationRequest
                {
                    Method = method,
                    ExpectedStateToken = interactionToken,
                    Target = target,
                    Value = value,
                    Payload = Encode(rules)
                }, token: token)).Payload;
            }
            public IReadOnlyList<Sample> CurrentSamples
            {
                get
                {
                    var names = Decode<string[]>(
                        Call("current_samples").Payload)
                        ?? new string[0];
                    // Only names cross the pipe, so each Sample has an empty compound list and is
                    // a new object on every read.
                    return names.Select(name => new Sample(name, new List<CompoundData>())).ToList().AsReadOnly();
                }
            }

            public string[] GetSelectedCompoundNames()
            {
                return Decode<string[]>(Call(
                    "selected_compounds").Payload) ?? new string[0];
            }

            public string GetSourceIdentity(Sample sample)
            {
                string identity;
                // Lookup uses the Sample objects returned by the last data plan; any other sample
                // gives an empty string.
                return sourceIdentities.TryGetValue(sample, out identity) ? identity : "";
            }

            private readonly Dictionary<Sample, string> sourceIdentities = new Dictionary<Sample, string>();
            public string LastSupportPickExplanation { get; private set; } = "";
            public string GetAnalysisFingerprint(IList<Sample> samples)
            {
                // Requires the same samples in the same order as the last snapshot, compared
                // element by element with Equals.
                if (snapshotSamples == null || samples == null || !snapshotSamples.SequenceEqual(samples))
                    throw new InvalidOperationException("Analysis result mappings are unavailable. Summarize the current data.");
                return snapshotFingerprint;
            }

            public IAssistantStateSnapshot CaptureSummaryState()
            {
                // Uses the summary token from the last data plan when there is one; otherwise MCAT
                // captures a fresh one.
                return new RemoteState(this, summaryToken ?? Call(
                    "capture_summary").Payload);
            }

            public IAssistantStateSnapshot CaptureInteractionState(bool refresh = true)
            {
                // Refreshing replaces the token that later operations are checked against. With
                // refresh false, the existing token is kept unless there is none.
                if (refresh || String.IsNullOrEmpty(interactionToken))
                    interactionToken = Call(
                        "capture_interaction").Payload;
                return new RemoteState(this, interactionToken);
            }

            public string GetSupportAdvice()
            {
                return Call("advice").Payload;
            }
            public string GetSupportMemorySummary()
            {
                return Call("memory").Payload;
            }

            public string SearchSupportGuidance(string query)
            {
                return Call("search_guidance", query).Payload;
            }

            public string ExecuteSupportGuidanceAction(string action)
            {
                return Call("guidance_action", null, action).Payload;
            }

            public string OpenSupportManual()
            {
                return Call("manual").Payload;
            }

            public IDisposable SubscribeSupportGuidance(Action<string> sink)
            {
                guidanceReceived += sink;
                return new Subscription(() => guidanceReceived -= sink);
            }

            private sealed class RemoteState : IAssistantStateSnapshot
            {
                private readonly RemoteAssistantHost host;
                private readonly string id;
                internal RemoteState(RemoteAssistantHost host, string id) { this.host = host; this.id = id; }
                public bool IsCurrent()
                {
                    // After disposal the snapshot counts as stale without a request. Otherwise
                    // only a payload of exactly "true" counts as current.
                    return !host.disposed && host.Call(
                        "check_state", null, null, id).Payload == "true";
                }
            }

            private sealed class Subscription : IDisposable
            {
                private Action unsubscribe;
                internal Subscription(Action unsubscribe) { this.unsubscribe = unsubscribe; }
                /// <summary>
                /// Exchanging with null runs the unsubscribe at most once, even if Dispose is
                /// called repeatedly or from several threads.
                /// </summary>
                public void Dispose() { Interlocked.Exchange(ref unsubscribe, null)?.Invoke(); }
            }
            public async Task<List<Sample>> ExecuteChatGptPlanAsync(
                AssistantPlan plan, string folder, IProgress<string> progress, CancellationToken token)
            {
                var response = await ExecuteAsync(
                    "execute_data",
                    plan, folder, progress, token);
                var snapshot = Decode<AutomationSampleSnapshot>(response.Payload);
                var restored = AutomationSampleSnapshotCodec.Restore(snapshot);
                sourceIdentities.Clear();
                // Restored samples are matched to snapshot entries by index. Null entries are
                // skipped, and a missing SourceIdentity is stored as empty.
                for (int index = 0; index < restored.Count; index++)
                    if (restored[index] != null)
                        sourceIdentities[restored[index]] = snapshot.Samples[index].SourceIdentity ?? "";
                // These cached values back GetAnalysisFingerprint, CaptureSummaryState and
                // GetSourceIdentity until the next data plan replaces them.
                snapshotSamples = restored;
                snapshotFingerprint = snapshot.Fingerprint;
                summaryToken = snapshot.SummaryToken;
                LastSupportPickExplanation = snapshot.PickExplanation ?? "";
                return restored;
            }

            public async Task<string> ExecuteSupportOperationAsync(
                AssistantPlan plan, string registeredFolder, IProgress<string> progress, CancellationToken token)
            {
                var response = await ExecuteAsync(
                    "execute_operation",
                    plan, registeredFolder, progress, token);
                return response.Payload;
            }

            public async Task<string> GetSupportAutomationContextAsync(CancellationToken token)
            {
                // Sent without an expected state token and without the baseline capture that the
                // execute methods perform.
                var response = await CallAsync(new MCAT.Automation.AutomationRequest
                {
                    Method = "operation_context"
                }, token: token);
                return response.Payload;
            }

            public async Task<string> ExecuteSupportFileOperationAsync(
                AssistantPlan plan, CancellationToken token)
            {
                var response = await ExecuteAsync(
                    "execute_file",
                    plan, null, null, token);
                return response.Payload;
            }
            public async Task<string> ShowSupportCompoundDetailsAsync(
                string target, CancellationToken token)
            {
                // Same baseline capture as the private ExecuteAsync, done before the first
                // state-checked request.
                if (String.IsNullOrEmpty(interactionToken))
                {
                    var baseline = await CallAsync(new MCAT.Automation.AutomationRequest
                    {
                        Method = "capture_interaction"
                    }, token: token);
                    interactionToken = baseline.Payload;
                }
                return (await CallAsync(new MCAT.Automation.AutomationRequest
                {
                    Method = "compound_details",
                    Target = target,
                    ExpectedStateToken = interactionToken
                }, token: token)).Payload;
            }

            public string ListSupportData(string action)
            {
                // The action is sent as the request target, with no value or rules.
                return ExecuteView("list_data", action, null, null);
            }

            public Task<string> ShowSupportHeatmapAsync(
                string target, string value, CancellationToken token,
                IList<LipidClassRule> classification = null)
            {
                return ExecuteViewAsync("heatmap",
                    target, value, classification, token);
            }
            public Task<string> ShowSupportTimeSeriesAsync(
                string target, string value, CancellationToken token,
                IList<LipidClassRule> classification = null)
            {
                return ExecuteViewAsync(
                    "time_series",
                    target, value, classification, token);
            }
            public string ExportSupportLipidClassSheet(LipidSummaryResult result, string target)
            {
                // Makes no pipe request; the message reports the path returned by
                // SupportLipidWorkbook.Export.
                string path = SupportLipidWorkbook.Export(result, target);
                return "Class summaries and the classification table were saved as Excel: " + path;
            }

            public string ShowSupportLipidClassSheet(
                LipidSummaryResult result, Func<IList<LipidClassRule>, LipidSummaryResult> recalculate,
                Action<LipidSummaryResult> applied = null, bool showClassification = false)
            {
                // Parsed as result == null || (no rows && no classification), so a result with
                // either rows or classification entries is shown.
                if (result == null || result.Rows.Count == 0 && result.Classification.Count == 0)
                    throw new InvalidOperationException(
                        "No summary results or classification candidates are available. Load the current measurement data first.");
                var popup = new SupportLipidClassWindow(result, recalculate, applied, showClassification);
                AttachSupportHistoryLifetime(popup);
                popup.Show();
                return "Class summaries and the classification table are displayed in a separate assistant window. Review the classes and reasons for exclusion.";
            }
            public void AttachSupportHistoryLifetime(Window popup)
            {
                if (owner == null) throw new InvalidOperationException("The assistant window has not been initialized.");
                // Closing the owner closes the popup. The popup's own close removes that handler,
                // so the owner stops referencing it.
                EventHandler parentClosed = delegate { popup.Close(); };
                owner.Closed += parentClosed;
                popup.Closed += delegate { owner.Closed -= parentClosed; };
            }
            public async Task<string> CaptureAsync(CancellationToken token, string filter = null)
            {
                // Read-only capture without a baseline capture or expected state token; the filter
                // travels in Target.
                var response = await CallAsync(new MCAT.Automation.AutomationRequest
                {
                    Method = "capture_surface",
                    Target = filter
                }, token: token);
                return response.Payload;
            }

            public async Task<string> ExecuteAsync(AssistantPlan plan, CancellationToken token)
            {
                var response = await ExecuteAsync(
                    "execute_surface",
                    plan, null, null, token);
                return response.Payload;
            }

            public void Dispose()
            {
                // Repeated calls return here, so both the window-closed and application-exit paths
                // can dispose.
                if (disposed) return;
                disposed = true;
                timer?.Stop();
                client.Dispose();
                // Drops all guidance subscribers. A poll still pending sees the disposed flag and
                // returns without raising guidance.
                guidanceReceived = null;
            }
        }
    }
