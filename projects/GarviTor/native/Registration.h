// ICP between two clouds, shared by GarviTor.PCL (ICP3D) and GarviTor.PCL.ICP (ICP2D).
#pragma once

namespace garvitor
{
    // The C# EstimationType values.
    enum class EstimationType
    {
        TwoD = 0,
        ThreePoint = 1,
        SVD = 2,
        PointToPlane = 3,
        Generalised = 4
    };

    struct IcpSettings
    {
        int maxIterations = 50;
        double fitnessEpsilon = 0;
        double translationEpsilon = 0;
        double rotationEpsilon = 0;
        double maxCorrespondenceDistance = 5;
        int estimationType = static_cast<int>(EstimationType::SVD);
        // Largest absolute translation along x, y, z and rotation about x, y, z (radians) that
        // the result may hold; a negative value sets no limit.
        float constraints[6] = {-1, -1, -1, -1, -1, -1};
        bool debug = false;
    };

    struct IcpResult
    {
        double transform[16] = {1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1}; // row-major
        double fitnessScore = 0;                 // mean squared distance of all source points to the target
        double fitnessScoreToCorrespondences = 0; // the same over the correspondences only
        int iterations = 0;
        int correspondences = 0;                 // source points within the maximum correspondence distance
    };

    // Finds the transformation that moves the source onto the target. True when ICP converged;
    // the aligned arrays, where given, receive the moved source points.
    bool RunIcp(const double *targetX, const double *targetY, const double *targetZ, int targetCount,
                const double *sourceX, const double *sourceY, const double *sourceZ, int sourceCount,
                const IcpSettings &settings, IcpResult &result,
                double *alignedX = nullptr, double *alignedY = nullptr, double *alignedZ = nullptr);
}
