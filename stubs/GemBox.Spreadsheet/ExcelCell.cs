// Stand-in for the GemBox.Spreadsheet component, which no registry serves: one cell of a ClosedXML
// worksheet. A number that is whole and fits an int reads as Int, any other number as Double.
using System;
using ClosedXML.Excel;

namespace GemBox.Spreadsheet
{
    public enum CellValueType
    {
        Null,
        Int,
        Double,
        String,
        Bool,
        DateTime,
        TimeSpan,
        Error
    }

    public class ExcelCell
    {
        private readonly IXLCell cell;

        internal ExcelCell(IXLCell cell)
        {
            this.cell = cell;
        }

        public CellValueType ValueType
        {
            get
            {
                XLCellValue value = cell.Value;
                switch (value.Type)
                {
                    case XLDataType.Number: return IsInt(value.GetNumber()) ? CellValueType.Int : CellValueType.Double;
                    case XLDataType.Text: return CellValueType.String;
                    case XLDataType.Boolean: return CellValueType.Bool;
                    case XLDataType.DateTime: return CellValueType.DateTime;
                    case XLDataType.TimeSpan: return CellValueType.TimeSpan;
                    case XLDataType.Error: return CellValueType.Error;
                    default: return CellValueType.Null;
                }
            }
        }

        /// <summary>
        /// The value as text, "" for an empty cell.
        /// </summary>
        public string StringValue => cell.Value.ToString();

        public int IntValue => Convert.ToInt32(Value);

        /// <summary>
        /// int, double, string, bool, DateTime, TimeSpan or null; set takes any object, numbers
        /// and text as they are, other types as their text.
        /// </summary>
        public object Value
        {
            get
            {
                XLCellValue value = cell.Value;
                switch (value.Type)
                {
                    case XLDataType.Number: return IsInt(value.GetNumber()) ? (int)value.GetNumber() : (object)value.GetNumber();
                    case XLDataType.Text: return value.GetText();
                    case XLDataType.Boolean: return value.GetBoolean();
                    case XLDataType.DateTime: return value.GetDateTime();
                    case XLDataType.TimeSpan: return value.GetTimeSpan();
                    case XLDataType.Error: return value.ToString();
                    default: return null;
                }
            }
            set { cell.Value = XLCellValue.FromObject(value); }
        }

        public void SetValue(int value)
        {
            cell.Value = value;
        }

        public void SetValue(double value)
        {
            cell.Value = value;
        }

        public void SetValue(bool value)
        {
            cell.Value = value;
        }

        public void SetValue(DateTime value)
        {
            cell.Value = value;
        }

        private static bool IsInt(double number)
        {
            return number == Math.Floor(number) && number >= int.MinValue && number <= int.MaxValue;
        }
    }
}
