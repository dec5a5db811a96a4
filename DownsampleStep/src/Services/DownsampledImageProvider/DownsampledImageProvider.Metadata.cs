using System;
using ImageIO.Models;
using ImageIO.Utilities;
using PostProcessingCommon.Utilities;
using SoftwareCommon.Models.Math;

namespace DownsampleStep.Services.DownsampledImageProvider;

public partial class DownsampledImageProvider
{
    #region Method
    /// <summary>
    /// The metadata of the first source tile and plane that the output image reads, with the
    /// downsampled sizes, voxel sizes and centre.
    /// </summary>
    public ImageMetadata? GetImageMetadata(DatasetPosition datasetPosition)
    {
        if (_cachedMetadata.TryGetValue(datasetPosition, out var metadata))
        {
            return metadata;
        }

        if (_downsamplingFactors is (1, 1, 1))
        {
            return _sourceProvider.GetImageMetadata(datasetPosition);
        }

        if (!DatasetSize.IsDatasetPositionValidForMetadata(datasetPosition)
            || datasetPosition.Plane > DatasetSize.GetPlaneCount(datasetPosition.Position, datasetPosition.SettingsProfile))
        {
            return null;
        }

        // Same first prerequisite as DownsampleImageTask: output tile and plane N start at source
        // tile and plane (N - 1) * factor + 1.
        var firstSourcePosition = datasetPosition with
        {
            TileId = DatasetSize.HasContiguousTiles ? ((datasetPosition.TileId - 1) * _downsamplingFactors.XY) + 1 : datasetPosition.TileId,
            Plane = ((datasetPosition.Plane - 1) * _downsamplingFactors.Z) + 1
        };
        var sourceMetadata = _sourceProvider.GetImageMetadata(firstSourcePosition);
        if (sourceMetadata == null)
        {
            return null;
        }

        var sourceSize = sourceMetadata.ImageSize;
        var totalSize = new Vector2I(sourceSize.TotalWidth, sourceSize.TotalHeight) / _downsamplingFactors.XY;
        Vector2I tileSize;
        if (sourceMetadata.HasContiguousTiles)
        {
            if (!sourceSize.StandardTileSize.HasValue)
            {
                throw new InvalidOperationException("Standard tile size is not defined for contiguous tiles.");
            }

            // factor x factor source tiles of standard size S shrink to one output tile of size S.
            tileSize = ImageGeometryUtils.ComputeTileSize(datasetPosition.TileId, sourceSize.StandardTileSize.Value, totalSize);
        }
        else
        {
            tileSize = new Vector2I(sourceSize.Width, sourceSize.Height) / _downsamplingFactors.XY;
        }

        var imageSize = sourceSize with
        {
            Width = tileSize.X,
            Height = tileSize.Y,
            TotalWidth = totalSize.X,
            TotalHeight = totalSize.Y,
            Planes = DatasetSize.GetPlaneCount(datasetPosition.Position, datasetPosition.SettingsProfile),
            Tiles = DatasetSize.GetTileCount(datasetPosition.Position, datasetPosition.SettingsProfile)
        };
        var voxelXSize = sourceMetadata.VoxelXSize * _downsamplingFactors.X;
        var voxelYSize = sourceMetadata.VoxelYSize * _downsamplingFactors.Y;
        var voxelZSize = sourceMetadata.VoxelZSize * _downsamplingFactors.Z;

        // The output starts at the same edges as its first source tile and stack, but it may be
        // shorter (rounded down), so its centre is taken from those edges.
        var sourceBoundary = ImageGeometryUtils.ComputeImageBoundary(sourceMetadata);
        var size = ImageGeometryUtils.ComputeImageSize(imageSize.Width, imageSize.Height, imageSize.Planes,
            voxelXSize, voxelYSize, voxelZSize);
        var coordinates = new Vector3D(
            sourceBoundary.XFrom - size.X / 2,
            sourceBoundary.YFrom + size.Y / 2,
            sourceBoundary.ZFrom - size.Z / 2 * sourceMetadata.ZStackDirection);

        metadata = sourceMetadata with
        {
            TileId = datasetPosition.TileId,
            ImageSize = imageSize,
            VoxelXSize = voxelXSize,
            VoxelYSize = voxelYSize,
            VoxelZSize = voxelZSize,
            Coordinates = coordinates
        };
        metadata = MetadataUtils.UpdateSoftwareMetadata(metadata);
        _cachedMetadata[datasetPosition] = metadata;
        return metadata;
    }
    #endregion Method
}
