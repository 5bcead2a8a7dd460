// Stand-in for SpreadsheetGear's WPF WorkbookView: a plain Control (it draws no grid) holding the active workbook
// and sheet; it raises RangeSelectionChanged on selection changes, RangeChanged after commands and Calculate after
// calculation. There is no in-cell editing, so IsEditing stays false.
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using SpreadsheetGear.Commands;

namespace SpreadsheetGear.Windows.Controls
{
    public delegate void RangeChangedEventHandler(object sender, RangeChangedEventArgs e);
    public delegate void RangeSelectionChangedEventHandler(object sender, RangeSelectionChangedEventArgs e);
    public delegate void CellBeginEditEventHandler(object sender, CellBeginEditEventArgs e);
    public delegate void CellEndEditEventHandler(object sender, CellEndEditEventArgs e);
    public delegate void CalculateEventHandler(object sender, CalculateEventArgs e);
    public delegate void ShowErrorEventHandler(object sender, ShowErrorEventArgs e);

    public class RangeChangedEventArgs : EventArgs
    {
        internal RangeChangedEventArgs(IRange range)
        {
            Range = range;
        }

        public IRange Range { get; }
    }

    public class RangeSelectionChangedEventArgs : EventArgs
    {
        internal RangeSelectionChangedEventArgs(IRange range)
        {
            RangeSelection = range;
        }

        public IRange RangeSelection { get; }
    }

    public class CellBeginEditEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class CellEndEditEventArgs : EventArgs
    {
    }

    public class CalculateEventArgs : EventArgs
    {
    }

    public class ShowErrorEventArgs : EventArgs
    {
        public string Message { get; set; }
        public bool Handled { get; set; }
    }

    public class WorkbookView : Control
    {
        private readonly Stack<IWorkbookSet> locks = new Stack<IWorkbookSet>();
        private IWorkbook workbook;

        public WorkbookView()
        {
            ActiveWorkbook = Factory.GetWorkbook();
            ActiveCommandManager = new CommandManager(this);
        }

        public event RangeChangedEventHandler RangeChanged;
        public event RangeSelectionChangedEventHandler RangeSelectionChanged;
        public event CellBeginEditEventHandler CellBeginEdit;
        public event CellEndEditEventHandler CellEndEdit;
        public event CalculateEventHandler Calculate;
        public event ShowErrorEventHandler ShowError;

        public CommandManager ActiveCommandManager { get; }
        public bool AllowEditCommands { get; set; } = true;

        public bool IsEditing
        {
            get { return false; }
        }

        public IWorkbook ActiveWorkbook
        {
            get { return workbook; }
            set
            {
                if (workbook != null)
                {
                    workbook.SelectionChanged -= OnSelectionChanged;
                    workbook.WorkbookSet.EndCalculate -= OnCalculated;
                }
                workbook = value;
                if (workbook != null)
                {
                    workbook.SelectionChanged += OnSelectionChanged;
                    workbook.WorkbookSet.EndCalculate += OnCalculated;
                }
            }
        }

        public IWorkbookSet ActiveWorkbookSet
        {
            get { return workbook?.WorkbookSet; }
        }

        public IWorksheet ActiveWorksheet
        {
            get { return workbook?.ActiveWorksheet; }
            set
            {
                if (value != null && value != workbook.ActiveWorksheet)
                {
                    workbook.Active = value;
                    OnSelectionChanged(value);
                }
            }
        }

        public ISheet ActiveSheet
        {
            get { return ActiveWorksheet; }
            set { ActiveWorksheet = (IWorksheet)value; }
        }

        public IRange ActiveCell
        {
            get { return ActiveWorksheet?.WindowInfo.ActiveCell; }
        }

        public IRange RangeSelection
        {
            get { return ActiveWorksheet?.WindowInfo.RangeSelection; }
        }

        public void GetLock()
        {
            IWorkbookSet set = ActiveWorkbookSet;
            set.GetLock();
            locks.Push(set);
        }

        public void ReleaseLock()
        {
            locks.Pop().ReleaseLock();
        }

        public void EndEdit()
        {
        }

        internal void OnRangeChanged(IRange range)
        {
            RangeChanged?.Invoke(this, new RangeChangedEventArgs(range));
        }

        private void OnSelectionChanged(IWorksheet sheet)
        {
            if (sheet == ActiveWorksheet)
            {
                RangeSelectionChanged?.Invoke(this, new RangeSelectionChangedEventArgs(sheet.WindowInfo.RangeSelection));
            }
        }

        private void OnCalculated(object sender, EndCalculateEventArgs e)
        {
            Calculate?.Invoke(this, new CalculateEventArgs());
        }
    }
}
