using System.Numerics;

namespace GarviTor.Spatial.LeverArms
{
    /// <summary>
    /// This class contains helper functions for applying quaternion rotations to lever arms, and applying lever arms to xyz coordinates.  Note that the methods are static and stateless, so it is not strictly required to create an instance of this class. 
    /// </summary>
    public class QuaternionLeverArms
    {
        /// <summary>
        /// Apply the given quaternion rotation to the input lever arms to get rotated lever arms.
        /// </summary>
        /// <param name="leverArms">The original/sensor based lever arms.  Can not be null.</param>
        /// <param name="rotation">The input rotation.  For example, this could be a trajectory quaternion.</param>
        /// <param name="rotatedLeverArms">The lever arms once rotated.  Will be null if the return value is false.</param>
        /// <param name="errorMessage">Blank on success, otherwise a message describing the issue.</param>
        /// <returns>True on success, otherwise false.</returns>
        public static bool RotateLeverArms(GeoXYZDataPoint leverArms, Quaternion rotation, out GeoXYZDataPoint rotatedLeverArms, out string errorMessage)
        {
            // Only the lever arm is checked here; the quaternion is a value type, so it is always
            // present.
            if (leverArms == null)
            {
                errorMessage = "Cannot apply null lever arms.";
                rotatedLeverArms = null;
                return false;
            }

            // Converting to float cuts precision to about 7 significant digits; the rotation is
            // done in single precision even though the inputs are double.
            var rotatedArms = Vector3.Transform(new Vector3((float)leverArms.X, (float)leverArms.Y, (float)leverArms.Z), rotation);

            rotatedLeverArms = new GeoXYZDataPoint(rotatedArms.X, rotatedArms.Y, rotatedArms.Z);
            errorMessage = "";
            return true;
        }

        /// <summary>
        /// Applys the given rotation to the lever arms, and then add the rotated lever arms to the original point to get a shifted point.
        /// </summary>
        /// <param name="originalPoint">The original point, can not be null.</param>
        /// <param name="leverArms">The original lever arms / sensor lever arms.  Can not be null.</param>
        /// <param name="rotation">The rotation to apply - for example, this could be a quaternion.</param>
        /// <param name="shiftedPoint">The shifted point, will be null if the return value is false.</param>
        /// <param name="errorMessage">Blank in case of success, else a string describie the error.</param>
        /// <returns>True on success, otherwise false.</returns>
        public static bool RotateAndApplyLeverArms(GeoXYZDataPoint originalPoint, GeoXYZDataPoint leverArms,
            Quaternion rotation, out GeoXYZDataPoint shiftedPoint, out string errorMessage)
        {
            // Set before any check so the out parameter is null on every failure path.
            shiftedPoint = null;
            if (originalPoint == null)
            {
                errorMessage = "Point to apply lever arms to can not be null.";
                return false;
            }
            if(!RotateLeverArms(leverArms, rotation, out var rotatedLeverArms, out errorMessage))
            {
                return false;
            }

            // Relies on the addition operator that GeoXYZDataPoint defines.
            shiftedPoint = originalPoint + rotatedLeverArms;
            errorMessage = "";
            return true;
        }
    }
}
