namespace PelneNex.Writing;

/// <summary>
/// Writes one archive: groups, attached items, viewers with their series, and the blocks and block stats of the series.
/// </summary>
public interface IArchiveWriter : IDisposable
{
    #region Properties

    /// <summary>
    /// Gets or sets the TIFF software tag. When set, flushing also lays out the archive's first viewer as BigTIFF pages.
    /// </summary>
    string? TiffSoftwareAscii { get; set; }

    /// <summary>
    /// Gets or sets the TIFF image description of the first page; otherwise an OME-XML description is written.
    /// </summary>
    string? TiffDescriptionOverride { get; set; }

    /// <summary>
    /// Gets the identifier of the archive's root group.
    /// </summary>
    long RootId { get; }

    #endregion

    /// <summary>
    /// Gets a reserved identifier for use in this archive.
    /// </summary>
    long GetNextId();

    /// <summary>
    /// Starts the archive and writes its root group. Must be called once, before any other write.
    /// </summary>
    IArchiveWriter StartArchive(string name, string?[]? extras);

    /// <summary>
    /// Writes a group node and returns its identifier.
    /// </summary>
    long WriteGroup(string name, long parent, string?[]? extras);

    /// <summary>
    /// Writes an attached node with its content packages and returns its identifier.
    /// </summary>
    long WriteAttached(IEnumerable<WriterAttachedItem> items, long reservedIdOrZero, long parent);

    /// <summary>
    /// Adds a viewer and assigns identifiers to its valid series.
    /// </summary>
    IWriterViewerContext AddViewer(WriterViewer viewer, long reservedIdOrZero, long parent);

    /// <summary>
    /// Replaces the metadata of a viewer added before.
    /// </summary>
    void UpdateViewer(IWriterViewerContext context, WriterViewer replacement);

    /// <summary>
    /// Writes the voxels and/or stats of one block; <paramref name="block"/> counts the blocks of all volumes of the series.
    /// </summary>
    void WriteBlock(long seriesId, long block, ReadOnlySpan<byte> voxels, bool isVoxelsCompressed, ReadOnlySpan<byte> stats, bool isStatsCompressed);

    /// <summary>
    /// Gets the stream address and byte count of a block's voxels or stats.
    /// </summary>
    (long BlockOffset, long BlockBytes) GetAddressOfBlock(long seriesId, long block, bool isStats);

    /// <summary>
    /// Writes the metadata, the TIFF pages and the index so that the archive is complete as it stands.
    /// Returns false when the archive was not started.
    /// </summary>
    bool TryFlush(long expectedBytes = 0);
}
