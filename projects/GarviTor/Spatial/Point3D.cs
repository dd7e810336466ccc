/*
 * Defines the coordinate, norm and spherical-angle members that point types share, and a generic
 * extension whose cloning and arithmetic methods return the implementing type T.
 */
using MathNet.Numerics.LinearAlgebra;
using MathNet.Spatial.Euclidean;
using MathNet.Spatial.Units;

namespace GarviTor.Spatial
{
    public interface IBasePoint
    {
        double X { get; set; }
        double Y { get; set; }
        double Z { get; set; }

        void SetXYZ(double x, double y, double z);
        double Norm();
        double Norm2();
        Angle Theta(); // azimuthe.g. http://astronomy.swin.edu.au/cosmos/S/Spherical+Coordinate+System
        Angle Phi(); // elevation e.g. http://astronomy.swin.edu.au/cosmos/S/Spherical+Coordinate+System
    }

    /// <summary>
    /// T is covariant, so an ICloneablePoint of a derived point type can be used where one of a
    /// base type is expected.
    /// </summary>
    public interface ICloneablePoint<out T> : IBasePoint
    {
        T Clone();
        T CloneAt(IBasePoint point);
        T CloneAt(double x, double y, double z);
        T Add(IBasePoint point);
        T Subtract(IBasePoint point);
        T Multiply(double scalar);
        T Divide(double scalar);
    }
}
