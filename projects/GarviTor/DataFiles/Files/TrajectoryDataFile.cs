/*
 * Builds a cubic Hermite spline of position over time from a trajectory file. RevoTrajectoryPoint
 * reads the points, and each timestamp is paired with a GeoXYZDataPoint made from that point's X,
 * Y and Z.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarviTor.Revo.DataProcessing;
using GarviTor.Spatial;
using GarviTor.Spatial.Interpolants;

namespace GarviTor.DataFiles.Files
{
    /// <summary>
    /// A trajectory file (ZEB text or gs-traj), read for its times and positions.
    /// </summary>
    public class TrajectoryDataFile
    {
        /// <summary>
        /// Only the path is kept; the file is read again on every call.
        /// </summary>
        private readonly string m_FilePath;

        public TrajectoryDataFile(string filePath)
        {
            m_FilePath = filePath;
        }

        /// <summary>
        /// A spline of the trajectory's position against its time.
        /// </summary>
        public bool CreateTrajectorySpline(out CubicHermiteSpline<GeoXYZDataPoint> trajectorySpline, out string errorMessage)
        {
            trajectorySpline = null;
            // On a read failure the reader's error message is passed on and the spline stays null.
            if (!RevoTrajectoryPoint.CreateFromFile(m_FilePath, out var points, out errorMessage))
                return false;
            try
            {
                trajectorySpline = new CubicHermiteSpline<GeoXYZDataPoint>(points.Select(p => p.TimeStamp).ToList(),
                                                                           points.Select(p => new GeoXYZDataPoint(p.X, p.Y, p.Z)).ToList());
                return true;
            }
            catch (ArgumentException ex)
            {
                // An ArgumentException from the spline constructor becomes a false result that
                // carries its message, instead of propagating.
                errorMessage = $"Trajectory spline error ({ex.Message})";
                return false;
            }
        }
    }
}
