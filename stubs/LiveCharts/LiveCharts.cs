// STAND-IN for the LiveCharts WPF chart library (LiveCharts, LiveCharts.Wpf), which no registry
// reachable here serves. It holds only the types that GarviTor's view models and views use: the
// series, values and mappers keep the data they are given, and the chart and axis controls bind
// like the real ones, but THIS STAND-IN DRAWS NO CHART.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LiveCharts
{
    /// <summary>The values of one series.</summary>
    public interface IChartValues : System.Collections.IList { }

    public class ChartValues<T> : List<T>, IChartValues
    {
        public ChartValues() { }
        public ChartValues(IEnumerable<T> values) : base(values) { }
    }

    /// <summary>The series a chart shows.</summary>
    public class SeriesCollection : List<Wpf.Series> { }
}

namespace LiveCharts.Defaults
{
    public class ObservablePoint
    {
        public ObservablePoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }

    /// <summary>A point with a weight, which mappers may turn into a size or colour.</summary>
    public class ScatterPoint : ObservablePoint
    {
        public ScatterPoint(double x, double y, double weight) : base(x, y)
        {
            Weight = weight;
        }

        public double Weight { get; set; }
    }
}

namespace LiveCharts.Configurations
{
    /// <summary>How a series reads the position and fill of its points.</summary>
    public class WeightedMapper<T>
    {
        public Func<T, double> XMapper { get; private set; }
        public Func<T, double> YMapper { get; private set; }
        public Func<T, object> FillMapper { get; private set; }

        public WeightedMapper<T> X(Func<T, double> mapper) { XMapper = mapper; return this; }
        public WeightedMapper<T> Y(Func<T, double> mapper) { YMapper = mapper; return this; }
        public WeightedMapper<T> Fill(Func<T, object> mapper) { FillMapper = mapper; return this; }
    }

    public static class Mappers
    {
        public static WeightedMapper<T> Weighted<T>() => new WeightedMapper<T>();
    }
}

namespace LiveCharts.Wpf
{
    public abstract class Series
    {
        public string Title { get; set; }
        public IChartValues Values { get; set; }
    }

    public class LineSeries : Series { }

    public class ScatterSeries : Series
    {
        public ScatterSeries() { }
        public ScatterSeries(object configuration) => Configuration = configuration;

        public object Configuration { get; }
        public double MinPointShapeDiameter { get; set; }
        public double MaxPointShapeDiameter { get; set; }
    }

    public class Axis : FrameworkElement
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title), typeof(string), typeof(Axis));
        public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register(nameof(Foreground), typeof(Brush), typeof(Axis));

        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
    }

    public class AxesCollection : List<Axis> { }

    public class CartesianChart : Charts.Base.Chart
    {
        public AxesCollection AxisX { get; set; } = new AxesCollection();
        public AxesCollection AxisY { get; set; } = new AxesCollection();
    }
}

namespace LiveCharts.Wpf.Charts.Base
{
    public abstract class Chart : Control
    {
        public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(nameof(Series), typeof(SeriesCollection), typeof(Chart));

        /// <summary>The default colours of the series, shared by every chart.</summary>
        public static List<Color> Colors { get; set; } = new List<Color>();

        public SeriesCollection Series { get => (SeriesCollection)GetValue(SeriesProperty); set => SetValue(SeriesProperty, value); }
    }
}
