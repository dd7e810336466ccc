/*
 * Fits a plane to a point cloud given as three parallel coordinate arrays by trying planes through
 * triples of points. It keeps the plane with the most other points within a distance threshold,
 * breaking ties by the lower RMS distance of those points. FastFitPlane tries every triple i<j<k,
 * while SpecificFastFitPlane tries only the caller's triples after sorting each one ascending.
 * Both pass each triple to TryNewPlane, which builds the plane with FromPoints, scores it with
 * GetNewRMSData and updates best-so-far values passed by ref. The winner is wrapped in an
 * RMSPlane.
 */
using MathNet.Spatial.Euclidean;
using System;
using System.Collections.Generic;

namespace GarviTor.Spatial.Planes
{
    /// <summary>
    /// Fit result with private setters; the static methods create one only when some plane had at
    /// least one supporting point.
    /// </summary>
    public class RMSPlane
    {
        public Plane CalculatedPlane { get; private set; }

        public double RMS { get; private set; }

        /// <summary>
        /// Largest distance of any point other than the three defining ones, counting points beyond
        /// the threshold too.
        /// </summary>
        public double LargestDistanceFromPlane { get; private set; }

        /// <summary>
        /// Holds the three defining indices first, then the supporting points in ascending index
        /// order.
        /// </summary>
        public List<int> ValidPointIndices { get; private set; }

        public RMSPlane(Plane plane, double rms, double largestDistanceFromPlane, List<int> validPointIndices)
        {
            CalculatedPlane = plane;
            RMS = rms;
            LargestDistanceFromPlane = largestDistanceFromPlane;
            ValidPointIndices = validPointIndices;
        }

        /// <summary>
        /// Scores only the given index triples. Triples with repeated, collinear or out-of-range
        /// indices are skipped, and false is returned when no tried plane had support.
        /// </summary>
        public static bool SpecificFastFitPlane(List<ValueTuple<int, int, int>> planesToAttempt, double[] xValues, double[] yValues, double[] zValues, double distanceThreshold, out RMSPlane plane)
        {
            Plane bestFitPlane = new Plane();
            double bestRMS = double.MaxValue;
            int bestSupport = 0;
            double largestDistanceFromPlane = 0;
            List<int> bestValidPointIndices = null;

            foreach (var histogramBucket in planesToAttempt)
            {
                int pointIndex1 = histogramBucket.Item1;
                int pointIndex2 = histogramBucket.Item2;
                int pointIndex3 = histogramBucket.Item3;

                //sort indices
                if (pointIndex1 > pointIndex2)
                {
                    // Each branch puts the three indices into ascending order, which GetNewRMSData
                    // needs; for example, (7,2,5) becomes 2,5,7.
                    if (pointIndex1 > pointIndex3)
                    {
                        if (pointIndex2 > pointIndex3)
                        {
                            // Case p3 < p2 < p1: swapping the ends is enough.
                            int tempB = pointIndex3;
                            pointIndex3 = pointIndex1;
                            pointIndex1 = tempB;
                        }
                        else
                        {
                            // Case p2 <= p3 < p1: all three rotate one place.
                            int tempA = pointIndex2;
                            int tempB = pointIndex3;
                            pointIndex3 = pointIndex1;
                            pointIndex2 = tempB;
                            pointIndex1 = tempA;
                        }
                    }
                    else
                    {
                        // Case p2 < p1 <= p3: swap the first two.
                        int temp = pointIndex2;
                        pointIndex2 = pointIndex1;
                        pointIndex1 = temp;
                    }
                }
                else if (pointIndex2 > pointIndex3)
                {
                    if (pointIndex1 > pointIndex3)
                    {
                        // Case p3 < p1 <= p2: all three rotate one place the other way.
                        int placeHolder = pointIndex3;
                        int placeHolder2 = pointIndex1;
                        pointIndex3 = pointIndex2;
                        pointIndex2 = placeHolder2;
                        pointIndex1 = placeHolder;
                    }
                    else
                    {
                        // Case p1 <= p3 < p2: swap the last two.
                        int placeHolder = pointIndex3;
                        pointIndex3 = pointIndex2;
                        pointIndex2 = placeHolder;
                    }
                }
                //try
                TryNewPlane(xValues, yValues, zValues, pointIndex1, pointIndex2, pointIndex3, distanceThreshold, ref bestFitPlane, ref bestRMS, ref bestSupport, ref largestDistanceFromPlane, ref bestValidPointIndices);
            }

            // Support counts only points other than the three defining ones, so zero means no
            // plane attracted any extra point.
            if (bestSupport == 0)
            {
                plane = null;
                return false;
            }
            else
            {
                plane = new RMSPlane(bestFitPlane, bestRMS, largestDistanceFromPlane, bestValidPointIndices);
                return true;
            }
        }

        /// <summary>
        /// Fast exhaustive search to find the best plane. 
        /// </summary>
        public static bool FastFitPlane(double[] xValues, double[] yValues, double[] zValues, double distanceThreshold, out RMSPlane plane)
        {
            if (!FastFitPlane(xValues, yValues, zValues, distanceThreshold, out Plane bestFitPlane, out double bestRMS, out int bestSupport, out double largestDistanceFromPlane, out List<int> bestValidPointIndices))
            {
                plane = null;
                return false;
            }

            plane = new RMSPlane(bestFitPlane, bestRMS, largestDistanceFromPlane, bestValidPointIndices);

            return true;
        }

        /// <summary>
        /// Helper function to FastFitPlane.
        /// </summary>
        /// <returns></returns>
        private static bool FastFitPlane(double[] xValues, double[] yValues, double[] zValues, double distanceThreshold, out Plane bestFitPlane, out double bestRMS, out int bestSupport, out double largestDistanceFromPlane, out List<int> bestValidPointIndices)
        {
            // The three arrays are read as parallel, and xValues sets the point count.
            int size = xValues.Length;
            bestFitPlane = new Plane();
            bestRMS = double.MaxValue;
            bestSupport = 0;
            largestDistanceFromPlane = 0;
            bestValidPointIndices = null;

            // Bounds keep i<j<k, so each triple is tried once, already ascending, and fewer than
            // three points means no iterations. Each triple scans all points, so 100 points give
            // 161,700 triples.
            for (int i = 0; i < size - 2; i++)
            {
                for (int j = i + 1; j < size - 1; j++)
                {
                    for (int k = j + 1; k < size; k++)
                    {
                        TryNewPlane(xValues, yValues, zValues, i, j, k, distanceThreshold, ref bestFitPlane, ref bestRMS, ref bestSupport, ref largestDistanceFromPlane, ref bestValidPointIndices);
                    }
                }
            }

            // With exactly three points the single plane has no supporting point, so the result is
            // false.
            if (bestSupport == 0)
            {
                return false;
            }
            return true;
        }

        private static Plane FromPoints(double[] xValues, double[] yValues, double[] zValues, int p1, int p2, int p3)
        {
            // The same index twice always gives equal coordinates, so repeated indices are
            // rejected here too.
            if (PointEqualityCheck(xValues, yValues, zValues, p1, p2) ||
                PointEqualityCheck(xValues, yValues, zValues, p1, p3) ||
                PointEqualityCheck(xValues, yValues, zValues, p2, p3))
            {
                throw new ArgumentException("Must use three different points");
            }

            // Edge vectors from point p1 to p2 and from p1 to p3.
            double aVec = xValues[p2] - xValues[p1];
            double bVec = yValues[p2] - yValues[p1];
            double cVec = zValues[p2] - zValues[p1];

            double cvecAPart = xValues[p3] - xValues[p1];
            double cvecBPart = yValues[p3] - yValues[p1];
            double cvecCPart = zValues[p3] - zValues[p1];

            // check for being linear:
            double anValue = (bVec * cvecCPart) - (cVec * cvecBPart);
            // These three values are the cross product of the two edges, the plane's unnormalised
            // normal.
            double bnValue = (cVec * cvecAPart) - (aVec * cvecCPart);
            double cnValue = (aVec * cvecBPart) - (bVec * cvecAPart);

            // Collinear points give a zero cross product; the test uses float.Epsilon, the
            // smallest positive float, so only a vanishingly small cross product is rejected.
            if (Math.Sqrt(anValue * anValue + bnValue * bnValue + cnValue * cnValue) <= float.Epsilon)
            {
                throw new ArgumentException("The 3 points should not be on the same line");
            }

            var norm = UnitVector3D.Create(anValue, bnValue, cnValue);
            // Projection of the first point onto the unit normal, passed to Plane as its offset.
            var d = norm.X * xValues[p1] + norm.Y * yValues[p1] + norm.Z * zValues[p1];

            return new Plane(norm, d);
        }

        private static bool PointEqualityCheck(double[] xValues, double[] yValues, double[] zValues, int p1, int p2)
        {
            return xValues[p1] == xValues[p2] && yValues[p1] == yValues[p2] && zValues[p1] == zValues[p2];
        }

        private static void TryNewPlane(double[] xValues, double[] yValues, double[] zValues, int pointIndex1, int pointIndex2, int pointIndex3, double distanceThreshold, ref Plane bestFitPlane, ref double bestRMS, ref int bestSupport, ref double largestDistanceFromPlane, ref List<int> bestValidPointIndices)
        {
            Plane thePlane;
            // Any exception from FromPoints, including one from an out-of-range index in a
            // caller's triple, just skips this triple.
            try
            {
                thePlane = FromPoints(xValues, yValues, zValues, pointIndex1,
                    pointIndex2, pointIndex3);
            }
            catch (Exception)
            {
                return;
            }

            GetNewRMSData(thePlane, xValues, yValues, zValues, pointIndex1, pointIndex2, pointIndex3, distanceThreshold, out double bestTempRMS, out int bestTempSupport, out double tempLargestDistance, out List<int> theSavedIndices);

            // A plane with no supporting point is never kept, which also avoids dividing by zero
            // below.
            if (bestTempSupport > 0)
            {

                // The saved list holds the three defining indices plus one per supporting point,
                // so this divides the summed squares by the support. For example, distances 0.1
                // and 0.2 give sqrt(0.05 / 2), about 0.158.
                bestTempRMS = Math.Sqrt(bestTempRMS / (theSavedIndices.Count - 3));
                // More support always wins, and lower RMS only breaks ties. The comparisons are
                // strict, so on a full tie the plane tried first stays.
                if (bestTempSupport > bestSupport || (bestTempSupport == bestSupport && bestTempRMS < bestRMS))
                {
                    bestValidPointIndices = theSavedIndices;
                    bestSupport = bestTempSupport;
                    bestRMS = bestTempRMS;
                    bestFitPlane = thePlane;
                    largestDistanceFromPlane = tempLargestDistance;
                }
            }
        }

        private static void GetNewRMSData(Plane newPlane, double[] xValues, double[] yValues, double[] zValues, int pointIndex1, int pointIndex2, int pointIndex3, double distanceThreshold, out double newRMS, out int newBestSupport, out double largestDistanceFromPlane, out List<int> newValidPointIndices)
        {
            newRMS = 0;
            newBestSupport = 0;
            largestDistanceFromPlane = 0;
            // The defining indices lead the list and are never tested again, so they add nothing
            // to support or RMS.
            newValidPointIndices = new List<int>() { pointIndex1, pointIndex2, pointIndex3 };

            // The four loops cover every index except the three defining ones. This relies on
            // pointIndex1 < pointIndex2 < pointIndex3, which is why both callers supply ascending
            // triples.
            for (int i = 0; i < pointIndex1; i++)
            {
                // The absolute value of the normal's dot product with the point plus the plane's D
                // is taken as the point's distance from the plane.
                var value1 = Math.Abs(newPlane.Normal.DotProduct(new Vector3D(xValues[i], yValues[i], zValues[i])) + newPlane.D);
                if (value1 <= distanceThreshold)
                {
                    newValidPointIndices.Add(i);
                    newBestSupport++;
                    newRMS += Math.Pow(value1, 2);
                }
                // This maximum is taken over all non-defining points, inliers or not.
                if (value1 > largestDistanceFromPlane)
                {
                    largestDistanceFromPlane = value1;
                }
            }

            for (int i = pointIndex1 + 1; i < pointIndex2; i++)
            {
                var value = Math.Abs(newPlane.Normal.DotProduct(new Vector3D(xValues[i], yValues[i], zValues[i])) + newPlane.D);

                if (value <= distanceThreshold)
                {
                    newValidPointIndices.Add(i);
                    newBestSupport++;
                    newRMS += Math.Pow(value, 2);
                }
                if (value > largestDistanceFromPlane)
                {
                    largestDistanceFromPlane = value;
                }
            }

            for (int i = pointIndex2 + 1; i < pointIndex3; i++)
            {
                var value = Math.Abs(newPlane.Normal.DotProduct(new Vector3D(xValues[i], yValues[i], zValues[i])) + newPlane.D);

                if (value <= distanceThreshold)
                {
                    newValidPointIndices.Add(i);
                    newBestSupport++;
                    newRMS += Math.Pow(value, 2);
                }
                if (value > largestDistanceFromPlane)
                {
                    largestDistanceFromPlane = value;
                }
            }

            // The last range runs to the end of xValues, so yValues and zValues must be at least
            // as long.
            for (int i = pointIndex3 + 1; i < xValues.Length; i++)
            {
                var value = Math.Abs(newPlane.Normal.DotProduct(new Vector3D(xValues[i], yValues[i], zValues[i])) + newPlane.D);

                if (value <= distanceThreshold)
                {
                    newValidPointIndices.Add(i);
                    newBestSupport++;
                    newRMS += Math.Pow(value, 2);
                }
                if (value > largestDistanceFromPlane)
                {
                    largestDistanceFromPlane = value;
                }
            }
        }
    }
}
