// GarviTor.PCL.ICP: the 2D ICP that GarviTor.Spatial.ICP.DllWrapper imports.
#include "Common.h"
#include "Registration.h"

// Aligns the source points onto the target points in the plane. transformMatrix receives the
// 4x4 transformation in row-major order.
GARVITOR_EXPORT BOOL32 ICP2D(const double *targetX, const double *targetY, const double *sourceX, const double *sourceY,
                             int pointCount, int maxIterations, double fitnessEpsilon, double transformationEpsilon,
                             double transformationRotationEpsilon, double maxCorrespondenceDistance, int transformEstimationType,
                             double *transformMatrix, double *fitnessScore, int *iterations, int *correspondences)
{
    try
    {
        std::vector<double> zeros(pointCount, 0.0);
        garvitor::IcpSettings settings;
        settings.maxIterations = maxIterations;
        settings.fitnessEpsilon = fitnessEpsilon;
        settings.translationEpsilon = transformationEpsilon;
        settings.rotationEpsilon = transformationRotationEpsilon;
        settings.maxCorrespondenceDistance = maxCorrespondenceDistance;
        settings.estimationType = transformEstimationType;
        garvitor::IcpResult result;
        bool converged = garvitor::RunIcp(targetX, targetY, zeros.data(), pointCount, sourceX, sourceY, zeros.data(), pointCount,
                                          settings, result);
        std::copy(result.transform, result.transform + 16, transformMatrix);
        *fitnessScore = result.fitnessScore;
        *iterations = result.iterations;
        *correspondences = result.correspondences;
        return converged ? 1 : 0;
    }
    catch (...)
    {
        return 0;
    }
}
