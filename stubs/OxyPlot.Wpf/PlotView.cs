// Stand-in for OxyPlot's WPF controls (OxyPlot.Wpf, not served on NuGet): PlotView and Plot hold
// their OxyPlot.Core model, keep it updated and take its controller, but draw nothing.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf
{
    /// <summary>
    /// What PlotView and Plot share: the controller, the model update and the IPlotView calls.
    /// </summary>
    public abstract class PlotBase : Control, IPlotView
    {
        private IPlotController defaultController;

        /// <summary>
        /// The controller set by the page; null means the default one.
        /// </summary>
        public IPlotController Controller { get; set; }

        public IPlotController ActualController
        {
            get { return Controller ?? (defaultController ?? (defaultController = new PlotController())); }
        }

        IController IView.ActualController
        {
            get { return ActualController; }
        }

        public abstract PlotModel ActualModel { get; }

        Model IView.ActualModel
        {
            get { return ActualModel; }
        }

        public OxyRect ClientArea
        {
            get { return new OxyRect(0, 0, ActualWidth, ActualHeight); }
        }

        /// <summary>
        /// Brings the model up to date (data ranges, axis limits); nothing is drawn.
        /// </summary>
        public void InvalidatePlot(bool updateData = true)
        {
            PlotModel model = ActualModel;
            if (model == null)
                return;
            lock (model.SyncRoot)
            {
                OnUpdating();
                ((IPlotModel)model).Update(updateData);
            }
        }

        protected virtual void OnUpdating()
        {
        }

        public void ResetAllAxes()
        {
            if (ActualModel == null)
                return;
            ActualModel.ResetAllAxes();
            InvalidatePlot(false);
        }

        // No tracker, zoom rectangle or cursor is drawn by the stand-in.
        public void ShowTracker(TrackerHitResult trackerHitResult)
        {
        }

        public void HideTracker()
        {
        }

        public void ShowZoomRectangle(OxyRect rectangle)
        {
        }

        public void HideZoomRectangle()
        {
        }

        public void SetCursorType(CursorType cursorType)
        {
        }

        public void SetClipboardText(string text)
        {
            Clipboard.SetText(text);
        }
    }

    /// <summary>
    /// Shows the PlotModel given in Model (bound in XAML).
    /// </summary>
    public class PlotView : PlotBase
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
            "Model", typeof(PlotModel), typeof(PlotView), new PropertyMetadata(null, ModelChanged));

        public PlotModel Model
        {
            get { return (PlotModel)GetValue(ModelProperty); }
            set { SetValue(ModelProperty, value); }
        }

        public override PlotModel ActualModel
        {
            get { return Model; }
        }

        private static void ModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PlotView view = (PlotView)d;
            // The model's own InvalidatePlot reaches the view it is attached to.
            if (e.OldValue != null)
                ((IPlotModel)e.OldValue).AttachPlotView(null);
            if (e.NewValue != null)
                ((IPlotModel)e.NewValue).AttachPlotView(view);
            view.InvalidatePlot(true);
        }
    }

    /// <summary>
    /// A plot described in XAML by Axes, Series and Annotations; it builds its own PlotModel from
    /// them on every update.
    /// </summary>
    public class Plot : PlotBase
    {
        private readonly PlotModel internalModel = new PlotModel();
        private bool rebuild = true;

        public ObservableCollection<Axis> Axes { get; } = new ObservableCollection<Axis>();
        public ObservableCollection<Series> Series { get; } = new ObservableCollection<Series>();
        public ObservableCollection<Annotation> Annotations { get; } = new ObservableCollection<Annotation>();

        public Plot()
        {
            ((IPlotModel)internalModel).AttachPlotView(this);
            Axes.CollectionChanged += ElementsChanged;
            Series.CollectionChanged += ElementsChanged;
            Annotations.CollectionChanged += ElementsChanged;
            Loaded += (s, e) => InvalidatePlot(true);
        }

        public override PlotModel ActualModel
        {
            get { return internalModel; }
        }

        private void ElementsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            rebuild = true;
        }

        /// <summary>
        /// Copies the values set on the XAML elements into their model elements.
        /// </summary>
        protected override void OnUpdating()
        {
            if (rebuild)
            {
                internalModel.Axes.Clear();
                internalModel.Series.Clear();
                internalModel.Annotations.Clear();
                foreach (Axis a in Axes)
                    internalModel.Axes.Add(a.InternalAxis);
                foreach (Series s in Series)
                    internalModel.Series.Add(s.InternalSeries);
                foreach (Annotation a in Annotations)
                    internalModel.Annotations.Add(a.InternalAnnotation);
                rebuild = false;
            }
            foreach (Axis a in Axes)
                a.Synchronize();
            foreach (Series s in Series)
                s.Synchronize();
            foreach (Annotation a in Annotations)
                a.Synchronize();
        }
    }
}
