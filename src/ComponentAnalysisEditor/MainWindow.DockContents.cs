/*
 * Builds and maintains the main window's docking layout. There are three permanent panes (samples,
 * compounds and chromatogram) and three optional panes (edit sheet, report sheet and calibration
 * curve), each an AvalonDock anchorable found by its content id. An optional pane gets its content
 * by creating a window, lifting that window's content out and putting it into the anchorable,
 * after closing the previous window; a sheet's viewport is captured before this and restored after
 * the new view loads. Data changes refresh the report sheet at once and fold edit sheet refreshes
 * into one background dispatcher callback, after which a requested calibration curve is rebuilt.
 * Optional panes get a one-time initial placement per content id, and that record is cleared
 * whenever the default layout is rebuilt.
 */
using AvalonDock;
using AvalonDock.Layout;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using ProgressBar = System.Windows.Controls.ProgressBar;
using Forms = System.Windows.Forms;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Label = System.Windows.Controls.Label;
using ListView = System.Windows.Controls.ListView;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using System.Windows.Automation;
using System.Windows.Markup;

namespace ComponentAnalysisEditor
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Replaces the whole layout with the default arrangement: samples on the left at 340 wide,
        /// and on the right a vertical stack of compounds, chromatogram and a tabbed pane holding
        /// the three optional views, which start hidden. Anchorables of the old layout are dropped
        /// along with the old root.
        /// </summary>
        private void BuildDefaultDockLayout()
        {
            // Clearing the placement records makes optional panes shown after a rebuild get their
            // initial placement again. Placement callbacks queued for old anchorables then no
            // longer find them in the layout and do nothing.
            initiallyPlacedDockContents.Clear();
            pendingInitialDockPlacements.Clear();
            var samples = new LayoutAnchorablePane(CreateDockContent(SamplesContentId, "Sample", listViewSamples, 340, 650))
            {
                DockWidth = new GridLength(340)
            };
            var compounds = new LayoutAnchorablePane(CreateDockContent(PeaksContentId, "Compound", CompoundWorkspace, 850, 300))
            {
                DockHeight = new GridLength(300)
            };
            var chromatogram = new LayoutAnchorablePane(CreateDockContent(ChromatogramContentId, "Chromatogram", chromatogramWorkspace, 900, 600));
            var sheetGroup = new LayoutAnchorablePane();
            // A view that has not been created yet is replaced by placeholder text until the Edit
            // menu opens it; existing views are reused rather than recreated.
            sheetGroup.Children.Add(CreateDockContent(EditSheetContentId, "Edit sheet", editSheetView ?? CreatePlaceholder("Open Edit sheet from the Edit menu."), 900, 620));
            sheetGroup.Children.Add(CreateDockContent(ReportSheetContentId, "Report sheet", reportSheetView ?? CreatePlaceholder("Open Report sheet from the Edit menu."), 900, 620));
            sheetGroup.Children.Add(CreateDockContent(CalibrationCurveContentId, "Calibration Curve", calibrationCurveView ?? CreatePlaceholder("Open Calibration Curve from the Edit menu."), 980, 680));

            var rightTop = new LayoutPanel { Orientation = Orientation.Vertical };
            rightTop.Children.Add(compounds);
            rightTop.Children.Add(chromatogram);
            rightTop.Children.Add(sheetGroup);

            var mainPanel = new LayoutPanel { Orientation = Orientation.Horizontal };
            mainPanel.Children.Add(samples);
            mainPanel.Children.Add(rightTop);
            // The hide calls come after the new root is assigned, because FindDockContent searches
            // the current layout.
            dockingManager.Layout = new LayoutRoot { RootPanel = mainPanel };
            FindDockContent(EditSheetContentId)?.Hide();
            FindDockContent(ReportSheetContentId)?.Hide();
            FindDockContent(CalibrationCurveContentId)?.Hide();
        }

        /// <summary>
        /// Wraps a message in a padded, wrapping TextBlock. The foreground is a resource reference
        /// to DockChromeForeground, so it updates when that resource is replaced.
        /// </summary>
        private static System.Windows.Controls.Border CreatePlaceholder(string message)
        {
            var text = new System.Windows.Controls.TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
            };
            text.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, DockChromeForeground);
            return new System.Windows.Controls.Border
            {
                Padding = new Thickness(20),
                Child = text
            };
        }

        /// <summary>
        /// CanClose is false for every anchorable. Permanent ids also cannot be hidden or
        /// auto-hidden, while optional ones can be hidden and shown again.
        /// </summary>
        private static LayoutAnchorable CreateDockContent(string contentId, string title, object content, double floatingWidth, double floatingHeight)
        {
            return new LayoutAnchorable
            {
                ContentId = contentId,
                Title = title,
                Content = content,
                CanClose = false,
                CanHide = !IsPermanentDockContent(contentId),
                CanAutoHide = !IsPermanentDockContent(contentId),
                FloatingWidth = floatingWidth,
                FloatingHeight = floatingHeight
            };
        }

        /// <summary>
        /// A WPF element can have only one logical parent, so a view is removed from the Panel,
        /// Decorator or ContentControl that holds it before it is discarded. For other parent types
        /// and for null the element is left as is.
        /// </summary>
        private static void DetachFromParent(FrameworkElement element)
        {
            if (element?.Parent is Panel panel)
            {
                panel.Children.Remove(element);
            }
            else if (element?.Parent is Decorator decorator)
            {
                decorator.Child = null;
            }
            else if (element?.Parent is ContentControl control)
            {
                control.Content = null;
            }
        }

        /// <summary>
        /// Vetoes hiding a permanent pane and turns any close into a hide. A Copilot message is
        /// deferred at Background priority until after the hide has been processed.
        /// </summary>
        private void DockingManager_AnchorableHiding(object sender, AnchorableHidingEventArgs e)
        {
            // Hiding instead of closing keeps the anchorable in the layout, so FindDockContent
            // still finds it and Show can bring it back.
            e.CloseInsteadOfHide = false;
            if (IsPermanentDockContent(e.Anchorable.ContentId))
            {
                e.Cancel = true;
            }
            if (e.Cancel)
            {
                return;
            }
            var hidden = e.Anchorable;
            if (hidden.ContentId == CalibrationCurveContentId)
            {
                // Clearing the advice flag keeps a pending calibration message from appearing for
                // a pane the user has just hidden.
                calibrationCurveAdviceRequested = false;
            }
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Rechecking IsHidden means a pane shown again before this callback runs gets no
                // message; a closing or invisible window is skipped too.
                if (!IsVisible || Dispatcher.HasShutdownStarted || !hidden.IsHidden)
                {
                    return;
                }
                // Only the three optional panes map to message ids; any other id yields null and
                // no message.
                var messageId = hidden.ContentId == EditSheetContentId ? "edit_spread_sheet_hidden"
                    : hidden.ContentId == ReportSheetContentId ? "report_spread_sheet_hidden"
                    : hidden.ContentId == CalibrationCurveContentId ? "calibration_curve_hidden"
                    : null;
                if (messageId != null)
                {
                    CopilotService.ShowMessage(messageId, this);
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// This test drives CanHide and CanAutoHide, the hiding veto, the visibility repair and the
        /// skipping of initial placement.
        /// </summary>
        private static bool IsPermanentDockContent(string contentId)
        {
            return contentId == SamplesContentId || contentId == PeaksContentId || contentId == ChromatogramContentId;
        }

        /// <summary>
        /// Shows hidden permanent panes, takes auto-hidden ones out of auto-hide and locks their
        /// flags again. Ids that are not in the layout are skipped.
        /// </summary>
        private void EnsurePermanentDockContentsVisible()
        {
            foreach (var contentId in new[] { SamplesContentId, PeaksContentId, ChromatogramContentId })
            {
                var content = FindDockContent(contentId);
                if (content == null)
                {
                    continue;
                }
                if (content.IsHidden)
                {
                    content.Show();
                }
                if (content.IsAutoHidden)
                {
                    content.ToggleAutoHide();
                }
                // The flags are set explicitly because an existing anchorable keeps whatever
                // values it carries, whatever IsPermanentDockContent says.
                content.CanClose = false;
                content.CanHide = false;
                content.CanAutoHide = false;
            }
        }

        private void MenuItemShowCalibrationCurve_Click(object sender, RoutedEventArgs e)
        {
            ShowCalibrationCurveDock();
        }

        private void MenuItemResetDockLayout_Click(object sender, RoutedEventArgs e)
        {
            // The rebuild also hides the optional panes and clears the initial-placement records.
            BuildDefaultDockLayout();
            CopilotService.ShowMessage("layout_reset", this);
        }

        /// <summary>
        /// Rebuilds the default layout when any of the six anchorables is missing, so later lookups
        /// by id can count on all six; a complete layout is left untouched.
        /// </summary>
        private void EnsureSupplementaryDockContentsExist()
        {
            if (FindDockContent(EditSheetContentId) == null
                || FindDockContent(ReportSheetContentId) == null
                || FindDockContent(CalibrationCurveContentId) == null
                || FindDockContent(SamplesContentId) == null
                || FindDockContent(PeaksContentId) == null
                || FindDockContent(ChromatogramContentId) == null)
            {
                BuildDefaultDockLayout();
            }
        }

        /// <summary>
        /// Resets each pane to its fixed title; ids missing from the layout are skipped by
        /// SetDockTitle.
        /// </summary>
        private void NormalizeDockTitles()
        {
            SetDockTitle(SamplesContentId, "Sample");
            SetDockTitle(PeaksContentId, "Compound");
            SetDockTitle(ChromatogramContentId, "Chromatogram");
            SetDockTitle(EditSheetContentId, "Edit sheet");
            SetDockTitle(ReportSheetContentId, "Report sheet");
            SetDockTitle(CalibrationCurveContentId, "Calibration Curve");
        }

        private void SetDockTitle(string contentId, string title)
        {
            var content = FindDockContent(contentId);
            if (content != null)
            {
                content.Title = title;
            }
        }

        private void ShowEditSheetDock()
        {
            // Nothing happens unless lisencefile is true.
            if (!lisencefile)
            {
                return;
            }
            // The edit sheet window is created only on the first show; later shows reuse it and
            // its current viewport.
            if (editSheetWindow == null)
            {
                RefreshEditSheetDock();
            }
            ShowDockContent(EditSheetContentId);
            CopilotService.ShowSpreadsheetMessage("edit_spread_sheet", this);
        }

        private void ShowReportSheetDock()
        {
            if (!lisencefile)
            {
                return;
            }
            // Unlike the edit sheet, the report sheet is refreshed on every show. The window is
            // recreated only when it is missing or IsLiveReportClosed; otherwise a live
            // synchronization is requested.
            RefreshReportSheetDock();
            ShowDockContent(ReportSheetContentId);
            CopilotService.ShowSpreadsheetMessage("report_spread_sheet", this);
        }

        /// <summary>
        /// Builds the curve for the compound selected in listViewCompound through the report sheet
        /// and puts either the curve or a placeholder with the failure reason into the calibration
        /// pane. With activate true it also shows the pane and asks for an advice message; with
        /// false, as from synchronization callbacks, it only refreshes content.
        /// calibrationCurveRequested is never cleared here, so later data changes keep rebuilding
        /// the curve.
        /// </summary>
        private void ShowCalibrationCurveDock(bool activate = true)
        {
            if (!lisencefile)
            {
                return;
            }
            calibrationCurveRequested = true;
            if (activate)
            {
                calibrationCurveAdviceRequested = true;
            }
            // The report sheet must exist before TryCreateCalibrationCurveForCompound. The
            // synchronization callback re-enters here with activate false, and then no further
            // refresh is started because the window already exists.
            if (reportSheetWindow == null || activate)
            {
                RefreshReportSheetDock();
            }
            var selected = listViewCompound.SelectedItem as WpfCompoundView.CompoundViewData;
            // With no selection, a null id and comment are passed; success and the failure reason
            // come back through created and message.
            var created = reportSheetWindow.TryCreateCalibrationCurveForCompound(selected?.Id, selected?.Comment, out var model, out var message);
            if (!created)
            {
                // On failure the previous curve window is closed and both fields are cleared, so
                // no stale curve stays in the pane or in the fields.
                CloseHostedWindow(calibrationCurveWindow, calibrationCurveView);
                calibrationCurveWindow = null;
                calibrationCurveView = null;
                ReplaceDockContent(CalibrationCurveContentId, CreatePlaceholder("Calibration Curve: " + message));
            }
            else
            {
                CloseHostedWindow(calibrationCurveWindow, calibrationCurveView);
                calibrationCurveWindow = new CalibrationCurveWindow(model);
                calibrationCurveView = TakeWindowContent(calibrationCurveWindow);
                ReplaceDockContent(CalibrationCurveContentId, calibrationCurveView);
            }
            if (activate)
            {
                ShowDockContent(CalibrationCurveContentId);
            }
            // While IsLiveReportPending is true, the advice flag stays set and an activating call
            // shows "calibration_waiting". Example: a menu click starts a refresh and shows the
            // waiting message, then the synchronization callback calls with activate false and, no
            // longer pending, shows the curve or unavailable message.
            if (calibrationCurveAdviceRequested && !reportSheetWindow.IsLiveReportPending)
            {
                calibrationCurveAdviceRequested = false;
                if (created)
                {
                    // The compound is named by the model comment when it is not blank, else by the
                    // selected id, else by "-".
                    CopilotService.ShowMessage("calibration_curve", this, "compound", !string.IsNullOrWhiteSpace(model.Comment) ? model.Comment : (selected?.Id ?? "-"), "points", model.Points.Count.ToString());
                }
                else
                {
                    CopilotService.ShowMessage("calibration_unavailable", this, "reason", message);
                }
            }
            else if (activate)
            {
                CopilotService.ShowMessage("calibration_waiting", this);
            }
        }

        /// <summary>
        /// Both entry points below rebuild from the current compound selection through the
        /// activating overload.
        /// </summary>
        public void ShowCalibrationCurveDock(CalibrationCurveModel model)
        {
            ShowCalibrationCurveDock();
        }

        internal void ShowSelectedCompoundCalibrationCurve()
        {
            ShowCalibrationCurveDock();
        }

        /// <summary>
        /// The old viewport is captured before the old window is closed. A fresh Window2 is then
        /// built, its content moved into the pane and the viewport restored.
        /// </summary>
        private void RefreshEditSheetDock()
        {
            var viewport = editSheetWindow?.CaptureLayoutForDocking();
            CloseHostedWindow(editSheetWindow, editSheetView);
            editSheetWindow = new Window2();
            editSheetView = TakeWindowContent(editSheetWindow);
            ReplaceDockContent(EditSheetContentId, editSheetView);
            RestoreEditSheetSelectionAfterHosting(viewport);
        }

        private void RefreshReportSheetDock()
        {
            RefreshReportSheetDockForChanges(null);
        }

        /// <summary>
        /// Null changes means full synchronization. A recreated window drops the change set, since
        /// a new sheet has no earlier data to patch.
        /// </summary>
        private void RefreshReportSheetDockForChanges(IReadOnlyCollection<CompoundData> changes)
        {
            if (reportSheetWindow == null || reportSheetWindow.IsLiveReportClosed)
            {
                var viewport = reportSheetWindow?.CaptureLayoutForDocking();
                CloseHostedWindow(reportSheetWindow, reportSheetView);
                reportSheetWindow = new Window4();
                reportSheetView = TakeWindowContent(reportSheetWindow);
                ReplaceDockContent(ReportSheetContentId, reportSheetView);
                RestoreReportSheetSelectionAfterHosting(viewport);
                changes = null;
            }
            // The report sheet runs this after synchronizing; it rebuilds the curve without
            // activating, and only if one was requested.
            Action showCalibration = () =>
            {
                if (calibrationCurveRequested)
                {
                    ShowCalibrationCurveDock(activate: false);
                }
            };
            if (changes == null)
            {
                reportSheetWindow.RequestLiveReportSynchronization(showCalibration);
            }
            else
            {
                reportSheetWindow.RequestLiveReportSynchronizationForChanges(changes, showCalibration);
            }
        }

        /// <summary>
        /// Without a viewport, as on first creation, there is nothing to restore. The viewport is
        /// applied at once and again after the view loads; the second pass is skipped if the window
        /// has been replaced in the meantime.
        /// </summary>
        private void RestoreEditSheetSelectionAfterHosting(SheetViewportState viewport)
        {
            if (viewport == null)
            {
                return;
            }
            var target = editSheetWindow;
            target.RestoreViewportForDocking(viewport);
            RestoreViewportAfterLoaded(editSheetView, () =>
            {
                if (ReferenceEquals(editSheetWindow, target))
                {
                    target.RestoreViewportForDocking(viewport);
                }
            });
        }

        /// <summary>
        /// Without a viewport, the active worksheet falls back to savedReportWorksheetName. A
        /// deferred pass after load applies it again, unless the report window has been replaced by
        /// then.
        /// </summary>
        private void RestoreReportSheetSelectionAfterHosting(SheetViewportState viewport)
        {
            var target = reportSheetWindow;
            var worksheetName = viewport?.ActiveWorksheetName ?? savedReportWorksheetName;
            if (viewport != null)
            {
                target.RestoreViewportForDocking(viewport);
            }
            else
            {
                target.RestoreActiveWorksheetForDocking(worksheetName);
            }
            // The deferred pass uses the worksheet that is actually active after the immediate
            // restore, or "Summary" when none is reported.
            worksheetName = target.GetActiveWorksheetNameForDocking() ?? "Summary";
            RestoreViewportAfterLoaded(reportSheetView, () =>
            {
                if (!ReferenceEquals(reportSheetWindow, target))
                {
                    return;
                }
                if (viewport != null)
                {
                    target.RestoreViewportForDocking(viewport, worksheetName);
                }
                else
                {
                    target.RestoreActiveWorksheetForDocking(worksheetName);
                }
            });
        }

        /// <summary>
        /// A loaded view gets the restore queued at Loaded priority. Otherwise a one-shot Loaded
        /// handler unsubscribes itself and queues it, so the restore runs once after the first
        /// load.
        /// </summary>
        private void RestoreViewportAfterLoaded(FrameworkElement view, Action restore)
        {
            if (view.IsLoaded)
            {
                Dispatcher.BeginInvoke(restore, System.Windows.Threading.DispatcherPriority.Loaded);
                return;
            }
            void Handler(object sender, RoutedEventArgs args)
            {
                view.Loaded -= Handler;
                Dispatcher.BeginInvoke(restore, System.Windows.Threading.DispatcherPriority.Loaded);
            }
            view.Loaded += Handler;
        }

        /// <summary>
        /// Clearing the window's Content frees the element to take a new parent. A window without
        /// FrameworkElement content yields a placeholder instead.
        /// </summary>
        private static FrameworkElement TakeWindowContent(Window window)
        {
            var content = window.Content as FrameworkElement;
            window.Content = null;
            return content ?? CreatePlaceholder("This view has no display content.");
        }

        /// <summary>
        /// Either argument may be null. The view is detached before the window closes, and any
        /// exception from Close is discarded so the replacement goes on.
        /// </summary>
        private static void CloseHostedWindow(Window window, FrameworkElement view)
        {
            if (view != null)
            {
                DetachFromParent(view);
            }
            if (window != null)
            {
                try { window.Close(); } catch { }
            }
        }

        /// <summary>
        /// Demonstration input settings are lifted from the outgoing content and, while a
        /// demonstration runs, applied to the incoming one, so the new view matches. An unknown id
        /// does nothing.
        /// </summary>
        private void ReplaceDockContent(string contentId, object newContent)
        {
            var content = FindDockContent(contentId);
            if (content != null)
            {
                RestoreDemonstrationInput(content.Content as System.Windows.UIElement);
                content.Content = newContent;
                if (demonstrationRunning)
                {
                    DisableDemonstrationInput(newContent as System.Windows.UIElement);
                }
            }
        }

        /// <summary>
        /// Pushes model changes to both sheets at once; null changes means a full refresh. The edit
        /// sheet that produced the change, passed as source, is not refreshed again. Nothing runs
        /// while the window is invisible or shutting down.
        /// </summary>
        internal void SynchronizeAnalysisSheets(Window2 source = null, IReadOnlyCollection<CompoundData> changes = null)
        {
            if (!IsVisible || Dispatcher.HasShutdownStarted)
            {
                return;
            }
            if (editSheetWindow != null && !ReferenceEquals(source, editSheetWindow))
            {
                if (changes == null)
                {
                    editSheetWindow.RefreshAnalysisDataFromModel();
                }
                else
                {
                    editSheetWindow.RefreshAnalysisDataForChanges(changes);
                }
            }
            if (reportSheetWindow != null)
            {
                RefreshReportSheetDockForChanges(changes);
            }
        }

        private void QueueDockedSheetSynchronization()
        {
            QueueDockedSheetSynchronizationCore(null);
        }

        /// <summary>
        /// Widens the selection: within each owning sample, every compound whose CommentBaseName
        /// matches a selected one, ignoring case, is added. Compounds without OwnerSample stay on
        /// their own, and a null selection counts as empty.
        /// </summary>
        private void QueueSelectedSheetSynchronization()
        {
            var selected = (UIManager.Instance.CurrentSelectedCompounds ?? new List<CompoundData>())
                .Where(d => d != null)
                .ToList();
            var changes = new HashSet<CompoundData>(selected);
            foreach (var group in selected.Where(d => d.OwnerSample != null).GroupBy(d => d.OwnerSample))
            {
                var bases = new HashSet<string>(
                    group.Select(TransitionSettings.CommentBaseName),
                    StringComparer.OrdinalIgnoreCase);
                foreach (var compound in group.Key.Data ?? new List<CompoundData>())
                {
                    if (compound != null && bases.Contains(TransitionSettings.CommentBaseName(compound)))
                    {
                        changes.Add(compound);
                    }
                }
            }
            QueueDockedSheetSynchronizationCore(changes);
        }

        /// <summary>
        /// The report sheet refreshes right away, while edit sheet refreshes are folded into one
        /// Background callback. While one is queued, a null call turns the pending set into a full
        /// refresh and later sets are merged; once null it stays null. Example: {A} then {B} gives
        /// one refresh with {A,B}; {A}, null, {B} gives one full refresh.
        /// </summary>
        private void QueueDockedSheetSynchronizationCore(IReadOnlyCollection<CompoundData> changes)
        {
            if (reportSheetWindow != null)
            {
                RefreshReportSheetDockForChanges(changes);
            }
            if (sheetSynchronizationQueued)
            {
                if (changes == null)
                {
                    pendingKnownSheetChanges = null;
                }
                else
                {
                    pendingKnownSheetChanges?.UnionWith(changes);
                }
                return;
            }
            pendingKnownSheetChanges = changes == null ? null : new HashSet<CompoundData>(changes);
            sheetSynchronizationQueued = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The flag and pending set are cleared before refreshing, so calls made during the
                // refresh queue a new callback.
                sheetSynchronizationQueued = false;
                var knownChanges = pendingKnownSheetChanges;
                pendingKnownSheetChanges = null;
                if (editSheetWindow != null)
                {
                    if (knownChanges == null)
                    {
                        editSheetWindow.RefreshAnalysisDataFromModel();
                    }
                    else
                    {
                        editSheetWindow.RefreshAnalysisDataForChanges(knownChanges);
                    }
                }
                if (calibrationCurveRequested)
                {
                    ShowCalibrationCurveDock(activate: false);
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// A missing anchorable triggers a default layout rebuild and a second lookup; a found one
        /// is shown, queued for initial placement and activated.
        /// </summary>
        private void ShowDockContent(string contentId)
        {
            var content = FindDockContent(contentId);
            if (content == null)
            {
                BuildDefaultDockLayout();
                content = FindDockContent(contentId);
            }
            content?.Show();
            if (content != null)
            {
                QueueInitialDockPlacement(content);
                content.IsActive = true;
            }
        }

        /// <summary>
        /// Placement is queued at most once per anchorable, since HashSet.Add returns false for
        /// duplicates, and only for optional panes not yet placed. It runs at ContextIdle, after
        /// the show has been processed, and skips anchorables since hidden or replaced by a
        /// rebuild.
        /// </summary>
        private void QueueInitialDockPlacement(LayoutAnchorable content)
        {
            if (IsPermanentDockContent(content.ContentId)
                || initiallyPlacedDockContents.Contains(content.ContentId)
                || !pendingInitialDockPlacements.Add(content))
            {
                return;
            }
            Dispatcher.BeginInvoke(new Action(() =>
                {
                    pendingInitialDockPlacements.Remove(content);
                    if (!ReferenceEquals(FindDockContent(content.ContentId), content) || content.IsHidden)
                    {
                        return;
                    }
                    ApplyInitialDockPlacement(content);
                    content.IsActive = true;
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// The edit and report sheets float, the report one offset by 50 so the two windows do not
        /// sit exactly on top of each other. The calibration curve docks beside the chromatogram.
        /// Recording the id means this happens once until the next rebuild.
        /// </summary>
        private void ApplyInitialDockPlacement(LayoutAnchorable content)
        {
            if (IsPermanentDockContent(content.ContentId) || initiallyPlacedDockContents.Contains(content.ContentId))
            {
                return;
            }
            if (content.ContentId == EditSheetContentId || content.ContentId == ReportSheetContentId)
            {
                if (content.IsAutoHidden)
                {
                    content.ToggleAutoHide();
                }
                SetInitialFloatingBounds(content, content.ContentId == ReportSheetContentId ? 50 : 0);
                content.Float();
            }
            else if (content.ContentId == CalibrationCurveContentId)
            {
                DockCalibrationBesideChromatogram(content);
            }
            initiallyPlacedDockContents.Add(content.ContentId);
        }

        /// <summary>
        /// The work area of the screen holding the window comes in device pixels and is converted
        /// to WPF units. Size is kept to at most 900 by 620 with an 80 margin, and at least 160 by
        /// 100. The position is 60 and 80 from the window's corner plus the offset, clamped inside
        /// the area.
        /// </summary>
        private void SetInitialFloatingBounds(LayoutAnchorable content, double offset)
        {
            var area = Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(this).Handle).WorkingArea;
            var workArea = new Rect(area.X, area.Y, area.Width, area.Height);
            PresentationSource source = PresentationSource.FromVisual(this);
            if (source?.CompositionTarget != null)
            {
                workArea.Transform(source.CompositionTarget.TransformFromDevice);
            }
            content.FloatingWidth = Math.Min(900, Math.Max(160, workArea.Width - 80));
            content.FloatingHeight = Math.Min(620, Math.Max(100, workArea.Height - 80));
            // Example at 100% scale: a 1920 by 1040 area, window at 100,50 and offset 50 give 900
            // by 620 at left 210 and top 180. Left or Top is NaN before the window has been
            // positioned, and then the work area corner is used.
            var baseLeft = double.IsNaN(Left) ? workArea.Left : Left;
            var baseTop = double.IsNaN(Top) ? workArea.Top : Top;
            content.FloatingLeft = Math.Max(workArea.Left, Math.Min(baseLeft + 60 + offset, workArea.Right - content.FloatingWidth));
            content.FloatingTop = Math.Max(workArea.Top, Math.Min(baseTop + 80 + offset, workArea.Bottom - content.FloatingHeight));
        }

        /// <summary>
        /// Puts the calibration pane right of the chromatogram pane at 0.7 star width, docking a
        /// floating chromatogram first. If the chromatogram's parent is not an anchorable pane,
        /// nothing happens.
        /// </summary>
        private void DockCalibrationBesideChromatogram(LayoutAnchorable content)
        {
            var chromatogram = FindDockContent(ChromatogramContentId);
            if (chromatogram.IsFloating)
            {
                chromatogram.Dock();
            }
            if (!(chromatogram.Parent is LayoutAnchorablePane pane))
            {
                return;
            }
            if (content.IsAutoHidden)
            {
                content.ToggleAutoHide();
            }
            // The anchorable leaves its current pane first because it can have only one parent.
            content.Parent?.RemoveChild(content);
            var calibrationPane = new LayoutAnchorablePane(content) { DockWidth = new GridLength(0.7, GridUnitType.Star) };
            // A chromatogram pane already in a horizontal container gets the new pane inserted
            // right after it. Otherwise, as in the default vertical stack, it is wrapped in a
            // horizontal group that takes over its size, splitting 1 to 0.7 star, which is about
            // 59% to 41%.
            if (pane.Parent is LayoutAnchorablePaneGroup parentGroup && parentGroup.Orientation == Orientation.Horizontal)
            {
                parentGroup.Children.Insert(parentGroup.Children.IndexOf(pane) + 1, calibrationPane);
            }
            else if (pane.Parent is LayoutPanel parentPanel && parentPanel.Orientation == Orientation.Horizontal)
            {
                parentPanel.Children.Insert(parentPanel.Children.IndexOf(pane) + 1, calibrationPane);
            }
            else
            {
                var group = new LayoutAnchorablePaneGroup { Orientation = Orientation.Horizontal, DockWidth = pane.DockWidth, DockHeight = pane.DockHeight };
                pane.Parent.ReplaceChild(pane, group);
                pane.DockWidth = new GridLength(1, GridUnitType.Star);
                group.Children.Add(pane);
                group.Children.Add(calibrationPane);
            }
            // Removes panes and groups left empty by the move.
            dockingManager.Layout.CollectGarbage();
        }

        /// <summary>
        /// Finds the first anchorable whose id matches ordinally; returns null when there is no
        /// docking manager, no layout or no match.
        /// </summary>
        private LayoutAnchorable FindDockContent(string contentId)
        {
            return dockingManager?.Layout?.Descendents().OfType<LayoutAnchorable>().FirstOrDefault(item => string.Equals(item.ContentId, contentId, StringComparison.Ordinal));
        }

        /// <summary>
        /// Maps each content id to its current content. Optional views without a field value fall
        /// back to the anchorable's content, which may be a placeholder or null.
        /// </summary>
        private Dictionary<string, object> GetDockContents()
        {
            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                [SamplesContentId] = listViewSamples,
                [PeaksContentId] = CompoundWorkspace,
                [ChromatogramContentId] = chromatogramWorkspace,
                [EditSheetContentId] = editSheetView ?? FindDockContent(EditSheetContentId)?.Content,
                [ReportSheetContentId] = reportSheetView ?? FindDockContent(ReportSheetContentId)?.Content,
                [CalibrationCurveContentId] = calibrationCurveView ?? FindDockContent(CalibrationCurveContentId)?.Content,
            };
        }
    }
}
