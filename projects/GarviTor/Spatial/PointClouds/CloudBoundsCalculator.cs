using GarviTor.Maths.Statistics;
using GarviTor.Utilities.Collections;
using MathNet.Numerics.LinearAlgebra;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarviTor.Spatial.PointClouds
{
    /// <summary>
    /// Calculates the bounds of a cloud of points.
    /// </summary>
    public class CloudBoundsCalculator
    {
        /// <summary>
        /// The default outliers percentage
        /// this is the x percent top and bottom of the sorted values that will be removed.
        /// </summary>
        private const double s_DefaultOutliersPercentage = 0.10;

        #region Private Vars

        /// <summary>
        /// Points as vectors, where index 0 is X, 1 is Y and 2 is Z.
        /// </summary>
        private IEnumerable<Vector<double>> m_CloudPoints;
        /// <summary>
        /// Per-axis sorted values, built on first use and then reused for every later call,
        /// whatever outlier percentage that call asks for.
        /// </summary>
        private List<double> m_SortedPointCloudXs;
        private List<double> m_SortedPointCloudYs;
        private List<double> m_SortedPointCloudZs;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="CloudBoundsCalculator"/> class.
        /// </summary>
        /// <param name="cloudPoints">The cloud points.</param>
        public CloudBoundsCalculator(List<Vector<double>> cloudPoints)
        {
            // The list is kept by reference. Changes to it after construction show up only on axes
            // that have not been sorted yet.
            m_CloudPoints = cloudPoints;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CloudBoundsCalculator"/> class.
        /// </summary>
        /// <param name="cloudPoints">The cloud points.</param>
        public CloudBoundsCalculator(List<PointCloudPoint> cloudPoints)
        {
            // The projection is deferred, so vectors are rebuilt from the source list each time an
            // axis is sorted for the first time.
            m_CloudPoints = cloudPoints.Select(x => MathNet.Numerics.LinearAlgebra.Vector<double>.Build.DenseOfArray(new[] { x.X, x.Y, x.Z }));
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// Returns the unit bounds for the percentage of points provided.
        /// </summary>
        /// <param name="cloudPoints">The points.</param>
        /// <param name="outliersPercentage">The percentage of points at each end that is considered outside the bounds.</param>
        /// <param name="bounds">The bounds.</param>
        /// <param name="errorMessage">The in the case of an issue.</param>
        /// <returns></returns>
        public static bool GetBounds(List<PointCloudPoint> cloudPoints, double outliersPercentage, out ThreeDRange bounds, out string errorMessage)
        {
            // A new calculator is built per call, so nothing cached here carries over between
            // calls.
            bounds = null;
            CloudBoundsCalculator boundsCalculator = new CloudBoundsCalculator(cloudPoints);

            double minX;
            double maxX;
            if (!boundsCalculator.GetXBounds(outliersPercentage, out minX, out maxX, out errorMessage))
            {
                return false;
            }

            double minY;
            double maxY;
            if (!boundsCalculator.GetYBounds(outliersPercentage, out minY, out maxY, out errorMessage))
            {
                return false;
            }

            double minZ;
            double maxZ;
            if (!boundsCalculator.GetZBounds(outliersPercentage, out minZ, out maxZ, out errorMessage))
            {
                return false;
            }

            // Bounds are produced only when all three axes succeed. The first failing axis
            // supplies the errorMessage.
            bounds = new ThreeDRange(minX, maxX, minY, maxY, minZ, maxZ);
            return true;
        }

        #endregion

        #region Instance Methods

        /// <summary>
        /// Returns the unit bounds for the percentage of points provided.
        /// </summary>
        /// <param name="outliersPercentage">The percentage of points at each end that is considered outside the bounds.</param>
        /// <param name="bounds">The bounds.</param>
        /// <param name="errorMessage">The in the case of an issue.</param>
        /// <returns></returns>
        public bool GetBounds(double outliersPercentage, out ThreeDRange bounds, out string errorMessage)
        {
            // Uses this instance's cached sorted axes, so repeated calls sort each axis only once.
            bounds = null;

            double minX;
            double maxX;
            if (!this.GetXBounds(outliersPercentage, out minX, out maxX, out errorMessage))
            {
                return false;
            }

            double minY;
            double maxY;
            if (!this.GetYBounds(outliersPercentage, out minY, out maxY, out errorMessage))
            {
                return false;
            }

            double minZ;
            double maxZ;
            if (!this.GetZBounds(outliersPercentage, out minZ, out maxZ, out errorMessage))
            {
                return false;
            }

            bounds = new ThreeDRange(minX, maxX, minY, maxY, minZ, maxZ);
            return true;
        }

        /// <summary>
        /// Returns the inlier bounds of the X Values using the default outliers percentage. 
        /// </summary>
        /// <param name="minimum">The minimum.</param>
        /// <param name="maximum">The maximum.</param>
        /// <param name="errorMessage">The in the case of an issue.</param>
        /// <returns></returns>
        public bool GetXBounds(out double minimum, out double maximum, out string errorMessage)
        {
            return this.GetXBounds(s_DefaultOutliersPercentage, out minimum, out maximum, out errorMessage);
        }

        /// <summary>
        /// Returns an inlier bound of the X Values based on the outliers percentage provided. 
        /// </summary>
        /// <param name="outliersPercentage">The percentage of points at each end that is considered outside the bounds.</param>
        /// <param name="minimum">The minimum.</param>
        /// <param name="maximum">The maximum.</param>
        /// <param name="errorMessage">The in the case of an issue.</param>
        /// <returns></returns>
        public bool GetXBounds(double outliersPercentage, out double minimum, out double maximum, out string errorMessage)
        {
            // Index 0 selects X. The X cache field is passed by ref so that the sort is stored on
            // the instance.
            return this.GetBounds(outliersPercentage, 0, ref m_SortedPointCloudXs, out minimum, out maximum, out errorMessage);
        }

        /// <summary>
        /// Returns the inlier bounds of the Y Values using the default outliers percentage. 
        /// </summary>
        /// <param name="minimum">The minimum height.</param>
        /// <param name="maximum">The maximum height.</param>
        /// <param name="errorMessage">The in the case of an issue.</param>
        /// <returns></returns>
        public bool GetYBounds(out double minimum, out double maximum, out string errorMessage)
        {
            return this.GetYBounds(s_DefaultOutliersPercentage, out minimum, out maximum, out errorMessage);
        }

        /// <summary>
        /// Returns an inlier bound of the Y Values based on the outliers percentage provided. 
        /// </summary>
        /// <param name="outliersPercentage">The percentage of points at each end that is considered outside the bounds.</param>
        /// <param name="minimum">The minimum.</param>
        /// <param name="maximum">The maximum.</param>
        /// <param name="errorMessage">The in the case of an issue.</param>
        /// <returns></returns>
        public bool GetYBounds(double outliersPercentage, out double minimum, out double maximum, out string errorMessage)
        {
            return this.GetBounds(outliersPercentage, 1, ref m_SortedPointCloudYs, out minimum, out maximum, out errorMessage);
        }

        /// <summary>
        /// Returns the inlier bounds of the Z Values using the default outliers percentage. 
        /// </summary>
        /// <param name="minimum">The minimum height.</param>
        /// <param name="maximum">The maximum height.</param>
        /// <param name="errorMessage">The in the case of an issue.</param>
        /// <returns></returns>
        public bool GetZBounds(out double minimum, out double maximum, out string errorMessage)
        {
            return this.GetZBounds(s_DefaultOutliersPercentage, out minimum, out maximum, out errorMessage);
        }

        /// <summary>
        /// Returns an inlier bound of the Z Values based on the outliers percentage provided. 
        /// </summary>
        /// <param name="outliersPercentage">The percentage of points at each end that is considered outside the bounds.</param>
        /// <param name="minimum">The minimum.</param>
        /// <param name="maximum">The maximum.</param>
        /// <param name="errorMessage">The in the case of an issue.</param>
        /// <returns></returns>
        public bool GetZBounds(double outliersPercentage, out double minimum, out double maximum, out string errorMessage)
        {
            return this.GetBounds(outliersPercentage, 2, ref m_SortedPointCloudZs, out minimum, out maximum, out errorMessage);
        }

        #endregion

        /// <summary>
        /// Takes data the caller has already sorted ascending. This is not checked, and unsorted
        /// data gives meaningless bounds.
        /// </summary>
        public static bool GetBoundsFromSorted(IList<double> sortedData, out double minimum, out double maximum, out string errorMessage)
        {
            return GetBounds(sortedData, s_DefaultOutliersPercentage, out minimum, out maximum, out errorMessage);
        }

        /// <summary>
        /// Returns an inlier bound of the values based on the outliers percentage provided. 
        /// </summary>
        /// <param name="outliersPercentage">The percentage of points at each end that is considered outside the bounds.</param>
        /// <param name="vectorIndex">The coordinate index (0 = X, 1 = Y, 2 = Z).</param>
        /// <param name="sortedPointCloudPoints">The cached sorted values, created when null.</param>
        /// <param name="minimum">The minimum.</param>
        /// <param name="maximum">The maximum.</param>
        /// <param name="errorMessage">The in the case of an issue.</param>
        /// <returns></returns>
        private bool GetBounds(double outliersPercentage, int vectorIndex, ref List<double> sortedPointCloudPoints, out double minimum, out double maximum, out string errorMessage)
        {
            errorMessage = "";
            minimum = 0;
            maximum = 0;
            try
            {
                // The cache is checked before the cloud, so once an axis is sorted, later calls on
                // it skip the empty check.
                if (sortedPointCloudPoints == null)
                {
                    if (m_CloudPoints.IsNullOrEmpty())
                    {
                        errorMessage = $"No cloud points provided for bounds calculation.";
                        return false;
                    }

                    //get the specific index values for the cloud based on whether these apply to X/Y/Z
                    sortedPointCloudPoints = m_CloudPoints.Select(x => x[vectorIndex]).ToList();
                    // Sorting ascending is required because the percentile lookup below works on
                    // sorted data.
                    sortedPointCloudPoints.Sort();
                }

                // Failures are turned into a false result with a message. Exceptions do not
                // escape.
                return GetBounds(sortedPointCloudPoints, outliersPercentage, out minimum, out maximum, out errorMessage);
            }
            catch (Exception ex)
            {
                errorMessage = $"Error trying to determine cloud bounds. ({ex.Message})";
                return false;
            }
        }

        /// <summary>
        /// The lower bound is the outliersPercentage percentile and the upper bound is 100 minus
        /// it. For example, the default of 0.10 reads the 0.10 and 99.9 percentiles.
        /// </summary>
        private static bool GetBounds(IList<double> sortedPointCloudPoints, double outliersPercentage, out double minimum, out double maximum, out string errorMessage)
        {
            errorMessage = "";
            minimum = 0;
            maximum = 0;

            try
            {
                // The upper bound mirrors the lower one, so the trimming is symmetric.
                var upper = (100 - outliersPercentage);

                // Any exception from the percentile lookup is reported through errorMessage with a
                // false result, and the bounds are left at 0.
                Statistics.PercentileSortedData(sortedPointCloudPoints, outliersPercentage, out minimum);
                Statistics.PercentileSortedData(sortedPointCloudPoints, upper, out maximum);
                return true;
            }
            catch (Exception e)
            {
                errorMessage = $"Error trying to determine cloud bounds. ({e.Message})";
                return false;
            }
        }
    }
}
