/*
 * Scores the sharpness of one image plane from its 2D Fourier spectrum. The constructor requests
 * the plane's image task from the provider and makes it the only prerequisite, so Execute finds
 * the image bytes at index 0 of the prerequisite results. Execute runs a real-to-complex FFT,
 * takes the magnitude and averages it in radial frequency bins beyond a cutoff. It then estimates
 * a noise floor from the high bins and sums the bins below it. The score goes to the optional
 * callback, whose message decides success or failure.
 */
using System;
using System.Collections.Immutable;
using System.Threading;
using ImageIO.Models;
using PostProcessingCommon.Utilities;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.MemoryManager;
using System.Numerics;
using ImageIO.Services.ImageProviders;
using SoftwareCommon.Utilities;

namespace AlignmentStep.Services.ViewSharpnessProvider
{
    /// <summary>
    /// Computes a sharpness metric of a single plane from the magnitude of its Fourier transform.
    /// </summary>
    /// <remarks>
    ///  Apply Fourier transform and compute the magnitude.
    ///  Average the magnitude in radial bins, ignoring frequencies below the maximum feature size.
    ///  Sum the bin averages above the lowest cumulative average from the high frequencies and normalize by the image size.
    /// </remarks>
    public class ComputePlaneSharpnessMetricTask : ITask
    {
        private const int BinSize = 10;


        private readonly IImageProvider _imageProvider;
        private readonly int _maxFeatureSize;
        /// <summary>
        /// A non-null return fails the task with that message; when the callback itself is null,
        /// the score is computed but not passed on.
        /// </summary>
        private readonly Func<DatasetPosition, double, string?>? _onSharpnessComputed;


        /// <summary>
        /// Constructs a new task computing the sharpness of a plane provided by an ImageProvider.
        /// </summary>
        /// <param name="imageProvider">An image provider of the image sequence with its settings already applied.</param>
        /// <param name="datasetPosition">The position of the plane in the dataset.</param>
        /// <param name="maxFeatureSize">The maximum size of a feature, in pixels.</param>
        /// <param name="onSharpnessComputed">Called with the computed sharpness; returns an error message or null.</param>
        public ComputePlaneSharpnessMetricTask(IImageProvider imageProvider, DatasetPosition datasetPosition, int maxFeatureSize, Func<DatasetPosition, double, string?>? onSharpnessComputed)
        {
            _imageProvider = imageProvider;
            DatasetPosition = datasetPosition;
            _maxFeatureSize = maxFeatureSize;
            _onSharpnessComputed = onSharpnessComputed;

            // Requested at construction so that its Id can key this task and its result is the one
            // Execute reads.
            ITask getImageTask = imageProvider.GetImage(datasetPosition);
            Id = new ComputePlaneSharpnessMetricsTaskId(getImageTask.Id);
            Prerequisites = ImmutableList.Create(getImageTask);
        }


        public BaseUniqueId Id { get; }

        public IImmutableList<ITask> Prerequisites { get; }
        
        public DatasetPosition DatasetPosition { get; }


        public unsafe TaskResult Execute(IImmutableList<DetailedTaskResult> prerequisitesResults, int threadCount, MemoryManager memoryManager, CancellationToken cancellationToken)
        {
            Span<byte> inputImage = (byte[])prerequisitesResults[0].Data!;
            ImageMetadata imageMetadata = _imageProvider.GetImageMetadata(DatasetPosition);

            // Convert to MKL format
            int bufferSize = MKLUtils.GetFFTImage2DSize(imageMetadata.ImageSize.Width, imageMetadata.ImageSize.Height);
            // A false return from the memory manager is reported as cancellation.
            if (!memoryManager.AllocateBuffer(bufferSize, out Span<float> mklFormat, out BaseUniqueId? bufferToken, cancellationToken))
                return TaskResult.Failure("Task was cancelled.");
            MKLUtils.Image2DToFFTFormat(inputImage, mklFormat, imageMetadata.ImageSize.Width, imageMetadata.ImageSize.Height, imageMetadata.ImageSize.BytesPerPixel);

            // Compute FFT (real-to-complex)
            string? errorMessage = MKLUtils.FFT2(mklFormat, imageMetadata.ImageSize.Width, imageMetadata.ImageSize.Height, threadCount);
            if (errorMessage != null)
                return TaskResult.Failure(errorMessage);

            // Compute magnitude
            int fftWidth = MKLUtils.GetFFTWidth(imageMetadata.ImageSize.Width);
            // The magnitude holds fftWidth / 2 values per row for every image row and is read
            // below as a row-major grid of that width.
            if (!memoryManager.AllocateBuffer(fftWidth / 2 * imageMetadata.ImageSize.Height, out Span<float> magnitude, out BaseUniqueId? bufferToken2, cancellationToken))
                return TaskResult.Failure("Task was cancelled.");
            MKLUtils.ComputeMagnitude(mklFormat, magnitude);

            memoryManager.ReleaseBuffer(bufferToken);

            int width = fftWidth / 2;
            int height = imageMetadata.ImageSize.Height / 2;
            // Distances under width / maxFeatureSize are skipped; a larger maxFeatureSize lowers
            // this radius and keeps more low frequencies.
            float cutoffRadius = (float)width / _maxFeatureSize;
            // Example: width 1025 and maxFeatureSize 100 give cutoffRadius 10.25 and binnedRange
            // 1025 - 11 = 1014. That is trimmed to 1010, a multiple of BinSize, so binCount is
            // 102, and the last bin also takes every distance beyond binnedRange.
            int binnedRange = width - (int)Math.Ceiling(cutoffRadius);
            binnedRange -= binnedRange % BinSize;
            int binCount = binnedRange / BinSize + 1;

            if (!memoryManager.AllocateBuffer(binCount, out Span<double> binSums, out BaseUniqueId? bufferToken3, cancellationToken, clear: true) ||
                !memoryManager.AllocateBuffer(binCount, out Span<int> binCounts, out BaseUniqueId? bufferToken4, cancellationToken, clear: true))
                return TaskResult.Failure("Task was cancelled.");

            double sharpness = 0;
            float normalization = 1f / (imageMetadata.ImageSize.Width * imageMetadata.ImageSize.Height);
            // Row frequencies are scaled by Width / Height so vertical and horizontal indexes
            // share one scale; in a 2048 x 1024 image, row 10 counts as 20.
            float aspectRatio = (float)imageMetadata.ImageSize.Width / imageMetadata.ImageSize.Height;

            fixed (float* magnitudePtr = &magnitude.GetPinnableReference())
            fixed (double* binSumsPtr = &binSums.GetPinnableReference())
            fixed (int* binCountsPtr = &binCounts.GetPinnableReference())
            {
                for (int y = 0; y < imageMetadata.ImageSize.Height; y++)
                {
                    // Rows from Height / 2 on hold negative vertical frequencies: with Height
                    // 1024, row 1000 becomes -24.
                    float adjustedY = y < height ? y : y - imageMetadata.ImageSize.Height;
                    adjustedY *= aspectRatio;

                    for (int x = 0; x < width; x++)
                    {
                        if (x == 0 && y == 0)
                            continue;

                        // Measured from the cutoff circle, so bin 0 starts at cutoffRadius and
                        // negative values lie inside it.
                        float distance = MathF.Sqrt(x * x + adjustedY * adjustedY) - cutoffRadius;
                        if (distance < 0)
                            continue;

                        int index;
                        if (distance > binnedRange)
                            index = binCount - 1;
                        else
                            index = (int)(distance / BinSize);

                        binSumsPtr[index] += magnitudePtr[y * width + x];
                        binCountsPtr[index] += 1;
                    }
                }

                // Find the index with the lowest average
                double minRunningAverage = double.MaxValue;
                int noiseFloorBin = binCount - 1;
                double sum = 0;
                int count = 0;
                for (int i = binCount - 1; i >= 0; i--)
                {
                    sum += binSumsPtr[i];
                    count += binCountsPtr[i];
                    double runningAverage = sum / count;
                    if (runningAverage < minRunningAverage)
                    {
                        minRunningAverage = runningAverage;
                        noiseFloorBin = i;
                    }
                }
                for (int i = 0; i < binCount; i++)
                {
                    if (binCountsPtr[i] > 0)
                        binSumsPtr[i] /= binCountsPtr[i];
                }

                for (int i = 0; i < noiseFloorBin; i++)
                {
                    sharpness += binSumsPtr[i];
                }
                // Example: noiseFloorBin 3, bin averages 5, 4 and 3 and a floor of 1 give 12 - 1 *
                // 2 = 10, then 100 after the factor 10, then a scaling by 1 / (Width * Height).
                sharpness -= minRunningAverage * (noiseFloorBin - 1);
                sharpness *= 10;
                sharpness *= normalization;
            }

            errorMessage = _onSharpnessComputed?.Invoke(DatasetPosition, sharpness);
            if (errorMessage != null)
                return TaskResult.Failure(errorMessage);

            return TaskResult.Success(null);
        }
    }

    /// <summary>
    /// Identifies a sharpness task by the image task it depends on. _id comes from a static counter
    /// bumped in each constructor and, as an instance field, is part of record equality, so two ids
    /// built on the same image task differ.
    /// </summary>
    internal record ComputePlaneSharpnessMetricsTaskId : BaseUniqueId
    {
        private static int _counter;

        private readonly int _id;

        public ComputePlaneSharpnessMetricsTaskId(BaseUniqueId GetImageTaskId)
        {
            this.GetImageTaskId = GetImageTaskId;
            _id = ++_counter;
        }

        public BaseUniqueId GetImageTaskId { get; init; }
    }
}
