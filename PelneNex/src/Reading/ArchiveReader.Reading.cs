/*
 * Turns the archive index into a package tree and reads node JSON, viewers, series and block data
 * from BaseStream. GetPackages loads the active index records on first use and caches them in
 * Packages, and every package read looks its record up there. GetRoot rebuilds parent–child links
 * from each record's Link. ReadViewer resolves each channel's level list through ReadSeries, which
 * copies the store map columns. ReadBlock and ReadStats locate bytes with FindBlock and decompress
 * them when the series codec is Zstandard.
 */
using System.Text;
using PelneNex.Common;

namespace PelneNex.Reading
{
    /// <summary>
    /// Reads what <see cref="Writing.IncrementalArchiveWriter"/> and <see cref="Writing.FixedSizeArchiveWriter"/> write:
    /// the package tree from the archive index, node JSON, viewers with their series, and blocks through the store map tables.
    /// </summary>
    public partial class ArchiveReader
    {
        /// <summary>
        /// Active packages of the archive index by identifier, read on first use.
        /// </summary>
        private Dictionary<long, (long position, Record record)>? Packages;

        /// <summary>
        /// Reads the archive record from the stream on every call; nothing is cached.
        /// </summary>
        public int GetVersion() => ReaderTools.FindArchiveRecord(BaseStream).record.Version.Type;

        public ReaderPackage GetRoot()
        {
            // Index-type records are left out of the tree.
            var packages = GetPackages().Values.Where(i => !i.record.IsIndexType).ToList();
            // Groups packages by parent identifier; a package with no children gets an empty
            // group.
            var children = packages.ToLookup(i => i.record.Link);
            // The root group is written first and is the only group without a parent.
            var root = packages.FirstOrDefault(i => i.record.Type == PackageType.Group && i.record.Link == 0);
            if (!root.record.IsActive)
                throw new InvalidDataException("Bralelor archive root not found.");
            return Build(root, null);

            // Links point from each package to its parent, so the tree is built from the root down.
            ReaderPackage Build((long position, Record record) item, ReaderPackage? parent)
            {
                // Children keep the order in which they appear in the index.
                var list = children[item.record.Identifier].ToArray();
                // The Children array is sized here and filled by the recursive calls below.
                var package = new ReaderPackage(item.record.Identifier, item.position, item.record.ContentBytes, item.record.Content.Type, parent, list.Length);
                for (int i = 0; i < list.Length; i++)
                    package.Children[i] = Build(list[i], package);
                return package;
            }
        }

        public IReaderJsonObject ReadJson(ReaderPackage package) => ReadJson(package.Identifier);

        public ReaderViewer ReadViewer(ReaderPackage package)
        {
            // The JSON is disposed when this method returns, so every series is read before that.
            using var json = ReadJson(package);
            // A missing channel array gives a viewer with no channels.
            var channels = json.GetObjectArray(Keys.Channels) ?? [];
            return new ReaderViewer
            {
                Name = json.GetString(Keys.Name),
                VolumeBounds = ToXyz(json.GetIntegerArray(Keys.VolumeBounds, [0, 0, 0])),
                ChannelNames = channels.Select(i => i.GetString(Keys.Name)).ToArray(),
                // Level 0 marks a level without a series.
                Channels = channels.Select(i => (i.GetIntegerArray(Keys.LevelList) ?? []).Select(id => id == 0 ? null : ReadSeries(id)).ToArray()).ToArray(),
            };
        }

        public void ReadBlock(ReaderSeries series, long blockIndex, Span<byte> buffer)
        {
            // Block data lookup, as opposed to stats.
            var (address, bytes) = FindBlock(series, blockIndex, false);
            // A block that was never written reads as zeros.
            if (bytes == 0)
            {
                buffer.Clear();
                return;
            }
            var data = ReadBytes(address, bytes);
            // FourCCs are compared as their 32-bit values.
            if ((uint)series.Codec == (uint)Constants.ZSTD)
                Zstd.ThrowIfError(Zstd.Decompress(data, buffer), series.BlockBytes);
            else
                data.CopyTo(buffer);
        }

        public BlockStats ReadStats(ReaderSeries series, long blockIndex)
        {
            // Same search as ReadBlock, but in the stats tables.
            var (address, bytes) = FindBlock(series, blockIndex, true);
            var stats = new BlockStats();
            if (bytes == 0)
                return stats;
            var data = ReadBytes(address, bytes);
            // The stats do not store their sample count, which is the block's.
            stats.Deserialize((uint)series.StatsCodec == (uint)Constants.ZSTD ? Zstd.Decompress(data) : data, series.Block.XYZ);
            return stats;
        }

        private Dictionary<long, (long position, Record record)> GetPackages()
        {
            if (Packages == null)
            {
                // The third element of the result is not used here.
                var (index, error, _) = ReaderTools.GetArchiveIndex(BaseStream);
                if (error != null)
                    throw new InvalidDataException(error);
                // ToDictionary throws if two active records share an identifier.
                Packages = index.Where(i => i.record.IsActive).ToDictionary(i => i.record.Identifier);
            }
            return Packages;
        }

        private byte[] ReadPackage(long id) => GetPackages().TryGetValue(id, out var package)
            ? package.record.ReadContent(BaseStream, package.position)
            : throw new InvalidDataException($"Bralelor archive package #{id} not found.");

        /// <summary>
        /// ReadPackage is handed to the JSON object along with the decoded UTF-8 text.
        /// </summary>
        private ReaderJsonObject ReadJson(long id) => new(Encoding.UTF8.GetString(ReadPackage(id)), ReadPackage);

        private ReaderSeries ReadSeries(long id)
        {
            using var json = ReadJson(id);
            // Parses the sample type name into the type and its byte width.
            if (!CommonTypeTools.TryParseSampleType(json.GetString(Keys.SampleType), out var sampleType, out var sampleBytes))
                throw new InvalidDataException($"Series #{id} has an invalid sample type.");
            using var map = json.GetObject(Keys.StoreMap);
            var count = map.GetInteger(Keys.Count);
            // Each column has count entries, or is empty when the key is missing.
            long[] Column(string key) => map.GetIntegerArray(key, [], count);
            var series = new ReaderSeries
            {
                Id = id,
                SampleType = sampleType,
                SampleBytes = sampleBytes,
                Length = json.GetInteger(Keys.SeriesLength, 1),
                VolumeBounds = ToXyz(json.GetIntegerArray(Keys.VolumeBounds, [0, 0, 0])),
                Block = new(Column(Keys.BlockSizeX)[0], Column(Keys.BlockSizeY)[0], Column(Keys.BlockSizeZ)[0]),
                OffsetsTable = Column(Keys.OffsetsTable),
                ByteCountsTable = Column(Keys.ByteCountsTable),
                StatsOffsetsTable = Column(Keys.StatsOffsetsTable),
                StatsByteCountsTable = Column(Keys.StatsByteCountsTable),
                OffsetOrigin = Column(Keys.OffsetOrigin),
                Codec = new FourCC(map.GetIntegerArray(Keys.Codec, [0])[0]),
                StatsCodec = new FourCC(map.GetIntegerArray(Keys.StatsCodec, [0])[0]),
            };
            // Index holds the first store map row of each volume; without it each volume gets one
            // row, 0..Length-1.
            series.Index = map.GetIntegerArray(Keys.Index) ?? Enumerable.Range(0, (int)series.Length).Select(i => (long)i).ToArray();
            return series;
        }

        /// <summary>
        /// Finds the address and byte count of a block's voxels or stats. The rows of the block's volume are searched
        /// newest first, and a zero byte count means the block is not in that row's store.
        /// </summary>
        private (long address, long bytes) FindBlock(ReaderSeries series, long blockIndex, bool isStats)
        {
            // With Length 3 and BlockCount 4, indices 0..11 are valid; index 9 gives volume 2,
            // block 1 below.
            if (blockIndex < 0 || blockIndex >= series.Length * series.BlockCount)
                throw new ArgumentOutOfRangeException(nameof(blockIndex), $"Index {blockIndex} is not within the series total count of {series.Length * series.BlockCount}.");
            var (volume, block) = Math.DivRem(blockIndex, series.BlockCount);
            var (addresses, sizes) = isStats ? (series.StatsOffsetsTable, series.StatsByteCountsTable) : (series.OffsetsTable, series.ByteCountsTable);
            var first = series.Index[volume];
            // The rows of a volume run up to one before the next volume's first row, and the last
            // volume runs to the final row; with Index [0, 2, 5] and 7 rows, volume 1 covers rows
            // 2–4 and volume 2 covers rows 5–6.
            var last = volume + 1 < series.Index.Length ? series.Index[volume + 1] - 1 : addresses.Length - 1;
            for (var row = last; row >= first; --row)
            {
                // A row with a negative address is skipped.
                if (addresses[row] < 0)
                    continue;
                // OffsetOrigin stores the content start negated. The row's address and size tables
                // sit at their own offsets from that start and hold one 64-bit entry per block.
                var contentStart = -series.OffsetOrigin[row];
                var bytes = BaseStream.Read64From(contentStart + sizes[row] + block * sizeof(long));
                if (bytes != 0)
                    return (BaseStream.Read64From(contentStart + addresses[row] + block * sizeof(long)), bytes);
            }
            // (0, 0) tells callers the block was never written.
            return default;
        }

        private byte[] ReadBytes(long address, long count)
        {
            // Seeks to the absolute address before reading.
            BaseStream.Position = address;
            return BaseStream.ReadArray(new byte[count]);
        }

        /// <summary>
        /// Only the first three values are used.
        /// </summary>
        private static Xyz ToXyz(long[] values) => new(values[0], values[1], values[2]);
    }
}
