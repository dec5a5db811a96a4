using ImageIO.Models;
using SoftwareCommon.Services.LogManager;

namespace ImageIO.Services.ImageProviders.ImageReaders;

/// <summary>
/// An image provider that reads an experiment folder. Readers are created through Activator, so
/// each needs a public parameterless constructor.
/// </summary>
public interface IImageReader : IImageProvider
{
    string? Name { get; }
    string? ExperimentDirectory { get; }
    ImageFormat Format { get; }
    CompressionMethod AssociatedCompression { get; }

    /// <summary>
    /// Null when the reader can open the folder, otherwise the reason it cannot.
    /// </summary>
    string? CheckCompatibility(string experimentDirectory);

    /// <summary>
    /// Without <paramref name="discoverSize"/>, the dataset size is taken from
    /// <paramref name="masterProvider"/>. <paramref name="optionalModifier"/> reads the optional data
    /// of that name (e.g. "MaxX") instead of the images.
    /// </summary>
    void InitializeReading(string experimentDirectory, bool discoverSize, ILogManager logManager,
        string? optionalModifier = null, IImageProvider? masterProvider = null);
}
