/*
 * Builds and writes one pyramid block of one channel. A level-0 task depends on the plane reads
 * for its tile and z range. A higher task depends on the blocks of the level below that it covers,
 * up to the level factor per axis, and records where each one lands. Execute assembles the block,
 * computes or merges its statistics, compresses both when the writer's strategy is not 0, and
 * hands them to the writer. It returns the raw block and stats as the result the next level's task
 * consumes.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using PelneNex;
using PelneNex.Common;
using ImageIO.Models;
using ImageIO.Utilities;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.MemoryManager;

namespace ImageIO.Services.ImageWriters.BralelorTiffWriter;

internal class WriteBralelorTiffBlockTask : ITask
{
    private readonly BralelorTiffWriter _writer;
    private readonly Vector3I _blockSize;
    private readonly int _channel;
    private readonly int _bytesPerPixel;
    /// <summary>
    /// Per-axis ratio of the previous level's size to this one, e.g. 1024x1024x64 over 512x512x32
    /// gives 2,2,2; left at zero for level 0.
    /// </summary>
    private readonly Vector3I _levelFactor;
    /// <summary>
    /// Extent one lower block takes after downsampling, e.g. 256-voxel blocks with factor 2 give
    /// 128.
    /// </summary>
    private readonly Vector3I _prereqBlockSize;
    /// <summary>
    /// Runs in the same order as Prerequisites; Execute pairs them by index.
    /// </summary>
    private readonly IImmutableList<Vector3I> _prereqOffsets;

    private bool _hasExecuted;
    private readonly object _objectLock = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="WriteBralelorTiffBlockTask"/> class.
    /// </summary>
    public WriteBralelorTiffBlockTask(BralelorTiffWriter writer, IImmutableList<Vector3I> levelSizes, int level, Vector3I blockSize, Vector3I blockId, int timePoint, string? settingsProfile, string position, int channel, int bytesPerPixel)
    {
        _writer = writer;
        Level = level;
        _blockSize = blockSize;
        BlockId = blockId;
        _channel = channel;
        _bytesPerPixel = bytesPerPixel;

        // Initialize prerequisites
        var prereqs = ImmutableArray.CreateBuilder<ITask>();
        if (IsFullResolution)
        {
          // Load all z-planes in block
          var maxPlanes = _writer.Source.DatasetSize.GetPlaneCount(position, settingsProfile);
          // Planes are 1-based, e.g. Z block size 32 and block Z id 2 give planes 33..64, cut to
          // 33..50 if the dataset has 50 planes.
          var from = (blockId.Z - 1) * blockSize.Z + 1;
          var to = Math.Min(from + blockSize.Z - 1, maxPlanes);

          // The block's X and Y ids become the tile id, so a level-0 block is fed from exactly one
          // tile.
          Vector2I tile = (blockId.X, blockId.Y); // bralelor uses 1-based indexing for tiles
          DatasetPosition datasetPosition = new(timePoint, settingsProfile, position, tile, from, 1, channel);

          for (var i = from; i <= to; i++)
          {
            var prereq = writer.Source.GetImage(datasetPosition with { Plane = i });
            prereqs.Add(prereq);
          }

          // metadata of last plane is more up-to-date
          LastPlanePosition = datasetPosition with { Plane = to };
        }
        else
        {
          // Create prerequisites from lower level blocks
          var levelSize = levelSizes[level];
          var prevLevelSize = levelSizes[level - 1];

          _levelFactor = prevLevelSize / levelSize;
          _prereqBlockSize = blockSize / _levelFactor;

          // Load blocks in previous level
          var prevLevelBlockCount = new Vector3I(
            (int)Math.Ceiling((double)prevLevelSize.X / blockSize.X),
            (int)Math.Ceiling((double)prevLevelSize.Y / blockSize.Y),
            (int)Math.Ceiling((double)prevLevelSize.Z / blockSize.Z));

          // Upper left corner of blocks to be computed by the prereqs
          var from = (blockId - 1) * _levelFactor + 1;

          // Lower right corner of blocks to be computed by prereqs 
          var to = from + _levelFactor - 1;
          to = new Vector3I(Math.Min(to.X, prevLevelBlockCount.X), Math.Min(to.Y, prevLevelBlockCount.Y), Math.Min(to.Z, prevLevelBlockCount.Z));

          var prereqOffsets = ImmutableArray.CreateBuilder<Vector3I>();
          for (var z = from.Z; z <= to.Z; z++)
          {
            for (var y = from.Y; y <= to.Y; y++)
            {
              for (var x = from.X; x <= to.X; x++)
              {
                Vector3I prereqBlockId = new(x, y, z);
                var prereq = new WriteBralelorTiffBlockTask(writer, levelSizes, level - 1, blockSize, prereqBlockId, timePoint, settingsProfile, position, channel, bytesPerPixel);
                prereqs.Add(prereq);

                // Compute where the prereq block goes in the current block
                var prereqOffset = (prereqBlockId - from) * _prereqBlockSize;
                prereqOffsets.Add(prereqOffset);
              }
            }
          }
          _prereqOffsets = prereqOffsets.ToImmutable();
        }

        Prerequisites = prereqs.ToImmutable();
        // The id is built from the first prerequisite's id, which exists because every range above
        // has at least one element.
        Id = new WriteBralelorTiffBlockTaskId(prereqs[0].Id, level, blockId, writer.ExperimentDirectory);
    }

    /// <inheritdoc />
    public BaseUniqueId Id { get; }

    /// <inheritdoc />
    public IImmutableList<ITask> Prerequisites { get; }

    /// <inheritdoc />
    public double PrerequisitesProgressRatio => 0.9;

    public Vector3I BlockId { get; }
    public int Level { get; }
    public bool IsFullResolution => Level == 0;

    /// <summary>
    /// Left at its default for higher levels, which never read it.
    /// </summary>
    public DatasetPosition LastPlanePosition { get; }

    public bool HasExecuted
    {
      get
      {
          lock (_objectLock)
          {
              return _hasExecuted;
          }
      }
      private set
      {
          lock (_objectLock)
          {
              _hasExecuted = value;
          }
      }
    }

    /// <summary>
    /// Builds the block and its stats, writes them through the writer and passes both on to the
    /// block of the next level. Level 0 stacks the block's planes of its tile; higher levels
    /// average each block below over the level factor and merge their stats. Blocks are
    /// zero-padded at the volume edges.
    /// </summary>
    public TaskResult Execute(IImmutableList<DetailedTaskResult> prerequisitesResults, int threadCount,
        MemoryManager memoryManager, CancellationToken cancellationToken)
    {
        var blockLength = _blockSize.X * _blockSize.Y * _blockSize.Z * _bytesPerPixel;
        // The block's size is registered with the memory manager before the array is allocated.
        memoryManager.AllocateData(Id, blockLength);
        var block = new byte[blockLength];
        var planeLength = _blockSize.X * _blockSize.Y * _bytesPerPixel;
        ImageMetadata? metadata = null;
        BralelorBlockStats stats;
        if (IsFullResolution)
        {
            // Only level 0 fetches metadata; higher levels pass null and rely on the writer
            // already existing.
            metadata = _writer.Source.GetImageMetadata(LastPlanePosition)!;
            var (width, height) = (metadata.ImageSize.Width, metadata.ImageSize.Height);
            for (var z = 0; z < prerequisitesResults.Count; z++)
            {
                // Each plane is copied into slice z row by row: the source stride is the tile
                // width and the destination stride is the block width. Rows and planes not covered
                // stay zero.
                ImageUtils.CopyRegion((byte[])prerequisitesResults[z].Data!, block.AsSpan(z * planeLength), 0, 0, 0, 0,
                    width, height, width * _bytesPerPixel, _blockSize.X * _bytesPerPixel, _bytesPerPixel);
            }

            stats = GetStats(block, _bytesPerPixel);
        }
        else
        {
            // Starts with count 0, so the first CombineStats call simply returns the first
            // prerequisite's stats.
            stats = new BralelorBlockStats(0, double.MaxValue, double.MinValue, 0, 0, 0, 1, new long[65536]);
            for (var i = 0; i < prerequisitesResults.Count; i++)
            {
                // A lower task's result data is the (block, stats) tuple it returns on success.
                var (prereqBlock, prereqStats) = ((byte[], BralelorBlockStats))prerequisitesResults[i].Data!;
                Downsample(prereqBlock, block, _prereqOffsets[i]);
                stats = CombineStats(stats, prereqStats);
            }
        }

        ReadOnlySpan<byte> voxels = block;
        var serializedStats = SerializeStats(stats);
        // The writer stores blocks and stats Zstd-compressed whenever its strategy is not 0.
        if (_writer.CompressionStrategy != 0)
        {
            // Buffers are sized to Zstd's compress bound so compression cannot run out of room.
            var compressedVoxels = new byte[Zstd.GetCompressBound(block.Length)];
            var voxelsLength = Zstd.Compress(block, compressedVoxels, _writer.CompressionStrategy);
            var compressedStats = new byte[Zstd.GetCompressBound(serializedStats.Length)];
            var statsLength = Zstd.Compress(serializedStats, compressedStats, _writer.CompressionStrategy);
            if (Zstd.IsError(voxelsLength) || Zstd.IsError(statsLength))
                return TaskResult.Failure($"Error during compression to Zstandard, error code: {voxelsLength}, {statsLength}");
            voxels = compressedVoxels.AsSpan(0, voxelsLength);
            serializedStats = compressedStats.AsSpan(0, statsLength);
        }

        var error = _writer.WriteBlock(voxels, serializedStats, Level, BlockId, metadata, _channel);
        if (error != null)
            return TaskResult.Failure(error);

        HasExecuted = true;
        // The uncompressed block is returned because the next level's Downsample reads raw voxels.
        return TaskResult.Success((block, stats));
    }

    /// <summary>
    /// Averages a block of the level below over the level factor into its part of this block.
    /// </summary>
    private void Downsample(byte[] source, byte[] destination, Vector3I offset)
    {
        // Each destination voxel is the rounded mean of fx·fy·fz source voxels, e.g. a 2x2x2 sum
        // of 1003 gives (1003+4)/8 = 125.
        var (fx, fy, fz) = (_levelFactor.X, _levelFactor.Y, _levelFactor.Z);
        var destinationVoxels = MemoryMarshal.Cast<byte, ushort>(destination.AsSpan());
        var sourceVoxels = MemoryMarshal.Cast<byte, ushort>(source);
        for (var z = 0; z < _prereqBlockSize.Z; z++)
        for (var y = 0; y < _prereqBlockSize.Y; y++)
        for (var x = 0; x < _prereqBlockSize.X; x++)
        {
            long sum = 0;
            for (var k = 0; k < fz; k++)
            for (var j = 0; j < fy; j++)
            for (var i = 0; i < fx; i++)
                sum += sourceVoxels[((z * fz + k) * _blockSize.Y + y * fy + j) * _blockSize.X + x * fx + i];
            // The offset shifts the averaged sub-block into its place within the full block
            // layout.
            destinationVoxels[((offset.Z + z) * _blockSize.Y + offset.Y + y) * _blockSize.X + offset.X + x] =
                (ushort)((sum + fx * fy * fz / 2) / (fx * fy * fz));
        }
    }

    /// <summary>
    /// Computes image statistics for the block.
    /// </summary>
    private static unsafe BralelorBlockStats GetStats(byte[] block, int bytesPerPixel)
    {
      // Uses Welford's running mean and variance over non-zero voxels only, so zero padding leaves
      // mean, min and max unchanged and appears only in histogram bin 0.
      double m2 = 0;
      double min = double.MaxValue;
      double max = double.MinValue;
      double mean = 0;
      long n = 0;
      long[] histogram = new long[65536];

      var count = block.Length / bytesPerPixel;

      fixed (byte* ptr = block)
      {
        for (int i = 0; i < count; i++)
        {
          var value = bytesPerPixel switch
          {
            2 => *((ushort*)ptr + i),
            _ => throw new ArgumentException($"Unsupported bytes per pixel: {bytesPerPixel}")
          };

          if (value != 0)
          {
            n++;

            double delta = value - mean;
            mean += delta / n;
            m2 += delta * (value - mean);
            min = Math.Min(min, value);
            max = Math.Max(max, value);
          }

          histogram[value]++;
        }
      }

      // Population variance; an all-zero block has n of 0 and gets NaN, which CombineStats never
      // reads because it skips stats with count 0.
      var variance = m2 / n;

      var (binStart, binStep) = bytesPerPixel switch
      {
        2 => (0d, 1d),
        _ => throw new ArgumentException($"Unsupported bytes per pixel: {bytesPerPixel}")
      };
      return new BralelorBlockStats(n, min, max, mean, variance, binStart, binStep, histogram);
    }

    /// <summary>
    /// Merges population stats with the pairwise formula, e.g. n=2, mean 1, variance 0 and n=2,
    /// mean 3, variance 0 give mean 2 and variance (0+0+4·2·2/4)/4 = 1. Histograms are added bin by
    /// bin.
    /// </summary>
    private static BralelorBlockStats CombineStats(BralelorBlockStats stats1, BralelorBlockStats stats2)
    {
      // Handle empty Stats
      if (stats1.Count == 0)
      {
        return stats2;
      }
      if (stats2.Count == 0)
      {
        return stats1;
      }

      var t0 = stats1.Mean * stats1.Count;
      var t1 = stats2.Mean * stats2.Count;
      var r0 = stats1.Variance * stats1.Count;
      var r1 = stats2.Variance * stats2.Count;
      var n = stats1.Count + stats2.Count;
      var mean = (t0 + t1) / n;
      var delta = stats2.Mean - stats1.Mean;
      var variance = (r0 + r1 + delta * delta * stats1.Count * stats2.Count / n) / n;
      var min = Math.Min(stats1.Min, stats2.Min);
      var max = Math.Max(stats1.Max, stats2.Max);

      var histogram = new long[65536];
      unsafe
      {
        fixed (long* hist1 = stats1.Histogram)
        fixed (long* hist2 = stats2.Histogram)
        fixed (long* histPtr = histogram)
          for (var i = 0; i < 65536; i++)
          {
            histPtr[i] = hist1[i] + hist2[i];
          }
      }

      // Bin start and step come from the first input; both sides use 0 and 1 for 16-bit data.
      return new BralelorBlockStats(n, min, max, mean, variance, stats1.BinStart, stats1.BinStep, histogram);
    }

    /// <summary>
    /// Copies the stats into the archive's BlockStats form and returns its serialized bytes, which
    /// Execute may compress before writing.
    /// </summary>
    private static ReadOnlySpan<byte> SerializeStats(BralelorBlockStats stats)
    {
      BlockStats blockStats = new()
      {
          Count = stats.Count,
          Min = stats.Min,
          Max = stats.Max,
          Mean = stats.Mean,
          Variance = stats.Variance,
          BinStart = stats.BinStart,
          BinStep = stats.BinStep,
          Histogram = stats.Histogram
      };
      return blockStats.Serialize();
    }
}
