/*
 * Writes image volumes as a multi-resolution pyramid into one archive file per settings profile
 * and position, which is also readable as a TIFF. Initialize must come first and picks the
 * compression strategy. InitializeWriting then reads the first tile's metadata, derives a block
 * size and the level sizes, and builds the full list of block tasks. Each task calls back into
 * WriteBlock, which creates the archive writer on first use under a lock and stores the block at
 * an index derived from time point and block position. It flushes once every task has written, and
 * Dispose releases the cached writers.
 */
using System.Collections.Immutable;
using PelneNex;
using PelneNex.Common;
using PelneNex.Writing;
using ImageIO.Models;
using ImageIO.Services.ImageProviders;
using ImageIO.Services.ImageWriters;
using ImageIO.Utilities;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;

// ReSharper disable once CheckNamespace
namespace ImageIO.Services.ImageWriters.BralelorTiffWriter;

public class BralelorTiffWriter : IImageWriter
{
  /// <summary>
  /// Minimum size of the smallest face of a volume to be used as a level. This prevents an excessive number of levels.
  /// </summary>
  private const long PyramidMinFace = 65536;

  /// <summary>
  /// Serializes WriteBlock so the writer cache, the written-block counter and the archive writes
  /// are never touched by two tasks at once.
  /// </summary>
  private readonly object _objectLock = new();
  /// <summary>
  /// Archive writer and viewer context per settings profile and position, created lazily by
  /// GetWriter and disposed in Dispose.
  /// </summary>
  private readonly Dictionary<(string settingsProfile, string position), (IArchiveWriter, IWriterViewerContext)> _writers = new();

  /// <summary>
  /// Set before the compression check, so a call that returns an error still blocks a second
  /// Initialize.
  /// </summary>
  private bool _isInitialized;
  private bool _isWritingInitialized;
  private bool _isDisposed;

  private IImmutableList<ITask> _tasks = null!;
  private Vector3I _blockSize;
  private IImmutableList<Vector3I> _levelSizes = null!;
  private int _timePoint;
  private string _settingsProfile = null!;
  private string _position = null!;
  /// <summary>
  /// Counts blocks written for every channel and level; WriteBlock compares it to the task count to
  /// decide when to flush.
  /// </summary>
  private int _writtenBlocks;

  /// <inheritdoc />
  public IImageProvider Source { get; private set; } = null!;

  /// <inheritdoc />
  public string ExperimentDirectory { get; private set; } = null!;

  /// <inheritdoc />
  public IImmutableList<ITask> Tasks
  {
    get
    {
      // _tasks stays null until InitializeWriting has built it, even after this check passes.
      if (!_isInitialized)
      {
        throw new InvalidOperationException("Image writer not initialized.");
      }

      return _tasks;
    }
  }

  /// <summary>
  /// Compression strategy to use.
  /// </summary>
  public int CompressionStrategy { get; private set; }

  /// <inheritdoc />
  public string? Initialize(string experimentDirectory, CompressionMethod compression)
  {
    if (_isInitialized)
    {
      throw new InvalidOperationException("Image writer is already initialized.");
    }

    _isInitialized = true;
    ExperimentDirectory = experimentDirectory;

    int? compressionStrategy = GetCompressionStrategy(compression);
    if (compressionStrategy == null)
    {
      return "Unsupported compression method.";
    }

    // The cast cannot fail because the null case returned above; 0 means no compression.
    CompressionStrategy = (int)compressionStrategy;
    return null;
  }

  public string? Clear(string settingsProfile, string position, IImmutableList<string> associatedOptionalData, string? optionalModifier = null, bool skipData = false)
  {
    if (optionalModifier != null)
    {
        throw new InvalidOperationException("Bralelor TIFF writer does not support writing optional data.");
    }

    if (!skipData)
    {
      // Removes the image directory and its optional-data sibling recursively, turning any IO
      // error into a returned message instead of an exception.
      string imageDirectory = ImageWriterUtils.GetImageDirectory(settingsProfile, position, ExperimentDirectory, optionalModifier);
      try
      {
        if (Directory.Exists(imageDirectory))
        {
          Directory.Delete(imageDirectory, true);
        }
      }
      catch (Exception ex)
      {
        return $"Failed to clean image directory '{imageDirectory}': {ex.Message}";
      }

      string imageOptionalDirectory = imageDirectory + ImageWriterUtils.OptionalDataFolderSuffix;
      try
      {
        if (Directory.Exists(imageOptionalDirectory))
        {
          Directory.Delete(imageOptionalDirectory, true);
        }
      }
      catch (Exception ex)
      {
        return $"Failed to clean optional data directory '{imageOptionalDirectory}': {ex.Message}";
      }
    }

    return null;
  }

  /// <inheritdoc />
  public string? InitializeWriting(IImageProvider source, int timePoint, string? settingsProfile, string position, IImmutableList<int> channels, IImmutableList<string> associatedOptionalData, string? optionalModifier = null, bool skipData = false)
  {
    if (!_isInitialized)
    {
        throw new InvalidOperationException("Image writer not initialized.");
    }

    if (optionalModifier != null)
    {
      throw new InvalidOperationException("Bralelor TIFF writer does not support writing optional data.");
    }

    if (skipData)
    {
        throw new InvalidOperationException("Bralelor TIFF writer does not support skipping data writing.");
    }

    // Level-0 block X/Y ids are used directly as tile ids by the tasks, which needs a contiguous
    // tile grid.
    if (!source.DatasetSize.HasContiguousTiles)
    {
      return "Bralelor TIFF writer only supports datasets with contiguous tiles.";
    }

    if (source.DatasetSize.GetViewCount(settingsProfile) != 1)
    {
      return "Bralelor TIFF does not support datasets with multiple views.";
    }

    _isWritingInitialized = true;

    // get image metadata for first tile
    Source = source;
    _writtenBlocks = 0;
    _timePoint = timePoint;
    _settingsProfile = settingsProfile;
    _position = position;
    // Only the first tile at plane 1 with no channel is sampled; its size sets block and level
    // sizes for the whole dataset.
    Vector2I tileId = source.DatasetSize.GetTileIds(position, settingsProfile)[0];
    DatasetPosition datasetPosition = new(timePoint, settingsProfile, position, tileId, 1, 1, null);
    ImageMetadata metadata = source.GetImageMetadata(datasetPosition)!;

    // Estmate block size
    _blockSize = GetBlockSize(metadata.ImageSize.TotalVolume, metadata.ImageSize.BytesPerPixel);
    _levelSizes = GetLevels(metadata.ImageSize.TotalVolume);

    // initialize tasks
    InitTasks(timePoint, settingsProfile, position, channels, metadata.ImageSize.BytesPerPixel);

    return null;
  }

  /// <summary>
  /// For each channel, walks levels from coarsest to finest and makes one task per block. A coarse
  /// task builds its finer prerequisites itself, and UnwrapPrerequisites lists them depth-first so
  /// every prerequisite precedes its dependent. blocksAddedInLevels then stops a finer block that
  /// already arrived as a prerequisite from being added twice.
  /// </summary>
  private void InitTasks(int timePoint, string settingsProfile, string position, IImmutableList<int> channels, int bytesPerPixel)
  {
    var tasksBuilder = ImmutableArray.CreateBuilder<ITask>();

    // initialize tasks
    foreach (var channel in channels)
    {
      // keep track of blocks added at each level
      Dictionary<int, HashSet<Vector3I>> blocksAddedInLevels = new();
      for (var i = 0; i < _levelSizes.Count; i++)
      {
        blocksAddedInLevels[i] = [];
      }

      // iterate levels in reverse order
      for (var i = _levelSizes.Count - 1; i >= 0; i--)
      {
        // top-down(!) blocks to be written in this level
        var blockCount = ((Vector3D)_levelSizes[i] / _blockSize).Ceiling();

        // iterate in z
        for (var zo = 1; zo <= blockCount.Z; zo++)
        {
          // iterate in y
          for (var yo = 1; yo <= blockCount.Y; yo++)
          {
            // iterate in x
            for (var xo = 1; xo <= blockCount.X; xo++)
            {
              // skip blocks in a cross section of the new level that were created in a lower resolution level
              Vector3I blockId = new(xo, yo, zo);
              if (blocksAddedInLevels[i].Contains(blockId))
              {
                continue;
              }

              var firstBlockTask = new WriteBralelorTiffBlockTask(this, _levelSizes, i, _blockSize, blockId, timePoint, settingsProfile, position, channel, bytesPerPixel);

              List<ITask> tasksWithPrereqs = [];
              UnwrapPrerequisites(firstBlockTask, tasksWithPrereqs, blocksAddedInLevels);
              tasksBuilder.AddRange(tasksWithPrereqs);
            }
          }
        }
      }
    }

    _tasks = tasksBuilder.ToImmutable();
  }

  /// <inheritdoc />
  public int? GetTileSize(Vector3I imageSize, int bytesPerPixel, bool isMultiTile)
  {
    var blockSize = GetBlockSize(imageSize, bytesPerPixel);
    // Blocks are square in X and Y, so X alone gives the tile edge.
    return blockSize.X;
  }

  /// <inheritdoc />
  public long EstimateRawSize(int width, int height, int planes, int tiles, int channels, int views, int bytesPerPixel, bool hasPyramids)
  {
    // The first operand is cast to long so the product of counts cannot overflow int.
    var size = (long)width * height * planes * tiles * channels * views * bytesPerPixel;

    // Zoom level
    if (hasPyramids)
    {
      // Each level holds 1/8 of the previous one, and 1/8 + 1/64 + … sums to 1/7, so the total is
      // 8/7 of raw, e.g. 7000 becomes 8000 bytes.
      size = size * 8 / 7;
    }

    return size;
  }

  public void Dispose()
  {
    // Set first so any later WriteBlock returns an error instead of using a disposed writer.
    _isDisposed = true;
    // Dispose of all writers
    foreach ((IArchiveWriter writer, _) in _writers.Values)
    {
      writer.Dispose();
    }
  }

  public string? WriteBlock(ReadOnlySpan<byte> block, ReadOnlySpan<byte> stats, int level, Vector3I blockId, ImageMetadata? metadata, int channel)
  {
    if (!_isWritingInitialized)
    {
      throw new InvalidOperationException("Image writer not initialized.");
    }

    if (_isDisposed)
    {
      return "Image writer is disposed.";
    }

    lock (_objectLock)
    {
      // Get the writer and viewer context for the settings profile and position
      var (writer, viewer) = GetWriter(metadata!);

      // If the stored time axis does not match the metadata's time point count, a copy of the
      // viewer gets the new count on every series of every channel and replaces the old one.
      if (metadata != null && viewer.Viewer.FirstSeries.SeriesAxes![0].Count != metadata.ImageSize.TimePoints)
      {
        // Resize time axis to accommodate more planes
        var replacement = viewer.Viewer.DeepCopy();
        foreach (var writerChannel in replacement.Channels)
        {
          foreach (var writerSeries in writerChannel.Levels)
          {
            // Update the time axis to the number of time points in the image metadata.
            writerSeries.SeriesAxes![0].Count = metadata.ImageSize.TimePoints;
          }
        }
        writer.UpdateViewer(viewer, replacement);
      }

      var levelSeries = viewer.Viewer.Channels[channel].Levels[level];
      var levelId = viewer.GetLevelIds(channel)[level];
      // Blocks are laid out time point after time point, e.g. time point 2, 12 blocks per level
      // and grid index 5 gives index 17.
      var index = (_timePoint - 1) * levelSeries.BlockCount + levelSeries.Grid.GetIndex(ToXyz(blockId - 1));

      // Both compressed flags follow the strategy, matching the task, which compresses voxels and
      // stats whenever the strategy is not 0.
      writer.WriteBlock(levelId, index, block, CompressionStrategy != 0, stats, CompressionStrategy != 0);
      _writtenBlocks++;

      // The counter covers every channel, so the flush runs once, after the last task's block.
      if (_writtenBlocks == _tasks.Count)
      {
        writer.TryFlush(0);
      }
    }

    return null;
  }

  /// <summary>
  /// Returns the cached writer for the current profile and position, or builds one. The new writer
  /// gets a viewer with one channel per channel name and one series per level, all sharing origin,
  /// voxel step and block size. It then opens the file, starts the archive and caches the pair.
  /// </summary>
  private (IArchiveWriter, IWriterViewerContext) GetWriter(ImageMetadata metadata)
  {
    // Lock is already taken in WriteBlock

    // Check if a writer already exists for the settings profile and position
    (string? settingsProfile, string positionName) key = (_settingsProfile, _position);
    if (_writers.TryGetValue(key, out var writer))
    {
      return writer;
    }

    if (metadata == null)
    {
      throw new ArgumentNullException(nameof(metadata), "Image metadata is required to create a new writer.");
    }

    string imageName = ImageWriterUtils.GetImageName(metadata);
    string directory = ImageWriterUtils.GetImageDirectory(metadata, ExperimentDirectory, null);
    var file = Path.Combine(directory, $"{imageName}.bralelor.tif");

    // Ensure the directory exists
    if (!Directory.Exists(Path.GetDirectoryName(file)))
    {
      Directory.CreateDirectory(Path.GetDirectoryName(file)!);
    }

    var commonType = GetCommonType(metadata.ImageSize.BytesPerPixel);
    var creationGuid = Guid.NewGuid();
    // Used both for the creation history extra and as the TIFF software tag.
    var agent = $"{metadata.CompanyName}, {metadata.SoftwareName}, V{metadata.SoftwareVersion}";
    var creationExtra = WriterTools.FormatCreationHistoryForExtras(agent, creationGuid);

    var levelTemplate = new WriterViewer
    {
        Name = imageName,
        Channels = new WriterChannel[metadata.ChannelNames.Count],
        Extras = new[] { creationExtra },
    };

    var imageBoundary = ImageGeometryUtils.ComputeTotalImageBoundary(metadata);
    SoftwareCommon.Models.Math.Vector3D start = new(imageBoundary.XFrom, imageBoundary.YFrom, imageBoundary.ZFrom);
    // A missing Z voxel size becomes a step of 0.
    SoftwareCommon.Models.Math.Vector3D step = new(metadata.VoxelXSize, metadata.VoxelYSize, metadata.VoxelZSize ?? 0);

    // translate from microns to meters
    start /= 1e6;
    step /= 1e6;

    for (int i = 0; i < metadata.ChannelNames.Count; i++)
    {
        levelTemplate.Channels[i] = new WriterChannel
        {
            Name = metadata.ChannelNames[i],
            Order = i,
            Color = metadata.ChannelColors[i].ColorToHexValue(),
            Levels = new WriterSeries[_levelSizes.Count]
        };

        for (int j = 0; j < _levelSizes.Count; j++)
        {
            var series = new WriterSeries
            {
                SampleType = commonType,
                VolumeBounds = ToXyz(_levelSizes[j]),
                VolumeAxesStart = (start.X, start.Y, start.Z), // start should be same across different levels
                VolumeAxesStep = (step.X, step.Y, step.Z),
                Block = ToXyz(_blockSize),
                SeriesAxes =
                [
                    new Axis(AxisCategory.Time, metadata.ImageSize.TimePoints),
                ],
                BinCount = 65536, // Setting the bin count
            };
            levelTemplate.Channels[i].Levels[j] = series;
        }
    }

    // FileMode.Create truncates any file already at this path.
    var os = File.Open(file, FileMode.Create, FileAccess.ReadWrite);
    var newWriter = new IncrementalArchiveWriter(os, true)
    {
      VoxelsCompression = CompressionStrategy,
      StatsCompression = CompressionStrategy,
      CompressionThreads = 1,
      // Makes the archive file readable as a TIFF too.
      TiffSoftwareAscii = agent
    };
    newWriter.StartArchive(imageName, [creationExtra]);

    var viewer = newWriter.AddViewer(levelTemplate);
    _writers[key] = (newWriter, viewer);

    return (newWriter, viewer);
  }

  /// <summary>
  /// Maps the method to a Zstd level; 0 means uncompressed and is the value both this class and the
  /// tasks test, while the negative level selects a fast Zstd mode.
  /// </summary>
  private static int? GetCompressionStrategy(CompressionMethod compression)
  {
    switch (compression)
    {
      case CompressionMethod.None:
        return 0;
      case CompressionMethod.ZSTD_LOW:
        return -7;
      case CompressionMethod.ZSTD_MEDIUM:
        return 1;
      case CompressionMethod.ZSTD_HIGH:
        return 6;
      default:
        return null;
    }
  }

  /// <summary>
  /// Only 2 bytes per pixel is accepted, which matches the ushort handling in the tasks.
  /// </summary>
  private static CommonType GetCommonType(int bytesPerPixel)
  {
    return bytesPerPixel switch
    {
      2 => CommonType.UInt16,
      _ => throw new ArgumentException("Unsupported bytes per pixel.", nameof(bytesPerPixel)),
    };
  }

  /// <summary>
  /// Takes the chunk from Constraints.FindChunk, uses the larger of X and Y for a square footprint,
  /// and rounds both edges up to even, e.g. a chunk of 255x200x31 becomes 256x256x32.
  /// </summary>
  private static Vector3I GetBlockSize(Vector3I imageSize, int bytesPerPixel)
  {
    var maxBlockSizeXyz = new Xyz(imageSize.X, imageSize.Y, imageSize.Z);

    var chunk = Constraints.FindChunk(maxBlockSizeXyz, bytesPerPixel, true);
    var XY = (int)Math.Max(chunk.X, chunk.Y);
    var Z = (int)chunk.Z;

    if (XY % 2 != 0)
    {
      XY++;
    }
    if (Z % 2 != 0)
    {
      Z++;
    }

    return new Vector3I(XY, XY, Z);
  }

  private static Vector3I ToVector3I(Xyz xyz)
    => new((int)xyz.X, (int)xyz.Y, (int)xyz.Z);

  private static Xyz ToXyz(Vector3I v)
    => new(v.X, v.Y, v.Z);

  /// <summary>
  /// Level 0 is the full volume; each next level halves every axis, with a minimum of 1, and is
  /// kept only if it passes Constraints.IsVolumeValid and its largest face reaches PyramidMinFace.
  /// For example 2048x2048x128 yields 2048, 1024, 512 and 256 in XY, and stops at 128x128, whose
  /// face is 16384.
  /// </summary>
  private static IImmutableList<Vector3I> GetLevels(Vector3I imageVolume)
  {
    var resolutions = ImmutableArray.CreateBuilder<Vector3I>();
    long largestFaceSize;
    var volume = ToXyz(imageVolume);
    do
    {
      resolutions.Add(ToVector3I(volume));
      volume = Xyz.Unit.GetMax(volume / 2);
      largestFaceSize = Math.Max(volume.XY, Math.Max(volume.X * volume.Z, volume.Y * volume.Z));
    } while (Constraints.IsVolumeValid(volume) && largestFaceSize >= PyramidMinFace);

    return resolutions.ToImmutable();
  }

  /// <summary>
  /// Recursively unwraps tasks.
  /// </summary>
  private static void UnwrapPrerequisites(WriteBralelorTiffBlockTask task, List<ITask> list, Dictionary<int, HashSet<Vector3I>> blockAddedInLevels)
  {
    // Level-0 prerequisites are image reads, not block tasks, so recursion stops there.
    if (!task.IsFullResolution)
    {
      foreach (var dependency in task.Prerequisites)
      {
        UnwrapPrerequisites((WriteBralelorTiffBlockTask)dependency, list, blockAddedInLevels);
      }
    }
    // Every block, including level-0 blocks, is recorded so InitTasks skips it when it reaches
    // that level.
    blockAddedInLevels[task.Level].Add(task.BlockId);

    list.Add(task);
  }
}
