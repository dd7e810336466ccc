/*
 * Keeps running sums of a point's coordinates, intensity, GPS time, user data and RGB channels, so
 * that an average point can be built without storing the points themselves. The constructor seeds
 * the sums and count from one point and fixes the RGB channel count from it. AddPoint adds later
 * points to the sums. GetAverage divides each sum by the count and builds a new point stamped with
 * the given source ID.
 */
using System;
using System.Linq;

namespace GarviTor.Spatial.PointClouds
{
    /// <summary>
    /// Point cloud point average builder.
    /// </summary>
    public class AverageCloudPointBuilder
    {
        #region Privates

        /// <summary>
        /// Backing store for the size of the RGB array
        /// (normally 3)
        /// </summary>
        private readonly int m_SizeOfRgbArray;

        /// <summary>
        /// Backing store for the number of points average over for this point.
        /// </summary>
        private int m_Count;

        private double m_XSum;

        private double m_YSum;

        private double m_ZSum;

        /// <summary>
        /// Integer attributes are summed as ulong, so many ushort or byte values can be added
        /// before the total wraps.
        /// </summary>
        private ulong m_IntensitySum;

        private double m_TimeSum;

        private ulong m_UserDataSum;

        private ulong[] m_RGBSum;

        #endregion

        #region Constructor

        /// <summary>
        /// Creates a new instance of AverageCloudPointBuilder.
        /// </summary>
        /// <param name="firstPoint">The first point in the average.</param>
        public AverageCloudPointBuilder(PointCloudPoint firstPoint)
        {
            this.m_Count = 1;
            this.m_XSum = firstPoint.X;
            this.m_YSum = firstPoint.Y;
            this.m_ZSum = firstPoint.Z;
            this.m_IntensitySum = firstPoint.Intensity;
            this.m_TimeSum = firstPoint.GpsTime;
            this.m_UserDataSum = firstPoint.UserData;
            // The channel count comes from the first point. AddPoint reads this many RGB entries
            // from every later point, so those points need at least as many channels.
            this.m_SizeOfRgbArray = firstPoint.RGB.Length;
            this.m_RGBSum = new ulong[this.m_SizeOfRgbArray];
            for (int i = 0; i < this.m_SizeOfRgbArray; i++)
            {
                this.m_RGBSum[i] = firstPoint.RGB[i];
            }
        }
        #endregion

        #region Instance Methods

        public void AddPoint(PointCloudPoint newPoint)
        {
            this.m_Count++;
            this.m_XSum += newPoint.X;
            this.m_YSum += newPoint.Y;
            this.m_ZSum += newPoint.Z;
            this.m_IntensitySum += newPoint.Intensity;
            this.m_TimeSum += newPoint.GpsTime;
            this.m_UserDataSum += newPoint.UserData;

            for (int i = 0; i < this.m_SizeOfRgbArray; i++)
            {
                this.m_RGBSum[i] += newPoint.RGB[i];
            }
        }

        public PointCloudPoint GetAverage(ushort sourceID)
        {
            // With a single point the sums are the original values, so they are cast back directly
            // with no division or rounding.
            if (this.m_Count == 1)
            {
                return new PointCloudPoint(
					this.m_XSum,
					this.m_YSum,
					this.m_ZSum,
					(ushort)this.m_IntensitySum,
					sourceID,
					(byte)this.m_UserDataSum,
					this.m_TimeSum,
					this.m_RGBSum.Select(x => (ushort)x).ToArray());
            }

            // One reciprocal is computed and multiplied into every sum. For example, a count of 4
            // and an intensity sum of 10 give 10 * 0.25 = 2.5, which Math.Round's default to-even
            // rule turns into 2.
            var reciprocal = 1.0 / this.m_Count;
            var x = this.m_XSum * reciprocal;
            var y = this.m_YSum * reciprocal;
            var z = this.m_ZSum * reciprocal;
            var intensity = (ushort)Math.Round(this.m_IntensitySum * reciprocal);
            var time = (this.m_TimeSum * reciprocal);
            byte userdata = (byte)Math.Round(this.m_UserDataSum * reciprocal);
            ushort[] rgb = new ushort[this.m_SizeOfRgbArray];
            for (int i = 0; i < this.m_SizeOfRgbArray; i++)
            {
                rgb[i] = (ushort)Math.Round(this.m_RGBSum[i] * reciprocal);
            }
            return new PointCloudPoint(x, y, z, intensity, sourceID, userdata, time, rgb);
        }
        #endregion

    }
}
