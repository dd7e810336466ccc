/*
 * Static helpers for point geometry. They translate points, apply 4×4 row-major affine or
 * perspective matrices to coordinates or to points, compute spherical angles from Cartesian
 * coordinates, and compute vector norms. The generic forms either return a new point through
 * CloneAt or update a point through SetXYZ, and they leave the arithmetic to the coordinate
 * overloads.
 */
using MathNet.Numerics.LinearAlgebra;
using MathNet.Spatial.Units;
using System;

namespace GarviTor.Spatial.PointClouds
{
	public static class PointUtilities
	{
		#region Transforms

		public static T TranslateBy<T>(T point, Vector<double> vector) where T : ICloneablePoint<T>
		{
			return point.CloneAt(
				point.X + vector[ 0 ],
				point.Y + vector[ 1 ],
				point.Z + vector[ 2 ] );
		}

		public static void TranslateBy(double x, double y, double z, Vector<double> vector, out double dX, out double dY, out double dZ)
		{
			dX = x + vector[ 0 ];
			dY = y + vector[ 1 ];
			dZ = z + vector[ 2 ];
		}

		public static void InPlaceTranslateBy(double xTranslation, double yTranslation, double zTranslation, ref double x, ref double y, ref double z)
		{
			x = x + xTranslation;
			y = y + yTranslation;
			z = z + zTranslation;
		}

		public static T TransformBy<T>(T point, Matrix<double> matrix) where T : ICloneablePoint<T>
		{
			double x, y, z;
			TransformBy(point.X, point.Y, point.Z, matrix, out x, out y, out z);
			return point.CloneAt( x, y, z);
		}

		/// <summary>
		/// Treats the matrix as row-major affine with the translation in column 3, so a matrix with
		/// [0,3] = 5 moves x by 5. The bottom row is not used, and only a 4×4 matrix is accepted.
		/// </summary>
		public static void TransformBy(double x, double y, double z, Matrix<double> matrix, out double dX, out double dY, out double dZ)
		{
			if (matrix.ColumnCount != 4 || matrix.RowCount != 4)
			{
				throw new ArgumentException("matrix");
			}
			dX = x * matrix[ 0, 0 ] + y * matrix[ 0, 1 ] + z * matrix[ 0, 2 ] + matrix[ 0, 3 ];
			dY = x * matrix[ 1, 0 ] + y * matrix[ 1, 1 ] + z * matrix[ 1, 2 ] + matrix[ 1, 3 ];
			dZ = x * matrix[ 2, 0 ] + y * matrix[ 2, 1 ] + z * matrix[ 2, 2 ] + matrix[ 2, 3 ];
		}

		public static void TransformBy(Matrix<double> matrix, ref double x, ref double y, ref double z)
		{
			double dx, dy, dz;
			TransformBy(x, y, z, matrix, out dx, out dy, out dz);
			x = dx;
			y = dy;
			z = dz;
		}

		public static void InPlaceTransformBy<T>(T point, Matrix<double> matrix) where T : IBasePoint
		{
			double x, y, z;
			TransformBy(point.X, point.Y, point.Z, matrix, out x, out y, out z);
			point.SetXYZ(x, y, z);
		}

		/// <summary>
		/// Uses only the upper-left 3×3 block and ignores translation, so any matrix of at least
		/// 3×3 is accepted.
		/// </summary>
		public static void RotateBy(double x, double y, double z, Matrix<double> matrix, out double dX, out double dY, out double dZ)
		{
			if (matrix.ColumnCount < 3 || matrix.RowCount < 3)
			{
				throw new ArgumentException("matrix");
			}
			dX = x * matrix[ 0, 0 ] + y * matrix[ 0, 1 ] + z * matrix[ 0, 2 ];
			dY = x * matrix[ 1, 0 ] + y * matrix[ 1, 1 ] + z * matrix[ 1, 2 ];
			dZ = x * matrix[ 2, 0 ] + y * matrix[ 2, 1 ] + z * matrix[ 2, 2 ];
		}

		public static T PerspectiveTransformBy<T>(T point, Matrix<double> matrix) where T : ICloneablePoint<T>
		{
			if (matrix.ColumnCount != 4 || matrix.RowCount != 4)
			{
				throw new ArgumentException("matrix");
			}
			// The homogeneous w comes from the bottom row, and the affine result is divided by it.
			// A w of zero gives infinities or NaN under double arithmetic.
			var newW = point.X * matrix[ 3, 0 ] + point.Y * matrix[ 3, 1 ] + point.Z * matrix[ 3, 2 ] + matrix[ 3, 3 ];
			var newPoint = TransformBy(point, matrix);
			newPoint.X /= newW;
			newPoint.Y /= newW;
			newPoint.Z /= newW;
			return newPoint;
		}

		#endregion

		#region Angular

		public static Angle CalculateTheta<T>(this T point) where T : IBasePoint
		{
			return CalculateTheta(point.Z, point.Norm());
		}

		/// <summary>
		/// Gives the polar angle from the +Z axis. A point (0, 0, 2) with norm 2 gives acos(1) = 0,
		/// and a point in the XY plane gives 90°. A zero norm returns 90° instead of dividing by
		/// zero.
		/// </summary>
		public static Angle CalculateTheta(double z, double normal)
		{
			return (normal == 0) ? Angle.FromDegrees(90) : Angle.FromRadians(Math.Acos(z / normal));
		}

		/// <summary>
		/// Uses the east counter-clockwise convention.
		/// </summary>
		public static Angle CalculatePhi<T>(this T point) where T : IBasePoint
		{
			return CalculatePhiEastCounterClockwise(point.X, point.Y);
		}

		/// <summary>
		/// Passes the arguments to Atan2 swapped, which gives the angle from +y toward +x: (1, 0)
		/// gives 90°. Results lie in (-180°, 180°].
		/// </summary>
		public static Angle CalculatePhi(double x, double y)
		{
			return Angle.FromRadians(Math.Atan2(x, y));
		}

		/// <summary>
		/// Computes Atan2(-y, x), the angle from +x measured clockwise, so (0, 1) gives -90°.
		/// </summary>
		public static Angle CalculatePhiEastClockwise(double x, double y)
		{
			return CalculatePhi(-y, x);
		}

		/// <summary>
		/// Computes Atan2(y, x), the usual angle from +x counter-clockwise, so (0, 1) gives 90°.
		/// </summary>
		public static Angle CalculatePhiEastCounterClockwise(double x, double y)
		{
			return CalculatePhi(y, x);
		}

		/// <summary>
		/// Gives the elevation above the XY plane, the complement of CalculateTheta. (0, 0, 2) with
		/// norm 2 gives 90°, and a zero norm gives 0°.
		/// </summary>
		public static Angle CalculateAltitude(double z, double normal)
		{
			return (normal == 0) ? Angle.FromDegrees(0) : Angle.FromRadians(Math.Asin(z/normal));
		}

		#endregion

		#region Projections

		public static void PerformEquirectangularProjection<T>(this T point, out double theta, out double phi) where T : IBasePoint
		{
			theta = point.Theta().Radians;
			phi = point.Phi().Radians;
		}
		#endregion

		#region Maths
		/// <summary>
		/// The caller supplies both norms, so they must belong to the two vectors. The result is in
		/// radians, within [0, π].
		/// </summary>
		public static double AngleBetween(double xA, double yA, double zA, double normA, double xB, double yB, double zB, double normB)
		{
			return Math.Acos((xA * xB + yA * yB + zA * zB) / (normA * normB));
		}

		public static double Norm(double x, double y, double z)
		{
			return Math.Sqrt(x * x + y * y + z * z);
		}

		/// <summary>
		/// Skips the square root, which is enough when only comparing lengths.
		/// </summary>
		public static double SqNorm(double x, double y, double z)
		{
			return x * x + y * y + z * z;
		}
		#endregion
	}
}
