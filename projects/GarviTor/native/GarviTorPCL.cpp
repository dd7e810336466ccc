// GarviTor.PCL: ICP, normals and moving least squares smoothing, as
// GarviTor.Spatial.PCL.DllWrapper imports them. The filters are in Filters.cpp and the octree
// in Octree.cpp.
#include "Common.h"
#include "Registration.h"

#include <pcl/features/normal_3d.h>
#include <pcl/surface/mls.h>

namespace
{
    // Normals by radius (when it is positive) or by the nearest neighbours.
    bool EstimateNormals(const double *x, const double *y, const double *z, int pointCount, double searchRadius,
                         int neighboursToSearch, double *normalX, double *normalY, double *normalZ)
    {
        if (pointCount < 3 || (searchRadius <= 0 && neighboursToSearch < 1))
            return false;
        auto centred = garvitor::MakeCloud(x, y, z, pointCount);
        pcl::NormalEstimation<pcl::PointXYZ, pcl::Normal> estimation;
        estimation.setInputCloud(centred.cloud);
        if (searchRadius > 0)
            estimation.setRadiusSearch(searchRadius);
        else
            estimation.setKSearch(neighboursToSearch);
        pcl::PointCloud<pcl::Normal> normals;
        estimation.compute(normals);
        for (int i = 0; i < pointCount; ++i)
        {
            if (normalX)
            {
                normalX[i] = normals[i].normal_x;
                normalY[i] = normals[i].normal_y;
            }
            normalZ[i] = normals[i].normal_z;
        }
        return true;
    }

    struct MLSSmoothingFilter
    {
    };
}

GARVITOR_EXPORT BOOL32 ICP3D(const double *targetX, const double *targetY, const double *targetZ,
                             const double *sourceX, const double *sourceY, const double *sourceZ,
                             int targetPointCount, int sourcePointCount,
                             int maxIterations, double fitnessEpsilon, double transformationEpsilon, double transformationRotationEpsilon,
                             double maxCorrespondenceDistance, int transformEstimationType,
                             double *alignedX, double *alignedY, double *alignedZ, double *transformMatrix,
                             double *fitnessScore, double *fitnessScoreToCorrespondences, int *iterations, int *correspondences,
                             float translationXConstraint, float translationYConstraint, float translationZConstraint,
                             float rotationAroundXConstraint, float rotationAroundYConstraint, float rotationAroundZConstraint,
                             BOOL32 debug)
{
    try
    {
        garvitor::IcpSettings settings;
        settings.maxIterations = maxIterations;
        settings.fitnessEpsilon = fitnessEpsilon;
        settings.translationEpsilon = transformationEpsilon;
        settings.rotationEpsilon = transformationRotationEpsilon;
        settings.maxCorrespondenceDistance = maxCorrespondenceDistance;
        settings.estimationType = transformEstimationType;
        const float constraints[6] = {translationXConstraint, translationYConstraint, translationZConstraint,
                                      rotationAroundXConstraint, rotationAroundYConstraint, rotationAroundZConstraint};
        std::copy(constraints, constraints + 6, settings.constraints);
        settings.debug = debug != 0;
        garvitor::IcpResult result;
        bool converged = garvitor::RunIcp(targetX, targetY, targetZ, targetPointCount, sourceX, sourceY, sourceZ, sourcePointCount,
                                          settings, result, alignedX, alignedY, alignedZ);
        std::copy(result.transform, result.transform + 16, transformMatrix);
        *fitnessScore = result.fitnessScore;
        *fitnessScoreToCorrespondences = result.fitnessScoreToCorrespondences;
        *iterations = result.iterations;
        *correspondences = result.correspondences;
        return converged ? 1 : 0;
    }
    catch (...)
    {
        return 0;
    }
}

GARVITOR_EXPORT BOOL32 CalculateNormalZs(const double *cloudX, const double *cloudY, const double *cloudZ, int pointCount,
                                         double searchRadius, int neighboursToSearch, double *normalZ)
{
    try
    {
        return EstimateNormals(cloudX, cloudY, cloudZ, pointCount, searchRadius, neighboursToSearch, nullptr, nullptr, normalZ) ? 1 : 0;
    }
    catch (...)
    {
        return 0;
    }
}

GARVITOR_EXPORT BOOL32 CalculateNormals(const double *cloudX, const double *cloudY, const double *cloudZ, int pointCount,
                                        double searchRadius, int neighboursToSearch, double *normalX, double *normalY, double *normalZ)
{
    try
    {
        return EstimateNormals(cloudX, cloudY, cloudZ, pointCount, searchRadius, neighboursToSearch, normalX, normalY, normalZ) ? 1 : 0;
    }
    catch (...)
    {
        return 0;
    }
}

GARVITOR_EXPORT void *CreateMLSSmoothingFilter()
{
    return new MLSSmoothingFilter();
}

GARVITOR_EXPORT void DisposeMLSSmoothingFilter(void *instance)
{
    delete static_cast<MLSSmoothingFilter *>(instance);
}

// Smooths the points by moving least squares over the search radius. The smoothed points are
// written back over the first entries of the arrays, and indices receives the input point each
// came from.
GARVITOR_EXPORT bool ApplyMLSSmoothingFilter(void *instance, double *cloudX, double *cloudY, double *cloudZ, int pointCount,
                                             double nearestNeighbourSearchRadius, int *indices, int *numberOfRetainedIndices)
{
    try
    {
        if (!instance || pointCount < 1 || nearestNeighbourSearchRadius <= 0)
            return false;
        auto centred = garvitor::MakeCloud(cloudX, cloudY, cloudZ, pointCount);
        pcl::MovingLeastSquares<pcl::PointXYZ, pcl::PointXYZ> mls;
        mls.setInputCloud(centred.cloud);
        mls.setSearchRadius(nearestNeighbourSearchRadius);
        mls.setPolynomialOrder(2);
        pcl::PointCloud<pcl::PointXYZ> smoothed;
        mls.process(smoothed);
        const auto &sources = mls.getCorrespondingIndices()->indices;
        const int count = static_cast<int>(std::min(smoothed.size(), sources.size()));
        for (int i = 0; i < count; ++i)
        {
            cloudX[i] = smoothed[i].x + centred.offset[0];
            cloudY[i] = smoothed[i].y + centred.offset[1];
            cloudZ[i] = smoothed[i].z + centred.offset[2];
            indices[i] = sources[i];
        }
        *numberOfRetainedIndices = count;
        return true;
    }
    catch (...)
    {
        return false;
    }
}
