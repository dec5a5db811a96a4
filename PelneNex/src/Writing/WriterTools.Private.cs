using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using PelneNex.Common;
namespace PelneNex.Writing;
public static class WriterTools
{

// ── Low-level helpers ─────────────────────────────────────────────────────────

/// Writes the AIVI outer header with contentBytes −1 (unknown until finished). Returns stream position of contentStart = header start + 48.
public static long WriteArchiveStart(Stream stream)
{
	return stream.WriteStruct(new Record(Constants.AIVI, 998, 0L, 0L, -1L, default(FourCC), 0L));
}

/// <summary>
/// Writes the optional INDX package and the closing IVIA footer, then writes the content length into the outer header.
/// </summary>
/// <param name="stream">Represents the output destination.</param>
/// <param name="archiveContentStart">The seek position from which sizes are based, after the outer header has been written. If negative, the length is written as −1 and the header isn't edited.</param>
/// <param name="indexId">The Identifier assigned to the index.</param>
/// <param name="index">
/// All packages being written, as pairs of the location they are written at and their Record.
/// If null or empty, no INDX package is written.
/// </param>
/// <param name="indexAdjustment">
/// The number to add to addresses in the index.
/// </param>
public static void WriteArchiveFinish(Stream stream, long archiveContentStart, long indexId, IList<(long, Record)> index, long indexAdjustment)
{
	// contentBytes = (current position − archiveContentStart), or −1 when unknown
	long realLen = archiveContentStart >= 0L
		? checked(stream.Position - archiveContentStart)
		: -1;

	if (index is not null && index.Count > 0)
	{
		// The INDX content begins 48 bytes after the current position (after header write)
		long indxContentStart = checked(stream.Position + Record.SizeOf);
		// Each index entry takes 56 bytes, an 8-byte address plus a 48-byte Record; with 3
		// packages plus the INDX itself that is 4 × 56 = 224 bytes.
		long indxContentBytes = checked((index.Count + 1) * 56); // +1 for the INDX record itself.

		Record indxRecord = new Record(Constants.PACK, (ushort)PackageType.ContainerIndex, indexId, 0L, indxContentBytes, default(FourCC), 0L);
		stream.WriteStruct(indxRecord);

		// Write sorted ID index
		long[]   sortedIds  = new long[index.Count + 1];
		int  [] originIndex = new int [sortedIds.Length];
		for (int i = 0; i < index.Count; i++)
		{
			sortedIds  [i] = index[i].Item2.Identifier;
			originIndex[i] = i;
		}
		sortedIds[^1] = indexId;
		// Appending the index's own identifier last gives it the slot index.Count, so after the
		// paired sort it can be recognised by its identifier rather than by position.
		originIndex[^1] = originIndex.Length - 1; // The self-referential entry is the last record we will write, giving it the last position.

		// Sorting the identifiers carries originIndex along, so each sorted identifier still
		// points back to its entry in the caller's list.
		Array.Sort(sortedIds, originIndex);

		// Addresses are written as one block before the Records, both in the same sorted order, so
		// entry i of each block describes the same package.
		long[] edits = new long[sortedIds.Length];
		for (int i = 0; i < edits.Length; i++)
			edits[i] = sortedIds[i] == indexId
				? indxContentStart // The INDX is the last package written.
				: checked(index[originIndex[i]].Item1 + indexAdjustment);
		stream.WriteArray(edits);

		// Write the records in the same sorted order
		var sortedRecords = new Record[sortedIds.Length];
		for (int i = 0; i < sortedRecords.Length; i++)
			sortedRecords[i] = sortedIds[i] == indexId ? indxRecord : index[originIndex[i]].Item2;
		stream.WriteArray(sortedRecords);

		// The same Record closes the INDX package, with only the codec switched from PACK to KCAP.
		indxRecord.Version.Codec = Constants.KCAP;
		stream.WriteStruct(indxRecord); // INDX KCAP footer

		// The INDX package adds its content plus a 48-byte header and a 48-byte footer to the
		// archive length; a length of −1 stays unknown.
		if (realLen != -1)
			realLen += indxContentBytes + 2L * Record.SizeOf;
	} // end if (index total count)

	// Closing IVIA footer
	Record footer = new Record(Constants.IVIA, 998, 0L, 0L, realLen, default(FourCC), 0L);
	stream.WriteStruct(footer);

	// The outer header begins 48 bytes before contentStart and holds contentBytes at offset 16, so
	// this patches the −1 written by WriteArchiveStart.
	if (archiveContentStart >= 0L)
		stream.Write64To(checked(archiveContentStart - Record.SizeOf + 16L), realLen);
}


/// Writes a partial PACK header (contentBytes = −1) and returns the stream position of contentStart (= headerStart + 48).
public static long WritePackageStart(Stream stream, ushort contentType, long id, long link)
{
	return stream.WriteStruct(new Record(Constants.PACK, contentType, id, link, -1L, default(FourCC), 0L));
}


/// Seeks back to absAddressOfHeader + 16, writes actual contentBytes = (current − absAddressOfHeader − 48), writes KCAP footer
/// at the end. Returns the footer Record (with Version.Codec = KCAP).
public static Record WritePackageFinish(Stream stream, long absAddressOfHeader, ushort contentType, long id, long link)
{
	// contentEnd is measured from the header start, so it includes the 48-byte header;
	// contentBytes subtracts it again.
	long contentEnd   = checked(stream.Position - absAddressOfHeader);
	long contentBytes = checked(contentEnd - Record.SizeOf);

	// Overwrites the −1 placeholder at header offset 16, then seeks back to the end of the content
	// so the footer follows it.
	stream.Position = checked(absAddressOfHeader + 16);
	stream.Write64(contentBytes);

	Record closing = new Record(Constants.KCAP, contentType, id, link, contentBytes, default(FourCC), 0L);
	stream.Position = checked(absAddressOfHeader + contentEnd);
	stream.WriteStruct(closing);

	return closing;
}


/// Writes a complete PACK package. Returns the Record with Version.Codec updated to KCAP.
/// compression=<c>default</c> and uncompressed=0 denote that the content is not compressed. Otherwise, uncompressed is the unpacked length.
public static Record WritePackage(Stream stream, ushort contentType, long id, long link, byte[] content,
                                  long offset, long length, FourCC compression = default, long uncompressed = 0)
{
	Record r = new Record(Constants.PACK, contentType, id, link, length, compression, uncompressed);
	stream.WriteStruct(r);
	// checked makes an offset or length above int.MaxValue throw rather than wrap when narrowed.
	checked { stream.Write(content, (int)offset, (int)length); }
	r.Version.Codec = Constants.KCAP;
	stream.WriteStruct(r);
	return r;
}


/// <summary>
/// Sets the Identifier on the Record to -1, setting the deleted flag and editing whichever part
/// of the package exists.
/// </summary>
public static void WriteTombstone(Stream stream, long contentAddress, ref Record record)
{
	// Flag bit 1 together with Identifier −1 marks the package deleted; both parts are rewritten
	// in place, so the package keeps its size.
	record.Version.Flags |= 1;
	record.Identifier = -1L;

	EditRecordFields(stream, contentAddress, record);
}

/// Writes Control64, Identifier, and Link to whichever part of the header and footer exists.
public static void EditRecordFields(Stream stream, long contentAddress, Record record)
{
	// The header part carries the PACK codec and the footer part carries KCAP; the codec is
	// changed on this copy only.
	record.Version.Codec = Constants.PACK;
	if (record.IsPackageHeaderRequired)
	{
		stream.Position = checked(contentAddress - Record.SizeOf);
		stream.WriteStruct(record.Version);
		stream.Write64To(checked(contentAddress - Record.SizeOf + 32L), record.Identifier);
		stream.Write64To(checked(contentAddress - Record.SizeOf + 40L), record.Link      );
	}

	// The footer is placed by ContentBytes, so it is edited only when that length is confirmed
	// against the stream; otherwise the write could land outside the package.
	if (record.IsPackageFooterRequired && Reading.ReaderTools.IsValidContentBytes(stream, checked(contentAddress - Record.SizeOf), record))
	{
		record.Version.Codec = Constants.KCAP;

		stream.Position = checked(contentAddress + record.ContentBytes);
		stream.WriteStruct(record.Version);
		stream.Write64To(checked(contentAddress + record.ContentBytes + 32L), record.Identifier);
		stream.Write64To(checked(contentAddress + record.ContentBytes + 40L), record.Link      );
	}
}


/// <summary>
/// The field order here defines the binary layout of a store series entry and must match what
/// readers expect; each scalar takes 8 bytes.
/// </summary>
public static void WriteStoreSeries(
	Stream stream, WriterSeries series, long storeVolumeCount, long seriesId, 
	FourCC dataCodec, FourCC statsCodec)
{
	stream.Write64(seriesId);
	stream.Write64(storeVolumeCount);
	stream.Write64((ushort)series.SampleType);
	
	stream.Write64(series.SampleBytes);

	stream.WriteStruct(series.Block);
	// A zero Xyz is written between the block size and the volume bounds.
	stream.WriteStruct(Xyz.Zero);
	stream.WriteStruct(series.VolumeBounds);

	stream.Write64((uint)dataCodec);
	stream.Write64((uint)statsCodec);

	stream.Write64(0L);
}
/// <summary>
/// The tables tuple is written out of order: Item1 and Item2, then the three counts, then Item3 and
/// Item4.
/// </summary>
public static void WriteStoreVolume(Stream stream, long volume, (long, long, long, long) tables, 
	long uncompressedCount, long compressedCount, long emptyCount)
{
	stream.Write64( volume             );
	stream.Write64( tables.Item1       );
	stream.Write64( tables.Item2       );
	stream.Write64( uncompressedCount  );
	stream.Write64( compressedCount    );
	stream.Write64( emptyCount         );
	stream.Write64( tables.Item3       );
	stream.Write64( tables.Item4       );
}


/// Writes a GROUP node. Returns the assigned Identifier.
public static long WriteGroupNode(IWriterToolsCallbacks writer, string name, long parent, string[] extras)
{
	// Parents below the root identifier, such as 0 or negative, are attached to the root.
	parent = Math.Max(parent, writer.RootId);
	long id = writer.GetNextId();
	using (writer.GetPackageScope(PackageType.Group, id, parent, isPart: false))
		WriteGroupJson(writer.GetContentStream(), id, name, parent, extras);
	return id;
}

/// <summary>
/// Writes an ATTACHED node plus one content package for each keyed item without inline content. Returns the ATTACHED node's Identifier.
/// The items are sorted by key, so their given order doesn't matter.
/// </summary>
/// <param name="writer">A context for constructing the package.</param>
/// <param name="items">Which content to include.</param>
/// <param name="reservedIdOrZero">
/// Zero, or the identifier to assign to this node instead of generating a new one.
/// </param>
/// <param name="parent">
/// The identifier of the node that holds this one; raised to the root identifier if lower.
/// </param>
public static long WriteAttachedNode(IWriterToolsCallbacks writer, IEnumerable<WriterAttachedItem> items, long reservedIdOrZero, long parent)
{
	// Identifiers are then handed out in key order, so the same set of items always gets the same
	// numbering whatever order it was given in.
	WriterAttachedItem[] sorted = items.OrderBy(i => i.Key).ToArray();

	// Only items with a key and no inline content get their own package; a 0 marks an inline or
	// skipped item.
	long[] contentIds = sorted.Select(i => !string.IsNullOrWhiteSpace(i.Key) && i.InlineContent is null
		? writer.GetNextId() // Package content
		: 0L // Inline content
	).ToArray();

	// Content identifiers are taken before the header's identifier, so a new header identifier is
	// always higher than those of its content packages.
	var s = writer.GetContentStream();

	parent = Math.Max(parent, writer.RootId);
	long attachedId = reservedIdOrZero > 0 ? reservedIdOrZero : writer.GetNextId();
	using (writer.GetPackageScope(PackageType.Attached, attachedId, parent, isPart: false))
		WriteAttachedJson(s, attachedId, parent, sorted, contentIds);

	for (int i = 0; i < sorted.Length; i++)
	{
		if (contentIds[i] != 0L)
		{
			var item = sorted[i];
			var type = (PackageType)item.PackagedContentType;

			using var scope = writer.GetPackageScope(type, contentIds[i], attachedId, isPart: true);
			long streamPositionBefore = s.Position;
			item.PackagedContentCallback?.Invoke(item.Key ?? string.Empty, s);
			// A callback that seeks backwards would overwrite bytes that are already written, so
			// the package is abandoned by throwing instead of being committed.
			if (s.Position < streamPositionBefore)
				throw new Exception($"The callback for key '{item.Key}' of attached node #{attachedId} corrupted the writer's target stream.");
			// Only a committed scope is finished; on an exception the scope is disposed without
			// Commit.
			scope.Commit();
		}
	}
	return attachedId;
}

/// Formats the "history" creation event for inclusion in an <c>extras</c> string[] entry. Returns an empty string when <paramref name="agent"/> is null or blank.
public static string FormatCreationHistoryForExtras(string agent, Guid lineage, long referenceId = 0, string[] historyExtras = null)
{
	if (string.IsNullOrWhiteSpace(agent)) return "";

	var sb = new StringBuilder();
	sb.Append(@"""history"":");
	sb.Append( " [ {");
	sb.Append( " \"event\": \"created\"");
	// The agent is inserted without JSON escaping, so quotes or backslashes in it produce an
	// invalid fragment.
	sb.Append($@", ""agent"": ""{agent}""");

	if (Constants.TryGetBuildVersion(out string assemblySdkVersion))
		sb.Append($@", ""PelneNex version"": ""{assemblySdkVersion}""");

	sb.Append($@", ""lineage"": ""{lineage}""");

	var now = DateTime.UtcNow;
	sb.Append(FormattableString.Invariant($@", ""time"": ""{now:yyyy-MM-ddTHH:mm:ssZ}"""));
	sb.Append($@", ""instant"": {now.Ticks}");

	// Keeps only the capital letters of the zone id, so a zone id written in words shrinks to
	// their initials; one letter or none is dropped below.
	string timeZone = string.Join("", TimeZoneInfo.Local.Id.Where(char.IsUpper)); // Uppercase chars of the time zone id
	if (timeZone?.Length >= 2)
		sb.Append($@", ""time zone"": ""{timeZone}""");

	if (referenceId > 0)
		sb.Append($@", ""reference ids"": [{referenceId}]");

	// Each history extra is appended as it stands and must already be a valid "key": value
	// fragment.
	for (int i = 0; i < historyExtras?.Length; i++) sb.Append($", {historyExtras[i]}");
	sb.Append(" } ]");

	return sb.ToString();
}


/// Serializes a GROUP node's JSON body into the stream.
public static void WriteGroupJson(Stream stream, long id, string name, long parent, string[] extras)
{
	using var jw = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
	jw.WriteStartObject();
	jw.WriteString("type", "group");
	jw.WriteString("name", name);
	FinishJson(jw, id, parent, extras, PackageType.Group);
}

/// Serializes an ATTACHED node's JSON header into the stream.
public static void WriteAttachedJson(Stream stream, long id, long parent, WriterAttachedItem[] sorted, long[] contentIds)
{
	using var jw = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
	jw.WriteStartObject();
	jw.WriteString("type", "attached");
	DateTime now = DateTime.UtcNow; // All items get the same time.

	jw.WriteStartArray("items");
	for (int i = 0; i < sorted.Length; i++)
	{
		var item = sorted[i];
		// Items with a blank key are left out of the JSON entirely, though they still appear in
		// the sorted order.
		if (!string.IsNullOrWhiteSpace(item.Key))
		{
			jw.WriteStartObject();
			jw.WriteString("key", item.Key);
			if (!string.IsNullOrWhiteSpace(item.Description))
				jw.WriteString("description", item.Description);
			if (item.InlineContent is not null)
			{
				jw.WriteString("content", item.InlineContent);
				jw.WriteNumber("type", (int)PackageType.AttachedInline);
			}
			else
			{
				// Reaching here with a non-inline item implies a content identifier was assigned
				// in WriteAttachedNode; a 0 means the two lists are out of step.
				if (contentIds[i] <= 0)
					throw new Exception("Missing content id.");
				jw.WriteNumber(Keys.Packaged("content"), contentIds[i]);
				jw.WriteNumber("type", (int)item.PackagedContentType);
			}
			jw.WriteString("time", now.ToString("yyyy-MM-ddTHH:mm:ssZ"));
			jw.WriteEndObject();
		}
	}
	jw.WriteEndArray();

	FinishJson(jw, id, parent, null, PackageType.Attached);
}

/// Writes the JSON content of the STORE package at creation-start time.
public static void WriteStoreJson(Stream stream, IWriterViewerContext cx, long storeJsonId, long storeBinaryId, long offsetOrigin)
{
	using var jw = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
	jw.WriteStartObject();
	jw.WriteString("type", "store");
	jw.WriteNumber(Keys.Packaged("binary"), storeBinaryId);
	jw.WriteNumber("offset origin", offsetOrigin);

	jw.WriteStartArray("series set");
	for (int ci = 0; ci < cx.Viewer.Channels.Length; ci++)
	{
		WriterChannel c = cx.Viewer.Channels[ci];
		for (int li = 0; li < c.Levels.Length; li++)
		{
			// A series identifier of 0 means that channel and level has no series, so it is left
			// out of the series set.
			long seriesId = cx.GetSeriesId(ci, li);
			if (seriesId != 0L)
			{
				WriterSeries l = c.Levels[li];
				jw.WriteStartObject();
				jw.WriteNumber("series", cx.GetSeriesId(ci, li));
				jw.WriteStartObject("format");
				jw.WriteString("sample type", CommonTypeTools.Format(l.SampleType, l.SampleBytes));
				WriteRaw(jw, "block"       , $"[{l.Block.X}, {l.Block.Y}, {l.Block.Z}]");
				WriteRaw(jw, "grid"        , $"[{l.Grid.X}, {l.Grid.Y}, {l.Grid.Z}]");
				WriteRaw(jw, "content size", $"[{l.VolumeBounds.X}, {l.VolumeBounds.Y}, {l.VolumeBounds.Z}]");
				jw.WriteEndObject();
				jw.WriteEndObject();
			}
		}
	}
	jw.WriteEndArray();

	FinishJson(jw, storeJsonId, cx.ViewerId, null, PackageType.Store);
}


/// Serializes a VIEWER node's JSON header into the stream.
public static void WriteViewerJson(Stream stream, IWriterViewerContext cx)
{
	WriterViewer v = cx.Viewer;
	using var jw = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
	jw.WriteStartObject();
	jw.WriteString("type", "viewer");
	jw.WriteString("name", v.Name);
	WriteRaw(jw, "bounds", $"[{v.VolumeBounds.X}, {v.VolumeBounds.Y}, {v.VolumeBounds.Z}]");
	// Axes are written only when the first step is non-zero; a zero step means no axes were given.
	if (Math.Abs(v.VolumeAxesStep.Item1) > 0)
		WriteRaw(jw, "axes", FormattableString.Invariant($"[{v.VolumeAxesStart.Item1}, {v.VolumeAxesStart.Item2}, {v.VolumeAxesStart.Item3}, {v.VolumeAxesStep.Item1}, {v.VolumeAxesStep.Item2}, {v.VolumeAxesStep.Item3}]"));
	if (v.FirstSeries.SeriesAxes?.Length > 0)
	{
		jw.WriteStartArray("series axes");
		foreach (var axis in v.FirstSeries.SeriesAxes) axis.ToJson(jw);
		jw.WriteEndArray();
	}
	if (v.ChannelAxes?.Length is > 0)
	{
		jw.WriteStartArray("channel axes");
		foreach (var axis in v.ChannelAxes) axis.ToJson(jw);
		jw.WriteEndArray();
	}
	jw.WriteStartArray("channels");
	for (int i = 0; i < v.Channels.Length; i++)
		WriteChannelJson(cx, i, jw);
	jw.WriteEndArray();

	FinishJson(jw, cx.ViewerId, cx.ViewerParentId, v.Extras, PackageType.Viewer);
}

/// Writes one channel object of a VIEWER node.
public static void WriteChannelJson(IWriterViewerContext cx, int ci, Utf8JsonWriter jw)
{
	WriterChannel ch = cx.Viewer.Channels[ci];
	long[] seriesIds = ch.Levels.Select((level, li) => cx.GetSeriesId(ci, li)).ToArray();
	jw.WriteStartObject();
	if (!string.IsNullOrWhiteSpace(ch.Name))
		jw.WriteString("name", ch.Name);
	jw.WriteNumber("order", ch.Order);
	jw.WriteString("sample type", CommonTypeTools.Format(ch.SampleType, 1));
	if (seriesIds?.Length > 0)
	{
		// Trailing zero identifiers are trimmed, but zeros between real ones stay; for 5,7,0,0
		// this writes [5,7].
		int count = Array.FindLastIndex(seriesIds, i => i != 0L) + 1;
		seriesIds = seriesIds.Take(count).ToArray();
		jw.WritePropertyName("level ids");
		jw.WriteRawValue("[" + string.Join(',', seriesIds) + "]", skipInputValidation: false);
	}
	if (ch.ColorTable?.Length is > 0)
	{
		jw.WriteStartObject("color table");
		jw.WriteString("name", ch.Color);
		jw.WriteStartArray("stops");
		foreach (ulong s in ch.ColorTable)
			jw.WriteNumberValue(s);
		jw.WriteEndArray();
		jw.WriteEndObject();
	}
	else if (!string.IsNullOrWhiteSpace(ch.Color))
		jw.WriteString("color", ch.Color);

	// A window is written only when it is non-empty, and its curve only when it has at least two
	// points whose x range spans exactly the window.
	if (ch.WindowMin < ch.WindowMax)
	{
		jw.WriteStartArray("window");
		jw.WriteNumberValue(ch.WindowMin);
		jw.WriteNumberValue(ch.WindowMax);
		jw.WriteEndArray();
		
		double[] xs = ch.WindowCurveX ?? [];
		double[] ys = ch.WindowCurveY ?? [];

		if (xs.Length > 1 && xs.Length == ys.Length && xs.First() == ch.WindowMin && xs.Last() == ch.WindowMax)
		{
			jw.WriteStartArray("window curve x");
			foreach (double d in xs) jw.WriteNumberValue(d);
			jw.WriteEndArray();

			jw.WriteStartArray("window curve y");
			foreach (double d in ys) jw.WriteNumberValue(d);
			jw.WriteEndArray();
		}
	}
	WriteExtras(jw, ch.Extras);

	jw.WriteEndObject();
}

/// Serializes a SERIES node's JSON header into the stream.
public static void WriteSeriesJson(Stream stream, WriterSeries series, long seriesId, long parent, int level, long tableBase, long offsetOrigin, long storeBinaryId)
{
	// Each series takes four tables of BlockCount longs each (offsets, byte counts, stats offsets,
	// stats byte counts), so for 10 blocks tableStep is 80 and entries are 320 bytes apart.
	long tableStep = series.BlockCount * sizeof(long);
	long[] tableCol = Enumerable.Range(0, (int)series.Length).Select(i => tableBase + i * tableStep * 4).ToArray();
	long[] offsetOriginCol = { offsetOrigin };
	long[] storeIdCol = { storeBinaryId };
	WriteSeriesJson(stream, series, seriesId, parent, level, tableCol, tableStep, default, default, offsetOriginCol, storeIdCol, null);
}
/// Serializes a SERIES node's JSON header into the stream.
public static void WriteSeriesJson(Stream stream, WriterSeries series, long seriesId, long parent, int level, long[] tableCol, long tableStep, FourCC codec, FourCC statsCodec, long[] offsetOriginCol, long[] storeIdCol, IList<long> colIndex)
{
	// A single table column is shared by all series entries; otherwise there is one entry per
	// column.
	long entries = tableCol.Length == 1 ? series.Length : tableCol.Length;

	// Per-entry columns must hold either one shared value or exactly one value per entry.
	if (offsetOriginCol.Length != 1 && offsetOriginCol.Length != entries    ) throw new ArgumentOutOfRangeException(nameof(offsetOriginCol));
	if (storeIdCol.Length != 1 && storeIdCol.Length != entries              ) throw new ArgumentOutOfRangeException(nameof(storeIdCol));
	{ if (Reading.ReaderTools.CheckStoreMapIndex(colIndex, series.Length, entries) is { } e) throw new ArgumentException(e, nameof(colIndex)); }

	using var jw = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
	jw.WriteStartObject();
	jw.WriteString("type", "series");
	jw.WriteString("sample type"  , CommonTypeTools.Format(series.SampleType, series.SampleBytes));
	jw.WriteNumber("series length", series.Length);
	WriteRaw(jw, "bounds", $"[{series.VolumeBounds.X}, {series.VolumeBounds.Y}, {series.VolumeBounds.Z}]");
	if (Math.Abs(series.VolumeAxesStep.Item1) > 0)
		WriteRaw(jw, "axes", FormattableString.Invariant($"[{series.VolumeAxesStart.Item1}, {series.VolumeAxesStart.Item2}, {series.VolumeAxesStart.Item3}, {series.VolumeAxesStep.Item1}, {series.VolumeAxesStep.Item2}, {series.VolumeAxesStep.Item3}]"));
	if (series.SeriesAxes?.Length > 0)
	{
		jw.WriteStartArray("series axes");
		foreach (var axis in series.SeriesAxes) axis.ToJson(jw);
		jw.WriteEndArray();
	}
	if (series.OverlayAxes?.Length > 0)
	{
		jw.WriteStartArray("overlay axes");
		foreach (var axis in series.OverlayAxes) axis.ToJson(jw);
		jw.WriteEndArray();
	}
	jw.WriteNumber("level", level);
	int seriesLength = (int)series.Length;

	jw.WriteStartObject("store map");
		jw.WriteNumber("count", entries);
		// When all table bases are equal, single-element arrays stand for the whole column.
		if (tableCol.Length > 0 && IsConstant(tableCol))
		{	// This is how to write a list if they're all the same.
			WriteRaw(jw, "offsets table"            , $"[{tableCol[0]}]");
			WriteRaw(jw, "byte counts table"        , $"[{tableCol[0] + tableStep}]");
			WriteRaw(jw, "stats offsets table"      , $"[{tableCol[0] + 2 * tableStep}]");
			WriteRaw(jw, "stats byte counts table"  , $"[{tableCol[0] + 3 * tableStep}]");
		}
		else
		{	// This is how to write the parts explicitly.
			WriteNumberArray(jw, "offsets table"            , tableCol.Select(i => i));
			WriteNumberArray(jw, "byte counts table"        , tableCol.Select(i => i + tableStep));
			WriteNumberArray(jw, "stats offsets table"      , tableCol.Select(i => i + 2 * tableStep));
			WriteNumberArray(jw, "stats byte counts table"  , tableCol.Select(i => i + 3 * tableStep));
		}

		if (codec     .IsValid) WriteRaw(jw, "codec"      , $"[{codec     .Value}]");
		if (statsCodec.IsValid) WriteRaw(jw, "stats codec", $"[{statsCodec.Value}]");
		WriteNumberArray(jw, "offset origin"                 , offsetOriginCol);
		WriteRaw        (jw, "size x"                        , $"[{series.Block.X}]");
		WriteRaw        (jw, "size y"                        , $"[{series.Block.Y}]");
		WriteRaw        (jw, "size z"                        , $"[{series.Block.Z}]");
		WriteNumberArray(jw, "store id"        , storeIdCol);
		// Without an explicit index, more than 8 entries are written as a range string such as
		// "0..9", and 1 to 8 entries are listed in full.
		if (colIndex is not null)
			WriteNumberArray(jw, "index", colIndex);
		else if (seriesLength > 8)
			jw.WriteString(Keys.Ranged("index"), $"0..{seriesLength - 1}");
		else if (seriesLength > 0)
			WriteRaw(jw, "index", "[" + string.Join(',', Enumerable.Range(0, seriesLength)) + "]");
	jw.WriteEndObject();

	FinishJson(jw, seriesId, parent, series.Extras, PackageType.Series);
}


/// Serializes a TIFF node's JSON header into the stream.
public static void WriteTiffJson(Stream stream, long id, long binId, long pageCount, IWriterViewerContext viewerForTiff, string tiffDescriptionOverride)
{
	using var jw = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
	jw.WriteStartObject();
	jw.WriteString("type", "tiff");
	if (tiffDescriptionOverride is null)
		jw.WriteString("metadata", "ome2016");
	// Pages count as volumetric only when a block spans more than one Z plane.
	jw.WriteBoolean("volumetric", viewerForTiff.Viewer.FirstSeries.Block.Z > 1);
	jw.WriteNumber("page count", pageCount);
	jw.WriteNumber(Keys.Packaged("binary"), binId);

	FinishJson(jw, id, viewerForTiff.ViewerId, null, PackageType.Tiff);
}


#region JSON helpers

/// <summary>
/// Common closing operations for most nodes.
/// </summary>
private static void FinishJson(Utf8JsonWriter jw, long id, long parent, string[] extras, PackageType type)
{
	WriteExtras(jw, extras);
	WriteNodeKeys(jw, id, parent, type);
	jw.WriteEndObject();
}
public static void WriteExtras(Utf8JsonWriter jw, string[] extras, Action<int, Exception> onException = null)
{
	for (int i = 0; i < extras?.Length; i++)
	{
		string kv = extras[i];
		try
		{
			// An extra must look like key: rawJson; entries without a colon, or with an empty key
			// or value, are skipped, and invalid JSON goes to onException instead of stopping the
			// loop.
			int colon = kv.IndexOf(':');
			if (colon == -1) continue;
			string k = kv[..colon].Trim(' ', '"');
			string v = kv[(colon+1)..].Trim();
			if (!string.IsNullOrEmpty(k) && !string.IsNullOrEmpty(v))
			{
				using (JsonDocument.Parse(v)) { }
				jw.WritePropertyName(k);
				jw.WriteRawValue(v, skipInputValidation: false);
			}
		}
		catch (Exception x)
		{
			onException?.Invoke(i, x);
		}
	}
}
public static void WriteNodeKeys(Utf8JsonWriter jw, long id, long parent, PackageType type)
{
	jw.WriteNumber("id", id);
	jw.WriteNumber("parent", parent);
	jw.WriteNumber("type code", (int)type);
}


public static void WriteRaw(Utf8JsonWriter jw, string key, string value)
{
	jw.WritePropertyName(key);
	jw.WriteRawValue(value, skipInputValidation: false);
}

public static void WriteNumberArray(Utf8JsonWriter jw, string key, IEnumerable<long> values)
{
	jw.WriteStartArray(key);
	foreach (long v in values)
		jw.WriteNumberValue(v);
	jw.WriteEndArray();
}


/// True if every element equals the first (degenerate arrays of length ≤1 are constant).
public static bool IsConstant(IList<long> list)
{
	if (list is null || list.Count < 2) return true;
	for (int i = 1; i < list.Count; i++)
		if (list[i] != list[0]) return false;
	return true;
}


/// True if elements form a strictly consecutive sequence (stride=1) and there are at least 3 entries.
public static bool IsRange(IList<long> list)
{
	if (list is null || list.Count < 3) return false;
	for (int i = 1; i < list.Count; i++)
		if (list[i] - list[i - 1] != 1) return false;
	return true;
}
#endregion

#region Convenience

public static T CheckContext<T>(IWriterViewerContext context)
	=> context.IsValid && context is T t ? t : throw new ArgumentException(context.IsValid ? $"Expected {typeof(T).Name}, not {context.GetType().Name}." : "Invalid context.");
#endregion

/// <summary>
/// Writes a TIFF binary package and its TIFF node for a viewer.
/// </summary>
/// <param name="writer">The writer callbacks providing identifiers, package scopes and the content stream.</param>
/// <param name="viewerForTiff">The Viewer that this node represents.</param>
/// <param name="tiffDescriptionOverride">Overrides the image description tag of the TIFF. Otherwise, this is the OME/XML string of the first page.</param>
/// <param name="tiffSoftwareAscii">The SOFTWARE tag of the TIFF. Could be null if unspecified.</param>
/// <param name="startOfTiff">The stream position where the TIFF header starts; the offset of the first page directory is written at +8.</param>
/// <param name="isCompressed">Whether the pages describe compressed blocks.</param>
public static void WriteTiff(IWriterToolsCallbacks writer, IWriterViewerContext viewerForTiff, string tiffDescriptionOverride, string tiffSoftwareAscii, long startOfTiff, bool isCompressed)
{
	(int channelCutoff, int levelCutoff) = CheckLevels(viewerForTiff.Viewer);

	// Nothing is written when the first channel or level is not compatible across channels.
	if (channelCutoff < 1 || levelCutoff < 1)
		return;

	// Falls back to a T axis covering the whole series length when the first series axis is not a
	// matching time axis.
	var time = viewerForTiff.Viewer.FirstSeries.SeriesAxesOrDefault.First();
	if (time.Category != AxisCategory.T || time.Count != viewerForTiff.Viewer.FirstSeries.Length)
		time = new Axis(AxisCategory.T, viewerForTiff.Viewer.FirstSeries.Length);

	long id       = writer.GetNextId();
	long binaryId = writer.GetNextId();

	Stream stream = writer.GetContentStream();
	var pages = new List<Common.Tiff.Directory>();
	var levels = new List<int>();
	long offsetOfPageArray;
	using(var scope = writer.GetPackageScope(PackageType.TiffBinary, binaryId, id, isPart: false))
	{
		AddTiffPages(writer, viewerForTiff, channelCutoff, levelCutoff, time.Count, pages, levels, isCompressed);

		// Reserve room for the page directories and continue after it to write the description at a dynamic length.
		offsetOfPageArray = stream.Position;
		// Each page directory takes 356 bytes; the room is reserved now and filled once the pages
		// are linked and the description has been appended.
		stream.Position = checked(offsetOfPageArray + pages.Count * Common.Tiff.Directory.SizeOf);

		var pagesArray = pages.ToArray();
		Common.Tiff.LinkPages(pagesArray, levels, stream, offsetOfPageArray);

		string description = tiffDescriptionOverride ?? GetTiffDescription(viewerForTiff.Viewer, channelCutoff, time);

		pagesArray[0].WriteSoftware   (stream, tiffSoftwareAscii);
		pagesArray[0].WriteDescription(stream, description      );

		// Write the linked page directories into the reserved room, then return to the end.
		long entireNodeEnd = stream.Position;
		stream.Position = offsetOfPageArray;
		stream.Write(System.Runtime.InteropServices.MemoryMarshal.AsBytes(pagesArray.AsSpan()));
		stream.Position = entireNodeEnd;
	}

	using(var scope = writer.GetPackageScope(PackageType.Tiff, id, viewerForTiff.ViewerId, isPart: false))
		WriteTiffJson(stream, id, binaryId, pages.Count, viewerForTiff, tiffDescriptionOverride);

	// The TIFF header's first-directory offset sits at +8; 0 means there are no pages.
	stream.Position = checked(startOfTiff + 8);
	stream.Write64(pages.Count > 0 ? offsetOfPageArray : 0);
}
private static (int channelCutoff, int levelCutoff) CheckLevels(WriterViewer viewer)
{
	WriterChannel[] ch = viewer.Channels;
	WriterSeries    se = viewer.FirstSeries;
	if (!se.IsFormatValid)
		return (0, 0);

	// With single-plane blocks each Z plane becomes its own page, so every channel must have the
	// same plane count to line up.
	long shortZ   = se.Block.Z == 1 ? se.VolumeBounds.Z : 1;
	int  channelCutoff = ch.Length;
	for (int li = 0; li < ch[0].Levels.Length; li++)
		for (int i = 0; i < channelCutoff; i++)
		{
			if (li >= ch[i].Levels.Length)
			{
				if (li > 0)
					return (channelCutoff, li);
				channelCutoff = i;
				continue;
			}
			WriterSeries l = ch[i].Levels[li];
			long layerShortZ = l.Block.Z == 1 ? l.VolumeBounds.Z : 1;
			if (l.SampleType != se.SampleType || !l.IsAlignedWith(ch[0].Levels[li]) || layerShortZ != shortZ)
			{
				// A mismatch on the first level shrinks the channel count; on a later level it
				// cuts off that level and all levels after it.
				if (li > 0)
					return (channelCutoff, li);
				else
					channelCutoff = i;
			}
		}

	return (channelCutoff, ch[0].Levels.Length);
}
private static void AddTiffPages(IWriterToolsCallbacks writer, IWriterViewerContext viewerForTiff, int channelCutoff, int levelCutoff, long timeCount, List<Common.Tiff.Directory> pages, List<int> levels, bool isCompressed)
{
	for (int li = 0; li < levelCutoff; li++)
		for (int ci = 0; ci < channelCutoff; ci++)
		{
			var l = viewerForTiff.Viewer.Channels[ci].Levels[li];

			long blocks     = l.BlockCount;
			long blocksPlane = blocks;               // blocks per TIFF page
			var  planeBounds = l.VolumeBounds;       // bounds per TIFF page

			// Dividing assumes that the blocks of a single-plane level split evenly across the Z
			// planes.
			if (l.Block.Z == 1)                      // single-plane blocks: one page per Z-plane
			{ blocksPlane /= planeBounds.Z; planeBounds.Z = 1; }

			l.SampleType.Deconstruct(out int bits, out bool isFloat);
			var page = new Common.Tiff.Directory(planeBounds, l.Block, (bits + 7) / 8, isFloat, isCompressed);

			for (int t = 0; t < timeCount; t++)
			{
				var (dataTableBase, bytesTableBase) = writer.GetOrWriteTiffTables(viewerForTiff, ci, li, t);

				page.SetTables(dataTableBase, bytesTableBase);
				for (long b = 0; b < blocks;)
				{
					// With one block per page, the page points straight at that block's own table
					// entries.
					if (blocksPlane == 1)
					{
						var (blockOffset, blockBytes) = writer.GetAddressOfBlock(viewerForTiff.GetSeriesId(ci, li), checked(t * blocks + b), false);
						page.SetTables(blockOffset, blockBytes);
						pages.Add(page);
					}
					else
					{
						pages.Add(page);
						// Moves the page's table pointers on by one plane of 8-byte entries for
						// the next page.
						page.IncrementTables(checked(blocksPlane * sizeof(long)));
					}

					levels.Add(li);
					b = checked(b + blocksPlane);
				}
			}
		}
}
/// Generates the OME-XML image description for the first TIFF page of a viewer.
private static string GetTiffDescription(WriterViewer viewer, int channelCutoff, Axis time)
{
	viewer.FirstSeries.SampleType.Deconstruct(out int sampleBits, out bool sampleIsFloat);
	var infoChannels = new (string, string)[channelCutoff];
	for (int i = 0; i < channelCutoff; i++)
	{
		infoChannels[i].Item1 = viewer.Channels[i].Name  ?? $"Channel {i+1}";
		infoChannels[i].Item2 = viewer.Channels[i].Color ?? "#FFFFFF";
	}
	var schema = Common.Ome2016.Start(null);
	Common.Ome2016.AddImage(schema, null, viewer.Name, sampleBits, sampleIsFloat, viewer.VolumeBounds, time.Count, viewer.VolumeAxesStep, time.Step, infoChannels);
	return Common.Ome2016.Finish(schema).ToString();
}



}
