/*
 * Keeps the time-stamped values of one trend and draws them in an OxyPlot PlotModel as one or more
 * LineSeries segments. AddValueUnmasked stores raw values in a single list. AddValueCache appends
 * displayed points to the current segment and opens a new segment and series whenever LastNG is
 * set. Changing the selection of mask items recomputes Mask as a bit set and replays the raw
 * values, ANDed with that mask, into fresh segments. UpdateSeriesData then refills each series
 * with a min/max-reduced point set sized to the visible time range. oxyModel must be set before
 * points are added or display properties change.
 */
namespace ALVOTOR.User
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows.Controls;
    using OxyPlot;
    using OxyPlot.Axes;
    using OxyPlot.Series;
    public class TrendItem : INotifyPropertyChanged
    {
        private bool Show_;
        private uint _mask;
        private ObservableCollection<string> _maskItems;
        ObservableCollection<string> _selectedItems = null;
        private OxyColor oxyCol_;
        private AxisItem Axis_;
        public string Name
        {
            get => Name_;

            set
            {
                if (Name_ != value)
                {
                    Name_ = value;
                    NotifyPropertyChanged("Name");
                }
            }
        }

        public string DeviceName { get; set; } = "";
        public short Id { get; set; } = -1;
        public bool Show
        {
            get => Show_;

            set
            {
                if (Show_ != value)
                {
                    Show_ = value;
                    UpdateSeries();
                    NotifyPropertyChanged("Show");
                }
            }
        }
        public ALVOTOR.Params.DeviceDef dev = null;
        public bool lastShow = true;
        /// <summary>
        /// When true, the next AddValueCache opens a new segment with its own series, so the drawn
        /// line breaks between segments. It starts true, and ClearCache sets it back to true.
        /// </summary>
        public bool LastNG { get; set; } = true;
        private string Name_ = "";

        private bool _isMaskable = false;
        public bool IsMaskable
        {
            get => _isMaskable;

            set
            {
                if (_isMaskable != value)
                {
                    _isMaskable = value;
                    NotifyPropertyChanged("IsMaskable");
                }
            }
        }

        public uint Mask
        {
            get => _mask;

            set
            {
                if (_mask != value)
                {
                    _mask = value;
                    NotifyPropertyChanged("Mask");
                }
            }
        }

        public ObservableCollection<string> MaskItems
        {
            get => _maskItems;
            set => _maskItems = value;
        }

        public ObservableCollection<string> SelectedItems
        {
            get
            {
                // The collection is created on first read with a handler attached, so adding or
                // removing items re-runs NotifyPropertyChanged("SelectedItems"), which recomputes
                // Mask and redraws.
                if (_selectedItems == null)
                {
                    _selectedItems = new ObservableCollection<string>();
                    _selectedItems.CollectionChanged += delegate
                    {
                        NotifyPropertyChanged("SelectedItems");
                    };
                }

                return _selectedItems;
            }
            set
            {
                // A new collection gets the same handler, and the new selection recomputes Mask.
                _selectedItems = value;
                if (value != null)
                    value.CollectionChanged += delegate { NotifyPropertyChanged("SelectedItems"); };
                NotifyPropertyChanged("SelectedItems");
            }
        }

        /// <summary>
        /// Each selected string adds 2 raised to its position in MaskItems, and strings absent from
        /// MaskItems add nothing. With MaskItems A, B, C and selection A, C the result is 1 + 4 =
        /// 5. The sum is kept as a double and cast to uint at the end.
        /// </summary>
        public uint GetMask()
        {
            double res = 0;
            foreach (string selected in SelectedItems)
            {
                double i_all = 0;
                foreach (string all in MaskItems)
                {
                    if (all == selected)
                    {
                        res += Math.Pow(2, i_all);
                        break;
                    }

                    i_all += 1;
                }
            }

            return (uint)res;
        }

        private List<TrendListCache> unmaskedListData = new List<TrendListCache>();

        /// <summary>
        /// Raw values live in one segment only, created on the first call. These are the source
        /// that RedrawMaskedData replays whenever the mask changes.
        /// </summary>
        public void AddValueUnmasked(double time, double value)
        {
            TrendListCache current;
            if (unmaskedListData.Count == 0)
            {
                TrendListCache newSubList = new TrendListCache();
                unmaskedListData.Add(newSubList);
            }

            current = unmaskedListData.Last();
            current.data.Add(new TrendDataCache { time = time, value = value });
        }

        /// <summary>
        /// Rebuilds the displayed cache from the raw values: old series leave the model, then every
        /// raw point goes back through AddValueCache. Because the cache is empty, the first
        /// replayed point opens a segment and LastNG then turns false, so the replay yields one
        /// segment.
        /// </summary>
        public void RedrawMaskedData()
        {
            //удалим серии с экрана
            ClearSeries();
            foreach (TrendListCache current in cacheListData)
            {
                oxyModel.Series.Remove(current.serie);
            }

            cacheListData.Clear();
            foreach (TrendListCache current in unmaskedListData)
            {
                foreach (TrendDataCache point in current.data)
                {
                    // A nonzero Mask keeps only the selected bits of the value truncated to uint,
                    // so value 13 with Mask 5 shows 5. Mask 0 shows the raw value unchanged.
                    if (Mask != 0)
                        AddValueCache(point.time, (uint)point.value & Mask);
                    else
                        AddValueCache(point.time, point.value);
                }
            }
        }

        private ControlTemplate Image_;

        public ControlTemplate Image
        {
            get => Image_;

            set
            {
                if (Image_ != value)
                {
                    Image_ = value;
                    NotifyPropertyChanged("Image");
                }
            }
        }

        private string ParamValue_ = "";

        public string ParamValue
        {
            get => ParamValue_;

            set
            {
                if (ParamValue_ != value)
                {
                    ParamValue_ = value;
                    NotifyPropertyChanged("ParamValue");
                }
            }
        }

        public OxyColor oxyCol
        {
            get => oxyCol_;

            set
            {
                if (oxyCol_ != value)
                {
                    oxyCol_ = value;
                    UpdateSeries();
                    NotifyPropertyChanged("oxyCol");
                }
            }
        }

        public AxisItem Axis
        {
            get => Axis_;

            set
            {
                if (Axis_ != value)
                {
                    Axis_ = value;
                    UpdateSeries();
                    NotifyPropertyChanged("Axis");
                }
            }
        }

        public PlotModel oxyModel
        {
            get; set;
        }

        /// <summary>
        /// Очистить серии на экране
        /// </summary>
        public void ClearSeries()
        {
            // Empties the drawn points but keeps the cached data and leaves the series in the
            // model, so UpdateSeriesData can refill them.
            foreach (TrendListCache current in cacheListData)
            {
                current.serie.Points.Clear();
            }
        }

        /// <summary>
        /// Applies color, axis binding and visibility to every segment's series. A trend without an
        /// axis is bound to the key "Ycommon" and is hidden whatever Show says. The plot is
        /// invalidated without updating data, and oxyModel must be non-null whenever Show, oxyCol
        /// or Axis changes.
        /// </summary>
        private void UpdateSeries()
        {
            foreach (TrendListCache current in cacheListData)
            {
                current.serie.Color = oxyCol;
                current.serie.YAxisKey = Axis == null ? "Ycommon" : Axis.Axis.Key;
                current.serie.IsVisible = Axis != null && Show;
            }

            oxyModel.InvalidatePlot(false);
        }

        struct TrendDataCache
        {
            public double time;
            public double value;
        }

        /// <summary>
        /// One continuous segment: its points in arrival order and the LineSeries that draws them.
        /// </summary>
        class TrendListCache
        {
            public List<TrendDataCache> data;
            public LineSeries serie;

            /// <summary>
            /// Это конструктор TrendListCache
            /// </summary>
            public TrendListCache()
            {
                data = new List<TrendDataCache>();
                serie = new LineSeries();
            }
        }

        private List<TrendListCache> cacheListData = new List<TrendListCache>();
        /// <summary>
        /// Set by AddValueCache and cleared by UpdateSeriesData, so a refill can be skipped when no
        /// points have arrived.
        /// </summary>
        private bool changedData = false;

        /// <summary>
        /// добавить точку на график
        /// </summary>
        public void AddValueCache(double time, double value)
        {
            TrendListCache current;
            // A new segment's series is added to the model and styled at once, so it matches the
            // current color, axis and visibility.
            if (LastNG || cacheListData.Count == 0)
            {
                TrendListCache newSubList = new TrendListCache();
                cacheListData.Add(newSubList);

                oxyModel.Series.Add(newSubList.serie);
                UpdateSeries();
            }
            current = cacheListData.Last();
            current.data.Add(new TrendDataCache { time = time, value = value });
            changedData = true;
            LastNG = false;
        }

        /// <summary>
        /// очистить кэш
        /// </summary>
        public void ClearCache()
        {
            // Removes every segment's series from the model and drops both displayed and raw data.
            // LastNG is set so that the next point starts a fresh segment.
            foreach (TrendListCache current in cacheListData)
            {
                oxyModel.Series.Remove(current.serie);
            }

            cacheListData.Clear();
            unmaskedListData.Clear();
            LastNG = true;
        }

        /// <summary>
        /// Takes the first and last time of each non-empty segment, which assumes each segment was
        /// filled in time order. Returns false, with both outputs at 0, when there are no points.
        /// </summary>
        public bool GetMinMaxTimeCache(out double min, out double max)
        {
            bool first = false;
            min = 0.0;
            max = 0.0;
            foreach (TrendListCache list in cacheListData)
            {
                if (list.data.Count != 0)
                {
                    if (!first)
                    {
                        min = list.data.First().time;
                        max = list.data.Last().time;
                        first = true;
                    }
                    else
                    {
                        if (list.data.First().time < min)
                        {
                            min = list.data.First().time;
                        }
                        if (list.data.Last().time > max)
                        {
                            max = list.data.Last().time;
                        }
                    }
                }
            }
            return first;
        }

        /// <summary>
        /// Обновить данные графика
        /// </summary>
        /// <param name="always">всегда</param>
        /// <returns>true=был произведён апдэйт, false= необновлялось</returns>
        public bool UpdateSeriesData(bool always)
        {
            // Runs only when points were added since the last run or the caller forces it. The
            // return value says whether the series were refilled.
            if (changedData || always)
            {
                changedData = false;

                ClearSeries();

                // The model's first axis is taken as the time axis, and its visible range drives
                // the reduction below.
                DateTimeAxis axis = oxyModel.Axes[0] as DateTimeAxis;
                //точки идут по времени, поэтому смотрим по списку начиная с первого и пока последонее не выйдет за границы показываемого интервала

                //за шаг взять период отрисовки, выбрать список точек с начала для этого времени и из них взять минимум и максимум
                //они и станут точками

                double period = (axis.ActualMaximum - axis.ActualMinimum) / 2048;
                // The visible span is cut into 2048 buckets of width period. A visible span of
                // 2048 units gives buckets 1 unit wide, and each bucket contributes at most two
                // points.
                foreach (TrendListCache current in cacheListData)
                {
                    // Segments with no points, or lying wholly before or after the visible range,
                    // keep their emptied series.
                    if (current.data.Count == 0
                        ||
                        current.data.First().time > axis.ActualMaximum
                        ||
                        current.data.Last().time < axis.ActualMinimum
                    )
                    { continue; }

                    LineSeries line = current.serie;
                    int firstInPeriodIndex = -1;
                    int lastInPeriodIndex = -1;
                    double beginPeriod = axis.ActualMinimum;
                    double endPeriod = beginPeriod + period;
                    DataPoint minPointInPeriod = new DataPoint();
                    DataPoint maxPointInPeriod = new DataPoint();
                    bool isPointInPeriod = false;

                    int i = 0;
                    while (true)
                    {
                        // A bucket closes when the points run out or the current point lies past
                        // it. Its lowest and highest values are then emitted in time order, once
                        // if they are the same point. A bucket [0,1) holding (0.2,5), (0.5,1),
                        // (0.9,3) emits (0.2,5) then (0.5,1).
                        if (i >= current.data.Count || current.data[i].time >= endPeriod)
                        {
                            if (isPointInPeriod)
                            {
                                //что-то нашли - добавим в график
                                if (minPointInPeriod.X == maxPointInPeriod.X)
                                    line.Points.Add(minPointInPeriod);
                                else if (minPointInPeriod.X < maxPointInPeriod.X)
                                {
                                    line.Points.Add(minPointInPeriod);
                                    line.Points.Add(maxPointInPeriod);
                                }
                                else
                                {
                                    line.Points.Add(maxPointInPeriod);
                                    line.Points.Add(minPointInPeriod);
                                }
                            }
                            isPointInPeriod = false;

                            if (i >= current.data.Count) { break; }
                            // Empty buckets are skipped until the current point falls inside one,
                            // stopping at the right edge of the view.
                            while (current.data[i].time >= endPeriod && beginPeriod < axis.ActualMaximum)
                            {
                                beginPeriod = endPeriod;
                                endPeriod += period;
                            }

                            if (beginPeriod >= axis.ActualMaximum) { break; }
                        }

                        // Points before the visible range fail this test and are passed over.
                        // Within a bucket, strict comparisons keep the earlier point when values
                        // tie.
                        if (current.data[i].time >= beginPeriod && current.data[i].time < endPeriod)
                        {
                            if (firstInPeriodIndex < 0)
                                firstInPeriodIndex = i;
                            lastInPeriodIndex = i;

                            if (!isPointInPeriod)
                            {
                                minPointInPeriod = new DataPoint(current.data[i].time, current.data[i].value);
                                maxPointInPeriod = new DataPoint(current.data[i].time, current.data[i].value);
                                isPointInPeriod = true;
                            }
                            else
                            {
                                if (current.data[i].value < minPointInPeriod.Y)
                                    minPointInPeriod = new DataPoint(current.data[i].time, current.data[i].value);
                                if (current.data[i].value > maxPointInPeriod.Y)
                                    maxPointInPeriod = new DataPoint(current.data[i].time, current.data[i].value);
                            }
                        }

                        i++;
                    }
                    // The point just before and the point just after the visible ones are added
                    // when they exist, so the line runs on to the plot edges.
                    if (--firstInPeriodIndex >= 0)
                        line.Points.Insert(0, new DataPoint(current.data[firstInPeriodIndex].time, current.data[firstInPeriodIndex].value));
                    if (++lastInPeriodIndex > 0 && lastInPeriodIndex < current.data.Count)
                        line.Points.Add(new DataPoint(current.data[lastInPeriodIndex].time, current.data[lastInPeriodIndex].value));
                }
                return true;
            }
            return false;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string propName)
        {
            // A selection change recomputes Mask and replays the raw data before listeners see
            // SelectedItems. Mask raises its own notification only if its value changes.
            if (propName == "SelectedItems")
            {
                Mask = GetMask();
                RedrawMaskedData();
            }

            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }
    }
}
