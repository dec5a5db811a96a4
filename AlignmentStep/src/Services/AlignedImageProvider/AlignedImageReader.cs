/*
 * Wraps another image reader and passes every member straight through to it, except the
 * optional-data key "AlignmentResults", which returns an AlignmentResultsProvider. The constructor
 * reuses a provider the source already exposes under that key, so stacked wrappers share one
 * provider and its cache of loaded results. Otherwise it creates a new provider for the source's
 * experiment directory.
 */
using AlignmentStep.Models;
using ImageIO.Models;
using ImageIO.Models.DatasetSize;
using ImageIO.Services.ImageProviders;
using ImageIO.Services.ImageProviders.ImageReaders;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services;
using SoftwareCommon.Services.LogManager;

namespace AlignmentStep.Services.AlignedImageProvider;

/// <summary>
/// Represents an aligned image reader that wraps another image reader and synthesizes alignment information.
/// </summary>
public class AlignedImageReader : IImageReader
{
    private readonly IImageReader _source;
    private readonly AlignmentResultsProvider _alignmentResultsProvider;

    /// <summary>
    /// Initializes a new instance of the <see cref="AlignedImageReader"/> class.
    /// </summary>
    /// <param name="source">The source image reader.</param>
    /// <param name="services">The application services.</param>
    public AlignedImageReader(IImageReader source, AppServices? services)
    {
        _source = source;
        // Reusing the source's provider keeps one cache for the whole chain of readers instead of
        // loading the same results again at each level.
        if (_source.GetOptionalData("AlignmentResults") is AlignmentResultsProvider alignmentResultsProvider)
        {
            _alignmentResultsProvider = alignmentResultsProvider;
            return;
        }

        // The directory is read once here. The provider stays bound to what the source reports at
        // construction time, even if InitializeReading runs later.
        _alignmentResultsProvider = new AlignmentResultsProvider(source.ExperimentDirectory, services);
    }

    /// <inheritdoc />
    public string? Name => _source.Name;

    /// <inheritdoc />
    public string? ExperimentDirectory => _source.ExperimentDirectory;

    /// <inheritdoc />
    public ImageFormat Format => _source.Format;

    /// <inheritdoc />
    public CompressionMethod AssociatedCompression => _source.AssociatedCompression;

    /// <inheritdoc />
    public IDatasetSize DatasetSize => _source.DatasetSize;

    /// <inheritdoc />
    public string? CheckCompatibility(string experimentDirectory)
    {
        return _source.CheckCompatibility(experimentDirectory);
    }

    /// <inheritdoc />
    public void InitializeReading(
        string experimentDirectory,
        bool discoverSize,
        ILogManager logManager,
        string? optionalModifier = null,
        IImageProvider? masterProvider = null)
    {
        // Initialization is only forwarded. The provider loads results on demand when asked for
        // them, not here.
        _source.InitializeReading(experimentDirectory, discoverSize, logManager, optionalModifier, masterProvider);
    }

    /// <inheritdoc />
    public ImageMetadata GetImageMetadata(DatasetPosition datasetPosition)
    {
        return _source.GetImageMetadata(datasetPosition);
    }

    /// <inheritdoc />
    public ITask GetImage(DatasetPosition datasetPosition)
    {
        return _source.GetImage(datasetPosition);
    }

    /// <inheritdoc />
    public bool HasImage(DatasetPosition datasetPosition)
    {
        return _source.HasImage(datasetPosition);
    }

    /// <inheritdoc />
    public object? GetOptionalData(string optionalKey)
    {
        // This check must come before forwarding, so this reader's provider hides any provider
        // further down. When the constructor adopted the source's provider, both are the same
        // object.
        if (optionalKey == "AlignmentResults")
            return _alignmentResultsProvider;

        return _source.GetOptionalData(optionalKey);
    }
}
