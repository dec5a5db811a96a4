using System.Buffers;
using PelneNex.Common;

namespace PelneNex.Writing;

/// <summary>
/// A do nothing archive implementation with minimal function. IDs are assigned consecutively starting at 1 (the ID of the archive itself).
/// <see cref="TryFlush"/> always returns true. <see cref="GetAddressOfBlock"/> always returns negative values.
/// </summary>
public class MockArchiveWriter : IArchiveWriter
{
    /// <summary>
    /// Context returned by AddViewer; it is always valid, and its series IDs are fixed when the
    /// context is built rather than looked up later.
    /// </summary>
    private sealed class MockContext : IWriterViewerContext
    {
        public bool IsValid => true;
        public WriterViewer Viewer { get; set; }
        public long ViewerId { get; set; }
        public long ViewerParentId { get; set; }
        internal long[][] SeriesIds { get; init; } = Array.Empty<long[]>();
        /// <summary>
        /// Only the outer array is sized here, one slot per channel; AddViewer fills each channel's
        /// level array before handing the context out.
        /// </summary>
        public MockContext(WriterViewer viewer) { Viewer = viewer; SeriesIds = new long[viewer.Channels.Length][]; }
        public long GetSeriesId(int channel, int level) => SeriesIds[channel][level];
    }

    /// <summary>
    /// Starts at 2 because 1 is taken by RootId, so the first ID handed out is 2, then 3, 4 and so
    /// on.
    /// </summary>
    private long NextId = 2;

    /// <summary>Gets or sets the optional string to use as TIFF software for testing.</summary> 
    public string? TiffSoftwareAscii { get; set; }

    /// <summary>Gets or sets the optional string to use as TIFF description for testing.</summary>
    public string? TiffDescriptionOverride { get; set; }

    /// <summary>
    /// Always 1. The root node is not actually stored anywhere.
    /// </summary>
    public long RootId => 1;

    /// <inheritdoc/>
    public long GetNextId() => NextId++;

    /// <inheritdoc/>
    public void Dispose() { }

    /// <inheritdoc/>
    public IArchiveWriter StartArchive(string name, string[]? extras) => this;

    /// <inheritdoc/>
    public long WriteGroup(string name, long parent, string[]? extras) => GetNextId();

    /// <inheritdoc/>
    public long WriteAttached(IEnumerable<WriterAttachedItem> items, long reservedIdOrZero, long parent) =>
        reservedIdOrZero > 0 ? reservedIdOrZero : GetNextId();

    /// <inheritdoc/>
    public IWriterViewerContext AddViewer(WriterViewer viewer, long reservedIdOrZero, long parent)
    {
        // Each valid level gets one consecutive ID in channel-then-level order; a viewer with two
        // channels of two levels each uses four IDs.
        var result = new MockContext(viewer);
        for (int c = 0; c < result.SeriesIds.Length; ++c)
        {
            // The level arrays are sized from the viewer as it is now; later changes to the
            // viewer's channels or levels are not reflected here.
            result.SeriesIds[c] = new long[viewer.Channels[c].Levels.Length];
            // Levels that fail IsFormatValid get 0 and use no ID, so the IDs of the levels after
            // them stay consecutive.
            for (int r = 0; r < result.SeriesIds[c].Length; ++r)
                result.SeriesIds[c][r] = viewer.Channels[c].Levels[r].IsFormatValid ? GetNextId() : 0;
        }
        // The reserved ID and parent are ignored, so the context's ViewerId and ViewerParentId
        // stay 0.
        return result;
    }

    /// <inheritdoc/>
    public void UpdateViewer(IWriterViewerContext context, WriterViewer replacement) { }

    /// <inheritdoc/>
    public void WriteBlock(long series, long block, ReadOnlySpan<byte> voxels, bool isVoxelsCompressed, ReadOnlySpan<byte> stats, bool isStatsCompressed) { }

    /// <inheritdoc/>
    public (long BlockOffset, long BlockBytes) GetAddressOfBlock(long series, long block, bool stats) => (-1, -1);

    /// <inheritdoc/>
    public bool TryFlush(long expectedBytes = 0) => true;
}
