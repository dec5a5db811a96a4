using System.Collections.Immutable;
using ImageIO.Models;
using ImageIO.Services.ImageProviders;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;

namespace ImageIO.Services.ImageWriters;

/// <summary>
/// Writes an experiment: Initialize once, then per image Clear and InitializeWriting, and run
/// Tasks. The string results are null on success, otherwise the error.
/// </summary>
public interface IImageWriter : IDisposable
{
    IImageProvider Source { get; }
    string ExperimentDirectory { get; }
    /// <summary>
    /// The tasks that write the image set up by the last InitializeWriting.
    /// </summary>
    IImmutableList<ITask> Tasks { get; }

    string? Initialize(string experimentDirectory, CompressionMethod compression);

    /// <summary>
    /// Deletes what an earlier run wrote for the image; with <paramref name="skipData"/> only the
    /// listed optional data.
    /// </summary>
    string? Clear(string settingsProfile, string position, IImmutableList<string> associatedOptionalData,
        string? optionalModifier = null, bool skipData = false);

    /// <summary>
    /// Plans the writing of one time point of one image, with the optional data listed in
    /// <paramref name="associatedOptionalData"/> ("Pyramids", "Histograms", "TiffOffsets").
    /// </summary>
    string? InitializeWriting(IImageProvider source, int timePoint, string? settingsProfile, string position,
        IImmutableList<int> channels, IImmutableList<string> associatedOptionalData, string? optionalModifier = null,
        bool skipData = false);

    /// <summary>
    /// The tile edge the writer prefers for an image, or null for no tiling.
    /// </summary>
    int? GetTileSize(Vector3I imageSize, int bytesPerPixel, bool isMultiTile);

    long EstimateRawSize(int width, int height, int planes, int tiles, int channels, int views, int bytesPerPixel,
        bool hasPyramids);
}
