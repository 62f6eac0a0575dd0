using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using OxyPlot;

namespace ALVOTOR.Tools
{
    /// <summary>
    /// Converts between OxyPlot's OxyColor and WPF's Color (or a SolidColorBrush, when a brush is
    /// asked for or given).
    /// </summary>
    public class OxyColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            OxyColor c = (OxyColor)value;
            Color color = Color.FromArgb(c.A, c.R, c.G, c.B);
            if (targetType == typeof(Brush) || targetType == typeof(SolidColorBrush))
                return new SolidColorBrush(color);
            return color;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Color c = value is SolidColorBrush brush ? brush.Color : (Color)value;
            return OxyColor.FromArgb(c.A, c.R, c.G, c.B);
        }
    }
}
