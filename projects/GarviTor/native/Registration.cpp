#include "Registration.h"

#include <algorithm>
#include <cstdio>
#include <vector>

#include <Eigen/Geometry>
#include <pcl/common/eigen.h>
#include <pcl/features/normal_3d.h>
#include <pcl/kdtree/kdtree_flann.h>
#include <pcl/registration/gicp.h>
#include <pcl/registration/icp.h>
#include <pcl/registration/transformation_estimation_2D.h>
#include <pcl/registration/transformation_estimation_3point.h>
#include <pcl/registration/transformation_estimation_svd.h>

namespace garvitor
{
    namespace
    {
        using Cloud = pcl::PointCloud<pcl::PointXYZ>;

        // The registrations with their iteration count made readable.
        struct Icp : pcl::IterativeClosestPoint<pcl::PointXYZ, pcl::PointXYZ>
        {
            int Iterations() const { return nr_iterations_; }
        };
        struct IcpWithNormals : pcl::IterativeClosestPointWithNormals<pcl::PointNormal, pcl::PointNormal>
        {
            int Iterations() const { return nr_iterations_; }
        };
        struct Gicp : pcl::GeneralizedIterativeClosestPoint<pcl::PointXYZ, pcl::PointXYZ>
        {
            int Iterations() const { return nr_iterations_; }
        };

        Cloud::Ptr MakeCloud(const double *x, const double *y, const double *z, int count, const Eigen::Vector3d &offset)
        {
            Cloud::Ptr cloud(new Cloud);
            cloud->resize(count);
            for (int i = 0; i < count; ++i)
                (*cloud)[i] = pcl::PointXYZ(static_cast<float>(x[i] - offset.x()), static_cast<float>(y[i] - offset.y()),
                                            static_cast<float>(z[i] - offset.z()));
            return cloud;
        }

        pcl::PointCloud<pcl::PointNormal>::Ptr WithNormals(const Cloud::Ptr &cloud)
        {
            pcl::PointCloud<pcl::Normal> normals;
            pcl::NormalEstimation<pcl::PointXYZ, pcl::Normal> estimation;
            estimation.setInputCloud(cloud);
            estimation.setKSearch(10);
            estimation.compute(normals);
            pcl::PointCloud<pcl::PointNormal>::Ptr result(new pcl::PointCloud<pcl::PointNormal>);
            pcl::concatenateFields(*cloud, normals, *result);
            return result;
        }

        template <typename Registration>
        void ApplySettings(Registration &registration, const IcpSettings &settings)
        {
            registration.setMaximumIterations(settings.maxIterations);
            registration.setMaxCorrespondenceDistance(settings.maxCorrespondenceDistance);
            registration.setTransformationEpsilon(settings.translationEpsilon);
            registration.setEuclideanFitnessEpsilon(settings.fitnessEpsilon);
        }

        template <typename Registration>
        bool Align(Registration &registration, Eigen::Matrix4f &transform, int &iterations)
        {
            typename Registration::PointCloudSource aligned;
            registration.align(aligned);
            transform = registration.getFinalTransformation();
            iterations = registration.Iterations();
            return registration.hasConverged();
        }

        // The transformation with each translation and rotation limited to its constraint.
        Eigen::Matrix4d Constrain(const Eigen::Matrix4d &transform, const float *constraints)
        {
            Eigen::Affine3f affine(transform.cast<float>());
            float values[6];
            pcl::getTranslationAndEulerAngles(affine, values[0], values[1], values[2], values[3], values[4], values[5]);
            bool changed = false;
            for (int i = 0; i < 6; ++i)
            {
                if (constraints[i] >= 0 && std::abs(values[i]) > constraints[i])
                {
                    values[i] = std::clamp(values[i], -constraints[i], constraints[i]);
                    changed = true;
                }
            }
            if (!changed)
                return transform;
            Eigen::Affine3f constrained;
            pcl::getTransformation(values[0], values[1], values[2], values[3], values[4], values[5], constrained);
            return constrained.matrix().cast<double>();
        }
    }

    bool RunIcp(const double *targetX, const double *targetY, const double *targetZ, int targetCount,
                const double *sourceX, const double *sourceY, const double *sourceZ, int sourceCount,
                const IcpSettings &settings, IcpResult &result, double *alignedX, double *alignedY, double *alignedZ)
    {
        if (targetCount < 3 || sourceCount < 3)
            return false;

        // Both clouds are moved by the target's mean, so that single precision keeps its accuracy.
        Eigen::Vector3d offset(0, 0, 0);
        for (int i = 0; i < targetCount; ++i)
            offset += Eigen::Vector3d(targetX[i], targetY[i], targetZ[i]) / targetCount;
        auto target = MakeCloud(targetX, targetY, targetZ, targetCount, offset);
        auto source = MakeCloud(sourceX, sourceY, sourceZ, sourceCount, offset);

        Eigen::Matrix4f centredTransform = Eigen::Matrix4f::Identity();
        bool converged = false;
        switch (static_cast<EstimationType>(settings.estimationType))
        {
        case EstimationType::Generalised:
        {
            Gicp gicp;
            ApplySettings(gicp, settings);
            gicp.setRotationEpsilon(settings.rotationEpsilon);
            gicp.setInputSource(source);
            gicp.setInputTarget(target);
            converged = Align(gicp, centredTransform, result.iterations);
            break;
        }
        case EstimationType::PointToPlane:
        {
            IcpWithNormals icp;
            ApplySettings(icp, settings);
            icp.setTransformationRotationEpsilon(settings.rotationEpsilon);
            icp.setInputSource(WithNormals(source));
            icp.setInputTarget(WithNormals(target));
            converged = Align(icp, centredTransform, result.iterations);
            break;
        }
        default:
        {
            Icp icp;
            ApplySettings(icp, settings);
            icp.setTransformationRotationEpsilon(settings.rotationEpsilon);
            if (settings.estimationType == static_cast<int>(EstimationType::TwoD))
                icp.setTransformationEstimation(std::make_shared<pcl::registration::TransformationEstimation2D<pcl::PointXYZ, pcl::PointXYZ>>());
            else if (settings.estimationType == static_cast<int>(EstimationType::ThreePoint))
                icp.setTransformationEstimation(std::make_shared<pcl::registration::TransformationEstimation3Point<pcl::PointXYZ, pcl::PointXYZ>>());
            icp.setInputSource(source);
            icp.setInputTarget(target);
            converged = Align(icp, centredTransform, result.iterations);
            break;
        }
        }

        // Back to the original frame: T = Translate(offset) * T' * Translate(-offset).
        Eigen::Matrix4d transform = Constrain(centredTransform.cast<double>(), settings.constraints);
        Eigen::Vector3d translation = transform.block<3, 1>(0, 3) + offset - transform.block<3, 3>(0, 0) * offset;
        transform.block<3, 1>(0, 3) = translation;
        for (int r = 0; r < 4; ++r)
            for (int c = 0; c < 4; ++c)
                result.transform[r * 4 + c] = transform(r, c);

        // The scores of the moved source against the target.
        pcl::KdTreeFLANN<pcl::PointXYZ> tree;
        tree.setInputCloud(target);
        const double maxSquared = settings.maxCorrespondenceDistance * settings.maxCorrespondenceDistance;
        double sumAll = 0, sumCorrespondences = 0;
        result.correspondences = 0;
        pcl::Indices nearest(1);
        std::vector<float> squared(1);
        for (int i = 0; i < sourceCount; ++i)
        {
            Eigen::Vector4d moved = transform * Eigen::Vector4d(sourceX[i], sourceY[i], sourceZ[i], 1);
            if (alignedX)
            {
                alignedX[i] = moved.x();
                alignedY[i] = moved.y();
                alignedZ[i] = moved.z();
            }
            pcl::PointXYZ query(static_cast<float>(moved.x() - offset.x()), static_cast<float>(moved.y() - offset.y()),
                                static_cast<float>(moved.z() - offset.z()));
            if (tree.nearestKSearch(query, 1, nearest, squared) < 1)
                continue;
            sumAll += squared[0];
            if (squared[0] <= maxSquared)
            {
                sumCorrespondences += squared[0];
                ++result.correspondences;
            }
        }
        result.fitnessScore = sumAll / sourceCount;
        result.fitnessScoreToCorrespondences = result.correspondences > 0 ? sumCorrespondences / result.correspondences : 0;

        if (settings.debug)
            std::fprintf(stderr, "ICP (estimation %d): converged %d after %d iterations, fitness %g, %d correspondences\n",
                         settings.estimationType, converged ? 1 : 0, result.iterations, result.fitnessScore, result.correspondences);
        return converged;
    }
}
