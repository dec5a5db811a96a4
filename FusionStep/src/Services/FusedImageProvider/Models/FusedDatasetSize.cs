/*
 * Describes a fused view of a source dataset by passing through its time points, positions,
 * settings profiles and channels and computing the rest for each position and profile pair on
 * first use. The computed data is cached under ObjectLock until ModifiedVersion is next read after
 * the source's version has changed. Tile boundaries come either from each file's own coordinates
 * or from a named alignment result. Boundaries of views 1 and 2 are merged into one view, and the
 * output extent is the smallest rasterized, edge-cropped size over all time points. That extent is
 * re-centered on each time point's boundary, and the max-projection flag flattens everything to a
 * single plane.
 */
using System.Collections.Immutable;
using AlignmentStep.Services.AlignedImageProvider;
using ImageIO.Models;
using ImageIO.Models.DatasetSize;
using ImageIO.Services.ImageProviders;
using ImageIO.Utilities;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;

namespace FusionStep.Services.FusedImageProvider.Models;

/// <summary>
/// Exposes the fused layout as one view per tile. The output is split into a grid of tiles of
/// tileSize voxels only when the source has more than one tile somewhere.
/// </summary>
public class FusedDatasetSize(
    IImageProvider sourceProvider,
    IDatasetSize sourceDatasetSize,
    AlignmentResultsProvider? alignmentProvider,
    string? sourceAlignment,
    int tileSize,
    bool isMaxProjZ = false) : ModifiableObject, IDatasetSize
{
    private readonly IImageProvider _sourceProvider = sourceProvider;
    private readonly IDatasetSize _sourceDatasetSize = sourceDatasetSize;
    /// <summary>
    /// Starts as null, so the first read of ModifiedVersion clears the cache and calls OnModified.
    /// </summary>
    private int? _sourceDatasetVersion;
    private readonly AlignmentResultsProvider? _alignmentProvider = alignmentProvider;
    private readonly bool _isMaxProjZ = isMaxProjZ;
    private readonly string? _sourceAlignment = sourceAlignment;
    private readonly int _tileSize = tileSize;

    public int TimePointCount => _sourceDatasetSize.TimePointCount;

    public IImmutableList<string> Positions => _sourceDatasetSize.Positions;

    public IImmutableList<string> SettingsProfiles => _sourceDatasetSize.SettingsProfiles;

    /// <summary>
    /// Evaluated once at construction from the source. It is true as soon as any profile has any
    /// position whose tile count is not (1, 1).
    /// </summary>
    public bool HasContiguousTiles { get; } =
        sourceDatasetSize.SettingsProfiles.Any(s => sourceDatasetSize.GetPositions(s)
            .Any(p => sourceDatasetSize.GetTileCount(p, s) != (1, 1)));

    public override int ModifiedVersion
    {
        get
        {
            lock (ObjectLock)
            {
                // The cache is only invalidated here, when a caller reads ModifiedVersion; the
                // getters below do not check the source version themselves.
                if (_sourceDatasetSize?.ModifiedVersion != _sourceDatasetVersion)
                {
                    _sourceDatasetVersion = _sourceDatasetSize?.ModifiedVersion;
                    _spData.Clear();
                    OnModified();
                }
            }
            return base.ModifiedVersion;
        }
    }

    public IImmutableList<string> GetPositions(string settingsProfile)
    {
        return _sourceDatasetSize.GetPositions(settingsProfile);
    }

    public IImmutableList<string> GetSettingsProfiles(string position)
    {
        return _sourceDatasetSize.GetSettingsProfiles(position);
    }

    public IImmutableList<Vector2I> GetTileIds(string position, string settingsProfile)
    {
        // A profile that the position does not use yields an empty list instead of building cached
        // data for an unknown combination.
        if (!GetSettingsProfiles(position).Contains(settingsProfile))
            return ImmutableList.Create<Vector2I>();
        return GetSPData(position, settingsProfile).TileIds;
    }

    public Vector2I GetTileCount(string position, string settingsProfile)
    {
        if (!GetSettingsProfiles(position).Contains(settingsProfile))
            return (0, 0);
        return GetSPData(position, settingsProfile).TileCount;
    }

    public IImmutableList<string> GetChannels(string settingsProfile)
    {
        return _sourceDatasetSize.GetChannels(settingsProfile);
    }

    /// <summary>
    /// Views 1 and 2 are merged into a single boundary, so the fused output always reports exactly
    /// one view.
    /// </summary>
    public int GetViewCount(string settingsProfile) => 1;

    public int GetPlaneCount(string position, string settingsProfile)
    {
        if (!GetSettingsProfiles(position).Contains(settingsProfile))
            return 0;
        return GetSPData(position, settingsProfile).PlaneCount;
    }

    public Vector3I GetImageSize(string position, string settingsProfile)
    {
        if (!GetSettingsProfiles(position).Contains(settingsProfile))
            return (0, 0, 0);
        return GetSPData(position, settingsProfile).ImageSize;
    }

    public ImageBoundary GetImageBoundary(int timePoint, string settingsProfile, string position)
    {
        // Time points are 1-based, so time point 1 reads index 0. Any time point above
        // TimePointCount gets an all-zero boundary.
        if (timePoint > TimePointCount || !GetSettingsProfiles(position).Contains(settingsProfile))
            return (0, 0, 0, 0, 0, 0);
        return GetSPData(position, settingsProfile).TimePointsData[timePoint - 1].ImageBoundary;
    }

    public IImmutableDictionary<TileId3, ImageBoundary> GetSourceTileBoundaries(int timePoint,
        string settingsProfile, string position)
    {
        // An unknown time point or profile gives an empty map rather than an exception.
        if (timePoint > TimePointCount || !GetSettingsProfiles(position).Contains(settingsProfile))
            return ImmutableDictionary<TileId3, ImageBoundary>.Empty;
        return GetSPData(position, settingsProfile).TimePointsData[timePoint - 1].SourceTileBoundaries;
    }

    public IImmutableDictionary<Vector2I, double>? GetViewSwitchZ(int timePoint, string settingsProfile,
        string position)
    {
        // Null also means "no view switch" for single-view sources, so callers cannot tell that
        // case apart from an invalid request.
        if (timePoint > TimePointCount || !GetSettingsProfiles(position).Contains(settingsProfile))
            return null;
        return GetSPData(position, settingsProfile).TimePointsData[timePoint - 1].ViewSwitchZ;
    }

    /// <summary>
    /// Cache of computed layouts, keyed by (settingsProfile, position). It is read and written only
    /// inside ObjectLock.
    /// </summary>
    private readonly Dictionary<(string, string), SPData> _spData = [];

    /// <summary>
    /// Builds the layout for one pair and caches it. It uses the first tile's file at time point 1,
    /// plane 1, view 1 as the reference for view count, voxel sizes and Z direction. First() throws
    /// if the source reports no tiles for the pair.
    /// </summary>
    private SPData GetSPData(string position, string settingsProfile)
    {
        lock (ObjectLock)
        {
            var key = (settingsProfile, position);
            if (_spData.TryGetValue(key, out var spData))
                return spData;

            // Get metadata for the first file to determine the image size
            var tileIds = _sourceDatasetSize.GetTileIds(position, settingsProfile);
            var sourcePosition = new DatasetPosition(TimePoint: 1, settingsProfile, position,
                tileIds.First(),
                Plane: 1, View: 1, Channel: null);
            var sourceMetadata = _sourceProvider.GetImageMetadata(sourcePosition);

            // Get image size
            var (boundarySize, imageSize) = GetImageSize(_sourceProvider, _alignmentProvider,
                _sourceAlignment, settingsProfile, position, _isMaxProjZ);

            // With max projection, the boundary has zero depth and the image has exactly one
            // plane, overriding the Z size computed above.
            if (_isMaxProjZ)
            {
                boundarySize = boundarySize with { Z = 0 };
                imageSize = imageSize with { Z = 1 };
            }

            // Compile time point data
            var timePointsData = ImmutableArray.CreateBuilder<TData>(TimePointCount);
            for (var ti = 1; ti <= TimePointCount; ti++)
            {
                var sourceTileBoundaries = GetTileBoundaries(_sourceProvider, _alignmentProvider,
                    sourceMetadata, _sourceAlignment, ti, settingsProfile, position);
                if (_isMaxProjZ)
                {
                    // Each boundary is flattened to Z = 0 on a copy.
                    sourceTileBoundaries = sourceTileBoundaries.ToImmutableDictionary(kvp => kvp.Key,
                        kvp => kvp.Value with { ZFrom = 0, ZTo = 0 });
                }

                // Each time point's own merged boundary only supplies a center. The next step
                // places the shared boundarySize around that center, so every time point has the
                // same extent but can shift position.
                var imageBoundary = MergeTileBoundariesViews(sourceTileBoundaries)
                    .ComputeMinimalTileBoundaries();
                imageBoundary = imageBoundary.Center.ComputeImageBoundary(boundarySize,
                    sourceMetadata.ZStackDirection);

                var viewSwitchZ = GetViewSwitchZ(_sourceProvider, _alignmentProvider,
                    sourceMetadata, _sourceAlignment, ti, settingsProfile, position);
                if (_isMaxProjZ)
                {
                    // Every tile keeps an entry, but its switch height becomes 0 to match the
                    // flattened boundaries.
                    viewSwitchZ = viewSwitchZ?.ToImmutableDictionary(kvp => kvp.Key, _ => 0.0);
                }

                timePointsData.Add(new TData(imageBoundary, sourceTileBoundaries, viewSwitchZ));
            }

            // Compute size of dataset (in tiles and total size)
            int tileCountX = 1, tileCountY = 1;
            if (HasContiguousTiles)
            {
                // For example, an X size of 2500 voxels with a tile size of 1024 gives ceil(2.44)
                // = 3 tiles. A source with only single tiles keeps a 1 x 1 grid regardless of
                // size.
                tileCountX = (int)Math.Ceiling((double)imageSize.X / _tileSize);
                tileCountY = (int)Math.Ceiling((double)imageSize.Y / _tileSize);
            }

            var tileCount = new Vector2I(tileCountX, tileCountY);

            var planeCount = imageSize.Z;

            var tileIdsBuilder =
                ImmutableArray.CreateBuilder<Vector2I>(tileCountX * tileCountY);
            // Ids are 1-based with X varying fastest: for a 3 x 2 grid the order is (1,1), (2,1),
            // (3,1), (1,2), (2,2), (3,2).
            for (var tileY = 1; tileY <= tileCountY; tileY++)
                for (var tileX = 1; tileX <= tileCountX; tileX++)
                    tileIdsBuilder.Add((tileX, tileY));

            spData = new SPData(
                imageSize,
                tileCount,
                tileIdsBuilder.ToImmutable(),
                planeCount,
                timePointsData.ToImmutable());

            // Stored under the same key checked at the top, so later calls reuse this result until
            // ModifiedVersion clears the cache.
            _spData[key] = spData;

            return spData;
        }
    }

    // Get tile boundaries in view coordinates
    private static IImmutableDictionary<TileId3, ImageBoundary> GetTileBoundaries(
        IImageProvider sourceProvider,
        AlignmentResultsProvider? alignmentProvider,
        ImageMetadata sourceMetadata,
        string? sourceAlignment,
        int timePoint,
        string settingsProfile,
        string position)
    {
        // Every file is assumed to have the reference file's size. Only the position of each tile
        // varies between the two branches below.
        var fileImageSize = sourceMetadata.ComputeImageSize();
        var tileIds = sourceProvider.DatasetSize.GetTileIds(position, settingsProfile);

        var builder = ImmutableDictionary.CreateBuilder<TileId3, ImageBoundary>();
        // Without an alignment name, each tile and view reads its own plane-1 metadata and uses
        // its recorded coordinates. The view count comes from the reference file.
        if (sourceAlignment == null)
        {
            // Get static tile positions for each file
            foreach (var tileId in tileIds)
            {
                for (var vi = 1; vi <= sourceMetadata.ImageSize.Views; vi++)
                {
                    var sPosition = new DatasetPosition(timePoint, settingsProfile, position, tileId, 1, vi, null);
                    var sMetadata = sourceProvider.GetImageMetadata(sPosition);
                    var imageBoundary =
                        sMetadata.Coordinates.ComputeImageBoundary(fileImageSize, sourceMetadata.ZStackDirection);

                    builder.Add(new TileId3(tileId.X, tileId.Y, vi), imageBoundary);
                }
            }
        }
        else
        {
            // Asking for an alignment without a provider is an error rather than a fallback to
            // file coordinates.
            if (alignmentProvider == null)
                throw new InvalidOperationException("Source image provider does not provide alignment results.");

            // Load alignment results for this position
            var alignmentResult = alignmentProvider.GetAlignmentResults(settingsProfile, position,
                out var alignmentResults);
            // A non-null return from GetAlignmentResults signals failure and is put into the
            // message; on success the out value is relied on to be set.
            if (alignmentResult != null)
                throw new InvalidOperationException($"Failed to get alignment results: {alignmentResult}");

            var alignment = alignmentResults!.GetResult(sourceAlignment);
            if (alignment == null)
            {
                throw new InvalidOperationException(
                    $"Alignment result '{sourceAlignment}' not found.");
            }

            // Get positions of all tiles for all views at this time point
            for (var vi = 1; vi <= sourceMetadata.ImageSize.Views; vi++)
            {
                // Only tiles that the alignment result lists for this time point and view get an
                // entry, so tiles it omits are absent from the map.
                foreach (var (tileId, imagePosition) in alignment.GetTilePositions(timePoint, vi))
                {
                    var imageBoundary = imagePosition.ComputeImageBoundary(fileImageSize, sourceMetadata.ZStackDirection);
                    builder.Add(new TileId3(tileId.X, tileId.Y, vi), imageBoundary);
                }
            }
        }

        return builder.ToImmutable();
    }

    private static IImmutableDictionary<Vector2I, double>? GetViewSwitchZ(IImageProvider sourceProvider,
        AlignmentResultsProvider? alignmentProvider,
        ImageMetadata sourceMetadata,
        string? sourceAlignment,
        int timePoint,
        string settingsProfile,
        string position)
    {
        // Single-view sources have no switch between views, so null is returned.
        if (sourceMetadata.ImageSize.Views == 1)
            return null;

        if (sourceAlignment == null)
        {
            // Without alignment, the switch height is the Z center of the aggregate of views 1 and
            // 2. For example, if that aggregate spans Z 0 to 200, the switch is at 100.
            var tileBoundaries =
                GetTileBoundaries(sourceProvider, null, sourceMetadata, null, timePoint, settingsProfile, position);

            var builder = ImmutableDictionary.CreateBuilder<Vector2I, double>();
            foreach (var (tileId, boundary1) in tileBoundaries)
            {
                if (tileId.View != 1)
                    continue;
                var tileId2 = tileId with { View = 2 };
                // The indexer throws KeyNotFoundException if a tile has view 1 but no view 2 in
                // the map.
                var boundary2 = tileBoundaries[tileId2];

                var middleBoundary =
                    new[] { boundary1, boundary2 }.ToImmutableList().AggregateImageBoundaries();

                builder.Add((tileId.TileX, tileId.TileY), middleBoundary.Center.Z);
            }

            return builder.ToImmutable();
        }

        if (alignmentProvider == null)
        {
            throw new InvalidOperationException("Source image provider does not provide alignment results.");
        }

        // Load alignment results for this position
        var alignmentResult =
            alignmentProvider.GetAlignmentResults(settingsProfile, position, out var alignmentResults);
        if (alignmentResult != null)
            throw new InvalidOperationException($"Failed to get alignment results: {alignmentResult}");

        var alignment = alignmentResults!.GetResult(sourceAlignment);
        if (alignment == null)
        {
            throw new InvalidOperationException(
                $"Alignment result '{sourceAlignment}' not found.");
        }

        // With an alignment, the switch heights come directly from the named result for this time
        // point.
        return alignment.GetViewSwitchZ(timePoint);
    }

    /// <summary>
    /// Collapses views into one boundary per (x, y) tile and ignores views above 2. X and Y come
    /// from the overlap of the two views, which must exist or an exception is thrown. Z comes from
    /// the aggregate of both views, and a tile with only view 1 keeps that boundary unchanged.
    /// </summary>
    private static IImmutableDictionary<Vector2I, ImageBoundary> MergeTileBoundariesViews(
        IImmutableDictionary<TileId3, ImageBoundary> tileBoundaries)
    {
        var builder = ImmutableDictionary.CreateBuilder<Vector2I, ImageBoundary>();
        foreach (var (tileId, imageBoundary1) in tileBoundaries)
        {
            if (tileId.View != 1)
                continue;
            var tileId2 = tileId with { View = 2 };
            if (tileBoundaries.TryGetValue(tileId2, out var imageBoundary2))
            {
                var overlap = imageBoundary1.GetOverlapBoundary(imageBoundary2) ??
                    throw new Exception("The tile boundaries of different views do not overlap.");
                var bounds = new[] { imageBoundary1, imageBoundary2 }.ToImmutableList()
                    .AggregateImageBoundaries();
                builder.Add((tileId.TileX, tileId.TileY), overlap with { ZFrom = bounds.ZFrom, ZTo = bounds.ZTo });
            }
            else
                builder.Add((tileId.TileX, tileId.TileY), imageBoundary1);
        }

        return builder.ToImmutable();
    }

    #region FusedDataSource image size calculation

    /// <summary>
    /// Shared by GetSPData and usable without an instance. It starts from maximum values and takes
    /// the component-wise minimum over all time points, so the returned size fits every time point.
    /// With zero time points, the maximum values are returned unchanged.
    /// </summary>
    public static (Vector3D BoundarySize, Vector3I ImageSize) GetImageSize(IImageProvider sourceProvider,
        AlignmentResultsProvider? alignmentProvider, string? sourceAlignment,
        string settingsProfile, string position, bool isMaxProjZ = false)
    {
        // Get metadata for the first file to determine the image size
        var tileIds = sourceProvider.DatasetSize.GetTileIds(position, settingsProfile);
        var sourcePosition = new DatasetPosition(TimePoint: 1, settingsProfile, position,
            tileIds.First(),
            Plane: 1, View: 1, Channel: null);
        var sourceMetadata = sourceProvider.GetImageMetadata(sourcePosition);

        // Iterate over all timepoints
        var boundarySize = new Vector3D(double.MaxValue, double.MaxValue, double.MaxValue);
        var voxelImageSize = new Vector3I(int.MaxValue, int.MaxValue, int.MaxValue);
        for (var timePoint = 1; timePoint <= sourceProvider.DatasetSize.TimePointCount; timePoint++)
        {
            var tileBoundaries = GetTileBoundaries(sourceProvider, alignmentProvider, sourceMetadata,
                sourceAlignment, timePoint, settingsProfile, position);
            if (isMaxProjZ)
            {
                tileBoundaries = tileBoundaries.ToImmutableDictionary(x => x.Key, x => x.Value with { ZFrom = 0, ZTo = 0 });
            }
            var imageBoundary = MergeTileBoundariesViews(tileBoundaries)
                .ComputeMinimalTileBoundaries();
            // Snaps the boundary to the reference file's voxel grid and returns both the snapped
            // boundary and its size in voxels.
            var rasterized = imageBoundary.RasterizeBoundary(sourceMetadata.VoxelXSize,
                sourceMetadata.VoxelYSize, sourceMetadata.VoxelZSize);

            imageBoundary = rasterized.ImageBoundary;
            var rasterizedSize = rasterized.ImageSize;

            // Remove 1 voxel on each side to allow margin at edges
            var zMargin = rasterizedSize.Z > 2 ? 1 : 0;
            imageBoundary = imageBoundary.CropBoundary(1, 1, zMargin,
                1, 1, zMargin, sourceMetadata.VoxelXSize, sourceMetadata.VoxelYSize,
                sourceMetadata.VoxelZSize);
            rasterizedSize = rasterizedSize with { X = rasterizedSize.X - 2, Y = rasterizedSize.Y - 2, Z = rasterizedSize.Z - 2 * zMargin};

            // The physical size and the voxel size are minimized separately, so they can come from
            // different time points.
            boundarySize = boundarySize.Min(imageBoundary.Size);
            voxelImageSize = voxelImageSize.Min(rasterizedSize);
        }

        return (boundarySize, voxelImageSize);
    }

    #endregion
}
