// Stand-in for SpreadsheetGear's calculation engine: NPOI's WorkbookEvaluator over the workbook, except that each
// SUMPRODUCT over ranges is first spelled out cell by cell (NPOI takes its arguments one value at a time, Excel as
// arrays): SUMPRODUCT(a,b) over n cells becomes SUM(a1)*SUM(b1)+...+SUM(an)*SUM(bn); SUM counts text as 0, as it does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using NPOI.HSSF.UserModel;
using NPOI.SS;
using NPOI.SS.Formula;
using NPOI.SS.Formula.Eval;
using NPOI.SS.Formula.PTG;
using NPOI.SS.Formula.UDF;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using N = NPOI.SS.UserModel;

namespace SpreadsheetGear
{
    internal sealed class FormulaEngine : IEvaluationWorkbook
    {
        private static readonly Regex AreaPattern = new Regex(@"((?:'[^']+'|[A-Za-z_][\w.]*)!)?(\$?[A-Z]{1,3}\$?\d+:\$?[A-Z]{1,3}\$?\d+)", RegexOptions.IgnoreCase);
        private readonly N.IWorkbook book;
        private readonly IEvaluationWorkbook inner;
        private readonly WorkbookEvaluator evaluator;
        private readonly Dictionary<string, string> expanded = new Dictionary<string, string>();

        internal FormulaEngine(N.IWorkbook book)
        {
            this.book = book;
            inner = book is HSSFWorkbook ? HSSFEvaluationWorkbook.Create(book) : XSSFEvaluationWorkbook.Create(book);
            evaluator = new WorkbookEvaluator(this, null, null);
        }

        internal IFormulaParsingWorkbook Parsing
        {
            get { return (IFormulaParsingWorkbook)inner; }
        }

        // The value of a formula cell: double, string, bool, or an error text such as "#DIV/0!".
        internal object Evaluate(N.ICell cell)
        {
            ValueEval value;
            try
            {
                value = evaluator.Evaluate(inner.GetSheet(book.GetSheetIndex(cell.Sheet)).GetCell(cell.RowIndex, cell.ColumnIndex));
            }
            catch (NotImplementedException)
            {
                return "#NAME?";
            }
            return value is NumberEval ? ((NumberEval)value).NumberValue : value is StringEval ? ((StringEval)value).StringValue : value is BoolEval ? ((BoolEval)value).BooleanValue : value is ErrorEval ? ErrorEval.GetText(((ErrorEval)value).ErrorCode) : (object)null;
        }

        public Ptg[] GetFormulaTokens(IEvaluationCell cell)
        {
            int sheet = inner.GetSheetIndex(cell.Sheet);
            string formula = book.GetSheetAt(sheet).GetRow(cell.RowIndex).GetCell(cell.ColumnIndex).CellFormula, text;
            if (formula.IndexOf("SUMPRODUCT(", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return inner.GetFormulaTokens(cell);
            }
            if (!expanded.TryGetValue(formula, out text))
            {
                expanded[formula] = text = Expand(formula);
            }
            return FormulaParser.Parse(text, Parsing, FormulaType.Cell, sheet, cell.RowIndex);
        }

        private static string Expand(string formula)
        {
            int start;
            while ((start = formula.IndexOf("SUMPRODUCT(", StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                List<string> args = new List<string>();
                int depth = 0, from = start + 11, i = from;
                bool quoted = false;
                for (; depth >= 0; i++)
                {
                    char ch = formula[i];
                    quoted ^= ch == '"';
                    depth += quoted ? 0 : ch == '(' ? 1 : ch == ')' ? -1 : 0;
                    if (!quoted && ((ch == ',' && depth == 0) || depth < 0))
                    {
                        args.Add(formula.Substring(from, i - from));
                        from = i + 1;
                    }
                }
                // The shortest range among the arguments sets the number of terms, so ranges of
                // different sizes still give a sum here. Excel gives #VALUE! for SUMPRODUCT over
                // arrays of different sizes.
                int count = args.SelectMany(a => AreaPattern.Matches(a).Cast<Match>()).Select(m => Cells(m).Count).DefaultIfEmpty(1).Min();
                IEnumerable<string> terms = Enumerable.Range(0, count).Select(k => string.Join("*", args.Select(a => "SUM(" + AreaPattern.Replace(a, m => Cells(m)[k]) + ")")));
                formula = formula.Substring(0, start) + "(" + string.Join("+", terms) + ")" + formula.Substring(i);
            }
            return formula;
        }

        private static List<string> Cells(Match area)
        {
            CellRangeAddress range = CellRangeAddress.ValueOf(area.Groups[2].Value.Replace("$", ""));
            return (from r in Enumerable.Range(range.FirstRow, range.LastRow - range.FirstRow + 1)
                    from c in Enumerable.Range(range.FirstColumn, range.LastColumn - range.FirstColumn + 1)
                    select area.Groups[1].Value + new CellReference(r, c).FormatAsString()).ToList();
        }

        internal void Clear()
        {
            evaluator.ClearAllCachedResultValues();
        }

        public string GetSheetName(int sheetIndex) => inner.GetSheetName(sheetIndex);
        public int GetSheetIndex(IEvaluationSheet sheet) => inner.GetSheetIndex(sheet);
        public int GetSheetIndex(string sheetName) => inner.GetSheetIndex(sheetName);
        public IEvaluationSheet GetSheet(int sheetIndex) => inner.GetSheet(sheetIndex);
        public ExternalSheet GetExternalSheet(int externSheetIndex) => inner.GetExternalSheet(externSheetIndex);
        public ExternalSheet GetExternalSheet(string firstSheetName, string lastSheetName, int externalWorkbookNumber) => inner.GetExternalSheet(firstSheetName, lastSheetName, externalWorkbookNumber);
        public int ConvertFromExternSheetIndex(int externSheetIndex) => inner.ConvertFromExternSheetIndex(externSheetIndex);
        public ExternalName GetExternalName(int externSheetIndex, int externNameIndex) => inner.GetExternalName(externSheetIndex, externNameIndex);
        public ExternalName GetExternalName(string nameName, string sheetName, int externalWorkbookNumber) => inner.GetExternalName(nameName, sheetName, externalWorkbookNumber);
        public IEvaluationName GetName(NamePtg namePtg) => inner.GetName(namePtg);
        public IEvaluationName GetName(string name, int sheetIndex) => inner.GetName(name, sheetIndex);
        public string ResolveNameXText(NameXPtg ptg) => inner.ResolveNameXText(ptg);
        public UDFFinder GetUDFFinder() => inner.GetUDFFinder();
        public void ClearAllCachedResultValues() => inner.ClearAllCachedResultValues();
        public SpreadsheetVersion GetSpreadsheetVersion() => inner.GetSpreadsheetVersion();
    }
}
