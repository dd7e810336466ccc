using GarviTor.General.Extensions;
using GarviTor.Maths.Statistics;
using GarviTor.Spatial.DataStructures;
using GarviTor.Spatial.Transformations;
using GarviTor.Utilities.Collections;
using MathNet.Numerics.LinearAlgebra;
using System;
using System.Collections.Generic;
using System.Linq;
using MathNetAngle = MathNet.Spatial.Units.Angle;

namespace GarviTor.Spatial.PointClouds
{
    /// <summary>
    /// Static helpers over point clouds held either as point lists or as parallel X/Y/Z coordinate
    /// arrays. Array overloads expect the three arrays to share indexing, so index i refers to the
    /// same point in each.
    /// </summary>
    public static class PointCloudUtilities
    {
        /// <summary>
        /// Determines whether or not a point cloud is taller than wider.
        /// </summary>
        /// <param name="cloudPoints">The point cloud.</param>
        /// <param name="isPortrait">if set to <c>true</c> [is portrait].</param>
        /// <param name="errorMessage">The error message.</param>
        /// <returns></returns>
        public static bool IsCloudPortrait(List<Vector<double>> cloudPoints, out bool isPortrait, out string errorMessage)
        {
            // These receive bounds the caller does not need. Only the orientation flag and the
            // success result are passed back.
            double xMin;
            double xMax;
            double yMin;
            double yMax;

            // Uses the default outlier trimming of CloudBoundsCalculator. The orientation is
            // therefore decided on trimmed extents, and a few far-off points cannot flip it.
            return GetCloudOrientationAndBounds(cloudPoints, out isPortrait, out xMin, out xMax, out yMin, out yMax, out errorMessage);
        }

        /// <summary>
        /// Gets if a point cloud is taller than wider along with the bounds.
        /// </summary>
        /// <param name="cloudPoints">The point cloud.</param>
        /// <param name="isPortrait">The flag for result of portrait or landscape.</param>
        /// <param name="minX">The minimum X.</param>
        /// <param name="maxX">The maximum X.</param>
        /// <param name="minY">The minimum Y.</param>
        /// <param name="maxY">The maximum Y.</param>
        /// <param name="errorMessage">The error message.</param>
        /// <returns></returns>
        public static bool GetCloudOrientationAndBounds(List<Vector<double>> cloudPoints, out bool isPortrait, out double minX, out double maxX, out double minY, out double maxY, out string errorMessage)
        {
            // Every out value is set before any early return, so a caller reading them after a
            // false result sees zeros and not unassigned data.
            isPortrait = false;
            minX = 0;
            minY = 0;
            maxX = 0;
            maxY = 0;
            errorMessage = "";

            // Null and empty clouds are reported through errorMessage and a false result rather
            // than by throwing.
            if (cloudPoints.IsNullOrEmpty())
            {
                errorMessage = $"No cloud points provided for orientation calculation.";
                return false;
            }

            // One calculator serves both axes, so each axis is sorted once. The Z values are never
            // touched here.
            var boundsCalculator = new CloudBoundsCalculator(cloudPoints);

            if (!boundsCalculator.GetXBounds(out minX, out maxX, out errorMessage))
            {
                return false;
            }

            if (!boundsCalculator.GetYBounds(out minY, out maxY, out errorMessage))
            {
                return false;
            }

            // Widths are compared after trimming. An exact tie counts as landscape because the
            // comparison is strict. For example, X from 0 to 10 and Y from 2 to 12 gives equal
            // widths of 10, so isPortrait is false.
            isPortrait = (maxX - minX) < (maxY - minY);

            return true;
        }

        /// <summary>
        /// Averages every field except the source ID, which comes from the caller. Returns null for
        /// a null or empty list.
        /// </summary>
        public static PointCloudPoint CreateAveragePoint(List<PointCloudPoint> points, ushort sourceID)
        {
            if (points.IsNullOrEmpty())
            {
                return null;
            }

            // A single point is returned as the same instance, unchanged. The sourceID argument is
            // ignored in that case, unlike the averaged path.
            if (points.Count == 1)
            {
                return points[0];
            }

            double x = points.Average(p => p.X);
            double y = points.Average(p => p.Y);
            double z = points.Average(p => p.Z);
            // Integer fields are averaged as doubles and then rounded. Math.Round defaults to
            // banker's rounding, so intensities 1 and 2 average to 1.5 and round to 2, while 2 and
            // 3 average to 2.5 and also round to 2.
            ushort intensity = (ushort)(Math.Round(points.Average(p => p.Intensity)));
            double time = points.Average(p => p.GpsTime);
            byte userData = (byte)(Math.Round(points.Average(p => p.UserData)));
            // The RGB length is taken from the first point. Every other point must have at least
            // that many entries, or indexing throws. Extra entries on other points are ignored.
            int rgbArraySize = points[0].RGB.Length;
            var rgb = new ushort[rgbArraySize];
            for (int i = 0; i < rgbArraySize; i++)
            {
                // The lambda captures the loop variable i. This is correct only because Average
                // runs immediately inside the same iteration.
                rgb[i] = (ushort)(Math.Round(points.Average(p => p.RGB[i])));
            }

            return new PointCloudPoint(x, y, z, intensity, sourceID, userData, time, rgb);
        }

        /// <summary>
        /// Returns the arrays as a cloud.
        /// </summary>
        /// <param name="xValues">The X values.</param>
        /// <param name="yValues">The Y values.</param>
        /// <param name="zValues">The Z values.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentException">Array lengths do not match</exception>
        public static List<GeoXYZDataPoint> CloudFromArrays(this double[] xValues, double[] yValues, double[] zValues)
        {
            // All three arrays must be the same length. A null array throws before this check can
            // report anything.
            if (xValues.Length != yValues.Length || xValues.Length != zValues.Length)
            {
                throw new ArgumentException("Array lengths do not match");
            }

            // Output order matches array order, so point i comes from index i of each array.
            var cloudPoints = new List<GeoXYZDataPoint>();
            for (int i = 0; i < xValues.Length; i++)
            {
                cloudPoints.Add(new GeoXYZDataPoint(xValues[i], yValues[i], zValues[i]));
            }

            return cloudPoints;
        }

        /// <summary>
        /// Returns a cloud only containing of points at requested indices.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="cloud">The point cloud.</param>
        /// <param name="indices">The indices.</param>
        /// <param name="numberOfIndices">The number of indices.</param>
        /// <returns></returns>
        public static List<T> CloudFromIndices<T>(List<T> cloud, int[] indices, int numberOfIndices) where T : IBasePoint
        {
            // Only the first numberOfIndices entries of indices are meant to be used, which lets a
            // caller pass an oversized, reused index buffer.
            return cloud.CollectionFromIndices(indices, numberOfIndices);
        }

        /// <summary>
        /// Returns the cloud as arrays.
        /// </summary>
        /// <param name="cloud">The cloud points.</param>
        /// <param name="xValues">The X values.</param>
        /// <param name="yValues">The Y values.</param>
        /// <param name="zValues">The Z values.</param>
        public static void CloudToArrays<T>(this List<T> cloud, ref double[] xValues, ref double[] yValues, ref double[] zValues) where T : IBasePoint
        {
            // The passed-in arrays are replaced, not filled. Whatever the caller held by ref is
            // discarded, and every output is sized to the cloud.
            xValues = new double[cloud.Count];
            yValues = new double[cloud.Count];
            zValues = new double[cloud.Count];

            for (int i = 0; i < cloud.Count; i++)
            {
                xValues[i] = cloud[i].X;
                yValues[i] = cloud[i].Y;
                zValues[i] = cloud[i].Z;
            }
        }

        /// <summary>
        /// Returns the cloud as arrays.
        /// </summary>
        /// <param name="cloud">The cloud points.</param>
        /// <param name="xValues">The X values.</param>
        /// <param name="yValues">The Y values.</param>
        /// <param name="zValues">The Z values.</param>
        public static void CloudToArraysOut<T>(List<T> cloud, out double[] xValues, out double[] yValues, out double[] zValues) where T : IBasePoint
        {
            // Same as CloudToArrays but with out parameters, so callers need not create the arrays
            // first.
            xValues = new double[cloud.Count];
            yValues = new double[cloud.Count];
            zValues = new double[cloud.Count];

            for (int i = 0; i < cloud.Count; i++)
            {
                xValues[i] = cloud[i].X;
                yValues[i] = cloud[i].Y;
                zValues[i] = cloud[i].Z;
            }
        }

        /// <summary>
        /// Gets the two clouds in separate arrays.
        /// </summary>
        /// <param name="cloudA">The cloud a.</param>
        /// <param name="cloudB">The cloud b.</param>
        /// <param name="xValuesA">The x values a.</param>
        /// <param name="yValuesA">The y values a.</param>
        /// <param name="zValuesA">The z values a.</param>
        /// <param name="xValuesB">The x values b.</param>
        /// <param name="yValuesB">The y values b.</param>
        /// <param name="zValuesB">The z values b.</param>
        public static void CloudsToArrays<T>(List<T> cloudA, List<T> cloudB, ref double[] xValuesA, ref double[] yValuesA, ref double[] zValuesA, ref double[] xValuesB, ref double[] yValuesB, ref double[] zValuesB) where T : IBasePoint
        {
            // The larger cloud is passed first because OrderedCloudsToArrays loops over the first
            // cloud's count. When the counts are equal, the else branch runs; with equal counts
            // the swap makes no difference to the output.
            if (cloudA.Count > cloudB.Count)
            {
                OrderedCloudsToArrays(cloudA, cloudB, ref xValuesA, ref yValuesA, ref zValuesA, ref xValuesB, ref yValuesB, ref zValuesB);
            }
            else
            {
                // The A and B array references are swapped together with the clouds, so each
                // output array still ends up holding its own cloud's values.
                OrderedCloudsToArrays(cloudB, cloudA, ref xValuesB, ref yValuesB, ref zValuesB, ref xValuesA, ref yValuesA, ref zValuesA);
            }
        }

        /// <summary>
        /// Returns an ordered cloud subset
        /// based on the point indices provided.
        /// </summary>
        /// <param name="XValues">The x values.</param>
        /// <param name="YValues">The y values.</param>
        /// <param name="ZValues">The z values.</param>
        /// <param name="subCloudIndices">The indices to use for the subset.</param>
        /// <param name="outXValues">The output x values.</param>
        /// <param name="outYValues">The output y values.</param>
        /// <param name="outZValues">The output z values.</param>
        public static void OrderedCloudToSubCloud(double[] XValues, double[] YValues, double[] ZValues, int[] subCloudIndices, out double[] outXValues, out double[] outYValues, out double[] outZValues)
        {
            // The output length follows the index array, not the source arrays. Repeated indices
            // produce repeated points, and any out-of-range index throws.
            int size = subCloudIndices.Length;
            outXValues = new double[size];
            outYValues = new double[size];
            outZValues = new double[size];

            for (int i = 0; i < size; i++)
            {
                outXValues[i] = XValues[subCloudIndices[i]];
                outYValues[i] = YValues[subCloudIndices[i]];
                outZValues[i] = ZValues[subCloudIndices[i]];
            }
        }

        /// <summary>
        /// Writes both clouds into arrays, where the first cloud is at least as large as the second.
        /// </summary>
        /// <param name="cloudA">The larger cloud.</param>
        /// <param name="cloudB">The smaller cloud.</param>
        /// <param name="xValuesA">The x values a.</param>
        /// <param name="yValuesA">The y values a.</param>
        /// <param name="zValuesA">The z values a.</param>
        /// <param name="xValuesB">The x values b.</param>
        /// <param name="yValuesB">The y values b.</param>
        /// <param name="zValuesB">The z values b.</param>
        private static void OrderedCloudsToArrays<T>(List<T> cloudA, List<T> cloudB, ref double[] xValuesA, ref double[] yValuesA, ref double[] zValuesA, ref double[] xValuesB, ref double[] yValuesB, ref double[] zValuesB) where T : IBasePoint
        {
            // Each cloud gets arrays of its own length. Only the loop is shared between them.
            xValuesA = new double[cloudA.Count];
            yValuesA = new double[cloudA.Count];
            zValuesA = new double[cloudA.Count];
            xValuesB = new double[cloudB.Count];
            yValuesB = new double[cloudB.Count];
            zValuesB = new double[cloudB.Count];

            // A single pass over the larger cloud fills the smaller one for as long as its indices
            // exist. This is why the first cloud must not be smaller than the second.
            int countB = cloudB.Count;
            for (int i = 0; i < cloudA.Count; i++)
            {
                xValuesA[i] = cloudA[i].X;
                yValuesA[i] = cloudA[i].Y;
                zValuesA[i] = cloudA[i].Z;
                if (i < countB)
                {
                    xValuesB[i] = cloudB[i].X;
                    yValuesB[i] = cloudB[i].Y;
                    zValuesB[i] = cloudB[i].Z;
                }
            }
        }

        /// <summary>
        /// Returns the translated cloud points.
        /// </summary>
        /// <param name="cloudPoints">The point cloud.</param>
        /// <param name="transform">The transformation.</param>
        /// <returns></returns>
        public static List<T> TranslateBy<T>(this IEnumerable<T> cloudPoints, MathNet.Numerics.LinearAlgebra.Vector<double> transform) where T : ICloneablePoint<T>
        {
            // Each point is translated through PointUtilities.TranslateBy and the result is stored
            // in a new list. The input sequence is enumerated once.
            var dList = new List<T>();
            foreach (T point in cloudPoints)
            {
                dList.Add(PointUtilities.TranslateBy(point, transform));
            }
            return dList;
        }

        /// <summary>
        /// Returns the translated cloud index values.
        /// </summary>
        /// <param name="xCoords">The x co-ords.</param>
        /// <param name="yCoords">The y co-ords.</param>
        /// <param name="zCoords">The z co-ords.</param>
        /// <param name="transform">The transform.</param>
        /// <param name="dXCoords">The d x co-ords.</param>
        /// <param name="dYCoords">The d y co-ords.</param>
        /// <param name="dZCoords">The d z co-ords.</param>
        public static void TranslateBy(double[] xCoords, double[] yCoords, double[] zCoords, MathNet.Numerics.LinearAlgebra.Vector<double> transform, out double[] dXCoords, out double[] dYCoords, out double[] dZCoords)
        {
            // Translates the whole array, taking xCoords as the reference length. yCoords and
            // zCoords must be at least that long.
            TranslateBy(xCoords, yCoords, zCoords, xCoords.Length, transform, out dXCoords, out dYCoords, out dZCoords);
        }

        /// <summary>
        /// Gets the translated cloud index values.
        /// </summary>
        /// <param name="xCoords">The x coords.</param>
        /// <param name="yCoords">The y coords.</param>
        /// <param name="zCoords">The z coords.</param>
        /// <param name="size">The size.</param>
        /// <param name="transform">The transform.</param>
        /// <param name="dXCoords">The d x coords.</param>
        /// <param name="dYCoords">The d y coords.</param>
        /// <param name="dZCoords">The d z coords.</param>
        public static void TranslateBy(double[] xCoords, double[] yCoords, double[] zCoords, int size, MathNet.Numerics.LinearAlgebra.Vector<double> transform, out double[] dXCoords, out double[] dYCoords, out double[] dZCoords)
        {
            // Only the first size entries are translated. The outputs have exactly size entries,
            // even when the inputs are longer.
            dXCoords = new double[size];
            dYCoords = new double[size];
            dZCoords = new double[size];
            for (int i = 0; i < size; i++)
            {
                PointUtilities.TranslateBy(xCoords[i], yCoords[i], zCoords[i], transform, out dXCoords[i], out dYCoords[i], out dZCoords[i]);
            }
        }

        /// <summary>
        /// Updates all the point coordinates in place.
        /// </summary>
        /// <param name="xCoords">The x coords.</param>
        /// <param name="yCoords">The y coords.</param>
        /// <param name="zCoords">The z coords.</param>
        /// <param name="countOfPoints">The count of points.</param>
        /// <param name="xTranslation">The x translation.</param>
        /// <param name="yTranslation">The y translation.</param>
        /// <param name="zTranslation">The z translation.</param>
        public static void InPlaceTranslateBy(double[] xCoords, double[] yCoords, double[] zCoords, int countOfPoints, double xTranslation, double yTranslation, double zTranslation)
        {
            // Only the first countOfPoints entries are changed, and the rest of each array is left
            // as it is.
            for (int i = 0; i < countOfPoints; i++)
            {
                PointUtilities.InPlaceTranslateBy(xTranslation, yTranslation, zTranslation, ref xCoords[i], ref yCoords[i], ref zCoords[i]);
            }
        }

        /// <summary>
        /// Updates in place the values based on the translation given.
        /// </summary>
        /// <param name="xCoords">The x coords.</param>
        /// <param name="yCoords">The y coords.</param>
        /// <param name="zCoords">The z coords.</param>
        /// <param name="indicesToTranslate">The indices to translate.</param>
        /// <param name="countOfIndices">The count of indices.</param>
        /// <param name="xTranslation">The x translation.</param>
        /// <param name="yTranslation">The y translation.</param>
        /// <param name="zTranslation">The z translation.</param>
        public static void InPlaceTranslateBy(double[] xCoords, double[] yCoords, double[] zCoords, int[] indicesToTranslate, int countOfIndices, double xTranslation, double yTranslation, double zTranslation)
        {
            // Only the first countOfIndices entries of the index array are used. A repeated index
            // moves that point once per occurrence.
            for (int i = 0; i < countOfIndices; i++)
            {
                PointUtilities.InPlaceTranslateBy(xTranslation, yTranslation, zTranslation, ref xCoords[indicesToTranslate[i]], ref yCoords[indicesToTranslate[i]], ref zCoords[indicesToTranslate[i]]);
            }
        }

        /// <summary>
        /// Updates all the point coordinates in place.
        /// </summary>
        /// <param name="xCoords">The x coords.</param>
        /// <param name="yCoords">The y coords.</param>
        /// <param name="zCoords">The z coords.</param>
        /// <param name="countOfPoints">The count of points.</param>
        /// <param name="matrix">The matrix.</param>
        public static void InPlaceTransformBy(double[] xCoords, double[] yCoords, double[] zCoords, int countOfPoints, MathNet.Numerics.LinearAlgebra.Matrix<double> matrix)
        {
            // Applies the matrix through PointUtilities.TransformBy to the first countOfPoints
            // entries in place.
            for (int i = 0; i < countOfPoints; i++)
            {
                PointUtilities.TransformBy(matrix, ref xCoords[i], ref yCoords[i], ref zCoords[i]);
            }
        }

        /// <summary>
        /// Updates in place the values based from the matrix given.
        /// </summary>
        /// <param name="xCoords">The x coords.</param>
        /// <param name="yCoords">The y coords.</param>
        /// <param name="zCoords">The z coords.</param>
        /// <param name="indicesToTransform">The indices to transform.</param>
        /// <param name="countOfIndices">The count of indices.</param>
        /// <param name="matrix">The matrix.</param>
        public static void InPlaceTransformBy(double[] xCoords, double[] yCoords, double[] zCoords, int[] indicesToTransform, int countOfIndices, MathNet.Numerics.LinearAlgebra.Matrix<double> matrix)
        {
            // A repeated index gets the matrix applied more than once to the same point.
            for (int i = 0; i < countOfIndices; i++)
            {
                PointUtilities.TransformBy(matrix, ref xCoords[indicesToTransform[i]], ref yCoords[indicesToTransform[i]], ref zCoords[indicesToTransform[i]]);
            }
        }

        /// <summary>
        /// Returns the cloud points transformed.
        /// </summary>
        /// <param name="cloudPoints">The cloud points.</param>
        /// <param name="transform">The transformation.</param>
        /// <returns></returns>
        public static List<T> TransformBy<T>(this IEnumerable<T> cloudPoints, MathNet.Numerics.LinearAlgebra.Matrix<double> transform) where T : ICloneablePoint<T> =>
            cloudPoints.AsParallel()
                            .AsOrdered()
                            .Select(point => PointUtilities.TransformBy(point, transform))
                            .ToList();

        /// <summary>
        /// Transforms the cloud points in place.
        /// </summary>
        /// <param name="cloudPoints">The cloud points.</param>
        /// <param name="transform">The transformation.</param>
        public static void TransformBy<T>(ref List<T> cloudPoints, MathNet.Numerics.LinearAlgebra.Matrix<double> transform) where T : ICloneablePoint<T> =>
            cloudPoints.AsParallel()
                       .AsOrdered()
                       .ForAll(x => PointUtilities.InPlaceTransformBy(x, transform));

        /// <summary>
        /// Transforms the point cloud given the poses associated with the cloud.
        /// </summary>
        /// <param name="pose">The pose data.</param>
        /// <param name="xCoords">The x coords.</param>
        /// <param name="yCoords">The y coords.</param>
        /// <param name="zCoords">The z coords.</param>
        /// <param name="indicesToTransform">The indices to transform.</param>
        /// <param name="countOfIndices">The count of indices.</param>
        public static void InPlaceSetAsOrigin(PoseData pose, double[] xCoords, double[] yCoords, double[] zCoords, int[] indicesToTransform, int countOfIndices)
        {
            // A pose that has a QW value is undone with the full inverted transformation. A pose
            // without one is treated as position only, and only its X, Y and Z offset is removed.
            if (pose.QW.HasValue)
            {
                PointCloudUtilities.InPlaceTransformBy(xCoords, yCoords, zCoords, indicesToTransform, countOfIndices, Transformations.Transformations.CreateInvertedTransformationMatrix(pose));
            }
            else
            {
                // Negating the pose position moves that position to the origin. For example, a
                // pose at (5, 2, 1) moves a point at (6, 2, 1) to (1, 0, 0).
                PointCloudUtilities.InPlaceTranslateBy(xCoords, yCoords, zCoords, indicesToTransform, countOfIndices, -pose.X, -pose.Y, -pose.Z);
            }
        }

        /// <summary>
        /// Transforms the point cloud given the poses associated with the cloud.
        /// </summary>
        /// <param name="pose">The pose data.</param>
        /// <param name="xCoords">The x coords.</param>
        /// <param name="yCoords">The y coords.</param>
        /// <param name="zCoords">The z coords.</param>
        /// <param name="countOfPoints">The count of points.</param>
        public static void InPlaceSetAsOrigin(PoseData pose, double[] xCoords, double[] yCoords, double[] zCoords, int countOfPoints)
        {
            // This is the whole-array counterpart of the indexed overload above. The same QW rule
            // decides between a full transform and a translation.
            if (pose.QW.HasValue)
            {
                PointCloudUtilities.InPlaceTransformBy(xCoords, yCoords, zCoords, countOfPoints, Transformations.Transformations.CreateInvertedTransformationMatrix(pose));
            }
            else
            {
                PointCloudUtilities.InPlaceTranslateBy(xCoords, yCoords, zCoords, countOfPoints, -pose.X, -pose.Y, -pose.Z);
            }
        }

        /// <summary>
        /// Gets the translation to origin for the point cloud.
        /// </summary>
        /// <param name="points">The points.</param>
        /// <returns></returns>
        public static Vector<double> GetTranslationToOrigin<T>(IList<T> points) where T : IBasePoint
        {
            // The three coordinate sequences are lazy projections over the same list, and they are
            // read by Translations.GetTranslationToOrigin.
            return Translations.GetTranslationToOrigin(points.Select(p => p.X), points.Select(p => p.Y), points.Select(p => p.Z));
        }

        /// <summary>
        /// Gets the translation to origin for the point cloud.
        /// </summary>
        /// <param name="xCoords">The x coords.</param>
        /// <param name="yCoords">The y coords.</param>
        /// <param name="zCoords">The z coords.</param>
        /// <returns></returns>
        public static Vector<double> GetTranslationToOrigin(IEnumerable<double> xCoords, IEnumerable<double> yCoords, IEnumerable<double> zCoords)
        {
            return Translations.GetTranslationToOrigin(xCoords, yCoords, zCoords);
        }

        /// <summary>
        /// Calculates azimuths, altitudes and point distances
        /// based on the indices provided with an optional transformation.
        /// </summary>
        /// <param name="xValues">The X values.</param>
        /// <param name="yValues">The Y values.</param>
        /// <param name="zValues">The Z values.</param>
        /// <param name="indicesToUse">The indices to use.</param>
        /// <param name="countOfIndicesToUse">The count of indices to use.</param>
        /// <param name="azimuths">The output azimuths.</param>
        /// <param name="altitudes">The output altitudes.</param>
        /// <param name="pointDistances">The output point distances.</param>
        /// <param name="transformation">Transformation to apply before calulcation.</param>
        /// <param name="azimuthType">Which angle to calculate azimuths from.</param>
        public static void ComputeSphericalCoordinatesFromCartesianCoordinates(double[] xValues, double[] yValues, double[] zValues, int[] indicesToUse, int countOfIndicesToUse, out MathNetAngle[] azimuths, out MathNetAngle[] altitudes, out double[] pointDistances, MathNet.Numerics.LinearAlgebra.Matrix<double> transformation, AzimuthType azimuthType = AzimuthType.NorthClockwise)
        {
            // A null matrix means the coordinates are used as stored.
            bool useTransformation = transformation != null;

            // Output index i corresponds to indicesToUse[i], not to the point's position in the
            // source arrays.
            azimuths = new MathNetAngle[countOfIndicesToUse];
            altitudes = new MathNetAngle[countOfIndicesToUse];
            pointDistances = new double[countOfIndicesToUse];

            for (int i = 0; i < countOfIndicesToUse; i++)
            {
                double x = xValues[indicesToUse[i]];
                double y = yValues[indicesToUse[i]];
                double z = zValues[indicesToUse[i]];

                if (useTransformation)
                {
                    // The transform runs before the spherical conversion, so distances and angles
                    // are measured in the transformed frame.
                    PointUtilities.TransformBy(x, y, z, transformation, out x, out y, out z);
                }

                // Results are written straight into the output arrays at slot i.
                SphericalCoordinates.CartesianToSphericalCoordinate(x, y, z, out pointDistances[i], out azimuths[i], out altitudes[i], azimuthType);
            }
        }

        /// <summary>
        /// This overload applies an optional translation instead of a matrix. Passing no
        /// translation, or null, measures from the stored frame.
        /// </summary>
        public static void ComputeSphericalCoordinatesFromCartesianCoordinates(
            double[] xValues, double[] yValues, double[] zValues, int[] indicesToUse, int countOfIndicesToUse,
            out MathNetAngle[] azimuths, out MathNetAngle[] altitudes, out double[] pointDistances,
            Vector<double> translation = null, AzimuthType azimuthType = AzimuthType.NorthClockwise)
        {
            bool useTranslation = translation != null;

            azimuths = new MathNetAngle[countOfIndicesToUse];
            altitudes = new MathNetAngle[countOfIndicesToUse];
            pointDistances = new double[countOfIndicesToUse];

            for (int i = 0; i < countOfIndicesToUse; i++)
            {
                double x = xValues[indicesToUse[i]];
                double y = yValues[indicesToUse[i]];
                double z = zValues[indicesToUse[i]];

                if (useTranslation)
                {
                    // The translation runs before conversion, so distances and angles are measured
                    // from the shifted origin.
                    PointUtilities.TranslateBy(x, y, z, translation, out x, out y, out z);
                }

                SphericalCoordinates.CartesianToSphericalCoordinate(x, y, z, out pointDistances[i], out azimuths[i], out altitudes[i], azimuthType);
            }
        }
    }
}
