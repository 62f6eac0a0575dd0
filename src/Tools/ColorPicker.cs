/*
 * Shows twelve fixed colours in a combo box, each drawn as a 24×12 swatch, and turns every change
 * of its selection into the bubbling routed event ColorChanged carrying the old and new Color.
 * Picker is public, so an owner can preselect a colour through SelectedItem or SelectedIndex; that
 * change goes through the same handler and raises ColorChanged as well.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ALVOTOR.Tools
{
    /// <summary>
    /// A drop-down of colour swatches. Picker is pre-filled with the colours the plots use for
    /// their lines in order (Dlog takes the first six, Cam the first four). Choosing a colour
    /// raises ColorChanged.
    /// </summary>
    public class ColorPicker : UserControl
    {
        public ComboBox Picker { get; }

        /// <summary>
        /// The event bubbles, so handlers on parent elements see it too, attached through the add
        /// and remove accessors below.
        /// </summary>
        public static readonly RoutedEvent ColorChangedEvent = EventManager.RegisterRoutedEvent(
            "ColorChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<Color>), typeof(ColorPicker));

        public event RoutedPropertyChangedEventHandler<Color> ColorChanged
        {
            add { AddHandler(ColorChangedEvent, value); }
            remove { RemoveHandler(ColorChangedEvent, value); }
        }

        public ColorPicker()
        {
            Picker = new ComboBox();
            foreach (Color c in new Color[] { Colors.Blue, Colors.Red, Colors.Green, Colors.DarkOrange, Colors.Purple,
                Colors.SaddleBrown, Colors.Magenta, Colors.Teal, Colors.Black, Colors.Gray, Colors.Gold, Colors.DeepSkyBlue })
                Picker.Items.Add(c);
            // Each item shows as a swatch of its colour.
            FrameworkElementFactory swatch = new FrameworkElementFactory(typeof(Border));
            swatch.SetValue(WidthProperty, 24.0);
            swatch.SetValue(HeightProperty, 12.0);
            // A binding with no path takes the item itself, a Color, and the converter turns it
            // into a brush for the swatch background.
            swatch.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding { Converter = new ColorBrushConverter() });
            Picker.ItemTemplate = new DataTemplate { VisualTree = swatch };
            Picker.SelectionChanged += (s, e) =>
            {
                if (e.AddedItems.Count == 0)
                    return;
                // Clearing the selection adds nothing, so no event is raised; on the first choice
                // nothing is removed, so the old value is default(Color), with every channel zero.
                Color oldColor = e.RemovedItems.Count > 0 ? (Color)e.RemovedItems[0] : default(Color);
                RaiseEvent(new RoutedPropertyChangedEventArgs<Color>(oldColor, (Color)e.AddedItems[0], ColorChangedEvent));
            };
            Content = Picker;
        }

        private class ColorBrushConverter : System.Windows.Data.IValueConverter
        {
            public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return new SolidColorBrush((Color)value);
            }

            public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return ((SolidColorBrush)value).Color;
            }
        }
    }
}
