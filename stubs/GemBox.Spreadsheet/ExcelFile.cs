// Stand-in for the GemBox.Spreadsheet component, which no registry serves: a workbook that hands
// loading and saving of .xlsx files on to ClosedXML.
using ClosedXML.Excel;

namespace GemBox.Spreadsheet
{
    public class ExcelFile
    {
        private readonly XLWorkbook workbook;

        public ExcelWorksheetCollection Worksheets { get; }

        public ExcelFile() : this(new XLWorkbook())
        {
        }

        private ExcelFile(XLWorkbook workbook)
        {
            this.workbook = workbook;
            Worksheets = new ExcelWorksheetCollection(workbook);
        }

        public static ExcelFile Load(string path)
        {
            return new ExcelFile(new XLWorkbook(path));
        }

        /// <summary>
        /// Writes the workbook; .xlsx is the only format, so the options carry nothing.
        /// </summary>
        public void Save(string path, SaveOptions options)
        {
            workbook.SaveAs(path);
        }
    }

    public class SaveOptions
    {
        public static SaveOptions XlsxDefault { get; } = new SaveOptions();
    }

    public class ExcelWorksheetCollection
    {
        private readonly XLWorkbook workbook;

        internal ExcelWorksheetCollection(XLWorkbook workbook)
        {
            this.workbook = workbook;
        }

        /// <summary>
        /// Zero-based, in the order of the sheets in the file.
        /// </summary>
        public ExcelWorksheet this[int index] => new ExcelWorksheet(workbook.Worksheet(index + 1));

        public ExcelWorksheet Add(string name)
        {
            return new ExcelWorksheet(workbook.Worksheets.Add(name));
        }
    }
}
