// Stand-in for the Excel COM interop (Microsoft.Office.Interop.Excel, Microsoft.Office.Core): plain interfaces with no
// COM identity, so casting a real Excel object to them fails with InvalidCastException, which the caller reports.
using System.Collections;

namespace Microsoft.Office.Interop.Excel
{
    public interface Application
    {
        bool Visible { get; set; }
        Workbooks Workbooks { get; }
        Workbook ActiveWorkbook { get; }
    }

    public interface Workbooks
    {
        int Count { get; }
        Workbook this[object index] { get; }
        Workbook Add(object template);
    }

    public interface Workbook
    {
        object ActiveSheet { get; }
        Sheets Worksheets { get; }
    }

    public interface Sheets : IEnumerable
    {
        object Add();
    }

    public interface Worksheet
    {
        string Name { get; set; }
        Range Cells { get; }
        Shapes Shapes { get; }
        void Paste(object destination, object link);
    }

    public interface Range
    {
        Range this[object row, object column] { get; }
        object Value2 { get; set; }
        object Select();
    }

    public interface Shapes
    {
        int Count { get; }
        Shape Item(object index);
    }

    public interface Shape
    {
        Microsoft.Office.Core.MsoTriState LockAspectRatio { get; set; }
        float Width { get; set; }
        float Height { get; set; }
    }
}

namespace Microsoft.Office.Core
{
    public enum MsoTriState
    {
        msoFalse = 0
    }
}
