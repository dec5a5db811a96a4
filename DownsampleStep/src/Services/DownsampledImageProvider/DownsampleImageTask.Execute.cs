/*
 * Builds one downsampled plane by averaging blocks of source pixels taken from the prerequisite
 * results. Each _planesInfo entry gives the prerequisites for one output region, the region's
 * output start and end, and its source width. Every output pixel in that region gets the rounded
 * mean of its factorX x factorY block across all of those planes. The output is registered with
 * the memory manager before filling, and cancellation is checked once per region.
 */
using System.Collections.Immutable;
using System.Threading;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Utilities.Tasks;

namespace DownsampleStep.Services.DownsampledImageProvider;

internal partial class DownsampleImageTask
{
    #region Methods
    /// <summary>
    /// Each output pixel of a region is the rounded mean of its factor x factor block over the
    /// region's Z factor planes. Pixels are little-endian unsigned values of BytesPerPixel bytes.
    /// </summary>
    public TaskResult Execute(IImmutableList<DetailedTaskResult> prerequisitesResults, int threadCount, MemoryManager memoryManager, CancellationToken cancellationToken)
    {
        var dataLength = _imageSize.X * _imageSize.Y * _bytesPerPixel;
        memoryManager.AllocateData(Id, dataLength, TaskResultsUtils.GetMaxCacheBehavior(prerequisitesResults));
        var downsampledImage = new byte[dataLength];

        var (factorX, factorY) = (_downsamplingFactors.X, _downsamplingFactors.Y);
        foreach (var (prerequisiteIndices, start, end, sourceWidth) in _planesInfo)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return TaskResult.Failure("Task was cancelled.");
            }

            var planes = new byte[prerequisiteIndices.Count][];
            for (var i = 0; i < planes.Length; i++)
            {
                planes[i] = (byte[])prerequisitesResults[prerequisiteIndices[i]].Data!;
            }

            // Samples per output pixel; e.g. 2 planes with 2 x 2 blocks give 8.
            var count = (ulong)(planes.Length * factorX * factorY);
            for (var y = start.Y; y < end.Y; y++)
            {
                for (var x = start.X; x < end.X; x++)
                {
                    ulong sum = 0;
                    foreach (var plane in planes)
                    {
                        // Source coordinates are local to the region, so output pixel y reads rows
                        // from (y - start.Y) * factorY up to the next multiple.
                        for (var sourceY = (y - start.Y) * factorY; sourceY < (y - start.Y + 1) * factorY; sourceY++)
                        {
                            for (var sourceX = (x - start.X) * factorX; sourceX < (x - start.X + 1) * factorX; sourceX++)
                            {
                                var offset = (sourceY * sourceWidth + sourceX) * _bytesPerPixel;
                                for (var b = 0; b < _bytesPerPixel; b++)
                                {
                                    // Little-endian assembly; e.g. bytes 0x34, 0x12 give 0x1234.
                                    sum += (ulong)plane[offset + b] << (8 * b);
                                }
                            }
                        }
                    }

                    // Adding count / 2 rounds half up; e.g. sum 13, count 4 gives 15 / 4 = 3.
                    var mean = (sum + count / 2) / count;
                    var outputOffset = (y * _imageSize.X + x) * _bytesPerPixel;
                    for (var b = 0; b < _bytesPerPixel; b++)
                    {
                        // The mean never exceeds the largest source value, so it fits in
                        // BytesPerPixel bytes.
                        downsampledImage[outputOffset + b] = (byte)(mean >> (8 * b));
                    }
                }
            }
        }

        return TaskResult.Success(downsampledImage);
    }
    #endregion Methods
}
