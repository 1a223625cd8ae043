// A plain stand-in for the WinForms chart control: a series of points and its settings.
using System.Collections.Generic;
using System.Drawing;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public class Series
    {
        private readonly string name;

        public Series(string name)
        {
            this.name = name;
        }

        public Color Color { get; set; } = Color.Black;

        /// <summary>
        /// Int32 puts the X axis labels on whole numbers.
        /// </summary>
        public ChartValueType XValueType { get; set; }

        /// <summary>
        /// Int32 puts the labels of the series's Y axis on whole numbers.
        /// </summary>
        public ChartValueType YValueType { get; set; }

        public SeriesChartType ChartType { get; set; }

        /// <summary>
        /// Secondary draws the series on the Y2 axis at the right.
        /// </summary>
        public AxisType YAxisType { get; set; }

        /// <summary>
        /// True draws each point at its index instead of its X value.
        /// </summary>
        public bool IsXValueIndexed { get; set; }

        public DataPointCollection Points { get; } = new DataPointCollection();
    }

    public class DataPointCollection
    {
        internal Chart Chart;
        internal readonly List<double> XValues = new List<double>();
        internal readonly List<double> YValues = new List<double>();
        private int suspended;

        public int Count => XValues.Count;

        public void AddXY(double x, double y)
        {
            XValues.Add(x);
            YValues.Add(y);
            Changed();
        }

        public void RemoveAt(int index)
        {
            XValues.RemoveAt(index);
            YValues.RemoveAt(index);
            Changed();
        }

        /// <summary>
        /// Holds back redrawing until the matching ResumeUpdates.
        /// </summary>
        public void SuspendUpdates()
        {
            suspended++;
        }

        public void ResumeUpdates()
        {
            if (suspended > 0)
            {
                suspended--;
            }
            Changed();
        }

        private void Changed()
        {
            if (suspended == 0)
            {
                Chart?.Invalidate();
            }
        }
    }

    public enum ChartValueType
    {
        Double,
        Int32
    }

    public enum SeriesChartType
    {
        Line
    }

    public enum AxisType
    {
        Primary,
        Secondary
    }
}
