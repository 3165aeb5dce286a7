// Stand-in for the Excel primary interop assembly (Microsoft.Office.Interop.Excel). Excel is a
// host program reached through COM; this file only gives src/Common/ExportToExcel.cs the types and
// members it names so that it compiles. Nothing here does anything: the real objects come from
// the Excel installed on the workstation.
namespace Microsoft.Office.Interop.Excel
{
    public enum XlWBATemplate
    {
        xlWBATWorksheet = -4167
    }

    public enum XlWindowState
    {
        xlMaximized = -4137
    }

    public interface Application
    {
        bool DisplayAlerts { get; set; }
        bool Visible { get; set; }
        Workbooks Workbooks { get; }
        XlWindowState WindowState { get; set; }
        Application Application { get; }
        void Quit();
    }

    public interface Workbooks
    {
        Workbook Add(object Template);
        void Close();
        Application Application { get; }
    }

    public interface Workbook
    {
        Sheets Worksheets { get; }
        bool Saved { get; set; }
        void SaveCopyAs(object Filename);
    }

    public interface Sheets
    {
        object this[object Index] { get; }
        object Add(object Before, object After, object Count, object Type);
    }

    public interface Worksheet
    {
        // Range[cell1, cell2] and Cells[row, col] are indexed properties in Excel.
        Range Range { get; }
        Range Cells { get; }
        Range Columns { get; }
    }

    public interface Range
    {
        Range this[object RowIndex, object ColumnIndex] { get; }
        Interior Interior { get; }
        Font Font { get; }
        Borders Borders { get; }
        object Value2 { get; set; }
        object RowHeight { get; set; }
        object HorizontalAlignment { get; set; }
        Range EntireColumn { get; }
        object AutoFit();
    }

    public interface Interior
    {
        object ColorIndex { get; set; }
    }

    public interface Font
    {
        object Bold { get; set; }
        object Size { get; set; }
    }

    public interface Borders
    {
        object LineStyle { get; set; }
    }
}
