/*
 * Builds the per-pixel maximum of every available tile along one row or column of the tile grid.
 * The constructor creates one image-fetch task per existing tile, keeps them as prerequisites and
 * builds its own id from their ids. Execute then merges each fetched tile's bytes, one after
 * another, into a single tile-sized buffer.
 */
using System.Collections.Immutable;
using ImageIO.Models;
using ImageIO.Services.ImageProviders;
using ImageIO.Utilities;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Services.MemoryManager.Models;

namespace ImageViewer.UI.ImageLayer;

public class GetTileMaxProjectionTask : ITask
{
    private readonly ImageSize _imageSize;

    public GetTileMaxProjectionTask(IImageProvider imageProvider, DatasetPosition datasetPosition, ImageSize imageSize, bool projectRow)
    {
        _imageSize = imageSize;
        // A row projection varies the Y tile index over Tiles.Y positions with X fixed; a column
        // projection varies X over Tiles.X positions.
        var projectCount = projectRow ? imageSize.Tiles.Y : imageSize.Tiles.X;

        var prerequisitesBuilder = ImmutableArray.CreateBuilder<ITask>();
        var prerequisitesIdsBuilder = ImmutableArray.CreateBuilder<BaseUniqueId>();
        // Tile indices here are 1-based, so for Tiles.Y = 3 the loop visits Y = 1, 2 and 3.
        for (var sliceId = 1; sliceId <= projectCount; sliceId++)
        {
            var tileId = projectRow
                ? datasetPosition.TileId with
                {Y = sliceId}
                : datasetPosition.TileId with
                {X = sliceId};
            datasetPosition = datasetPosition with {TileId = tileId};
            
            // Tiles the provider lacks are skipped, so there can be fewer prerequisites than
            // projectCount, or none.
            if (!imageProvider.HasImage(datasetPosition)) continue;

            var getImageTask = imageProvider.GetImage(datasetPosition);
            prerequisitesBuilder.Add(getImageTask);
            prerequisitesIdsBuilder.Add(getImageTask.Id);
        }

        Id = new GetTileMaxProjectionTaskId(prerequisitesIdsBuilder.ToImmutable());
        Prerequisites = prerequisitesBuilder.ToImmutable();
    }

    #region ITask Implementation

    public BaseUniqueId Id { get; }
    public IImmutableList<ITask> Prerequisites { get; }

    public TaskResult Execute(IImmutableList<DetailedTaskResult> prerequisitesResults, int threadCount,
        MemoryManager memoryManager, CancellationToken cancellationToken)
    {
        // The buffer holds one tile, for example 512 × 512 × 2 = 524288 bytes. If there are no
        // prerequisites, Execute returns it still all zeros.
        var byteSize = _imageSize.Width * _imageSize.Height * _imageSize.BytesPerPixel;
        memoryManager.AllocateData(Id, byteSize, CacheBehavior.UnloadFinalResult);
        var dataResult = new byte[byteSize];
        foreach (DetailedTaskResult prerequisiteResult in prerequisitesResults)
        {
            var tileImage = (byte[]) prerequisiteResult.Data!;
            MaxProjectionUtils.MaxProjectZImage(dataResult, tileImage, _imageSize.Width, _imageSize.Height, _imageSize.BytesPerPixel);
        }
        return TaskResult.Success(dataResult);
    }
    #endregion
}
