// GarviTor.PCL: the point filters that GarviTor.Spatial.PCL's filter wrappers import. Each filter works on the
// whole cloud or on the points at the given indices, and returns the indices (into the whole
// cloud) of the points it keeps. Stop sets a flag; an Apply that sees it returns false.
#include "Common.h"

#include <cmath>
#include <memory>
#include <numeric>

#include <pcl/common/centroid.h>
#include <pcl/features/normal_3d.h>
#include <pcl/filters/normal_space.h>
#include <pcl/filters/radius_outlier_removal.h>
#include <pcl/filters/statistical_outlier_removal.h>
#include <pcl/filters/uniform_sampling.h>
#include <pcl/kdtree/kdtree_flann.h>
#include <pcl/octree/octree_search.h>
#include <pcl/search/kdtree.h>
#include <pcl/search/octree.h>
#include <pcl/segmentation/extract_clusters.h>
#include <pcl/segmentation/sac_segmentation.h>
#include <pcl/surface/convex_hull.h>

namespace
{
    using Cloud = pcl::PointCloud<pcl::PointXYZ>;
    using garvitor::Report;

    // The points a filter works on, as their own centred cloud, with the index in the whole
    // cloud of each.
    struct Selection
    {
        Cloud::Ptr cloud;
        std::vector<int> original;
    };

    Selection Select(const double *x, const double *y, const double *z, const int *indicesToUse, int count)
    {
        Selection selection;
        selection.original.resize(count);
        std::vector<double> sx(count), sy(count), sz(count);
        for (int i = 0; i < count; ++i)
        {
            const int index = indicesToUse ? indicesToUse[i] : i;
            selection.original[i] = index;
            sx[i] = x[index];
            sy[i] = y[index];
            sz[i] = z[index];
        }
        selection.cloud = garvitor::MakeCloud(sx.data(), sy.data(), sz.data(), count).cloud;
        return selection;
    }

    // Runs a filter that keeps some of the selected points (by their position in the
    // selection), and hands back their indices in the whole cloud.
    template <typename Run>
    BOOL32 ApplyFilter(garvitor::Stoppable *filter, const char *name, const double *x, const double *y, const double *z,
                       const int *indicesToUse, int count, MessageReporter progressReporter, MessageReporter infoReporter,
                       int *indicesOfRetained, int *numberOfRetainedIndices, Run run)
    {
        try
        {
            if (!filter || count < 1)
                return 0;
            filter->stopRequested = false;
            Report(progressReporter, std::string("Applying ") + name + " to " + std::to_string(count) + " points...");
            auto selection = Select(x, y, z, indicesToUse, count);
            pcl::Indices kept;
            if (!run(selection.cloud, kept) || filter->stopRequested)
            {
                Report(infoReporter, std::string(name) + (filter->stopRequested ? " was stopped." : " failed."));
                return 0;
            }
            for (std::size_t i = 0; i < kept.size(); ++i)
                indicesOfRetained[i] = selection.original[kept[i]];
            *numberOfRetainedIndices = static_cast<int>(kept.size());
            Report(infoReporter, std::string(name) + " retained " + std::to_string(kept.size()) + " of " + std::to_string(count) + " points.");
            return 1;
        }
        catch (const std::exception &e)
        {
            Report(infoReporter, std::string(name) + " failed: " + e.what());
            return 0;
        }
    }

    template <typename Filter>
    Filter *Handle(void *instance) { return static_cast<Filter *>(instance); }

    // ---------- statistical outlier removal ----------
    struct SORFilter : garvitor::Stoppable
    {
    };

    bool RunSOR(const Cloud::Ptr &cloud, int neighbours, double stdDevMultiplier, pcl::Indices &kept)
    {
        pcl::StatisticalOutlierRemoval<pcl::PointXYZ> sor;
        sor.setInputCloud(cloud);
        sor.setMeanK(neighbours);
        sor.setStddevMulThresh(stdDevMultiplier);
        sor.filter(kept);
        return true;
    }

    // ---------- point to plane ----------
    // Keeps each point whose distance from the plane through its neighbours (not itself) is within the
    // absolute threshold, or within the mean plus the multiple of the standard deviation of all
    // the distances. A point with fewer than three neighbours cannot be tested and is kept.
    template <typename FindNeighbours>
    bool RunPointToPlane(const Cloud::Ptr &cloud, garvitor::Stoppable *filter, bool useAbsoluteThreshold, double threshold,
                         double stdDevMultiplier, MessageReporter progressReporter, FindNeighbours findNeighbours, pcl::Indices &kept)
    {
        const std::size_t count = cloud->size();
        std::vector<double> distances(count, -1.0);
        pcl::Indices neighbours;
        for (std::size_t i = 0; i < count; ++i)
        {
            if (filter->stopRequested)
                return false;
            findNeighbours(static_cast<int>(i), neighbours);
            neighbours.erase(std::remove(neighbours.begin(), neighbours.end(), static_cast<int>(i)), neighbours.end());
            if (neighbours.size() < 3)
                continue;
            Eigen::Vector4f plane;
            float curvature;
            if (!pcl::computePointNormal(*cloud, neighbours, plane, curvature) || !std::isfinite(plane[0]))
                continue;
            const auto &p = (*cloud)[i];
            distances[i] = std::abs(plane[0] * p.x + plane[1] * p.y + plane[2] * p.z + plane[3]);
            if ((i + 1) % 100000 == 0)
                Report(progressReporter, "Tested " + std::to_string(i + 1) + " points.");
        }
        double limit = threshold;
        if (!useAbsoluteThreshold)
        {
            double sum = 0, sumSquares = 0;
            std::size_t tested = 0;
            for (double d : distances)
            {
                if (d < 0)
                    continue;
                sum += d;
                sumSquares += d * d;
                ++tested;
            }
            const double mean = tested ? sum / tested : 0;
            const double variance = tested ? std::max(0.0, sumSquares / tested - mean * mean) : 0;
            limit = mean + stdDevMultiplier * std::sqrt(variance);
        }
        for (std::size_t i = 0; i < count; ++i)
            if (distances[i] <= limit)
                kept.push_back(static_cast<int>(i));
        return true;
    }

    struct KNNPointToPlaneFilter : garvitor::Stoppable
    {
    };

    bool RunKNNPointToPlane(const Cloud::Ptr &cloud, garvitor::Stoppable *filter, int neighboursForPlane, bool useAbsoluteThreshold,
                            double threshold, double stdDevMultiplier, MessageReporter progressReporter, pcl::Indices &kept)
    {
        pcl::KdTreeFLANN<pcl::PointXYZ> tree;
        tree.setInputCloud(cloud);
        std::vector<float> squared;
        return RunPointToPlane(cloud, filter, useAbsoluteThreshold, threshold, stdDevMultiplier, progressReporter,
                               [&](int i, pcl::Indices &neighbours) { tree.nearestKSearch((*cloud)[i], neighboursForPlane + 1, neighbours, squared); },
                               kept);
    }

    struct RadiusNNPointToPlaneFilter : garvitor::Stoppable
    {
    };

    bool RunRadiusPointToPlane(const Cloud::Ptr &cloud, garvitor::Stoppable *filter, double octreeResolution, double searchRadius,
                               bool useAbsoluteThreshold, double threshold, double stdDevMultiplier, MessageReporter progressReporter,
                               pcl::Indices &kept)
    {
        pcl::octree::OctreePointCloudSearch<pcl::PointXYZ> octree(octreeResolution);
        octree.setInputCloud(cloud);
        octree.addPointsFromInputCloud();
        std::vector<float> squared;
        return RunPointToPlane(cloud, filter, useAbsoluteThreshold, threshold, stdDevMultiplier, progressReporter,
                               [&](int i, pcl::Indices &neighbours) { octree.radiusSearch((*cloud)[i], searchRadius, neighbours, squared); },
                               kept);
    }

    // ---------- normal space sampling ----------
    struct NormalSpaceSamplingFilter : garvitor::Stoppable
    {
    };

    bool RunNormalSpaceSampling(const Cloud::Ptr &cloud, double searchRadius, int kNearestNeighbours, int sampleSize,
                                int binsX, int binsY, int binsZ, pcl::Indices &kept)
    {
        pcl::PointCloud<pcl::Normal>::Ptr normals(new pcl::PointCloud<pcl::Normal>);
        pcl::NormalEstimation<pcl::PointXYZ, pcl::Normal> estimation;
        estimation.setInputCloud(cloud);
        if (searchRadius > 0)
            estimation.setRadiusSearch(searchRadius);
        else
            estimation.setKSearch(kNearestNeighbours);
        estimation.compute(*normals);
        // A point without a normal cannot be placed in a bin: such points are given the z axis.
        for (auto &normal : *normals)
            if (!std::isfinite(normal.normal_x))
                normal = pcl::Normal(0, 0, 1);
        pcl::NormalSpaceSampling<pcl::PointXYZ, pcl::Normal> sampling;
        sampling.setInputCloud(cloud);
        sampling.setNormals(normals);
        sampling.setBins(binsX, binsY, binsZ);
        sampling.setSample(static_cast<unsigned int>(sampleSize));
        sampling.setSeed(0);
        sampling.filter(kept);
        return true;
    }

    // ---------- radius outlier removal ----------
    struct RadiusOutlierFilter : garvitor::Stoppable
    {
    };

    bool RunRadiusOutlier(const Cloud::Ptr &cloud, double searchRadius, int minimumNeighbours, pcl::Indices &kept)
    {
        pcl::RadiusOutlierRemoval<pcl::PointXYZ> removal;
        removal.setInputCloud(cloud);
        removal.setRadiusSearch(searchRadius);
        removal.setMinNeighborsInRadius(minimumNeighbours);
        removal.filter(kept);
        return true;
    }

    // ---------- uniform sampling ----------
    struct UniformSamplingFilter : garvitor::Stoppable
    {
    };

    // Uniform sampling with the point it keeps in each voxel made readable.
    struct IndexedUniformSampling : pcl::UniformSampling<pcl::PointXYZ>
    {
        void Retained(pcl::Indices &kept) const
        {
            for (const auto &leaf : leaves_)
                if (leaf.second.idx >= 0)
                    kept.push_back(leaf.second.idx);
        }
    };

    bool RunUniformSampling(const Cloud::Ptr &cloud, double voxelSize, pcl::Indices &kept)
    {
        IndexedUniformSampling sampling;
        sampling.setInputCloud(cloud);
        sampling.setRadiusSearch(voxelSize);
        Cloud sampled;
        sampling.filter(sampled);
        sampling.Retained(kept);
        return true;
    }

    // ---------- convex hull ----------
    struct ConvexHullFilter : garvitor::Stoppable
    {
    };

    bool RunConvexHull(const Cloud::Ptr &cloud, pcl::Indices &kept)
    {
        if (cloud->size() < 4)
        {
            kept.resize(cloud->size());
            std::iota(kept.begin(), kept.end(), 0);
            return true;
        }
        pcl::ConvexHull<pcl::PointXYZ> hull;
        hull.setInputCloud(cloud);
        Cloud hullPoints;
        hull.reconstruct(hullPoints);
        pcl::PointIndices indices;
        hull.getHullPointIndices(indices);
        kept = indices.indices;
        return !kept.empty();
    }

    // ---------- Euclidean clustering ----------
    struct EuclideanClusterExtractionFilter : garvitor::Stoppable
    {
        MessageReporter infoReporter = nullptr;
        MessageReporter errorReporter = nullptr;
        bool fast = false;
        double quality = 1.0;
        std::vector<std::vector<int>> clusters;
    };

    BOOL32 ApplyClustering(EuclideanClusterExtractionFilter *filter, const double *x, const double *y, const double *z,
                           const int *indicesToUse, int count, double clusterTolerance, int minClusterSize, int maxClusterSize,
                           MessageReporter progressReporter, int *numberOfClusters)
    {
        if (!filter)
            return 0;
        try
        {
            filter->stopRequested = false;
            filter->clusters.clear();
            if (count < 1 || clusterTolerance <= 0)
            {
                Report(filter->errorReporter, "Euclidean clustering needs points and a positive cluster tolerance.");
                return 0;
            }
            Report(progressReporter, "Clustering " + std::to_string(count) + " points...");
            auto selection = Select(x, y, z, indicesToUse, count);
            pcl::search::Search<pcl::PointXYZ>::Ptr search;
            if (filter->fast)
                // An octree search, with voxels as large as the quality allows, in place of the k-d tree.
                search.reset(new pcl::search::Octree<pcl::PointXYZ>(clusterTolerance / filter->quality));
            else
                search.reset(new pcl::search::KdTree<pcl::PointXYZ>);
            search->setInputCloud(selection.cloud);
            std::vector<pcl::PointIndices> found;
            pcl::EuclideanClusterExtraction<pcl::PointXYZ> extraction;
            extraction.setClusterTolerance(clusterTolerance);
            extraction.setMinClusterSize(minClusterSize);
            extraction.setMaxClusterSize(maxClusterSize);
            extraction.setSearchMethod(search);
            extraction.setInputCloud(selection.cloud);
            extraction.extract(found);
            if (filter->stopRequested)
            {
                Report(filter->infoReporter, "Euclidean clustering was stopped.");
                return 0;
            }
            for (const auto &cluster : found)
            {
                std::vector<int> indices;
                for (auto index : cluster.indices)
                    indices.push_back(selection.original[index]);
                filter->clusters.push_back(std::move(indices));
            }
            *numberOfClusters = static_cast<int>(filter->clusters.size());
            Report(filter->infoReporter, "Found " + std::to_string(filter->clusters.size()) + " clusters.");
            return 1;
        }
        catch (const std::exception &e)
        {
            Report(filter->errorReporter, std::string("Euclidean clustering failed: ") + e.what());
            return 0;
        }
    }
}

// ---------- exports ----------

#define GARVITOR_FILTER_LIFETIME(Name, Type)                                                \
    GARVITOR_EXPORT void *Create##Name() { return new Type(); }                            \
    GARVITOR_EXPORT void Dispose##Name(void *instance) { delete Handle<Type>(instance); } \
    GARVITOR_EXPORT void Stop##Name(void *instance)                                        \
    {                                                                                      \
        if (instance)                                                                      \
            Handle<Type>(instance)->stopRequested = true;                                  \
    }

GARVITOR_FILTER_LIFETIME(SORFilter, SORFilter)
GARVITOR_FILTER_LIFETIME(KNNPointToPlaneFilter, KNNPointToPlaneFilter)
GARVITOR_FILTER_LIFETIME(NormalSpaceSamplingFilter, NormalSpaceSamplingFilter)
GARVITOR_FILTER_LIFETIME(RadiusOutlierFilter, RadiusOutlierFilter)
GARVITOR_FILTER_LIFETIME(UniformSamplingFilter, UniformSamplingFilter)
GARVITOR_FILTER_LIFETIME(ConvexHullFilter, ConvexHullFilter)
GARVITOR_EXPORT void *CreateRadiusNNPointToPlaneFilter() { return new RadiusNNPointToPlaneFilter(); }
GARVITOR_EXPORT void DisposeRadiusNNPointToPlaneFilter(void *instance) { delete Handle<RadiusNNPointToPlaneFilter>(instance); }
GARVITOR_EXPORT void StopRadiusPointToPlaneFilter(void *instance)
{
    if (instance)
        Handle<RadiusNNPointToPlaneFilter>(instance)->stopRequested = true;
}

GARVITOR_EXPORT BOOL32 ApplySORFilter(void *instance, const double *x, const double *y, const double *z, int pointCount,
                                      int neighbours, double stdDevMultiplier, MessageReporter progressReporter,
                                      MessageReporter infoReporter, int *indices, int *numberOfIndices)
{
    return ApplyFilter(Handle<SORFilter>(instance), "statistical outlier filter", x, y, z, nullptr, pointCount, progressReporter, infoReporter,
                       indices, numberOfIndices, [&](const Cloud::Ptr &cloud, pcl::Indices &kept) { return RunSOR(cloud, neighbours, stdDevMultiplier, kept); });
}

GARVITOR_EXPORT BOOL32 ApplySORFilterUsingIndices(void *instance, const double *x, const double *y, const double *z, const int *indicesToUse,
                                                  int indicesCount, int neighbours, double stdDevMultiplier, MessageReporter progressReporter,
                                                  MessageReporter infoReporter, int *indices, int *numberOfIndices)
{
    return ApplyFilter(Handle<SORFilter>(instance), "statistical outlier filter", x, y, z, indicesToUse, indicesCount, progressReporter,
                       infoReporter, indices, numberOfIndices,
                       [&](const Cloud::Ptr &cloud, pcl::Indices &kept) { return RunSOR(cloud, neighbours, stdDevMultiplier, kept); });
}

// centreToOrigin is always honoured: every filter works on points moved to their mean.
GARVITOR_EXPORT BOOL32 ApplyKNNPointToPlaneFilter(void *instance, const double *x, const double *y, const double *z, int pointCount,
                                                  BOOL32 centreToOrigin, int neighboursForPlane, BOOL32 useAbsoluteThreshold,
                                                  double pointToPlaneThreshold, double pointToPlaneStdDevMultiplier,
                                                  MessageReporter progressReporter, MessageReporter infoReporter,
                                                  int *indicesOfRetained, int *numberOfRetainedIndices)
{
    auto filter = Handle<KNNPointToPlaneFilter>(instance);
    return ApplyFilter(filter, "point to plane filter", x, y, z, nullptr, pointCount, progressReporter, infoReporter, indicesOfRetained,
                       numberOfRetainedIndices, [&](const Cloud::Ptr &cloud, pcl::Indices &kept) {
                           return RunKNNPointToPlane(cloud, filter, neighboursForPlane, useAbsoluteThreshold != 0, pointToPlaneThreshold,
                                                     pointToPlaneStdDevMultiplier, progressReporter, kept);
                       });
}

GARVITOR_EXPORT BOOL32 ApplyKNNPointToPlaneFilterUsingIndices(void *instance, const double *x, const double *y, const double *z,
                                                              const int *indicesToUse, int indicesCount, BOOL32 centreToOrigin,
                                                              int neighboursForPlane, BOOL32 useAbsoluteThreshold, double pointToPlaneThreshold,
                                                              double pointToPlaneStdDevMultiplier, MessageReporter progressReporter,
                                                              MessageReporter infoReporter, int *indicesOfRetained, int *numberOfRetainedIndices)
{
    auto filter = Handle<KNNPointToPlaneFilter>(instance);
    return ApplyFilter(filter, "point to plane filter", x, y, z, indicesToUse, indicesCount, progressReporter, infoReporter, indicesOfRetained,
                       numberOfRetainedIndices, [&](const Cloud::Ptr &cloud, pcl::Indices &kept) {
                           return RunKNNPointToPlane(cloud, filter, neighboursForPlane, useAbsoluteThreshold != 0, pointToPlaneThreshold,
                                                     pointToPlaneStdDevMultiplier, progressReporter, kept);
                       });
}

GARVITOR_EXPORT BOOL32 ApplyRadiusNNPointToPlaneFilter(void *instance, const double *x, const double *y, const double *z, int pointCount,
                                                       BOOL32 centreToOrigin, double octreeResolution, double neighboursSearchRadius,
                                                       BOOL32 useAbsoluteThreshold, double pointToPlaneThreshold, double pointToPlaneStdDevMultiplier,
                                                       MessageReporter progressReporter, MessageReporter infoReporter,
                                                       int *indicesOfRetained, int *numberOfRetainedIndices)
{
    auto filter = Handle<RadiusNNPointToPlaneFilter>(instance);
    return ApplyFilter(filter, "point to plane filter", x, y, z, nullptr, pointCount, progressReporter, infoReporter, indicesOfRetained,
                       numberOfRetainedIndices, [&](const Cloud::Ptr &cloud, pcl::Indices &kept) {
                           return RunRadiusPointToPlane(cloud, filter, octreeResolution, neighboursSearchRadius, useAbsoluteThreshold != 0,
                                                        pointToPlaneThreshold, pointToPlaneStdDevMultiplier, progressReporter, kept);
                       });
}

GARVITOR_EXPORT BOOL32 ApplyRadiusNNPointToPlaneFilterUsingIndices(void *instance, const double *x, const double *y, const double *z,
                                                                   const int *indicesToUse, int indicesCount, BOOL32 centreToOrigin,
                                                                   double octreeResolution, double neighboursSearchRadius, BOOL32 useAbsoluteThreshold,
                                                                   double pointToPlaneThreshold, double pointToPlaneStdDevMultiplier,
                                                                   MessageReporter progressReporter, MessageReporter infoReporter,
                                                                   int *indicesOfRetained, int *numberOfRetainedIndices)
{
    auto filter = Handle<RadiusNNPointToPlaneFilter>(instance);
    return ApplyFilter(filter, "point to plane filter", x, y, z, indicesToUse, indicesCount, progressReporter, infoReporter, indicesOfRetained,
                       numberOfRetainedIndices, [&](const Cloud::Ptr &cloud, pcl::Indices &kept) {
                           return RunRadiusPointToPlane(cloud, filter, octreeResolution, neighboursSearchRadius, useAbsoluteThreshold != 0,
                                                        pointToPlaneThreshold, pointToPlaneStdDevMultiplier, progressReporter, kept);
                       });
}

// Keeps the points within the threshold of the one plane that most of the cloud lies on (RANSAC).
GARVITOR_EXPORT BOOL32 FilterPlaneOutliers(const double *x, const double *y, const double *z, int pointCount, double pointToPlaneThreshold,
                                           int *indicesOfRetained, int *numberOfRetainedIndices)
{
    try
    {
        if (pointCount < 3)
            return 0;
        auto centred = garvitor::MakeCloud(x, y, z, pointCount);
        pcl::SACSegmentation<pcl::PointXYZ> segmentation;
        segmentation.setModelType(pcl::SACMODEL_PLANE);
        segmentation.setMethodType(pcl::SAC_RANSAC);
        segmentation.setDistanceThreshold(pointToPlaneThreshold);
        segmentation.setInputCloud(centred.cloud);
        pcl::PointIndices inliers;
        pcl::ModelCoefficients coefficients;
        segmentation.segment(inliers, coefficients);
        if (inliers.indices.empty())
            return 0;
        garvitor::CopyIndices(inliers.indices, indicesOfRetained, numberOfRetainedIndices);
        return 1;
    }
    catch (...)
    {
        return 0;
    }
}

GARVITOR_EXPORT BOOL32 ApplyNormalSpaceSamplingFilter(void *instance, const double *x, const double *y, const double *z, int pointCount,
                                                      double searchRadius, int kNearestNeighbours, int sampleSize, int binsX, int binsY, int binsZ,
                                                      MessageReporter progressReporter, MessageReporter infoReporter, int *indices, int *numberOfIndices)
{
    return ApplyFilter(Handle<NormalSpaceSamplingFilter>(instance), "normal space sampling", x, y, z, nullptr, pointCount, progressReporter,
                       infoReporter, indices, numberOfIndices, [&](const Cloud::Ptr &cloud, pcl::Indices &kept) {
                           return RunNormalSpaceSampling(cloud, searchRadius, kNearestNeighbours, sampleSize, binsX, binsY, binsZ, kept);
                       });
}

GARVITOR_EXPORT BOOL32 ApplyNormalSpaceSamplingFilterUsingIndices(void *instance, const double *x, const double *y, const double *z,
                                                                  const int *indicesToUse, int indicesCount, double searchRadius, int kNearestNeighbours,
                                                                  int sampleSize, int binsX, int binsY, int binsZ, MessageReporter progressReporter,
                                                                  MessageReporter infoReporter, int *indices, int *numberOfIndices)
{
    return ApplyFilter(Handle<NormalSpaceSamplingFilter>(instance), "normal space sampling", x, y, z, indicesToUse, indicesCount, progressReporter,
                       infoReporter, indices, numberOfIndices, [&](const Cloud::Ptr &cloud, pcl::Indices &kept) {
                           return RunNormalSpaceSampling(cloud, searchRadius, kNearestNeighbours, sampleSize, binsX, binsY, binsZ, kept);
                       });
}

GARVITOR_EXPORT BOOL32 ApplyRadiusOutlierFilter(void *instance, const double *x, const double *y, const double *z, int pointCount,
                                                double neighboursSearchRadius, int minimumNeighbours, MessageReporter progressReporter,
                                                MessageReporter infoReporter, int *indicesOfRetained, int *numberOfRetainedIndices)
{
    return ApplyFilter(Handle<RadiusOutlierFilter>(instance), "radius outlier filter", x, y, z, nullptr, pointCount, progressReporter, infoReporter,
                       indicesOfRetained, numberOfRetainedIndices,
                       [&](const Cloud::Ptr &cloud, pcl::Indices &kept) { return RunRadiusOutlier(cloud, neighboursSearchRadius, minimumNeighbours, kept); });
}

GARVITOR_EXPORT BOOL32 ApplyRadiusOutlierFilterUsingIndices(void *instance, const double *x, const double *y, const double *z, const int *indicesToUse,
                                                            int indicesCount, double neighboursSearchRadius, int minimumNeighbours,
                                                            MessageReporter progressReporter, MessageReporter infoReporter,
                                                            int *indicesOfRetained, int *numberOfRetainedIndices)
{
    return ApplyFilter(Handle<RadiusOutlierFilter>(instance), "radius outlier filter", x, y, z, indicesToUse, indicesCount, progressReporter,
                       infoReporter, indicesOfRetained, numberOfRetainedIndices,
                       [&](const Cloud::Ptr &cloud, pcl::Indices &kept) { return RunRadiusOutlier(cloud, neighboursSearchRadius, minimumNeighbours, kept); });
}

GARVITOR_EXPORT BOOL32 ApplyUniformSamplingFilter(void *instance, const double *x, const double *y, const double *z, int pointCount, double voxelSize,
                                                  MessageReporter progressReporter, MessageReporter infoReporter, int *indices, int *numberOfIndices)
{
    return ApplyFilter(Handle<UniformSamplingFilter>(instance), "uniform sampling", x, y, z, nullptr, pointCount, progressReporter, infoReporter,
                       indices, numberOfIndices, [&](const Cloud::Ptr &cloud, pcl::Indices &kept) { return RunUniformSampling(cloud, voxelSize, kept); });
}

GARVITOR_EXPORT BOOL32 ApplyUniformSamplingFilterUsingIndices(void *instance, const double *x, const double *y, const double *z, const int *indicesToUse,
                                                              int indicesCount, double voxelSize, MessageReporter progressReporter,
                                                              MessageReporter infoReporter, int *indices, int *numberOfIndices)
{
    return ApplyFilter(Handle<UniformSamplingFilter>(instance), "uniform sampling", x, y, z, indicesToUse, indicesCount, progressReporter,
                       infoReporter, indices, numberOfIndices,
                       [&](const Cloud::Ptr &cloud, pcl::Indices &kept) { return RunUniformSampling(cloud, voxelSize, kept); });
}

// The points on the convex hull of the cloud.
GARVITOR_EXPORT bool ApplyConvexHullFilter(void *instance, const double *x, const double *y, const double *z, int pointCount,
                                           MessageReporter progressReporter, MessageReporter infoReporter,
                                           int *indicesOfRetained, int *numberOfRetainedIndices)
{
    return ApplyFilter(Handle<ConvexHullFilter>(instance), "convex hull filter", x, y, z, nullptr, pointCount, progressReporter, infoReporter,
                       indicesOfRetained, numberOfRetainedIndices, RunConvexHull) != 0;
}

// The same for interleaved x, y, z values.
GARVITOR_EXPORT bool ApplyConvexHullFilterByRef(void *instance, const double *points, int pointCount, MessageReporter progressReporter,
                                                MessageReporter infoReporter, int *indicesOfRetained, int *numberOfRetainedIndices)
{
    std::vector<double> x(pointCount), y(pointCount), z(pointCount);
    for (int i = 0; i < pointCount; ++i)
    {
        x[i] = points[3 * i];
        y[i] = points[3 * i + 1];
        z[i] = points[3 * i + 2];
    }
    return ApplyConvexHullFilter(instance, x.data(), y.data(), z.data(), pointCount, progressReporter, infoReporter, indicesOfRetained,
                                 numberOfRetainedIndices);
}

GARVITOR_EXPORT void *CreateEuclideanClusterExtractionFilter(MessageReporter infoReporter, MessageReporter errorReporter)
{
    auto filter = new EuclideanClusterExtractionFilter();
    filter->infoReporter = infoReporter;
    filter->errorReporter = errorReporter;
    return filter;
}

GARVITOR_EXPORT void DisposeEuclideanClusterExtractionFilter(void *instance)
{
    delete Handle<EuclideanClusterExtractionFilter>(instance);
}

GARVITOR_EXPORT void StopEuclideanClusterExtractionFilter(void *instance)
{
    if (instance)
        Handle<EuclideanClusterExtractionFilter>(instance)->stopRequested = true;
}

GARVITOR_EXPORT BOOL32 ApplyEuclideanClusterExtractionFilter(void *instance, const double *x, const double *y, const double *z, int pointCount,
                                                             double clusterTolerance, int minClusterSize, int maxClusterSize,
                                                             MessageReporter progressReporter, int *numberOfClusters)
{
    return ApplyClustering(Handle<EuclideanClusterExtractionFilter>(instance), x, y, z, nullptr, pointCount, clusterTolerance, minClusterSize,
                           maxClusterSize, progressReporter, numberOfClusters);
}

GARVITOR_EXPORT BOOL32 ApplyEuclideanClusterExtractionFilterUsingIndices(void *instance, const double *x, const double *y, const double *z,
                                                                         const int *indicesToUse, int indicesCount, double clusterTolerance,
                                                                         int minClusterSize, int maxClusterSize, MessageReporter progressReporter,
                                                                         int *numberOfClusters)
{
    return ApplyClustering(Handle<EuclideanClusterExtractionFilter>(instance), x, y, z, indicesToUse, indicesCount, clusterTolerance,
                           minClusterSize, maxClusterSize, progressReporter, numberOfClusters);
}

// The sizes of the clusters of the last run, largest first.
GARVITOR_EXPORT BOOL32 GetEuclideanClusterSizes(void *instance, int *clusterSizes)
{
    auto filter = Handle<EuclideanClusterExtractionFilter>(instance);
    if (!filter || filter->clusters.empty())
        return 0;
    for (std::size_t i = 0; i < filter->clusters.size(); ++i)
        clusterSizes[i] = static_cast<int>(filter->clusters[i].size());
    return 1;
}

GARVITOR_EXPORT BOOL32 GetEuclideanCluster(void *instance, int clusterIndex, int *indices, int *numberOfIndices)
{
    auto filter = Handle<EuclideanClusterExtractionFilter>(instance);
    if (!filter || clusterIndex < 0 || clusterIndex >= static_cast<int>(filter->clusters.size()))
        return 0;
    const auto &cluster = filter->clusters[clusterIndex];
    std::copy(cluster.begin(), cluster.end(), indices);
    *numberOfIndices = static_cast<int>(cluster.size());
    return 1;
}

GARVITOR_EXPORT BOOL32 UseFastEuclideanClustering(void *instance)
{
    auto filter = Handle<EuclideanClusterExtractionFilter>(instance);
    if (!filter)
        return 0;
    filter->fast = true;
    return 1;
}

// The quality, above 0 and at most 1, sets the octree of the fast clustering: its voxels are the
// cluster tolerance divided by the quality.
GARVITOR_EXPORT BOOL32 SetFastClusteringQuality(void *instance, double quality)
{
    auto filter = Handle<EuclideanClusterExtractionFilter>(instance);
    if (!filter || !(quality > 0 && quality <= 1))
        return 0;
    filter->quality = quality;
    return 1;
}
