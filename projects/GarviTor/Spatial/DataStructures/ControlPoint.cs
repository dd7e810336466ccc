/*
 * Pairs a name with a 3D position and lets a transformation matrix be applied with matrix * point.
 * The operator changes the point's own Position and returns that same instance rather than a new
 * one.
 */
namespace GarviTor.Spatial.DataStructures
{
    public class ControlPoint
    {
        public string Name { get; private set; }
        public GeoXYZDataPoint Position { get; private set; }

        public ControlPoint(string name, GeoXYZDataPoint position)
        {
            Name = name;
            Position = position;
        }

        public ControlPoint(string name, double x, double y, double z)
        {
            Name = name;
            Position = new GeoXYZDataPoint(x, y, z);
        }

        /// <summary>
        /// The order of transformation matters here,
        /// due to the matrices themselves being non-commutative.
        /// </summary>
        public static ControlPoint operator *(MathNet.Numerics.LinearAlgebra.Matrix<double> transformationMatrix, ControlPoint controlPoint)
        {
            return  controlPoint.Transform(transformationMatrix);
        }

        private ControlPoint Transform(MathNet.Numerics.LinearAlgebra.Matrix<double> transformationMatrix)
        {
            // Position is replaced in place, so every reference to this ControlPoint sees the
            // transformed value, including the right operand of the * operator.
            Position = transformationMatrix * Position;
            return this;
        }
    }
}
