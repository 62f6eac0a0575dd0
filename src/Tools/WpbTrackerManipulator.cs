using OxyPlot;

namespace ALVOTOR.Tools
{
    /// <summary>
    /// Hover tracker for the plots: while the mouse moves over the plot it shows the point of the
    /// series under the mouse that lies nearest to it, and hides the tracker when the mouse leaves.
    /// </summary>
    public class WpbTrackerManipulator : MouseManipulator
    {
        public WpbTrackerManipulator(IPlotView plotView) : base(plotView)
        {
        }

        public override void Started(OxyMouseEventArgs e)
        {
            base.Started(e);
            Delta(e);
        }

        public override void Delta(OxyMouseEventArgs e)
        {
            base.Delta(e);
            e.Handled = true;
            PlotModel model = PlotView.ActualModel;
            if (model == null)
                return;
            OxyPlot.Series.Series series = model.GetSeriesFromPoint(e.Position);
            TrackerHitResult result = series == null ? null : series.GetNearestPoint(e.Position, false);
            if (result == null)
            {
                PlotView.HideTracker();
                return;
            }
            result.PlotModel = model;
            PlotView.ShowTracker(result);
        }

        public override void Completed(OxyMouseEventArgs e)
        {
            base.Completed(e);
            e.Handled = true;
            PlotView.HideTracker();
        }
    }
}
