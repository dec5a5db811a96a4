namespace PelneNex.Reading;

/// <summary>
/// Reads one archive: its package tree, node JSON, viewers, and the blocks and block stats of their series.
/// </summary>
public interface IArchiveReader : IDisposable
{
    /// <summary>
    /// Gets the format version of the archive.
    /// </summary>
    int GetVersion();

    /// <summary>
    /// Gets the root group with its tree of child packages.
    /// </summary>
    ReaderPackage GetRoot();

    /// <summary>
    /// Parses the JSON content of a node package.
    /// </summary>
    IReaderJsonObject ReadJson(ReaderPackage package);

    /// <summary>
    /// Reads a viewer node with the series of each channel level.
    /// </summary>
    ReaderViewer ReadViewer(ReaderPackage package);

    /// <summary>
    /// Reads the uncompressed voxels of a block; <paramref name="blockIndex"/> counts the blocks of all volumes of the series.
    /// </summary>
    void ReadBlock(ReaderSeries series, long blockIndex, Span<byte> buffer);

    /// <summary>
    /// Reads the stats of a block.
    /// </summary>
    BlockStats ReadStats(ReaderSeries series, long blockIndex);
}
