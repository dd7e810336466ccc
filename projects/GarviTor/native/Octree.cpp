// GarviTor.PCL: the octree with search functions that GarviTor.Spatial.PCL's OctreeWithSearchFunctionsWrapper
// imports, over PCL's OctreePointCloudSearch. Voxels are the octree's leaves; a voxel index is
// the leaf's integer key.
#include "Common.h"

#include <memory>

#include <pcl/octree/octree_search.h>

namespace
{
    using Octree = pcl::octree::OctreePointCloudSearch<pcl::PointXYZ>;

    struct OctreeSearchClass
    {
        garvitor::CentredCloud points;
        std::unique_ptr<Octree> octree;
        bool hasBoundingBox = false;
        double boundingBox[6] = {0, 0, 0, 0, 0, 0}; // max x, min x, max y, min y, max z, min z
        std::vector<pcl::octree::OctreeKey> leafKeys;
        std::size_t nextLeaf = 0;
        pcl::Indices mostRecentVoxelSearch;

        pcl::PointXYZ Centred(double x, double y, double z) const
        {
            return pcl::PointXYZ(static_cast<float>(x - points.offset[0]), static_cast<float>(y - points.offset[1]),
                                 static_cast<float>(z - points.offset[2]));
        }

        bool PointsInLeaf(const pcl::octree::OctreeKey &key, pcl::Indices &indices) const
        {
            indices.clear();
            auto leaf = octree ? octree->findLeaf(key.x, key.y, key.z) : nullptr;
            if (!leaf)
                return false;
            leaf->getPointIndices(indices);
            return true;
        }
    };

    OctreeSearchClass *Handle(void *instance) { return static_cast<OctreeSearchClass *>(instance); }

    void CopyIndices(const pcl::Indices &indices, int *output, int *count)
    {
        if (output)
            garvitor::CopyIndices(indices, output, count);
        else
            *count = static_cast<int>(indices.size());
    }

    // For each leaf with at least threshold points, in leaf order.
    template <typename Visit>
    void ForEachLeaf(const OctreeSearchClass &search, unsigned threshold, Visit visit)
    {
        pcl::Indices indices;
        for (const auto &key : search.leafKeys)
        {
            search.PointsInLeaf(key, indices);
            if (!indices.empty() && indices.size() >= threshold)
                visit(key, indices);
        }
    }
}

GARVITOR_EXPORT void *CreateOctreeSearchClass()
{
    return new OctreeSearchClass();
}

GARVITOR_EXPORT void DisposeOctreeSearchClass(void *instance)
{
    delete Handle(instance);
}

// Builds the octree of the points with the given leaf size, inside the bounding box if one is
// defined.
GARVITOR_EXPORT bool BuildOctree(void *instance, const double *x, const double *y, const double *z, int pointCount, double resolution,
                                 uint32_t *treeDepth, uint64_t *leafCount, uint64_t *branchCount)
{
    auto search = Handle(instance);
    if (!search || pointCount < 1 || resolution <= 0)
        return false;
    try
    {
        search->points = garvitor::MakeCloud(x, y, z, pointCount);
        search->octree.reset(new Octree(resolution));
        if (search->hasBoundingBox)
        {
            const double *box = search->boundingBox;
            const double *offset = search->points.offset;
            search->octree->defineBoundingBox(box[1] - offset[0], box[3] - offset[1], box[5] - offset[2],
                                              box[0] - offset[0], box[2] - offset[1], box[4] - offset[2]);
        }
        search->octree->setInputCloud(search->points.cloud);
        search->octree->addPointsFromInputCloud();
        search->leafKeys.clear();
        for (auto leaf = search->octree->leaf_depth_begin(); leaf != search->octree->leaf_depth_end(); ++leaf)
            search->leafKeys.push_back(leaf.getCurrentOctreeKey());
        search->nextLeaf = 0;
        *treeDepth = search->octree->getTreeDepth();
        *leafCount = search->octree->getLeafCount();
        *branchCount = search->octree->getBranchCount();
        return true;
    }
    catch (...)
    {
        return false;
    }
}

GARVITOR_EXPORT void DefineBoundingBox(void *instance, double maxX, double minX, double maxY, double minY, double maxZ, double minZ)
{
    if (auto search = Handle(instance))
    {
        const double box[6] = {maxX, minX, maxY, minY, maxZ, minZ};
        std::copy(box, box + 6, search->boundingBox);
        search->hasBoundingBox = true;
    }
}

GARVITOR_EXPORT void ResetBoundingBox(void *instance)
{
    if (auto search = Handle(instance))
        search->hasBoundingBox = false;
}

GARVITOR_EXPORT bool OctreeFindNearestNeighbours(void *instance, double targetX, double targetY, double targetZ, int numberOfNeighboursSought,
                                                 int *pointIndices, double *squaredDistances, int *numberOfNeighboursFound)
{
    auto search = Handle(instance);
    if (!search || !search->octree || numberOfNeighboursSought < 1)
        return false;
    pcl::Indices indices;
    std::vector<float> squared;
    *numberOfNeighboursFound = search->octree->nearestKSearch(search->Centred(targetX, targetY, targetZ), numberOfNeighboursSought, indices, squared);
    for (int i = 0; i < *numberOfNeighboursFound; ++i)
    {
        pointIndices[i] = indices[i];
        squaredDistances[i] = squared[i];
    }
    return *numberOfNeighboursFound > 0;
}

// Density-based clusters: a point with at least neighboursMinPoints others within the search
// radius is a core point, and core points within the radius of each other, with their
// neighbours, form a cluster. clusterNumberOfPoint receives each point's cluster, numbered from
// 1, or 0 for a point in no cluster.
GARVITOR_EXPORT bool OctreeFindClusters(void *instance, int neighboursMinPoints, double neighboursSearchRadius, int *clusterNumberOfPoint)
{
    auto search = Handle(instance);
    if (!search || !search->octree || neighboursSearchRadius <= 0)
        return false;
    const auto &cloud = *search->points.cloud;
    const int count = static_cast<int>(cloud.size());
    std::fill(clusterNumberOfPoint, clusterNumberOfPoint + count, 0);
    pcl::Indices neighbours;
    std::vector<float> squared;
    auto isCore = [&](int index) {
        search->octree->radiusSearch(cloud[index], neighboursSearchRadius, neighbours, squared);
        return static_cast<int>(neighbours.size()) - 1 >= neighboursMinPoints;
    };
    int cluster = 0;
    std::vector<int> queue;
    for (int seed = 0; seed < count; ++seed)
    {
        if (clusterNumberOfPoint[seed] != 0 || !isCore(seed))
            continue;
        ++cluster;
        clusterNumberOfPoint[seed] = cluster;
        queue.assign(neighbours.begin(), neighbours.end());
        while (!queue.empty())
        {
            const int index = queue.back();
            queue.pop_back();
            if (clusterNumberOfPoint[index] != 0)
                continue;
            clusterNumberOfPoint[index] = cluster;
            if (isCore(index))
                queue.insert(queue.end(), neighbours.begin(), neighbours.end());
        }
    }
    return true;
}

GARVITOR_EXPORT bool GetOccupiedVoxelCentres(void *instance, double *x, double *y, double *z, int *numberOfOccupiedVoxels)
{
    auto search = Handle(instance);
    if (!search || !search->octree)
        return false;
    Octree::AlignedPointTVector centres;
    search->octree->getOccupiedVoxelCenters(centres);
    for (std::size_t i = 0; i < centres.size(); ++i)
    {
        x[i] = centres[i].x + search->points.offset[0];
        y[i] = centres[i].y + search->points.offset[1];
        z[i] = centres[i].z + search->points.offset[2];
    }
    *numberOfOccupiedVoxels = static_cast<int>(centres.size());
    return true;
}

// The median of each coordinate of the points in each voxel.
GARVITOR_EXPORT bool GetOccupiedVoxelMedians(void *instance, double *x, double *y, double *z, int *numberOfOccupiedVoxels)
{
    auto search = Handle(instance);
    if (!search || !search->octree)
        return false;
    int voxel = 0;
    ForEachLeaf(*search, 1, [&](const pcl::octree::OctreeKey &, const pcl::Indices &indices) {
        double *outputs[3] = {x, y, z};
        for (int axis = 0; axis < 3; ++axis)
        {
            std::vector<float> values;
            for (auto index : indices)
                values.push_back((*search->points.cloud)[index].data[axis]);
            std::nth_element(values.begin(), values.begin() + values.size() / 2, values.end());
            outputs[axis][voxel] = values[values.size() / 2] + search->points.offset[axis];
        }
        ++voxel;
    });
    *numberOfOccupiedVoxels = voxel;
    return true;
}

GARVITOR_EXPORT bool GetOccupiedVoxelIndices(void *instance, uint32_t threshold, uint32_t *voxelIndicesX, uint32_t *voxelIndicesY,
                                             uint32_t *voxelIndicesZ, int *containedPointsCount, int *totalNumberOfContainedPoints,
                                             int *numberOfOccupiedVoxels)
{
    auto search = Handle(instance);
    if (!search || !search->octree)
        return false;
    int voxel = 0;
    *totalNumberOfContainedPoints = 0;
    ForEachLeaf(*search, threshold, [&](const pcl::octree::OctreeKey &key, const pcl::Indices &indices) {
        voxelIndicesX[voxel] = key.x;
        voxelIndicesY[voxel] = key.y;
        voxelIndicesZ[voxel] = key.z;
        containedPointsCount[voxel] = static_cast<int>(indices.size());
        *totalNumberOfContainedPoints += static_cast<int>(indices.size());
        ++voxel;
    });
    *numberOfOccupiedVoxels = voxel;
    return true;
}

// The next voxel of the iteration, with its points; false after the last.
GARVITOR_EXPORT bool GetNextVoxel(void *instance, uint32_t *voxelIndexX, uint32_t *voxelIndexY, uint32_t *voxelIndexZ,
                                  int *pointIndices, int *numberOfPointIndices)
{
    auto search = Handle(instance);
    if (!search || search->nextLeaf >= search->leafKeys.size())
        return false;
    const auto &key = search->leafKeys[search->nextLeaf++];
    *voxelIndexX = key.x;
    *voxelIndexY = key.y;
    *voxelIndexZ = key.z;
    pcl::Indices indices;
    search->PointsInLeaf(key, indices);
    CopyIndices(indices, pointIndices, numberOfPointIndices);
    return true;
}

GARVITOR_EXPORT void ResetIterator(void *instance)
{
    if (auto search = Handle(instance))
        search->nextLeaf = 0;
}

// The points in the voxel that holds the given point.
GARVITOR_EXPORT bool GetPointsInVoxel(void *instance, double pointInVoxelX, double pointInVoxelY, double pointInVoxelZ, int *pointIndices,
                                      int *numberOfPointIndices)
{
    auto search = Handle(instance);
    if (!search || !search->octree)
        return false;
    pcl::Indices indices;
    if (!search->octree->voxelSearch(search->Centred(pointInVoxelX, pointInVoxelY, pointInVoxelZ), indices))
        return false;
    CopyIndices(indices, pointIndices, numberOfPointIndices);
    return true;
}

GARVITOR_EXPORT bool GetPointsInVoxelUsingIndex(void *instance, uint32_t voxelIndexX, uint32_t voxelIndexY, uint32_t voxelIndexZ,
                                                int *pointIndices, int *numberOfPointIndices)
{
    auto search = Handle(instance);
    pcl::Indices indices;
    if (!search || !search->PointsInLeaf(pcl::octree::OctreeKey(voxelIndexX, voxelIndexY, voxelIndexZ), indices))
        return false;
    CopyIndices(indices, pointIndices, numberOfPointIndices);
    return true;
}

GARVITOR_EXPORT bool GetNumberOfPointsInVoxelUsingIndex(void *instance, uint32_t voxelIndexX, uint32_t voxelIndexY, uint32_t voxelIndexZ,
                                                        int *numberOfPointIndices)
{
    return GetPointsInVoxelUsingIndex(instance, voxelIndexX, voxelIndexY, voxelIndexZ, nullptr, numberOfPointIndices);
}

// Searches the voxel that holds the point and keeps its points for
// GetIndicesInMostRecentVoxelSearch. True when it holds at least threshold points.
GARVITOR_EXPORT bool CheckVoxelOccupancyAndStore(void *instance, double pointX, double pointY, double pointZ, uint32_t threshold,
                                                 int *numberOfPointsInVoxel)
{
    auto search = Handle(instance);
    *numberOfPointsInVoxel = 0;
    if (!search || !search->octree)
        return false;
    search->mostRecentVoxelSearch.clear();
    search->octree->voxelSearch(search->Centred(pointX, pointY, pointZ), search->mostRecentVoxelSearch);
    *numberOfPointsInVoxel = static_cast<int>(search->mostRecentVoxelSearch.size());
    return *numberOfPointsInVoxel > 0 && static_cast<uint32_t>(*numberOfPointsInVoxel) >= threshold;
}

GARVITOR_EXPORT BOOL32 GetIndicesInMostRecentVoxelSearch(void *instance, int *indicesInMostRecentVoxelSearch)
{
    auto search = Handle(instance);
    if (!search)
        return 0;
    int count;
    garvitor::CopyIndices(search->mostRecentVoxelSearch, indicesInMostRecentVoxelSearch, &count);
    return 1;
}

GARVITOR_EXPORT bool CountOccupiedVoxels(void *instance, uint32_t threshold, int *numberOfOccupiedVoxels)
{
    auto search = Handle(instance);
    *numberOfOccupiedVoxels = 0;
    if (!search || !search->octree)
        return false;
    ForEachLeaf(*search, threshold, [&](const pcl::octree::OctreeKey &, const pcl::Indices &) { ++*numberOfOccupiedVoxels; });
    return true;
}
