/*
 * Contract for one GPS trajectory file format: IsValidFormat checks a file, ReadGpsData fills
 * points or an error message while reporting progress text, and AccuracyColourCoding supplies plot
 * colours.
 */
using GarviTor.WPF.LiveCharts.ViewModels;
using System.Collections.Generic;
using GarviTor.ZEB.GPSIntegration.DataStructures;

namespace GarviTor.ZEB.GPSIntegration.GPSTrajectoryHandlers
{
    public interface IGpsTrajectoryFileHandler
    {
        bool ReadGpsData(string filePath, GpsProcessingOptions processingOptions, System.Action<string> onProgressUpdate, out IEnumerable<GpsTrajectoryPoint> gpsTrajectoryPoints, out string errorMessage);
        bool IsValidFormat(string filePath, out string errorMessage);
        List<PlotColourInformation> AccuracyColourCoding { get; }
    }
}
