/*
 * Builds the frequency-domain filter used by the deblur. A 5-point Laplacian stencil is placed at
 * the image centre of a zeroed FFT buffer and transformed with MKL. Each complex bin is then
 * replaced by the real value 1 / (1 + |L|·s²), where s is the feature scale. The task has no
 * prerequisites and returns the filter array.
 */
using System;
using System.Collections.Immutable;
using System.Threading;
using PostProcessingCommon.Utilities;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Services.MemoryManager.Models;

namespace ICCDeblurStep.Services.ICCDeblurImageProvider;

public class GetICCGreenFFTTask : ITask
{
    private readonly int _width;
    private readonly int _height;
    private readonly float _featureScaleSquared;

    public GetICCGreenFFTTask(int width, int height, double featureScale, int threadCount)
    {
        _width = width;
        _height = height;
        _featureScaleSquared = (float)(featureScale * featureScale);
        // The Id leaves out the thread count, so tasks that differ only in thread count share one
        // identity.
        Id = new GetICCGreenFFTTaskId(width, height, featureScale);
        ThreadCount = threadCount;
    }

    public BaseUniqueId Id { get; }
    public IImmutableList<ITask> Prerequisites => [];
    public int ThreadCount { get; }

    public TaskResult Execute(IImmutableList<DetailedTaskResult> prerequisitesResults, int threadCount,
        MemoryManager memoryManager, CancellationToken cancellationToken)
    {
        var paddedWidth = MKLUtils.GetFFTWidth(_width);
        var fftSpatialSize = MKLUtils.GetFFTImage2DSize(_width, _height);

        memoryManager.AllocateData(Id, fftSpatialSize * sizeof(float), CacheBehavior.PreferCache);
        var fft = new float[fftSpatialSize];

        // Width 5 gives centre 2, and width 4 gives ceil(1.5) = 2, so even sizes use the
        // right-hand middle pixel.
        var centerX = (int)Math.Ceiling((_width - 1) / 2.0);
        var centerY = (int)Math.Ceiling((_height - 1) / 2.0);
        fft[centerY * paddedWidth + centerX] = -4;
        fft[(centerY - 1) * paddedWidth + centerX] = 1;
        fft[(centerY + 1) * paddedWidth + centerX] = 1;
        fft[centerY * paddedWidth + (centerX - 1)] = 1;
        fft[centerY * paddedWidth + (centerX + 1)] = 1;

        var error = MKLUtils.FFT2(fft, _width, _height, threadCount);
        if (error != null)
            return TaskResult.Failure(error);

        for (var i = 0; i < fft.Length; i += 2)
        {
            var re = fft[i];
            var im = fft[i + 1];

            var magnitude = (float)Math.Sqrt(re * re + im * im);

            // The stencil sums to zero, so the DC bin has magnitude 0 and stays 1. With s² = 4, a
            // bin of magnitude 8 becomes 1/33.
            fft[i] = 1 / (1 + magnitude * _featureScaleSquared);
            fft[i + 1] = 0;
        }

        return TaskResult.Success(fft);
    }
}
