// Shared helpers of the GarviTor native libraries: export macro, cloud conversion and the
// callbacks that the C# side passes in.
#pragma once

#include <algorithm>
#include <atomic>
#include <cstdint>
#include <string>
#include <vector>

#include <pcl/point_cloud.h>
#include <pcl/point_types.h>

#if defined(_WIN32)
#define GARVITOR_EXPORT extern "C" __declspec(dllexport)
#else
#define GARVITOR_EXPORT extern "C" __attribute__((visibility("default")))
#endif

// A C# bool marshalled without MarshalAs: a 32-bit Win32 BOOL.
using BOOL32 = int32_t;

// The C# MessageReporter delegate (cdecl, ANSI string).
using MessageReporter = void (*)(const char *message);

namespace garvitor
{
    inline void Report(MessageReporter reporter, const std::string &message)
    {
        if (reporter)
            reporter(message.c_str());
    }

    // A float cloud of the given points (all, or those at the given indices), moved by the
    // negated offset so that coordinates stay small enough for single precision. The offset is
    // the mean of the points used.
    struct CentredCloud
    {
        pcl::PointCloud<pcl::PointXYZ>::Ptr cloud{new pcl::PointCloud<pcl::PointXYZ>};
        double offset[3] = {0, 0, 0};
    };

    inline CentredCloud MakeCloud(const double *x, const double *y, const double *z, int pointCount)
    {
        CentredCloud result;
        for (int i = 0; i < pointCount; ++i)
        {
            result.offset[0] += x[i] / pointCount;
            result.offset[1] += y[i] / pointCount;
            result.offset[2] += z[i] / pointCount;
        }
        result.cloud->resize(pointCount);
        for (int i = 0; i < pointCount; ++i)
            (*result.cloud)[i] = pcl::PointXYZ(static_cast<float>(x[i] - result.offset[0]),
                                               static_cast<float>(y[i] - result.offset[1]),
                                               static_cast<float>(z[i] - result.offset[2]));
        return result;
    }

    // The cloud of interleaved x, y, z values.
    inline CentredCloud MakeCloud(const double *xyz, int pointCount)
    {
        std::vector<double> x(pointCount), y(pointCount), z(pointCount);
        for (int i = 0; i < pointCount; ++i)
        {
            x[i] = xyz[3 * i];
            y[i] = xyz[3 * i + 1];
            z[i] = xyz[3 * i + 2];
        }
        return MakeCloud(x.data(), y.data(), z.data(), pointCount);
    }

    inline void CopyIndices(const pcl::Indices &indices, int *output, int *count)
    {
        for (std::size_t i = 0; i < indices.size(); ++i)
            output[i] = indices[i];
        *count = static_cast<int>(indices.size());
    }

    // What every filter handle holds: a flag that Stop sets and Apply clears on starting.
    struct Stoppable
    {
        std::atomic<bool> stopRequested{false};
    };
}
