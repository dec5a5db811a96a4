/*
 * Writes a single-pass archive into a stream: a TIFF file start and archive start, then a sequence
 * of packages whose start positions and records are kept in RecordIndex. AddViewer reserves ids
 * and writes a store binary package whose data area is pre-sized and zero-filled, so WriteBlock
 * can later write voxel and stats blocks at fixed positions computed by GetAddressOfBlock.
 * TryFlush appends viewer and series metadata, an optional TIFF rewrite and the archive finish,
 * truncates the stream, then rewinds to where that metadata began so the next package overwrites
 * it and the next flush writes it again. NextStart also carries state: -1 before StartArchive, the
 * next package position between packages, and the negated content start while a PackageScope is
 * open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PelneNex.Common;

namespace PelneNex.Writing
{
    public sealed class FixedSizeArchiveWriter : IArchiveWriter, IDisposable, IWriterToolsCallbacks
    {
        private Stream BaseStream;
        private bool IsBaseStreamOwner;
        /// <summary>
        /// Next identifier to hand out; it starts at 1 so that zero can mean "no id", as in
        /// reservedIdOrZero and unassigned SeriesIds entries.
        /// </summary>
        private long NextId;
        private long NextStart;
        /// <summary>
        /// Stream position where the TIFF file start was written; it stays -1 until StartArchive,
        /// and TryFlush writes TIFF structures only once it is set.
        /// </summary>
        private long StartOfTiff;
        /// <summary>
        /// Position right after the archive start header; -1 here also means StartArchive has not
        /// been called yet.
        /// </summary>
        private long FirstStart;
        /// <summary>
        /// Position where the most recent flush began writing its trailing metadata; each flush
        /// rewinds NextStart back to it.
        /// </summary>
        private long LastFlush;
        private List<Context> Viewers;
        /// <summary>
        /// Per series id: absolute stream positions of its first voxel block and first stats block,
        /// the size of one voxel block, the block count across all volumes, and the histogram bin
        /// count that fixes the stats block size.
        /// </summary>
        private Dictionary<long, (long BlockOffset, long StatsOffset, long BlockBytes, long BlockCount, int BinCount)> Series;
        /// <summary>
        /// Start position and record of each package written so far, in stream order; Trim drops
        /// entries at or past NextStart once that region is about to be rewritten.
        /// </summary>
        private List<(long Start, Record Record)> RecordIndex;
        /// <summary>
        /// Viewer whose data is exported as TIFF; a default Context is invalid, so the first viewer
        /// added takes its place.
        /// </summary>
        private Context ViewerForTiff;

        /// <summary>
        /// StartArchive takes the stream's current position as the TIFF start; isOwner decides
        /// whether Dispose also disposes the stream.
        /// </summary>
        public FixedSizeArchiveWriter(Stream stream, bool isOwner)
        {
            this.BaseStream = stream;
            this.IsBaseStreamOwner = isOwner;
            this.NextId = 1;
            this.NextStart = -1;
            this.StartOfTiff = -1;
            this.FirstStart = -1;
            this.LastFlush = -1;
            this.Viewers = new List<Context>();
            this.Series = new Dictionary<long, (long BlockOffset, long StatsOffset, long BlockBytes, long BlockCount, int BinCount)>();
            this.RecordIndex = new List<(long Start, Record Record)>();
            this.ViewerForTiff = new Context();
        }

        /// <summary>
        /// TIFF output is written during a flush only when this is non-empty.
        /// </summary>
        public string? TiffSoftwareAscii { get; set; }

        public string? TiffDescriptionOverride { get; set; }

        /// <summary>
        /// Identifier assigned to package record for archived node.
        /// </summary>
        public long RootId { get; private set; }

        /// <summary>
        /// Stream position where the content of the current package starts, after any package header record.
        /// </summary>
        private long ContentStart => checked(0 - NextStart);

        /// <summary>
        /// Removes index entries whose start is at or beyond NextStart, because the stream from
        /// that point is about to be rewritten, and returns the index so the caller can append to
        /// it. An empty index yields a default entry with Start zero, which ends the loop while
        /// NextStart is positive.
        /// </summary>
        private List<(long Start, Record Record)> Trim()
        {
            // A negative NextStart means a package is still open or the archive was never started.
            if (this.NextStart < 0)
            {
                throw new InvalidOperationException("Out of order write detected.");
            }
            while (this.RecordIndex.LastOrDefault().Start >= this.NextStart)
            {
                this.RecordIndex.RemoveAt(this.RecordIndex.Count - 1);
            }
            return this.RecordIndex;
        }

        /// <summary>
        /// Flushing here writes the trailing metadata and archive finish, so a started archive
        /// disposed without an explicit TryFlush still ends with them.
        /// </summary>
        public void Dispose()
        {
            this.TryFlush();

            if (this.IsBaseStreamOwner)
            {
                this.BaseStream?.Dispose();
            }
        }

        /// <summary>
        /// Gets a reserved identifier for use in this archive.
        /// </summary>
        public long GetNextId()
        {
            // Post-increment: the first call returns 1, the next 2, and so on; ids are not reused,
            // and each TryFlush also consumes one.
            return NextId++;
        }

        /// <summary>
        /// Initializes a new archive, clearing any existing content and starting the root node entry.
        /// </summary>
        public IArchiveWriter StartArchive(string name, string[] extras)
        {
            // FirstStart is assigned below, so a second call fails here.
            if (FirstStart != -1)
            {
                throw new InvalidOperationException("StartArchive must be called once.");
            }
            this.StartOfTiff = this.BaseStream.Position;
            Tiff.StartFile(BaseStream);
            WriterTools.WriteArchiveStart(BaseStream);
            // NextStart and FirstStart both point past the headers, so the root group becomes the
            // first package.
            this.NextStart = this.FirstStart = BaseStream.Position;
            // Parent 0 marks the root; AddViewer raises any smaller parent, including 0, to
            // RootId.
            RootId = this.WriteGroup(name, 0, extras);
            return this;
        }

        /// <summary>
        /// Writes a group node and returns the new child identifier.
        /// </summary>
        public long WriteGroup(string name, long parent, string[]? extras)
        {
            return WriterTools.WriteGroupNode(this, name, parent, extras);
        }

        /// <summary>
        /// Writes attached buffers and returns the new child identifier.
        /// </summary>
        public long WriteAttached(IEnumerable<WriterAttachedItem> items, long reservedIdOrZero, long parent)
        {
            return WriterTools.WriteAttachedNode(this, items, reservedIdOrZero, parent);
        }

        /// <summary>
        /// Create a context for adding and updating series data.
        /// </summary>
        public IWriterViewerContext AddViewer(WriterViewer viewer, long reservedIdOrZero, long parent)
        {
            // Level 0 of each channel is the full-resolution series and must exist with a valid
            // format; WriteViewerMetadata uses its series id without checking it.
            var noFullFormatIndex = Array.FindIndex(viewer.Channels, i => i.Levels.Length == 0 || i.Levels[0].IsFormatValid == false);
            if (noFullFormatIndex != -1)
            {
                throw new ArgumentException($"Channel {noFullFormatIndex} does not have a valid full resolution series.");
            }
            // A positive reserved id is used as is; otherwise a fresh one is drawn before the two
            // store ids.
            long id = reservedIdOrZero > 0 ? reservedIdOrZero : this.GetNextId();
            // Copying decouples the stored viewer from later changes the caller makes to its own
            // object; the Order assignments below go to the copy.
            viewer = viewer.DeepCopy();
            var cx = new Context(viewer, id, Math.Max(parent, RootId))
            {
                StoreJsonId = this.GetNextId(),
                StoreBinaryId = this.GetNextId(),
            };
            for (var ic = 0; ic < viewer.Channels.Length; ic++)
            {
                viewer.Channels[ic].Order = ic;
                cx.SeriesIds[ic] = new long[viewer.Channels[ic].Levels.Length];
                for (var il = 0; il < cx.SeriesIds[ic].Length; il++)
                {
                    // Levels with an invalid format get no series id and keep 0, which later loops
                    // use to skip them and which leaves their TableOffsets at -1.
                    if (viewer.Channels[ic].Levels[il].IsFormatValid)
                    {
                        cx.SeriesIds[ic][il] = this.GetNextId();
                    }
                }
            }
            // The binary store is written first, as a child of the JSON store that follows;
            // OffsetOrigin records the negated start of its content, which is also where the data
            // area begins.
            using (var _ = this.Package(PackageType.StoreBinary, cx.StoreBinaryId, cx.StoreJsonId))
            {
                cx.OffsetOrigin = 0 - this.BaseStream.Position;
                this.WriteStoreBinary(cx, zeroedData: true);
            }
            // The JSON store is parented to the viewer, whose own package is written only by
            // TryFlush.
            using (var _ = this.Package(PackageType.Store, cx.StoreJsonId, cx.ViewerId))
            {
                WriterTools.WriteStoreJson(this.BaseStream, cx, cx.StoreJsonId, cx.StoreBinaryId, cx.OffsetOrigin);
            }
            if (!ViewerForTiff.IsValid)
            {
                ViewerForTiff = cx;
            }
            this.Viewers.Add(cx);
            return cx;
        }

        /// <summary>
        /// Write a single store binary package, and save metadata in the Series set.
        /// </summary>
        private void WriteStoreBinary(Context cx, bool zeroedData)
        {
            // Writes five regions in order: the data area holding each series' voxel blocks then
            // stats blocks, per-volume block tables, volume records, series records, and a fixed
            // section plus an index of region offsets measured from the data start.
            var channels = cx.Viewer.Channels;
            var seriesCount = 0L;
            var remainingDataNeeded = 0L;
            for (var c = 0; c < channels.Length; c++)
            {
                for (var l = 0; l < channels[c].Levels.Length; l++)
                {
                    if (cx.SeriesIds[c][l] > 0)
                    {
                        seriesCount++;
                        var s = channels[c].Levels[l];
                        // totalBlocks is the count of blocks across all volumes.
                        // For example, Length 3 with BlockCount 4 gives 12 blocks.
                        var totalBlocks = checked(s.Length * s.BlockCount);
                        // Example: starting at position 1000 with nothing reserved yet, a series
                        // with 6 total blocks of 100 bytes gets BlockOffset 1000 and StatsOffset
                        // 1600; its six stats blocks follow, and the next series starts after
                        // both.
                        this.Series[cx.SeriesIds[c][l]] = (
                            checked(this.BaseStream.Position + remainingDataNeeded),
                            checked(this.BaseStream.Position + remainingDataNeeded + checked(totalBlocks * s.BlockBytes)),
                            s.BlockBytes,
                            totalBlocks,
                            s.BinCount);
                        remainingDataNeeded = checked(remainingDataNeeded + (totalBlocks * s.BlockBytes));
                        remainingDataNeeded = checked(remainingDataNeeded + (totalBlocks * BlockStats.GetSerializedSize(s.BinCount)));
                    }
                }
            }
            var offsets = new long[Constants.StoreSectionCount];
            offsets[Constants.StoreSection_Data] = this.BaseStream.Position;
            // Zeroes go out in 8192-byte chunks with a shorter final one; remainingZeroes turns
            // negative after the last chunk, which ends the loop.
            if (zeroedData)
            {
                var buffer = new byte[8192];
                var remainingZeroes = remainingDataNeeded;
                while (remainingZeroes > 0)
                {
                    BaseStream.Write(buffer, 0, (int)Math.Min(buffer.Length, remainingZeroes));
                    remainingZeroes = checked(remainingZeroes - buffer.Length);
                }
            }
            // Seeking to the end of the data area puts the tables right after it whether or not
            // zeroes were written.
            this.BaseStream.Position = checked(offsets[Constants.StoreSection_Data] + remainingDataNeeded);

            cx.TableOffsets = new long[channels.Length][];
            for (var c = 0; c < channels.Length; c++)
            {
                cx.TableOffsets[c] = new long[channels[c].Levels.Length];
                // -1 marks levels that have no series.
                cx.TableOffsets[c].AsSpan().Fill(-1);
                for (var l = 0; l < channels[c].Levels.Length; l++)
                {
                    if (cx.SeriesIds[c][l] > 0)
                    {
                        // Stored relative to the package content start, which equals the data
                        // start, so GetOrWriteTiffTables can add it back onto -OffsetOrigin.
                        cx.TableOffsets[c][l] = checked(this.BaseStream.Position - this.ContentStart);
                        var s = channels[c].Levels[l];
                        // Four tables of BlockCount values per volume: voxel block positions,
                        // voxel block sizes, stats block positions and stats block sizes; the two
                        // size tables are constant, so they are filled once.
                        var list = new long[][] { new long[s.BlockCount], new long[s.BlockCount], new long[s.BlockCount], new long[s.BlockCount] };
                        list[1].AsSpan().Fill(s.BlockBytes);
                        list[3].AsSpan().Fill(BlockStats.GetSerializedSize(s.BinCount));
                        for (long ix = 0; ix < s.Length; ix++)
                        {
                            // Blocks are numbered across volumes, so volume 2 of a series with
                            // BlockCount 3 covers global blocks 6 to 8.
                            long x = checked(ix * s.BlockCount);
                            for (long bk = 0; bk < s.BlockCount; bk++)
                            {
                                // The positions come from the Series entry set in the first pass
                                // and are absolute stream offsets.
                                list[0][bk] = this.GetAddressOfBlock(cx.SeriesIds[c][l], checked(x + bk), false).BlockOffset;
                                list[2][bk] = this.GetAddressOfBlock(cx.SeriesIds[c][l], checked(x + bk), true).BlockOffset;
                            }
                            this.BaseStream.WriteArray(list[0]);
                            this.BaseStream.WriteArray(list[1]);
                            this.BaseStream.WriteArray(list[2]);
                            this.BaseStream.WriteArray(list[3]);
                        }
                    }
                }
            }
            offsets[Constants.StoreSection_Volumes] = this.BaseStream.Position;
            for (var c = 0; c < channels.Length; c++)
            {
                for (var l = 0; l < channels[c].Levels.Length; l++)
                {
                    if (cx.SeriesIds[c][l] > 0)
                    {
                        var s = channels[c].Levels[l];
                        // Each table holds BlockCount 8-byte values, so one volume's four tables
                        // span four times blockOffsetBytes.
                        var blockOffsetBytes = checked(s.BlockCount * 8);
                        for (long ix = 0; ix < s.Length; ix++)
                        {
                            // Example: BlockCount 3 gives 24-byte tables; volume 1 of a series
                            // whose tables start at T uses T+96, T+120, T+144 and T+168, matching
                            // the write order above.
                            var baseOffset = checked(cx.TableOffsets[c][l] + (ix * blockOffsetBytes * 4));
                            var tableOffsets = (
                                checked(baseOffset),
                                checked(baseOffset + blockOffsetBytes),
                                checked(baseOffset + (2 * blockOffsetBytes)),
                                checked(baseOffset + (3 * blockOffsetBytes)));
                            WriterTools.WriteStoreVolume(BaseStream, ix, tableOffsets, s.BlockCount, 0, 0);
                        }
                    }
                }
            }
            offsets[Constants.StoreSection_Series] = this.BaseStream.Position;
            for (var c = 0; c < channels.Length; c++)
            {
                for (var l = 0; l < channels[c].Levels.Length; l++)
                {
                    if (cx.SeriesIds[c][l] > 0)
                    {
                        var s = channels[c].Levels[l];
                        WriterTools.WriteStoreSeries(BaseStream, s, s.Length, cx.SeriesIds[c][l], 0u, 0u);
                    }
                }
            }
            // The fixed section stores the negated data start and how many series the store holds.
            offsets[Constants.StoreSection_Fixed] = this.BaseStream.Position;
            this.BaseStream.Write64(checked(0 - offsets[Constants.StoreSection_Data]));
            this.BaseStream.Write64(seriesCount);
            offsets[Constants.StoreSection_Index] = this.BaseStream.Position;
            for (var i = 0; i < offsets.Length; i++)
            {
                // Each region offset is written relative to the data start, so the data region's
                // own entry is 0.
                this.BaseStream.Write64(checked(offsets[i] - offsets[Constants.StoreSection_Data]));
            }
        }

        /// <summary>
        /// Updates the metadata for an existing viewer context.
        /// </summary>
        public void UpdateViewer(IWriterViewerContext context, WriterViewer replacement)
        {
            var cx = WriterTools.CheckContext<Context>(context);
            // Only metadata may change: channel and level counts and each level's sample type,
            // length, bounds, block and bin count must match, because they fix the data area and
            // table layout already written.
            if (replacement.Channels.Length != cx.Viewer.Channels.Length)
            {
                throw new ArgumentException("Mismatched channel count.");
            }
            for (var c = 0; c < replacement.Channels.Length; c++)
            {
                // Order is reset to the channel index, as AddViewer does.
                replacement.Channels[c].Order = c;
                if (replacement.Channels[c].Levels.Length != cx.Viewer.Channels[c].Levels.Length)
                {
                    throw new ArgumentException($"Mismatched level count at channel index {c}.");
                }
                for (var l = 0; l < replacement.Channels[c].Levels.Length; l++)
                {
                    var a = replacement.Channels[c].Levels[l];
                    var b = cx.Viewer.Channels[c].Levels[l];
                    if (a.SampleType != b.SampleType || a.Length != b.Length || a.VolumeBounds != b.VolumeBounds || a.Block != b.Block || a.BinCount != b.BinCount)
                    {
                        throw new ArgumentException($"Mismatched level at index {l} of channel index {c}");
                    }
                }
            }
            // The new metadata reaches the stream at the next TryFlush, when WriteViewerMetadata
            // writes the viewer and series packages again.
            cx.Viewer = replacement.DeepCopy();
        }

        public void WriteBlock(long seriesId, long block, ReadOnlySpan<byte> voxels, bool isVoxelsCompressed, ReadOnlySpan<byte> stats, bool isStatsCompressed)
        {
            // Only raw blocks are accepted, since each slot in the data area has a fixed size.
            if (isVoxelsCompressed || isStatsCompressed)
            {
                throw new NotSupportedException();
            }
            // An empty voxels or stats span skips that part, so either can be written on its own;
            // an unknown series id fails at the dictionary lookup.
            if (voxels.Length > 0)
            {
                if (voxels.Length != Series[seriesId].BlockBytes)
                {
                    throw new ArgumentException($"Buffer length of {voxels.Length} does not match block size of {Series[seriesId].BlockBytes}.");
                }
                // Writes land inside the pre-sized data area and leave the stream position there;
                // the next PackageScope moves it back to NextStart.
                BaseStream.Position = GetAddressOfBlock(seriesId, block, isStats: false).BlockOffset;
                BaseStream.Write(voxels);
            }
            if (stats.Length > 0)
            {
                if (stats.Length != BlockStats.GetSerializedSize(Series[seriesId].BinCount))
                {
                    throw new ArgumentException($"Buffer length of {stats.Length} does not match expected size of stats serialization of {Series[seriesId].BinCount}.");
                }
                BaseStream.Position = GetAddressOfBlock(seriesId, block, isStats: true).BlockOffset;
                BaseStream.Write(stats);
            }
        }

        /// <summary>
        /// Block is the index across all volumes of the series. Example: BlockOffset 1000,
        /// BlockBytes 4096 and block 5 give start 21480; for stats, the stats offset and serialized
        /// stats size are used instead.
        /// </summary>
        public (long BlockOffset, long BlockBytes) GetAddressOfBlock(long seriesId, long block, bool isStats)
        {
            var seriesOffset = Series[seriesId];
            if (block < 0 || block >= seriesOffset.BlockCount)
            {
                throw new ArgumentOutOfRangeException(nameof(block), $"Index {block} is not within the series total count of {seriesOffset.BlockCount}.");
            }
            var seriesStart = isStats ? seriesOffset.StatsOffset : seriesOffset.BlockOffset;

            var blockBytes = isStats ? BlockStats.GetSerializedSize(seriesOffset.BinCount) : seriesOffset.BlockBytes;
            long start = checked(seriesStart + (block * blockBytes));
            return (start, blockBytes);
        }

        /// <summary>
        /// Returns false before StartArchive; calling it while a package is open fails in Trim.
        /// </summary>
        public bool TryFlush(long expectedBytes = 0)
        {
            if (this.NextStart == -1)
            {
                return false;
            }
            // Remembers where the trailing metadata begins, and Trim then drops index entries a
            // previous flush left at or after that point before it is rewritten.
            this.LastFlush = this.NextStart;
            this.Trim();

            // Viewer and series packages are produced on each flush from the current Context, so
            // UpdateViewer changes are picked up.
            foreach (var context in this.Viewers)
            {
                this.WriteViewerMetadata(context);
            }

            // TIFF structures are written only when the archive was started, a valid viewer exists
            // and a software string is set.
            if (this.StartOfTiff >= 0 && this.ViewerForTiff.IsValid && !string.IsNullOrEmpty(this.TiffSoftwareAscii))
            {
                WriterTools.WriteTiff(this, this.ViewerForTiff, this.TiffDescriptionOverride, this.TiffSoftwareAscii, this.StartOfTiff, false);
                // Writing the TIFF can move the stream, so it is put back at NextStart before the
                // finish.
                this.BaseStream.Position = this.NextStart;
            }

            // The archive finish receives the first package position, the next unissued id (which
            // also advances the counter) and the record index including this flush's metadata
            // packages.
            WriterTools.WriteArchiveFinish(this.BaseStream, this.FirstStart, GetNextId(), this.RecordIndex, Record.SizeOf);
            // Truncation removes anything left beyond the finish by earlier, longer flushes.
            this.BaseStream.SetLength(this.BaseStream.Position);
            // Rewinding makes the next package overwrite the metadata and finish; their index
            // entries stay until the next Trim.
            this.BaseStream.Position = this.NextStart = this.LastFlush;

            return true;
        }

        private void WriteViewerMetadata(IWriterViewerContext context)
        {
            var cx = WriterTools.CheckContext<Context>(context);
            using (Package(PackageType.Viewer, cx.ViewerId, cx.ViewerParentId))
            {
                WriterTools.WriteViewerJson(BaseStream, cx);
            }
            for (var ic = 0; ic < cx.Viewer.Channels.Length; ic++)
            {
                // Level 0 has a nonzero series id, because AddViewer requires a valid
                // full-resolution format.
                var series = cx.Viewer.Channels[ic].Levels[0];
                using (Package(PackageType.Series, cx.SeriesIds[ic][0], cx.ViewerId))
                {
                    WriterTools.WriteSeriesJson(BaseStream, series, cx.SeriesIds[ic][0], cx.ViewerId, 0, cx.TableOffsets[ic][0], cx.OffsetOrigin, cx.StoreBinaryId);
                }
                // The pyramid group is created only when a channel has a further level with a
                // series, and it is parented to the level 0 series.
                var pyramidGroupId = 0L;
                for (var l = 1; l < cx.SeriesIds[ic].Length; l++)
                {
                    if (cx.SeriesIds[ic][l] != 0)
                    {
                        if (pyramidGroupId == 0)
                        {
                            pyramidGroupId = this.WriteGroup("pyramid", cx.SeriesIds[ic][0], null);
                        }
                        series = cx.Viewer.Channels[ic].Levels[l];
                        using (Package(PackageType.Series, cx.SeriesIds[ic][l], pyramidGroupId))
                        {
                            WriterTools.WriteSeriesJson(BaseStream, series, cx.SeriesIds[ic][l], pyramidGroupId, l, cx.TableOffsets[ic][l], cx.OffsetOrigin, cx.StoreBinaryId);
                        }
                    }
                }
            }
        }

        Stream IWriterToolsCallbacks.GetContentStream() => this.BaseStream;

        (long, long) IWriterToolsCallbacks.GetOrWriteTiffTables(IWriterViewerContext cx, int channel, int level, long volume)
        {
            // The byte counts table follows the offsets table by BlockCount × 8 bytes, the same stride
            // used in WriteStoreBinary.
            var blockOffsetBytes = checked(cx.Viewer.Channels[channel].Levels[level].BlockCount * 8);
            // Converts to an absolute position: -OffsetOrigin is the data start, TableOffsets is
            // relative to it, and each earlier volume adds four tables; the pair is the offsets
            // table and the byte counts table after it.
            var offset = checked(-((Context)cx).OffsetOrigin + ((Context)cx).TableOffsets[channel][level] + (volume * blockOffsetBytes * 4));
            return (offset, checked(offset + blockOffsetBytes));
        }

        /// <summary>
        /// Unlike Package, this lets WriterTools open an uncommitted scope that is rolled back on
        /// dispose.
        /// </summary>
        IWriterToolsCallbacks.IPackageScope IWriterToolsCallbacks.GetPackageScope(PackageType type, long id, long parent, bool uncommitted)
        {
            return new PackageScope(this, type, id, parent, uncommitted);
        }

        /// <summary>
        /// Start a package scope and record its start offset.
        /// </summary>
        private PackageScope Package(PackageType type, long id, long parent)
        {
            return new PackageScope(this, type, id, parent, false);
        }

        private sealed class Context : IWriterViewerContext
        {
            public long ViewerId { get; set; }

            public long ViewerParentId { get; set; }

            public long StoreJsonId { get; set; }

            public long StoreBinaryId { get; set; }

            /// <summary>
            /// Negated start of the store binary content; subtracting it turns data-relative
            /// offsets into absolute positions.
            /// </summary>
            public long OffsetOrigin { get; set; }

            /// <summary>
            /// The parameterless constructor leaves ViewerId at 0, so a placeholder Context is
            /// invalid.
            /// </summary>
            public bool IsValid => this.ViewerId > 0 && this.SeriesIds.Length != 0;

            public WriterViewer Viewer { get; internal set; } = new WriterViewer();

            /// <summary>
            /// Indexed by channel then level; 0 means the level has no series.
            /// </summary>
            public long[][] SeriesIds { get; init; } = Array.Empty<long[]>();

            /// <summary>
            /// Table positions relative to the data start, or -1 for levels without a series; set
            /// by WriteStoreBinary.
            /// </summary>
            public long[][] TableOffsets { get; set; } = Array.Empty<long[]>();

            public Context()
            {
            }

            public Context(WriterViewer viewer, long id, long parent)
            {
                this.Viewer = viewer;
                this.ViewerId = id;
                this.ViewerParentId = parent;
                this.SeriesIds = new long[viewer.Channels.Length][];
            }

            public long GetSeriesId(int channel, int level)
            {
                return this.SeriesIds[channel][level];
            }
        }

        /// <summary>
        /// Brackets one package: the constructor opens it at NextStart and writes its header, and
        /// Dispose either finishes it or discards it. Scopes cannot nest, since an open scope
        /// leaves NextStart negative.
        /// </summary>
        private sealed class PackageScope : IWriterToolsCallbacks.IPackageScope, IDisposable
        {
            private FixedSizeArchiveWriter Writer;

            public bool Uncommitted { get; set; }

            public PackageScope(FixedSizeArchiveWriter writer, PackageType type, long id, long parent, bool uncommitted)
            {
                if (writer.NextStart < 0)
                {
                    throw new InvalidOperationException("Out of order write detected.");
                }
                // This check runs before Trim, so it covers every entry still in the index.
                if (writer.RecordIndex.Any(i => i.Record.Identifier == id))
                {
                    throw new InvalidOperationException("Duplicate write detected.");
                }
                this.Writer = writer;
                this.Uncommitted = uncommitted;
                // The entry records where the package starts; its record is replaced with the
                // finished one in Dispose.
                this.Writer.Trim().Add((this.Writer.NextStart, new Record(default, (ushort)type, id, parent, -1)));
                // Moves the stream back to NextStart so the header overwrites any flushed metadata
                // there.
                this.Writer.BaseStream.SetLengthAndPosition(this.Writer.NextStart);
                WriterTools.WritePackageStart(this.Writer.BaseStream, (ushort)type, id, parent);
                // Negating the content start marks the package as open for Trim, Dispose and
                // ContentStart.
                this.Writer.NextStart = checked(0 - this.Writer.BaseStream.Position);
            }

            public void Dispose()
            {
                if (this.Uncommitted)
                {
                    // Rollback: steps back one Record.SizeOf header from the content start to the
                    // package start, drops its index entry through Trim and cuts the stream there.
                    this.Writer.NextStart = checked(this.Writer.ContentStart - Record.SizeOf);
                    this.Writer.Trim();
                    this.Writer.BaseStream.SetLengthAndPosition(this.Writer.NextStart);
                    return;
                }
                // A positive NextStart means no package is open, so there is nothing to finish.
                if (this.Writer.NextStart > 0)
                {
                    throw new InvalidOperationException("Out of order write detected.");
                }
                // The package being closed is the last index entry, because scopes do not nest.
                var last = this.Writer.RecordIndex[this.Writer.RecordIndex.Count - 1];
                this.Writer.RecordIndex[this.Writer.RecordIndex.Count - 1] = (
                    last.Start,
                    WriterTools.WritePackageFinish(this.Writer.BaseStream, last.Start, last.Record.Content.Type, last.Record.Identifier, last.Record.Link));
                // The next package starts right after this package's finished content.
                this.Writer.NextStart = this.Writer.BaseStream.Position;
            }
        }
    }
}
