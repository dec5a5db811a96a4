/*
 * A task that builds a pixel-value histogram for one image. The constructor reads the image's
 * width, height and bytes per pixel from the provider's metadata. It registers the provider's
 * image-loading task as its only prerequisite. Execute counts that task's byte result into an
 * array of longs. The id wraps the source task's id, so histogram ids match whenever the source
 * image ids match.
 */
using ImageIO.Models;
using ImageIO.Utilities;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Services.MemoryManager.Models;
using System;
using System.Collections.Immutable;
using IImageProvider = ImageIO.Services.ImageProviders.IImageProvider;

namespace ImageIO.Services.ImageProviders.HistogramProvider
{
    internal class ComputeHistogramTask : ITask
    {
        /// <summary>
        /// Both values are taken from metadata at construction, so Execute does not need the
        /// provider.
        /// </summary>
        private readonly int _bytesPerPixel, _pixelCount;

        public ComputeHistogramTask(IImageProvider imageProvider, DatasetPosition datasetPosition)
        {
            var metadata = imageProvider.GetImageMetadata(datasetPosition);
            _bytesPerPixel = metadata.ImageSize.BytesPerPixel;
            _pixelCount = metadata.ImageSize.Width * metadata.ImageSize.Height;
            var sourceImageTask = imageProvider.GetImage(datasetPosition);

            Id = new ComputeHistogramTaskId(sourceImageTask.Id);
            Prerequisites = [sourceImageTask];
        }

        #region ITask Members

        public BaseUniqueId Id { get; }

        public IImmutableList<ITask> Prerequisites { get; }

        public TaskResult Execute(
            IImmutableList<DetailedTaskResult> prerequisitesResults,
            int threadCount,
            MemoryManager memoryManager,
            System.Threading.CancellationToken cancellationToken)
        {
            // Index 0 holds the image task's result, as set in Prerequisites, and its data is
            // expected to be a raw byte array.
            var imageData = (byte[])prerequisitesResults[0].Data!;
            var histogramLength = HistogramUtils.GetHistogramLength(_bytesPerPixel);
            // Each bin is a long of 8 bytes, so a 256-bin histogram reserves 2048 bytes.
            var resultMemorySize = histogramLength * sizeof(long);

            // The result size is registered with the memory manager under this task's id before
            // the array is created.
            memoryManager.AllocateData(Id, resultMemorySize, CacheBehavior.Default);

            var resultData = new long[histogramLength];
            var potentialErrorString = HistogramUtils.ComputeHistogram(imageData, _pixelCount, _bytesPerPixel, resultData);

            // ComputeHistogram signals an error by returning a non-null string, which becomes a
            // failed result.
            if (potentialErrorString != null)
                return TaskResult.Failure(potentialErrorString);

            return TaskResult.Success(resultData);
        }

        #endregion
    }
}
