/*
 * Builds one LiveCharts scatter series from parallel x, y and colour-value sequences, colouring
 * each point by the first scheme entry whose threshold is at or above its colour value.
 * PlotColouredXYScatter must run first: it stores the scheme and thresholds, builds the series and
 * legend, and then PlotTheData wraps the series in a fresh SeriesCollection. Toggling ApplyFilter,
 * or changing GpsErrorThreshold while filtering is on, rebuilds that collection and raises a
 * change for ChartSeries, and the Fill mapper whitens points at or above the threshold.
 */
using GarviTor.WPF;
using GarviTor.WPF.MVVMComponents;
using LiveCharts;
using LiveCharts.Configurations;
using LiveCharts.Defaults;
using LiveCharts.Wpf;
using LiveCharts.Wpf.Charts.Base;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace GarviTor.WPF.LiveCharts.ViewModels
{
	/// <summary>
	/// One colour band: Threshold is the inclusive upper bound of the colour values drawn in
	/// PlotColour.
	/// </summary>
	public class PlotColourInformation
	{
		public double Threshold { get; set; }
		public string LegendString { get; set; }
		public SolidColorBrush PlotColour { get; set; }

		public PlotColourInformation(double threshold, string legendString, SolidColorBrush plotColour)
		{
			Threshold	= threshold;
			LegendString = legendString;
			PlotColour	= plotColour;
		}
	}

	public class ColourCodedXYViewModel : ViewModel
	{
		#region Members
		private bool						m_ApplyFilter;
		private double						m_GpsErrorThreshold;
		private IEnumerable<PlotColourInformation> m_ColourScheme;
		private ScatterSeries				m_PlotSeries;
		#endregion

		#region Properties

		public SeriesCollection				ChartSeries { get; private set; }
		public string						ChartTitle { get; private set; }
		public string						XAxisTitle { get; private set; }
		public string						YAxisTitle { get; private set; }
		public SolidColorBrush XAxisLabelColour
		{
			get => Brushes.Black;
		}

		public List<LegendData> LegendAndInfoData { get; private set; }

		public double GpsErrorThresholdMax { get; private set; }
		public double GpsErrorThreshold
		{
			get => m_GpsErrorThreshold;
			set 
			{ 
				// Unchanged values are ignored, and a redraw happens only while filtering, because
				// point colours depend on the threshold only then.
				if (m_GpsErrorThreshold != value)
				{
					m_GpsErrorThreshold = value;
					if(ApplyFilter)
					{
						PlotTheData();
						NotifyPropertyChanged(nameof(ChartSeries));
					}
				}
			}
		}
		public bool ApplyFilter
		{
			get => m_ApplyFilter;
			set
			{
				// Unlike GpsErrorThreshold, this always rebuilds and notifies, even when the value
				// is unchanged.
				m_ApplyFilter = value;
				PlotTheData();
				NotifyPropertyChanged(nameof(ChartSeries));
			}
		}
		#endregion
		public ColourCodedXYViewModel()
		{
		}

		public void PlotColouredXYScatter(
			  IEnumerable<double> xPlotData
			, IEnumerable<double> yPlotData
			, IEnumerable<double> colourData
			, IEnumerable<PlotColourInformation> colourScheme
			, double initialThreshold
			, double thresholdMax
			, string chartTitle
			, string xAxisTitle	= ""
			, string yAxisTitle	= ""
			, List<string> infoText = null)
		{
			GpsErrorThresholdMax	= thresholdMax;
			// Sets the field rather than the property, so the setter's redraw is not triggered.
			m_GpsErrorThreshold		= initialThreshold;
			m_ColourScheme			= colourScheme;

			// Any null, empty or length-mismatched input leaves the chart untouched, though the
			// threshold values above are already updated.
			if(xPlotData == null || xPlotData.Count() < 1 || yPlotData == null || yPlotData.Count() < 1 || colourData == null || colourData.Count() < 1 || colourScheme == null || colourScheme.Count() < 1 ||
				xPlotData.Count() != yPlotData.Count() || xPlotData.Count() != colourData.Count()) return;

			ChartTitle = chartTitle;

			// Colors is static on Chart, so this palette is shared by every LiveCharts chart.
			global::LiveCharts.Wpf.Charts.Base.Chart.Colors = colourScheme.Select(x => x.PlotColour.Color).ToList();
			var config = Mappers.Weighted<ScatterPoint>()
				.X(x => x.X)
				.Y(x => x.Y)
				.Fill(x => GetPointColour(x.Weight));
			// Zip pairs by position, and the colour value becomes the point's Weight, which the
			// Fill mapper reads. For example, x=1, y=2, c=0.5 gives ScatterPoint(1, 2, 0.5).
			ChartValues<ScatterPoint> data = new	(colourData.Zip(
								  xPlotData.Zip(yPlotData, (x, y) => new { x, y })
								, (c, xy) => new ScatterPoint(xy.x, xy.y, c)));

			m_PlotSeries = new ScatterSeries(config)
			{
				Values					= data,
				MinPointShapeDiameter	= 3,
				MaxPointShapeDiameter	= 3
			};

			PlotTheData();

			XAxisTitle = xAxisTitle;
			YAxisTitle = yAxisTitle;
			LegendAndInfoData = colourScheme.Select(x => new LegendData(x.PlotColour, x.LegendString)).ToList();
			if(infoText != null)
			{
				// The blank white entry separates the colour legend from the info lines.
				LegendAndInfoData.Add(new LegendData());
				LegendAndInfoData.AddRange(infoText.Select(x => new LegendData(x)));
			}
		}
		private SolidColorBrush GetPointColour(double colourDataValue)
		{
			// Scheme order matters. With thresholds 1, 5 and 10, a value of 3 takes the second
			// colour. A value above every threshold makes First throw.
			SolidColorBrush pointColour = m_ColourScheme.First(y => colourDataValue <= y.Threshold).PlotColour;

			// The comparison uses >=, so a value equal to the threshold is also whitened.
			if(ApplyFilter && colourDataValue >= GpsErrorThreshold)
			{
				pointColour = Brushes.White;
			}

			return pointColour;
		}
		private void PlotTheData()
		{
			// A new collection instance each time gives ChartSeries a new reference for bindings
			// to pick up.
			SeriesCollection newSeriesCollection = new SeriesCollection();
			newSeriesCollection.Add(m_PlotSeries);

			ChartSeries = newSeriesCollection;
		}
		public class LegendData
		{
			public SolidColorBrush	Colour		{ get; set; }
			public string			Info		{ get; set; }

			public LegendData(SolidColorBrush colour, string info)
			{
				Colour	= colour;
				Info	= info;
			}
			public LegendData(string info) : this(Brushes.White, info)
			{
			}
			public LegendData() : this("")
			{
			}
		}
	}
}
