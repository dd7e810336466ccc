using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;

namespace GarviTor.Spatial.Transformations
{
    /// <summary>
    /// Permits optimisation of various point transformations with parameters only needing to be computed once per timestamp.
    /// Used in horizontal alignment and georeferencing
    /// </summary>
    public class CoarseAndFineXYTransformer
    {
        /// <summary>
        /// R1C1 value for XY element of Coarse Transformation
        /// </summary>
        private readonly double m_CoarseRotationR1C1;

        /// <summary>
        /// R1C2 value for XY element of Coarse Transformation
        /// </summary>
        private readonly double m_CoarseRotationR1C2;

        /// <summary>
        /// R2C1 value for XY element of Coarse Transformation
        /// </summary>
        private readonly double m_CoarseRotationR2C1;

        /// <summary>
        /// R2C2 value for XY element of Coarse Transformation
        /// </summary>
        private readonly double m_CoarseRotationR2C2;

        /// <summary>
        /// X value for XY element of Coarse Transformation
        /// </summary>
        private readonly double m_CoarseTranslationX;

        /// <summary>
        /// Y value for XY element of Coarse Transformation
        /// </summary>
        private readonly double m_CoarseTranslationY;
        
        /// <summary>
        /// R1C1 value for XY element of Fine Transformation
        /// </summary>
        private readonly double m_FineRotationR1C1;

        /// <summary>
        /// R1C2 value for XY element of Fine Transformation
        /// </summary>
        private readonly double m_FineRotationR1C2;

        /// <summary>
        /// R2C1 value for XY element of Fine Transformation
        /// </summary>
        private readonly double m_FineRotationR2C1;

        /// <summary>
        /// R2C2 value for XY element of Fine Transformation
        /// </summary>
        private readonly double m_FineRotationR2C2;

        /// <summary>
        /// X value for XY element of Fine Transformation
        /// </summary>
        private readonly double m_FineTranslationX;

        /// <summary>
        /// Y value for XY element of Fine Transformation
        /// </summary>
        private readonly double m_FineTranslationY;
        
        /// <summary>
        /// Takes a coarse XY rotation angle (from metadata) and a fine xy rotation matrix (calculated in horizontal alignment)
        /// Point transformations occur in order coarse first, fine second.
        /// </summary>
        /// <param name="coarseXYRotationAngleRadians">Metadata-stored rotation angle in XY and translations in XY.</param>
        /// <param name="coarseTranslationX"></param>
        /// <param name="coarseTranslationY"></param>
        /// <param name="fineXYRotationMatrix">Calculated fine rotation matrix.  Converted into XY rotationR1C1</param>
        public CoarseAndFineXYTransformer(double coarseXYRotationAngleRadians, double coarseTranslationX, double coarseTranslationY, Matrix<double> fineXYRotationMatrix)
        {
            // Standard 2D rotation matrix [cos -sin; sin cos], counter-clockwise for a positive
            // angle, built from the negated metadata angle.
            var cosAngle = Trig.Cos(-coarseXYRotationAngleRadians);
            var sinAngle = Trig.Sin(-coarseXYRotationAngleRadians);

            m_CoarseRotationR1C1 = cosAngle;
            m_CoarseRotationR1C2 = -sinAngle;
            m_CoarseRotationR2C1 = sinAngle;
            m_CoarseRotationR2C2 = cosAngle;
            m_CoarseTranslationX = coarseTranslationX;
            m_CoarseTranslationY = coarseTranslationY;

            // The fine matrix is read as a 4x4 homogeneous transform: the upper-left 2x2 is the
            // rotation and column 3 holds the translation, so a matrix smaller than 4 columns
            // throws.
            m_FineRotationR1C1 = fineXYRotationMatrix[0, 0];
            m_FineRotationR1C2 = fineXYRotationMatrix[0, 1];
            m_FineRotationR2C1 = fineXYRotationMatrix[1, 0];
            m_FineRotationR2C2 = fineXYRotationMatrix[1, 1];

            m_FineTranslationX = fineXYRotationMatrix[0, 3];
            m_FineTranslationY = fineXYRotationMatrix[1, 3];
        }

        /// <summary>
        /// Performs a coarse and fine transformation of a point set provided as X and Y variables.
        /// </summary>
        /// <param name="x">Original X value</param>
        /// <param name="y">Original Y value</param>
        /// <param name="transformedX">Transformed X value</param>
        /// <param name="transformedY">Transformed Y value</param>
        public void Transform(double x, double y, out double transformedX, out double transformedY)
        {         
            //Coarse 
            var coarseQuadX = CoarseAlignX(x, y);
            // Both coarse outputs are computed from the original x and y before the fine step, so
            // neither axis reads an already-transformed value.
            var coarseQuadY = CoarseAlignY(x, y);

            //Fine
            transformedX = FineAlignX(coarseQuadX, coarseQuadY);
            // Fine is applied to the coarse result, and the order matters because the two
            // transforms do not commute in general.
            transformedY = FineAlignY(coarseQuadX, coarseQuadY);
        }

        /// <summary>
        /// Calculate the Coarse Alignment of a given point (R1).
        /// Note: Negation of rotation and translation is due to having come from metadata, prior to this step.
        /// Rotation/Translation from metadata should be the exact opposite of trajectory generated points after alignment.
        /// </summary>
        /// <param name="x">X value of point</param>
        /// <param name="y">Y value of point</param>
        /// <returns>Transformed X value</returns>
        public double CoarseAlignX(double x, double y)
        {
            // The translation is subtracted after rotating, not added, so the coarse step is
            // rotate then shift by minus the stored offset.
            return m_CoarseRotationR1C1 * x + m_CoarseRotationR1C2 * y - m_CoarseTranslationX;
        }

        /// <summary>
        /// Calculate the Coarse Alignment of a given point (R2).
        /// Note: Negation of rotation and translation is due to having come from metadata, prior to this step.
        /// Rotation/Translation from metadata should be the exact opposite of trajectory generated points after alignment.
        /// </summary>
        /// <param name="x">X value of point</param>
        /// <param name="y">Y value of point</param>
        /// <returns>Transformed Y value</returns>
        public double CoarseAlignY(double x, double y)
        {
            return m_CoarseRotationR2C1 * x + m_CoarseRotationR2C2 * y - m_CoarseTranslationY;
        }
        
        /// <summary>
        /// Calculate the Fine Alignment of a point (R1).  No negation is involved here, it is the true direction of OR input.
        /// </summary>
        /// <param name="x">X value of point</param>
        /// <param name="y">Y value of point</param>
        /// <returns>Transformed X value</returns>
        public double FineAlignX(double x, double y)
        {
            // Unlike the coarse step, the fine translation is added.
            return (m_FineRotationR1C1 * x + m_FineRotationR1C2 * y) + m_FineTranslationX;
        }

        /// <summary>
        /// Calculate the Fine Alignment of a point (R2).  No negation is involved here, it is the true direction of OR input.
        /// </summary>
        /// <param name="x">X value of point</param>
        /// <param name="y">Y value of point</param>
        /// <returns>Transformed Y value</returns>
        public double FineAlignY(double x, double y)
        {
            return (m_FineRotationR2C1 * x + m_FineRotationR2C2 * y) + m_FineTranslationY;
        }

    }
}
