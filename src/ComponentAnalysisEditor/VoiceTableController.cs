/*
 * Lists the visible tables in the application's open windows (spreadsheet views, data grids and
 * list views) as one text line each with a short id, then runs select, read, write, clear, copy,
 * row, column and sheet operations on a table chosen by that id, with options given as a JSON
 * object. CaptureDescription has to run first, because it registers each table and stores a
 * TableShape snapshot of it. ExecuteAsync looks the id up, checks the control is still shown and
 * enabled, and compares the current workbook, rows, columns and headers with that snapshot. Only
 * then does it dispatch to the workbook, grid or list path. Spreadsheet changes run as commands
 * through the view's command manager so they join its undo history, while grid and list edits
 * drive the cell's own TextBox, ComboBox or CheckBox and its bindings.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using SpreadsheetGear;
using SpreadsheetGear.Commands;
using SpreadsheetGear.Windows.Controls;

namespace ComponentAnalysisEditor {
    internal sealed class VoiceTableController {
        /// <summary>
        /// Window whose dispatcher ExecuteAsync marshals onto; the application's dispatcher is used
        /// only when this is null.
        /// </summary>
        private readonly Window support;
        /// <summary>
        /// Counter behind the ids; it only grows, so an id pruned from the registry is never handed
        /// out again and a re-registered control gets a new one.
        /// </summary>
        private int nextId;
        /// <summary>
        /// Weak references keep the registry from holding closed controls alive; dead or hidden
        /// entries are pruned at the next CaptureDescription.
        /// </summary>
        private readonly Dictionary<string, WeakReference> tables = new Dictionary<string, WeakReference>();
        /// <summary>
        /// Snapshot per id taken at listing time; ValidateShape compares against it, and an id
        /// without a snapshot forces the caller to list again.
        /// </summary>
        private readonly Dictionary<string, TableShape> shapes = new Dictionary<string, TableShape>();
        internal VoiceTableController(Window support) { this.support = support; }

        /// <summary>
        /// Native enabled state of a window handle, which a modal dialog can turn off on other
        /// windows while their WPF IsEnabled stays true.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool IsWindowEnabled(IntPtr handle);
        /// <summary>
        /// False when the control has no window or the window is disabled in WPF; a window without
        /// a handle yet counts as enabled, otherwise the native state decides.
        /// </summary>
        private static bool OwnerEnabled(FrameworkElement control) {
            var owner = Window.GetWindow(control);
            if (owner == null || !owner.IsEnabled) return false;
            var handle = new WindowInteropHelper(owner).Handle;
            return handle == IntPtr.Zero || IsWindowEnabled(handle);
        }

        /// <summary>
        /// Each line reads like "T1 | window=Main | table=grid1 | enabled=true | grid;
        /// columns=1:Name, 2:Qty | edit=True | addRows=False | deleteRows=False | rows=3"; the grid
        /// flags print as True/False, the other flags as lowercase text.
        /// </summary>
        internal string CaptureDescription() {
            if (Application.Current == null) return "";
            // Called off the UI thread, it re-runs itself synchronously on the dispatcher so the
            // dictionaries and visual tree are only read there.
            if (!Application.Current.Dispatcher.CheckAccess())
                return Application.Current.Dispatcher.Invoke(new Func<string>(CaptureDescription));
            // Drops ids whose control was collected or whose window is no longer visible from both
            // dictionaries, so a control shown again later is listed under a fresh id.
            foreach (var stale in tables.Where(p => !(p.Value.Target is FrameworkElement) || Window.GetWindow((FrameworkElement)p.Value.Target)?.IsVisible != true).Select(p => p.Key).ToArray()) { tables.Remove(stale); shapes.Remove(stale); }
            var builder = new StringBuilder();
            foreach (var root in Application.Current.Windows.OfType<Window>().Where(w => w.IsVisible).ToArray()) {
                // Walk does not descend into a table, so a table nested inside another table is
                // not listed on its own.
                foreach (var element in Walk(root).OfType<FrameworkElement>().Where(IsTable)) {
                    if (!element.IsVisible) continue;
                    // Returns the existing id for a control already registered, so ids stay stable
                    // across repeated listings while the control stays visible.
                    var id = Register(element);
                    builder.Append(id).Append(" | window=").Append(Label(root.Title)).Append(" | table=").Append(Label(string.IsNullOrWhiteSpace(element.Name) ? element.GetType().Name : element.Name)).Append(" | enabled=").Append(element.IsEnabled && OwnerEnabled(element) ? "true" : "false");
                    if (element is WorkbookView view) {
                        // Workbook access is done under the view's lock, released in finally even
                        // if reading the sheets throws.
                        view.GetLock();
                        // The snapshot keeps the workbook and active sheet references; only
                        // visible sheets are listed, matching what FindSheet accepts.
                        try { shapes[id] = new TableShape { Book = view.ActiveWorkbook, ActiveSheet = view.ActiveWorksheet }; builder.Append(" | spreadsheet; sheets=").Append(string.Join(", ", VisibleSheets(view).Select(s => Label(s.Name)))).Append(" | active=").Append(Label(view.ActiveWorksheet?.Name)).Append(" | edit=").Append(view.AllowEditCommands ? "true" : "false"); }
                        finally { view.ReleaseLock(); }
                    }
                    else {
                        var grid = element as DataGrid; var list = element as ListView;
                        // Rows exclude the new-row placeholder and columns are the visible grid
                        // columns in display order (or the GridView columns), the same order
                        // ItemAt and ColumnIndex use later.
                        shapes[id] = new TableShape { Rows = ((ItemsControl)(object)element).Items.Cast<object>().Where(x => x != CollectionView.NewItemPlaceholder).ToArray(), Columns = grid == null ? (list?.View as GridView)?.Columns.Cast<object>().ToArray() ?? Array.Empty<object>() : GridColumns(grid).Cast<object>().ToArray(), Headers = Headers(element), View = list?.View };
                        // Columns are numbered from 1 so callers can name a column by position
                        // instead of by header text.
                        builder.Append(grid != null ? " | grid" : " | list").Append("; columns=").Append(string.Join(", ", Headers(element).Select((h, i) => (i + 1).ToString() + ":" + Label(h))));
                        if (grid != null) builder.Append(" | edit=").Append(!grid.IsReadOnly).Append(" | addRows=").Append(grid.CanUserAddRows).Append(" | deleteRows=").Append(grid.CanUserDeleteRows);
                        // Counted with the same placeholder filter as ItemAt, so row N in the
                        // listing is row N in an operation.
                        builder.Append(" | rows=").Append(((ItemsControl)(object)element).Items.Cast<object>().Count(x => x != CollectionView.NewItemPlaceholder));
                    }
                    builder.AppendLine();
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Runs one action on the table registered as target; value is the JSON options object, and
        /// the returned text describes the outcome.
        /// </summary>
        internal async Task<string> ExecuteAsync(string action, string target, string value, CancellationToken token) {
            token.ThrowIfCancellationRequested();
            var dispatcher = support?.Dispatcher ?? Application.Current?.Dispatcher;
            if (dispatcher == null) throw new InvalidOperationException("表を表示してから操作してください。");
            // Re-enters on the dispatcher thread; InvokeAsync yields a task of a task, and Unwrap
            // returns the inner result.
            if (!dispatcher.CheckAccess()) return await dispatcher.InvokeAsync(() => ExecuteAsync(action, target, value, token)).Task.Unwrap();
            // Options are parsed before the control is touched, so malformed JSON fails without
            // any UI side effect.
            var options = Parse(value);
            var control = Resolve(target);
            // Rejects the call while the table or its window is disabled, for example while a
            // modal dialog is open.
            if (!control.IsEnabled || !OwnerEnabled(control)) throw new InvalidOperationException("この表は現在操作できません。開いているダイアログの操作を先に完了してください。");
            // Guards against row or column numbers chosen from an outdated listing: any change in
            // items, columns, headers or workbook since the listing throws here.
            ValidateShape(target, control, options);
            string result;
            // Resolve only returns registered controls, and registration only accepts the three
            // table types, so the final cast to ListView holds.
            if (control is WorkbookView book) result = ExecuteWorkbook(book, action, options, token);
            else if (control is DataGrid grid) result = ExecuteGrid(grid, action, options, token);
            else result = ExecuteList((ListView)control, action, options, token);
            // Lets pending work of higher priority, such as layout and binding updates caused by
            // the change, run before the result is handed back.
            await Dispatcher.Yield(DispatcherPriority.Background);
            return result;
        }
        /// <summary>
        /// Linear scan by reference; a new control gets the next number, so the first tables listed
        /// become T1, T2 and so on.
        /// </summary>
        private string Register(FrameworkElement control) {
            foreach (var pair in tables) if (pair.Value.Target == control) return pair.Key;
            var id = "T" + (++nextId).ToString(CultureInfo.InvariantCulture);
            tables.Add(id, new WeakReference(control));
            return id;
        }
        private FrameworkElement Resolve(string target) {
            WeakReference reference;
            // A null target is looked up as an empty key, which never matches because every id
            // starts with "T".
            var control = tables.TryGetValue(target ?? "", out reference) ? reference.Target as FrameworkElement : null;
            if (control == null || !control.IsVisible || Window.GetWindow(control)?.IsVisible != true) throw new InvalidOperationException("指定された表は現在表示されていません。表を開いて一覧を更新してください。");
            return control;
        }
        /// <summary>
        /// Accepts one cell or one rectangle with optional $ signs: 1 to 3 letters and a row of 1
        /// to 7 digits without a leading zero, e.g. "$B$2:C10" passes, "A0" and "A1:B2,C3" fail.
        /// </summary>
        private static readonly Regex Address = new Regex("^\\$?[A-Za-z]{1,3}\\$?[1-9][0-9]{0,6}(?::\\$?[A-Za-z]{1,3}\\$?[1-9][0-9]{0,6})?$", RegexOptions.CultureInvariant);
        private void ValidateShape(string target, FrameworkElement control, Dictionary<string, object> options) {
            TableShape expected;
            if (!shapes.TryGetValue(target, out expected)) throw new InvalidOperationException("表の一覧を更新してください。");
            bool same;
            if (control is WorkbookView book) {
                book.GetLock();
                // A changed active sheet is tolerated when the options name a sheet, because the
                // operation then does not depend on which sheet is active.
                try { same = object.ReferenceEquals(expected.Book, book.ActiveWorkbook) && (options.ContainsKey("sheet") || object.ReferenceEquals(expected.ActiveSheet, book.ActiveWorksheet)); }
                finally { book.ReleaseLock(); }
            }
            else {
                var grid = control as DataGrid; var list = control as ListView;
                var columns = grid == null ? (list?.View as GridView)?.Columns.Cast<object>().ToArray() ?? Array.Empty<object>() : GridColumns(grid).Cast<object>().ToArray();
                var rows = ((ItemsControl)(object)control).Items.Cast<object>().Where(x => x != CollectionView.NewItemPlaceholder).ToArray();
                // Rows and columns are compared by object reference, so an item replaced by an
                // equal-looking copy still counts as a change; headers are compared by text and a
                // list's View by reference.
                same = SameReferences(expected.Rows, rows) && SameReferences(expected.Columns, columns) && expected.Headers.SequenceEqual(Headers(control)) && (list == null || object.ReferenceEquals(expected.View, list.View));
            }
            if (!same) throw new InvalidOperationException("指示の解釈中に表のブック・行・列が変更されました。一覧を更新して再度指定してください。");
        }
        private static bool SameReferences(object[] left, object[] right) {
            // A null left side (a spreadsheet snapshot has no rows) never matches; otherwise
            // lengths and each position must hold the same object.
            return left != null && left.Length == right.Length && left.Select((x, i) => object.ReferenceEquals(x, right[i])).All(x => x);
        }

        private static string ExecuteWorkbook(WorkbookView view, string action, Dictionary<string, object> options, CancellationToken token) {
            string editError = null;
            // Captures the view's error message instead of letting it be shown, and marks it
            // handled; the handler is detached in the finally below.
            ShowErrorEventHandler capture = delegate(object sender, ShowErrorEventArgs args) { editError = args.Message; args.Handled = true; };
            view.ShowError += capture;
            view.GetLock();
            try {
                if (view.ActiveWorkbook == null) throw new InvalidOperationException("ブックが開かれていません。");
                // Ends an in-cell edit first so the operation sees committed values; if the view
                // rejects the edit, the captured message or the still-editing state stops the
                // action.
                if (view.IsEditing) view.EndEdit();
                if (editError != null || view.IsEditing) throw new InvalidDataException(editError ?? "現在編集中のセルを確定するか取り消してから操作してください。");
                if (action == "table_undo" || action == "table_redo") {
                    RequireEditing(view);
                    // Undo and Redo return false when the history is empty, which yields the
                    // "nothing to undo or redo" message instead of an error.
                    return (action == "table_undo" ? view.ActiveCommandManager.Undo() : view.ActiveCommandManager.Redo()) ? "表の操作を" + (action == "table_undo" ? "元に戻しました。" : "やり直しました。") : "元に戻す・やり直す操作はありません。";
                }
                // Sheet operations are handled before FindSheet because creating a sheet has no
                // existing sheet to find.
                if (action == "table_sheet") return ChangeSheet(view, options);
                // An empty sheet name means the active sheet.
                var sheet = FindSheet(view, Get(options, "sheet", ""));
                if (action == "table_rows" || action == "table_columns") return ChangeDimensions(view, sheet, options, action == "table_rows");
                var range = GetRange(sheet, Get(options, "range", ""));
                // Selecting activates the sheet first so the selection lands on the sheet being
                // shown; selecting and reading need no edit permission.
                if (action == "table_select") { view.ActiveWorksheet = sheet; range.Select(); return "指定したセル範囲を選択しました。"; }
                if (action == "table_read") return ReadRange(range, token);
                RequireEditing(view);
                // All values are checked by ReadWrites before the command runs, so a bad value in
                // any cell aborts the whole write.
                if (action == "table_set") { RequireWritable(view, range); var writes = ReadWrites(range, options); ExecuteCommand(view, new WriteCellsCommand(range, writes, Boolean(options, "allowWarning", false))); return "指定したセル範囲に入力しました。" + EditReminder(view); }
                if (action == "table_clear") { RequireWritable(view, range); ExecuteCommand(view, view.ActiveCommandManager.CreateCommandClearContents(range)); return "指定したセル範囲の内容を消去しました。" + EditReminder(view); }
                if (action == "table_copy") {
                    var destinationSheet = FindSheet(view, Get(options, "destinationSheet", sheet.Name));
                    var destination = GetRange(destinationSheet, Get(options, "destinationRange", ""));
                    // A single-cell destination grows to the source size: source A1:B3 (3 rows, 2
                    // columns) pasted at D5 becomes D5:E7, using zero-based row and column
                    // indexes.
                    if (destination.RowCount == 1 && destination.ColumnCount == 1) destination = destinationSheet.Cells[destination.Row, destination.Column, destination.Row + range.RowCount - 1, destination.Column + range.ColumnCount - 1];
                    if (destination.RowCount != range.RowCount || destination.ColumnCount != range.ColumnCount) throw new InvalidDataException("コピー元と貼り付け先の行数・列数を一致させてください。");
                    RequireWritable(view, destination);
                    var kind = Get(options, "kind", "all");
                    // Anything other than all, values or formulas is rejected before any cell is
                    // touched.
                    var paste = kind == "all" ? PasteType.All : kind == "values" ? PasteType.Values : kind == "formulas" ? PasteType.Formulas : throw new InvalidDataException("コピー形式は all / values / formulas です。");
                    // Formulas that would be pasted must pass the same checks as typed formulas; a
                    // values-only paste skips this because no formula reaches the destination.
                    if (paste != PasteType.Values) foreach (IRange source in range) if (source.HasFormula) ValidateFormula(source.Formula);
                    ExecuteCommand(view, new CopyCellsCommand(range, destination, paste, Boolean(options, "allowWarning", false)));
                    return "指定したセル範囲をコピーしました。" + EditReminder(view);
                }
                throw new InvalidDataException("表の操作名が正しくありません。");
            }
            finally { view.ReleaseLock(); view.ShowError -= capture; }
        }
        /// <summary>
        /// Selecting a sheet needs no edit permission; create, rename, delete, copy and move also
        /// need edit permission and an unprotected workbook structure.
        /// </summary>
        private static string ChangeSheet(WorkbookView view, Dictionary<string, object> options) {
            var operation = Get(options, "operation", "");
            if (operation == "select") { view.ActiveWorksheet = FindSheet(view, Get(options, "sheet", "")); return "指定したシートを表示しました。"; }
            RequireEditing(view);
            if (view.ActiveWorkbook.ProtectStructure) throw new InvalidOperationException("このブックの構成は保護されています。");
            var name = Get(options, "name", "");
            // The name is checked before the sheet is added, so an invalid name leaves the
            // workbook unchanged.
            if (operation == "create") { ValidateSheetName(view, name); var created = view.ActiveWorkbook.Worksheets.Add(); created.Name = name; view.ActiveWorksheet = created; return "シートを追加しました。"; }
            var sheet = FindSheet(view, Get(options, "sheet", ""));
            if (operation == "rename") {
                if (IsSystemReport(view, sheet)) throw new InvalidOperationException("プログラムのStatus出力を含むシート名は変更できません。");
                ValidateSheetName(view, name); sheet.Name = name; return "シート名を変更しました。"; }
            if (operation == "delete") {
                // Refuses to delete the last visible sheet, then activates the first other visible
                // sheet after the delete.
                if (VisibleSheets(view).Count() <= 1) throw new InvalidOperationException("最後の表示シートは削除できません。");
                if (IsSystemReport(view, sheet)) throw new InvalidOperationException("プログラムのStatus出力を含むシートは削除できません。");
                var next = VisibleSheets(view).First(s => !ReferenceEquals(s, sheet)); sheet.Delete(); view.ActiveWorksheet = next; return "指定したシートを削除しました。"; }
            if (operation == "copy") {
                // The copy is placed right after the original and then shown.
                ValidateSheetName(view, name); var copy = sheet.CopyAfter(sheet); copy.Name = name; view.ActiveSheet = copy; return "シートを複製しました。"; }
            if (operation == "move") {
                // Index is 1-based among visible sheets; with visible [A, B, C], moving A to 3
                // gives A.Index < C.Index, so MoveAfter(C) yields [B, C, A].
                var index = Integer(options, "index", 1); var sheets = VisibleSheets(view).ToArray();
                if (index < 1 || index > sheets.Length) throw new InvalidDataException("シートの位置が範囲外です。");
                var target = sheets[index - 1];
                if (!ReferenceEquals(sheet, target)) { if (sheet.Index < target.Index) sheet.MoveAfter(target); else sheet.MoveBefore(target); }
                return "シートの順序を変更しました。";
            }
            throw new InvalidDataException("シート操作は select / create / rename / delete / copy / move です。");
        }
        /// <summary>
        /// Index is 1-based and count runs from 1 to 10000; rows with index 3 and count 2 build
        /// Cells[2, 0, 3, 0].EntireRow, i.e. sheet rows 3 and 4.
        /// </summary>
        private static string ChangeDimensions(WorkbookView view, IWorksheet sheet, Dictionary<string, object> options, bool rows) {
            RequireEditing(view);
            var index = Integer(options, "index", 1) - 1; var count = Integer(options, "count", 1);
            if (index < 0 || count < 1 || count > 10000) throw new InvalidDataException("行・列の指定が範囲外です。");
            var range = rows ? sheet.Cells[index, 0, index + count - 1, 0].EntireRow : sheet.Cells[0, index, 0, index + count - 1].EntireColumn;
            if (sheet.ProtectContents) throw new InvalidOperationException("このシートは保護されています。");
            var operation = Get(options, "operation", "");
            if (operation == "insert" || operation == "delete") {
                // The sheet for which IsSystemReport is true refuses row and column insert or
                // delete, which would shift its cells.
                if (IsSystemReport(view, sheet)) throw new InvalidOperationException("Status出力の位置を保持するため、このシートの行・列は挿入・削除できません。");
                ExecuteCommand(view, operation == "insert" ? view.ActiveCommandManager.CreateCommandInsert(range) : view.ActiveCommandManager.CreateCommandDelete(range)); }
            else if (operation == "hide" || operation == "show") {
                // Hide and show only set the hidden state; size is left unchanged.
                ExecuteCommand(view, new FormatDimensionCommand(range, rows, operation == "hide", null)); }
            else if (operation == "size") {
                // Row height may go up to 409 and column width up to 255; zero or negative values
                // are rejected.
                var size = Number(options, "size"); if (size <= 0 || size > (rows ? 409 : 255)) throw new InvalidDataException("行の高さ・列幅の指定が範囲外です。");
                ExecuteCommand(view, new FormatDimensionCommand(range, rows, null, size));
            } else throw new InvalidDataException("行・列操作は insert / delete / hide / show / size です。");
            return (rows ? "行" : "列") + "の指定した操作を実行しました。";
        }
        /// <summary>
        /// Row and column operations on the grid go to their own paths; cell actions locate the
        /// item by 1-based row and the column by number or header text.
        /// </summary>
        private static string ExecuteGrid(DataGrid grid, string action, Dictionary<string, object> options, CancellationToken token) {
            if (action == "table_rows") return ChangeGridRows(grid, options);
            if (action == "table_columns") return ChangeGridColumns(grid, options);
            var item = ItemAt(grid, Integer(options, "row", 1));
            var columns = GridColumns(grid);
            var column = columns[ColumnIndex(columns.Select(c => Header(c.Header)).ToArray(), Get(options, "column", "1"))];
            // Scrolling and a layout pass create the row's container under virtualization,
            // otherwise GetCellContent returns null for off-screen rows.
            grid.ScrollIntoView(item, column);
            grid.UpdateLayout();
            var content = column.GetCellContent(item);
            var cell = Ancestor<DataGridCell>(content);
            if (content == null || cell == null) throw new InvalidOperationException("対象セルを表示できませんでした。");
            if (action == "table_read") return ReadControl(content);
            // The row and current cell are set before BeginEdit, which edits the current cell.
            grid.SelectedItem = item;
            grid.CurrentCell = new DataGridCellInfo(item, column);
            if (action == "table_select") { cell.Focus(); return "指定した表のセルを選択しました。"; }
            if (action != "table_set" && action != "table_clear") throw new InvalidDataException("この表ではセルの選択・読み取り・入力・消去、行の追加・削除、列の移動・幅の変更を利用できます。");
            if (grid.IsReadOnly || column.IsReadOnly || cell.IsReadOnly || !cell.IsEnabled) throw new InvalidOperationException("このセルは読み取り専用です。");
            cell.Focus();
            // BeginEdit swaps the cell to its editing template; after layout the content is
            // fetched again to reach the editing element rather than the display one.
            var began = grid.BeginEdit();
            grid.UpdateLayout();
            content = column.GetCellContent(item);
            if (!began) throw new InvalidOperationException("このセルの編集は許可されていません。");
            try {
                SetControl(content, action == "table_clear" ? "" : Get(options, "value", ""));
                // Commits the cell and then the row, so the item's row-level edit also ends;
                // either commit failing counts as rejected input.
                if (!grid.CommitEdit(DataGridEditingUnit.Cell, true) || !grid.CommitEdit(DataGridEditingUnit.Row, true)) throw new InvalidDataException("入力値を確定できません。表に表示された入力条件を確認してください。");
            }
            catch { grid.CancelEdit(DataGridEditingUnit.Cell); grid.CancelEdit(DataGridEditingUnit.Row); throw; }
            return "指定した表のセルを変更しました。";
        }
        /// <summary>
        /// Without a column, select only selects the row; cell actions need a GridView, and the
        /// cell is found as the nth child of the row's GridViewRowPresenter.
        /// </summary>
        private static string ExecuteList(ListView list, string action, Dictionary<string, object> options, CancellationToken token) {
            var item = ItemAt(list, Integer(options, "row", 1));
            list.ScrollIntoView(item);
            list.UpdateLayout();
            var container = list.ItemContainerGenerator.ContainerFromItem(item) as ListViewItem;
            if (container == null) throw new InvalidOperationException("対象行を表示できませんでした。");
            if (action == "table_select" && !options.ContainsKey("column")) { list.SelectedItem = item; container.Focus(); return "指定した行を選択しました。"; }
            var view = list.View as GridView;
            if (view == null) throw new InvalidOperationException("この一覧は行単位で選択できます。");
            var index = ColumnIndex(view.Columns.Select(c => Header(c.Header)).ToArray(), Get(options, "column", "1"));
            var presenter = Descendants(container).OfType<GridViewRowPresenter>().FirstOrDefault();
            // The presenter's children follow the GridView column order, so a column index past
            // its child count means the cell was not created.
            if (presenter == null || index >= VisualTreeHelper.GetChildrenCount(presenter)) throw new InvalidOperationException("対象列を表示できませんでした。");
            var content = VisualTreeHelper.GetChild(presenter, index);
            if (action == "table_read") return ReadControl(content);
            list.SelectedItem = item;
            if (action == "table_select") { (content as UIElement)?.Focus(); return "指定した一覧のセルを選択しました。"; }
            if (action != "table_set" && action != "table_clear") throw new InvalidDataException("この一覧ではセルの選択・読み取り・入力・消去を利用できます。");
            SetControl(content, action == "table_clear" ? "" : Get(options, "value", ""));
            container.Focus();
            return "指定した一覧のセルを変更しました。";
        }
        /// <summary>
        /// Inserting repeatedly starts an edit on the new-row placeholder and commits it, so each
        /// pass appends one item; the grid must show a placeholder and accept edits.
        /// </summary>
        private static string ChangeGridRows(DataGrid grid, Dictionary<string, object> options) {
            var operation = Get(options, "operation", ""); var count = Integer(options, "count", 1);
            if (count < 1 || count > 10000) throw new InvalidDataException("行数の指定が範囲外です。");
            if (grid.IsReadOnly) throw new InvalidOperationException("この表は読み取り専用です。");
            if (operation == "insert") {
                if (!grid.CanUserAddRows || !grid.Items.Contains(CollectionView.NewItemPlaceholder)) throw new InvalidOperationException("この表では行の追加が許可されていません。");
                // The new row is started on the first editable visible column because BeginEdit
                // needs a current cell that can be edited.
                var column = GridColumns(grid).FirstOrDefault(c => !c.IsReadOnly) ?? throw new InvalidOperationException("編集できる列がありません。");
                for (var i = 0; i < count; i++) {
                    grid.SelectedItem = CollectionView.NewItemPlaceholder; grid.CurrentCell = new DataGridCellInfo(CollectionView.NewItemPlaceholder, column); grid.ScrollIntoView(CollectionView.NewItemPlaceholder, column); grid.UpdateLayout();
                    if (!grid.BeginEdit()) throw new InvalidOperationException("新しい行を開始できませんでした。");
                    // A row the item's own validation refuses when empty stops the loop, leaving
                    // rows added so far in place.
                    if (!grid.CommitEdit(DataGridEditingUnit.Cell, true) || !grid.CommitEdit(DataGridEditingUnit.Row, true)) throw new InvalidDataException("新しい行に必要な値を入力して確定してください。");
                }
                return "表の末尾に" + count.ToString() + "行を追加しました。";
            }
            if (operation == "delete") {
                if (!grid.CanUserDeleteRows) throw new InvalidOperationException("この表では行の削除が許可されていません。");
                // Checks the last row of the span first so nothing is deleted when it is out of
                // range; start 2 with count 3 requires row 4, then row 2 is deleted three times as
                // later rows move up.
                var start = Integer(options, "index", 1); ItemAt(grid, start + count - 1);
                for (var i = 0; i < count; i++) {
                    var item = ItemAt(grid, start); grid.SelectedItems.Clear(); grid.SelectedItem = item; grid.ScrollIntoView(item); grid.Focus();
                    // Uses the grid's own delete command so its delete permissions and handlers
                    // still apply.
                    if (!DataGrid.DeleteCommand.CanExecute(null, grid)) throw new InvalidOperationException("指定した行は削除できません。");
                    DataGrid.DeleteCommand.Execute(null, grid);
                }
                return "指定した" + count.ToString() + "行を削除しました。";
            }
            throw new InvalidDataException("この表の行操作は insert / delete です。");
        }
        /// <summary>
        /// Index and destination are 1-based among visible columns in display order, matching the
        /// listing.
        /// </summary>
        private static string ChangeGridColumns(DataGrid grid, Dictionary<string, object> options) {
            var columns = GridColumns(grid);
            var index = Integer(options, "index", 1) - 1;
            if (index < 0 || index >= columns.Length) throw new InvalidDataException("列の位置が範囲外です。");
            var column = columns[index];
            var operation = Get(options, "operation", "");
            if (operation == "size") {
                if (!grid.CanUserResizeColumns || !column.CanUserResize) throw new InvalidOperationException("この列は幅を変更できません。");
                var width = Number(options, "size");
                // The width must stay within the column's MinWidth and MaxWidth.
                if (width < column.MinWidth || width > column.MaxWidth) throw new InvalidDataException("列幅の指定が範囲外です。");
                column.Width = new DataGridLength(width);
            } else if (operation == "move") {
                if (!grid.CanUserReorderColumns || !column.CanUserReorder) throw new InvalidOperationException("この列は移動できません。");
                var destination = Integer(options, "destination", 1) - 1;
                if (destination < 0 || destination >= columns.Length) throw new InvalidDataException("列の移動先が範囲外です。");
                // Taking the destination column's DisplayIndex makes the grid shift the columns in
                // between by one.
                column.DisplayIndex = columns[destination].DisplayIndex;
            } else throw new InvalidDataException("この表の列操作は size / move です。");
            return "表の列を変更しました。";
        }
        /// <summary>
        /// Writes a value through the cell's single editor; a TextBox inside a ComboBox is ignored
        /// because an editable combo contains one in its template.
        /// </summary>
        private static void SetControl(DependencyObject content, string value) {
            var input = DescendantsAndSelf(content).OfType<FrameworkElement>().Where(e => e is TextBox || e is ComboBox || e is CheckBox).Where(e => !(e is TextBox) || Ancestor<ComboBox>(e) == null).ToArray();
            if (input.Length != 1) throw new InvalidOperationException(input.Length == 0 ? "このセルは直接編集できません。" : "セル内の入力欄を指定して操作してください。");
            var editor = input[0]; if (!editor.IsEnabled || !editor.IsVisible) throw new InvalidOperationException("このセルの入力欄は現在編集できません。");
            if (editor is TextBox text) {
                if (text.IsReadOnly) throw new InvalidOperationException("このセルは読み取り専用です。");
                if (text.MaxLength > 0 && value.Length > text.MaxLength) throw new InvalidDataException("入力文字数が上限を超えています。");
                // The previous text is kept so a rejected value can be put back.
                var original = text.Text; text.Focus(); text.SetCurrentValue(TextBox.TextProperty, value);
                // UpdateSource pushes the value at once, even when the binding normally updates
                // only on lost focus.
                var bindingExpression = text.GetBindingExpression(TextBox.TextProperty); bindingExpression?.UpdateSource();
                text.RaiseEvent(new RoutedEventArgs(UIElement.LostFocusEvent, text));
                // A validation error restores the old text and refreshes the target from the
                // source before throwing, so the cell does not keep the rejected text.
                if (Validation.GetHasError(text)) { text.SetCurrentValue(TextBox.TextProperty, original); bindingExpression?.UpdateTarget(); throw new InvalidDataException("入力値がこのセルの条件に合っていません。"); }
                return;
            }
            if (editor is ComboBox combo) {
                combo.Focus();
                if (combo.IsEditable) { combo.SetCurrentValue(ComboBox.TextProperty, value); combo.GetBindingExpression(ComboBox.TextProperty)?.UpdateSource(); }
                else {
                    // A fixed-list combo accepts only a choice whose shown text matches exactly
                    // one item, ignoring case in the current culture.
                    var matches = combo.Items.Cast<object>().Where(x => string.Equals(DisplayItem(combo, x), value, StringComparison.CurrentCultureIgnoreCase)).ToArray();
                    if (matches.Length != 1) throw new InvalidDataException(matches.Length == 0 ? "この値は選択肢にありません。" : "同じ表示名の選択肢が複数あります。");
                    // Both SelectedItem and SelectedValue bindings are pushed, because the cell
                    // may be bound through either.
                    combo.SetCurrentValue(Selector.SelectedItemProperty, matches[0]); combo.GetBindingExpression(Selector.SelectedItemProperty)?.UpdateSource(); combo.GetBindingExpression(Selector.SelectedValueProperty)?.UpdateSource();
                }
                if (Validation.GetHasError(combo)) throw new InvalidDataException("選択値がこのセルの条件に合っていません。");
                return;
            }
            var check = (CheckBox)editor;
            // Accepts anything bool.TryParse accepts (any case) plus "1" or "0", the listed
            // Japanese on/off words, and empty text as false.
            bool boolean; if (!bool.TryParse(value, out boolean)) { if (value == "1" || value == "オン" || value == "選択") boolean = true; else if (value == "0" || value == "オフ" || value == "解除" || value == "") boolean = false; else throw new InvalidDataException("チェック欄には true / false を指定してください。"); }
            if (check.IsChecked != boolean) {
                // Toggling goes through the automation peer so the control's own toggle logic
                // runs.
                var toggle = new CheckBoxAutomationPeer(check).GetPattern(PatternInterface.Toggle) as IToggleProvider;
                if (toggle == null) throw new InvalidOperationException("チェック欄を操作できません。");
                // Up to three toggles are needed because a three-state box cycles through an
                // indeterminate state on the way to the wanted value.
                for (var attempt = 0; attempt < 3 && check.IsChecked != boolean; attempt++) toggle.Toggle();
                if (check.IsChecked != boolean) throw new InvalidOperationException("チェック状態を変更できませんでした。");
                // Click is raised once the wanted state is reached, so handlers attached to Click
                // also run.
                check.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, check));
            }
            // The binding is pushed even when the state was already right.
            check.GetBindingExpression(ToggleButton.IsCheckedProperty)?.UpdateSource();
            if (Validation.GetHasError(check)) throw new InvalidDataException("チェック状態を確定できません。");
        }
        /// <summary>
        /// Shown text of a combo item: a ComboBoxItem's content, the item's string form when there
        /// is no DisplayMemberPath, or the path evaluated through a temporary one-way binding on a
        /// TextBlock.
        /// </summary>
        private static string DisplayItem(ComboBox combo, object item) {
            if (item is ComboBoxItem combineItem) return Header(combineItem.Content);
            if (string.IsNullOrEmpty(combo.DisplayMemberPath)) return Convert.ToString(item, CultureInfo.CurrentCulture) ?? "";
            var label = new TextBlock();
            BindingOperations.SetBinding(label, TextBlock.TextProperty, new Binding(combo.DisplayMemberPath) { Source = item, Mode = BindingMode.OneWay });
            var result = label.Text; BindingOperations.ClearAllBindings(label); return result ?? "";
        }
        /// <summary>
        /// Combo boxes are checked first because an editable combo also contains a TextBox; an
        /// unset check box reads as "未設定", and plain cells join their TextBlock texts with spaces.
        /// </summary>
        private static string ReadControl(DependencyObject content) {
            var combo = DescendantsAndSelf(content).OfType<ComboBox>().FirstOrDefault();
            if (combo != null) return combo.IsEditable ? combo.Text : DisplayItem(combo, combo.SelectedItem);
            var text = DescendantsAndSelf(content).OfType<TextBox>().FirstOrDefault(); if (text != null) return text.Text;
            var check = DescendantsAndSelf(content).OfType<CheckBox>().FirstOrDefault(); if (check != null) return check.IsChecked?.ToString() ?? "未設定";
            return string.Join(" ", DescendantsAndSelf(content).OfType<TextBlock>().Select(t => t.Text));
        }
        /// <summary>
        /// Only sheets whose visibility is Visible count, and a view without a workbook has none.
        /// </summary>
        private static IEnumerable<IWorksheet> VisibleSheets(WorkbookView view) {
            return view.ActiveWorkbook == null ? Enumerable.Empty<IWorksheet>() : view.ActiveWorkbook.Worksheets.Cast<IWorksheet>().Where(s => s.Visible == SheetVisibility.Visible);
        }
        private static IWorksheet FindSheet(WorkbookView view, string name) {
            // A blank name means the active sheet; otherwise the name must match one visible
            // sheet, ignoring case.
            if (string.IsNullOrWhiteSpace(name)) return view.ActiveWorksheet ?? throw new InvalidOperationException("ワークシートを表示してください。");
            return VisibleSheets(view).SingleOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidDataException("指定された表示シートが見つかりません。");
        }
        private static bool IsSystemReport(WorkbookView view, IWorksheet sheet) {
            // True only for one named view together with one named sheet; this guards rename,
            // delete, row and column insert or delete, and writes to one of its columns.
            return view.Name == "wiz4" && string.Equals(sheet.Name, "Peak_Width", StringComparison.OrdinalIgnoreCase);
        }
        private static IRange GetRange(IWorksheet sheet, string address) {
            if (!Address.IsMatch(address ?? "")) throw new InvalidDataException("セル範囲は A1 または A1:B3 の形式で指定してください。");
            // The cell count is multiplied as long because a 7-digit row range times a wide column
            // range can exceed int; ranges above 100,000 cells are refused.
            var range = sheet.Cells[address]; if (range.AreaCount > 1 || (long)range.RowCount * range.ColumnCount > 100000L) throw new InvalidDataException("セル範囲は連続した10万セル以下で指定してください。");
            return range;
        }
        private static void RequireEditing(WorkbookView view) { if (!view.AllowEditCommands) throw new InvalidOperationException("このブックは現在編集できません。"); }
        private static void RequireWritable(WorkbookView view, IRange range) {
            // Column is zero-based, so this blocks any range covering sheet column index 6: C1:H5
            // gives 2 <= 6 and 2 + 6 > 6, blocked; A1:F1 gives 0 + 6 = 6, allowed.
            if (IsSystemReport(view, range.Worksheet) && range.Column <= 6 && range.Column + range.ColumnCount > 6) throw new InvalidOperationException("Status列はプログラムの出力専用で編集できません。");
            // On a protected sheet, a single locked cell in the range rejects the whole range.
            if (!range.Worksheet.ProtectContents) return;
            foreach (IRange cell in range) if (cell.Locked) throw new InvalidOperationException("指定範囲に保護されたセルが含まれています。");
        }
        /// <summary>
        /// Adds a reminder to write results only when the view has the named one; other views get
        /// an empty suffix.
        /// </summary>
        private static string EditReminder(WorkbookView view) { return view.Name == "wiz2" ? "解析へ反映するにはEdit画面のUpdateを実行してください。" : ""; }
        private static void ValidateSheetName(WorkbookView view, string name) {
            // Names must be 1 to 31 characters, contain none of : \ / ? * [ ], and not start or
            // end with an apostrophe.
            if (string.IsNullOrWhiteSpace(name) || name.Length > 31 || name.IndexOfAny(new[] { ':', '\\', '/', '?', '*', '[', ']' }) >= 0 || name.StartsWith("'", StringComparison.Ordinal) || name.EndsWith("'", StringComparison.Ordinal)) throw new InvalidDataException("有効なシート名を指定してください。");
            // Uniqueness is checked against all sheets, hidden ones included, ignoring case.
            if (view.ActiveWorkbook.Sheets.Cast<ISheet>().Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("同じ名前のシートが既に存在します。");
        }
        /// <summary>
        /// Returns the cells' formatted text with tabs between columns and line breaks between
        /// rows, capped at 2000 cells; cancellation is checked once per row.
        /// </summary>
        private static string ReadRange(IRange range, CancellationToken token) {
            if ((long)range.RowCount * range.ColumnCount > 2000L) throw new InvalidDataException("読み上げる範囲を2000セル以内で指定してください。");
            var builder = new StringBuilder();
            for (int r = 0; r < range.RowCount; r++) { token.ThrowIfCancellationRequested(); if (r > 0) builder.AppendLine(); for (int c = 0; c < range.ColumnCount; c++) { if (c > 0) builder.Append('\t'); builder.Append(range[r, c].Text); } }
            return builder.ToString();
        }
        /// <summary>
        /// Book and ActiveSheet are filled for spreadsheets, the other fields for grids and lists.
        /// </summary>
        private sealed class TableShape { internal object Book; internal object ActiveSheet; internal object View; internal object[] Rows; internal object[] Columns; internal string[] Headers; }
        /// <summary>
        /// Row and Column are offsets inside the target range, not sheet coordinates.
        /// </summary>
        private sealed class CellInput { internal int Row; internal int Column; internal string Kind; internal string Text; }
        /// <summary>
        /// Either "matrix", an array of row arrays matching the range exactly, or one "value"
        /// repeated in every cell; A1:B2 with value "5" yields four inputs.
        /// </summary>
        private static CellInput[] ReadWrites(IRange range, Dictionary<string, object> options) {
            var result = new List<CellInput>(); var kind = Get(options, "kind", "text"); if (!new[] { "text", "number", "boolean", "formula" }.Contains(kind)) throw new InvalidDataException("入力形式は text / number / boolean / formula です。");
            object matrix;
            if (options.TryGetValue("matrix", out matrix)) {
                var rows = matrix as object[]; if (rows == null || rows.Length != range.RowCount) throw new InvalidDataException("入力配列とセル範囲の行数が一致しません。");
                // JSON arrays arrive as object arrays, so any other shape or a wrong row or column
                // count is rejected.
                for (int r = 0; r < rows.Length; r++) { var columns = rows[r] as object[]; if (columns == null || columns.Length != range.ColumnCount) throw new InvalidDataException("入力配列とセル範囲の列数が一致しません。"); for (int c = 0; c < columns.Length; c++) result.Add(new CellInput { Row = r, Column = c, Kind = kind, Text = Convert.ToString(columns[c], CultureInfo.InvariantCulture) ?? "" }); }
            } else for (int r = 0; r < range.RowCount; r++) for (int c = 0; c < range.ColumnCount; c++) result.Add(new CellInput { Row = r, Column = c, Kind = kind, Text = Get(options, "value", "") });
            foreach (var input in result) {
                if (input.Kind == "formula") ValidateFormula(input.Text);
                // Numbers are parsed with the invariant culture and must be finite, the same parse
                // the command later repeats.
                double number; if (input.Kind == "number" && (!double.TryParse(input.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) || double.IsInfinity(number) || double.IsNaN(number))) throw new InvalidDataException("有効な数値を指定してください。");
                bool boolean; if (input.Kind == "boolean" && !bool.TryParse(input.Text, out boolean)) throw new InvalidDataException("論理値は true / false です。");
            }
            return result.ToArray();
        }
        /// <summary>
        /// Rejects brackets, the pipe sign, URL schemes and the listed functions anywhere in the
        /// formula text, case-insensitively.
        /// </summary>
        private static readonly Regex ExternalFormula = new Regex("\\[|\\]|\\||(?:https?|file|ftp):|(?:WEBSERVICE|HYPERLINK|RTD|DDE|CALL|REGISTER\\.ID)\\s*\\(", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static void ValidateFormula(string formula) { if (string.IsNullOrWhiteSpace(formula) || !formula.StartsWith("=", StringComparison.Ordinal) || ExternalFormula.IsMatch(formula)) throw new InvalidDataException("数式は = で開始し、ブック内の計算式を指定してください。外部リンク・ネットワーク関数は利用できません。"); }
        /// <summary>
        /// Applies the checked inputs inside the command manager so the write can be undone; any
        /// failure, including a failed validation rule, restores the previous formulas and
        /// rethrows.
        /// </summary>
        private sealed class WriteCellsCommand : CommandRange {
            private readonly CellInput[] inputs; private readonly bool allowWarning;
            internal WriteCellsCommand(IRange range, CellInput[] inputs, bool allowWarning) : base(range) { this.inputs = inputs; this.allowWarning = allowWarning; }
            public override string DisplayText { get { return "音声によるセル入力"; } }
            protected override CommandRangeUndoFlags UndoFlags { get { return (CommandRangeUndoFlags)2; } }
            protected override bool Execute() {
                var original = Snapshot(Range);
                try {
                    foreach (var input in inputs) {
                        var cell = Range[input.Row, input.Column];
                        if (input.Kind == "formula") cell.Formula = input.Text;
                        else if (input.Kind == "number") cell.Value = double.Parse(input.Text, CultureInfo.InvariantCulture);
                        else if (input.Kind == "boolean") cell.Value = bool.Parse(input.Text);
                        else cell.Formula = input.Text.Length == 0 ? "" : "'" + input.Text;
                    }
                    ValidateCells(Range, allowWarning); return true;
                }
                catch { Restore(Range, original); throw; }
            }
        }
        /// <summary>
        /// First copies only values or formulas to test the destination's validation rules, always
        /// restores the old contents in the finally, and only then does the real copy with the
        /// requested paste type; a failed check throws before the real copy.
        /// </summary>
        private sealed class CopyCellsCommand : CommandRange {
            private readonly IRange source; private readonly PasteType paste; private readonly bool allowWarning;
            internal CopyCellsCommand(IRange source, IRange destination, PasteType paste, bool allowWarning) : base(destination) { this.source = source; this.paste = paste; this.allowWarning = allowWarning; }
            public override string DisplayText { get { return "音声によるセルコピー"; } }
            protected override CommandRangeUndoFlags UndoFlags { get { return (CommandRangeUndoFlags)779; } }
            protected override bool Execute() {
                var original = Snapshot(Range);
                try { source.Copy(Range, paste == PasteType.Values ? PasteType.Values : PasteType.Formulas, PasteOperation.None, false, false); ValidateCells(Range, allowWarning); }
                finally { Restore(Range, original); }
                source.Copy(Range, paste, PasteOperation.None, false, false);
                return true;
            }
        }
        /// <summary>
        /// Either hides or shows the rows or columns, or sets their size, depending on which
        /// optional value is set.
        /// </summary>
        private sealed class FormatDimensionCommand : CommandRange {
            private readonly bool rows; private readonly bool? hidden; private readonly double? size;
            internal FormatDimensionCommand(IRange range, bool rows, bool? hidden, double? size) : base(range) { this.rows = rows; this.hidden = hidden; this.size = size; }
            public override string DisplayText { get { return "音声による行・列の表示変更"; } }
            protected override CommandRangeUndoFlags UndoFlags { get { return rows ? (CommandRangeUndoFlags)16 : (CommandRangeUndoFlags)32; } }
            protected override bool Execute() {
                if (hidden.HasValue) Range.Hidden = hidden.Value;
                if (size.HasValue) { if (rows) Range.RowHeight = size.Value; else Range.ColumnWidth = size.Value; }
                return true;
            }
        }
        /// <summary>
        /// Formula text is enough to restore constants too, since each cell's value is written back
        /// through its formula.
        /// </summary>
        private static string[,] Snapshot(IRange range) {
            var value = new string[range.RowCount, range.ColumnCount];
            for (int r = 0; r < range.RowCount; r++) for (int c = 0; c < range.ColumnCount; c++) value[r, c] = range[r, c].Formula;
            return value;
        }
        private static void Restore(IRange range, string[,] values) { for (int r = 0; r < range.RowCount; r++) for (int c = 0; c < range.ColumnCount; c++) range[r, c].Formula = values[r, c]; }
        /// <summary>
        /// A failing Stop rule always rejects; warning and information rules reject unless
        /// allowWarning is true.
        /// </summary>
        private static void ValidateCells(IRange range, bool allowWarning) {
            foreach (IRange cell in range)
                if (cell.HasValidation && cell.Validation.ShowError && !cell.Validation.Value && (cell.Validation.AlertStyle == ValidationAlertStyle.Stop || !allowWarning)) throw new InvalidDataException(cell.Validation.AlertStyle == ValidationAlertStyle.Stop ? "入力値がセルの入力規則に合っていません。" : "この入力値はセルの入力規則の警告対象です。警告を承知して入力すると明示した場合だけ続行できます。");
        }
        /// <summary>
        /// A null command, or Execute returning false, throws with the message the view tried to
        /// show, or a generic one if none was raised.
        /// </summary>
        private static void ExecuteCommand(WorkbookView view, Command command) {
            string error = null;
            ShowErrorEventHandler capture = delegate(object sender, ShowErrorEventArgs args) { error = args.Message; args.Handled = true; };
            view.ShowError += capture;
            try { if (command == null || !view.ActiveCommandManager.Execute(command)) throw new InvalidOperationException(error ?? "表の変更を適用できませんでした。入力条件を確認してください。"); }
            finally { view.ShowError -= capture; }
        }

        private static bool IsTable(FrameworkElement element) { return element is WorkbookView || element is DataGrid || element is ListView; }
        /// <summary>
        /// Depth-first over the visual tree, yielding a table but not its children.
        /// </summary>
        private static IEnumerable<DependencyObject> Walk(DependencyObject root) {
            yield return root;
            if (root is FrameworkElement element && IsTable(element)) yield break;
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++) foreach (var child in Walk(VisualTreeHelper.GetChild(root, i))) yield return child;
        }
        private static IEnumerable<DependencyObject> Descendants(DependencyObject root) {
            if (root == null) yield break;
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++) { var child = VisualTreeHelper.GetChild(root, i); foreach (var descendant in DescendantsAndSelf(child)) yield return descendant; }
        }
        private static IEnumerable<DependencyObject> DescendantsAndSelf(DependencyObject root) { if (root == null) yield break; yield return root; foreach (var child in Descendants(root)) yield return child; }
        /// <summary>
        /// Starts at the parent, so the node itself is never returned.
        /// </summary>
        private static T Ancestor<T>(DependencyObject node) where T : DependencyObject { while (node != null) { node = VisualTreeHelper.GetParent(node); var match = node as T; if (match != null) return match; } return null; }
        private static DataGridColumn[] GridColumns(DataGrid grid) { return grid.Columns.Where(c => c.Visibility == Visibility.Visible).OrderBy(c => c.DisplayIndex).ToArray(); }
        private static string[] Headers(FrameworkElement control) {
            return control is DataGrid grid ? GridColumns(grid).Select(c => Header(c.Header)).ToArray() : (((ListView)(object)control).View as GridView)?.Columns.Select(c => Header(c.Header)).ToArray() ?? Array.Empty<string>();
        }
        /// <summary>
        /// Unwraps header containers and content controls to their text; other headers use their
        /// string form.
        /// </summary>
        private static string Header(object header) { return header is GridViewColumnHeader h ? Header(h.Content) : header is TextBlock t ? t.Text : header is ContentControl c ? Header(c.Content) : Convert.ToString(header, CultureInfo.CurrentCulture) ?? ""; }
        /// <summary>
        /// Line breaks, tabs and pipes become spaces so each table stays on one line and the " | "
        /// separators stay unambiguous.
        /// </summary>
        private static string Label(string text) { return Regex.Replace(text ?? "", "[\\r\\n\\t|]", " "); }
        /// <summary>
        /// Row is 1-based over the items without the new-row placeholder.
        /// </summary>
        private static object ItemAt(ItemsControl items, int row) {
            var rows = items.Items.Cast<object>().Where(x => x != CollectionView.NewItemPlaceholder).ToArray();
            if (row < 1 || row > rows.Length) throw new InvalidDataException("行番号が範囲外です。");
            return rows[row - 1];
        }
        /// <summary>
        /// A plain number in range wins over header text: with headers ["Name", "2"], "2" selects
        /// index 1 by position. Signs, spaces and out-of-range numbers fall through to the header
        /// match, which must be unique.
        /// </summary>
        private static int ColumnIndex(string[] headers, string value) {
            int number;
            if (int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out number) && number >= 1 && number <= headers.Length) return number - 1;
            var matches = headers.Select((h, i) => new { h, i }).Where(x => string.Equals(x.h, value, StringComparison.CurrentCultureIgnoreCase)).ToArray();
            if (matches.Length != 1) throw new InvalidDataException(matches.Length == 0 ? "指定された列が見つかりません。" : "同じ名前の列が複数あります。表示順の列番号を指定してください。");
            return matches[0].i;
        }
        /// <summary>
        /// Empty input means no options; input over 256,000 characters or not a JSON object is
        /// rejected, and the parser's ArgumentException for malformed JSON becomes
        /// InvalidDataException.
        /// </summary>
        private static Dictionary<string, object> Parse(string json) {
            if (string.IsNullOrWhiteSpace(json)) return new Dictionary<string, object>();
            if (json.Length > 256000) throw new InvalidDataException("表の指示が長すぎます。");
            try { var serializer = new JavaScriptSerializer { MaxJsonLength = 256000 }; return serializer.DeserializeObject(json) as Dictionary<string, object> ?? throw new InvalidDataException("表の指定はJSONオブジェクトにしてください。"); }
            catch (ArgumentException ex) { throw new InvalidDataException("表の指定を読み取れません。", ex); }
        }
        /// <summary>
        /// A key that is present converts with the invariant culture, so a present null gives an
        /// empty string rather than the fallback.
        /// </summary>
        private static string Get(Dictionary<string, object> options, string name, string fallback = "") { object value; return options.TryGetValue(name, out value) ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? "" : fallback; }
        /// <summary>
        /// An absent key gives the fallback; a present value must parse as an integer, so a JSON
        /// 2.5 is rejected.
        /// </summary>
        private static int Integer(Dictionary<string, object> options, string name, int fallback) { if (!options.ContainsKey(name)) return fallback; int value; if (!int.TryParse(Get(options, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) throw new InvalidDataException(name + "には整数を指定してください。"); return value; }
        /// <summary>
        /// There is no fallback: an absent key parses as empty text and throws.
        /// </summary>
        private static double Number(Dictionary<string, object> options, string name) { double value; if (!double.TryParse(Get(options, name), NumberStyles.Float, CultureInfo.InvariantCulture, out value) || double.IsNaN(value) || double.IsInfinity(value)) throw new InvalidDataException(name + "には数値を指定してください。"); return value; }
        private static bool Boolean(Dictionary<string, object> options, string name, bool fallback) { if (!options.ContainsKey(name)) return fallback; bool value; if (!bool.TryParse(Get(options, name), out value)) throw new InvalidDataException(name + "には true / false を指定してください。"); return value; }
    }
}
