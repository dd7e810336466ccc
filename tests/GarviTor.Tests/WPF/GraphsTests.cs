/*
 * Checks that the graph view model pairs each series' X and Y values into titled scatter points
 * and keeps the info text. It also checks that a later line plot replaces the series and the
 * title.
 */
using System.Collections.Generic;
using System.Linq;
using GarviTor.WPF.LiveCharts.ViewModels;
using LiveCharts.Defaults;
using LiveCharts.Wpf;
using Xunit;

namespace GarviTor.Tests.WPF
{
    public class GraphsTests
    {
        [Fact]
        public void RegistrationPlotPairsEachTrajectorysXAndY()
        {
            var graph = new GraphsViewModel();
            // The lists pair by position, so the second series' single point (3, 30) must not
            // shift into the first series.
            graph.PlotXYScatter(new List<IEnumerable<double>> { new[] { 1.0, 2.0 }, new[] { 3.0 } },
                                new List<IEnumerable<double>> { new[] { 10.0, 20.0 }, new[] { 30.0 } },
                                "Trajectory Registration", new List<string> { " GPS", " ZEB" }, "", "", "RMS Error:\r\n0.010");

            Assert.Equal(new[] { " GPS", " ZEB" }, graph.ChartSeries.Select(s => s.Title));
            var gps = graph.ChartSeries[0].Values.Cast<ObservablePoint>().Select(p => (p.X, p.Y));
            Assert.Equal(new[] { (1.0, 10.0), (2.0, 20.0) }, gps);
            Assert.Equal("RMS Error:\r\n0.010", graph.InfoText);

            graph.PlotYLines(new List<IEnumerable<double>> { new[] { 5.0, 6.0 } }, "Time Alignment", new List<string> { "GPS" });
            // Exactly one series is left, so the earlier scatter series were cleared.
            Assert.IsType<LineSeries>(Assert.Single(graph.ChartSeries));
            Assert.Equal("Time Alignment", graph.ChartTitle);
        }
    }
}
