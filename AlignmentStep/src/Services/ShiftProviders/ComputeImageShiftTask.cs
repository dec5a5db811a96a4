using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO;
using AlignmentStep.Models;
using AlignmentStep.Services.ShiftProviders.Utilities;
using ImageIO.Models;
using ImageIO.Services.ImageProviders;
using ImageIO.Utilities;
using PostProcessingCommon.Utilities;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.MemoryManager;

namespace AlignmentStep.Services.ShiftProviders;

/// <summary>
/// Task to compute image shifts between two datasets. Uses phase correlation to find the shifts.
/// </summary>
public partial class ComputeImageShiftTask : ITask
{
    //=============================================== MKL ADJUSTMENTS =========================================
    private static readonly IComparer<(float value, Vector3I pos)> LocalMaximaComparer =
        Comparer<(float value, Vector3I pos)>.Create(static (k1, k2) => -k1.value.CompareTo(k2.value));

    /// <summary>
    /// Relative tolerance to use when normalizing the phase correlation matrix.
    /// </summary>
    private const float NormalizationTolerance = 1.0e-5f;

    /// <summary>
    /// Number of local maxima to look for in the FFT result.
    /// </summary>
    private const int LocalMaximaCount = 5;

    /// <summary>
    /// Distance to use when computing the local centroid of the FFT result.
    /// </summary>
    private const int LCMDistance = 2;

    /// <summary>
    /// Contrast sigmoid function center for the phase correlation matrix.
    /// </summary>
    private const float PCMContrastSigmoidCenter = 12.5f;

    /// <summary>
    /// Contrast sigmoid function factor for the phase correlation matrix.
    /// </summary>
    private const float PCMContrastFactor = 0.293f;

    /// <summary>
    /// If there are more planes than this, we don't try use multiple shift hypotheses.
    /// </summary>
    private const int MultiShiftMaxPlaneCount = 10;

    // ================================================================================================================
    private readonly IImageProvider _imageProvider;

    private readonly DatasetPosition _datasetPosition1;
    private readonly DatasetPosition _datasetPosition2;

    private readonly int _planeCount;
    private readonly (int, int) _planeRange;

    private readonly int _downsamplingFactorXY;
    private readonly int _downsamplingFactorZ;
    private readonly bool _interpolateCorrelation;

    private readonly OverlapInfo _overlapInfo;

    private readonly Func<DatasetPosition, DatasetPosition, ImageShift, string> _onShiftComputed;

    private readonly string? _debugImageDirectory;

    /// <summary>
    /// Builds the task to compute image shifts between two datasets.
    /// This task either passes through an image by loading an image from one of the two datasets, or builds an image
    /// by combining two images from the two datasets after cropping.
    /// Then, the phase correlation method is applied to the passed through or built image to find the image shifts.
    /// The BaseUniqueId of the plane included in the original dataset positions passed to this method are ignored,
    /// and are replaced with the provided plane range.
    /// </summary>
    public ComputeImageShiftTask(IImageProvider imageProvider, DatasetPosition datasetPosition1,
        DatasetPosition datasetPosition2, (int, int) planeRange, int downsamplingFactorXY, int downsamplingFactorZ,
        bool interpolateCorrelation, OverlapInfo overlapInfo, Func<DatasetPosition, DatasetPosition, ImageShift, string> onShiftComputed,
        string? debugImageDirectory)
    {
        if (datasetPosition1.TimePoint != datasetPosition2.TimePoint ||
            datasetPosition1.SettingsProfile != datasetPosition2.SettingsProfile ||
            datasetPosition1.Position != datasetPosition2.Position || datasetPosition1.Channel != datasetPosition2.Channel)
            throw new ArgumentException(
                "The only difference in dataset position between the two images should be the tile id or the view.");

        _imageProvider = imageProvider;

        _datasetPosition1 = datasetPosition1;
        _datasetPosition2 = datasetPosition2;

        _downsamplingFactorXY = downsamplingFactorXY;
        _downsamplingFactorZ = downsamplingFactorZ;
        _interpolateCorrelation = interpolateCorrelation;
        _overlapInfo = overlapInfo;

        _onShiftComputed = onShiftComputed;

        _debugImageDirectory = debugImageDirectory;

        _planeRange = planeRange;

        // The Id is built with Plane = 0, so tasks that differ only in the plane of their input
        // positions share the Id. The plane range in the Id still separates different ranges.
        var resultDatasetPosition1 = datasetPosition1 with { Plane = 0 };
        var resultDatasetPosition2 = datasetPosition2 with { Plane = 0 };
        Id = new ComputeImageShiftTaskId(resultDatasetPosition1, resultDatasetPosition2, planeRange);

        _planeCount = planeRange.Item2 - planeRange.Item1 + 1;
        // A single plane cannot be reduced in Z, so the factor is forced to 1. Otherwise the plane
        // count is truncated to a multiple of the Z factor. For example, 11 planes with factor 3
        // become 9, and planes 10 and 11 are never loaded.
        if (_planeCount == 1)
            _downsamplingFactorZ = 1;
        else
            _planeCount -= _planeCount % _downsamplingFactorZ;

        var lastPlane = planeRange.Item1 + _planeCount - 1;

        // Crop and XY downsampling are skipped only when both positions are the same tile and the
        // XY factor is 1. In that case whole images are used and are expected to match the crop
        // size.
        var shouldCropDownsample = datasetPosition1.TileId != datasetPosition2.TileId || downsamplingFactorXY > 1;

        // add prerequisites to dependencies
        var dependenciesBuilder = ImmutableArray.CreateBuilder<ITask>(_planeCount * 2 + 1);
        // Prerequisites are interleaved per plane as image1, image2, image1, image2.
        // ConcatenateAndPad relies on this order, with even indices for image 1 and odd for image
        // 2.
        for (var plane = planeRange.Item1; plane <= lastPlane; plane++)
        {
            var datasetPositionOne = datasetPosition1 with { Plane = plane };
            var datasetPositionTwo = datasetPosition2 with { Plane = plane };

            if (shouldCropDownsample)
            {
                var task1 = new CropDownsamplePlaneTask(imageProvider, datasetPositionOne, overlapInfo, downsamplingFactorXY, true);
                var task2 = new CropDownsamplePlaneTask(imageProvider, datasetPositionTwo, overlapInfo, downsamplingFactorXY, false);
                dependenciesBuilder.Add(task1);
                dependenciesBuilder.Add(task2);
            }
            else
            {
                var task1 = imageProvider.GetImage(datasetPositionOne);
                var task2 = imageProvider.GetImage(datasetPositionTwo);
                dependenciesBuilder.Add(task1);
                dependenciesBuilder.Add(task2);
            }
        }
        Prerequisites = dependenciesBuilder.ToImmutable();
    }

    /// <summary>
    /// The ID of this task. Since we changed the plane index in the constructor, two tasks with only
    /// different plane indices will have the same result. So we need to provide them with the same ID.
    /// </summary>
    public BaseUniqueId Id { get; }

    /// <summary>
    /// The prerequisites of this task.
    /// </summary>
    public IImmutableList<ITask> Prerequisites { get; }

    /// <summary>
    /// Whether the task will parallelise itself internally.
    /// </summary>
    public int ThreadCount => 0;

    /// <summary>
    /// Executes the task to compute the image shifts between two datasets.
    /// </summary>
    public TaskResult Execute(IImmutableList<DetailedTaskResult> prerequisitesResults, int threadCount,
        MemoryManager memoryManager, CancellationToken cancellationToken)
    {
        var parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = threadCount
        };
        //=============================================== MKL ADJUSTMENTS =========================================
        var fftWidth = _overlapInfo.CropRegion1.Width / _downsamplingFactorXY;
        var fftHeight = _overlapInfo.CropRegion1.Height / _downsamplingFactorXY;
        var metadata = _imageProvider.GetImageMetadata(_datasetPosition1);
        var bytesPerPixel = metadata.ImageSize.BytesPerPixel;
        var downsampledPlaneCount = _planeCount / _downsamplingFactorZ;

        // Get overlap 1 and overlap 2
        ConcatenateAndPad(prerequisitesResults, fftWidth, fftHeight, bytesPerPixel, true,
            out var overlap1, out var overlap1Id, memoryManager, cancellationToken);
        ConcatenateAndPad(prerequisitesResults, fftWidth, fftHeight, bytesPerPixel, false,
            out var overlap2, out var overlap2Id, memoryManager, cancellationToken);

        if (cancellationToken.IsCancellationRequested)
            return TaskResult.Failure("Task was cancelled.");

        ExportOverlapTiffImages(overlap1.Span, fftWidth, fftHeight, downsampledPlaneCount, bytesPerPixel, true);
        ExportOverlapTiffImages(overlap2.Span, fftWidth, fftHeight, downsampledPlaneCount, bytesPerPixel, false);

        var errorMessage = ComputePCM(overlap1.Span, overlap2.Span, fftWidth, fftHeight, downsampledPlaneCount, bytesPerPixel, threadCount,
            out var pcmFloat, out var pcmFloatId, memoryManager, cancellationToken);
        if (errorMessage != null)
            return TaskResult.Failure(errorMessage);

        FindLocalMaxima(pcmFloat, fftWidth, fftHeight, downsampledPlaneCount, out var localMaxima, out var lmWeights, parallelOptions);

        var allRoundedShifts = new List<Vector3D>();
        var allLmWeights = new List<float>();
        for (var i = 0; i < localMaxima.Count; i++)
        {
            var localMaximum = localMaxima[i];
            var roundedShifts = MaximaToOverlapPxShifts(localMaximum, pcmFloat, fftWidth, fftHeight, downsampledPlaneCount);
            allRoundedShifts.AddRange(roundedShifts);
            allLmWeights.AddRange(Enumerable.Repeat(lmWeights[i], roundedShifts.Count));
        }

        ExportPCMImage(pcmFloat, fftWidth, fftHeight, downsampledPlaneCount, bytesPerPixel);
        // The PCM buffer is released only after the maxima, centroids and debug export have all
        // read it.
        memoryManager.ReleaseBuffer(pcmFloatId);

        // compute NCC between the overlaps for each shift using parallel processing
        var nccValues = new List<double>(allRoundedShifts.Count);
        foreach (var shift in allRoundedShifts)
            nccValues.Add(ComputeNCC(overlap1.Span, overlap2.Span, fftWidth, fftHeight, downsampledPlaneCount,
                bytesPerPixel, shift, parallelOptions));
        // The overlaps are still needed for NCC, so they are released only after all candidate
        // shifts have been scored.
        memoryManager.ReleaseBuffer(overlap1Id);
        memoryManager.ReleaseBuffer(overlap2Id);

        // find maximum NCC value and corresponding shift
        for (var i = 0; i < nccValues.Count; i++)
            nccValues[i] *= allLmWeights[i];
        var maxNCC = nccValues.Max();
        // IndexOf returns the first index holding the maximum, so when two candidates tie, the
        // earlier local maximum, which is the higher PCM peak, wins.
        var maxNCCIndex = nccValues.IndexOf(maxNCC);
        var bestShift = allRoundedShifts[maxNCCIndex];

        // convert position to image shift in um
        var imageShift = OverlapShiftToImageShift(bestShift, metadata.VoxelXSize, metadata.VoxelYSize,
            metadata.VoxelZSize.GetValueOrDefault(), _overlapInfo.OverlapShift, metadata.ZStackDirection);
        // The reported score is the weighted NCC clamped at zero, not the raw NCC. An
        // anticorrelated best candidate is therefore reported with score 0.
        var nccPositive = Math.Max(0, maxNCC);

        var statusMessage = _onShiftComputed(_datasetPosition1, _datasetPosition2,
            new ImageShift(imageShift.X, imageShift.Y, imageShift.Z, nccPositive));

        return statusMessage != null 
            ? TaskResult.Failure(statusMessage) 
            : TaskResult.Success(null);
    }

    /// <summary>
    /// Concatenates and pads the images to the largest size. The planes will be concatenated along the Z axis.
    /// </summary>
    private void ConcatenateAndPad(IImmutableList<DetailedTaskResult> prerequisitesResults, int width, int height, int bytesPerPixel,
        bool isImage1, out Memory<byte> overlap, out BaseUniqueId overlapId,
        MemoryManager memoryManager, CancellationToken cancellationToken)
    {
        // Downsample the images
        var planeSize = width * height * bytesPerPixel;
        var downsampledPlaneCount = _planeCount / _downsamplingFactorZ;
        // If either allocation fails, for example on cancellation, the method returns with the
        // overlap possibly unset. Execute then checks the token before using it.
        if (!memoryManager.AllocateBuffer(planeSize * downsampledPlaneCount, out overlap, out overlapId, cancellationToken) ||
            !memoryManager.AllocateBuffer(width * height, out Span<float> sumBuffer, out var sumBufferId, cancellationToken))
            return;

        for (var p = 0; p < downsampledPlaneCount; p++)
        {
            var downsampledPlanes = new List<byte[]>();
            // Here the loop bound counts downsampled planes, not source ones.
            var reflectedP = ImageUtils.ReflectCoordinate(p, downsampledPlaneCount);
            for (var i = 0; i < _downsamplingFactorZ; i++)
            {
                // Output plane p averages source planes reflectedP*factorZ through
                // reflectedP*factorZ + factorZ - 1. The *2 and +0/+1 select that plane's entry for
                // image 1 or image 2 in the interleaved prerequisites.
                var prerequisiteIndex = ((reflectedP * _downsamplingFactorZ + i) * 2) + (isImage1 ? 0 : 1);
                downsampledPlanes.Add((byte[])prerequisitesResults[prerequisiteIndex].Data);
            }

            var downsampledPlane = overlap.Span.Slice(p * planeSize, planeSize);
            DownsamplePlane(downsampledPlanes, sumBuffer, downsampledPlane, width, height, bytesPerPixel);
        }
        memoryManager.ReleaseBuffer(sumBufferId);
    }

    /// <summary>
    /// Downsamples a plane by averaging Z layers.
    /// </summary>
    private unsafe void DownsamplePlane(List<byte[]> planes, Span<float> sumBuffer, Span<byte> downsampledPlane,
        int width, int height, int bytesPerPixel)
    {
        var inverseDownsamplingFactorZ = 1.0 / _downsamplingFactorZ;

        // The sum buffer is shared across planes, so it has to be cleared before each
        // accumulation.
        sumBuffer.Clear();
        fixed (byte* pResultByte = &downsampledPlane.GetPinnableReference())
        fixed (float* pSum = &sumBuffer.GetPinnableReference())
        {
            for (var i = 0; i < _downsamplingFactorZ; i++)
            {
                fixed (byte* pBuffer = planes[i])
                {
                    for (var pixel = 0; pixel < width * height; pixel++)
                    {
                        if (bytesPerPixel == 2)
                        {
                            var pValue = pBuffer + pixel * bytesPerPixel;
                            pSum[pixel] += *(ushort*)pValue;
                        }
                        else
                        {
                            // Only 16-bit pixels are handled. Any other depth throws on the first
                            // pixel.
                            throw new ArgumentException($"Unsupported bytes per pixel: {bytesPerPixel}");
                        }
                    }
                }
            }
            for (var pixel = 0; pixel < width * height; pixel++)
            {
                if (bytesPerPixel == 2)
                {
                    var pValue = pResultByte + pixel * bytesPerPixel;
                    *(ushort*)pValue = (ushort)(pSum[pixel] * inverseDownsamplingFactorZ);
                }
                else
                {
                    throw new ArgumentException($"Unsupported bytes per pixel: {bytesPerPixel}");
                }
            }
        }
    }

    /// <summary>
    /// Computes the phase correlation matrix (PCM) between the overlaps of two planes.
    /// </summary>
    private string? ComputePCM(ReadOnlySpan<byte> overlap1, ReadOnlySpan<byte> overlap2, int width, int height, int planes,
        int bytesPerPixel, int threadCount, out Span<float> fftPCM, out BaseUniqueId? fftPCMId, MemoryManager memoryManager,
        CancellationToken cancellationToken)
    {
        fftPCM = null!;
        fftPCMId = null!;

        var fftSize = MKLUtils.GetFFTImage3DSize(width, height, planes);
        // Both FFT buffers use the padded in-place layout from GetFFTImage3DSize, which is larger
        // than width*height*planes. The second buffer ends up holding the PCM and is owned by the
        // caller, who releases it.
        if (!memoryManager.AllocateBuffer(fftSize, out Span<float> fftImage1,
                out var fftImage1Id, cancellationToken) ||
            !memoryManager.AllocateBuffer(fftSize, out fftPCM, out fftPCMId,
                cancellationToken))
            return "Task was cancelled.";

        // Converting to fft in-place format
        MKLUtils.Image3DToFFTFormat(overlap1, fftImage1, width, height, planes, bytesPerPixel);
        MKLUtils.Image3DToFFTFormat(overlap2, fftPCM, width, height, planes, bytesPerPixel);

        // Compute FFT
        var errorMessage = MKLUtils.FFT3(fftImage1, width, height, planes, threadCount);
        if (errorMessage != null) return errorMessage;
        errorMessage = MKLUtils.FFT3(fftPCM, width, height, planes, threadCount);
        if (errorMessage != null) return errorMessage;


        // One norms buffer is reused for both spectra. Its contents are overwritten by the second
        // Normalize call.
        var norms = new float[fftImage1.Length];

        MKLUtils.Normalize(fftImage1, norms, NormalizationTolerance);
        MKLUtils.Normalize(fftPCM, norms, NormalizationTolerance);

        // Multiply the second FFT by the conjugate of the first FFT. Put the result in the second FFT buffer
        MKLUtils.MultiplyByConjugate(fftImage1, fftPCM, fftPCM);

        // IFFT the result
        errorMessage = MKLUtils.IFFT3(fftPCM, width, height, planes, threadCount);
        if (errorMessage != null) return errorMessage;

        memoryManager.ReleaseBuffer(fftImage1Id);
        return null;
    }

    /// <summary>
    /// Finds the top 5 local maxima in the FFT result.
    /// </summary>
    private unsafe void FindLocalMaxima(ReadOnlySpan<float> fftPCM, int width, int height, int planes,
        out IImmutableList<Vector3I> localMaxima, out IImmutableList<float> lmWeights, ParallelOptions parallelOptions)
    {
        var pcmWidth = MKLUtils.GetFFTWidth(width);

        var objectLock = new object();

        // Calculate the mean
        var sum = 0f;
        fixed (float* pPCM = &fftPCM.GetPinnableReference())
        {
            var pPCMLocal = pPCM;
            Parallel.For(0, planes, parallelOptions, () => 0f, (z, _, localSum) =>
            {
                for (var y = 0; y < height; y++)   
                {
                    for (var x = 0; x < width; x++)
                    {
                        // The row stride is pcmWidth, the padded FFT row width, not width. Only
                        // the first width columns of each row hold real PCM values.
                        var idx = (z * height + y) * pcmWidth + x;
                        localSum += pPCMLocal[idx];
                    }
                }
                return localSum;
            }, localSum =>
            {
                lock (objectLock)
                    sum += localSum;
            });
        }

        var mean = sum / (width * height * planes);

        // Define neighbor offsets (including diagonals)
        var neighborsShifts = new List<(int x, int y, int z, int index)>();
        for (var dz = -1; dz <= 1; dz++)
        {
            for (var dy = -1; dy <= 1; dy++)
            {
                for (var dx = -1; dx <= 1; dx++)
                {
                    if (dx == 0 && dy == 0 && dz == 0) continue;
                    // The flat offset of each of the 26 neighbours within the padded layout. It is
                    // used only for interior voxels.
                    var idx = (dz * height + dy) * pcmWidth + dx;
                    neighborsShifts.Add((dx, dy, dz, idx));
                }
            }
        }

        // The comparer orders by descending value only, so Last() is the weakest entry. Two maxima
        // with identical values count as duplicates, and the second one is dropped.
        var commonLocalMaximaSet = new SortedSet<(float value, Vector3I Position)>(LocalMaximaComparer);
        var sumOfSquares = 0f;
        fixed (float* pPCM = &fftPCM.GetPinnableReference())
        {
            var pPCMLocal = pPCM;
            Parallel.For(0, planes, parallelOptions, () =>
                    (localMaxima: new SortedSet<(float value, Vector3I Position)>(LocalMaximaComparer), sumOfSquares: 0f),
                (z, _, local) =>
                {
                    for (var y = 0; y < height; y++)
                    {
                        for (var x = 0; x < width; x++)
                        {
                            var idx = (z * height + y) * pcmWidth + x;
                            var value = pPCMLocal[idx];

                            var diff = value - mean;
                            local.sumOfSquares += diff * diff;

                            // Check if it's a local maximum
                            var isLocalMax = true;
                            foreach (var (dx, dy, dz, neighborIndex) in neighborsShifts)
                            {
                                var nx = x + dx;
                                var ny = y + dy;
                                var nz = z + dz;
                                int neighborIdx;
                                // Neighbours across a border wrap circularly, because the PCM is
                                // periodic, so a peak at index 0 is compared with values at the
                                // far edge.
                                if (nx < 0 || nx >= width || ny < 0 || ny >= height || nz < 0 || nz >= planes)
                                {
                                    nx = (nx + width) % width;
                                    ny = (ny + height) % height;
                                    nz = (nz + planes) % planes;
                                    neighborIdx = (nz * height + ny) * pcmWidth + nx;
                                }
                                else
                                {
                                    // The precomputed flat offset is valid only when all three
                                    // neighbour coordinates are inside the volume. Otherwise the
                                    // index is rebuilt from the wrapped coordinates.
                                    neighborIdx = idx + neighborIndex;
                                }
                                // A strictly greater check lets plateaus produce several equal
                                // maxima. With the value-only comparer, only one of a set of
                                // equal-valued maxima is kept in the set.
                                if (pPCMLocal[neighborIdx] > value)
                                {
                                    isLocalMax = false;
                                    break;
                                }
                            }
                            if (!isLocalMax)
                                continue;

                            // Found a local maximum
                            local.localMaxima.Add((value, new Vector3I(x, y, z)));
                            // Keep only the top N local maxima
                            if (local.localMaxima.Count > LocalMaximaCount)
                                local.localMaxima.Remove(local.localMaxima.Last());
                        }
                    }

                    return local;
                }, local =>
                {
                    lock (objectLock)
                    {
                        sumOfSquares += local.sumOfSquares;
                        foreach (var item in local.localMaxima)
                        {
                            commonLocalMaximaSet.Add(item);
                            if (commonLocalMaximaSet.Count > LocalMaximaCount)
                                commonLocalMaximaSet.Remove(commonLocalMaximaSet.Last());
                        }
                    }
                });
        }

        // Population standard deviation of the PCM over the real width*height*planes voxels, i.e.
        // sqrt(sum of squared deviations / voxel count). Pad columns are excluded, like they are
        // from the mean.
        var stdDev = (float)Math.Sqrt(sumOfSquares / (width * height * planes));

        localMaxima = commonLocalMaximaSet.Select(m => m.Position).ToImmutableList();
        lmWeights = commonLocalMaximaSet.Select(m =>
        {
            // Each peak is weighted by its height in standard deviations above the PCM mean,
            // passed through a logistic curve. With center 12.5 and factor 0.293, a peak 12.5
            // sigma above the mean gets weight 0.5, one 20 sigma above gets about 0.90, and one 5
            // sigma above gets about 0.10.
            var z = (m.value - mean) / stdDev;
            return 1f / (1 + MathF.Exp(-PCMContrastFactor * (z - PCMContrastSigmoidCenter)));
        }).ToImmutableList();
    }

    /// <summary>
    /// Converts maxima to overlap overlapPx overlapShifts. Returns multiple shifts in case of ambiguity.
    /// </summary>
    private unsafe IImmutableList<Vector3D> MaximaToOverlapPxShifts(Vector3I maximaCoords, ReadOnlySpan<float> fftPCM,
        int width, int height, int planes)
    {
        var (x, y, z) = maximaCoords;
        double X = x;
        double Y = y;
        double Z = z;

        var pcmWidth = MKLUtils.GetFFTWidth(width);

        // Perform local centroid estimation around the maximum
        double numX = 0, numY = 0, numZ = 0, denom = 0;
        fixed (float* pPCM = &fftPCM.GetPinnableReference())
        {
            for (var dz = -LCMDistance; dz <= LCMDistance; dz++)
            {
                // Loop over neighboring planes (Z axis)
                var tempZ = (int)(Z + dz);
                // This only wraps correctly when the offset is no larger than the axis size. With
                // fewer than 2 planes a -2 offset would stay negative after one addition.
                tempZ = (tempZ + planes) % planes; // Handle Z-axis wrap-around

                for (var dy = -LCMDistance; dy <= LCMDistance; dy++)
                {
                    // Loop over neighboring rows (Y axis)
                    var tempY = (int)(Y + dy);
                    tempY = (tempY + height) % height; // Handle Y-axis wrap-around

                    for (var dx = -LCMDistance; dx <= LCMDistance; dx++)
                    {
                        // Loop over neighboring columns (X axis)
                        var tempX = (int)(X + dx);
                        tempX = (tempX + width) % width; // Handle X-axis wrap-around

                        var idx = (tempZ * height + tempY) * pcmWidth + tempX; // Calculate 1D index
                        var value = pPCM[idx]; // Access the value at this index

                        numX += value * dx;
                        numY += value * dy;
                        numZ += value * dz;
                        denom += value;
                    }
                }
            }
        }

        // A zero weight sum, for example from values that cancel, leaves the integer peak position
        // unrefined instead of dividing by zero.
        if (denom != 0)
        {
            numX /= denom; // Adjust X coordinate by local centroid
            numY /= denom; // Adjust Y coordinate by local centroid
            numZ /= denom; // Adjust Z coordinate by local centroid
        }
        else
        {
            numX = 0;
            numY = 0;
            numZ = 0;
        }

        X += numX;
        Y += numY;
        Z += numZ;

        // Adjust coordinates if they exceed half the FFT image size
        if (X > width / 2.0) X -= width; // Wrap X coordinate back to the left
        if (Y > height / 2.0) Y -= height; // Wrap Y coordinate back to the top
        if (Z > planes / 2.0) Z -= planes; // Wrap Z coordinate back to the front

        // Handle multiple shifts in X, Y, Z directions if needed
        var addXShift = width < height / 2.0; // Add an extra X shift if width is small
        var addYShift = height < width / 2.0; // Add an extra Y shift if height is small
        var addZShift = planes < MultiShiftMaxPlaneCount; // Add an extra Z shift if planes are fewer than 10

        // Add shifts in all combinations
        var shifts = ImmutableArray.CreateBuilder<Vector3D>();
        for (var i = 0; i <= (addXShift ? 1 : 0); i++)
        {
            for (var j = 0; j <= (addYShift ? 1 : 0); j++)
            {
                for (var k = 0; k <= (addZShift ? 1 : 0); k++)
                {
                    // The alias moves toward the opposite sign. For example, X = 3 with width 16
                    // also yields -13, and X = -5 also yields 11.
                    var newX = X + (X < 0 ? 1 : -1) * i * width; // Adjust X shift
                    var newY = Y + (Y < 0 ? 1 : -1) * j * height; // Adjust Y shift
                    var newZ = Z + (Z < 0 ? 1 : -1) * k * planes; // Adjust Z shift

                    shifts.Add(new Vector3D(newX, newY, newZ)); // Add the new shift to the list
                }
            }
        }

        return shifts.ToImmutable(); // Return the list of shifts
    }

    /// <summary>
    /// Optimized trilinear interpolation
    /// </summary>
    private unsafe double InterpolatedValue(ushort* pImage, int width, int height, double xC, double yC, double zC,
        double* pInterpWeights)
    {
        var x0 = (int)Math.Truncate(xC);
        var y0 = (int)Math.Truncate(yC);
        var z0 = (int)Math.Truncate(zC);

        double sum = 0;

        // Precompute base indices for y and z
        for (var dz = 0; dz <= 1; dz++)
        {
            var zIndex = (z0 + dz) * height * width;
            for (var dy = 0; dy <= 1; dy++)
            {
                var yIndex = zIndex + (y0 + dy) * width;
                for (var dx = 0; dx <= 1; dx++)
                {
                    var weight = pInterpWeights[dz * 4 + dy * 2 + dx]; // Precomputed weight
                    if (weight == 0) continue; // Skip zero weights

                    var index = yIndex + (x0 + dx);
                    sum += pImage[index] * weight;
                }
            }
        }

        return sum;
    }

    /// <summary>
    /// Converts the overlap overlapPx shifts to image shifts.
    /// Also takes overlap into account.
    /// </summary>
    private Vector3D OverlapShiftToImageShift(Vector3D pxShift, double voxelXSize, double voxelYSize,
        double voxelZSize, Vector2D overlapShift, int zStackDirection)
    {
        // need to invert x to read from left to right (opposite from original direction)
        var xShift = -(pxShift.X * voxelXSize * _downsamplingFactorXY) + overlapShift.X;
        var yShift = (pxShift.Y * voxelYSize * _downsamplingFactorXY) + overlapShift.Y;
        var zShift = -pxShift.Z * voxelZSize * _downsamplingFactorZ * zStackDirection;

        return (xShift, yShift, zShift);
    }

    /// <summary>
    /// Convenient method for debugging to export the overlaps.
    /// </summary>
    private void ExportOverlapTiffImages(ReadOnlySpan<byte> overlap, int width, int height, int planes, int bytesPerPixel, bool isImage1)
    {
        if (_debugImageDirectory == null)
            return;

        // Build the file name
        var folderName = _datasetPosition1.TileId != _datasetPosition2.TileId
            ? $"T{_datasetPosition1.TimePoint:0000}, Tile {_datasetPosition1.TileId} - {_datasetPosition2.TileId}, View {_datasetPosition1.View}"
            : $"T{_datasetPosition1.TimePoint:0000}, Tile {_datasetPosition1.TileId}, View {_datasetPosition1.View} - {_datasetPosition2.View}";

        var tiffName = isImage1 ? "overlap1" : "overlap2";
        tiffName += $"_p{_planeRange.Item1}-{_planeRange.Item2}";

        TiffUtils.WriteTiff(Path.Combine(_debugImageDirectory, folderName + "_" + tiffName + ".tif"),
            overlap, width, height, planes, bytesPerPixel);
    }

    /// <summary>
    /// Format PCM image to image and export to debug directory.
    /// </summary>
    private void ExportPCMImage(Span<float> fftPCM, int width, int height, int planes, int bytesPerPixel)
    {
        if (_debugImageDirectory == null)
            return;

        // Pad cells are first set to MaxValue so they do not become the minimum, then to MinValue
        // so they do not become the maximum. The data is then stretched to the full unsigned range
        // of the pixel depth, for example 0 to 65535 for 2 bytes. This rescales the PCM buffer in
        // place, so it must run after every read of the raw PCM.
        MKLUtils.SetFFTFormatPadValues3D(fftPCM, width, height, planes, float.MaxValue);
        var min = ImageUtils.FindMin(fftPCM);
        ImageUtils.SubtractScalar(fftPCM, min);

        MKLUtils.SetFFTFormatPadValues3D(fftPCM, width, height, planes, float.MinValue);
        var max = ImageUtils.FindMax(fftPCM);
        MKLUtils.MultiplyByScalar(fftPCM, (float)(Math.Pow(2, 8 * bytesPerPixel) - 1) / max);

        var pcmByte = new byte[width * height * planes * bytesPerPixel];
        MKLUtils.FFTFormatToImage3D(fftPCM, pcmByte, width, height, planes, bytesPerPixel);

        // Build the file name
        var folderName = _datasetPosition1.TileId != _datasetPosition2.TileId
            ? $"T{_datasetPosition1.TimePoint:0000}, Tile {_datasetPosition1.TileId} - {_datasetPosition2.TileId}, View {_datasetPosition1.View}"
            : $"T{_datasetPosition1.TimePoint:0000}, Tile {_datasetPosition1.TileId}, View {_datasetPosition1.View} - {_datasetPosition2.View}";

        var tiffName = $"pcm_p{_planeRange.Item1}-{_planeRange.Item2}";
        TiffUtils.WriteTiff(Path.Combine(_debugImageDirectory, folderName + "_" + tiffName + ".tif"),
            pcmByte, width, height, planes, bytesPerPixel);
    }
}
