// A plain stand-in for the WinForms chart control: the chart area with its axes and cursors.
using System.Collections.Generic;
using System.Linq;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public class ChartArea
    {
        internal Chart Chart;

        public Axis AxisX { get; } = new Axis();
        public Axis AxisY { get; } = new Axis();
        public Axis AxisY2 { get; } = new Axis();
        public ChartCursor CursorX { get; } = new ChartCursor();
        public ChartCursor CursorY { get; } = new ChartCursor();

        /// <summary>
        /// Sets each axis's range from its Minimum and Maximum, or where they are NaN from the
        /// points of the series on that axis.
        /// </summary>
        public void RecalculateAxesScale()
        {
            if (Chart == null)
            {
                return;
            }

            AxisX.SetScale(Chart.Series, s => s.IsXValueIndexed ? Enumerable.Range(0, s.Points.Count).Select(i => (double)i) : s.Points.XValues, s => s.XValueType);
            AxisY.SetScale(Chart.Series.Where(s => s.YAxisType == AxisType.Primary), s => s.Points.YValues, s => s.YValueType);
            AxisY2.SetScale(Chart.Series.Where(s => s.YAxisType == AxisType.Secondary), s => s.Points.YValues, s => s.YValueType);
        }
    }

    public enum IntervalAutoMode
    {
        /// <summary>Five labels on the axis.</summary>
        FixedCount,
        /// <summary>One label for about every 60 pixels of the axis.</summary>
        VariableCount
    }

    public class Axis
    {
        internal double ActualMinimum;
        internal double ActualMaximum = 1;
        internal bool WholeSteps;

        public Axis()
        {
            ScaleView = new AxisScaleView(this);
        }

        public IntervalAutoMode IntervalAutoMode { get; set; }

        /// <summary>
        /// Lower end of the axis; NaN follows the data.
        /// </summary>
        public double Minimum { get; set; } = double.NaN;

        /// <summary>
        /// Upper end of the axis; NaN follows the data.
        /// </summary>
        public double Maximum { get; set; } = double.NaN;

        public LabelStyle LabelStyle { get; } = new LabelStyle();
        public AxisScaleView ScaleView { get; }
        public AxisGrid MajorGrid { get; } = new AxisGrid();

        internal void SetScale(IEnumerable<Series> series, Func<Series, IEnumerable<double>> values, Func<Series, ChartValueType> valueType)
        {
            List<Series> list = series.ToList();
            // Labels of an axis whose values are all whole numbers fall on whole numbers.
            WholeSteps = list.Count > 0 && list.All(s => valueType(s) == ChartValueType.Int32);

            double min = Minimum;
            double max = Maximum;
            List<double> data = double.IsNaN(min) || double.IsNaN(max) ? list.SelectMany(values).ToList() : new List<double>();
            if (data.Count > 0)
            {
                min = double.IsNaN(min) ? data.Min() : min;
                max = double.IsNaN(max) ? data.Max() : max;
            }
            ActualMinimum = double.IsNaN(min) ? 0 : min;
            ActualMaximum = max > ActualMinimum ? max : ActualMinimum + 1;
        }

        internal float ToPixel(double value, float start, float length)
        {
            double min = ScaleView.ViewMinimum;
            return (float)Math.Clamp(start + (value - min) / (ScaleView.ViewMaximum - min) * length, -1e6, 1e6);
        }

        internal double FromPixel(float pixel, float start, float length)
        {
            double min = ScaleView.ViewMinimum;
            return min + (pixel - start) / length * (ScaleView.ViewMaximum - min);
        }
    }

    public class LabelStyle
    {
        /// <summary>
        /// Number format of the labels, handed to FormatNumber.
        /// </summary>
        public string Format { get; set; } = "";
    }

    public class AxisGrid
    {
        public bool Enabled { get; set; } = true;
    }

    /// <summary>
    /// The part of the axis that is shown: the whole axis, or the range the user zoomed to.
    /// </summary>
    public class AxisScaleView
    {
        private readonly Axis axis;
        private double start = double.NaN;
        private double end = double.NaN;

        internal AxisScaleView(Axis axis)
        {
            this.axis = axis;
        }

        /// <summary>
        /// The smallest range the user can zoom to.
        /// </summary>
        public double SmallScrollMinSize { get; set; } = 1;

        public double ViewMinimum => double.IsNaN(start) ? axis.ActualMinimum : start;
        public double ViewMaximum => double.IsNaN(end) ? axis.ActualMaximum : end;

        /// <summary>
        /// Shows from..to; NaN shows the whole axis.
        /// </summary>
        internal void Zoom(double from, double to)
        {
            start = from;
            end = Math.Max(to, from + SmallScrollMinSize);
        }
    }

    /// <summary>
    /// A cursor line set by a mouse click where IsUserEnabled; a mouse drag zooms the axis where
    /// IsUserSelectionEnabled. Both are rounded to Interval.
    /// </summary>
    public class ChartCursor
    {
        internal double Position = double.NaN;

        public bool IsUserEnabled { get; set; }
        public bool IsUserSelectionEnabled { get; set; }
        public double Interval { get; set; } = 1;

        internal double Round(double value)
        {
            return Interval > 0 ? Math.Round(value / Interval) * Interval : value;
        }
    }
}
