/*
 * Builds a two-channel preview of view 1 against view 2 of the same tile, with view 2 placed by
 * the view shift stored for the requested time point and tile. The constructor sizes one raster
 * using the first tile id at time point 1, widened to the per-axis extent of view shifts over
 * every time point and tile. GetImageMetadata reshapes view 1's metadata into a single-view image
 * with two synthetic channels. GetImage maps each output plane and channel onto a compute task
 * over the wrapped provider. Both results are memoized per DatasetPosition.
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

public class ViewsShiftPreviewImageProvider : BaseShiftPreviewImageProvider
{
    private static readonly IImmutableList<ImageColor> DefaultChannelColors = ImmutableList.Create(ImageColor.Red, ImageColor.Green, ImageColor.Blue, ImageColor.White);

    private readonly IImageProvider _imageProvider;
    private readonly AlignmentResult _alignmentResult;
    /// <summary>
    /// Source channel index read from both views; the output always has exactly two channels.
    /// </summary>
    private readonly int _channel;

    // We compute image width and height based on a union of images from all time points and tiles,
    // so it makes sense to keep metadata of individual images cached.
    private readonly ConcurrentDictionary<DatasetPosition, ImageMetadata> _cachedMetadata = new();

    // Similarly, the same tasks are often requested multiple times.
    private readonly ConcurrentDictionary<DatasetPosition, ITask> _cachedTasks = new();

    /// <summary>
    /// Raster size and view 1 offset in view 1 voxels; set only during construction by
    /// ComputeImageSizeAndRelView1Position.
    /// </summary>
    private int _imageWidth;
    private int _imageHeight;
    private int _imagePlaneCount;
    private int _view1StartX;
    private int _view1StartY;
    /// <summary>
    /// 1-based: the raster Z offset plus one.
    /// </summary>
    private int _view1StartPlane;
    private readonly IImmutableList<string> _channelNames;
    private Vector3D _view1ShiftFromCenter;

    public ViewsShiftPreviewImageProvider(IImageProvider imageProvider, AlignmentResult alignmentResult, string settingsProfile, string position, int channel)
    {
        _imageProvider = imageProvider;
        _alignmentResult = alignmentResult;
        _channel = channel;

        // We only use the first time point as a reference
        var tileIds = imageProvider.DatasetSize.GetTileIds(position, settingsProfile);
        // The first tile id of the position is the reference; its view 1 and view 2 at time point
        // 1 supply the sizing inputs.
        var datasetPosition = new DatasetPosition(1, settingsProfile, position, tileIds.First(), 1, 1, null);
        var view1Metadata = imageProvider.GetImageMetadata(datasetPosition);
        var view2Metadata = imageProvider.GetImageMetadata(datasetPosition with { View = 2 });
        ComputeImageSizeAndRelView1Position(imageProvider, alignmentResult, view1Metadata, view2Metadata);
        // channel must be a valid index into view 1's ChannelNames.
        var channelName = view1Metadata.ChannelNames[channel];
        // Two names, one per view, and their count fixes the output channel count.
        _channelNames = ImmutableList.Create(["View 1 - " + channelName, "View 2 - " + channelName]);
        // Pass the plane count computed above, so this call must come after
        // ComputeImageSizeAndRelView1Position.
        DatasetSize = new ViewsShiftPreviewDatasetSize(imageProvider.DatasetSize, settingsProfile, position, _imagePlaneCount, _channelNames);
    }

    public override IDatasetSize DatasetSize { get; }

    public override ImageMetadata GetImageMetadata(DatasetPosition datasetPosition)
    {
        // A cache hit returns the stored instance; a rejected request returns null and is not
        // cached.
        if (_cachedMetadata.TryGetValue(datasetPosition, out var metadata))
            return metadata;

        // Any tile id passes: only time point, the first settings profile and the first position
        // are checked.
        if (datasetPosition.TimePoint > DatasetSize.TimePointCount ||
            datasetPosition.SettingsProfile != DatasetSize.SettingsProfiles[0] ||
            datasetPosition.Position != DatasetSize.Positions[0])
            return null;

        // The request is forwarded unchanged, so its tile, view, plane and channel reach the
        // wrapped provider as given. The offset measured at time point 1 is then added to the
        // coordinates.
        var view1Metadata = _imageProvider.GetImageMetadata(datasetPosition);
        var coordinates = view1Metadata.Coordinates + _view1ShiftFromCenter;
        // One view and two channels replace the source counts; the other size fields stay as view
        // 1's.
        var imageSize = view1Metadata.ImageSize with
        {
            Width = _imageWidth,
            Height = _imageHeight,
            Planes = _imagePlaneCount,
            Channels = _channelNames.Count,
            Views = 1,
        };
        var metadataToCache = view1Metadata with
        {
            Coordinates = coordinates,
            ImageSize = imageSize,
            ChannelNames = _channelNames,
            ChannelColors = DefaultChannelColors,
            IsChannelAvailable = ImmutableList.Create(Enumerable.Repeat(true, _channelNames.Count).ToArray()),
        };
        metadataToCache = MetadataUtils.UpdateSoftwareMetadata(metadataToCache);
        // Concurrent misses may both build metadata; the later write wins in the cache.
        _cachedMetadata[datasetPosition] = metadataToCache;
        return metadataToCache;
    }

    public override ITask GetImage(DatasetPosition datasetPosition)
    {
        // The key is the whole request, so each plane and channel combination is cached
        // separately.
        if (_cachedTasks.TryGetValue(datasetPosition, out var task))
            return task;
        // Output plane to view 1 plane: with _view1StartPlane 3 (Z offset 2), output plane 7 reads
        // view 1 plane 5. The channel becomes the source channel.
        var datasetPosition1 = datasetPosition with { View = 1, Plane = datasetPosition.Plane - (_view1StartPlane - 1), Channel = _channel };
        switch (datasetPosition.Channel)
        {
            case 0:
                // Channel 0 draws view 1 at the constructor's fixed offset.
                task = new ComputeImage1ChannelTask(Id, _imageProvider, datasetPosition1, _imageWidth, _imageHeight, _view1StartX, _view1StartY);
                break;
            case 1:
                // Channel 1 locates view 2 by the shift for this time point and tile, inside the
                // raster described by this provider's own metadata.
                var metadata1 = _imageProvider.GetImageMetadata(datasetPosition1);
                var metadata2 = GetImageMetadata(datasetPosition);
                var view2Metadata = _imageProvider.GetImageMetadata(datasetPosition1 with { View = 2 });
                var shift = _alignmentResult.GetViewShift(datasetPosition.TimePoint, datasetPosition.TileId);
                if (shift == null)
                    throw new InvalidOperationException("No shift available.");
                // Both boxes use view 1's size for view 2, as the sizing step did.
                var imageSize1 = ImageGeometryUtils.ComputeImageSize(metadata1);
                var imageSize2 = ImageGeometryUtils.ComputeImageSize(metadata2);
                // As in the sizing step, the shift is added to view 2's coordinates.
                var imageSizeBoundary1 = ImageGeometryUtils.ComputeImageBoundary(view2Metadata.Coordinates + shift.Value.Shift, imageSize1, view2Metadata.ZStackDirection);
                var imageSizeBoundary2 = ImageGeometryUtils.ComputeImageBoundary(metadata2.Coordinates, imageSize2, metadata2.ZStackDirection);
                // View 2's offset inside the output raster, in view 1 voxel sizes.
                var view2PositionInRaster = ImageGeometryUtils.GetTilePositionInRaster(imageSizeBoundary2, imageSizeBoundary1, metadata1.VoxelXSize, metadata1.VoxelYSize, metadata1.VoxelZSize);
                // With a raster Z offset of 1, output plane 4 reads view 2 plane 3.
                var view2PlaneInRaster = datasetPosition.Plane - view2PositionInRaster.Z;
                task = new ComputeImage2ChannelTask(Id, _imageProvider, datasetPosition1 with { View = 2 }, view2PlaneInRaster, _imageWidth, _imageHeight, 
                    view2PositionInRaster.X, view2PositionInRaster.Y);
                break;
            default:
                // Any channel other than 0 or 1 throws, and nothing is cached.
                throw new ArgumentException("Invalid channel number. Only channels 0 and 1 are supported.");
        }
        _cachedTasks[datasetPosition] = task;
        return task;
    }

    public override bool HasImage(DatasetPosition datasetPosition)
    {
        // Depends on time point and tile only; the request's view, plane and channel do not
        // matter.
        return _alignmentResult.GetViewShift(datasetPosition.TimePoint, datasetPosition.TileId) != null;
    }

    #region Utilities

    /// <summary>
    /// Called once from the constructor. It collects per-axis min and max view shifts over all time
    /// points and tiles, and places view 2 at both extremes with view 1's size. It unions those
    /// boxes with view 1's box, then rasterizes the union against view 1's box to get the output
    /// size and view 1's offset.
    /// </summary>
    private void ComputeImageSizeAndRelView1Position(IImageProvider imageProvider, AlignmentResult alignmentResult, ImageMetadata view1Metadata, ImageMetadata view2Metadata)
    {
        // Let's find a bounding box of the view shifts over all time points and tiles
        double minX = double.MaxValue;
        double minY = double.MaxValue;
        double minZ = double.MaxValue;
        double maxX = double.MinValue;
        double maxY = double.MinValue;
        double maxZ = double.MinValue;
        var timePointsCount = imageProvider.DatasetSize.TimePointCount;
        var tileIds = imageProvider.DatasetSize.GetTileIds(view1Metadata.Position, view1Metadata.SettingsProfile);
        // 1-based time points; each tile id of the position is checked, and a missing shift adds
        // nothing.
        for (int tp = 1; tp <= timePointsCount; tp++)
        {
            foreach (var tileId in tileIds)
            {
                var shift = alignmentResult.GetViewShift(tp, tileId);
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

        var imageSize1 = ImageGeometryUtils.ComputeImageSize(view1Metadata);
        // Taking min and max per axis means these two placements bracket every observed view shift
        // along each axis.
        var view2CoordinatesMin = view2Metadata.Coordinates + (Vector3D)(minX, minY, minZ);
        var view2CoordinatesMax = view2Metadata.Coordinates + (Vector3D)(maxX, maxY, maxZ);
        var imageSizeBoundary1 = ImageGeometryUtils.ComputeImageBoundary(view1Metadata.Coordinates, imageSize1, view1Metadata.ZStackDirection);
        var imageSizeBoundary2Min = ImageGeometryUtils.ComputeImageBoundary(view2CoordinatesMin, imageSize1, view2Metadata.ZStackDirection);
        var imageSizeBoundary2Max = ImageGeometryUtils.ComputeImageBoundary(view2CoordinatesMax, imageSize1, view2Metadata.ZStackDirection);
        var aggregatedImageSizeBoundary = ImageGeometryUtils.AggregateImageBoundaries(ImmutableList.Create(imageSizeBoundary1, imageSizeBoundary2Min, imageSizeBoundary2Max));
        (aggregatedImageSizeBoundary, var imageSize, var view1PositionInRaster) =
            ImageGeometryUtils.ConstrainedRasterizeBoundary(aggregatedImageSizeBoundary, imageSizeBoundary1,
                view1Metadata.VoxelXSize, view1Metadata.VoxelYSize, view1Metadata.VoxelZSize);
        _imageWidth = imageSize.X;
        _imageHeight = imageSize.Y;
        _imagePlaneCount = imageSize.Z;
        _view1StartX = view1PositionInRaster.X;
        _view1StartY = view1PositionInRaster.Y;
        // Stored 1-based to match the plane mapping in GetImage.
        _view1StartPlane = view1PositionInRaster.Z + 1;

        // _view1ShiftFromCenter is needed to adjust Coordinates in ImageMetadata
        _view1ShiftFromCenter = aggregatedImageSizeBoundary.Center - view1Metadata.Coordinates;
    }

    #endregion
}
