/*
 * Builds one tile of a retiled image, whose tiles share a fixed standard size, by stitching
 * together the pixel regions of the source tiles it overlaps. The constructor works out all the
 * geometry up front. For each overlapping source tile it requests that tile's image task as a
 * prerequisite and records, at the same index, the copy rectangle and the tile's width. Execute
 * then walks the prerequisite results in that index order and copies each rectangle into one
 * zero-filled buffer, so the results must arrive in the order of Prerequisites.
 */
using System.Collections.Immutable;
using ImageIO.Models;
using ImageIO.Services.ImageProviders;
using ImageIO.Utilities;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Services.MemoryManager.Models;
using SoftwareCommon.Utilities.Tasks;

namespace PostProcessingCommon.Services.RetiledImageProvider;

public class GetRetiledImageTask : ITask
{
    private readonly ImageMetadata _metadata;
    /// <summary>
    /// One entry per prerequisite, in the same order: source start X and Y, destination start X and
    /// Y, then copy width and height, all in pixels.
    /// </summary>
    private readonly IImmutableList<(int, int, int, int, int, int)> _copyRegions;
    /// <summary>
    /// The width of each source tile as reported by its own metadata, which sets that tile's row
    /// stride and can differ from the pitch between tile origins.
    /// </summary>
    private readonly IImmutableList<int> _srcImageWidths;

    public GetRetiledImageTask(IImageProvider sourceProvider, DatasetPosition datasetPosition,
        ImageMetadata metadata)
    {
        if (metadata.ImageSize.StandardTileSize == null)
        {
            throw new InvalidOperationException(
                "Standard tile size is not defined for contiguous tiles.");
        }

        _metadata = metadata;

        var firstTileId = sourceProvider.DatasetSize.GetTileIds(
            datasetPosition.Position,
            datasetPosition.SettingsProfile).First();

        var singleTileMetadata = sourceProvider.GetImageMetadata(
            datasetPosition with { TileId = firstTileId }
        );

        // Without a standard tile size, the pitch between source tiles can only be inferred when
        // there is just one tile.
        if (singleTileMetadata.ImageSize.StandardTileSize == null &&
            singleTileMetadata.ImageSize.Tiles != (1, 1))
        {
            throw new InvalidOperationException(
                "Standard tile size is not defined for contiguous tiles " +
                "and the image is not a single tile.");
        }

        // The pitch between source tile origins; for a single untiled image the larger side is
        // used, so 1000x800 gives 1000.
        int sourceSize = singleTileMetadata.ImageSize.StandardTileSize
                         ?? Math.Max(singleTileMetadata.ImageSize.Width, singleTileMetadata.ImageSize.Height);

        var sourceTileIds = RetiledImageProvider.GetOverlappingSourceTileIds(
            datasetPosition.TileId,
            metadata.ImageSize,
            singleTileMetadata.ImageSize
        );

        // We map a pixel from the raw tile to the overlapping standard sized tile.
        int startX = (datasetPosition.TileId.X - 1) * metadata.ImageSize.StandardTileSize.Value;
        int startY = (datasetPosition.TileId.Y - 1) * metadata.ImageSize.StandardTileSize.Value;
        var prerequisites = ImmutableArray.CreateBuilder<ITask>(sourceTileIds.Count);
        var copyRegions = ImmutableArray.CreateBuilder<(int, int, int, int, int, int)>(sourceTileIds.Count);
        var srcImageWidths = ImmutableArray.CreateBuilder<int>(sourceTileIds.Count);

        foreach (var sourceTileId in sourceTileIds)
        {
            var sourcePos = datasetPosition with { TileId = sourceTileId };
            var sourceTileMetadata = sourceProvider.GetImageMetadata(sourcePos);

            var sourceTask = sourceProvider.GetImage(sourcePos);
            prerequisites.Add(sourceTask);

            int tileCornerX = (sourceTileId.X - 1) * sourceSize;
            int tileCornerY = (sourceTileId.Y - 1) * sourceSize;

            // Worked along X with an output pitch of 512, a source pitch of 300 and output tile
            // X=2 (startX 512). Source tile 2 has corner 300, so copying starts at source x 212
            // and dest x 0, with width min(outputWidth, 300-212) = 88 for a 300-wide tile. Source
            // tile 3 has corner 600, giving source x 0 and dest x 88.
            int sourceStartX = Math.Max(0, startX - tileCornerX);
            int sourceStartY = Math.Max(0, startY - tileCornerY);
            int destStartX = Math.Max(0, tileCornerX - startX);
            int destStartY = Math.Max(0, tileCornerY - startY);
            int width = Math.Min(
                metadata.ImageSize.Width - destStartX,
                sourceTileMetadata.ImageSize.Width - sourceStartX);
            int height = Math.Min(
                metadata.ImageSize.Height - destStartY,
                sourceTileMetadata.ImageSize.Height - sourceStartY);

            copyRegions.Add((sourceStartX, sourceStartY, destStartX, destStartY, width, height));
            srcImageWidths.Add(sourceTileMetadata.ImageSize.Width);
        }

        // First throws if no source tile overlaps; the key combines the first source image's id
        // with the position and the output tile size.
        Id = new GetRetiledImageTaskId(
            prerequisites.First().Id,
            datasetPosition,
            metadata.ImageSize.StandardTileSize.Value
        );

        Prerequisites = prerequisites.ToImmutable();
        _copyRegions = copyRegions.ToImmutable();
        _srcImageWidths = srcImageWidths.ToImmutable();
    }

    public BaseUniqueId Id { get; }

    public IImmutableList<ITask> Prerequisites { get; }

    public TaskResult Execute(
        IImmutableList<DetailedTaskResult> prerequisitesResults,
        int threadCount,
        MemoryManager memoryManager,
        CancellationToken cancellationToken)
    {
        var desiredTileSize = _metadata.ImageSize.Width *
                              _metadata.ImageSize.Height * _metadata.ImageSize.BytesPerPixel;

        // Registers the output size with the memory manager under this task's id, with the cache
        // behaviour derived from the prerequisites, before the buffer is created.
        memoryManager.AllocateData(
            Id, desiredTileSize, TaskResultsUtils.GetMaxCacheBehavior(prerequisitesResults));
        // Starts zeroed, so any pixel that no source region covers stays 0.
        byte[] imageData = new byte[desiredTileSize];

        for (int i = 0; i < prerequisitesResults.Count; i++)
        {
            byte[] data = (byte[])prerequisitesResults[i].Data;

            (int srcStartX, int srcStartY,
                int destStartX, int destStartY,
                int copyWidth, int copyHeight) = _copyRegions[i];

            int srcImageWidth = _srcImageWidths[i];
            // The output's bytes per pixel are used for both buffers, so source tiles are read as
            // having the same pixel layout.
            int bpp = _metadata.ImageSize.BytesPerPixel;

            // Strides are in bytes: each source row is that tile's own width times bpp, and each
            // destination row is the output width times bpp.
            ImageUtils.CopyRegion(
                data, imageData,
                srcStartX, srcStartY,
                destStartX, destStartY,
                copyWidth, copyHeight,
                srcImageWidth * bpp,
                _metadata.ImageSize.Width * bpp,
                bpp);
        }

        return TaskResult.Success(imageData);
    }
}
