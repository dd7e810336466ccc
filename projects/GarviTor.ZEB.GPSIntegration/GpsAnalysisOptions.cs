/*
 * Holds the switches for one GPS integration run: which alignment stages to run, which
 * intermediate results to write or plot, and whether gyro data is used. CreateDefaultProcessing
 * turns on the time, coarse and fine alignment stages and the registered point cloud output, and
 * leaves every other flag off.
 */
using System.ComponentModel;

namespace GarviTor.ZEB.GPSIntegration;

public class GpsAnalysisOptions
{
  /// <summary>
  /// CreateDefaultProcessing does not set this, so it keeps the enum default, WithoutGyro, the
  /// first member.
  /// </summary>
  public IntegrationType GPSIntegrationMethod { get; set; }

  public bool DoTimeAlignment { get; set; }
  public bool DoCoarseAlignment { get; set; }
  public bool DoFineAlignment { get; set; }

  public bool WriteGPSVelocityOrGyroHeading { get; set; }
  public bool WriteZEBVelocityOrDeltaHeading { get; set; }

  public bool WriteShiftedGPSXY { get; set; }
  public bool WriteTimeAlignedZEBXY { get; set; }
  public bool WriteCoarseZEBXY { get; set; }
  public bool WriteFineZEBXY { get; set; }

  public bool WriteRegisteredPointCloud { get; set; }
  public bool WriteProcessingParameters { get; set; }
  public bool WriteTimeAlignment { get; set; }
  public bool WriteCoarseAlignment { get; set; }
  public bool WriteFullAlignment { get; set; }

  public bool PlotTimeAlignment { get; set; }
  public bool PlotCoarseAlignment { get; set; }
  public bool PlotFullAlignment { get; set; }

  public bool DisplayParameters { get; set; }

  /// <summary>
  /// True if any of the ten listed write flags is set. WriteRegisteredPointCloud is not among them,
  /// so the default options give false.
  /// </summary>
  public bool AnyAnalysisFilesToWrite
  {
    get
    {
      return WriteGPSVelocityOrGyroHeading ||
             WriteZEBVelocityOrDeltaHeading ||
             WriteShiftedGPSXY ||
             WriteTimeAlignedZEBXY ||
             WriteCoarseZEBXY ||
             WriteFineZEBXY ||
             WriteProcessingParameters ||
             WriteTimeAlignment ||
             WriteCoarseAlignment ||
             WriteFullAlignment;
    }
  }

    public enum IntegrationType
  {
    /// <summary>
    /// The Description text gives a readable label for each member.
    /// </summary>
    [Description("Without Gyro")]
    WithoutGyro,
    [Description("With Gyro")]
    WithGyro
  }

  public static GpsAnalysisOptions CreateDefaultProcessing()
  {
    return new GpsAnalysisOptions
    {
      DoTimeAlignment = true,
      DoCoarseAlignment = true,
      DoFineAlignment = true,
      WriteRegisteredPointCloud = true
    };
  }
}
