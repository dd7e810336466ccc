using System.Collections.Generic;
using System.Linq;
using GarviTor.WPF.MVVMComponents;
using LiveCharts;
using LiveCharts.Defaults;
using LiveCharts.Wpf;

namespace GarviTor.WPF.LiveCharts.ViewModels
{
	/// <summary>
	/// A chart of several titled series, as scatter points or as lines.
	/// </summary>
	public class GraphsViewModel : ViewModel
	{
		public SeriesCollection ChartSeries { get; private set; }
		public string ChartTitle { get; private set; }
		public string XAxisTitle { get; private set; }
		public string YAxisTitle { get; private set; }
		public string InfoText { get; private set; }

		/// <summary>
		/// One scatter series for each pair of x and y data, titled in the same order.
		/// </summary>
		public void PlotXYScatter(List<IEnumerable<double>> xPlotData, List<IEnumerable<double>> yPlotData, string chartTitle, List<string> seriesTitles,
			string xAxisTitle = "", string yAxisTitle = "", string infoText = "")
		{
			var series = new SeriesCollection();
			series.AddRange(xPlotData.Zip(yPlotData, seriesTitles).Select(s => new ScatterSeries
			{
				Title = s.Third,
				Values = new ChartValues<ObservablePoint>(s.First.Zip(s.Second, (x, y) => new ObservablePoint(x, y))),
				MinPointShapeDiameter = 3,
				MaxPointShapeDiameter = 3
			}));
			Show(series, chartTitle, xAxisTitle, yAxisTitle, infoText);
		}

		/// <summary>
		/// One line for each set of y data, plotted against its sample number.
		/// </summary>
		public void PlotYLines(List<IEnumerable<double>> yPlotData, string chartTitle, List<string> seriesTitles)
		{
			var series = new SeriesCollection();
			series.AddRange(yPlotData.Zip(seriesTitles, (y, title) => new LineSeries { Title = title, Values = new ChartValues<double>(y) }));
			Show(series, chartTitle, "", "", "");
		}

		private void Show(SeriesCollection series, string chartTitle, string xAxisTitle, string yAxisTitle, string infoText)
		{
			ChartSeries = series;
			ChartTitle = chartTitle;
			XAxisTitle = xAxisTitle;
			YAxisTitle = yAxisTitle;
			InfoText = infoText;
			NotifyPropertyChanged(null);
		}
	}
}
