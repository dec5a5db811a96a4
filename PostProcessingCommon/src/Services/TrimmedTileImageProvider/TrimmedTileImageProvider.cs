/*
 * Presents an image provider whose neighbouring tiles overlap as one whose tiles abut, by trimming
 * a fixed number of pixels off interior tile edges. GetImageMetadata derives each trimmed tile's
 * size, a square standard tile size, the total image size and shifted coordinates, then caches the
 * result per position. GetImage pairs the source tile's image task with a GetTrimmedTileTask that
 * crops to that size, also cached per position. The constructor wraps the source's pyramid levels
 * and max-projection providers with the same distance, and GetOptionalData returns only those
 * wrappers.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using ImageIO.Models;
using ImageIO.Models.DatasetSize;
using ImageIO.Services.ImageProviders;
using ImageIO.Services.ImageProviders.PyramidProvider;
using ImageIO.Utilities;
using PostProcessingCommon.Services.TrimmedTileImageProvider.Models;
using PostProcessingCommon.Utilities;
using SoftwareCommon.Models.Tasks;

namespace PostProcessingCommon.Services.TrimmedTileImageProvider;

public class TrimmedTileImageProvider : IImageProvider
{
    private readonly int _distance;
    private readonly IPyramidProvider? _pyramidProvider;

    /// <summary>
    /// Keyed by the full dataset position, tile id included; a null metadata result is never
    /// stored.
    /// </summary>
    private readonly ConcurrentDictionary<DatasetPosition, ImageMetadata> _cachedMetadata = [];
    private readonly ConcurrentDictionary<DatasetPosition, ITask> _cachedTasks = [];
    private readonly IImageProvider _source;
    private readonly IImmutableDictionary<string, IImageProvider> _maxProjProviders;

    public TrimmedTileImageProvider(IImageProvider source, int distance)
    {
        if (source.DatasetSize.HasContiguousTiles)
        {
            throw new ArgumentException(
                "Source image provider cannot have contiguous tiles.",
                nameof(source));
        }

        _source = source;
        _distance = distance;

        DatasetSize = new TrimmedTileDatasetSize(source.DatasetSize);

        var sourcePyramidProvider = (source.GetOptionalData("Pyramids") as IPyramidProvider);
        if (sourcePyramidProvider != null)
        {
            // Each pyramid level is wrapped in a new trimming provider with the same distance,
            // through the factory passed to MappedPyramidProvider.
            _pyramidProvider = new MappedPyramidProvider(
                sourcePyramidProvider,
                this,
                (levelProvider, _) => new TrimmedTileImageProvider(levelProvider, distance)
            );
        }

        var maxProjProvidersBuilder = ImmutableDictionary.CreateBuilder<string, IImageProvider>();
        // Only keys whose optional data is an image provider get a wrapper; GetOptionalData
        // returns null for the rest.
        foreach (string key in MaxProjectionUtils.MaxProjectionKeys)
        {
            var value = source.GetOptionalData(key) as IImageProvider;
            if (value != null)
            {
                maxProjProvidersBuilder[key] = new TrimmedTileImageProvider(
                    value,
                    distance
                );
            }
        }
        _maxProjProviders = maxProjProvidersBuilder.ToImmutable();
    }

    public IDatasetSize DatasetSize { get; }

    public ImageMetadata? GetImageMetadata(DatasetPosition datasetPosition)
    {
        if (_cachedMetadata.TryGetValue(datasetPosition, out var cachedMetadata))
        {
            return cachedMetadata;
        }

        var metadata = _source.GetImageMetadata(datasetPosition);
        if (metadata == null)
        {
            return null;
        }

        var tileIds = _source.DatasetSize.GetTileIds(datasetPosition.Position, datasetPosition.SettingsProfile);
        // Picks a tile from the first column, first row, last column and last row; First and Last
        // throw if the grid has no such tile. Their sizes set the trimmed sizes used below.
        var firstColIndex = tileIds.First(t => t.X == 1);
        var firstRowIndex = tileIds.First(t => t.Y == 1);
        var lastColIndex = tileIds.Last(t => t.X == metadata.ImageSize.Tiles.X);
        var lastRowIndex = tileIds.Last(t => t.Y == metadata.ImageSize.Tiles.Y);

        var firstColMetadata = _source.GetImageMetadata(datasetPosition with { TileId = firstColIndex });
        var firstRowMetadata = _source.GetImageMetadata(datasetPosition with { TileId = firstRowIndex });
        var lastColMetadata = _source.GetImageMetadata(datasetPosition with { TileId = lastColIndex });
        var lastRowMetadata = _source.GetImageMetadata(datasetPosition with { TileId = lastRowIndex });

        // An edge tile loses distance on its single interior side only; the adjustments below add
        // it back when the first column is also the last (a single column), and likewise for rows.
        int firstColMinAdjustedWidth = firstColMetadata.ImageSize.Width - _distance;
        int firstRowMinAdjustedHeight = firstRowMetadata.ImageSize.Height - _distance;
        int lastColMinAdjustedWidth = lastColMetadata.ImageSize.Width - _distance;
        int lastRowMinAdjustedHeight = lastRowMetadata.ImageSize.Height - _distance;

        if (firstColIndex.X == metadata.ImageSize.Tiles.X)
        {
            firstColMinAdjustedWidth += _distance;
        }
        if (firstRowIndex.Y == metadata.ImageSize.Tiles.Y)
        {
            firstRowMinAdjustedHeight += _distance;
        }
        if (lastColIndex.X == 1)
        {
            lastColMinAdjustedWidth += _distance;
        }
        if (lastRowIndex.Y == 1)
        {
            lastRowMinAdjustedHeight += _distance;
        }

        // The standard tile is square, with a side equal to the larger of the first column's
        // trimmed width and the first row's trimmed height.
        int maxTileWidth = Math.Max(firstColMinAdjustedWidth, firstRowMinAdjustedHeight);
        if (firstColIndex.X == metadata.ImageSize.Tiles.X
            && firstRowIndex.Y == metadata.ImageSize.Tiles.Y)
        {
            // For a single tile, make sure that the width is a multiple of 16.
            maxTileWidth = (int)(Math.Ceiling(maxTileWidth / 16.0) * 16);
        }

        // Every column but the last counts at the standard size; for example 3 columns, standard
        // 974 and a last column of 974 give 2922.
        int totalWidth = maxTileWidth * (metadata.ImageSize.Tiles.X - 1) + lastColMinAdjustedWidth;
        int totalHeight = maxTileWidth * (metadata.ImageSize.Tiles.Y - 1) + lastRowMinAdjustedHeight;

        int width = metadata.ImageSize.Width;
        int height = metadata.ImageSize.Height;
        double coordinatesX = metadata.Coordinates.X;
        double coordinatesY = metadata.Coordinates.Y;

        // Remove the distance from tiles past the first column, apply x shift to account for half of the reduced width.
        if (datasetPosition.TileId.X > 1)
        {
            width -= _distance;
            coordinatesX -= (_distance * metadata.VoxelXSize / 2);
        }
        if (datasetPosition.TileId.Y > 1)
        {
            height -= _distance;
            coordinatesY += (_distance * metadata.VoxelXSize / 2);
        }

        // Tiles before the last column also lose distance on the right, but never end up narrower
        // than the first column's trimmed width. Example: distance 50, 1024-wide tiles, middle
        // column: 1024-50-50 = 924 is below 974, so width becomes 974 and xShift becomes 0,
        // leaving only the left-side shift.
        if (datasetPosition.TileId.X < metadata.ImageSize.Tiles.X)
        {
            width -= _distance;
            double xShift = _distance;
            if (width < firstColMinAdjustedWidth)
            {
                xShift = _distance - (firstColMinAdjustedWidth - width);
                width = firstColMinAdjustedWidth;
            }

            coordinatesX += (xShift * metadata.VoxelXSize / 2);
        }
        // The same rule as for columns, with the first row's trimmed height as the floor and the
        // coordinate shift applied with the opposite sign.
        if (datasetPosition.TileId.Y < metadata.ImageSize.Tiles.Y)
        {
            height -= _distance;
            double yShift = _distance;
            if (height < firstRowMinAdjustedHeight)
            {
                yShift = _distance - (firstRowMinAdjustedHeight - height);
                height = firstRowMinAdjustedHeight;
            }

            coordinatesY -= (yShift * metadata.VoxelXSize / 2);
        }

        // Width and Height now describe this tile after trimming, TotalWidth and TotalHeight the
        // whole stitched image.
        var standardImageSize = metadata.ImageSize with
        {
            TotalWidth = totalWidth,
            TotalHeight = totalHeight,
            Width = width,
            Height = height,
            StandardTileSize = maxTileWidth
        };
        metadata = metadata with
        {
            HasContiguousTiles = true,
            ImageSize = standardImageSize,
            Coordinates = metadata.Coordinates with
            {
                X = coordinatesX,
                Y = coordinatesY
            }
        };

        metadata = MetadataUtils.UpdateSoftwareMetadata(metadata);

        _cachedMetadata[datasetPosition] = metadata;

        return metadata;
    }

    public ITask? GetImage(DatasetPosition datasetPosition)
    {
        if (_cachedTasks.TryGetValue(datasetPosition, out var cachedTask))
        {
            return cachedTask;
        }

        // Needs both the untrimmed size (crop stride) and the trimmed size (crop target); if
        // either metadata is missing, no task is built and nothing is cached.
        var currentTileMetadata = _source.GetImageMetadata(datasetPosition);
        var newTileMetadata = GetImageMetadata(datasetPosition);

        if (currentTileMetadata == null || newTileMetadata == null)
        {
            return null;
        }

        var sourceTask = _source.GetImage(datasetPosition);
        var trimTask = new GetTrimmedTileTask(
            sourceTask,
            currentTileMetadata.ImageSize,
            datasetPosition,
            _distance,
            newTileMetadata.ImageSize);

        // Keeps one task instance per position, so repeated requests share the same task and id.
        _cachedTasks[datasetPosition] = trimTask;

        return trimTask;
    }

    /// <summary>
    /// Trimming never changes which images exist, so this passes straight through.
    /// </summary>
    public bool HasImage(DatasetPosition datasetPosition) => _source.HasImage(datasetPosition);

    public object? GetOptionalData(string optionalKey)
    {
        if (optionalKey == "Pyramids")
        {
            // Null when the source offered no pyramid provider.
            return _pyramidProvider;
        }

        if (_maxProjProviders.TryGetValue(optionalKey, out var topView))
        {
            return topView;
        }

        return null;
    }
}
