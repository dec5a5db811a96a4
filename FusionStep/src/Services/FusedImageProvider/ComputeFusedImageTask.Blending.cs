using System;
using System.Collections.Generic;
using System.Threading;
using ImageIO.Models;
using ImageIO.Utilities;
using SoftwareCommon.Services.MemoryManager;

namespace FusionStep.Services.FusedImageProvider;

public partial class ComputeFusedImageTask
{
    /// <summary>
    /// Places every used source tile in the pixel frame of the output tile. Output pixel i reads
    /// source pixel i + offset, where offset is the output tile's start minus the source tile's
    /// start in raster voxels. dstPixelBoundaries holds [xMin, xMax, yMin, yMax) of the output
    /// pixels whose source pixel lies in the source tile; dstBoundaries holds
    /// the source tile's whole extent (pixel edges) in the same frame; srcBoundaries holds the
    /// source pixel read at (xMin, yMin); interpWeights holds the 8 trilinear weights, index
    /// z*4+y*2+x, from the sub-pixel offset and the fractional source plane.
    /// </summary>
    private void ComputeDstPixelBoundaries(out Dictionary<DatasetPosition, int[]> dstPixelBoundaries,
                                           out Dictionary<DatasetPosition, double[]> dstBoundaries,
                                           out Dictionary<DatasetPosition, int[]> srcBoundaries,
                                           out Dictionary<DatasetPosition, double[]> interpWeights)
    {
        dstPixelBoundaries = new Dictionary<DatasetPosition, int[]>();
        dstBoundaries = new Dictionary<DatasetPosition, double[]>();
        srcBoundaries = new Dictionary<DatasetPosition, int[]>();
        interpWeights = new Dictionary<DatasetPosition, double[]>();
        var width = _tileMetadata.ImageSize.Width;
        var height = _tileMetadata.ImageSize.Height;
        foreach (var sourcePosition in _sourceToPrerequisiteIndex.Keys)
        {
            var tilePosition = ImageGeometryUtils.GetTilePositionInRaster(
                _imageBoundary, _sourceBoundaries[sourcePosition], _tileMetadata.VoxelXSize,
                _tileMetadata.VoxelYSize, _tileMetadata.VoxelZSize);
            var offsetX = _tileShift.X - tilePosition.X;
            var offsetY = _tileShift.Y - tilePosition.Y;

            // Example: offset -100.25 and a source 512 wide give output pixels 101 to 611, which
            // read source pixels 0.75 to 510.75; offset -100 gives 100 to 611, source 0 to 511.
            var xMin = Math.Max(0, (int)Math.Ceiling(-offsetX));
            var yMin = Math.Max(0, (int)Math.Ceiling(-offsetY));
            var xMax = Math.Max(xMin, Math.Min(width, (int)Math.Floor(_sourceImageSize!.Width - 1 - offsetX) + 1));
            var yMax = Math.Max(yMin, Math.Min(height, (int)Math.Floor(_sourceImageSize.Height - 1 - offsetY) + 1));
            dstPixelBoundaries[sourcePosition] = [xMin, xMax, yMin, yMax];
            dstBoundaries[sourcePosition] = [-offsetX - 0.5, _sourceImageSize.Width - 0.5 - offsetX,
                                             -offsetY - 0.5, _sourceImageSize.Height - 0.5 - offsetY];
            srcBoundaries[sourcePosition] = [(int)Math.Floor(offsetX + xMin), (int)Math.Floor(offsetY + yMin)];
            interpWeights[sourcePosition] =
                ImageUtils.CalculateInterpolationWeights(offsetX, offsetY, _sourcePlanes[sourcePosition]);
        }
    }

    /// <summary>
    /// Per source, a weight for each pixel of its output region: a linear ramp that rises from the
    /// source tile's edge to 1 at BlendingDiameterXY pixels inside (1 everywhere for a diameter of
    /// 0), times the view's Z blending factor with two views. The weights of all sources that cover
    /// a pixel are then scaled to sum to 1.
    /// </summary>
    private IDictionary<DatasetPosition, Memory<float>> ComputeBlendingWeights(
        Dictionary<DatasetPosition, int[]> dstPixelBoundaries, Dictionary<DatasetPosition, double[]> dstBoundaries,
        MemoryManager memoryManager, CancellationToken cancellationToken)
    {
        var weights = new Dictionary<DatasetPosition, Memory<float>>();
        var width = _tileMetadata.ImageSize.Width;
        if (!memoryManager.AllocateBuffer<float>(width * _tileMetadata.ImageSize.Height, out var weightSums,
                                                 out var weightSumsId, cancellationToken, clear: true))
            return weights;

        foreach (var (sourcePosition, p) in dstPixelBoundaries)
        {
            var edges = dstBoundaries[sourcePosition];
            var zFactor = _zBlendingFactor.GetValueOrDefault(sourcePosition, 1f);
            var dstWidth = p[1] - p[0];
            var weight = new float[dstWidth * (p[3] - p[2])];
            for (var y = p[2]; y < p[3]; y++)
            {
                for (var x = p[0]; x < p[1]; x++)
                {
                    var distance = Math.Min(Math.Min(x - edges[0], edges[1] - x), Math.Min(y - edges[2], edges[3] - y));
                    var ramp = _settings.BlendingDiameterXY > 0 ? Math.Min(1, distance / _settings.BlendingDiameterXY) : 1;
                    var value = (float)ramp * zFactor;
                    weight[(y - p[2]) * dstWidth + x - p[0]] = value;
                    weightSums[y * width + x] += value;
                }
            }

            weights[sourcePosition] = weight;
        }

        foreach (var (sourcePosition, p) in dstPixelBoundaries)
        {
            var weight = weights[sourcePosition].Span;
            var dstWidth = p[1] - p[0];
            for (var i = 0; i < weight.Length; i++)
                weight[i] /= weightSums[(p[2] + i / dstWidth) * width + p[0] + i % dstWidth];
        }

        memoryManager.ReleaseBuffer(weightSumsId);
        return weights;
    }
}
