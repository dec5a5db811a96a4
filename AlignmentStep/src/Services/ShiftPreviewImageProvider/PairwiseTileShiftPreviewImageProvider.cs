/*
 * Builds a two-channel preview of one pair of tiles in a position. Channel 0 holds tile 1, and
 * channel 1 holds tile 2 placed by the shift stored for the requested time point and view. The
 * constructor reads time point 1 metadata and takes the per-axis extent of the pair's shifts over
 * every time point and view. From these it fixes one raster size and one tile 1 offset, which
 * every later request uses. GetImageMetadata presents the result as a single tile (1,1) with two
 * synthetic channels, and GetImage turns each request into a compute task over the wrapped
 * provider. Both results are memoized per DatasetPosition.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq;
using AlignmentStep.Models;
using AlignmentStep.Services.ShiftPreviewImageProvider.Models;
using ImageIO.Models;
using ImageIO.Models.DatasetSize;
using ImageIO.Services.ImageProviders;
using ImageIO.Utilities;
using PostProcessingCommon.Utilities;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;

namespace AlignmentStep.Services.ShiftPreviewImageProvider;

public class PairwiseTileShiftPreviewImageProvider : BaseShiftPreviewImageProvider
{
    private static readonly IImmutableList<ImageColor> DefaultChannelColors = ImmutableList.Create(ImageColor.Red, ImageColor.Green, ImageColor.Blue, ImageColor.White);

    private readonly IImageProvider _imageProvider;
    private readonly AlignmentResult _alignmentResult;
    /// <summary>
    /// Index of the source channel read from both tiles; the output always has exactly two
    /// channels, whatever this value is.
    /// </summary>
    private readonly int _channel;

    // We compute image width and height based on a union of images from all time points and views,
    // so it makes sense to keep metadata of individual images cached.
    private readonly ConcurrentDictionary<DatasetPosition, ImageMetadata> _cachedMetadata = new();

    // Similarly, the same tasks are often requested multiple times.
    private readonly ConcurrentDictionary<DatasetPosition, ITask> _cachedTasks = new();

    /// <summary>
    /// Raster size and tile 1 offset, in tile 1 voxels; written only by
    /// ComputeImageSizeAndRelTile1Position during construction and read by every later call.
    /// </summary>
    private int _imageWidth;
    private int _imageHeight;
    private int _imagePlaneCount;
    private int _tile1StartX;
    private int _tile1StartY;
    /// <summary>
    /// 1-based: the raster Z offset plus one, so an offset of 0 planes is stored as 1.
    /// </summary>
    private int _tile1StartPlane;
    private readonly IImmutableList<string> _channelNames;
    private Vector3D _tile1ShiftFromCenter;

    public PairwiseTileShiftPreviewImageProvider(IImageProvider imageProvider, AlignmentResult alignmentResult, string settingsProfile, string position, Vector2I tileId1, Vector2I tileId2, int channel)
    {
        _imageProvider = imageProvider;
        _alignmentResult = alignmentResult;
        _channel = channel;
        TileId1 = tileId1;
        TileId2 = tileId2;

        // We only use the first time point as a reference
        var datasetPosition = new DatasetPosition(1, settingsProfile, position, tileId1, 1, 1, null);
        // Both tiles' metadata use time point 1 and the same remaining fields; only TileId differs
        // for tile 2.
        var tile1Metadata = imageProvider.GetImageMetadata(datasetPosition);
        var tile2Metadata = imageProvider.GetImageMetadata(datasetPosition with { TileId = tileId2 });
        ComputeImageSizeAndRelTile1Position(imageProvider, alignmentResult, tile1Metadata, tile2Metadata);
        // channel must be a valid index into tile 1's ChannelNames.
        var channelName = tile1Metadata.ChannelNames[channel];
        // Names follow the pattern "1: <tile 1 id> - <channel>" and "2: <tile 2 id> - <channel>";
        // their count sets the output channel count everywhere below.
        _channelNames = ImmutableList.Create(["1: " + tileId1 + " - " + channelName, "2: " + tileId2 + " - " + channelName]);
        // Uses _imagePlaneCount, so this must stay after the ComputeImageSizeAndRelTile1Position
        // call above.
        DatasetSize = new PairwiseTileShiftPreviewDatasetSize(imageProvider.DatasetSize, settingsProfile, position, _imagePlaneCount, _channelNames);
    }

    public override IDatasetSize DatasetSize { get; }
    public Vector2I TileId1 { get; }
    public Vector2I TileId2 { get; }

    public override ImageMetadata GetImageMetadata(DatasetPosition datasetPosition)
    {
        // A hit returns the cached instance; a request that fails the checks below returns null
        // and is not cached.
        if (_cachedMetadata.TryGetValue(datasetPosition, out var metadata))
            return metadata;

        // The preview exposes one tile (1,1), and only the first settings profile and position of
        // its DatasetSize; anything else, or a time point past the count, has no metadata.
        if (datasetPosition.TimePoint > DatasetSize.TimePointCount ||
            datasetPosition.SettingsProfile != DatasetSize.SettingsProfiles[0] ||
            datasetPosition.Position != DatasetSize.Positions[0] ||
            datasetPosition.TileId.X != 1 || datasetPosition.TileId.Y != 1
            )
            return null;

        // Only time point, profile and position come from the request; the other fields use the
        // same fixed values as the constructor.
        var tile1Metadata = _imageProvider.GetImageMetadata(new DatasetPosition(datasetPosition.TimePoint, datasetPosition.SettingsProfile, datasetPosition.Position, TileId1, 1, 1, null));
        // The offset was measured at time point 1, and it is applied to this time point's tile 1
        // coordinates to reach the aggregated box center.
        var coordinates = tile1Metadata.Coordinates + _tile1ShiftFromCenter;
        // The shared raster size, two channels and a single tile replace those fields; the other
        // size fields stay as tile 1's.
        var imageSize = tile1Metadata.ImageSize with
        {
            Width = _imageWidth,
            Height = _imageHeight,
            Planes = _imagePlaneCount,
            Channels = _channelNames.Count,
            Tiles = (1, 1),
        };
        var metadataToCache = tile1Metadata with
        {
            Coordinates = coordinates,
            ImageSize = imageSize,
            ChannelNames = _channelNames,
            ChannelColors = DefaultChannelColors,
            IsChannelAvailable = ImmutableList.Create(Enumerable.Repeat(true, _channelNames.Count).ToArray()),
        };
        metadataToCache = MetadataUtils.UpdateSoftwareMetadata(metadataToCache);
        // Two concurrent misses can both build metadata; the later write replaces the earlier one
        // in the cache.
        _cachedMetadata[datasetPosition] = metadataToCache;
        return metadataToCache;
    }

    public override ITask GetImage(DatasetPosition datasetPosition)
    {
        // Tasks are keyed by the full request, including plane and channel, so each (plane,
        // channel) pair gets its own task.
        if (_cachedTasks.TryGetValue(datasetPosition, out var task))
            return task;
        // Maps the output plane into tile 1. With _tile1StartPlane 4 (raster Z offset 3), output
        // plane 5 reads tile 1 plane 2. The channel is swapped for the source channel, and this
        // position is reused for tile 2 below.
        var datasetPosition1 = datasetPosition with { TileId = TileId1, Plane = datasetPosition.Plane - (_tile1StartPlane - 1), Channel = _channel };

        switch (datasetPosition.Channel)
        {
            case 0:
                // Channel 0 draws tile 1 at the fixed offset computed in the constructor.
                task = new ComputeImage1ChannelTask(Id, _imageProvider, datasetPosition1, _imageWidth, _imageHeight, _tile1StartX, _tile1StartY);
                break;
            case 1:
                // Channel 1 places tile 2 by this time point and view's own shift, not by the
                // extent used for sizing.
                var metadata1 = _imageProvider.GetImageMetadata(datasetPosition1);
                var metadata2 = _imageProvider.GetImageMetadata(datasetPosition1 with { TileId = TileId2 });
                // The output metadata for the request; its box is the raster that tile 2 is
                // located in.
                var targetMetadata = GetImageMetadata(datasetPosition);
                var shift = _alignmentResult.GetPairwiseTileShift(datasetPosition.TimePoint, datasetPosition.View, TileId1, TileId2);
                if (shift == null)
                    throw new InvalidOperationException("No shift available for the specified tile pair.");
                var imageSize1 = ImageGeometryUtils.ComputeImageSize(metadata1);
                var imageSize2 = ImageGeometryUtils.ComputeImageSize(targetMetadata);
                // Tile 2's box is its stored coordinates plus the shift, sized like tile 1, the
                // same way the constructor sized it.
                var imageSizeBoundary1 = ImageGeometryUtils.ComputeImageBoundary(metadata2.Coordinates + shift.Value.Shift, imageSize1, metadata2.ZStackDirection);
                var imageSizeBoundary2 = ImageGeometryUtils.ComputeImageBoundary(targetMetadata.Coordinates, imageSize2, targetMetadata.ZStackDirection);
                // Offset of tile 2 inside the output raster, measured in tile 1 voxel sizes.
                var tile2PositionInRaster = ImageGeometryUtils.GetTilePositionInRaster(imageSizeBoundary2, imageSizeBoundary1, metadata1.VoxelXSize, metadata1.VoxelYSize, metadata1.VoxelZSize);
                // Tile 2 plane for this output plane: with a raster Z offset of 2, output plane 5
                // maps to plane 3.
                var tile2PlaneInRaster = datasetPosition.Plane - tile2PositionInRaster.Z;
                task = new ComputeImage2ChannelTask(Id, _imageProvider, datasetPosition1 with { TileId = TileId2 }, tile2PlaneInRaster, _imageWidth, _imageHeight, tile2PositionInRaster.X, tile2PositionInRaster.Y);
                break;
            default:
                // Only the two synthetic channels exist; any other index throws before anything is
                // cached.
                throw new ArgumentException("Invalid channel number. Only channels 0 and 1 are supported.");
        }
        _cachedTasks[datasetPosition] = task;
        return task;
    }

    public override bool HasImage(DatasetPosition datasetPosition)
    {
        // Depends only on time point and view; the request's tile, plane and channel are ignored.
        // This matches the shift lookup in GetImage's channel 1 case.
        return _alignmentResult.GetPairwiseTileShift(datasetPosition.TimePoint, datasetPosition.View, TileId1, TileId2) != null;
    }

    #region Utilities

    /// <summary>
    /// Called once from the constructor. It takes the per-axis min and max of all pair shifts,
    /// places tile 2 at both extremes and unions those boxes with tile 1's box, all sized like tile
    /// 1 at time point 1. Rasterizing the union against tile 1's box then gives the output size in
    /// voxels and tile 1's offset inside it.
    /// </summary>
    private void ComputeImageSizeAndRelTile1Position(IImageProvider imageProvider, AlignmentResult alignmentResult, ImageMetadata tile1Metadata, ImageMetadata tile2Metadata)
    {
        // Let's find a bounding box of the tile pair over all time points and views
        double minX = double.MaxValue;
        double minY = double.MaxValue;
        double minZ = double.MaxValue;
        double maxX = double.MinValue;
        double maxY = double.MinValue;
        double maxZ = double.MinValue;
        var timePointsCount = imageProvider.DatasetSize.TimePointCount;
        var viewsCount = imageProvider.DatasetSize.GetViewCount(tile1Metadata.SettingsProfile);
        // Time points and views are 1-based; a (tp, v) with no shift for the pair adds nothing to
        // the extent.
        for (int tp = 1; tp <= timePointsCount; tp++)
        {
            for (int v = 1; v <= viewsCount; v++)
            {
                var shift = alignmentResult.GetPairwiseTileShift(tp, v, TileId1, TileId2);
                if (shift == null)
                    continue;
                minX = Math.Min(minX, shift.Value.X);
                minY = Math.Min(minY, shift.Value.Y);
                minZ = Math.Min(minZ, shift.Value.Z);
                maxX = Math.Max(maxX, shift.Value.X);
                maxY = Math.Max(maxY, shift.Value.Y);
                maxZ = Math.Max(maxZ, shift.Value.Z);
            }
        }

        var imageSize1 = ImageGeometryUtils.ComputeImageSize(tile1Metadata);
        // Min and max are taken per axis, so these two placements bracket every observed shift
        // along each axis, and the union covers tile 2 at any time point and view.
        var tile2CoordinatesMin = tile2Metadata.Coordinates + (Vector3D)(minX, minY, minZ);
        var tile2CoordinatesMax = tile2Metadata.Coordinates + (Vector3D)(maxX, maxY, maxZ);
        var imageSizeBoundary1 = ImageGeometryUtils.ComputeImageBoundary(tile1Metadata.Coordinates, imageSize1, tile1Metadata.ZStackDirection);
        var imageSizeBoundary2Min = ImageGeometryUtils.ComputeImageBoundary(tile2CoordinatesMin, imageSize1, tile2Metadata.ZStackDirection);
        var imageSizeBoundary2Max = ImageGeometryUtils.ComputeImageBoundary(tile2CoordinatesMax, imageSize1, tile2Metadata.ZStackDirection);
        var aggregatedImageSizeBoundary = ImageGeometryUtils.AggregateImageBoundaries(ImmutableList.Create(imageSizeBoundary1, imageSizeBoundary2Min, imageSizeBoundary2Max));
        (aggregatedImageSizeBoundary, var imageSize, var tile1PositionInRaster) =
            ImageGeometryUtils.ConstrainedRasterizeBoundary(aggregatedImageSizeBoundary, imageSizeBoundary1,
                tile1Metadata.VoxelXSize, tile1Metadata.VoxelYSize, tile1Metadata.VoxelZSize);
        _imageWidth = imageSize.X;
        _imageHeight = imageSize.Y;
        _imagePlaneCount = imageSize.Z;
        _tile1StartX = tile1PositionInRaster.X;
        _tile1StartY = tile1PositionInRaster.Y;
        // Stored 1-based for the plane mapping in GetImage; the X and Y offsets stay as returned.
        _tile1StartPlane = tile1PositionInRaster.Z + 1;

        // _tile1ShiftFromCenter is needed to adjust Coordinates in ImageMetadata
        _tile1ShiftFromCenter = aggregatedImageSizeBoundary.Center - tile1Metadata.Coordinates;
    }

    #endregion
}
