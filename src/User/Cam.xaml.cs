/*
 * Plots four cam curves, one value per degree from 0 to 359, and lets the user edit and export
 * them. The values come from a block of device parameters whose first id is the one defined as
 * PAR_CAM_0. Init must run first: it builds the plot model, its series and the legend binding, and
 * looks up that id, which every later method adds the angle to. Each timer tick reads the four
 * cams online, stores them in the parameter set and redraws through ShowCam. Copy and paste
 * exchange a tab-separated table of angle rows with the clipboard, and paste writes all four cams
 * back; CSV and PNG export save the values or the rendered grid.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Windows;
using System.IO;
using Microsoft.Win32;
using ALVOTOR.Tools;
using ALVOTOR.Params;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Controls;

namespace ALVOTOR.User
{
    public partial class Cam : DeviceControl
    {
        /// <summary>
        /// Also the number of series built in Init, so the color picker must offer at least this
        /// many preset colors.
        /// </summary>
        private static short MAX_CAMS = 4;
        /// <summary>
        /// Number of angle points per cam, one per degree, so angles run 0 to 359 while the bottom
        /// axis and the paste range check allow up to 360.
        /// </summary>
        private static short MAX_ANGLE = 360;

        public PlotModel MyModel { get; private set; }

        /// <summary>
        /// Stays -1 until Init resolves PAR_CAM_0; the parameter for angle a is idCam + a, with the
        /// cam number passed as a separate index.
        /// </summary>
        private short idCam = -1;

        public Cam()
        {
            InitializeComponent();
        }

        public override void Init()
        {
            ColorPicker colorPicker = new ColorPicker();

            MyModel = new PlotModel();
            // Left drag draws a zoom rectangle, and a double click with either button resets the
            // axes at that point, while the reset button resets every axis.
            IPlotController pc = PlotView1.ActualController;
            pc.UnbindMouseDown(OxyMouseButton.Left);
            pc.BindMouseDown(OxyMouseButton.Left, PlotCommands.ZoomRectangle);
            pc.UnbindMouseDown(OxyMouseButton.Left, OxyModifierKeys.None, 2);
            pc.BindMouseDown(OxyMouseButton.Left, OxyModifierKeys.None, 2, PlotCommands.ResetAt);
            pc.UnbindMouseDown(OxyMouseButton.Right, OxyModifierKeys.None, 2);
            pc.BindMouseDown(OxyMouseButton.Right, OxyModifierKeys.None, 2, PlotCommands.ResetAt);
            MyModel.IsLegendVisible = false;
            pc.BindMouseEnter(PlotCommands.HoverTrack);
            // Hover tracking uses TrackerManipulator while the mouse is over the plot.
            pc.BindMouseEnter(new DelegatePlotCommand<OxyMouseEventArgs>((view, controller, args)
                => controller.AddHoverManipulator(view, new TrackerManipulator(view), args)));
            PlotView1.Controller = pc;
            MyModel.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Bottom,
                Minimum = 0,
                Maximum = MAX_ANGLE
            });
            // The key "Y" is what each series takes through YAxisKey, so the two must stay in
            // step.
            MyModel.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Left,
                AxislineStyle = LineStyle.Solid,
                Key = "Y",
                PositionTier = 0,
                AxislineThickness = 2
            });
            //-- Populate Series --
            for (int i = 0; i < MAX_CAMS; i++)
            {
                // Cam i takes the picker's i-th preset as its starting color; the cast needs those
                // items to be WPF colors.
                System.Windows.Media.Color color = (System.Windows.Media.Color)colorPicker.Picker.Items[i];
                OxyColor c = OxyColor.FromRgb(color.R, color.G, color.B);
                var series = new LineSeries
                {
                    Title = ToolFuncs.GetText("Cam") + (i + 1).ToString(),
                    TrackerFormatString = "{0:0.###}",
                    YAxisKey = MyModel.Axes[1].Key,
                    Color = c,
                    Tag = i
                };
                MyModel.Series.Add(series);
            }
            // The legend binds to the series themselves, so each legend row's DataContext is a
            // LineSeries, which the checkbox and color handlers below rely on.
            ItemsControlLegend.ItemsSource = MyModel.Series;
            this.DataContext = this;
            idCam = def.Params.DefineToId("PAR_CAM_0");
            // Without the define the control is left not in use, though the plot and legend are
            // already built.
            if (idCam < 0)
                return;
            isUse = true;
        }
        public override void SetLanguage()
        {
            // Indexes Series by cam number, so it needs Init to have added the series in order.
            for (int i = 0; i < MAX_CAMS; i++)
            {
                LineSeries s = MyModel.Series[i] as LineSeries;
                s.Title = ToolFuncs.GetText("Cam") + (i + 1).ToString();
            }
            // The collection object does not change, so clearing and setting ItemsSource again is
            // what makes the legend show the new titles.
            ItemsControlLegend.ItemsSource = null;
            ItemsControlLegend.ItemsSource = MyModel.Series;
        }
        public override async void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (!ready)
                return;
            // The timer stays off during the awaits so a slow read cannot start a second,
            // overlapping tick; Communication counts the transfer in progress.
            dispatcherTimer.IsEnabled = false;
            Communication++;
            for (Int16 i = 0; i < MAX_CAMS; i++)
            {
                // Asks for MAX_ANGLE values of cam i starting at idCam; a failed read leaves the
                // older online values in place, and ShowCam still redraws them.
                ParamValues par = new ParamValues(idCam, i, MAX_ANGLE);
                if (await def.Source.ReadParams(par, null))
                    def.Params.SetValues(par, ParamSource.Online);
            }
            ShowCam();
            Communication--;
            dispatcherTimer.IsEnabled = true;
        }
        private void ShowCam()
        {
            // Points are rebuilt from scratch rather than updated, so each series holds exactly
            // 360 points after every tick.
            for (Int16 n = 0; n < MAX_CAMS; n++)
                (MyModel.Series[n] as LineSeries).Points.Clear();
            for (Int16 c = 0; c < MAX_CAMS; c++)
            {
                for (Int16 a = 0; a < MAX_ANGLE; a++)
                {
                    (MyModel.Series[c] as LineSeries).Points.Add(new DataPoint(a, def.Params.GetFltValue((short)(idCam + a), c, Params.ParamSource.Online)));
                }
            }
            // true makes OxyPlot recompute from the changed points; the handlers below pass false
            // because only visibility, color or zoom change.
            MyModel.InvalidatePlot(true);
        }

        private void Button_Copy_Click(object sender, RoutedEventArgs e)
        {
            // Builds one row per angle: the angle, then the four cam values, each followed by a
            // tab, rows ending in CRLF. The paste handler trims the trailing tab and CR, so a
            // copied table reads back as angle plus four fields.
            string clip = "";
            for (Int16 a = 0; a < MAX_ANGLE; a++)
            {
                clip += a.ToString() + "\t";
                for (Int16 c = 0; c < MAX_CAMS; c++)
                    clip += def.Params.GetStrValue((short)(idCam + a), c, Params.ParamSource.Online, Params.ParamFormat.Current) + "\t";
                clip += "\r\n";
            }
            Clipboard.SetText(clip);
        }
        private async void Button_Paste_Click(object sender, RoutedEventArgs e)
        {
            List<string> msg = new List<string>();
            bool writeFailed = false;
            // Starts from the current online values, so any angle or cam the clipboard does not
            // mention is written back unchanged.
            double[,] value = new double[MAX_ANGLE, MAX_CAMS];
            for (Int16 a = 0; a < MAX_ANGLE; a++)
                for (Int16 c = 0; c < MAX_CAMS; c++)
                    value[a, c] = def.Params.GetFltValue((short)(idCam + a), c, Params.ParamSource.Online);

            string clip = Clipboard.GetText().Trim();
            // Splitting on LF and trimming each line also accepts CRLF text.
            string[] lines = clip.Split('\n');
            uint l = 0;
            foreach (string line in lines)
            {
                string[] data = line.Trim().Split('\t');
                // l counts every line, skipped ones too, so messages point at the line as pasted.
                l++;
                // Blank lines and lines without a tab are skipped without a message.
                if (data.Length < 2)
                {
                    continue;
                }
                else if (!Int16.TryParse(data[0], out Int16 v_a) || v_a < 0 || v_a >= MAX_ANGLE)
                {
                    msg.Add(ToolFuncs.GetText("Line") + " " + l + ": " + ToolFuncs.GetText("SourceAngleNG") + " " + data[0] + "\r\n");
                    continue;
                }
                else
                {
                    // Field c fills cam c - 1; fields past the fourth are ignored. For
                    // "10\t45.5\t90", cam 1 at 10 degrees becomes 45.5, cam 2 becomes 90, and cams
                    // 3 and 4 keep their values. A later line with the same angle overwrites an
                    // earlier one.
                    for (int c = 1; c < data.Length; c++)
                    {
                        if (c > MAX_CAMS)
                            break;
                        // A cam value must decode and lie between 0 and 360 inclusive; a bad field
                        // is reported, but the rest of the line is still used.
                        if (!ParamsColection.DecodeReal(data[c], out double v_c) || v_c < 0 || v_c > MAX_ANGLE)
                        {
                            msg.Add(ToolFuncs.GetText("Line") + " " + l + ": " + ToolFuncs.GetText("AngleNG") + " " + data[c] + "\r\n");
                            continue;
                        }
                        else
                            value[v_a, c - 1] = v_c;
                    }
                }
            }
            if (msg.Count != 0)
            {
                string text = ToolFuncs.GetText("InvalidData") + "\r\n";
                foreach (string m in msg)
                    text += m;
                text += ToolFuncs.GetText("Continue");
                // Any answer but Yes, including Cancel, drops the whole paste without writing.
                var res = Message.Show(text, ToolFuncs.GetText("ImportCam"), MessageBoxButton.YesNoCancel);
                if (res != MessageBoxResult.Yes)
                    return;
            }
            for (Int16 c = 0; c < MAX_CAMS; c++)
            {
                ParamValues par = new ParamValues(idCam, c, MAX_ANGLE);
                for (Int16 a = 0; a < MAX_ANGLE; a++)
                    par.Values[a].Flt = (float)value[a, c];
                // All four cams are always written, even if one write fails. writeFailed only records that
                // at least one failure happened. The values go straight to the parameters, not
                // through the upload cache that only PAR_MOVE applies.
                if (!await def.Source.WriteParams(par, null, false))
                    writeFailed = true;
            }
            if (writeFailed)
                System.Windows.MessageBox.Show(ToolFuncs.GetText("WriteError"), ToolFuncs.GetText("ImportCam"), MessageBoxButton.OK, MessageBoxImage.Hand);
            // Set after the writes whether or not any of them failed.
            device.Changing = true;
        }
        private void Button_ResetZoom_Click(object sender, RoutedEventArgs e)
        {
            // Undoes zoom from the rectangle drag or mouse wheel; false because the data did not
            // change.
            MyModel.ResetAllAxes();
            MyModel.InvalidatePlot(false);
        }
        private void Button_ExportCSV_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = ToolFuncs.GetText("CSVFiles") + " (*.csv)|*.csv";
            DateTime d = DateTime.Now;
            // Default name is cam_ plus the current local time down to the second.
            dialog.FileName = "cam_" + d.ToString("yyyy_MM_dd_HH_mm_ss");
            dialog.DefaultExt = "csv";
            if (dialog.ShowDialog() != true)
                return;
            try
            {
                // UTF-8 with a byte order mark and semicolon separators, unlike the tab-separated
                // clipboard format.
                using (StreamWriter sw = new StreamWriter(dialog.FileName, false, new System.Text.UTF8Encoding(true)))
                {
                    sw.WriteLine("- CAMS -");
                    string line = "Angle;";
                    for (Int16 c = 1; c <= MAX_CAMS; c++)
                        line += "Cam" + c.ToString() + ";";
                    sw.WriteLine(line);
                    for (Int16 a = 0; a < MAX_ANGLE; a++)
                    {
                        line = "";
                        line += a.ToString() + ";";
                        for (Int16 c = 0; c < MAX_CAMS; c++)
                            line += def.Params.GetStrValue((short)(idCam + a), c, Params.ParamSource.Online, Params.ParamFormat.Save) + ";";
                        sw.WriteLine(line);
                    }
                    sw.Flush();
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, ToolFuncs.GetText("Save"), MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
        private void Button_Export_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = ToolFuncs.GetText("PNGFiles") + " (*.png)|*.png";
            DateTime d = DateTime.Now;
            dialog.FileName = "cam_" + d.ToString("yyyy_MM_dd_HH_mm_ss");
            dialog.DefaultExt = "png";
            if (dialog.ShowDialog() != true)
                return;
            try
            {
                Size size = new Size(CamGrid.ActualWidth, CamGrid.ActualHeight);
                if (size.IsEmpty)
                {
                    System.Windows.MessageBox.Show(ToolFuncs.GetText("Unknow"), ToolFuncs.GetText("Save"), MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
                PresentationSource source = PresentationSource.FromVisual(this);
                if (source == null)
                {
                    System.Windows.MessageBox.Show(ToolFuncs.GetText("Unknow"), ToolFuncs.GetText("Save"), MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
                // TransformToDevice holds the screen scaling, so at 150 percent M11 is 1.5, the
                // bitmap gets 144 dpi and an 800-unit-wide grid becomes 1200 pixels.
                double dpiX = 96.0 * source.CompositionTarget.TransformToDevice.M11;
                double dpiY = 96.0 * source.CompositionTarget.TransformToDevice.M22;
                RenderTargetBitmap renderTarget = new RenderTargetBitmap((int)(size.Width * source.CompositionTarget.TransformToDevice.M11),
                                        (int)(size.Height * source.CompositionTarget.TransformToDevice.M22),
                                        dpiX, dpiY, PixelFormats.Pbgra32);
                DrawingVisual drawingVisual = new DrawingVisual();
                using (DrawingContext drawingContext = drawingVisual.RenderOpen())
                {
                    // A VisualBrush of CamGrid painted over a rectangle of the grid's own size
                    // copies what the grid shows into the drawing.
                    drawingContext.DrawRectangle(new VisualBrush(CamGrid), null, new System.Windows.Rect(new System.Windows.Point(), size));
                    drawingContext.Close();
                }
                renderTarget.Render(drawingVisual);
                PngBitmapEncoder png = new PngBitmapEncoder();
                png.Frames.Add(BitmapFrame.Create(renderTarget));
                using (Stream stm = File.Create(dialog.FileName))
                {
                    png.Save(stm);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, ToolFuncs.GetText("Save"), MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox b = (CheckBox)sender;
            // The legend binding makes the checkbox's DataContext the LineSeries it toggles.
            LineSeries s = (LineSeries)b.DataContext;
            s.IsVisible = true;
            MyModel.InvalidatePlot(false);
        }
        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckBox b = (CheckBox)sender;
            LineSeries s = (LineSeries)b.DataContext;
            s.IsVisible = false;
            MyModel.InvalidatePlot(false);
        }
        private void ColorPicker_ColorChanged(object sender, RoutedPropertyChangedEventArgs<System.Windows.Media.Color> e)
        {
            ColorPicker p = (ColorPicker)sender;
            LineSeries s = (LineSeries)p.DataContext;
            // OxyColorConverter maps the WPF color from the picker back to an OxyColor for the
            // series.
            s.Color = (OxyColor)new OxyColorConverter().ConvertBack(e.NewValue, typeof(OxyColor), null, null);
            MyModel.InvalidatePlot(false);
        }
    }
}
