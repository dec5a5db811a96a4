/*
 * Presents fused rasters as an image provider built on a source provider whose tiles and views are
 * blended into one raster per position, optionally cut into contiguous output tiles of a fixed
 * size. Init builds a FusedDatasetSize from the source and its alignment results, then wraps the
 * source's pyramid levels and its "MaxZ" data in nested fused providers with adjusted settings.
 * GetImageMetadata derives each output tile's metadata from one source tile's metadata plus the
 * fused geometry. GetImage relies on that metadata to find the source tiles crossing the requested
 * plane and builds a ComputeFusedImageTask. Both results are cached per DatasetPosition in
 * concurrent dictionaries.
 */
using System.Collections.Concurrent;
using FusionStep.Services.FusedImageProvider.Models;
using FusionStep.Models.Settings;
using SoftwareCommon.Models.Math;
using ImageIO.Models;
using ImageIO.Models.DatasetSize;
using ImageIO.Services.ImageProviders;
using SoftwareCommon.Models.Tasks;
using ImageIO.Services.ImageProviders.PyramidProvider;
using ImageIO.Utilities;
using AlignmentStep.Services.AlignedImageProvider;
using System.Collections.Immutable;
using PostProcessingCommon.Utilities;

namespace FusionStep.Services.FusedImageProvider;

public class FusedImageProvider : IImageProvider
{
    #region Fields

    private readonly FusionStepSettings _settings;
    private readonly IImageProvider _source;
    /// <summary>
    /// Not readonly because it is assigned in Init, and readonly fields can only be set directly
    /// inside a constructor.
    /// </summary>
    private FusedDatasetSize _datasetSize;
    private readonly int _tileSize;
    /// <summary>
    /// Stays null unless the source exposes an IPyramidProvider under "Pyramids"; GetOptionalData
    /// hands it out unchanged.
    /// </summary>
    private IPyramidProvider _pyramidProvider;
    /// <summary>
    /// Stays null unless the source exposes an image provider under "MaxZ".
    /// </summary>
    private IImageProvider _maxProjZProvider;
    /// <summary>
    /// True only for the nested provider built over the source's "MaxZ" data, and for its pyramid
    /// levels; it reaches FusedDatasetSize and forces tile centers to Z 0.
    /// </summary>
    private readonly bool _isMaxProjZ = false;

    /// <summary>
    /// Caches keyed by the full DatasetPosition, so each tile, plane and time point is computed at
    /// most once per key and then reused.
    /// </summary>
    readonly ConcurrentDictionary<DatasetPosition, ImageMetadata> _cachedMetadata = [];
    readonly ConcurrentDictionary<DatasetPosition, ITask> _cachedTasks = [];

    #endregion

    #region Constructors

    /// <summary>
    /// The alignment results come from the source's optional data; the `as` cast yields null when
    /// the entry is missing or has another type.
    /// </summary>
    public FusedImageProvider(FusionStepSettings settings, IImageProvider source, int tileSize)
    {
        _settings = settings;
        _source = source;
        _tileSize = tileSize;
        var alignmentProvider = source.GetOptionalData("AlignmentResults") as AlignmentResultsProvider;
        Init(alignmentProvider);
    }

    /// <summary>
    /// Used for nested providers (pyramid levels and max projection) so they share the parent's
    /// alignment provider instead of looking it up again.
    /// </summary>
    private FusedImageProvider(FusionStepSettings settings, IImageProvider source, int tileSize, AlignmentResultsProvider? alignmentProvider, bool isMaxProjZ = false)
    {
        _settings = settings;
        _source = source;
        _tileSize = tileSize;
        _isMaxProjZ = isMaxProjZ;
        Init(alignmentProvider);
    }

    #endregion

    #region Methods

    private void Init(AlignmentResultsProvider? alignmentProvider)
    {
        _datasetSize = new FusedDatasetSize(_source, _source.DatasetSize, alignmentProvider,
            _settings.SourceAlignment, _tileSize, _isMaxProjZ);

        if (_source.GetOptionalData("Pyramids") is IPyramidProvider sourcePyramid)
        {
            // For each source level provider, this builds a fused provider over that level whose
            // blending diameters are scaled down to the level's resolution.
            _pyramidProvider = new MappedPyramidProvider(sourcePyramid, this, (levelProvider, level) =>
            {
                // Cloning keeps the parent's settings unchanged while the level's copy is edited.
                FusionStepSettings levelSettings = _settings.Clone() as FusionStepSettings;

                Vector3I levelFactor = sourcePyramid.GetLevelFactor(level);

                // Integer division: a diameter of 10 at factor 4 gives 2, and a factor larger than
                // the diameter gives 0.
                levelSettings.BlendingDiameterXY = _settings.BlendingDiameterXY / levelFactor.X;
                levelSettings.BlendingDiameterZ = _settings.BlendingDiameterZ / levelFactor.Z;

                // Interpolation stays on only along axes where the level is not downsampled.
                if (levelFactor.X != 1)
                    levelSettings.InterpolateXY = false;
                if (levelFactor.Z != 1)
                    levelSettings.InterpolateZ = false;

                // Passing _isMaxProjZ keeps the levels of a max-projection provider in
                // max-projection mode.
                return new FusedImageProvider(levelSettings, levelProvider, _tileSize, alignmentProvider, _isMaxProjZ);
            });
        }

        if (_source.GetOptionalData("MaxZ") is IImageProvider maxZProvider)
        {
            FusionStepSettings maxZSettings = _settings.Clone() as FusionStepSettings;
            // A max projection has a single plane, so blending in Z is reduced to a diameter of 1.
            maxZSettings.BlendingDiameterZ = 1;
            _maxProjZProvider = new FusedImageProvider(maxZSettings, maxZProvider, _tileSize, alignmentProvider, true);
        }
    }

    public static Vector3I GetImageSize(IImageProvider sourceProvider,
        string sourceAlignment, string settingsProfile, string position)
    {
        var alignmentProvider = sourceProvider.GetOptionalData("AlignmentResults") as AlignmentResultsProvider;
        // Only the size part of the tuple returned by FusedDatasetSize is passed on.
        return FusedDatasetSize.GetImageSize(sourceProvider, alignmentProvider, sourceAlignment, settingsProfile, position).Item2;
    }

    #endregion

    #region IImageSlicesProvider

    public IDatasetSize DatasetSize => _datasetSize;

    public ImageMetadata GetImageMetadata(DatasetPosition datasetPosition)
    {
        if (_cachedMetadata.TryGetValue(datasetPosition, out ImageMetadata value))
            return value;

        //Validate input.
        if (datasetPosition.TimePoint > this.DatasetSize.TimePointCount
            || !DatasetSize.GetPositions(datasetPosition.SettingsProfile).Contains(datasetPosition.Position)
            || !DatasetSize.GetTileIds(datasetPosition.Position, datasetPosition.SettingsProfile).Contains(datasetPosition.TileId))
            return null;

        //Use source to fetch a dummy source signal to get metadata.
        var sourceTiles = _source.DatasetSize.GetTileIds(datasetPosition.Position, datasetPosition.SettingsProfile);
        // The first source tile at plane 1 and view 1 supplies the metadata base; only fields not
        // overwritten below, such as voxel sizes, carry over into the result.
        var dummyPosition = new DatasetPosition(datasetPosition.TimePoint, datasetPosition.SettingsProfile,
            datasetPosition.Position, sourceTiles.First(), 1, 1, null);
        var metadata = _source.GetImageMetadata(dummyPosition);

        //Get fused image size.
        Vector3I imageSize = _datasetSize.GetImageSize(datasetPosition.Position, datasetPosition.SettingsProfile);
        ImageBoundary imageBoundary = _datasetSize.GetImageBoundary(datasetPosition.TimePoint,
            datasetPosition.SettingsProfile, datasetPosition.Position);

        Vector3D tileCenter;
        ImageSize tileSize;
        ImageMetadata tileMetadata;
        if (DatasetSize.HasContiguousTiles)
        {
            // Tile ids are 1-based: tile (2,1) with a tile size of 512 starts at pixel (512,0).
            Vector2I tilePosition = (datasetPosition.TileId - 1) * _tileSize;
            Vector2I tileRemainder = imageSize.XY - tilePosition;
            // Edge tiles are clipped: with a width of 1200 and tile size 512, tile 3 starts at
            // 1024 and is 176 wide.
            Vector2I rasterTileSize = tileRemainder.Min(new Vector2I(_tileSize, _tileSize));

            // X decreases from XFrom as pixel X grows, while Y adds to YFrom; with XFrom 100,
            // start 512, width 512 and voxel size 0.5 the center is 100 - 768 * 0.5 = -284.
            double fusedXCenter = imageBoundary.XFrom - (tilePosition.X + rasterTileSize.X / 2.0) * metadata.VoxelXSize;
            double fusedYCenter = imageBoundary.YFrom + (tilePosition.Y + rasterTileSize.Y / 2.0) * metadata.VoxelYSize;
            tileCenter = new Vector3D(fusedXCenter, fusedYCenter, imageBoundary.Center.Z);

            // Total sizes describe the whole raster, while Width and Height describe only this
            // tile.
            tileSize = metadata.ImageSize with
            {
                TotalWidth = imageSize.X,
                TotalHeight = imageSize.Y,
                Width = rasterTileSize.X,
                Height = rasterTileSize.Y,
                StandardTileSize = this._tileSize,
                Planes = DatasetSize.GetPlaneCount(datasetPosition.Position, datasetPosition.SettingsProfile),
                Views = 1,
                Tiles = DatasetSize.GetTileCount(datasetPosition.Position,
                    datasetPosition.SettingsProfile)
            };
        }
        else
        {
            // Without contiguous tiles the single output tile covers the whole raster, so it
            // shares the boundary's center.
            tileCenter = imageBoundary.Center;
            tileSize = metadata.ImageSize with
            {
                Width = imageSize.X,
                Height = imageSize.Y,
                Planes = DatasetSize.GetPlaneCount(datasetPosition.Position, datasetPosition.SettingsProfile),
                Views = 1,
                Tiles = DatasetSize.GetTileCount(datasetPosition.Position, datasetPosition.SettingsProfile)
            };
        }

        if (_isMaxProjZ)
        {
            // The max projection is flattened to one plane placed at Z 0.
            tileCenter = tileCenter with {Z = 0};
        }

        tileMetadata = metadata with
        {
            TileId = datasetPosition.TileId,
            Coordinates = tileCenter,
            ImageSize = tileSize,
            HasContiguousTiles = DatasetSize.HasContiguousTiles,
            ShadingCorrectionFactors = null
        };

        tileMetadata = MetadataUtils.UpdateSoftwareMetadata(tileMetadata);

        // Cached only after all fields are set, so a cached entry is always complete.
        _cachedMetadata[datasetPosition] = tileMetadata;
        return tileMetadata;
    }

    public ITask GetImage(DatasetPosition datasetPosition)
    {
        if (_cachedTasks.TryGetValue(datasetPosition, out ITask value))
            return value;

        ImageMetadata rasterMetadata = GetImageMetadata(datasetPosition);

        Vector3I tileShift;
        if (DatasetSize.HasContiguousTiles)
        {
            // Contiguous tiles need the standard tile size to turn a tile id into a pixel offset.
            if (rasterMetadata.ImageSize.StandardTileSize is null)
                throw new InvalidOperationException("Standard tile size is not defined for contiguous tiles.");
            // With a standard tile size of 512, tile (3,2) at plane 5 gives a shift of
            // (1024,512,4).
            tileShift = new Vector3I(
                rasterMetadata.ImageSize.StandardTileSize.Value * (datasetPosition.TileId.X - 1),
                rasterMetadata.ImageSize.StandardTileSize.Value * (datasetPosition.TileId.Y - 1),
                datasetPosition.Plane - 1);
        }
        else
        {
            tileShift = new Vector3I(0, 0, datasetPosition.Plane - 1);
        }

        var rasterSize = ImageGeometryUtils.ComputeImageSize(rasterMetadata);

        // Only the requested plane is placed in space, so the boundary below is one plane thick.
        Vector3D planePosition = rasterMetadata.Coordinates with
        {
            Z = ImageGeometryUtils.GetPlaneZPosition(rasterMetadata, datasetPosition.Plane)
        };

        ImageBoundary planeBoundary = ImageGeometryUtils.ComputeImageBoundary(
            planePosition, rasterSize, rasterMetadata.ZStackDirection);

        //Find *all* source tiles that intersect with this plane, as we need to initialize every tile for this plane, in order to fuse.
        IImmutableDictionary<TileId3, ImageBoundary> sourceTileBoundaries = _datasetSize.GetSourceTileBoundaries(datasetPosition.TimePoint,
            datasetPosition.SettingsProfile, datasetPosition.Position);

        HashSet<TileId3> intersectingTiles = [.. sourceTileBoundaries.Where((kvp) =>
        {
            return ImageGeometryUtils.DoBoundariesIntersect(planeBoundary, kvp.Value);
        })
        .Select((kvp) => kvp.Key)];

        ImageBoundary rasterBoundary = _datasetSize.GetImageBoundary(datasetPosition.TimePoint,
            datasetPosition.SettingsProfile, datasetPosition.Position);

        //Fuse each source tile into the raster.
        ImmutableDictionary<DatasetPosition, ImageBoundary>.Builder sourceBoundaries = ImmutableDictionary.CreateBuilder<DatasetPosition, ImageBoundary>();
        ImmutableDictionary<DatasetPosition, double>.Builder sourcePlanes = ImmutableDictionary.CreateBuilder<DatasetPosition, double>();

        int viewCount = _source.DatasetSize.GetViewCount(datasetPosition.SettingsProfile);
        // A tile is used only through its view-1 entry, and only when every view from 1 to
        // viewCount crosses the plane; with two views, a tile whose view 2 alone intersects is
        // skipped entirely.
        foreach (var tileId in intersectingTiles)
        {
            // Only init one views for each tile if we have more than one view per raster.
            if (tileId.View != 1
                || !Enumerable.Range(1, viewCount).All((view) => intersectingTiles.Contains(tileId with { View = view })))
                continue;

            for (int v = 1; v <= viewCount; v++)
            {
                var tileBoundary = sourceTileBoundaries[tileId with { View = v }];
                // Source positions always use plane 1, because the depth within each source tile
                // is recorded separately in sourcePlanes.
                var sourceDatasetPosition = datasetPosition with
                {
                    TileId = new(tileId.TileX, tileId.TileY),
                    Plane = 1,
                    View = v
                };
                sourceBoundaries.Add(sourceDatasetPosition, tileBoundary);

                Vector3D positionInRaster = ImageGeometryUtils.GetTilePositionInRaster(
                    rasterBoundary, tileBoundary, rasterMetadata.VoxelXSize,
                    rasterMetadata.VoxelYSize, rasterMetadata.VoxelZSize);
                // Converts the raster plane into the tile's own Z: plane 10 with the tile starting
                // at raster Z 3.5 gives 6.5.
                double z = datasetPosition.Plane - positionInRaster.Z;
                sourcePlanes.Add(sourceDatasetPosition, z);
            }
        }

        IImmutableDictionary<Vector2I, double> viewSwitchZ = _datasetSize.GetViewSwitchZ(
            datasetPosition.TimePoint, datasetPosition.SettingsProfile, datasetPosition.Position);

        // The task receives the whole raster boundary and the tile shift, so it can place this
        // output tile inside the fused raster.
        ComputeFusedImageTask task = new(_source, rasterBoundary, tileShift, rasterMetadata, planePosition.Z,
            _settings, sourceBoundaries.ToImmutable(), sourcePlanes.ToImmutable(), viewSwitchZ);
        _cachedTasks[datasetPosition] = task;
        return task;
    }

    public bool HasImage(DatasetPosition datasetPosition)
    {
        // Reports true for every position, including those that GetImageMetadata rejects with
        // null.
        return true;
    }

    public object? GetOptionalData(string optionalKey)
    {
        // Nested providers are exposed under the same keys they were read from in the source, so
        // further fused or mapped layers can find them.
        return optionalKey switch
        {
            "Pyramids" => _pyramidProvider,
            "MaxZ" => _maxProjZProvider,
            _ => null,
        };
    }

    #endregion
}
