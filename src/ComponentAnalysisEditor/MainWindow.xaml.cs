/*
 * Sets up the main analysis window and handles sample-list changes, project sample merging,
 * licence gating, column visibility and theming. The constructor first runs the licence check and
 * stops before building any UI when it fails, then wires the sample and compound views, column
 * settings, theme and chart in a fixed order. Column visibility works by shrinking a column to
 * zero width and later restoring the width recorded at startup. Each time the sample list changes,
 * it is compared with the previous snapshot, and analysis windows that depend on the old sample
 * set are closed. Theming swaps brushes and resource keys, and the title-bar part needs a native
 * window handle.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Arction.Wpf.Charting.SeriesXY;
using AvalonDock.Layout;

namespace ComponentAnalysisEditor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Starts as an empty string so callers can read it without a null check.
        /// </summary>
        internal string LastSupportPickExplanation { get; private set; } = "";
        /// <summary>
        /// Uses ordinal comparison, so keys that differ only in case count as different entries.
        /// </summary>
        private readonly HashSet<string> initiallyPlacedDockContents = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<LayoutAnchorable> pendingInitialDockPlacements = new HashSet<LayoutAnchorable>();
        private string savedReportWorksheetName = "Summary";
        /// <summary>
        /// Maps input elements to a stored flag, one entry per element.
        /// </summary>
        private readonly Dictionary<UIElement, bool> demonstrationInputStates = new Dictionary<UIElement, bool>();
        /// <summary>
        /// Fraction of the split chromatogram area given to the top part. It starts at 0.5, an even
        /// split.
        /// </summary>
        private double splitChromatogramTopRatio = 0.5;
        private List<Band> areaBandsSingle = new List<Band>();
        /// <summary>
        /// -1 means no compound is selected.
        /// </summary>
        private int scenarioSelectedCompoundIndex = -1;
        /// <summary>
        /// The autopilot path collections below compare paths case-insensitively, so two spellings
        /// of one path that differ only in case share one entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> autoPilotWatchCandidates = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, int> autoPilotWatchRetryCounts = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, byte> autoPilotProcessedPaths = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, AutoPilotPathState> autoPilotObservedPathStates = new ConcurrentDictionary<string, AutoPilotPathState>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> autoPilotInitialDataPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> autoPilotLoadedDataSourcePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<Sample> autoPilotG1Samples = new HashSet<Sample>();
        private readonly HashSet<Sample> autoPilotG2Samples = new HashSet<Sample>();
        /// <summary>
        /// The sample set from the last sample-list notification. SampleView_SamplesLoaded compares
        /// against it to find added and removed samples.
        /// </summary>
        private readonly HashSet<Sample> samplesKnownToAnalysisWindows = new HashSet<Sample>();
        /// <summary>
        /// Holds the width each column had when first registered. SetConfiguredColumnVisible uses
        /// it to restore a column it had hidden by setting its width to zero.
        /// </summary>
        private readonly Dictionary<GridViewColumn, double> configuredColumnOriginalWidths = new Dictionary<GridViewColumn, double>();
        /// <summary>
        /// These three maps store a header's own brush values, keyed by header, so they can be put
        /// back later.
        /// </summary>
        private readonly Dictionary<GridViewColumnHeader, object> originalHeaderBackgrounds = new Dictionary<GridViewColumnHeader, object>();
        private readonly Dictionary<GridViewColumnHeader, object> originalHeaderForegrounds = new Dictionary<GridViewColumnHeader, object>();
        private readonly Dictionary<GridViewColumnHeader, object> originalHeaderBorderBrushes = new Dictionary<GridViewColumnHeader, object>();

        public MainWindow()
        {
            // Must run before anything else: when no licence or trial is allowed, the constructor
            // returns and InitializeComponent never runs, leaving the window without content.
            AuthenticateStartup();
            if (!CanStartWithLicense)
                return;

            // The named controls used below (list views, chart, menu) only exist after this call.
            InitializeComponent();
            InitializeDockingWorkspace();
            CopilotService.Stopped += CopilotService_Stopped;
            Closed += MainWindow_Closed;
            LoadAutoPilotCatImage();
            UIManager.Instance.OperationStatusUpdater = SetOperationStatus;

            // The same handler is subscribed to both the view's load event and the UIManager
            // list-update event. Either notification therefore re-runs the snapshot comparison.
            WpfSampleView sampleView = new WpfSampleView(listViewSamples);
            sampleView.SamplesLoaded += SampleView_SamplesLoaded;
            UIManager.Instance.SampleListUpdated += SampleView_SamplesLoaded;
            UIManager.Instance.SampleView = sampleView;
            UIManager.Instance.CompoundView = new WpfCompoundView(listViewCompound);
            ((WpfCompoundView)UIManager.Instance.CompoundView).SetShowAllTransitions(IsCompoundAllTransitions);

            // Widths must be captured before visibility is applied, because hiding a column sets
            // its width to zero. Without this order, that zero would be recorded and a later show
            // would fall back to 80.
            CaptureConfiguredColumnWidths();
            ApplyConfiguredColumnVisibility();
            // Runs here for the controls. It runs again in OnSourceInitialized because the title
            // bar can only be themed once a window handle exists.
            ApplyDarkMode();
            InitializeChart();
            UIManager.Instance.ChartSingle = chartSingle;
            UIManager.Instance.LineSeriesSingle = lineSeriesSingle;
            UIManager.Instance.TransitionSettingsChanged += CompoundTransitionSettingsChanged;
            InitializeSplitChromatogramBehavior();
            RefreshAutopilotMenuState();
            PreviewKeyDown += MainWindow_PreviewKeyDown;
            // Records the freshly built state as the saved baseline, so startup itself does not
            // count as an unsaved change.
            MarkCurrentProjectStateSaved();
        }

        /// <summary>
        /// Returns display names of project samples whose trimmed name matches, ignoring case, an
        /// existing sample or an earlier sample in the same project. Example: existing "A"; project
        /// " a ", "B", "b". " a " clashes with "A" and is reported as "a", "B" is new, and "b"
        /// clashes with "B". Result: "a", "b".
        /// </summary>
        private static List<string> FindProjectSampleNameCollisions(
            IEnumerable<Sample> existingSamples,
            IEnumerable<Sample> projectSamples)
        {
            // existingNames also receives each project name as it is checked. That is how repeats
            // inside the project itself are detected.
            HashSet<string> existingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Ensures each clashing name is reported once, however many times it repeats.
            HashSet<string> reportedDuplicateNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> duplicateNames = new List<string>();

            if (existingSamples != null)
            {
                foreach (Sample sample in existingSamples)
                {
                    if (sample == null)
                        continue;

                    existingNames.Add(NormalizeProjectSampleName(sample.Name));
                }
            }

            // A null project list yields an empty list, not null.
            if (projectSamples == null)
                return duplicateNames;

            foreach (Sample sample in projectSamples)
            {
                if (sample == null)
                    continue;

                string normalizedName = NormalizeProjectSampleName(sample.Name);
                if (!existingNames.Add(normalizedName))
                {
                    if (reportedDuplicateNames.Add(normalizedName))
                        duplicateNames.Add(string.IsNullOrWhiteSpace(sample.Name) ? "(unnamed sample)" : sample.Name.Trim());
                }
            }

            return duplicateNames;
        }

        /// <summary>
        /// Merges by trimmed, case-insensitive name. A project sample with no match is appended and
        /// counted as added. Otherwise it replaces the first matching target entry, every later
        /// match is removed, and it is counted as overwritten. Example: target A, X, a plus project
        /// A' gives A', X, with OverwrittenCount 1. Appended samples are matched by later project
        /// samples, so a repeated name inside the project overwrites its own earlier copy.
        /// </summary>
        private static ProjectSampleMergeResult MergeProjectSamples(
            List<Sample> targetSamples,
            IEnumerable<Sample> projectSamples)
        {
            ProjectSampleMergeResult result = new ProjectSampleMergeResult();
            // Either list being null makes this a no-op that returns zero counts.
            if (targetSamples == null || projectSamples == null)
                return result;

            foreach (Sample projectSample in projectSamples)
            {
                if (projectSample == null)
                    continue;

                string normalizedName = NormalizeProjectSampleName(projectSample.Name);
                int matchCount = 0;
                int firstMatchIndex = -1;

                // First pass: finds the first matching index and counts matches. The count is used
                // only to tell whether any match exists.
                for (int i = 0; i < targetSamples.Count; i++)
                {
                    Sample targetSample = targetSamples[i];
                    if (targetSample == null)
                        continue;

                    if (!string.Equals(
                        NormalizeProjectSampleName(targetSample.Name),
                        normalizedName,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (firstMatchIndex < 0)
                        firstMatchIndex = i;

                    matchCount++;
                }

                if (matchCount == 0)
                {
                    targetSamples.Add(projectSample);
                    result.AddedCount++;
                    continue;
                }

                // Reuse the existing sample's position in the list, but make
                // the project sample the sole source of its data.
                targetSamples[firstMatchIndex] = projectSample;

                // Walks backwards so RemoveAt does not shift indices that are still to be visited.
                // It stops above firstMatchIndex, so the replaced entry stays.
                for (int i = targetSamples.Count - 1; i > firstMatchIndex; i--)
                {
                    Sample possibleDuplicate = targetSamples[i];
                    if (possibleDuplicate == null)
                        continue;

                    if (string.Equals(
                        NormalizeProjectSampleName(possibleDuplicate.Name),
                        normalizedName,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        // Remove every extra match so stale data cannot keep winning.
                        targetSamples.RemoveAt(i);
                    }
                }

                result.OverwrittenCount++;
            }

            return result;
        }

        /// <summary>
        /// Treats null as empty and ignores surrounding whitespace. Callers compare the result
        /// case-insensitively.
        /// </summary>
        private static string NormalizeProjectSampleName(string sampleName)
        {
            return (sampleName ?? "").Trim();
        }

        /// <summary>
        /// Lists at most 20 names. Example: 25 names give 20 "- name" lines followed by "- ... and
        /// 5 more". A null or empty list gives only the heading and the closing question.
        /// </summary>
        private static string BuildProjectOverwriteConfirmationMessage(IList<string> duplicateNames)
        {
            System.Text.StringBuilder message = new System.Text.StringBuilder();
            message.AppendLine("The following sample names already exist.");
            message.AppendLine("Loading this project will overwrite their current data:");
            message.AppendLine();

            int visibleCount = Math.Min(duplicateNames == null ? 0 : duplicateNames.Count, 20);
            for (int i = 0; i < visibleCount; i++)
            {
                message.Append("- ");
                message.AppendLine(duplicateNames[i]);
            }

            if (duplicateNames != null && duplicateNames.Count > visibleCount)
            {
                message.Append("- ... and ");
                message.Append((duplicateNames.Count - visibleCount).ToString(System.Globalization.CultureInfo.InvariantCulture));
                message.AppendLine(" more");
            }

            message.AppendLine();
            message.Append("Continue loading the project?");
            return message.ToString();
        }

        /// <summary>
        /// Half-open range: the start instant counts as inside and the end instant does not.
        /// </summary>
        internal static bool IsWithinLicenseFreePeriod(DateTime localTime)
        {
            return localTime >= LicenseFreeAccessStart && localTime < LicenseFreeAccessEndExclusive;
        }

        /// <summary>
        /// The first result is cached, including the DateTime.Now fallback. All licence checks in
        /// one run therefore use the same instant and query the network at most once.
        /// </summary>
        private DateTime GetLicenseCheckLocalTime()
        {
            if (licenseCheckLocalTime.HasValue)
                return licenseCheckLocalTime.Value;

            DateTime localTime;
            if (!TryGetNetworkLocalTime(out localTime))
                localTime = DateTime.Now;

            licenseCheckLocalTime = localTime;
            return localTime;
        }

        /// <summary>
        /// Sends one SNTP request over UDP port 123 with 3-second send and receive timeouts. Any
        /// failure, such as a DNS error, a timeout or a socket error, returns false with localTime
        /// left at MinValue.
        /// </summary>
        private static bool TryGetNetworkLocalTime(out DateTime localTime)
        {
            localTime = DateTime.MinValue;
            try
            {
                // Port 0 lets the OS pick a free local port. The same endpoint variable later
                // receives the sender's address.
                IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
                using (UdpClient client = new UdpClient(remoteEndPoint))
                {
                    client.Client.SendTimeout = 3000;
                    client.Client.ReceiveTimeout = 3000;

                    // SNTP client request.
                    byte[] request = new byte[48];
                    request[0] = 0x1B;
                    client.Send(request, request.Length, "time.windows.com", 123);

                    byte[] response = client.Receive(ref remoteEndPoint);
                    // Bytes 40 to 43 hold the whole seconds of the reply's transmit timestamp, so
                    // at least 44 bytes are required.
                    if (response == null || response.Length < 44)
                        return false;

                    // Big-endian seconds since the NTP epoch of 1900-01-01 UTC. The
                    // fractional-second bytes are ignored.
                    ulong seconds = (ulong)response[40] << 24
                        | (ulong)response[41] << 16
                        | (ulong)response[42] << 8
                        | response[43];
                    DateTime utcTime = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
                    // Converted to local time because the licence limits are compared against
                    // local DateTime values.
                    localTime = TimeZoneInfo.ConvertTimeFromUtc(utcTime, TimeZoneInfo.Local);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Compares the current non-null samples with the previous snapshot. hasStructuralChanges
        /// is true when samples were added or removed, even if none are new. newSamples holds only
        /// the added ones.
        /// </summary>
        private void SampleView_SamplesLoaded(object sender, EventArgs e)
        {
            List<Sample> currentSamples = DataManager.Instance.Samples == null
                ? new List<Sample>()
                : DataManager.Instance.Samples.Where(sample => sample != null).ToList();
            List<Sample> newSamples = currentSamples
                .Where(sample => !samplesKnownToAnalysisWindows.Contains(sample))
                .ToList();
            bool hasStructuralChanges = !samplesKnownToAnalysisWindows.SetEquals(currentSamples);

            // Keep this snapshot for diffing against the next load.
            samplesKnownToAnalysisWindows.Clear();
            foreach (Sample sample in currentSamples)
                samplesKnownToAnalysisWindows.Add(sample);

            if (hasStructuralChanges)
            {
                CloseReportAndStatisticsWindowsForNewSamples();
                QueueDockedSheetSynchronization();
                // The first current sample is the reference the new samples are checked against. A
                // null return means no warning.
                string methodWarning = SampleMethodCompatibility.BuildWarning(currentSamples.FirstOrDefault(), newSamples);
                // While a demonstration is running, the warning goes to the scenario message and
                // no modal box is shown.
                if (methodWarning != null && demonstrationRunning)
                {
                    ShowScenarioCatMessage("Different sample methods", methodWarning);
                }
                else if (methodWarning != null)
                {
                    // Defer the warning until the UI is idle.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // The window may have been hidden or closed before the idle callback runs,
                        // so the box is shown only if it is still visible.
                        if (IsVisible)
                            MessageBox.Show(this, methodWarning, "Different sample methods", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }), System.Windows.Threading.DispatcherPriority.ContextIdle);
                }
            }

            // Called on every notification, whether or not the sample set changed.
            RefreshCopilotAdviceIfRunning();
        }

        /// <summary>
        /// Closes every PcaScatterWindow and every Window4 except the one held in
        /// reportSheetWindow, because their contents reflect the old sample set.
        /// </summary>
        private void CloseReportAndStatisticsWindowsForNewSamples()
        {
            Application application = Application.Current;
            if (application == null)
                return;

            // ToList takes a copy first, because closing a window removes it from
            // Application.Windows while the loop runs.
            foreach (PcaScatterWindow window in application.Windows.OfType<PcaScatterWindow>().ToList())
            {
                try
                {
                    window.Close();
                }
                catch
                {
                    // The window may already be closing.
                }
            }

            foreach (Window4 window in application.Windows.OfType<Window4>().Where(window => window != reportSheetWindow).ToList())
            {
                try
                {
                    window.Close();
                }
                catch
                {
                    // The window may already be closing.
                }
            }

            // The autopilot report reference is cleared so a closed window is not reused.
            autoPilotReportWindow = null;
        }

        /// <summary>
        /// Tries the native RY2_Find/RY2_Open calls first, then license.txt, and finally the trial
        /// policy. It resets the licence state fields first, so a repeated call starts clean.
        /// </summary>
        private void AuthenticateStartup()
        {
            lisencefile = false;
            licenseFreeAccessActive = false;
            string denialMessage = null;
            datetime_limit = DateTime.MinValue;
            sample_name_value = 0;

            const int dongleUserKey = 0;
            int dongleCount = 0;
            int dongleHardwareId = 0;
            bool dongleOpened = false;
            try
            {
                dongleCount = RY2_Find();
                if (dongleCount > 0)
                    dongleOpened = RY2_Open(dongleCount, dongleUserKey, ref dongleHardwareId) == 0;
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
            catch (BadImageFormatException)
            {
            }

            if (dongleOpened)
            {
                lisencefile = true;
            }
            else
            {
                try
                {
                    // Any failure while reading or parsing, such as a missing file, too few ':' or
                    // '-' fields, a short string or a non-numeric text, lands in the catch below.
                    using (StreamReader reader = new StreamReader(ConfigFilePaths.GetPath("license.txt"), System.Text.Encoding.GetEncoding("ASCII")))
                    {
                        string[] licenseParts = reader.ReadToEnd().Split(':');
                        string serialText = licenseParts[1].Substring(0, 8);
                        string[] passcodeParts = licenseParts[2].Split('-');

                        // Uses the physical address of the first adapter that is up. The first 12
                        // characters of its text feed the serial check.
                        foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                        {
                            if (networkInterface.OperationalStatus == OperationalStatus.Up && networkInterface.GetPhysicalAddress() != null)
                            {
                                str = networkInterface.GetPhysicalAddress().ToString();
                                break;
                            }
                        }

                        long[] addressCodes = new long[12];
                        for (int i = 0; i < addressCodes.Length; i++)
                            addressCodes[i] = Convert.ToInt64(str[i]);

                        string mixedDigits = new string(new[]
                        {
                            (addressCodes[0] + addressCodes[11] + 10L).ToString()[1],
                            (addressCodes[1] + addressCodes[10] + 90L).ToString()[1],
                            (addressCodes[2] + addressCodes[9] + 70L).ToString()[1],
                            (addressCodes[3] + addressCodes[8] + 20L).ToString()[1],
                            (addressCodes[4] + addressCodes[7]).ToString()[1],
                            (addressCodes[5] + addressCodes[6] + 80L).ToString()[1],
                            (addressCodes[3] + addressCodes[5]).ToString()[1],
                            (addressCodes[3] + addressCodes[8] + 50L).ToString()[1]
                        });

                        long upperHalf = Math.Abs(long.Parse(mixedDigits.Substring(0, 4)));
                        long lowerHalf = Math.Abs(long.Parse(mixedDigits.Substring(4, 4)));
                        long expectedSerial = Math.Abs(upperHalf) * 10000L + lowerHalf;
                        bool serialMatches = long.Parse(serialText) == expectedSerial;

                        DateTime now = GetLicenseCheckLocalTime();
                        DateTime earliestValidTime = new DateTime(2023, 3, 1, 3, 0, 0);
                        DateTime licenseEpoch = new DateTime(2021, 11, 13, 3, 0, 0);
                        long licensePeriod = long.Parse(passcodeParts[3]);
                        datetime_limit = licenseEpoch.AddHours(licensePeriod * 10L);
                        DateTime graceEnd = datetime_limit.AddDays(30d);

                        long firstCheck = Math.Abs(Math.Abs(upperHalf - lowerHalf) - 1972L);
                        long secondCheck = Math.Abs(firstCheck - licensePeriod - 1972L);
                        bool passcodeMatches = long.Parse(passcodeParts[0]) == 100L
                            && long.Parse(passcodeParts[1]) == firstCheck
                            && long.Parse(passcodeParts[2]) == secondCheck;
                        // The period check allows a 30-day grace after datetime_limit and rejects
                        // times before a fixed earliest date. It uses the cached network-or-local
                        // time.
                        bool withinPeriod = now <= graceEnd && now >= earliestValidTime;

                        // The first failing check decides the message: serial, then passcode, then
                        // validity period.
                        if (!serialMatches)
                            denialMessage = "The serial number is wrong.";
                        else if (!passcodeMatches)
                            denialMessage = "The passcode is different.";
                        else if (!withinPeriod)
                            denialMessage = "Please renew your license.";
                        else
                            lisencefile = true;
                    }
                }
                catch
                {
                    // Any exception counts as a denial even if some checks passed earlier.
                    lisencefile = false;
                    denialMessage = "A valid passcode or Rocky2 dongle is required. Start in read-only mode.";
                }
            }

            if (lisencefile)
            {
                CanStartWithLicense = true;
                return;
            }

            // Reached only without a dongle or valid licence file, so the trial policy gets the
            // same cached time.
            ApplyTrialStartupAuthorization(GetLicenseCheckLocalTime(), ConfigFilePaths.GetPath("config.txt"));
            // The denial text itself is not shown here. Only a trace line is written, and only
            // when the trial also fails.
            if (!CanStartWithLicense && !string.IsNullOrEmpty(denialMessage))
                Trace.WriteLine("MCAT license validation denied startup.");
        }

        /// <summary>
        /// Takes the time and config path as parameters, so it can be run with any instant. A
        /// successful trial also sets lisencefile, so a second call returns early through the first
        /// branch.
        /// </summary>
        internal void ApplyTrialStartupAuthorization(DateTime localTime, string configPath)
        {
            if (lisencefile)
            {
                CanStartWithLicense = true;
                licenseFreeAccessActive = false;
                return;
            }

            CanStartWithLicense = TrialLicensePolicy.TryAuthorize(false, localTime, configPath, LicenseFreeAccessStart, LicenseFreeAccessEndExclusive);
            licenseFreeAccessActive = CanStartWithLicense;
            lisencefile = CanStartWithLicense;
        }

        /// <summary>
        /// The window handle exists from this point, so the title-bar part of the theme, skipped in
        /// the constructor, can now take effect.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            ApplyDarkMode();
        }

        private void CaptureConfiguredColumnWidths()
        {
            RegisterConfiguredColumnWidth(SampleGroupColumn);
            RegisterConfiguredColumnWidth(SampleConcColumn);
            RegisterConfiguredColumnWidth(CompoundIdColumn);
            RegisterConfiguredColumnWidth(CompoundNameColumn);
            RegisterConfiguredColumnWidth(CompoundStartColumn);
            RegisterConfiguredColumnWidth(CompoundEndColumn);
            RegisterConfiguredColumnWidth(CompoundRtColumn);
            RegisterConfiguredColumnWidth(CompoundHeightColumn);
            RegisterConfiguredColumnWidth(CompoundAreaColumn);
            RegisterConfiguredColumnWidth(CompoundRangesColumn);
            RegisterConfiguredColumnWidth(CompoundJudgementColumn);
            RegisterConfiguredColumnWidth(CompoundPeakStartColumn);
            RegisterConfiguredColumnWidth(CompoundPeakEndColumn);
            RegisterConfiguredColumnWidth(CompoundPeakWidthColumn);
            RegisterConfiguredColumnWidth(CompoundRtShiftColumn);
            RegisterConfiguredColumnWidth(CompoundCommentColumn);
            RegisterConfiguredColumnWidth(CompoundQ1Column);
            RegisterConfiguredColumnWidth(CompoundCeColumn);
            RegisterConfiguredColumnWidth(CompoundQ3Column);
            RegisterConfiguredColumnWidth(CompoundColorColumn);
            RegisterConfiguredColumnWidth(CompoundIstdColumn);
            RegisterConfiguredColumnWidth(CompoundCalibColumn);
            RegisterConfiguredColumnWidth(CompoundBaselineColumn);
            RegisterConfiguredColumnWidth(CompoundComment2Column);
            RegisterConfiguredColumnWidth(CompoundStatusColumn);
            RegisterConfiguredColumnWidth(CompoundAreaValueColumn);
            RegisterConfiguredColumnWidth(CompoundIntensityThresholdColumn);
        }

        /// <summary>
        /// Records a column's width once and ignores later calls. An Auto width (NaN) or a zero
        /// width falls back to ActualWidth, then to 80. A column already hidden at zero width
        /// therefore records 80.
        /// </summary>
        private void RegisterConfiguredColumnWidth(GridViewColumn column)
        {
            if (column == null || configuredColumnOriginalWidths.ContainsKey(column))
                return;

            double width = column.Width;
            if (double.IsNaN(width) || width <= 0d)
                width = column.ActualWidth > 0d ? column.ActualWidth : 80d;

            configuredColumnOriginalWidths[column] = width;
        }

        /// <summary>
        /// A column is shown or hidden according to its configuration key. If any configuration
        /// read throws, the remaining columns keep their current widths and nothing is reported.
        /// </summary>
        private void ApplyConfiguredColumnVisibility()
        {
            try
            {
                SetConfiguredColumnVisible(SampleGroupColumn, AppConfig.GetShowSampleGroupColumn());
                SetConfiguredColumnVisible(SampleConcColumn, AppConfig.GetShowSampleConcColumn());
                SetConfiguredColumnVisible(CompoundIdColumn, AppConfig.GetShowCompoundColumn("id"));
                SetConfiguredColumnVisible(CompoundNameColumn, AppConfig.GetShowCompoundColumn("compound"));
                SetConfiguredColumnVisible(CompoundStartColumn, AppConfig.GetShowCompoundColumn("start"));
                SetConfiguredColumnVisible(CompoundEndColumn, AppConfig.GetShowCompoundColumn("end"));
                SetConfiguredColumnVisible(CompoundRtColumn, AppConfig.GetShowCompoundColumn("rt"));
                SetConfiguredColumnVisible(CompoundHeightColumn, AppConfig.GetShowCompoundColumn("height"));
                SetConfiguredColumnVisible(CompoundAreaColumn, AppConfig.GetShowCompoundColumn("area"));
                SetConfiguredColumnVisible(CompoundRangesColumn, AppConfig.GetShowCompoundColumn("ranges"));
                SetConfiguredColumnVisible(CompoundJudgementColumn, AppConfig.GetShowCompoundColumn("judgement"));
                SetConfiguredColumnVisible(CompoundPeakStartColumn, AppConfig.GetShowCompoundColumn("peak_start"));
                SetConfiguredColumnVisible(CompoundPeakEndColumn, AppConfig.GetShowCompoundColumn("peak_end"));
                SetConfiguredColumnVisible(CompoundPeakWidthColumn, AppConfig.GetShowCompoundColumn("peak_width"));
                SetConfiguredColumnVisible(CompoundRtShiftColumn, AppConfig.GetShowCompoundColumn("rt_shift"));
                SetConfiguredColumnVisible(CompoundCommentColumn, AppConfig.GetShowCompoundColumn("comment"));
                SetConfiguredColumnVisible(CompoundQ1Column, AppConfig.GetShowCompoundColumn("q1"));
                SetConfiguredColumnVisible(CompoundCeColumn, AppConfig.GetShowCompoundColumn("ce"));
                SetConfiguredColumnVisible(CompoundQ3Column, AppConfig.GetShowCompoundColumn("q3"));
                SetConfiguredColumnVisible(CompoundColorColumn, AppConfig.GetShowCompoundColumn("color"));
                SetConfiguredColumnVisible(CompoundIstdColumn, AppConfig.GetShowCompoundColumn("istd"));
                SetConfiguredColumnVisible(CompoundCalibColumn, AppConfig.GetShowCompoundColumn("calib"));
                SetConfiguredColumnVisible(CompoundBaselineColumn, AppConfig.GetShowCompoundColumn("baseline"));
                SetConfiguredColumnVisible(CompoundComment2Column, AppConfig.GetShowCompoundColumn("comment2"));
                SetConfiguredColumnVisible(CompoundStatusColumn, AppConfig.GetShowCompoundColumn("status"));
                SetConfiguredColumnVisible(CompoundAreaValueColumn, AppConfig.GetShowCompoundColumn("area_value"));
                SetConfiguredColumnVisible(CompoundIntensityThresholdColumn, AppConfig.GetShowCompoundColumn("intensity_threshold"));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Hiding sets the width to zero and keeps the column in the grid. Showing restores the
        /// recorded width, or 80 if none is valid.
        /// </summary>
        private void SetConfiguredColumnVisible(GridViewColumn column, bool visible)
        {
            if (column == null)
                return;

            // Makes sure a width is recorded before a hide can set it to zero.
            RegisterConfiguredColumnWidth(column);
            if (visible)
            {
                double width;
                if (!configuredColumnOriginalWidths.TryGetValue(column, out width) || width <= 0d || double.IsNaN(width))
                    width = 80d;

                column.Width = width;
                return;
            }

            column.Width = 0d;
        }

        /// <summary>
        /// Reads the dark-mode setting once and themes the shell, both list views and the comment
        /// editor. An exception stops the remaining steps and is ignored.
        /// </summary>
        private void ApplyDarkMode()
        {
            try
            {
                bool darkMode = AppConfig.GetDarkModeEnabled();
                ApplyShellTheme(darkMode);
                ApplyListViewTheme(listViewSamples, darkMode, false, HorizontalAlignment.Center);
                ApplyListViewTheme(listViewCompound, darkMode, true, HorizontalAlignment.Left);
                ApplyComment2EditorTheme(darkMode);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Replaces the brushes stored in the window's resources under these three keys, so
        /// anything that looks them up gets the new colours.
        /// </summary>
        private void ApplyComment2EditorTheme(bool darkMode)
        {
            Resources["CompoundComment2EditorBackgroundBrush"] = darkMode ? MakeBrush(28, 28, 28) : Brushes.White;
            Resources["CompoundComment2EditorForegroundBrush"] = darkMode ? Brushes.White : Brushes.Black;
            Resources["CompoundComment2EditorBorderBrush"] = darkMode ? MakeBrush(96, 96, 96) : MakeBrush(122, 122, 122);
        }

        private void ApplyShellTheme(bool darkMode)
        {
            // The title bar and dock chrome are themed before the element brushes.
            ApplyWindowTitleBarTheme(darkMode);
            ApplyDockChromeTheme(darkMode);

            Brush dockBackground = darkMode ? MakeBrush(24, 24, 24) : Brushes.White;
            Brush rootBackground = darkMode ? MakeBrush(22, 22, 22) : MakeBrush(240, 240, 240);
            Brush statusBackground = darkMode ? MakeBrush(30, 30, 30) : MakeBrush(232, 232, 232);
            Brush foreground = darkMode ? MakeBrush(235, 235, 235) : Brushes.Black;

            // Each named element is null-checked and skipped if absent.
            if (MainDockPanel != null)
                MainDockPanel.Background = dockBackground;

            if (MainRootGrid != null)
                MainRootGrid.Background = rootBackground;

            if (MainMenu != null)
            {
                MainMenu.Background = darkMode ? MakeBrush(30, 30, 30) : CreateLightMenuBackground();
                MainMenu.Foreground = foreground;
                ApplyMenuSystemColorResources(MainMenu, darkMode);
                // Installed as implicit styles keyed by type inside the menu's resources, so they
                // apply to every MenuItem and Separator under the menu.
                MainMenu.Resources[typeof(MenuItem)] = CreateMenuItemStyle(darkMode);
                MainMenu.Resources[typeof(Separator)] = CreateSeparatorStyle(darkMode);
            }

            if (MainStatusBar != null)
            {
                MainStatusBar.Background = statusBackground;
                MainStatusBar.Foreground = foreground;
            }

            if (TextBlockOperationStatus != null)
                TextBlockOperationStatus.Foreground = foreground;

            ApplySplitterTheme(darkMode);
            ApplyScrollBarTheme(darkMode);
        }

        /// <summary>
        /// Returns without effect until the window has a handle, which is why OnSourceInitialized
        /// calls ApplyDarkMode again.
        /// </summary>
        private void ApplyWindowTitleBarTheme(bool darkMode)
        {
            try
            {
                IntPtr handle = new WindowInteropHelper(this).Handle;
                if (handle == IntPtr.Zero)
                    return;

                int useDarkMode = darkMode ? 1 : 0;
                int attributeSize = Marshal.SizeOf(typeof(int));
                // Both attribute ids are set, so whichever one the running OS recognises takes
                // effect. The return codes are not checked, and exceptions are ignored.
                DwmSetWindowAttribute(handle, DwmwaUseImmersiveDarkMode, ref useDarkMode, attributeSize);
                DwmSetWindowAttribute(handle, DwmwaUseImmersiveDarkModeBefore20h1, ref useDarkMode, attributeSize);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Overrides the system colour keys only within the menu's resource scope, so templates
        /// that use system brushes pick up dark colours. Light mode puts the current system brushes
        /// back.
        /// </summary>
        private static void ApplyMenuSystemColorResources(Menu menu, bool darkMode)
        {
            if (menu == null)
                return;

            menu.Resources[SystemColors.HighlightBrushKey] = darkMode ? CreateDarkMenuHoverBackgroundBrush() : SystemColors.HighlightBrush;
            menu.Resources[SystemColors.HighlightTextBrushKey] = darkMode ? Brushes.White : SystemColors.HighlightTextBrush;
            menu.Resources[SystemColors.ControlBrushKey] = darkMode ? MakeBrush(30, 30, 30) : SystemColors.ControlBrush;
            menu.Resources[SystemColors.ControlTextBrushKey] = darkMode ? MakeBrush(235, 235, 235) : SystemColors.ControlTextBrush;
            menu.Resources[SystemColors.MenuBrushKey] = darkMode ? MakeBrush(30, 30, 30) : SystemColors.MenuBrush;
            menu.Resources[SystemColors.MenuTextBrushKey] = darkMode ? MakeBrush(235, 235, 235) : SystemColors.MenuTextBrush;
            menu.Resources[SystemColors.WindowBrushKey] = darkMode ? MakeBrush(30, 30, 30) : SystemColors.WindowBrush;
            menu.Resources[SystemColors.WindowTextBrushKey] = darkMode ? MakeBrush(235, 235, 235) : SystemColors.WindowTextBrush;
        }
    }
}
