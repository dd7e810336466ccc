using System;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Spatial.Euclidean;
using MathNet.Spatial.Units;
using GarviTor.Spatial.PointClouds;

namespace GarviTor.Spatial
{
	/// <summary>
	/// This class represents a point in euclidean space.
	/// </summary>
	public class GeoXYZDataPoint : IBasePoint, ICloneablePoint<GeoXYZDataPoint>
	{
		// Private member variables

		/// <summary>
		/// The norm
		/// </summary>
		private double? m_Norm;

		/// <summary>
		/// The norm squared
		/// </summary>
		private double? m_Norm2;

		/// <summary>
		/// The theta
		/// </summary>
		private Angle? m_Theta;

		/// <summary>
		/// The phi
		/// </summary>
		private Angle? m_Phi;

		/// <summary>
		/// The x
		/// </summary>
		private double m_X;

		/// <summary>
		/// The y
		/// </summary>
		private double m_Y;

		/// <summary>
		/// The z
		/// </summary>
		private double m_Z;

		// Public member variables

		/// <summary>
		/// Gets or sets the x.
		/// </summary>
		/// <value>The x.</value>
		public double X { get { return m_X; } set { m_X = value; ClearCalculatedValues(); } }

		/// <summary>
		/// Gets or sets the y.
		/// </summary>
		/// <value>The y.</value>
		public double Y { get { return m_Y; } set { m_Y = value; ClearCalculatedValues(); } }

		/// <summary>
		/// Gets or sets the z.
		/// </summary>
		/// <value>The z.</value>
		public double Z { get { return m_Z; } set { m_Z = value; ClearCalculatedValues(); } }

		/// <summary>
		/// Initializes a new instance of the <see cref="GeoXYZDataPoint"/> class.
		/// </summary>
		public GeoXYZDataPoint()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="GeoXYZDataPoint"/> class.
		/// </summary>
		/// <param name="x">The x coordinate.</param>
		/// <param name="y">The y coordinate.</param>
		/// <param name="z">The z coordinate.</param>
		public GeoXYZDataPoint(double x, double y, double z)
		{
			// Constructor assignments need no cache reset because the cached norm and angles start
			// empty.
			X = x;
			Y = y;
			Z = z;
		}

		#region Operator Overloads
		/// <summary>
		/// Negation operator
		/// </summary>
		/// <param name="a">A.</param>
		public static GeoXYZDataPoint operator -(GeoXYZDataPoint a)
		{
			// Every operator returns a new point and leaves its operands unchanged.
			return new GeoXYZDataPoint(-a.X, -a.Y, -a.Z);
		}

		/// <summary>
		/// Additon operator
		/// </summary>
		/// <param name="a">The first value.</param>
		/// <param name="b">The second value.</param>
		public static GeoXYZDataPoint operator +(GeoXYZDataPoint a, IBasePoint b)
		{
			// The right operand may be any IBasePoint, but the result is always a GeoXYZDataPoint.
			return new GeoXYZDataPoint(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
		}

		/// <summary>
		/// Subtract operator
		/// </summary>
		/// <param name="a">The first value.</param>
		/// <param name="b">The second value.</param>
		public static GeoXYZDataPoint operator -(GeoXYZDataPoint a, IBasePoint b)
		{
			return new GeoXYZDataPoint(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
		}

		/// <summary>
		/// Multiple operator
		/// </summary>
		/// <param name="a">The first value.</param>
		/// <param name="b">The second value.</param>
		public static GeoXYZDataPoint operator *(GeoXYZDataPoint a, double b)
		{
			return new GeoXYZDataPoint(a.X * b, a.Y * b, a.Z * b);
		}

		/// <summary>
		/// Division operator
		/// </summary>
		/// <param name="a">The first value.</param>
		/// <param name="b">The second value.</param>
		public static GeoXYZDataPoint operator /(GeoXYZDataPoint a, double b)
		{
			// Dividing multiplies by the reciprocal, so (2, 4, 6) / 2 becomes (2, 4, 6) * 0.5 =
			// (1, 2, 3). A divisor of 0 gives infinite or NaN components rather than an exception.
			double factor = 1.0 / b;
			return a * factor;
		}

		/// <summary>
		/// Addition operator
		/// </summary>
		/// <param name="a">The first value.</param>
		/// <param name="b">The second value.</param>
		public static GeoXYZDataPoint operator +(GeoXYZDataPoint a, double b)
		{
			// The scalar is added to every component: (1, 2, 3) + 1 = (2, 3, 4).
			return new GeoXYZDataPoint(a.X + b, a.Y + b, a.Z + b);
		}

		/// <summary>
		/// subtraction operator
		/// </summary>
		/// <param name="a">The first value.</param>
		/// <param name="b">The second value.</param>
		public static GeoXYZDataPoint operator -(GeoXYZDataPoint a, double b)
		{
			// Scalar subtraction reuses scalar addition with the negated value.
			return a + -b;
		}

		/// <summary>
		/// Reverse Multiplication operator
		/// </summary>
		/// <param name="b">The first value.</param>
		/// <param name="a">The second value.</param>
		public static GeoXYZDataPoint operator *(double b, GeoXYZDataPoint a)
		{
			return a * b;
		}

		/// <summary>
		/// Transformation operator for a rotation matrix
		/// </summary>
		/// <returns>The transformed point</returns>
		/// <param name="R">The first value.</param>
		/// <param name="a">The second value.</param>
		public static GeoXYZDataPoint operator *(Matrix<double> R, GeoXYZDataPoint a)
		{
			// Delegates to Transform, so R has to be a 4x4 matrix; a 3x3 rotation matrix throws
			// ArgumentException.
			return a.Transform(R);
		}
		#endregion Operator Overloads

		#region Hidden Base Operations
		/// <summary>
		/// Adds the specified point to this
		/// </summary>
		/// <returns>The result of adding the points together</returns>
		/// <param name="point">The other point.</param>
		public GeoXYZDataPoint Add(IBasePoint point)
		{
			return this + point;
		}

		/// <summary>
		/// Subtracts the specified point from this
		/// </summary>
		/// <returns>The result of subtracting the passed point.</returns>
		/// <param name="point">The other point.</param>
		public GeoXYZDataPoint Subtract(IBasePoint point)
		{
			return this - point;
		}

		/// <summary>
		/// Multiplies this point by the scalar
		/// </summary>
		/// <returns>The result of multipyling this point with the scalar.</returns>
		/// <param name="scalar">The other point</param>
		public GeoXYZDataPoint Multiply(double scalar)
		{
			return this * scalar;
		}

		/// <summary>
		/// Divides this point by the scalar
		/// </summary>
		/// <returns>The result of dividing this point with the scalar.</returns>
		/// <param name="scalar">The other point.</param>
		public GeoXYZDataPoint Divide(double scalar)
		{
			return this / scalar;
		}

		/// <summary>
		/// Sets the xyz.
		/// </summary>
		/// <param name="x">The x coordinate.</param>
		/// <param name="y">The y coordinate.</param>
		/// <param name="z">The z coordinate.</param>
		public void SetXYZ(double x, double y, double z)
		{
			// Setting X, Y or Z through their properties resets the cached norm, theta and
			// phi, and so does this method.
			X = x;
			Y = y;
			Z = z;
			ClearCalculatedValues();
		}

		/// <summary>
		/// Gets the norm of the point squared.
		/// </summary>
		/// <returns>The norm of the point squared.</returns>
		public double Norm2()
		{
			// The squared norm is computed once and reused until a coordinate changes.
			if (!m_Norm2.HasValue)
				m_Norm2 = (X * X + Y * Y + Z * Z);
			return m_Norm2.Value;
		}

		/// <summary>
		/// Gets the norm (magnitude) of the point.
		/// </summary>
		/// <returns>The norm (magnitude) of the point.</returns>
		public double Norm()
		{
			// Built on the cached squared norm, so the first call fills both caches.
			if (!m_Norm.HasValue)
				m_Norm = Math.Sqrt(Norm2());
			return m_Norm.Value;
		}

		/// <summary>
		/// Clone the instance
		/// </summary>
		/// <returns>The copy</returns>
		public GeoXYZDataPoint Clone()
		{
			return new GeoXYZDataPoint(X, Y, Z);
		}

		/// <summary>
		/// Clone the instance at new point location
		/// </summary>
		/// <returns>The copy</returns>
		/// <param name="point">The location for the new point</param>
		public GeoXYZDataPoint CloneAt(IBasePoint point)
		{
			return CloneAt(point.X, point.Y, point.Z);
		}

		/// <summary>
		/// Clone the instance at new point location
		/// </summary>
		/// <returns>The copy</returns>
		/// <param name="x">The new x</param>
		/// <param name="y">The new y</param>
		/// <param name="z">The new z</param>
		public GeoXYZDataPoint CloneAt(double x, double y, double z)
		{
			return new GeoXYZDataPoint(x, y, z);
		}
		#endregion Hidden Base Operations

		/// <summary>
		/// Equality check
		/// </summary>
		/// <param name="other">The other.</param>
		public bool Equals(GeoXYZDataPoint other)
		{
			if (other == null)
				return false;
			if (ReferenceEquals(this, other))
				return true;
			// Coordinates must match exactly. A point holding NaN equals only itself as the same
			// instance.
			return X == other.X && Y == other.Y && Z == other.Z;
		}

		/// <summary>
		/// Transforms the point by a 4x4 transformation matrix
		/// </summary>
		/// <returns>The transformed point</returns>
		/// <param name="transformationMatrix">A 4x4 transformation matrix.</param>
		/// <exception cref="System.ArgumentException"></exception>
		/// <remarks>The general transformation matrix should be of the form
		/// R R R T
		/// R R R T
		/// R R R T
		/// S S S 1
		/// where R is a rotation part, T is a translation part and S is a  scaling part</remarks>
		public GeoXYZDataPoint Transform(Matrix<double> transformationMatrix)
		{
			if (transformationMatrix.RowCount != 4 || transformationMatrix.ColumnCount != 4)
				throw new ArgumentException(String.Format("A {0}x{1} matrix is not in the correct 4x4 transformation matrix format", transformationMatrix.RowCount, transformationMatrix.ColumnCount));

			// Only the first three rows are applied, and the result is not divided by a
			// homogeneous term, so the bottom row has no effect. With an identity rotation and a
			// last column of (1, 2, 3), the origin maps to (1, 2, 3).
			return new GeoXYZDataPoint(
				transformationMatrix[0, 0] * X + transformationMatrix[0, 1] * Y + transformationMatrix[0, 2] * Z + transformationMatrix[0, 3],
				transformationMatrix[1, 0] * X + transformationMatrix[1, 1] * Y + transformationMatrix[1, 2] * Z + transformationMatrix[1, 3],
				transformationMatrix[2, 0] * X + transformationMatrix[2, 1] * Y + transformationMatrix[2, 2] * Z + transformationMatrix[2, 3]);
		}

		/// <summary>
		/// Calculates the angle between this point and the specified point.
		/// </summary>
		/// <param name="point">The other point.</param>
		public double AngleBetween(GeoXYZDataPoint point)
		{
			// This is the dot product. The result is in radians: (1, 0, 0) and (0, 1, 0) give a
			// dot of 0 and an angle of π/2. A zero-length point divides by zero and yields NaN.
			double magnitude = X * point.X + Y * point.Y + Z * point.Z;
			return Math.Acos(magnitude / (Norm() * point.Norm()));
		}

		/// <summary>
		/// Equality check
		/// </summary>
		/// <param name="obj">The other.</param>
		public override bool Equals(object obj)
		{
			// Anything that is not a GeoXYZDataPoint, including null, compares unequal.
			return Equals(obj as GeoXYZDataPoint);
		}

		/// <summary>
		/// Override of hashcode
		/// </summary>
		public override int GetHashCode()
		{
			// Overflow in the multiply-add is meant to wrap. Hashing the same exact coordinates
			// that Equals checks keeps equal points on equal hashes.
			unchecked
			{
				int hash = 17;
				hash = hash * 23 + X.GetHashCode();
				hash = hash * 23 + Y.GetHashCode();
				hash = hash * 23 + Z.GetHashCode();
				return hash;
			}
		}

		/// <summary>
		/// Gets the theta.
		/// </summary>
		/// <returns>The theta.</returns>
		public Angle Theta()
		{
			if (!m_Theta.HasValue)
				m_Theta = PointUtilities.CalculateTheta(this);
			return m_Theta.Value;
		}

		/// <summary>
		/// Gets the phi.
		/// </summary>
		/// <returns>The phi.</returns>
		public Angle Phi()
		{
			if (!m_Phi.HasValue)
				m_Phi = PointUtilities.CalculatePhi(this);
			return m_Phi.Value;
		}

		/// <summary>
		/// Clears the calculated values on modification.
		/// </summary>
		private void ClearCalculatedValues()
		{
			// All four caches derive from X, Y and Z, so they are cleared together.
			m_Norm = null;
			m_Norm2 = null;
			m_Theta = null;
			m_Phi = null;
		}
	}

	/// <summary>
	/// Comparer.
	/// </summary>
	public class GeoXYZToleranceComparer : System.Collections.IComparer
	{
		/// <summary>
		/// The tolerance
		/// </summary>
		private readonly double m_Tolerance;

		/// <summary>
		/// Initializes a new instance of the <see cref="GeoXYZToleranceComparer"/> class.
		/// </summary>
		/// <param name="tolerance">The tolerance.</param>
		public GeoXYZToleranceComparer(double tolerance = 0.0)
		{
			// The tolerance is inclusive. A value of 0 requires exact matches, and a negative
			// value makes every distinct pair compare unequal.
			m_Tolerance = tolerance;
		}

		/// <summary>
		/// Compares the two objects
		/// </summary>
		/// <returns>0 if they equal, -1 if not.</returns>
		/// <param name="first">First.</param>
		/// <param name="second">Second.</param>
		public int Compare(object first, object second)
		{
			// Two nulls count as equal, unlike PointCloudPointToleranceComparer, which returns -1
			// for any null.
			if (first == null && second == null)
				return 0;
			if (first == second)
				return 0;

			// A null or non-GeoXYZDataPoint on either side returns -1.
			var objectOne = first as GeoXYZDataPoint;
			if (objectOne == null)
				return -1;

			var objectTwo = second as GeoXYZDataPoint;
			if (objectTwo == null)
				return -1;

			// Compare the positions
			if (Math.Abs(objectOne.X - objectTwo.X) <= m_Tolerance &&
				Math.Abs(objectOne.Y - objectTwo.Y) <= m_Tolerance &&
				Math.Abs(objectOne.Z - objectTwo.Z) <= m_Tolerance)
				return 0;

			// The position test checks each axis on its own, so the match region is a box. With
			// tolerance 0.01, (0, 0, 0) and (0.01, 0.01, 0.01) compare as 0 though they are about
			// 0.017 apart. Only 0 and -1 are ever returned, so this suits equality tests, not
			// sorting.
			return -1;
		}
	}
}
