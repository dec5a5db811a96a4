using System.Collections.Frozen;
using System.Collections.Immutable;
using ImageIO.Models;
using ImageIO.Services.ImageProviders;
using ImageIO.Services.ImageProviders.ImageBuffer;
using ImageIO.Services.ImageProviders.PyramidProvider;
using ImageIO.Services.ImageWriters.Services;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Services.TaskOrchestrator;

namespace ImageIO.Services.ImageWriters.PyramidTiffStackWriter;

/// <summary>
/// An image writer that handles writing pyramid data to TIFF stack images on disk.
/// </summary>
public class PyramidTiffStackWriter(Func<DatasetPosition, ITask> writeBaseLevelTaskFactory)
    : IImageWriter, ITaskProvider, IDisposable
{
    /// <summary>
    /// Builds the task for a level-0 image. Every higher level is built here as a
    /// WritePyramidTiffStackImageTask instead.
    /// </summary>
    private readonly Func<DatasetPosition, ITask> _writeBaseLevelTaskFactory = writeBaseLevelTaskFactory;

    private bool _isInitialized;

    private bool _isWritingInitialized;

    private bool _isDisposed;

    /// <summary>
    /// Holds one task per (level, position). A lower-level image that feeds several higher-level
    /// tiles, or is reached again while unwrapping, is then always the same task object.
    /// </summary>
    private readonly Dictionary<(int, DatasetPosition), ITask> _taskCache = new();

    private IImmutableList<ITask> _tasks = null!;

    private bool _writeData;

    private bool _writeTiffOffsets;

    private readonly TiffStackWriter _tiffStackWriter = new();

    /// <summary>
    /// Images whose write has finished. IsImageWritten reads this set to order planes and to skip
    /// images that were already written.
    /// </summary>
    private readonly HashSet<ImageFileKey> _writtenImages = [];

    /// <summary>
    /// Keeps track of how many image writing operations have been started for each file.
    /// </summary>
    private readonly Dictionary<string, int> _imageWriteCounts = [];

    /// <summary>The object lock.</summary>
    private readonly object _objectLock = new();

    /// <summary>
    /// The level's XY factor follows the suffix as at least two digits, e.g. factor 4 gives
    /// "_bin04" and factor 128 gives "_bin128".
    /// </summary>
    public static readonly string PyramidSuffix = "_bin";

    /// <summary>
    /// Gets the image provider.
    /// </summary>
    public IImageProvider Source { get; private set; } = null!;

    /// <summary>
    /// Gets the pyramid provider.
    /// </summary>
    public IPyramidProvider PyramidProvider { get; private set; } = null!;

    /// <summary>
    /// Gets the experiment directory.
    /// </summary>
    public string ExperimentDirectory { get; private set; } = null!;

    /// <summary>
    /// Gets the optional data modifier.
    /// </summary>
    public string? OptionalModifier { get; private set; }

    /// <summary>
    /// Gets the compression method.
    /// </summary>
    public CompressionMethod Compression { get; private set; }

    /// <summary>
    /// Gets the tasks to write the pyramid images.
    /// </summary>
    public IImmutableList<ITask> Tasks
    {
        get
        {
            // The task list exists only after InitializeWriting has built it.
            if (!_isWritingInitialized)
            {
                throw new InvalidOperationException("Image writer not initialized.");
            }

            return _tasks;
        }
    }

    /// <summary>
    /// Initializes the image writer.
    /// </summary>
    /// <param name="experimentDirectory">The experiment directory.</param>
    /// <param name="compression">The compression method.</param>
    /// <returns>Null if successful. String with error message otherwise.</returns>
    /// <exception cref="InvalidOperationException">Image writer is already initialized.</exception>
    public string? Initialize(string experimentDirectory, CompressionMethod compression)
    {
        // Initialize may run only once per instance. A second call throws rather than changing the
        // directory or compression.
        if (_isInitialized)
        {
            throw new InvalidOperationException("Image writer is already initialized.");
        }

        // Jetraw compression is not supported for pyramids, fall back to Zstd-Medium
        if (compression == CompressionMethod.Jetraw)
        {
            compression = CompressionMethod.ZSTD_MEDIUM;
        }

        _isInitialized = true;
        ExperimentDirectory = experimentDirectory;
        Compression = compression;
        return null;
    }

    /// <summary>
    /// Cleans up an image's directory.
    /// </summary>
    /// <param name="settingsProfile">The settings profile.</param>
    /// <param name="position">The position to clean the image directory for.</param>
    /// <param name="associatedOptionalData">The associated optional data of the image.</param>
    /// <param name="optionalModifier">An optional modifier to modify the path and filename with.</param>
    /// <param name="skipData">
    ///     If true, the actual image data will not be cleaned up, only the associated optional
    ///     data directories.
    /// </param>
    /// <returns>Null if successful. String with error message otherwise.</returns>
    public string? Clear(string settingsProfile, string position, IImmutableList<string> associatedOptionalData,
        string? optionalModifier = null, bool skipData = false)
    {
        // With skipData the image files stay, and only the optional data folders are removed.
        if (!skipData)
        {
            var imageDirectory =
                GetImageDirectory(settingsProfile, position, ExperimentDirectory, optionalModifier);
            try
            {
                if (Directory.Exists(imageDirectory))
                {
                    Directory.Delete(imageDirectory, true);
                }
            }
            catch (Exception ex)
            {
                // Returns on the first failure, so the TIFF offsets folder is not attempted.
                return "Failed to clean image directory '" + imageDirectory + "': " + ex.Message;
            }
        }

        // The TIFF offsets folder sits inside the Pyramids folder. After a data clear it is
        // normally already gone, and the Exists check makes this a no-op.
        if (associatedOptionalData.Contains("TiffOffsets"))
        {
            var tiffOffsetsDirectory = GetTiffOffsetsDirectory(settingsProfile, position, ExperimentDirectory,
                optionalModifier);
            try
            {
                if (Directory.Exists(tiffOffsetsDirectory))
                {
                    Directory.Delete(tiffOffsetsDirectory, true);
                }
            }
            catch (Exception ex)
            {
                return "Failed to clean TIFF offsets directory '" + tiffOffsetsDirectory + "': " + ex.Message;
            }
        }

        return null;
    }

    /// <summary>
    /// Initializes writing the image.
    /// </summary>
    /// <param name="source">The image source.</param>
    /// <param name="timePoint">The time point.</param>
    /// <param name="settingsProfile">The settings profile.</param>
    /// <param name="position">The image position.</param>
    /// <param name="channels">
    ///     The channels to write.
    /// </param>
    /// <param name="associatedOptionalData">The names of optional data associated with the image.</param>
    /// <param name="optionalModifier">An optional modifier to modify the path and filename with.</param>
    /// <param name="skipData">
    ///     If true, the actual image data will not be written, only the associated optional
    ///     data.
    /// </param>
    /// <returns>Null if successful. String with error message otherwise.</returns>
    public string? InitializeWriting(IImageProvider source, int timePoint, string settingsProfile,
        string position, IImmutableList<int> channels, IImmutableList<string> associatedOptionalData,
        string? optionalModifier = null,
        bool skipData = false)
    {
        if (!_isInitialized)
        {
            throw new InvalidOperationException("Image writer not initialized.");
        }

        // A source without "Pyramids" optional data falls back to EmptyPyramidProvider.
        PyramidProvider = source.GetOptionalData("Pyramids") as IPyramidProvider ??
                          new EmptyPyramidProvider(source);
        _isWritingInitialized = true;
        Source = source;
        OptionalModifier = optionalModifier;
        // Per-run state is reset so that write counts and written markers from an earlier run
        // cannot close a file early or skip an image. Cached tasks are dropped because they
        // captured the earlier providers and write flag.
        _writtenImages.Clear();
        _imageWriteCounts.Clear();
        _taskCache.Clear();
        _writeData = !skipData;
        _writeTiffOffsets = associatedOptionalData.Contains("TiffOffsets");
        // Must run last, because the tasks built here read PyramidProvider, Source,
        // OptionalModifier and the write flag set above.
        InitTasks(timePoint, settingsProfile, position, channels);
        return null;
    }

    /// <summary>
    /// Initializes the tasks to write the images.
    /// </summary>
    /// <param name="timePoint">The time point.</param>
    /// <param name="settingsProfile">The settings profile.</param>
    /// <param name="position">The image position.</param>
    /// <param name="channels">The channels.</param>
    /// <exception cref="InvalidOperationException">The source image was not yet set.</exception>
    private void InitTasks(int timePoint, string settingsProfile, string position, IImmutableList<int> channels)
    {
        var viewCount = Source.DatasetSize.GetViewCount(settingsProfile);
        var planeCount = Source.DatasetSize.GetPlaneCount(position, settingsProfile);
        // A level count of 1 gives only level 0, whose tasks all come from the base factory.
        var levelCount = PyramidProvider.GetLevelCount(settingsProfile, position);
        // Per level, the positions already covered by some task. This lets each image appear only
        // once across the whole list.
        var imageAddedInLevels = new Dictionary<int, HashSet<DatasetPosition>>();
        for (var i = 0; i < levelCount; i++)
        {
            imageAddedInLevels[i] = [];
        }

        var tasks = ImmutableArray.CreateBuilder<ITask>();

        // For each channel ...
        foreach (var c in channels)
        {
            // For each view ...
            for (var v = 1; v <= viewCount; v++)
            {
                // For each plane ...
                for (var z = 1; z <= planeCount; z++)
                {
                    // For each level ...
                    for (var l = levelCount - 1; l >= 0; l--)
                    {
                        // Levels are visited from the top down. Unwrapping a high-level task marks
                        // every lower-level image it depends on, so when the loop reaches a lower
                        // level, only tiles that no higher task covered get their own entry.
                        var tileIds = PyramidProvider.GetLevelProvider(l).DatasetSize.GetTileIds(position, settingsProfile);

                        // Image builders can access whatever image is currently allocated to their buffers
                        if (Source is IImageBuffer imageBuffer)
                        {
                            var id = imageBuffer.Metadata.TileId;
                            tileIds = ImmutableList.Create(id);
                        }

                        // The imageAddedInLevels dictionary keeps track of which tiles are added to the
                        // writing task tree on which level. If a tile is already added to a higher level,
                        // we no longer need to include it in a lower level task tree.
                        var imageAddedInLevel = imageAddedInLevels[l];

                        foreach (var tileId in tileIds)
                        {
                            var datasetPosition = new DatasetPosition(timePoint, settingsProfile, position, tileId, z,
                                v, c);

                            // HashSet.Add returns false for a position already planned on this
                            // level, either by this loop or by an earlier unwrap.
                            if (!imageAddedInLevel.Add(datasetPosition))
                            {
                                continue;
                            }

                            // Build task
                            var task = GetTask(l, datasetPosition);

                            // Unwrap levels
                            var unwrappedTasks = new List<ITask>();
                            // Unwrapping yields prerequisites before the task that needs them,
                            // with the base level first.
                            UnwrapPyramid(task, unwrappedTasks, imageAddedInLevels);

                            // Add to result
                            tasks.AddRange(unwrappedTasks);
                        }
                    }
                }
            }
        }

        _tasks = tasks.ToImmutable();
    }

    /// <summary>
    /// Gets the tile size of the image.
    /// </summary>
    /// <param name="imageSize">The image size.</param>
    /// <param name="bytesPerPixel">The number of bytes per pixel.</param>
    /// <param name="isMultiTile">Whether there are multiple tiles.</param>
    /// <returns>The tile size or null if no tiling should be done.</returns>
    public int? GetTileSize(Vector3I imageSize, int bytesPerPixel, bool isMultiTile)
    {
        // Only whether there are several tiles matters here; the image size and pixel depth are
        // not used.
        if (isMultiTile)
        {
            // Forcing tiling helps memory locality
            return 512;
        }

        return null;
    }

    /// <summary>
    /// Estimates the raw size of an experiment.
    /// </summary>
    /// <param name="width">The X-size.</param>
    /// <param name="height">The Y-size.</param>
    /// <param name="planes">The number of Z-planes.</param>
    /// <param name="tiles">The number of tiles.</param>
    /// <param name="channels">The number of channels.</param>
    /// <param name="views">The number of views.</param>
    /// <param name="bytesPerPixel">The number of bytes per pixel.</param>
    /// <param name="hasPyramids">Whether the experiment has pyramids.</param>
    /// <returns>The estimated size in bytes.</returns>
    public long EstimateRawSize(int width, int height, int planes, int tiles, int channels, int views,
        int bytesPerPixel, bool hasPyramids)
    {
        // TIFF files have headers, but I don't think that matters.
        var size = width * (long)height * planes * tiles * channels * views * bytesPerPixel;
        // The long cast on the first factor makes the whole product 64-bit. For example, 2048 x
        // 2048 x 1000 planes is already 4,194,304,000, which is past int.MaxValue.
        if (hasPyramids)
        {
            // 4/3 is the sum 1 + 1/4 + 1/16 + ..., treating each level as a quarter of the one
            // below. Multiplying before dividing keeps precision, e.g. 3,000,000 bytes becomes
            // 4,000,000.
            size = size * 4 / 3;
        }

        return size;
    }

    /// <summary>
    /// Disposes the image writer.
    /// </summary>
    public void Dispose()
    {
        // After disposal, WriteImage returns an error message instead of writing.
        _isDisposed = true;
        _tiffStackWriter.Dispose();
    }

    /// <summary>
    /// Gets a task to write the image on the given level.
    /// </summary>
    /// <param name="level">The image pyramid level.</param>
    /// <param name="datasetPosition">The dataset position of the image.</param>
    /// <returns>The task.</returns>
    internal ITask GetTask(int level, DatasetPosition datasetPosition)
    {
        if (_taskCache.TryGetValue((level, datasetPosition), out var task))
        {
            return task;
        }

        // Level 0 comes from the injected factory. Only WritePyramidTiffStackImageTask is
        // unwrapped further, so base tasks are always leaves.
        if (level == 0)
        {
            // Base image
            task = _writeBaseLevelTaskFactory(datasetPosition);
        }
        else
        {
            task = new WritePyramidTiffStackImageTask(this, level, datasetPosition, _writeData);
        }

        _taskCache[(level, datasetPosition)] = task;
        return task;
    }

    /// <summary>
    /// Writes an image to disk.
    /// </summary>
    /// <param name="image">The image to write.</param>
    /// <param name="imageLength">The length of the information in the image.</param>
    /// <param name="metadata">The image metadata.</param>
    /// <param name="datasetPosition">The dataset position of the image.</param>
    /// <param name="level">The image level.</param>
    /// <param name="memoryManager">Provides memory management methods.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    /// <returns>Null when succeeded, string with error message otherwise.</returns>
    /// <exception cref="InvalidOperationException">The writer is not yet initialized.</exception>
    internal string? WriteImage(byte[] image, int imageLength,
        ImageMetadata metadata, DatasetPosition datasetPosition, int level, MemoryManager memoryManager,
        CancellationToken cancellationToken)
    {
        if (!_isWritingInitialized)
        {
            throw new InvalidOperationException("Image writer not initialized.");
        }

        // A disposed writer reports failure as a message rather than throwing, so a pending task
        // fails through its normal result.
        if (_isDisposed)
        {
            return "Image writer is disposed.";
        }

        // Calculate factor by determining if Z is present
        var factorZxy = PyramidProvider.GetLevelFactor(level);
        // Only the larger of the X and Y factors goes into the file name; the Z factor does not.
        var maxFactorXY = Math.Max(factorZxy.X, factorZxy.Y);

        // Get image filepath
        var imageFilepath = GetFilePath(datasetPosition, metadata,
            maxFactorXY, ExperimentDirectory, OptionalModifier);

        // Write image
        string? result;
        // With skipData nothing is written, but the counts and written markers below still
        // advance, so file completion and plane ordering proceed as usual.
        if (_writeData)
        {
            result = _tiffStackWriter.WriteTiff(imageFilepath, image, imageLength, datasetPosition.TileId,
                datasetPosition.Plane, metadata.HasContiguousTiles, metadata.ImageSize, Compression,
                memoryManager: memoryManager, cancellationToken: cancellationToken);
            if (result != null)
            {
                return result;
            }
        }

        // Count how many times the file has been written to
        int imageWriteCount;
        // The counts and the written set are shared across tasks and are only touched under this
        // lock.
        lock (_objectLock)
        {
            _imageWriteCounts.TryAdd(imageFilepath, 0);

            _imageWriteCounts[imageFilepath]++;

            imageWriteCount = _imageWriteCounts[imageFilepath];

            // The channel must be set; a null channel throws here.
            ImageFileKey imageKey = new(level, metadata.TileId, datasetPosition.Plane, datasetPosition.View,
                datasetPosition.Channel!.Value);

            // An image is marked only after its data write succeeded, so the next plane's
            // CanExecute waits for this one.
            _writtenImages.Add(imageKey);
        }

        // A file is complete after Planes writes when tiles are not contiguous, or after Tiles.X *
        // Tiles.Y writes when they are (e.g. 6 for a 3 x 2 grid). Only then is it closed.
        var tileCount = metadata.ImageSize.Tiles.X * metadata.ImageSize.Tiles.Y;

        // Close the TIFF stack file if we know all images have been written
        if ((!metadata.HasContiguousTiles && imageWriteCount == metadata.ImageSize.Planes) ||
            (metadata.HasContiguousTiles && imageWriteCount == tileCount))
        {
            // Write additional offsets files
            if (_writeTiffOffsets && !metadata.HasContiguousTiles)
            {
                // Offsets are written only for non-contiguous stacks, and before the file is
                // closed.
                var imageOffsetsFilepath = GetTiffOffsetsPath(imageFilepath, metadata, ExperimentDirectory,
                    OptionalModifier);
                result = _tiffStackWriter.WriteTiffOffsets(imageFilepath, metadata.ImageSize.Planes,
                    imageOffsetsFilepath);
                if (result != null)
                {
                    return result;
                }
            }

            _tiffStackWriter.CloseTiff(imageFilepath);
        }

        return null;
    }

    /// <summary>
    /// Returns whether an image is written and available.
    /// </summary>
    /// <param name="level">The pyramid level.</param>
    /// <param name="datasetPosition">The dataset position.</param>
    /// <returns>Whether the image is written.</returns>
    internal bool IsImageWritten(int level, DatasetPosition datasetPosition)
    {
        // Uses the same key layout as WriteImage, but the tile here comes from the position rather
        // than from the metadata.
        lock (_objectLock)
        {
            ImageFileKey imageKey =
                new(level, datasetPosition.TileId, datasetPosition.Plane, datasetPosition.View,
                    datasetPosition.Channel!.Value);
            return _writtenImages.Contains(imageKey);
        }
    }

    /// <summary>
    /// Unwraps the pyramid into a list of tasks.
    /// </summary>
    /// <param name="task">The task to unwrap.</param>
    /// <param name="list">The list of tasks to append to.</param>
    /// <param name="imageAddedInLevels">The image added in levels map to make sure no image is added more than once.</param>
    private void UnwrapPyramid(ITask task, List<ITask> list,
        Dictionary<int, HashSet<DatasetPosition>> imageAddedInLevels)
    {
        // Each previous-level source is fetched through the cache and marked on its level. It is
        // then unwrapped first, so the list ends up in dependency order with this task last.
        if (task is WritePyramidTiffStackImageTask pyramidTask)
        {
            foreach (var ds in pyramidTask.PreviousLevelDatasetPositions)
            {
                var prevLevelTask = GetTask(pyramidTask.Level - 1, ds);
                imageAddedInLevels[pyramidTask.Level - 1].Add(ds);
                UnwrapPyramid(prevLevelTask, list, imageAddedInLevels);
            }
        }

        list.Add(task);
    }

    /// <summary>
    /// Gets the image directory by its filename components.
    /// </summary>
    /// <param name="settingsProfile">The settings profile.</param>
    /// <param name="position">The position.</param>
    /// <param name="experimentDirectory">The experiment directory.</param>
    /// <param name="optionalModifier">The optional modifier.</param>
    /// <param name="isPhotomanipulation">Whether the image is related to a photomanipulation.</param>
    /// <returns>The full image directory path.</returns>
    private static string GetImageDirectory(string settingsProfile, string position,
        string experimentDirectory, string? optionalModifier, bool isPhotomanipulation = false)
    {
        var imageDirectory =
            ImageWriterUtils.GetImageOptionalDataDirectory(settingsProfile, position, experimentDirectory,
                optionalModifier, isPhotomanipulation);
        // All pyramid levels share one "Pyramids" folder under the image's optional-data
        // directory.
        imageDirectory = Path.Combine(imageDirectory, "Pyramids");
        return imageDirectory;
    }

    /// <summary>
    /// Gets the path to an image.
    /// </summary>
    /// <param name="datasetPosition">The dataset position of the image.</param>
    /// <param name="metadata">The image metadata.</param>
    /// <param name="factor">The factor to downsample by.</param>
    /// <param name="experimentDirectory">The experiment directory.</param>
    /// <param name="optionalModifier">The optional modifier.</param>
    /// <returns>The full image filepath.</returns>
    public static string GetFilePath(DatasetPosition datasetPosition, ImageMetadata metadata, int factor,
        string experimentDirectory, string? optionalModifier)
    {
        // Get directory
        var imageDirectory = GetImageDirectory(datasetPosition.SettingsProfile, datasetPosition.Position,
            experimentDirectory, optionalModifier, metadata.IsPhotomanipulation);

        var fileName = TiffStackWriter.GetPreferredFileName(
            datasetPosition.TimePoint, datasetPosition.TileId, metadata.ImageSize.Tiles, datasetPosition.View,
            metadata.ImageSize.Views, metadata.ChannelNames[datasetPosition.Channel!.Value], datasetPosition.Plane,
            metadata.HasContiguousTiles,
            customSuffix: $"{PyramidSuffix}{factor:00}");

        return Path.Combine(imageDirectory, fileName);
    }

    /// <summary>
    /// Gets the tiff offsets directory.
    /// </summary>
    /// <param name="settingsProfile">The settings profile.</param>
    /// <param name="position">The position.</param>
    /// <param name="experimentDirectory">The experiment directory.</param>
    /// <param name="optionalModifier">The optional modifier.</param>
    /// <param name="isPhotomanipulation">Whether the image is related to a photomanipulation.</param>
    /// <returns>The full path to the direcotry.</returns>
    private static string GetTiffOffsetsDirectory(string settingsProfile, string position,
        string experimentDirectory, string? optionalModifier, bool isPhotomanipulation = false)
    {
        return Path.Combine(
            GetImageDirectory(settingsProfile, position, experimentDirectory, optionalModifier,
                isPhotomanipulation),
            "TiffOffsets");
    }

    /// <summary>
    /// Gets the path to the TIFF offsets of an image.
    /// </summary>
    /// <param name="imageFilePath">The path to the image.</param>
    /// <param name="metadata">The image metadata.</param>
    /// <param name="experimentDirectory">The experiment directory.</param>
    /// <param name="optionalModifier">An optional modifier.</param>
    /// <returns>The full path to the TIFF offsets file.</returns>
    public static string GetTiffOffsetsPath(string imageFilePath, ImageMetadata metadata, string experimentDirectory,
        string? optionalModifier)
    {
        // The offsets file keeps the image's base name, with ".json" in place of the extension.
        var tiffOffsetsFileName = Path.GetFileNameWithoutExtension(imageFilePath) + ".json";
        // The folder comes from the metadata's profile and position, not from the image path.
        return Path.Combine(GetTiffOffsetsDirectory(metadata.SettingsProfile, metadata.Position,
            experimentDirectory, optionalModifier, metadata.IsPhotomanipulation), tiffOffsetsFileName);
    }
}

/// <summary>
/// The key to check if a level and tile skeleton has already been written.
/// </summary>
internal readonly record struct ImageFileKey(
    int Level,
    Vector2I TileId,
    int Plane,
    int View,
    int Channel);
