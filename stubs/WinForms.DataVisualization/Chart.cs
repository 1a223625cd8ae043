// A plain stand-in for the WinForms chart control (no registry serves it), with only the members
// that the LDD-113x program's LddGraphWindow uses: a Control that draws its series as lines with GDI+ in the first
// chart area, with axes whose labels come from the FormatNumber event. A drag with the left mouse
// button zooms the X and Y axes where the cursors allow selection; a double-click zooms out.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public class Chart : Control
    {
        private Rectangle plot;
        private Point? dragStart;
        private Point dragEnd;

        public ChartAreaCollection ChartAreas { get; }
        public SeriesCollection Series { get; }

        /// <summary>
        /// Raised for each axis label before it is drawn; the handler may change its text.
        /// </summary>
        public event EventHandler<FormatNumberEventArgs> FormatNumber;

        public Chart()
        {
            ChartAreas = new ChartAreaCollection(this);
            Series = new SeriesCollection(this);
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (ChartAreas.Count == 0)
            {
                return;
            }

            ChartArea area = ChartAreas[0];
            bool hasY2 = Series.Any(s => s.YAxisType == AxisType.Secondary);
            plot = new Rectangle(70, 10, Width - (hasY2 ? 140 : 90), Height - 40);
            if (plot.Width < 10 || plot.Height < 10)
            {
                return;
            }

            // A FormatNumber handler may set axis limits, so the labels are made once more on the
            // scale that follows from them.
            List<(double, string)>[] MakeLabels() => new[] { Labels(area.AxisX, plot.Width), Labels(area.AxisY, plot.Height),
                hasY2 ? Labels(area.AxisY2, plot.Height) : new List<(double, string)>() };
            area.RecalculateAxesScale();
            MakeLabels();
            area.RecalculateAxesScale();
            var labels = MakeLabels();

            Graphics g = e.Graphics;
            foreach ((double value, string text) in labels[0])
            {
                float x = area.AxisX.ToPixel(value, plot.Left, plot.Width);
                if (area.AxisX.MajorGrid.Enabled)
                {
                    g.DrawLine(Pens.LightGray, x, plot.Top, x, plot.Bottom);
                }
                g.DrawString(text, Font, Brushes.Black, x - g.MeasureString(text, Font).Width / 2, plot.Bottom + 3);
            }
            DrawYLabels(g, area.AxisY, labels[1], false);
            DrawYLabels(g, area.AxisY2, labels[2], true);

            g.SetClip(plot);
            foreach (Series series in Series)
            {
                DrawSeries(g, area, series);
            }
            if (area.CursorX.IsUserEnabled && !double.IsNaN(area.CursorX.Position))
            {
                float x = area.AxisX.ToPixel(area.CursorX.Position, plot.Left, plot.Width);
                g.DrawLine(Pens.Red, x, plot.Top, x, plot.Bottom);
            }
            if (area.CursorY.IsUserEnabled && !double.IsNaN(area.CursorY.Position))
            {
                float y = area.AxisY.ToPixel(area.CursorY.Position, plot.Bottom, -plot.Height);
                g.DrawLine(Pens.Red, plot.Left, y, plot.Right, y);
            }
            if (dragStart != null)
            {
                using var selection = new SolidBrush(Color.FromArgb(60, Color.Gray));
                g.FillRectangle(selection, Math.Min(dragStart.Value.X, dragEnd.X), Math.Min(dragStart.Value.Y, dragEnd.Y),
                    Math.Abs(dragEnd.X - dragStart.Value.X), Math.Abs(dragEnd.Y - dragStart.Value.Y));
            }
            g.ResetClip();
            g.DrawRectangle(Pens.Black, plot);
        }

        /// <summary>
        /// Label values at round steps over the axis view, each text given by FormatNumber.
        /// </summary>
        private List<(double, string)> Labels(Axis axis, int length)
        {
            double min = axis.ScaleView.ViewMinimum;
            double max = axis.ScaleView.ViewMaximum;
            int count = axis.IntervalAutoMode == IntervalAutoMode.VariableCount ? Math.Max(2, length / 60) : 5;
            double raw = (max - min) / count;
            var labels = new List<(double, string)>();
            if (!(raw > 0) || double.IsInfinity(raw))
            {
                return labels;
            }
            double magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double step = new[] { 1, 2, 5, 10 }.Select(f => f * magnitude).First(s => s >= raw);
            if (axis.WholeSteps)
            {
                step = Math.Max(1, Math.Ceiling(step));
            }

            double first = Math.Ceiling(min / step) * step;
            for (int i = 0; first + i * step <= max + step * 1e-9; i++)
            {
                var args = new FormatNumberEventArgs(ChartElementType.AxisLabels, axis.LabelStyle.Format, first + i * step);
                FormatNumber?.Invoke(this, args);
                labels.Add((args.Value, args.LocalizedValue));
            }
            return labels;
        }

        private void DrawYLabels(Graphics g, Axis axis, List<(double, string)> labels, bool right)
        {
            foreach ((double value, string text) in labels)
            {
                float y = axis.ToPixel(value, plot.Bottom, -plot.Height);
                if (axis.MajorGrid.Enabled)
                {
                    g.DrawLine(Pens.LightGray, plot.Left, y, plot.Right, y);
                }
                SizeF size = g.MeasureString(text, Font);
                g.DrawString(text, Font, Brushes.Black, right ? plot.Right + 3 : plot.Left - 3 - size.Width, y - size.Height / 2);
            }
        }

        private void DrawSeries(Graphics g, ChartArea area, Series series)
        {
            Axis axisY = series.YAxisType == AxisType.Secondary ? area.AxisY2 : area.AxisY;
            var points = new PointF[series.Points.Count];
            for (int i = 0; i < points.Length; i++)
            {
                double x = series.IsXValueIndexed ? i : series.Points.XValues[i];
                points[i] = new PointF(area.AxisX.ToPixel(x, plot.Left, plot.Width), axisY.ToPixel(series.Points.YValues[i], plot.Bottom, -plot.Height));
            }

            using var pen = new Pen(series.Color);
            if (points.Length > 1)
            {
                g.DrawLines(pen, points);
            }
            else if (points.Length == 1)
            {
                g.DrawEllipse(pen, points[0].X - 2, points[0].Y - 2, 4, 4);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (ChartAreas.Count == 0 || e.Button != MouseButtons.Left || !plot.Contains(e.Location))
            {
                return;
            }

            ChartArea area = ChartAreas[0];
            dragStart = dragEnd = e.Location;
            area.CursorX.Position = area.CursorX.Round(area.AxisX.FromPixel(e.X, plot.Left, plot.Width));
            area.CursorY.Position = area.CursorY.Round(area.AxisY.FromPixel(e.Y, plot.Bottom, -plot.Height));
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (dragStart != null)
            {
                dragEnd = e.Location;
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (dragStart == null)
            {
                return;
            }

            ChartArea area = ChartAreas[0];
            Point start = dragStart.Value;
            dragStart = null;
            if (area.CursorX.IsUserSelectionEnabled && Math.Abs(e.X - start.X) > 3)
            {
                area.AxisX.ScaleView.Zoom(area.CursorX.Round(area.AxisX.FromPixel(Math.Min(start.X, e.X), plot.Left, plot.Width)),
                    area.CursorX.Round(area.AxisX.FromPixel(Math.Max(start.X, e.X), plot.Left, plot.Width)));
            }
            if (area.CursorY.IsUserSelectionEnabled && Math.Abs(e.Y - start.Y) > 3)
            {
                area.AxisY.ScaleView.Zoom(area.CursorY.Round(area.AxisY.FromPixel(Math.Max(start.Y, e.Y), plot.Bottom, -plot.Height)),
                    area.CursorY.Round(area.AxisY.FromPixel(Math.Min(start.Y, e.Y), plot.Bottom, -plot.Height)));
            }
            Invalidate();
        }

        /// <summary>
        /// Here a double-click calls Zoom(NaN, NaN) on the X and Y axes of every area. The
        /// library's Chart does not zoom on a double-click; its zoom is undone with the scroll
        /// bar's reset button or ScaleView.ZoomReset.
        /// </summary>
        protected override void OnDoubleClick(EventArgs e)
        {
            base.OnDoubleClick(e);
            foreach (ChartArea area in ChartAreas)
            {
                area.AxisX.ScaleView.Zoom(double.NaN, double.NaN);
                area.AxisY.ScaleView.Zoom(double.NaN, double.NaN);
            }
            Invalidate();
        }
    }

    /// <summary>
    /// A plain indexed list, unlike the library's collection, which also offers lookup and Add by
    /// name. Inserting an area sets its Chart and repaints.
    /// </summary>
    public class ChartAreaCollection : Collection<ChartArea>
    {
        private readonly Chart chart;

        internal ChartAreaCollection(Chart chart)
        {
            this.chart = chart;
        }

        protected override void InsertItem(int index, ChartArea item)
        {
            item.Chart = chart;
            base.InsertItem(index, item);
            chart.Invalidate();
        }
    }

    public class SeriesCollection : Collection<Series>
    {
        private readonly Chart chart;

        internal SeriesCollection(Chart chart)
        {
            this.chart = chart;
        }

        protected override void InsertItem(int index, Series item)
        {
            item.Points.Chart = chart;
            base.InsertItem(index, item);
            chart.Invalidate();
        }
    }

    public class FormatNumberEventArgs : EventArgs
    {
        internal FormatNumberEventArgs(ChartElementType elementType, string format, double value)
        {
            ElementType = elementType;
            Format = format;
            Value = value;
            LocalizedValue = string.IsNullOrEmpty(format) ? value.ToString("G6") : value.ToString(format);
        }

        public ChartElementType ElementType { get; }

        /// <summary>
        /// The format the element names, e.g. the axis's LabelStyle.Format.
        /// </summary>
        public string Format { get; }

        public double Value { get; }

        /// <summary>
        /// The text that is drawn.
        /// </summary>
        public string LocalizedValue { get; set; }
    }

    /// <summary>
    /// Only AxisLabels exists in this stub; the library's enum has many more element types, such as
    /// DataPoint and Gridlines.
    /// </summary>
    public enum ChartElementType
    {
        AxisLabels
    }
}
