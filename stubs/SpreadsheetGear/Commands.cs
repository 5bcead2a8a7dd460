// Stand-in for SpreadsheetGear's commands: Execute runs a command and keeps the sheet it touches as it was before
// (contents, formats, row and column sizes), so Undo and Redo restore whole-sheet states.
using System;
using System.Collections.Generic;
using System.Linq;
using SpreadsheetGear.Windows.Controls;
using N = NPOI.SS.UserModel;

namespace SpreadsheetGear.Commands
{
    public enum CommandRangeUndoFlags
    {
    }

    public abstract class Command
    {
        public virtual string DisplayText
        {
            get { return GetType().Name; }
        }

        protected internal abstract bool Execute();
    }

    public abstract class CommandRange : Command
    {
        protected CommandRange(IRange range)
        {
            Range = range;
        }

        public IRange Range { get; }

        protected virtual CommandRangeUndoFlags UndoFlags
        {
            get { return 0; }
        }
    }

    public class CommandManager
    {
        private readonly WorkbookView view;
        private readonly Stack<SheetState> undo = new Stack<SheetState>(), redo = new Stack<SheetState>();

        internal CommandManager(WorkbookView view)
        {
            this.view = view;
        }

        public bool Execute(Command command)
        {
            IRange range = (command as CommandRange)?.Range;
            SheetState before = new SheetState(range?.Worksheet ?? view.ActiveWorksheet);
            if (!command.Execute())
            {
                return false;
            }
            undo.Push(before);
            redo.Clear();
            if (range != null)
            {
                view.OnRangeChanged(range);
            }
            return true;
        }

        public bool Undo()
        {
            return Swap(undo, redo);
        }

        public bool Redo()
        {
            return Swap(redo, undo);
        }

        public Command CreateCommandClearContents(IRange range)
        {
            return new RangeCommand(range, r => r.ClearContents());
        }

        public Command CreateCommandInsert(IRange range)
        {
            return new RangeCommand(range, r => r.Insert());
        }

        public Command CreateCommandDelete(IRange range)
        {
            return new RangeCommand(range, r => r.Delete());
        }

        private static bool Swap(Stack<SheetState> from, Stack<SheetState> to)
        {
            if (from.Count == 0)
            {
                return false;
            }
            SheetState state = from.Pop();
            to.Push(new SheetState(state.Sheet));
            state.Restore();
            return true;
        }

        private sealed class RangeCommand : CommandRange
        {
            private readonly Action<IRange> action;

            internal RangeCommand(IRange range, Action<IRange> action)
                : base(range)
            {
                this.action = action;
            }

            protected internal override bool Execute()
            {
                action(Range);
                return true;
            }
        }

        private sealed class SheetState
        {
            internal readonly IWorksheet Sheet;
            private readonly List<Tuple<int, int, string>> cells;
            private readonly List<Tuple<int, float, bool>> rows;
            private readonly Dictionary<long, Fmt> formats;
            private readonly Dictionary<int, double> widths;
            private readonly HashSet<int> hidden;

            internal SheetState(IWorksheet sheet)
            {
                Sheet = sheet;
                cells = sheet.Sheet.Cast<N.IRow>().SelectMany(r => r.Cells).Where(c => c.CellType != N.CellType.Blank).Select(c => Tuple.Create(c.RowIndex, c.ColumnIndex, sheet.Cells[c.RowIndex, c.ColumnIndex].Formula)).ToList();
                rows = sheet.Sheet.Cast<N.IRow>().Select(r => Tuple.Create(r.RowNum, r.HeightInPoints, r.ZeroHeight)).ToList();
                formats = sheet.Formats.ToDictionary(p => p.Key, p => p.Value.Copy());
                widths = new Dictionary<int, double>(sheet.Widths);
                hidden = new HashSet<int>(sheet.HiddenColumns);
            }

            internal void Restore()
            {
                Sheet.Cells.ClearContents();
                foreach (N.IRow row in Sheet.Sheet.Cast<N.IRow>())
                {
                    row.HeightInPoints = Sheet.Sheet.DefaultRowHeightInPoints;
                    row.ZeroHeight = false;
                }
                foreach (Tuple<int, float, bool> row in rows)
                {
                    N.IRow line = Sheet.Sheet.GetRow(row.Item1) ?? Sheet.Sheet.CreateRow(row.Item1);
                    line.HeightInPoints = row.Item2;
                    line.ZeroHeight = row.Item3;
                }
                foreach (Tuple<int, int, string> cell in cells)
                {
                    Sheet.Cells[cell.Item1, cell.Item2].Formula = cell.Item3;
                }
                Replace(Sheet.Formats, formats);
                Replace(Sheet.Widths, widths);
                Sheet.HiddenColumns.Clear();
                Sheet.HiddenColumns.UnionWith(hidden);
            }

            private static void Replace<TKey, TValue>(Dictionary<TKey, TValue> target, Dictionary<TKey, TValue> source)
            {
                target.Clear();
                foreach (KeyValuePair<TKey, TValue> pair in source)
                {
                    target[pair.Key] = pair.Value;
                }
            }
        }
    }
}
