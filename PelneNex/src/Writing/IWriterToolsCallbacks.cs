namespace PelneNex.Writing;

/// <summary>
/// What <see cref="WriterTools"/> needs from an archive writer: identifiers, the content stream, package scopes and block tables.
/// </summary>
public interface IWriterToolsCallbacks
{
    /// <summary>
    /// An open package; disposing it finishes the package, or drops it while it is uncommitted.
    /// </summary>
    interface IPackageScope : IDisposable
    {
        /// <summary>
        /// Gets or sets whether the package is dropped on dispose.
        /// </summary>
        bool Uncommitted { get; set; }

        /// <summary>
        /// Keeps the package when the scope is disposed.
        /// </summary>
        void Commit() => Uncommitted = false;
    }

    /// <summary>
    /// Gets the identifier of the archive's root group.
    /// </summary>
    long RootId { get; }

    /// <summary>
    /// Gets a reserved identifier for use in this archive.
    /// </summary>
    long GetNextId();

    /// <summary>
    /// Gets the stream that package content is written to.
    /// </summary>
    Stream GetContentStream();

    /// <summary>
    /// Opens a package; a part (<paramref name="isPart"/>) starts uncommitted and is kept only after <see cref="IPackageScope.Commit"/>.
    /// </summary>
    IPackageScope GetPackageScope(PackageType type, long id, long parent, bool isPart);

    /// <summary>
    /// Gets the stream addresses of the block offsets table and the block byte counts table of one volume of a series.
    /// </summary>
    (long, long) GetOrWriteTiffTables(IWriterViewerContext cx, int channel, int level, long volume);

    /// <summary>
    /// Gets the stream address and byte count of a block's voxels or stats.
    /// </summary>
    (long BlockOffset, long BlockBytes) GetAddressOfBlock(long seriesId, long block, bool isStats);
}
