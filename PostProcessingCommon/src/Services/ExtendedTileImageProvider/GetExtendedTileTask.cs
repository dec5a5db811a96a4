/*
 * Builds one extended tile as a task. The constructor collects the source tasks for the tile and
 * for each existing neighbour in its 3x3 block, and records for each neighbour offset where its
 * result will sit in the prerequisite list and how large that neighbour is. Execute receives those
 * results in the same order and allocates a buffer of the extended size. It copies into it the
 * whole centre tile, a strip of distance width or height from each side neighbour, and a corner
 * block from each diagonal one. The centre is shifted to leave a west or north margin only when
 * that neighbour exists.
 */
using System;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Threading;
using ImageIO.Models;
using ImageIO.Services.ImageProviders;
using ImageIO.Utilities;
using PostProcessingCommon.Services.ExtendedTileImageProvider.Models;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Utilities.Tasks;

namespace PostProcessingCommon.Services.ExtendedTileImageProvider
{
    /// <summary>
    /// Gets an extended tile from the specified position. Extended tiles are given
    /// an additional boundary with pixels from the neighboring tiles.
    /// </summary>
    public class GetExtendedTileTask : ITask
    {
        /// <summary>
        /// Combines the source tile task's id with the distance, so the same tile with different
        /// margins gets different ids.
        /// </summary>
        public BaseUniqueId Id { get; }

        // The prerequisites of this task are ordered from left to right, and
        // top to bottom. The middle tile is the current tile at datasetPosition.
        public IImmutableList<ITask> Prerequisites { get; }

        private readonly int _distance;

        /// <summary>
        /// Size of the extended output tile. Its Tiles count bounds the neighbour search in the
        /// constructor, and its width and height set the buffer and the destination stride.
        /// </summary>
        private readonly ImageSize _imageSize;

        /// <summary>
        /// Maps a (dx, dy) offset to its index in Prerequisites. The index is not fixed, because
        /// neighbours off the grid are skipped: for tile (1,1) the order is centre 0, east 1, south
        /// 2, south-east 3.
        /// </summary>
        private readonly ReadOnlyDictionary<Tuple<int, int>, int>
            _tileShiftToPrerequisiteIndex;

        /// <summary>
        /// Pixel size of each neighbour, needed for its row stride and for clamping the east and
        /// south strips.
        /// </summary>
        private readonly ReadOnlyDictionary<Tuple<int, int>, ImageSize>
            _tileShiftToSize;

        public GetExtendedTileTask(IImageProvider source,
            DatasetPosition datasetPosition, int distance,
            ImageSize imageSize)
        {
            // Asks the source for the centre tile's task only to take its id; the loop below asks
            // for it again as a prerequisite.
            Id = new GetExtendedTileTaskId(
                source.GetImage(datasetPosition).Id,
                distance);
            _distance = distance;
            _imageSize = imageSize;

            var prerequisites = ImmutableArray.CreateBuilder<ITask>();
            var tileShiftToPrerequisiteIndex = new System.Collections.Generic.Dictionary<Tuple<int, int>, int>();
            var tileShiftToSize = new System.Collections.Generic.Dictionary<Tuple<int, int>, ImageSize>();

            for (int dy = -1; dy <= 1; ++dy)
            {
                for (int dx = -1; dx <= 1; ++dx)
                {
                    var tileId = new Vector2I(
                        datasetPosition.TileId.X + dx,
                        datasetPosition.TileId.Y + dy);

                    // Offsets that fall off the 1-based grid get no entry in either map, and
                    // Execute relies on that to decide which margins exist.
                    if (tileId.X < 1 || tileId.Y < 1)
                        continue;

                    if (tileId.X > _imageSize.Tiles.X ||
                        tileId.Y > _imageSize.Tiles.Y)
                        continue;

                    prerequisites.Add(
                        source.GetImage(datasetPosition with
                            {TileId = tileId}));

                    var tileShift = Tuple.Create(dx, dy);
                    // Index of the task just added, recorded so Execute can find this neighbour's
                    // result.
                    var taskIndex = prerequisites.Count - 1;

                    tileShiftToPrerequisiteIndex[tileShift] =
                        taskIndex;

                    // Get size from the source image provider
                    var prereqMetadata =
                        source.GetImageMetadata(datasetPosition with
                            {TileId = tileId});
                    tileShiftToSize[tileShift] = prereqMetadata.ImageSize;
                }
            }

            Prerequisites = prerequisites.ToImmutable();

            _tileShiftToPrerequisiteIndex =
                new ReadOnlyDictionary<Tuple<int, int>, int>(
                    tileShiftToPrerequisiteIndex);
            _tileShiftToSize =
                new ReadOnlyDictionary<Tuple<int, int>, ImageSize>(
                    tileShiftToSize);
        }

        public TaskResult Execute(
            IImmutableList<DetailedTaskResult> prerequisitesResults,
            int threadCount,
            MemoryManager memoryManager,
            CancellationToken cancellationToken)
        {
            // Create new image buffer
            var bufferSize =
                _imageSize.Width * _imageSize.Height * _imageSize.BytesPerPixel;

            // Registers the buffer size under this task's id with the memory manager, using the
            // maximum cache behaviour among the prerequisite results, before the array is created.
            memoryManager.AllocateData(Id, bufferSize,
                TaskResultsUtils.GetMaxCacheBehavior(prerequisitesResults));
            // A new byte array starts zeroed, so any pixel that no copy writes stays zero.
            var buffer = new byte[bufferSize];

            // Compute offsets for this extended tile
            int offsetX = 0;
            // The centre moves right by the distance only when a west neighbour exists, so tiles
            // in the first column have no left margin.
            if (_tileShiftToPrerequisiteIndex.ContainsKey(Tuple.Create(-1, 0)))
            {
                offsetX = _distance;
            }

            int offsetY = 0;
            // Likewise, tiles in the first row have no top margin because no north neighbour
            // exists.
            if (_tileShiftToPrerequisiteIndex.ContainsKey(Tuple.Create(0, -1)))
            {
                offsetY = _distance;
            }

            int newImageStride = _imageSize.Width * _imageSize.BytesPerPixel;

            // Copy existing tiles into extended tile
            for (int dy = -1; dy <= 1; ++dy)
            {
                for (int dx = -1; dx <= 1; ++dx)
                {
                    var tileShift = Tuple.Create(dx, dy);

                    if (!_tileShiftToPrerequisiteIndex.TryGetValue(tileShift,
                            out int prereqIndex))
                        continue;

                    // Results arrive in Prerequisites order, so the stored index selects this
                    // neighbour's pixel array.
                    var srcBuffer =
                        (byte[])
                        prerequisitesResults[prereqIndex].Data!;
                    var prereqImageSize = _tileShiftToSize[tileShift];

                    int srcStride = prereqImageSize.Width *
                                    prereqImageSize.BytesPerPixel;

                    // Determine horizontal source/dest/width
                    int srcOffsetX, destOffsetX, copyWidth;
                    // Example: with distance 10, neighbours 100 pixels wide and an extended width
                    // of 120, the west tile copies source columns 90-99 to 0-9, the centre copies
                    // 0-99 to 10-109, and the east tile copies 0-9 to 110-119.
                    switch (dx)
                    {
                        case -1: // west tile
                            srcOffsetX =
                                prereqImageSize.Width - _distance; // We are interested in the rightmost _distance pixels
                            destOffsetX =
                                0; // where dest is the left part of the extended tile
                            copyWidth = _distance;
                            break;

                        case 0: // center tile
                            srcOffsetX = 0;
                            destOffsetX = offsetX;
                            copyWidth = prereqImageSize.Width;
                            break;

                        // The east strip is clamped to the neighbour's width and aligned to the
                        // right edge of the extended tile, so a neighbour narrower than the
                        // distance still fills the last columns.
                        case 1: // east tile
                            srcOffsetX =
                                0; // We are interested in the leftmost _distance pixels
                            destOffsetX = _imageSize.Width -
                                          Math.Min(_distance,
                                              prereqImageSize.Width);
                            copyWidth =
                                Math.Min(_distance, prereqImageSize.Width);
                            break;

                        default:
                            throw new ArgumentOutOfRangeException(
                                nameof(dx), "dx must be -1, 0, or 1.");
                    }

                    // Determine vertical src/dest/height
                    int srcOffsetY, destOffsetY, copyHeight;
                    // Diagonal neighbours combine one horizontal and one vertical case, so each
                    // corner tile contributes only its block next to the centre, such as the
                    // bottom-right distance-by-distance block of the north-west tile.
                    switch (dy)
                    {
                        case -1: // upper tile
                            srcOffsetY =
                                prereqImageSize.Height - _distance; // We are interested in the bottommost _distance pixels
                            destOffsetY =
                                0; // where dest is the top part of the extended tile
                            copyHeight = _distance;
                            break;

                        case 0: // center tile
                            srcOffsetY = 0;
                            destOffsetY = offsetY;
                            copyHeight = prereqImageSize.Height;
                            break;

                        // Same rule vertically: the south strip is clamped to the neighbour's
                        // height and placed against the bottom edge.
                        case 1: // lower tile
                            srcOffsetY =
                                0; // We are interested in the topmost _distance pixels
                            destOffsetY = _imageSize.Height -
                                          Math.Min(_distance,
                                              prereqImageSize.Height);
                            copyHeight =
                                Math.Min(_distance, prereqImageSize.Height);
                            break;

                        default:
                            throw new ArgumentOutOfRangeException(nameof(dy),
                                "dy must be -1, 0, or 1.");
                    }

                    // Copy region
                    ImageUtils.CopyRegion(
                        srcBuffer, buffer,
                        srcOffsetX, srcOffsetY,
                        destOffsetX, destOffsetY,
                        copyWidth, copyHeight,
                        srcStride, newImageStride,
                        _imageSize.BytesPerPixel);
                }
            }

            // The new buffer is the task's result data; the prerequisite buffers are only read.
            return TaskResult.Success(buffer);
        }
    }

}
