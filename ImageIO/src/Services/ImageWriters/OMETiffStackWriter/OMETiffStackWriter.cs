/*
 * Writes acquired images as OME-TIFF files, plus optional per-image histograms, TIFF offset files
 * and pyramid levels. Call Initialize once, then InitializeWriting for each write session: it
 * resets all bookkeeping, picks the compression and tile set, and hands the source to the pyramid
 * writer. The pyramid writer gets one cached task per dataset position through GetTask. WriteImage
 * handles one plane of one tile, view and channel, and counts writes per file to spot the call
 * that completes a file. That completing call closes the file, finalizes the OME XML once per tile
 * and saves each histogram once. Shared sets and dictionaries are guarded by _objectLock; XML
 * finalizing and histogram saving each have their own lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using BitMiracle.LibTiff.Classic;
using ImageIO.Models;
using ImageIO.Services.ImageProviders;
using ImageIO.Services.ImageProviders.ImageBuffer;
using ImageIO.Services.ImageProviders.PyramidProvider;
using ImageIO.Services.ImageWriters.OMETiffStackWriter.Utilities;
using ImageIO.Services.ImageWriters.PyramidTiffStackWriter;
using ImageIO.Services.ImageWriters.Services;
using ImageIO.Utilities;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Services.TaskOrchestrator;

namespace ImageIO.Services.ImageWriters.OMETiffStackWriter;

/// <summary>
/// Provides functionality to write images to OME-TIFF stack format.
/// </summary>
public class OMETiffStackWriter : IImageWriter, ITaskProvider
{
    /// <summary>
    /// Makes Initialize a one-time call; a second call throws even when the first returned an
    /// error.
    /// </summary>
    private bool _isInitialized = false;
    private bool _isWritingInitialized = false;
    private bool _isDisposed = false;
    /// <summary>
    /// Compression as requested in Initialize, kept apart from the Compression property because
    /// InitializeWriting may downgrade it per session.
    /// </summary>
    private CompressionMethod _requestedCompression;

    /// <summary>
    /// Writes the level-0 TIFF files, offset files and the empty placeholder image, and closes
    /// files once they are complete.
    /// </summary>
    private readonly TiffStackWriter _tiffStackWriter = new();
    /// <summary>
    /// Built in the constructor with GetTask as its task factory, so the tasks it schedules come
    /// from this class.
    /// </summary>
    private readonly PyramidTiffStackWriter.PyramidTiffStackWriter _pyramidTiffStackWriter;
    /// <summary>
    /// One task per dataset position for the current session; cleared by InitializeWriting.
    /// </summary>
    private readonly Dictionary<DatasetPosition, ITask> _taskCache = [];

    /// <summary>
    /// Replaced by a new instance on each InitializeWriting, so XML state never carries over
    /// between sessions.
    /// </summary>
    private OMEXmlWriter _omeXmlWriter;

    /// <summary>
    /// Serializes OME XML finalizing and the empty-image write, which can be reached from several
    /// threads completing files at once.
    /// </summary>
    private readonly object _omeSavingLock = new();
    /// <summary>
    /// Track if relevant subset of tiles has been written to the OME XML file. Necessary for tiled writing.
    /// </summary>
    private readonly HashSet<Vector2I> _tilesInWrittenOmeXml = [];

    /// <summary>
    /// Every (tile, plane, view, channel) that finished WriteImage in this session; the
    /// completeness checks search it under _objectLock.
    /// </summary>
    private readonly HashSet<ImageFileKey> _writtenImages = [];
    /// <summary>
    /// (tile, channel, view) combinations whose histogram file has already been saved, so each is
    /// written once per session.
    /// </summary>
    private readonly HashSet<(Vector2I, int, int)> _writtenHistograms = [];

    /// <summary>
    /// Tracks the number of times an image has been written to the same path.
    /// Used to determine if the image has been completely written (e.g. all planes written in contiguous mode).
    /// </summary>
    private readonly Dictionary<string, int> _imageWriteCounts = [];

    /// <summary>
    /// Tracks the histogram for each image path.
    /// </summary>
    private readonly Dictionary<string, long[]> _histograms = [];
    /// <summary>
    /// Locks for each histogram path to ensure thread-safe updates.
    /// </summary>
    private readonly Dictionary<string, object> _histogramLocks = [];

    /// <summary>
    /// Serializes the check-and-save of histogram files.
    /// </summary>
    private readonly object _histogramSavingLock = new();

    /// <summary>
    /// Guards the write counts, written-image set, histogram dictionaries and the calls into the
    /// XML writer that prepare a new image.
    /// </summary>
    private readonly object _objectLock = new();

    /// <summary>
    /// Tiles checked when a contiguous-tile file completes: only the buffer's own tile for an image
    /// buffer, else every tile of the position.
    /// </summary>
    private IImmutableList<Vector2I> _tileIds;
    private bool _writeData;
    private bool _writeHistogram;
    private bool _writeTiffOffsets;
    private bool _writePyramids;

    /// <summary>
    /// Initializes a new instance of the <see cref="OMETiffStackWriter"/> class.
    /// </summary>
    public OMETiffStackWriter()
    {
        // Passing GetTask lets the pyramid writer request a WriteOMETiffStackImageTask for each
        // position it processes.
        _pyramidTiffStackWriter = new PyramidTiffStackWriter.PyramidTiffStackWriter(GetTask);
    }

    /// <summary>
    /// Gets the source image provider for this instance.
    /// </summary>
    public IImageProvider Source { get; private set; }

    /// <summary>
    /// Gets the experiment directory.
    /// </summary>
    public string ExperimentDirectory { get; private set; }

    /// <summary>
    /// Gets the optional modifier applied to the image filename (e.g. Photomanipulation).
    /// </summary>
    public string OptionalModifier { get; private set; }

    /// <summary>
    /// Gets the compression method applied
    /// </summary>
    public CompressionMethod Compression { get; private set; }

    /// <inheritdoc />
    public IImmutableList<ITask> Tasks => _pyramidTiffStackWriter.Tasks;

    /// <inheritdoc />
    public string Initialize(string experimentDirectory, CompressionMethod compression)
    {
        // The flag is set before the pyramid writer initializes, so even a call that returns an
        // error counts as done.
        if (_isInitialized)
        {
            throw new InvalidOperationException("Image writer is already initialized.");
        }
        _isInitialized = true;
        ExperimentDirectory = experimentDirectory;
        _requestedCompression = compression;

        string initializeError = _pyramidTiffStackWriter.Initialize(experimentDirectory, compression);
        if (initializeError != null)
        {
            return initializeError;
        }
        return null;
    }

    /// <inheritdoc />
    public string Clear(
        string settingsProfile,
        string position,
        IImmutableList<string> associatedOptionalData,
        string optionalModifier = null,
        bool skipData = false
    )
    {
        // With skipData, image and optional data directories stay, but histogram, offset and
        // pyramid data listed in associatedOptionalData are still removed.
        if (!skipData)
        {
            // Removal of image directory
            string imageDirectory = ImageWriterUtils.GetImageDirectory(
                settingsProfile,
                position,
                ExperimentDirectory,
                optionalModifier
            );
            // Each removal returns at its first failure, leaving the later directories untouched.
            try
            {
                if (Directory.Exists(imageDirectory))
                {
                    Directory.Delete(imageDirectory, recursive: true);
                }
            }
            catch (Exception ex)
            {
                return $"Failed to clean image directory '{imageDirectory}': {ex.Message}";
            }

            // Removal of image optional data directory
            string imageOptionalDataDirectory = ImageWriterUtils.GetImageOptionalDataDirectory(
                settingsProfile,
                position,
                ExperimentDirectory,
                optionalModifier
            );
            try
            {
                if (Directory.Exists(imageOptionalDataDirectory))
                {
                    Directory.Delete(imageOptionalDataDirectory, recursive: true);
                }
            }
            catch (Exception ex)
            {
                return $"Failed to clean optional data directory '{imageOptionalDataDirectory}': {ex.Message}";
            }
        }

        // Removal of histogram directory
        if (associatedOptionalData.Contains("Histograms"))
        {
            string histogramPathImage = GetHistogramDirectory(
                settingsProfile,
                position,
                ExperimentDirectory,
                optionalModifier
            );
            try
            {
                if (Directory.Exists(histogramPathImage))
                {
                    Directory.Delete(histogramPathImage, recursive: true);
                }
            }
            catch (Exception ex)
            {
                return $"Failed to clean histogram directory '{histogramPathImage}': {ex.Message}";
            }
        }

        // Removal of Tiff offset directory
        if (associatedOptionalData.Contains("TiffOffsets"))
        {
            string tiffOffsetsPathImage = GetTiffOffsetsDirectory(
                settingsProfile,
                position,
                ExperimentDirectory,
                optionalModifier
            );

            try
            {
                if (Directory.Exists(tiffOffsetsPathImage))
                {
                    Directory.Delete(tiffOffsetsPathImage, recursive: true);
                }
            }
            catch (Exception ex)
            {
                return $"Failed to clean TIFF offsets directory '{tiffOffsetsPathImage}': {ex.Message}";
            }
        }

        // Pyramid cleanup is handled by PyramidTiffStackWriter
        if (associatedOptionalData.Contains("Pyramids"))
        {
            // skipData is passed as false, so the pyramid writer clears its data even when this
            // call kept the image data.
            string pyramidsError = _pyramidTiffStackWriter.Clear(
                settingsProfile,
                position,
                associatedOptionalData,
                optionalModifier,
                false
            );
            if (pyramidsError != null)
            {
                return pyramidsError;
            }
        }

        return null;
    }

    /// <inheritdoc />
    public string InitializeWriting(
        IImageProvider source,
        int timePoint,
        string settingsProfile,
        string position,
        IImmutableList<int> channels,
        IImmutableList<string> associatedOptionalData,
        string optionalModifier = null,
        bool skipData = false
    )
    {
        // Initialize must come first; writing without it is a programming error and throws instead
        // of returning a message.
        if (!_isInitialized)
        {
            throw new InvalidOperationException("Image writer not initialized.");
        }
        _isWritingInitialized = true;
        Source = source;

        // Clears every per-session collection so write counts and completeness checks start from
        // zero for this time point and position.
        _omeXmlWriter = new OMEXmlWriter();
        _writtenImages.Clear();
        _imageWriteCounts.Clear();
        _writtenHistograms.Clear();
        _tilesInWrittenOmeXml.Clear();
        _histograms.Clear();
        _taskCache.Clear();

        // Checked after the reset, so a rejected call still leaves the session state cleared and
        // Source replaced.
        if (Source.DatasetSize.HasContiguousTiles && _requestedCompression == CompressionMethod.Jetraw)
        {
            return "Jetraw compression is not supported for contiguous tiles.";
        }
        // Photomanipulation color LUT requires Jetraw to be stored with ZSTD
        Compression = _requestedCompression;
        // Only Jetraw with a modifier is changed: for example, Jetraw plus a modifier gives
        // ZSTD_MEDIUM, while ZSTD with a modifier stays ZSTD.
        if (optionalModifier != null && _requestedCompression == CompressionMethod.Jetraw)
        {
            Compression = CompressionMethod.ZSTD_MEDIUM;
        }

        // Determine tile ids to write
        if (Source is IImageBuffer imageBuffer)
        {
            // An image buffer holds a single tile, so only that tile is expected when checking
            // whether a contiguous file is complete.
            _tileIds = ImmutableList.Create(imageBuffer.Metadata.TileId);
        }
        else
        {
            _tileIds = Source.DatasetSize.GetTileIds(position, settingsProfile);
        }

        OptionalModifier = optionalModifier;
        // Skipping data does not stop image tasks when pyramids are requested: GetTask builds
        // image tasks when either flag is set.
        _writeData = !skipData;
        _writeHistogram = associatedOptionalData.Contains("Histograms");
        _writeTiffOffsets = associatedOptionalData.Contains("TiffOffsets");
        _writePyramids = associatedOptionalData.Contains("Pyramids");

        // Wrap source in empty pyramid provider if pyramids are not requested and the source is not an image buffer
        // (only write level 0)
        if (!_writePyramids && source is not IImageBuffer)
        {
            source = new EmptyPyramidImageProviderWrapper(source);
        }

        // The pyramid writer always gets skipData false and receives the wrapped source when
        // pyramids are off.
        return _pyramidTiffStackWriter.InitializeWriting(
            source,
            timePoint,
            settingsProfile,
            position,
            channels,
            associatedOptionalData,
            optionalModifier,
            false
        );
    }

    /// <inheritdoc />
    public int? GetTileSize(Vector3I imageSize, int bytesPerPixel, bool isMultiTile)
    {
        // Multi-tile images are tiled at 512; a single-tile image returns null.
        if (isMultiTile)
        {
            return 512;
        }

        return null;
    }

    /// <inheritdoc />
    public long EstimateRawSize(int width, int height, int planes, int tiles, int channels, int views, int bytesPerPixel, bool hasPyramids)
    {
        return _pyramidTiffStackWriter.EstimateRawSize(width, height, planes, tiles, channels, views, bytesPerPixel, hasPyramids);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // After disposal, WriteImage returns an error message instead of writing.
        _isDisposed = true;
        _tiffStackWriter.Dispose();
        _pyramidTiffStackWriter.Dispose();
    }

    internal ITask GetTask(DatasetPosition datasetPosition)
    {
        // Repeated requests for one position return the same task within a session.
        if (_taskCache.TryGetValue(datasetPosition, out ITask existingTask))
        {
            return existingTask;
        }

        // An image task is needed when either level-0 data or pyramid levels are to be written.
        bool writeImage = _writeData || _writePyramids;
        ITask task = new WriteOMETiffStackImageTask(this, datasetPosition, writeImage, _writeHistogram);
        _taskCache[datasetPosition] = task;
        return task;
    }

    #region IO Write

    /// <summary>
    /// Writes one plane of one tile, view and channel and returns null or an error message. After
    /// the TIFF write and histogram merge, it counts the write per file. The call that completes a
    /// file also writes offsets, closes the file, finalizes the XML and saves the histogram.
    /// </summary>
    internal string WriteImage(
        byte[] image,
        int imageLength,
        ReadOnlySpan<long> histogram,
        ImageMetadata metadata,
        int planeIndex,
        int viewIndex,
        int channelIndex,
        MemoryManager memoryManager,
        CancellationToken cancellationToken
    )
    {
        // Writing before InitializeWriting throws, while writing after Dispose returns a message.
        if (!_isWritingInitialized)
        {
            throw new InvalidOperationException("Image writer not initialized.");
        }

        if (_isDisposed)
        {
            return "Image writer is disposed.";
        }

        string imageFilePath, tiffMetadataString, saveError;
        string histogramFilePath = null;
        long[] currentHistogram = null;
        object currentHistogramLock = null;
        int writeCount;
        int maxWriteCount;

        // Path lookup and histogram accumulator creation share one lock because they read and fill
        // dictionaries used by every writing thread.
        lock (_objectLock)
        {
            saveError = _omeXmlWriter.PrepareNewImage(
                ExperimentDirectory,
                OptionalModifier,
                metadata,
                planeIndex,
                viewIndex,
                channelIndex
            );
            if (saveError != null)
            {
                return saveError;
            }

            imageFilePath = _omeXmlWriter.GetFilePath(metadata.TileId, planeIndex, viewIndex, channelIndex);
            tiffMetadataString = _omeXmlWriter.GetTiffMetadataString(metadata.TileId, planeIndex, viewIndex, channelIndex);

            if (_writeHistogram)
            {
                histogramFilePath = GetHistogramPath(
                    imageFilePath,
                    channelIndex,
                    viewIndex,
                    metadata,
                    ExperimentDirectory,
                    OptionalModifier
                );
                // The first write for a histogram path creates its zeroed accumulator and its own
                // lock; later writes to that path reuse both.
                if (!_histograms.TryGetValue(histogramFilePath, out currentHistogram))
                {
                    // array of addition attributes is added by default by HistogramUtils
                    currentHistogram = new long[HistogramUtils.GetHistogramLength(metadata.ImageSize.BytesPerPixel)];
                    _histograms[histogramFilePath] = currentHistogram;
                    _histogramLocks[histogramFilePath] = new object();
                }
                currentHistogramLock = _histogramLocks[histogramFilePath];
            }
        }

        // Write image to Tiff without lock, as images are split into corresponding tile files.
        if (_writeData)
        {
            // Runs outside the locks so different files can be written in parallel.
            saveError = _tiffStackWriter.WriteTiff(
                imageFilePath,
                image,
                imageLength,
                metadata.TileId,
                planeIndex,
                metadata.HasContiguousTiles,
                metadata.ImageSize,
                Compression,
                tiffMetadataString,
                metadata.JetrawIdentifier,
                memoryManager,
                cancellationToken
            );
            if (saveError != null)
            {
                return saveError;
            }
            // An image buffer source is told this exact position has been saved.
            if (Source is IImageBuffer imageBuffer)
            {
                DatasetPosition datasetPosition = new(
                    metadata.TimePoint,
                    metadata.SettingsProfile,
                    metadata.Position,
                    metadata.TileId,
                    planeIndex,
                    viewIndex,
                    channelIndex
                );
                imageBuffer.SetSave(datasetPosition);
            }
        }

        // The histogram is combined before this write is counted below, so a thread that finds
        // every plane written (and saves the histogram) finds every plane's histogram combined.
        // Each histogram path has its own lock, so different histograms can be combined in
        // parallel. Dictionary access itself stays under _objectLock.
        if (_writeHistogram)
        {
            lock (currentHistogramLock)
            {
                HistogramUtils.CombineHistogram(currentHistogram, histogram);
            }
        }

        // Check if the image has all planes
        writeCount = 0;
        // The count is incremented and read under one lock, so only one call sees the value that
        // completes the file.
        lock (_objectLock)
        {
            _imageWriteCounts.TryAdd(imageFilePath, 0);
            _imageWriteCounts[imageFilePath]++;
            writeCount = _imageWriteCounts[imageFilePath];

            ImageFileKey key = new(metadata.TileId, planeIndex, viewIndex, channelIndex);
            _writtenImages.Add(key);
        }
        // Example: with contiguous tiles on a 3x2 grid, a file is complete after 6 writes;
        // otherwise after one write per plane, e.g. 5 for 5 planes.
        maxWriteCount = metadata.ImageSize.Tiles.X * metadata.ImageSize.Tiles.Y;
        if (
            (!metadata.HasContiguousTiles && writeCount == metadata.ImageSize.Planes)
            || (metadata.HasContiguousTiles && writeCount == maxWriteCount)
        )
        {
            // Offsets are only written for non-contiguous files, and before CloseTiff.
            if (_writeTiffOffsets && !metadata.HasContiguousTiles)
            {
                string tiffOffsetsPath = GetTiffOffsetsPath(imageFilePath, metadata, ExperimentDirectory, OptionalModifier);
                saveError = _tiffStackWriter.WriteTiffOffsets(imageFilePath, metadata.ImageSize.Planes, tiffOffsetsPath);
                if (saveError != null)
                {
                    return saveError;
                }
            }
            _tiffStackWriter.CloseTiff(imageFilePath);
            if (_writeData)
            {
                bool allImagesWritten = true;
                lock (_objectLock)
                {
                    // A non-contiguous completion checks only its own tile; a contiguous one
                    // checks every tile in _tileIds.
                    IImmutableList<Vector2I> searchTileIds = _tileIds;
                    if (!metadata.HasContiguousTiles)
                    {
                        searchTileIds = ImmutableList.Create(metadata.TileId);
                    }
                    // Planes and views are 1-based here and channels 0-based, with unavailable
                    // channels skipped. For non-contiguous tiles only the highest plane is
                    // checked, because the loop breaks after its first pass.
                    for (int p = metadata.ImageSize.Planes; p > 0; p--)
                    {
                        if (!allImagesWritten) break;
                        for (int c = 0; c < metadata.ImageSize.Channels; c++)
                        {
                            if (!allImagesWritten) break;
                            if (!metadata.IsChannelAvailable[c])
                            {
                                continue;
                            }
                            for (int v = 1; v <= metadata.ImageSize.Views; v++)
                            {
                                foreach (Vector2I t in searchTileIds)
                                {
                                    ImageFileKey key = new(t, p, v, c);
                                    if (!_writtenImages.Contains(key))
                                    {
                                        allImagesWritten = false;
                                        break;
                                    }
                                }
                            }
                        }
                        if (!metadata.HasContiguousTiles) break;
                    }
                }

                if (allImagesWritten)
                {
                    lock (_omeSavingLock)
                    {
                        // Add returns false once a tile is recorded, so FinalizeNewImage runs once
                        // per tile per session even if several threads get here.
                        if (_tilesInWrittenOmeXml.Add(metadata.TileId))
                        {
                            saveError = _omeXmlWriter.FinalizeNewImage(metadata, out bool pendingEmptyTileImages);
                            if (saveError != null)
                            {
                                return saveError;
                            }

                            // WriteEmptyImage also returns early when the file already exists, so
                            // repeated requests do not rewrite it.
                            if (pendingEmptyTileImages)
                            {
                                // If this was the first time this empty image was marked to be written,
                                // we need to write it.
                                string emptyImagePath = _omeXmlWriter.GetEmptyImagePath();
                                saveError = WriteEmptyImage(emptyImagePath, metadata.ImageSize.BytesPerPixel);
                                if (saveError != null)
                                {
                                    return saveError;
                                }
                            }
                        }
                    }
                }
            }
        }

        // Update histogram
        if (_writeHistogram)
        {
            // Same completion test as above, so the histogram is saved by the call that completes
            // the file.
            if (
                (!metadata.HasContiguousTiles && writeCount == metadata.ImageSize.Planes)
                || (metadata.HasContiguousTiles && writeCount == maxWriteCount)
            )
            {
                // For contiguous tiles, ensure that all planes of this tile have been written before saving histogram
                bool allPlanesWritten = true;
                // For contiguous tiles, every plane of this tile for this view and channel must
                // also be written before saving.
                if (metadata.HasContiguousTiles)
                {
                    lock (_objectLock)
                    {
                        // Need to check all planes are written
                        for (int p = metadata.ImageSize.Planes; p > 0; p--)
                        {
                            ImageFileKey key = new(metadata.TileId, p, viewIndex, channelIndex);
                            if (!_writtenImages.Contains(key))
                            {
                                allPlanesWritten = false;
                                break;
                            }
                        }
                    }
                }

                if (allPlanesWritten)
                {
                    lock (_histogramSavingLock)
                    {
                        // The set prevents a second save of the same (tile, channel, view)
                        // histogram in this session.
                        if (_writtenHistograms.Add((metadata.TileId, channelIndex, viewIndex)))
                        {
                            saveError = WriteHistogram(histogramFilePath, currentHistogram);

                            if (saveError != null)
                            {
                                return saveError;
                            }
                        }
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Channel.Value throws InvalidOperationException when the position has no channel.
    /// </summary>
    internal bool IsImageWritten(DatasetPosition datasetPosition)
    {
        lock (_objectLock)
        {
            ImageFileKey key = new(datasetPosition.TileId, datasetPosition.Plane, datasetPosition.View, datasetPosition.Channel.Value);
            return _writtenImages.Contains(key);
        }
    }

    /// <summary>
    /// Writes a 1x1, single-plane, uncompressed image of bytesPerPixel zero bytes, e.g. a 2-byte
    /// buffer for 16-bit data, with no TIFF metadata.
    /// </summary>
    private string WriteEmptyImage(string emptyImagePath, int bytesPerPixel)
    {
        // Images already exists
        if (File.Exists(emptyImagePath))
        {
            return null;
        }

        byte[] emptyImage = new byte[bytesPerPixel];
        ImageSize emptyImageSize = new()
        {
            Width = 1,
            Height = 1,
            TimePoints = 1,
            Planes = 1,
            Channels = 1,
            Views = 1,
            Tiles = new Vector2I(1, 1),
            BytesPerPixel = bytesPerPixel,
        };
        string emptyImageWriteError = _tiffStackWriter.WriteTiff(
            emptyImagePath,
            emptyImage,
            bytesPerPixel,
            new Vector2I(1, 1),
            1,
            false,
            emptyImageSize,
            CompressionMethod.None,
            null,
            null,
            null
        );
        return emptyImageWriteError;
    }

    /// <summary>
    /// Creates the directory if needed, replaces any existing file and writes the counts as raw
    /// 8-byte values in the machine's native byte order, so N entries take 8N bytes.
    /// </summary>
    private string WriteHistogram(string histogramPath, ReadOnlySpan<long> histogram)
    {
        try
        {
            string directory = Path.GetDirectoryName(histogramPath);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            using FileStream stream = new(histogramPath, FileMode.Create, FileAccess.Write);
            ReadOnlySpan<byte> histogramBuffer = MemoryMarshal.AsBytes(histogram);
            stream.Write(histogramBuffer);
        }
        catch (Exception e)
        {
            return $"Failed to write histogram to '{histogramPath}': {e.Message}";
        }
        return null;
    }

    #endregion

    private static string GetTiffOffsetsDirectory(string settingsProfile, string position, string experimentDirectory, string optionalModifier, bool isPhotomanipulation = false)
    {
        return Path.Combine(ImageWriterUtils.GetImageOptionalDataDirectory(settingsProfile, position, experimentDirectory, optionalModifier, isPhotomanipulation), "TiffOffsets");
    }

    /// <summary>
    /// Gets the file name of the TIFF offsets file for a given image.
    /// </summary>
    /// <param name="imageFilePath">The file path of the image.</param>
    /// <param name="metadata">The image metadata.</param>
    /// <returns>The file path of the TIFF offsets file.</returns>
    public static string GetTiffOffsetsPath(string imageFilePath, ImageMetadata metadata, string experimentDirectory, string optionalModifier)
    {
        // GetFileNameWithoutExtension strips only the last extension: "img.ome.tif" gives
        // "img.ome.json".
        string tiffOffsetsFileName = Path.GetFileNameWithoutExtension(imageFilePath) + ".json";
        return Path.Combine(GetTiffOffsetsDirectory(metadata.SettingsProfile, metadata.Position, experimentDirectory, optionalModifier, metadata.IsPhotomanipulation), tiffOffsetsFileName);
    }

    private static string GetHistogramDirectory(string settingsProfile, string position, string experimentDirectory, string optionalModifier, bool isPhotomanipulation = false)
    {
        return Path.Combine(ImageWriterUtils.GetImageOptionalDataDirectory(settingsProfile, position, experimentDirectory, optionalModifier, isPhotomanipulation), "Histograms");
    }

    /// <summary>
    /// Contiguous tiles share one name per time point, channel and view. For example, time point 3,
    /// channel "DAPI", view 1 of 2 gives "t0003_DAPI_View1.bin". Otherwise the image file name gets
    /// a .bin extension.
    /// </summary>
    private static string GetHistogramPath(string imageFilePath, int channelIndex, int viewIndex, ImageMetadata metadata, string experimentDirectory, string optionalModifier)
    {
        string fileName;
        // Combine all planes -> one histogram per time point, channel and tile.
        if (metadata.HasContiguousTiles)
        {
            string channelName = metadata.ChannelNames[channelIndex];
            if (metadata.ImageSize.Views != 1)
            {
                channelName += $"_View{viewIndex}";
            }

            fileName = $"t{metadata.TimePoint:0000}_{channelName}.bin";
        }
        // One histogram per Image
        else
        {
            fileName = Path.GetFileNameWithoutExtension(imageFilePath) + ".bin";
        }

        return Path.Combine(GetHistogramDirectory(metadata.SettingsProfile, metadata.Position, experimentDirectory, optionalModifier, metadata.IsPhotomanipulation), fileName);
    }
}

/// <summary>
/// Value equality of the record struct lets equal tile, plane, view and channel values match in
/// _writtenImages.
/// </summary>
internal readonly record struct ImageFileKey(Vector2I TileId, int Plane, int View, int Channel);
