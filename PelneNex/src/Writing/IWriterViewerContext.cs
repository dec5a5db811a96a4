namespace PelneNex.Writing;

/// <summary>
/// A resolved handle on an active viewer context that details how overlays are linked to resource series.
/// </summary>
public interface IWriterViewerContext
{
    #region Properties

    /// <summary>
    /// Gets whether this viewer context is still valid.
    /// </summary>
    bool IsValid { get; }

    /// <summary>
    /// Gets the associated <see cref="WriterViewer"/>.
    /// </summary>
    WriterViewer Viewer { get; }

    /// <summary>
    /// Gets the unique ID for this viewer.
    /// </summary>
    long ViewerId { get; }

    /// <summary>
    /// Gets the associated viewer's parent group ID.
    /// </summary>
    long ViewerParentId { get; }

    #endregion

    /// <summary>
    /// Gets the IDs for each level of the given <paramref name="channel"/>. Each will be non-zero if the series
    /// is valid and is in use by the viewer, or 0 if the series has invalid properties and will be removed by Bralelor on load.
    /// </summary>
    /// <param name="channel">The index of the <see cref="WriterViewer.Channels"/> to get levels for.</param>
    /// <returns>An array of level IDs.</returns>
    long[]? GetLevelIds(int channel) =>
        Enumerable.Range(0, Viewer.Channels[channel].Levels.Length)
            .Select(i => GetSeriesId(channel, i)).ToArray();

    /// <summary>
    /// Gets the series Id for the given channel level. The ID will be non-zero if the series is valid and is
    /// in use by the viewer, or 0 if the series has invalid properties and will be removed by Bralelor on load.
    /// </summary>
    /// <param name="channel">The index of the <see cref="WriterViewer.Channels"/>.</param>
    /// <param name="level">The index of the <see cref="WriterChannel.Levels"/>.</param>
    /// <returns>The series Id for the channel's level, if valid.</returns>
    long GetSeriesId(int channel, int level);
}
