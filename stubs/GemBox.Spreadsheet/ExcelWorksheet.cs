// Stand-in for the GemBox.Spreadsheet component, which no registry serves: a worksheet with
// zero-based cells, rows and columns over a ClosedXML worksheet.
using ClosedXML.Excel;

namespace GemBox.Spreadsheet
{
    public class ExcelWorksheet
    {
        public CellRange Cells { get; }
        public RowCollection Rows { get; }
        public ColumnCollection Columns { get; }

        internal ExcelWorksheet(IXLWorksheet sheet)
        {
            Cells = new CellRange(sheet);
            Rows = new RowCollection(sheet);
            Columns = new ColumnCollection(sheet);
        }
    }

    public class CellRange
    {
        private readonly IXLWorksheet sheet;

        internal CellRange(IXLWorksheet sheet)
        {
            this.sheet = sheet;
        }

        public ExcelCell this[int row, int column] => new ExcelCell(sheet.Cell(row + 1, column + 1));
    }

    public class RowCollection
    {
        private readonly IXLWorksheet sheet;

        internal RowCollection(IXLWorksheet sheet)
        {
            this.sheet = sheet;
        }

        /// <summary>
        /// Rows from the first one up to the last that holds a value.
        /// </summary>
        public int Count => sheet.LastRowUsed()?.RowNumber() ?? 0;
    }

    public class ColumnCollection
    {
        private readonly IXLWorksheet sheet;

        internal ColumnCollection(IXLWorksheet sheet)
        {
            this.sheet = sheet;
        }

        public ExcelColumn this[int index] => new ExcelColumn(sheet.Column(index + 1));
    }

    public class ExcelColumn
    {
        private readonly IXLColumn column;

        public CellStyle Style { get; }

        internal ExcelColumn(IXLColumn column)
        {
            this.column = column;
            Style = new CellStyle(column.Style);
        }

        /// <summary>
        /// Sets the width to fit the column's content.
        /// </summary>
        public void AutoFit()
        {
            column.AdjustToContents();
        }
    }

    public class CellStyle
    {
        private readonly IXLStyle style;

        internal CellStyle(IXLStyle style)
        {
            this.style = style;
        }

        /// <summary>
        /// Excel number format code, e.g. "yyyy-mm-dd hh:mm:ss".
        /// </summary>
        public string NumberFormat
        {
            get { return style.NumberFormat.Format; }
            set { style.NumberFormat.Format = value; }
        }
    }
}
