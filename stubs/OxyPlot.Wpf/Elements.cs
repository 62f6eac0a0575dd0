// Stand-in for OxyPlot's WPF controls (OxyPlot.Wpf, not served on NuGet): the XAML elements of a
// Plot. Each keeps the values set on it and copies them into its OxyPlot.Core element.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OxyPlot.Annotations;
using OxyPlot.Axes;

namespace OxyPlot.Wpf
{
    /// <summary>
    /// XAML plot elements that each own one OxyPlot core axis, series or annotation and copy their
    /// own values into it when Synchronize runs. Unlike OxyPlot.Wpf, whose properties are
    /// dependency properties, these are plain properties: nothing binds or raises change notice, so
    /// a value reaches the core element only on the next Synchronize.
    /// </summary>
    internal static class ColorExtensions
    {
        public static OxyColor ToOxyColor(this Color c)
        {
            return OxyColor.FromArgb(c.A, c.R, c.G, c.B);
        }
    }

    public abstract class Axis : FrameworkElement
    {
        internal abstract OxyPlot.Axes.Axis InternalAxis { get; }

        public AxisPosition Position { get; set; } = AxisPosition.Left;
        public string Title { get; set; }
        public double Minimum { get; set; } = double.NaN;
        public double Maximum { get; set; } = double.NaN;

        internal virtual void Synchronize()
        {
            OxyPlot.Axes.Axis a = InternalAxis;
            a.Position = Position;
            a.Title = Title;
            a.Minimum = Minimum;
            a.Maximum = Maximum;
        }
    }

    public class LinearAxis : Axis
    {
        private readonly OxyPlot.Axes.LinearAxis axis = new OxyPlot.Axes.LinearAxis();

        internal override OxyPlot.Axes.Axis InternalAxis
        {
            get { return axis; }
        }
    }

    public class CategoryAxis : Axis
    {
        private readonly OxyPlot.Axes.CategoryAxis axis = new OxyPlot.Axes.CategoryAxis();

        public CategoryAxis()
        {
            Position = AxisPosition.Bottom;
        }

        public List<string> Labels { get; set; } = new List<string>();

        internal override OxyPlot.Axes.Axis InternalAxis
        {
            get { return axis; }
        }

        internal override void Synchronize()
        {
            base.Synchronize();
            axis.Labels.Clear();
            if (Labels != null)
                axis.Labels.AddRange(Labels);
        }
    }

    /// <summary>
    /// Items (or ItemsSource) hold the data items of the series.
    /// </summary>
    public abstract class Series : ItemsControl
    {
        internal abstract OxyPlot.Series.Series InternalSeries { get; }

        public string TrackerFormatString { get; set; }

        internal virtual void Synchronize()
        {
            if (TrackerFormatString != null)
                InternalSeries.TrackerFormatString = TrackerFormatString;
        }
    }

    public class ColumnSeries : Series
    {
        private readonly OxyPlot.Series.ColumnSeries series = new OxyPlot.Series.ColumnSeries();

        public bool IsStacked { get; set; }
        public Color FillColor { get; set; } = Color.FromArgb(0, 0, 0, 1);

        internal override OxyPlot.Series.Series InternalSeries
        {
            get { return series; }
        }

        internal override void Synchronize()
        {
            base.Synchronize();
            series.IsStacked = IsStacked;
            // Color.FromArgb(0, 0, 0, 1) is OxyColors.Automatic, the core default.
            series.FillColor = FillColor.ToOxyColor();
            series.ItemsSource = ItemsSource;
            series.Items.Clear();
            if (ItemsSource == null)
            {
                foreach (object item in Items)
                    if (item is OxyPlot.Series.ColumnItem column)
                        series.Items.Add(column);
            }
        }
    }

    public abstract class Annotation : FrameworkElement
    {
        internal abstract OxyPlot.Annotations.Annotation InternalAnnotation { get; }

        public string Text { get; set; }
        // Color.FromArgb(0, 0, 0, 1) is OxyColors.Automatic, the core default.
        public Color TextColor { get; set; } = Color.FromArgb(0, 0, 0, 1);

        internal virtual void Synchronize()
        {
            InternalAnnotation.TextColor = TextColor.ToOxyColor();
        }
    }

    public class LineAnnotation : Annotation
    {
        private readonly OxyPlot.Annotations.LineAnnotation annotation = new OxyPlot.Annotations.LineAnnotation();

        public LineAnnotationType Type { get; set; } = LineAnnotationType.LinearEquation;
        public Color Color { get; set; } = Colors.Blue;
        public double Y { get; set; }
        public double StrokeThickness { get; set; } = 1;

        internal override OxyPlot.Annotations.Annotation InternalAnnotation
        {
            get { return annotation; }
        }

        /// <summary>
        /// Only type, color, Y, text and stroke thickness are copied. OxyPlot.Wpf's LineAnnotation
        /// also carries X, slope, intercept and line style, which here keep the core element's
        /// defaults.
        /// </summary>
        internal override void Synchronize()
        {
            base.Synchronize();
            annotation.Type = Type;
            annotation.Color = Color.ToOxyColor();
            annotation.Y = Y;
            annotation.Text = Text;
            annotation.StrokeThickness = StrokeThickness;
        }
    }
}
