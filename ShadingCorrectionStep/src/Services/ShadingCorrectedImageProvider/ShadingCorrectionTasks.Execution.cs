using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Services.MemoryManager.Models;
using System;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Threading;

namespace ShadingCorrectionStep.Services.ShadingCorrectedImageProvider;

public partial class ComputeShadingCorrectedImageTask
{
    /// <summary>
    /// Scales each pixel's signal above the dark offset by its weight; the dark offset itself is
    /// kept, and the result is rounded and clamped to 16 bits.
    /// </summary>
    private void ApplyCorrectionU16(float[] weight, byte[] image, byte[] corrected)
    {
        var darkOffset = (float)_sourceImageMetadata.DarkOffset!.Value;
        var source = MemoryMarshal.Cast<byte, ushort>(image.AsSpan());
        var target = MemoryMarshal.Cast<byte, ushort>(corrected.AsSpan());
        for (var i = 0; i < source.Length; i++)
        {
            target[i] = (ushort)Math.Clamp(MathF.Round((source[i] - darkOffset) * weight[i] + darkOffset), 0, ushort.MaxValue);
        }
    }
}

public partial class ComputeShadingCorrectionWeightImageTask
{
    /// <summary>
    /// The weight of each pixel is the inverse of the shading factor there (1 without factors).
    /// </summary>
    public TaskResult Execute(
        IImmutableList<DetailedTaskResult> prerequisitesResults,
        int threadCount,
        MemoryManager memoryManager,
        CancellationToken cancellationToken)
    {
        var length = _imageSize.X * _imageSize.Y;
        memoryManager.AllocateData(Id, length * sizeof(float), CacheBehavior.PreferCache);
        var weight = new float[length];
        if (_correctionFactors is not { } factors)
        {
            Array.Fill(weight, 1f);
            return TaskResult.Success(weight);
        }

        factors.Evaluate(_imageSize, weight);
        for (var i = 0; i < length; i++)
        {
            weight[i] = 1f / weight[i];
        }

        return TaskResult.Success(weight);
    }
}
