/*
 * Writes an archive to one stream incrementally, after a TIFF file start. Voxel and statistics
 * blocks are appended into store packages, and each store's lookup tables are written only when
 * that store is committed. Viewer, series and archive-index metadata are written on each flush.
 * The sign of NextStart orders all of this: a positive value is the position where the next
 * package may begin, and a negative value means a package is open with its content at the absolute
 * value. A flush writes metadata after the current store and then rewinds NextStart to the store's
 * end, so the next write truncates that metadata and can reopen the store. SeriesInfo maps each
 * series volume to the stores holding its blocks, StoreInfo tracks one store package, and
 * PackageScope brackets each package and its RecordIndex entry.
 */
using PelneNex.Common;
using System.Runtime.InteropServices;

namespace PelneNex.Writing;

public sealed class IncrementalArchiveWriter : IArchiveWriter, IWriterToolsCallbacks
{
	#region Class: Context

	/// <summary>
	/// Holds one viewer's ids and a per-channel, per-level SeriesInfo grid; a default instance has
	/// id 0 and no series, so IsValid stays false until a real viewer is assigned.
	/// </summary>
	private sealed class Context : IWriterViewerContext
	{
		public long ViewerId { get; set; }
		public long ViewerParentId { get; set; }
		public WriterViewer Viewer { get; internal set; } = new();
		public SeriesInfo[][] Series { get; set; } = [];
		public bool IsValid { get => ViewerId > 0 && Series.Length > 0; }
		public Context() { }
		/// <summary>
		/// Allocates only the channel dimension of Series; callers fill each channel's level array.
		/// </summary>
		public Context(WriterViewer viewer, long id, long parent) { Viewer = viewer; ViewerId = id; ViewerParentId = parent; Series = new SeriesInfo[viewer.Channels.Length][]; }
		public long GetSeriesId(int channel, int level) => Series[channel][level].SeriesId;
	}

	#endregion

	#region Class: SeriesInfo

	/// <summary>
	/// Maps each volume of one series to the stores holding its blocks. Stores is a flat list of
	/// slots, and Index[v] is the first slot of volume v. A volume's slots run up to the slot
	/// before Index[v+1], or to the list end for the last volume. A 3-volume series starts with
	/// Stores [null,null,null] and Index [0,1,2].
	/// </summary>
	private sealed class SeriesInfo
	{
		public WriterSeries Series { get; set; }
		public long SeriesId { get; set; }
		public List<StoreInfo?> Stores = [];
		public long[] Index = Array.Empty<long>();
		public SeriesInfo(WriterSeries s, long id)
		{
			Series = s; SeriesId = id;
			Stores = [.. new StoreInfo?[s.Length]];
			Index = Enumerable.Range(0, (int)s.Length).Select(i => (long)i).ToArray();
		}
		public long[] GetIds() => Stores.Select(i => i?.Id ?? 0).ToArray();
		/// <summary>
		/// Empty slots give 0 here and in GetIds; filled slots give the store's negated content
		/// start.
		/// </summary>
		public long[] GetOrigins() => Stores.Select(i => -(i?.ContentStart ?? 0)).ToArray();
		/// <summary>
		/// Returns the inclusive slot range (first, last) of a volume. It throws when the volume or
		/// its first slot is out of range, or when the range is empty, meaning Index and Stores
		/// disagree.
		/// </summary>
		public (int, int) GetStores(long volume)
		{
			if (!volume.CanIndex(Index) || !Index[volume].CanIndex(Stores))
				throw new Exception("Invalid volume or store info out of sync with viewer context.");
			var next = volume + 1;
			var s = (int)Index[volume];
			var e = next == Index.Length ? Stores.Count - 1 : (int)Index[next] - 1;
			if (e < s) throw new Exception("Series store map index construction mistake.");
			return (s, e);
		}
		/// <summary>
		/// Records that a store holds blocks of this volume. It reuses an empty slot or the store's
		/// own slot in the range; otherwise it inserts the store just after the range and shifts
		/// later starts. Example: Stores [A,B,null] with Index [0,1,2]; store C writing volume 0
		/// gives [A,C,B,null] with Index [0,2,3]. Newer stores therefore sit later in a range.
		/// </summary>
		public void UpdateVolume(long volume, StoreInfo store)
		{
			var (s, e) = GetStores(volume);
			for (var i = s; i <= e; ++i)
				if (Stores[i] == null || Stores[i] == store) { Stores[i] = store; return; }
			Stores.Insert(e + 1, store);
			for (var v = volume + 1; v < Index.Length; ++v)
				if (Index[v].CanIndex(Stores)) ++Index[v];
		}
		/// <summary>
		/// One entry per slot: the store's table base relative to its content start, or -1 for an
		/// empty slot.
		/// </summary>
		public long[] GetTableBases()
		{
			var res = new long[Stores.Count];
			for (var v = 0; v < Index.Length; ++v)
			{
				var (s, e) = GetStores(v);
				for (var i = s; i <= e; ++i)
					res[i] = Stores[i]?.GetTableBase(SeriesId, v, true) ?? -1;
			}
			return res;
		}
		/// <summary>
		/// Splits the global block into volume and local block, e.g. BlockCount 8 and block 19 give
		/// volume 2, block 3. It then searches the volume's stores from newest to oldest. addr
		/// holds the byte count; the first nonzero one wins, and the pair (offset, byte count) is
		/// returned. The result is (0, 0) if no store wrote the block.
		/// </summary>
		public (long, long) FindTableValues(Stream stream, long block, bool stats)
		{
			var addressTable = stats ? Constants.StoreTable_StatsOffsets : Constants.StoreTable_Offsets;
			var sizeTable = stats ? Constants.StoreTable_StatsByteCounts : Constants.StoreTable_ByteCounts;
			Series.CheckTotalBlockIndex(block, "block");
			var volume = block / Series.BlockCount; block %= Series.BlockCount;
			var (s, e) = GetStores(volume);
			for (var i = e; i >= s; --i)
				if (Stores[i] != null)
				{
					var (c, d) = Stores[i]!.GetLocalIndexes(SeriesId, volume);
					var addr = Stores[i]!.FindTableValue(stream, c, d, sizeTable, block, Series.BlockCount);
					if (addr != 0) return (Stores[i]!.FindTableValue(stream, c, d, addressTable, block, Series.BlockCount), addr);
				}
			return default;
		}
	}

	#endregion

	#region Class: StoreInfo

	/// <summary>
	/// One StoreBinary package. Data is appended at NextInsert, and per series and volume four
	/// block-indexed tables are kept in memory: offsets, byte counts and their stats counterparts.
	/// Commit writes these tables after the data. Index locates the package's record in the
	/// writer's RecordIndex. An archived store drops its in-memory tables and is afterwards read
	/// only from disk.
	/// </summary>
	private sealed class StoreInfo
	{
		public readonly IncrementalArchiveWriter Writer;
		public readonly int Index;
		public PackageScope? Package;
		/// <summary>
		/// ContentStart and NextInsert are absolute stream positions, so recorded block offsets are
		/// absolute too; LastTableStart is -1 while uncommitted.
		/// </summary>
		public long ContentStart;
		public long NextInsert;
		public List<long> Series;
		public List<List<long>> SeriesVolumes;
		public List<List<long[][]>> ActiveTables;
		public long LastTableStart;
		public long[][] TableBases;
		public long[][] VolumeStructs;
		public bool IsArchived;
		public StoreInfo(IncrementalArchiveWriter writer, int index, PackageScope package)
		{
			Writer = writer; Index = index; Package = package;
			ContentStart = NextInsert = writer.ContentStart;
			LastTableStart = -1;
			Series = []; SeriesVolumes = []; ActiveTables = [];
			TableBases = VolumeStructs = [];
		}
		/// <summary>
		/// JsonId is the record's Link because PrepStoreWrite opens the package with a fresh parent
		/// id, which Commit reuses as the id of the store's JSON package.
		/// </summary>
		public long Id { get => Writer.RecordIndex[Index].Item2.Identifier; }
		public long JsonId { get => Writer.RecordIndex[Index].Item2.Link; }
		public long JsonParentId { get => Writer.RecordIndex.First().Item2.Identifier; }
		public bool IsCommitted { get => Package == null; }
		/// <summary>
		/// Writable while not archived and nothing lasting follows it. Either at most the binary
		/// and JSON records remain from Index on, or the record after the JSON package starts
		/// exactly at NextStart. In that case it is flush output that the next Trim removes.
		/// </summary>
		public bool IsWritable { get => !IsArchived && (Writer.RecordIndex.Count - Index <= 2 || Writer.RecordIndex[Index + 2].Item1 == Writer.NextStart); }
		public long Size { get => NextInsert - ContentStart; }
		/// <summary>
		/// While uncommitted LastTableStart is -1, so BufferingBytes is the data size and
		/// ReservedBytes is 0. After Commit, ReservedBytes is the gap left between data and tables:
		/// NextInsert 1000 and LastTableStart 5096 give 4096.
		/// </summary>
		public long BufferingBytes { get => NextInsert - Math.Max(LastTableStart, ContentStart); }
		public long ReservedBytes { get => Math.Max(LastTableStart, NextInsert) - NextInsert; }
		/// <summary>
		/// Truncates at NextStart and requires the last remaining record to be this store's
		/// package, so Commit and Reopen run only when nothing follows it; returns that record's
		/// offset.
		/// </summary>
		private long TrimAndCheck(bool committed)
		{
			var index = Writer.Trim();
			var record = index[^1];
			if (record.Item2.Identifier != Id)
				throw new InvalidOperationException($"Unable to update package #{record.Item2.Identifier} of type '{record.Item2.Type}'.");
			return record.Item1;
		}
		/// <summary>
		/// Truncates to NextInsert plus reservedBytes, leaving a gap so later blocks fit without
		/// moving the tables. It then writes the tables, a volume struct per series volume, a
		/// series record per series, and a fixed part with the section index, all relative to
		/// ContentStart. Finally it finishes the binary package, writes the store JSON package and
		/// returns the position after it.
		/// </summary>
		public long Commit(long reservedBytes)
		{
			TrimAndCheck(false);
			var s = Writer.BaseStream;

			var sections = new long[Constants.StoreSectionCount];
			sections[Constants.StoreSection_Data] = Writer.ContentStart;
			// The tables begin at the position SetLengthAndPosition returns, just after the
			// reserved gap.
			LastTableStart = s.SetLengthAndPosition(NextInsert + reservedBytes);

			TableBases = new long[ActiveTables.Count][];
			for (var cs = 0; cs < TableBases.Length; ++cs)
			{
				TableBases[cs] = new long[ActiveTables[cs].Count];
				for (var vs = 0; vs < TableBases[cs].Length; ++vs)
				{
					// Bases are stored relative to ContentStart; readers add it back.
					TableBases[cs][vs] = s.Position - Writer.ContentStart;
					s.WriteArray(ActiveTables[cs][vs][0]);
					s.WriteArray(ActiveTables[cs][vs][1]);
					s.WriteArray(ActiveTables[cs][vs][2]);
					s.WriteArray(ActiveTables[cs][vs][3]);
				}
			}
			sections[Constants.StoreSection_Volumes] = s.Position;

			VolumeStructs = new long[TableBases.Length][];
			for (var cs = 0; cs < TableBases.Length; ++cs)
			{
				// Each table is 8 bytes per block, so a volume's tables lie at base, base+len,
				// base+2len and base+3len; BlockCount 64 gives len 512.
				var len = Writer.Series[Series[cs]].Series.BlockCount * 8;
				VolumeStructs[cs] = new long[TableBases[cs].Length];
				for (var vs = 0; vs < TableBases[cs].Length; ++vs)
				{
					VolumeStructs[cs][vs] = s.Position - Writer.ContentStart;
					var (offsetsTable, byteCountsTable, statsOffsetsTable, statsByteCountsTable) = (TableBases[cs][vs], TableBases[cs][vs] + len, TableBases[cs][vs] + 2 * len, TableBases[cs][vs] + 3 * len);
					// Written blocks are counted by nonzero voxel byte counts and reported as
					// either the uncompressed or the compressed count; WriteData later patches
					// these same fields at +24 and +32.
					var blocks = ActiveTables[cs][vs][Constants.StoreTable_ByteCounts].Count(i => i != 0);
					WriterTools.WriteStoreVolume(
						s, SeriesVolumes[cs][vs], (offsetsTable, byteCountsTable, statsOffsetsTable, statsByteCountsTable),
						Writer.IsVoxelsCompressed ? 0 : blocks, Writer.IsVoxelsCompressed ? blocks : 0, 0
					);
				}
			}
			sections[Constants.StoreSection_Series] = s.Position;

			for (var cs = 0; cs < TableBases.Length; ++cs)
			{
				var info = Writer.Series[Series[cs]];
				WriterTools.WriteStoreSeries(
					s, info.Series, TableBases[cs].Length, info.SeriesId,
					Writer.IsVoxelsCompressed ? Constants.ZSTD : 0,
					Writer.IsStatsCompressed ? Constants.ZSTD : 0
				);
			}

			sections[Constants.StoreSection_Fixed] = s.Position;
			// Fixed part: negated content start and series count; each index entry is relative to
			// the data section, so the data entry is 0.
			s.Write64(0 - sections[Constants.StoreSection_Data]);
			s.Write64(TableBases.Length);
			sections[Constants.StoreSection_Index] = s.Position;
			for (var cs = 0; cs < sections.Length; ++cs)
				s.Write64(sections[cs] - sections[Constants.StoreSection_Data]);

			// The binary package must be finished first, because a new PackageScope throws while
			// NextStart is negative; nulling Package marks the store committed.
			Package!.Dispose(); Package = null;
			using (Writer.Package(PackageType.Store, JsonId, JsonParentId))
				WriterTools.WriteStoreJson(Writer.BaseStream, new Context(new(), JsonParentId, 0), JsonId, Id, 0 - ContentStart);
			return Writer.NextStart;
		}
		/// <summary>
		/// Reverses Commit. Pointing NextStart at the JSON package makes Trim drop it and
		/// everything after. Truncating at NextInsert discards the tables. The negative NextStart
		/// puts writing back inside the binary package, taking its content as Record.SizeOf past
		/// the record offset. The adopting PackageScope lets the next Commit finish the package
		/// again, and empty TableBases stop WriteData from patching disk tables.
		/// </summary>
		public void Reopen()
		{
			Writer.NextStart = Writer.RecordIndex[Index + 1].Item1;
			var offset = TrimAndCheck(true);
			Writer.BaseStream.SetLengthAndPosition(NextInsert);
			Writer.NextStart = 0 - (offset + Record.SizeOf);
			Package = new PackageScope(Writer);
			LastTableStart = -1;
			TableBases = VolumeStructs = [];
		}
		public void Archive()
		{
			// Afterwards FindTableValue reads only the committed tables on disk.
			ActiveTables = [];
			IsArchived = true;
		}
		/// <summary>
		/// Volumes past the series length are ignored silently. Otherwise the store is registered
		/// in the series' volume map, and local series and volume entries are created on first use.
		/// Adding a volume to a committed store reopens it because the table layout changes.
		/// </summary>
		public void WriteData(SeriesInfo info, long block, ReadOnlySpan<byte> voxels, ReadOnlySpan<byte> stats)
		{
			var len = info.Series.BlockCount;
			var volume = block / len; block %= len;
			if (!volume.CanIndex(info.Series.Length)) return;
			info.UpdateVolume(volume, this);
			var (cs, vs) = GetLocalIndexes(info.SeriesId, volume);
			if (cs == -1) { cs = Series.Count; Series.Add(info.SeriesId); SeriesVolumes.Add([]); ActiveTables.Add([]); }
			if (vs == -1) { vs = SeriesVolumes[cs].Count; SeriesVolumes[cs].Add(volume); ActiveTables[cs].Add([new long[len], new long[len], new long[len], new long[len]]); if (IsCommitted) Reopen(); }
			if (voxels.Length > 0) WriteData(cs, vs, block, len, voxels, Constants.StoreTable_Offsets, Constants.StoreTable_ByteCounts);
			if (stats.Length > 0) WriteData(cs, vs, block, len, stats, Constants.StoreTable_StatsOffsets, Constants.StoreTable_StatsByteCounts);
		}
		/// <summary>
		/// Records the block's location in the in-memory tables, then appends the data at
		/// NextInsert.
		/// </summary>
		public void WriteData(int s, int v, long block, long len, ReadOnlySpan<byte> data, long addrTable, long sizeTable)
		{
			ActiveTables[s][v][addrTable][block] = NextInsert;
			ActiveTables[s][v][sizeTable][block] = data.Length;
			// TableBases matches ActiveTables only between Commit and Reopen, when data is going
			// into the reserved gap and the tables on disk must be patched in place.
			if (TableBases.Length == ActiveTables.Count)
			{
				// Entry address is ContentStart + base + (table*len + block)*8; with len 8, table
				// 1 and block 3 that is 88 bytes past the table base.
				Writer.BaseStream.Write64To(ContentStart + TableBases[s][v] + (addrTable * len + block) * 8, NextInsert);
				Writer.BaseStream.Write64To(ContentStart + TableBases[s][v] + (sizeTable * len + block) * 8, data.Length);
				if (sizeTable == Constants.StoreTable_ByteCounts)
				{
					var items = ActiveTables[s][v][Constants.StoreTable_ByteCounts].Count(i => i != 0);
					Writer.BaseStream.Write64To(ContentStart + VolumeStructs[s][v] + 24, Writer.IsVoxelsCompressed ? 0 : items);
					Writer.BaseStream.Write64To(ContentStart + VolumeStructs[s][v] + 32, Writer.IsVoxelsCompressed ? items : 0);
				}
			}
			Writer.BaseStream.Position = NextInsert;
			Writer.BaseStream.Write(data);
			NextInsert += data.Length;
		}
		/// <summary>
		/// Gives (-1, -1) when the series is absent and (s, -1) when only the volume is absent.
		/// </summary>
		public (int, int) GetLocalIndexes(long seriesId, long volume)
		{
			var s = Series.IndexOf(seriesId);
			return (s, s == -1 ? -1 : SeriesVolumes[s].IndexOf(volume));
		}
		public long GetTableBase(long seriesId, long volume, bool relative)
		{
			var (s, v) = GetLocalIndexes(seriesId, volume);
			return s == -1 || v == -1 ? -1 : TableBases[s][v] + (relative ? 0 : ContentStart);
		}
		/// <summary>
		/// In-memory tables take priority; otherwise the value is read from committed tables, and 0
		/// means the store has neither.
		/// </summary>
		public long FindTableValue(Stream stream, int s, int v, int tableType, long block, long blockCount)
		{
			if (s.CanIndex(ActiveTables) && v.CanIndex(ActiveTables[s]))
				return ActiveTables[s][v][tableType][block];
			if (s.CanIndex(TableBases) && v.CanIndex(TableBases[s]))
				return stream.Read64From(ContentStart + TableBases[s][v] + (tableType * blockCount + block) * 8);
			return 0;
		}

	}

	#endregion

	#region Class: PackageScope

	/// <summary>
	/// Brackets one package. The constructor requires that no package is open and rejects an id
	/// held by an active record. It then trims, records the start offset, writes the header and
	/// makes NextStart negative. Dispose finishes the package and stores the returned record. An
	/// uncommitted scope instead truncates to Record.SizeOf before its content, so Trim drops the
	/// package and its record.
	/// </summary>
	private sealed class PackageScope : IWriterToolsCallbacks.IPackageScope
	{
		public bool Uncommitted { get; set; }
		private IncrementalArchiveWriter Writer;
		/// <summary>
		/// Adopts an already open package for Reopen, recording nothing and writing no header.
		/// </summary>
		public PackageScope(IncrementalArchiveWriter writer) { Writer = writer; }
		public PackageScope(IncrementalArchiveWriter writer, PackageType type, long id, long parent, bool uncommitted)
		{
			if (writer.NextStart < 0) throw new InvalidOperationException("Out of order write detected.");
			if (writer.RecordIndex.Any(i => i.Item2.Identifier == id && i.Item2.IsActive)) throw new InvalidOperationException("Duplicate write detected.");
			Writer = writer;
			Uncommitted = uncommitted;
			Writer.Trim().Add((Writer.NextStart, new Record(new FourCC(), (ushort)type, id, parent, -1, new FourCC(), 0)));
			WriterTools.WritePackageStart(Writer.BaseStream, (ushort)type, id, parent);
			Writer.NextStart = 0 - Writer.BaseStream.Position;
		}
		public void Dispose()
		{
			if (Writer.NextStart > 0) throw new InvalidOperationException("Out of order write detected.");
			if (Uncommitted) { Writer.NextStart = Writer.ContentStart - Record.SizeOf; Writer.Trim(); return; }
			var (offset, record) = Writer.RecordIndex[^1];
			Writer.RecordIndex[^1] = (offset, WriterTools.WritePackageFinish(Writer.BaseStream, Writer.RecordIndex[^1].Item1, record.Content.Type, record.Identifier, record.Link));
			Writer.NextStart = Writer.BaseStream.Position;
		}
	}

	#endregion

	/// <summary>
	/// Ids start at 1 so that 0 can mean no id, as for series of levels without a valid format.
	/// </summary>
	internal const long FIRST_NODE_ID = 1;

	private Stream BaseStream;
	private bool IsBaseStreamOwner;
	public int VoxelsCompression, StatsCompression, CompressionThreads = 4;
	public long MaxStoreSize;
	/// <summary>
	/// StartOfTiff and FirstStart stay -1 until StartArchive; FirstStart also guards against a
	/// second call.
	/// </summary>
	private long NextId = FIRST_NODE_ID, NextStart = -1, StartOfTiff = -1, FirstStart = -1;
	private List<Context>
		Viewers = [];
	private Dictionary<long, SeriesInfo>
		Series = [];
	private List<StoreInfo?>
		Stores = [];
	private List<(long, Record)>
		RecordIndex = [];
	private Context
		ViewerForTiff = new();

	private bool IsVoxelsCompressed { get => VoxelsCompression != 0; }
	private bool IsStatsCompressed { get => StatsCompression != 0; }

	/// <summary>
	/// Meaningful only while NextStart is negative, i.e. a package is open.
	/// </summary>
	private long ContentStart { get => 0 - NextStart; }

	public long BufferingBytes { get => Stores.Count <= 0 ? 0 : Stores.Last()!.BufferingBytes; }

	/// <summary>
	/// When no package is open, truncates at NextStart and drops trailing records starting at or
	/// after it, discarding provisional flush output.
	/// </summary>
	private List<(long, Record)> Trim()
	{
		if (NextStart > 0)
		{
			BaseStream.SetLengthAndPosition(NextStart);
			while (RecordIndex.LastOrDefault().Item1 >= NextStart)
				RecordIndex.RemoveAt(RecordIndex.Count - 1);
		}
		return RecordIndex;
	}

	/// <summary>
	/// Reuses the last store while it is writable and either empty, unlimited, or still within
	/// MaxStoreSize after the write. A committed store is reopened unless size fits its reserved
	/// gap, and size 0 always reopens it. An overflow commits and archives all stores before a new
	/// package opens: MaxStoreSize 1000, Size 900 and size 200 give a new store.
	/// </summary>
	private StoreInfo PrepStoreWrite(long size = 0)
	{
		var store = Stores.LastOrDefault();
		if (store != null && store.IsWritable)
		{
			if (store.Size <= 0 || MaxStoreSize <= 0 || store.Size + size <= MaxStoreSize)
			{
				if (store.IsCommitted && (size <= 0 || size > store.ReservedBytes))
					store.Reopen();
				return store;
			}
			ForceNextStore();
		}
		var package = Package(PackageType.StoreBinary, GetNextId(), GetNextId());
		// The package just opened is the last RecordIndex entry.
		store = new(this, RecordIndex.Count - 1, package);
		Stores.Add(store);
		// Only the newest store stays unarchived.
		if (Stores.Count > 1)
			Stores[^2]!.Archive();
		return store;
	}

	/// <summary>
	/// Commits the open store, reserving reservedBytes after its data, and returns the position
	/// after its JSON package. Otherwise the current NextStart is returned. Trim then removes
	/// provisional output past NextStart.
	/// </summary>
	private long PrepNonStoreWrite(long reservedBytes = 0)
	{
		var start = NextStart;
		if (NextStart < 0)
		{
			var store = Stores.LastOrDefault();
			if (store != null && !store.IsCommitted)
				start = store.Commit(reservedBytes);
		}
		Trim();
		return start;
	}

	/// <summary>
	/// Makes the next block write start a fresh store by committing the open one and archiving
	/// every store.
	/// </summary>
	public void ForceNextStore()
	{
		PrepNonStoreWrite();
		foreach (var store in Stores) store!.Archive();
	}

	public string? TiffSoftwareAscii { get; set; }
	public string? TiffDescriptionOverride { get; set; }

	public long RootId { get; private set; }

	public IncrementalArchiveWriter(Stream stream, bool isOwner)
	{
		BaseStream = stream;
		IsBaseStreamOwner = isOwner;
	}

	public void Dispose()
	{
		TryFlush();
		if (IsBaseStreamOwner)
			BaseStream?.Dispose();
	}

	public long GetNextId() => NextId++;

	public IArchiveWriter StartArchive(string name, string?[]? extras)
	{
		if (FirstStart != -1)
			throw new InvalidOperationException($"{nameof(StartArchive)} must be called once.");
		StartOfTiff = BaseStream.Position;
		Tiff.StartFile(BaseStream);
		WriterTools.WriteArchiveStart(BaseStream);
		NextStart = FirstStart = BaseStream.Position;
		RootId = WriteGroup(name, 0, extras);
		return this;
	}

	/// <summary>
	/// The open store must be committed first, since another package cannot open while it is open.
	/// </summary>
	public long WriteGroup(string name, long parent, string?[]? extras)
	{
		ForceNextStore();
		return WriterTools.WriteGroupNode(this, name, parent, extras);
	}

	public long WriteAttached(IEnumerable<WriterAttachedItem> items, long reservedIdOrZero, long parent)
	{
		ForceNextStore();
		return WriterTools.WriteAttachedNode(this, items, reservedIdOrZero, parent);
	}

	/// <summary>
	/// Rejects channels without a usable full-resolution level, then deep-copies the viewer. Each
	/// format-valid level gets a fresh series id in Series; other levels get 0 and cannot receive
	/// blocks. Parent 0 becomes RootId through Math.Max. The first valid viewer becomes the one
	/// used for the TIFF view.
	/// </summary>
	public IWriterViewerContext AddViewer(WriterViewer viewer, long reservedIdOrZero = 0, long parent = 0)
	{
		var invalid = Array.FindIndex(viewer.Channels, i => i.Levels.Length == 0 || !i.Levels[0].IsFormatValid);
		if (invalid != -1) throw new ArgumentException($"Channel {invalid} does not have a valid full resolution series.");
		var viewerId = reservedIdOrZero > 0 ? reservedIdOrZero : GetNextId();
		viewer = viewer.DeepCopy();
		var cx = new Context(viewer, viewerId, Math.Max(parent, RootId));
		for (var c = 0; c < viewer.Channels.Length; ++c)
		{
			viewer.Channels[c].Order = c;
			cx.Series[c] = new SeriesInfo[viewer.Channels[c].Levels.Length];
			for (var l = 0; l < cx.Series[c].Length; ++l)
			{
				var id = viewer.Channels[c].Levels[l].IsFormatValid ? GetNextId() : 0;
				cx.Series[c][l] = new(viewer.Channels[c].Levels[l], id);
				if (id != 0) Series[id] = cx.Series[c][l];
			}
		}
		Viewers.Add(cx);
		if (!ViewerForTiff.IsValid) ViewerForTiff = cx;
		return cx;
	}

	/// <summary>
	/// Channels may be added but not removed, and existing levels must keep sample type, bounds,
	/// block and bin count. New channels get series ids, with level 0 always getting one. Each
	/// series then takes the new level, and a changed volume count grows or shrinks its volume map.
	/// </summary>
	public void UpdateViewer(IWriterViewerContext context, WriterViewer replacement)
	{
		var cx = WriterTools.CheckContext<Context>(context);
		if (replacement.Channels.Length < cx.Viewer.Channels.Length)
			throw new ArgumentException($"Channel removal not supported currently.");
		var min = Math.Min(replacement.Channels.Length, cx.Viewer.Channels.Length);
		for (var c = 0; c < min; ++c)
		{
			if (replacement.Channels[c].Levels.Length != cx.Viewer.Channels?[c].Levels.Length)
				throw new ArgumentException($"Mismatched level count at channel index {c}.");
			var levelCount = replacement.Channels[c].Levels.Length;
			for (var l = 0; l < levelCount; ++l)
			{
				var propOld = cx.Viewer.Channels[c].Levels[l];
				var propNew = replacement.Channels[c].Levels[l];
				if (propNew.SampleType != propOld.SampleType || propNew.VolumeBounds != propOld.VolumeBounds
					|| propNew.Block != propOld.Block || propNew.BinCount != propOld.BinCount)
					throw new ArgumentException($"Mismatched level at index {l} of channel index {c}");
			}
		}
		cx.Viewer = replacement.DeepCopy();
		if (cx.Series.Length < cx.Viewer.Channels.Length)
		{
			var newList = cx.Series;
			Array.Resize(ref newList, cx.Viewer.Channels.Length);
			for (var c = cx.Series.Length; c < cx.Viewer.Channels.Length; ++c)
			{
				cx.Viewer.Channels[c].Order = c;
				newList[c] = new SeriesInfo[cx.Viewer.Channels[c].Levels.Length];
				for (var l = 0; l < newList[c].Length; ++l)
				{
					newList[c][l] = new(cx.Viewer.Channels[c].Levels[l], l == 0 || cx.Viewer.Channels[c].Levels[l].IsFormatValid ? GetNextId() : 0);
					if (newList[c][l].SeriesId != 0) Series[newList[c][l].SeriesId] = newList[c][l];
				}
			}
			cx.Series = newList;
		}
		for (var c = 0; c < cx.Viewer.Channels.Length; ++c)
		{
			for (var l = 0; l < cx.Series[c].Length; ++l)
			{
				var info = cx.Series[c][l];
				info.Series = cx.Viewer.Channels[c].Levels[l];
				var diff = info.Series.Length - info.Index.Length;
				if (diff > 0)
				{
					// Growth: with Index length 2, Stores count 3 and new length 4, two null slots
					// are appended and the new volumes start at slots 3 and 4.
					info.Stores.AddRange(new StoreInfo?[diff]);
					Array.Resize(ref info.Index, (int)info.Series.Length);
					for (var i = 1; i <= diff; ++i)
						info.Index[^i] = info.Stores.Count - i;
				}
				else if (diff < 0)
				{
					// Shrink: every slot from the first dropped volume's start onward is removed,
					// e.g. going from 3 to 2 volumes cuts from GetStores(2).first.
					var (s, _) = info.GetStores(info.Index.Length + diff);
					info.Stores.RemoveRange(s, info.Stores.Count - s);
					Array.Resize(ref info.Index, (int)info.Series.Length);
				}
			}
		}
	}

	/// <summary>
	/// Empty spans are skipped. Otherwise each input whose compression state differs from the
	/// writer's setting is converted into a rented buffer. The buffer is sized to the block's raw
	/// size when decompressing or to the compression bound when compressing. The store is chosen by
	/// the combined size.
	/// </summary>
	public void WriteBlock(long seriesId, long block, ReadOnlySpan<byte> voxels,
		bool isVoxelsCompressed, ReadOnlySpan<byte> stats, bool isStatsCompressed)
	{
		if (!Series.TryGetValue(seriesId, out var info))
			throw new ArgumentException($"Unknwn series #{seriesId}.");
		info.Series.CheckTotalBlockIndex(block, nameof(block));
		using var scopeVoxels = new BufferScope();
		using var scopeStats = new BufferScope();
		if (voxels.Length > 0 && isVoxelsCompressed != IsVoxelsCompressed)
		{
			var size = (int)info.Series.BlockBytes;
			scopeVoxels.Rent(isVoxelsCompressed ? size : Zstd.GetCompressBound(size));
			voxels = voxels.UpdateCompression(
				isVoxelsCompressed, VoxelsCompression, CompressionThreads, scopeVoxels.Buffer
			);
		}
		if (stats.Length > 0 && isStatsCompressed != IsStatsCompressed)
		{
			var size = BlockStats.GetSerializedSize(info.Series.BinCount);
			scopeStats.Rent(isStatsCompressed ? size : Zstd.GetCompressBound(size));
			stats = stats.UpdateCompression(
				isStatsCompressed, StatsCompression, CompressionThreads, scopeStats.Buffer
			);
		}
		PrepStoreWrite(voxels.Length + stats.Length).WriteData(info, block, voxels, stats);
	}

	/// <summary>
	/// An unknown series throws from the dictionary indexer; a block never written gives (0, 0).
	/// </summary>
	public (long BlockOffset, long BlockBytes) GetAddressOfBlock(long seriesId, long block, bool stats)
		=> Series[seriesId].FindTableValues(BaseStream, block, stats);

	/// <summary>
	/// Returns false before StartArchive. Otherwise it commits the current store with expectedBytes
	/// reserved and writes every viewer's metadata. The TIFF view follows if a software string and
	/// valid viewer exist, then the archive finish, with truncation after it. Restoring NextStart
	/// to the store's end makes all of this provisional: the next write truncates it and the store
	/// stays writable.
	/// </summary>
	public bool TryFlush(long expectedBytes = 0)
	{
		if (NextStart == -1) return false;
		var nextStart = PrepNonStoreWrite(expectedBytes);
		foreach (var cx in Viewers) WriteViewerMetadata(cx);
		if (StartOfTiff >= 0 && ViewerForTiff.IsValid && !string.IsNullOrEmpty(TiffSoftwareAscii))
		{
			WriterTools.WriteTiff(this, ViewerForTiff, TiffDescriptionOverride, TiffSoftwareAscii, StartOfTiff, IsVoxelsCompressed);
			// WriteTiff moves the position elsewhere, so it is returned to the write end.
			BaseStream.Position = NextStart;
		}
		WriterTools.WriteArchiveFinish(BaseStream, FirstStart, GetNextId(), RecordIndex, Record.SizeOf);
		BaseStream.SetLength(BaseStream.Position);
		if (nextStart > 0)
			NextStart = nextStart;
		return true;
	}

	/// <summary>
	/// Writes the viewer package, then per channel a level-0 series package under the viewer.
	/// Higher levels with ids go under a pyramid group, created at most once per channel beneath
	/// the level-0 series. Each series package carries the per-slot table bases, origins, store ids
	/// and volume index from SeriesInfo.
	/// </summary>
	private void WriteViewerMetadata(IWriterViewerContext context)
	{
		var cx = WriterTools.CheckContext<Context>(context);
		using (var _1 = Package(PackageType.Viewer, cx.ViewerId, cx.ViewerParentId))
			WriterTools.WriteViewerJson(BaseStream, cx);
		var compressVoxels = IsVoxelsCompressed ? Constants.ZSTD : (FourCC)0u;
		var compressStats = IsStatsCompressed ? Constants.ZSTD : (FourCC)0u;
		for (var c = 0; c < cx.Viewer.Channels.Length; ++c)
		{
			var s1 = cx.Viewer.Channels[c].Levels[0];
			var i1 = cx.Series[c][0];
			var len = s1.BlockCount * 8;
			using (Package(PackageType.Series, i1.SeriesId, cx.ViewerId))
				WriterTools.WriteSeriesJson(BaseStream, s1, i1.SeriesId, cx.ViewerId, 0, i1.GetTableBases(), len, compressVoxels, compressStats, i1.GetOrigins(), i1.GetIds(), i1.Index);
			var pyramidId = 0L;
			for (var l = 1; l < cx.Series[c].Length; ++l)
			{
				if (cx.Series[c][l].SeriesId != 0)
				{
					if (pyramidId == 0)
						pyramidId = WriteGroup("pyramid", cx.Series[c][0].SeriesId, null);
					var s2 = cx.Viewer.Channels[c].Levels[l];
					var i2 = cx.Series[c][l];
					len = s2.BlockCount * 8;
					using (Package(PackageType.Series, i2.SeriesId, pyramidId))
						WriterTools.WriteSeriesJson(BaseStream, s2, i2.SeriesId, pyramidId, l, i2.GetTableBases(), len, compressVoxels, compressStats, i2.GetOrigins(), i2.GetIds(), i2.Index);
				}
			}
		}
	}

	#region IWriterToolsCallbacks

	Stream IWriterToolsCallbacks.GetContentStream() => BaseStream;

	(long, long) IWriterToolsCallbacks.GetOrWriteTiffTables(IWriterViewerContext cx, int channel, int level, long volume)
	{
		// Returns addresses of an offsets and a byte-counts table for one volume. When a single
		// store holds it, that store's absolute table base is reused, with byte counts following
		// offsets by length*8 bytes.
		var info = Series[cx.GetSeriesId(channel, level)];
		var (stores1, stores2) = info.GetStores(volume);
		var length = info.Series.BlockCount;
		if (stores1 == stores2 && info.Stores[stores1] != null)
		{
			// Best case - return extant offset to existing store
			var addr = info.Stores[stores1]!.GetTableBase(info.SeriesId, volume, false);
			return (addr, addr + length * 8);
		}
		// Worst case - have to reassemble everything
		var saved = BaseStream.Position;
		var mergedOffsets = new long[length];
		var storeOffsets = new long[length];
		var mergedSizes = new long[length];
		var storeSizes = new long[length];
		// Later slots overwrite earlier ones wherever their byte count is nonzero, so the newest
		// store wins per block, as in FindTableValues.
		for (var s = stores1; s <= stores2; ++s)
		{
			if (info.Stores[s] == null) continue;
			BaseStream.Position = info.Stores[s]!.GetTableBase(info.SeriesId, volume, false);
			BaseStream.ReadArray(storeOffsets); BaseStream.ReadArray(storeSizes);
			for (var i = 0; i < length; ++i)
				if (storeSizes[i] != 0)
					(mergedOffsets[i], mergedSizes[i]) = (storeOffsets[i], storeSizes[i]);
		}
		BaseStream.Position = saved;
		// The merged tables are written at the saved position, and WriteArray's return values are
		// passed back as the pair.
		return (BaseStream.WriteArray(mergedOffsets), BaseStream.WriteArray(mergedSizes));
	}

	IWriterToolsCallbacks.IPackageScope IWriterToolsCallbacks.GetPackageScope(PackageType type, long id, long parent, bool uncommitted)
		=> new PackageScope(this, type, id, parent, uncommitted);

	/// <summary>
	/// Opens committed scopes only; uncommitted ones come through GetPackageScope.
	/// </summary>
	private PackageScope Package(PackageType type, long id, long parent) => new(this, type, id, parent, false);

	#endregion
}
