/*
 * Estimates a transect's horizontal yaw from surface normals, and flips normals so they face a
 * trajectory. OrientationFromNormals folds each near-horizontal normal's heading into a quarter
 * turn, sorts the headings and slides a circular window over them to find the densest cluster. The
 * trajectory overloads form a chain: the array version loops over points, the per-point version
 * interpolates the trajectory position at the point's GPS time, and the last overload does the
 * flip test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarviTor.Utilities.Collections;
using GarviTor.Spatial.Interpolants;

namespace GarviTor.Spatial.PointClouds
{
	public static class NormalsUtilities
	{
		private const double s_Rad90deg = Math.PI / 2;

		/// <summary>
		///  Method: Yaw setup
		///  Find the horizontal rotation of a transect based on the normals.
		///	 To correct for mapping bias/noise, we find the rotation which minimises the error distribution
		///		 (i.e. construct a histogram for the probable headings, with 3 degree intervals)
		///	 If normal points in direction ( +-X,  or +-Y)  add 1 to the respective interval.
		///	 We use intervals because different areas of environment may have slightly differing headings - so tolerance must be built in
		///	 we also ignore normals that have strong Z component (orthogonal to the heading such as ceilings and floors). These will all have large
		///		 Z component, and small contribution to heading. 
		/// </summary>
		/// <returns></returns>
		public static bool OrientationFromNormals(List<GeoXYZDataPoint> cloudNormals, out double yaw, out string errorMessage)
		{
			errorMessage = "";
			yaw = 0;
			if (cloudNormals.IsNullOrEmpty())
			{
				errorMessage = "No normals provided for cloud orientation angle calculation.";
				return false;
			}

			try
			{
				List<double> normalsArray = new List<double>();
				foreach (GeoXYZDataPoint curNormal in cloudNormals)
				{
					// Only normals with a small Z component are kept, so floors and ceilings do
					// not add to the heading count.
					if (Math.Abs(curNormal.Z) < 0.2)
					{
						// The heading is folded into [0, π/2), so opposite walls and perpendicular
						// walls share one bin. For example, normal (−1, 0) gives −π/2, becomes π/2
						// after adding π, and then 0.
						double heading = Math.Atan2(curNormal.X, curNormal.Y);
                        if (heading < 0)
                            heading += Math.PI; // Add 180 degrees
						if (heading >= s_Rad90deg)
							heading -= s_Rad90deg; // Subtract 90deg
						normalsArray.Add(heading);
					}
				}
				normalsArray.Sort();

				int cnt = normalsArray.Count();
				int k = 0;
				// k starts as the count of headings from the top of the range that lie within 0.05
				// rad of the first heading once wrapped, so the window begins already covering the
				// wrap point.
				int i0 = cnt - 1;
				double limiter = s_Rad90deg;
				while (normalsArray[i0] > normalsArray[0] + limiter - 0.05)   // Find set which overlaps 0
				{
					i0--;
					k++;
				}

				int j0 = 0;
				double limiter2 = 0;
				int treemax = -1;
				int tempj = -1;

				// For each heading, i0 and j0 are the trailing and leading edges of a ±0.05 rad
				// window, and k is its size. When an edge passes the end of the array it wraps to
				// index 0, and its limiter is shifted by π/2 so wrapped values still compare in
				// order.
				for (int i = 0; i < cnt; i++)
				{
					while (normalsArray[i0] < normalsArray[i] + limiter - 0.05)
					{
						if (++i0 >= cnt)
						{
							i0 = 0;
							limiter = 0;
						}
						k--;
					}

					while (normalsArray[j0] < normalsArray[i] + limiter2 + 0.05)
					{
						if (++j0 >= cnt)
						{
							j0 = 0;
							limiter2 = -1.5707963267948966;
						}
						k++;
					}

					// A window count outside 0..cnt means the edges lost track, so the method
					// fails.
					if (k < 0 || k > cnt)
					{
						errorMessage = "Yaw calculation failed (invalid number of normals).";
						return false;
					}

					if (k > treemax)
					{
						treemax = k;
						// The result index is the circular midpoint of the densest window. With
						// cnt 10, i0 8 and j0 2 it gives (2 + 10 + 8) / 2 % 10 = 0.
						if (j0 > i0)
							tempj = (j0 + i0) / 2;
						else
							tempj = (j0 + cnt + i0) / 2 % cnt;
					}
				}

				yaw = normalsArray[tempj];
			}
			catch (Exception e)
			{
				errorMessage = $"Error trying to calculate cloud orientation angle. ({e.Message})";
				return false;
			}
			return true;
		}

		public static bool OrientateNormalsToTrajectory(
			double[] xValues,
			double[] yValues,
			double[] zValues,
			double[] gpsTimes,
			double[] normalsX,
			double[] normalsY,
			double[] normalsZ,
			int countOfPoints,
			CubicHermiteSpline<GeoXYZDataPoint> trajectorySpline,
			out double[] orientatedNormalsX,
			out double[] orientatedNormalsY,
			out double[] orientatedNormalsZ,
			out string errorMessage)
		{
			if (countOfPoints == 0)
			{
				orientatedNormalsX = null;
				orientatedNormalsY = null;
				orientatedNormalsZ = null;
				errorMessage = "There are no normals to orientate to the trajectory";
				return false;
			}

			orientatedNormalsX = new double[countOfPoints];
			orientatedNormalsY = new double[countOfPoints];
			orientatedNormalsZ = new double[countOfPoints];
			errorMessage = string.Empty;

			// The interpolation index is shared by reference across all points, so each spline
			// search starts where the last one ended. The first failure returns false and leaves
			// the outputs partly filled.
			int currentTrajectoryInterpolationIndex = 0;
			for (int i = 0; i < countOfPoints; i++)
				if (!OrientateNormalToTrajectory(xValues[i], yValues[i], zValues[i],
					                                gpsTimes[i], normalsX[i], normalsY[i], normalsZ[i],
					                                trajectorySpline, ref currentTrajectoryInterpolationIndex,
					                                out orientatedNormalsX[i], out orientatedNormalsY[i], out orientatedNormalsZ[i],
					                                out errorMessage))
					return false;

			return true;
		}

		public static bool OrientateNormalToTrajectory(
			double x, double y, double z, double gpsTime,
			double normalX, double normalY, double normalZ,
			CubicHermiteSpline<GeoXYZDataPoint> trajectorySpline,
			ref int interpolationStartingIndex,
			out double orientatedNormalX, out double orientatedNormalY, out double orientatedNormalZ,
			out string errorMessage)
		{
			GeoXYZDataPoint currentTrajectorPoint;
			if (!trajectorySpline.Interpolate(gpsTime, ref interpolationStartingIndex, out currentTrajectorPoint, out errorMessage, true))
			{
				orientatedNormalX = orientatedNormalY = orientatedNormalZ = 0.0;
				return false;
			}

			OrientateNormalToTrajectory(x, y, z,
				                               normalX, normalY, normalZ,
				                               currentTrajectorPoint.X, currentTrajectorPoint.Y, currentTrajectorPoint.Z,
				                               out orientatedNormalX,out orientatedNormalY,out orientatedNormalZ);

			return true;
		}

		public static void OrientateNormalToTrajectory(double x, double y, double z,
													   double normalX, double normalY, double normalZ,
													   double trajectoryX, double trajectoryY, double trajectoryZ,
													   out double orientatedNormalX, out double orientatedNormalY, out double orientatedNormalZ)
		{
			// The vector runs from the trajectory to the point. An angle below 90° with it means
			// the normal points away from the trajectory, so the normal is negated. At exactly 90°
			// it is kept.
			double pointToTrajectoryVectorX = x - trajectoryX;
			double pointToTrajectoryVectorY = y - trajectoryY;
			double pointToTrajectoryVectorZ = z - trajectoryZ;
			double pointToTrajectoryVectorMagnitude =
				PointUtilities.Norm(pointToTrajectoryVectorX, pointToTrajectoryVectorY, pointToTrajectoryVectorZ);
			double normalMagnitude = PointUtilities.Norm(normalX, normalY, normalZ);
			double angleBetweenPointTrajectoryAndNormals =
				PointUtilities.AngleBetween(
					pointToTrajectoryVectorX, pointToTrajectoryVectorY, pointToTrajectoryVectorZ, pointToTrajectoryVectorMagnitude,
					normalX, normalY, normalZ, normalMagnitude);

			if (angleBetweenPointTrajectoryAndNormals < s_Rad90deg)
			{
				orientatedNormalX = normalX * -1;
				orientatedNormalY = normalY * -1;
				orientatedNormalZ = normalZ * -1;
			}
			else
			{
				orientatedNormalX = normalX;
				orientatedNormalY = normalY;
				orientatedNormalZ = normalZ;
			}
		}
	}
}
