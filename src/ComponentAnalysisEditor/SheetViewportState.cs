/*
 * Saves and restores each worksheet's on-screen view in a SpreadsheetGear workbook view: the
 * active sheet, selection, scroll position, zoom, freeze or split layout, pane scroll positions
 * and, when requested, column widths and row heights. Capture and restore both hold the view's
 * lock while they read or write. Restore matches sheets by name and assigns a property only when
 * its current value differs, so unchanged sheets are left alone. Widths and heights are stored as
 * runs of equal size found by bisecting the sheet's rows or columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SpreadsheetGear;
using SpreadsheetGear.Windows.Controls;

namespace ComponentAnalysisEditor
{
    internal sealed class SheetViewportState
    {
        /// <summary>
        /// Per-sheet view data. `Widths` and `Heights` stay null unless the dimensions were
        /// captured.
        /// </summary>
        private sealed class SheetState
        {
            internal string Name;
            internal string Selection, ActiveCell;
            internal int Row, Column, Zoom, ActiveArea;
            internal int SplitRows, SplitColumns;
            internal double SplitHorizontal, SplitVertical;
            internal bool Frozen;
            internal int ActivePane;
            internal int[] PaneRows, PaneColumns;
            internal List<DimensionSpan> Widths, Heights;
        }
        /// <summary>
        /// An inclusive run of row or column indexes that share one size.
        /// </summary>
        private sealed class DimensionSpan
        {
            internal int First, Last;
            internal double Size;
        }
        private readonly List<SheetState> sheets = new List<SheetState>();
        private string activeSheet;

        /// <summary>
        /// Clears freezing and the pixel splits on every worksheet in the workbook.
        /// </summary>
        internal static void InitializeUnfrozenLayout(IWorkbook workbook)
        {
            foreach (IWorksheet worksheet in workbook.Worksheets)
            {
                IWorksheetWindowInfo info = worksheet.WindowInfo;
                info.FreezePanes = false;
                info.SplitHorizontal = 0;
                info.SplitVertical = 0;
            }
        }

        internal string ActiveWorksheetName { get { return activeSheet; } }

        internal static SheetViewportState Capture(WorkbookView view)
        {
            return CaptureCore(view, false);
        }

        internal static SheetViewportState CaptureLayout(WorkbookView view)
        {
            return CaptureCore(view, true);
        }

        private static SheetViewportState CaptureCore(WorkbookView view, bool includeDimensions)
        {
            SheetViewportState result = new SheetViewportState();
            view.GetLock();
            try
            {
                result.activeSheet = view.ActiveWorksheet?.Name;
                // With no workbook, only the active sheet name is kept and the sheet list stays
                // empty, so a later `Restore` does nothing.
                if (view.ActiveWorkbook == null) return result;
                foreach (IWorksheet worksheet in view.ActiveWorkbook.Worksheets)
                {
                    IWorksheetWindowInfo info = worksheet.WindowInfo;
                    SheetState state = new SheetState
                    {
                        Name = worksheet.Name,
                        Selection = info.RangeSelection?.Address,
                        ActiveCell = info.ActiveCell?.Address,
                        ActiveArea = info.ActiveCellAreaIndex,
                        Row = info.ScrollRow, Column = info.ScrollColumn, Zoom = info.Zoom,
                        SplitRows = info.SplitRows, SplitColumns = info.SplitColumns,
                        SplitHorizontal = info.SplitHorizontal,
                        SplitVertical = info.SplitVertical,
                        Frozen = info.FreezePanes,
                        ActivePane = info.ActivePane.Index,
                        PaneRows = new int[info.Panes.Count],
                        PaneColumns = new int[info.Panes.Count]
                    };
                    // Pane scroll positions are stored by index, because the number of panes
                    // depends on the split or freeze state.
                    for (int i = 0; i < info.Panes.Count; i++)
                    {
                        state.PaneRows[i] = info.Panes[i].ScrollRow;
                        state.PaneColumns[i] = info.Panes[i].ScrollColumn;
                    }
                    // Only `CaptureLayout` records sizes, since scanning the rows and columns
                    // costs more than reading the window properties.
                    if (includeDimensions)
                    {
                        state.Widths = CaptureDimensions(worksheet, true);
                        state.Heights = CaptureDimensions(worksheet, false);
                    }
                    result.sheets.Add(state);
                }
            }
            finally { view.ReleaseLock(); }
            return result;
        }

        internal void Restore(WorkbookView view)
        {
            Restore(view, true);
        }

        /// <summary>
        /// Passing `false` for `restoreActiveWorksheet` restores every sheet's view but leaves the
        /// current active sheet in place.
        /// </summary>
        internal void Restore(WorkbookView view, bool restoreActiveWorksheet)
        {
            view.GetLock();
            try
            {
                // The active sheet is switched by name and only if it is not already active. A
                // saved name that no longer exists is ignored.
                if (view.ActiveWorkbook == null) return;
                if (restoreActiveWorksheet && !string.IsNullOrEmpty(activeSheet))
                {
                    foreach (IWorksheet worksheet in view.ActiveWorkbook.Worksheets)
                        if (worksheet.Name == activeSheet &&
                            !ReferenceEquals(view.ActiveWorksheet, worksheet))
                            view.ActiveWorksheet = worksheet;
                }

                // Saved sheets are matched to live sheets by name. Saved sheets that no longer
                // exist are skipped, and new sheets are left untouched.
                foreach (SheetState state in sheets)
                {
                    foreach (IWorksheet worksheet in view.ActiveWorkbook.Worksheets)
                    {
                        if (worksheet.Name != state.Name) continue;
                        IWorksheetWindowInfo info = worksheet.WindowInfo;
                        // Sizes are applied before the panes and the scroll position, so the later
                        // positions apply to the restored row and column sizes.
                        RestoreDimensions(worksheet, state.Widths, true);
                        RestoreDimensions(worksheet, state.Heights, false);
                        // The layout is rebuilt only when the freeze mode differs, or when the
                        // measure used by that mode differs: row and column counts for frozen
                        // panes, pixel offsets for a plain split.
                        if (info.FreezePanes != state.Frozen ||
                            (state.Frozen
                                ? info.SplitRows != state.SplitRows ||
                                  info.SplitColumns != state.SplitColumns
                                : info.SplitHorizontal != state.SplitHorizontal ||
                                  info.SplitVertical != state.SplitVertical))
                        {
                            // Unfreezing first lets the new split counts take effect before
                            // freezing again.
                            info.FreezePanes = false;
                            if (state.Frozen)
                            {
                                info.SplitRows = state.SplitRows;
                                info.SplitColumns = state.SplitColumns;
                                info.FreezePanes = true;
                            }
                            else
                            {
                                // SpreadsheetGear applies a pixel split while frozen.
                                // Change the mode in a clean state, then set the pixel split.
                                info.SplitHorizontal = state.SplitHorizontal;
                                info.SplitVertical = state.SplitVertical;
                            }
                        }
                        if (info.Zoom != state.Zoom) info.Zoom = state.Zoom;
                        // The selection is restored only when both the range and the active cell
                        // were captured, with the active cell placed in the saved area index.
                        if (!string.IsNullOrEmpty(state.Selection) &&
                            !string.IsNullOrEmpty(state.ActiveCell) &&
                            (info.RangeSelection?.Address != state.Selection ||
                             info.ActiveCell?.Address != state.ActiveCell ||
                             info.ActiveCellAreaIndex != state.ActiveArea))
                            info.SetSelection(worksheet.Cells[state.Selection],
                                worksheet.Cells[state.ActiveCell], state.ActiveArea);
                        if (info.ScrollRow != state.Row) info.ScrollRow = state.Row;
                        if (info.ScrollColumn != state.Column) info.ScrollColumn = state.Column;
                        // A saved pane index is used only if it is valid for the current pane
                        // count.
                        if (state.ActivePane >= 0 && state.ActivePane < info.Panes.Count &&
                            info.ActivePane.Index != state.ActivePane)
                            info.Panes[state.ActivePane].Activate();
                        // Only pane indexes present in both the saved and the live layout are
                        // restored.
                        for (int i = 0; i < Math.Min(info.Panes.Count, state.PaneRows.Length); i++)
                        {
                            if (info.Panes[i].ScrollRow != state.PaneRows[i])
                                info.Panes[i].ScrollRow = state.PaneRows[i];
                            if (info.Panes[i].ScrollColumn != state.PaneColumns[i])
                                info.Panes[i].ScrollColumn = state.PaneColumns[i];
                        }
                    }
                }
            }
            finally { view.ReleaseLock(); }
        }

        /// <summary>
        /// Scans the whole row or column range of the sheet, from index 0 to the last index.
        /// </summary>
        private static List<DimensionSpan> CaptureDimensions(IWorksheet sheet, bool columns)
        {
            List<DimensionSpan> result = new List<DimensionSpan>();
            CaptureDimensionSpan(sheet, columns, 0,
                (columns ? sheet.Cells.ColumnCount : sheet.Cells.RowCount) - 1, result);
            return result;
        }

        private static IRange DimensionRange(IWorksheet sheet, bool columns, int first, int last)
        {
            return columns
                ? sheet.Cells[0, first, 0, last]
                : sheet.Cells[first, 0, last, 0];
        }

        /// <summary>
        /// Bisects the range until each piece has a single size, then merges it with the previous
        /// run when they touch and match. Example with columns 0–7 where column 2 is 20 wide and
        /// the rest are 8: 0–1 gives run (0,1,8), then 2 gives (2,2,20), 3 gives (3,3,8), and 4–7
        /// merges into (3,7,8).
        /// </summary>
        private static void CaptureDimensionSpan(
            IWorksheet sheet, bool columns, int first, int last,
            List<DimensionSpan> result)
        {
            IRange range = DimensionRange(sheet, columns, first, last);
            // A single row or column always counts as uniform, which ends the recursion.
            bool uniform = first == last ||
                (columns ? range.ColumnWidthDefined : range.RowHeightDefined);
            if (uniform)
            {
                double size = columns ? range.ColumnWidth : range.RowHeight;
                DimensionSpan previous = result.Count == 0 ? null : result[result.Count - 1];
                if (previous != null && previous.Last + 1 == first && previous.Size == size)
                    previous.Last = last;
                else
                    result.Add(new DimensionSpan { First = first, Last = last, Size = size });
                return;
            }
            // Integer midpoint. For example, first 4 and last 7 give middle 5, so the halves 4–5
            // and 6–7 are scanned in ascending order, which keeps the runs sorted for merging.
            int middle = first + (last - first) / 2;
            CaptureDimensionSpan(sheet, columns, first, middle, result);
            CaptureDimensionSpan(sheet, columns, middle + 1, last, result);
        }

        private static void RestoreDimensions(
            IWorksheet sheet, List<DimensionSpan> dimensions, bool columns)
        {
            // Null when the state was taken with `Capture` rather than `CaptureLayout`, so sizes
            // are left as they are.
            if (dimensions == null) return;
            foreach (DimensionSpan span in dimensions)
            {
                IRange range = DimensionRange(sheet, columns, span.First, span.Last);
                if (columns)
                {
                    // A run is written when the range has no single width or when its width
                    // differs from the saved size.
                    if (!range.ColumnWidthDefined || range.ColumnWidth != span.Size)
                        range.ColumnWidth = span.Size;
                }
                else if (!range.RowHeightDefined || range.RowHeight != span.Size)
                    range.RowHeight = span.Size;
            }
        }
    }
}
