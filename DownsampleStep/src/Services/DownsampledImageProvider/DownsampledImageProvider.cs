/*
 * Presents a source image provider as a downsampled copy of it. Each requested position becomes a
 * DownsampleImageTask, which is built on first request and cached per position. When all three
 * factors are 1, dataset size and image calls go straight to the source. The constructor also
 * wraps the source's optional pyramid and max projection providers, so that they are downsampled
 * the same way and GetOptionalData can return them.
 */
using System.Collections.Concurrent;
using System.Linq;
using DownsampleStep.Models.Settings;
using DownsampleStep.Services.DownsampledImageProvider.Models;
using ImageIO.Models;
using ImageIO.Models.DatasetSize;
using ImageIO.Services.ImageProviders;
using ImageIO.Services.ImageProviders.PyramidProvider;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;

namespace DownsampleStep.Services.DownsampledImageProvider;

public partial class DownsampledImageProvider : IImageProvider
{
    #region Constructors
    /// <summary>
    /// Settings carry one XY factor, so it is used for both X and Y.
    /// </summary>
    public DownsampledImageProvider(IImageProvider sourceProvider, DownsampleStepSettings settings) :
        this(sourceProvider, (settings.DownsamplingFactorXY, settings.DownsamplingFactorXY, settings.DownsamplingFactorZ))
    { }

    private DownsampledImageProvider(IImageProvider sourceProvider, Vector3I downsamplingFactors)
    {
        _downsamplingFactors = downsamplingFactors;
        _sourceProvider = sourceProvider;

        if (_downsamplingFactors is (1, 1, 1))
        {
            // If all values are 1 so the downfactor is irrelevant.
            DatasetSize = _sourceProvider.DatasetSize;
        }
        else
        {
            // When the factors are not all 1, the size is reported through a wrapper that holds
            // the factors.
            DatasetSize = new DownsampledDatasetSize(_downsamplingFactors, _sourceProvider.DatasetSize);
        }

        // Pyramids
        if (_sourceProvider.GetOptionalData("Pyramids") is IPyramidProvider sourcePyramidProvider)
        {
            // Each pyramid level gets its own downsampled provider with the same factors.
            _pyramidProvider = new MappedPyramidProvider(
                sourcePyramidProvider,
                this,
                (levelProvider, level) => new DownsampledImageProvider(levelProvider, _downsamplingFactors)
                );
        }

        // Max projections
        if (_sourceProvider.GetOptionalData("MaxX") is IImageProvider sourceXProvider)
        {
            // For the X projection, its X factor takes the Z factor's value and Z becomes 1; for
            // example, factors (2,2,4) become (4,2,1).
            _maxProjXProvider = new DownsampledImageProvider(sourceXProvider, _downsamplingFactors with { X = _downsamplingFactors.Z, Z = 1 });
        }

        if (_sourceProvider.GetOptionalData("MaxY") is IImageProvider sourceYProvider)
        {
            _maxProjYProvider = new DownsampledImageProvider(sourceYProvider, _downsamplingFactors with { Y = _downsamplingFactors.Z, Z = 1 });
        }

        if (_sourceProvider.GetOptionalData("MaxZ") is IImageProvider sourceZProvider)
        {
            // The Z projection keeps the XY factors and is not reduced along Z.
            _maxProjZProvider = new DownsampledImageProvider(sourceZProvider, _downsamplingFactors with { Z = 1 });
        }
    }
    #endregion Constructors


    #region Fields
    private readonly Vector3I _downsamplingFactors;
    private readonly ConcurrentDictionary<DatasetPosition, ImageMetadata?> _cachedMetadata = new();
    /// <summary>
    /// A position maps to null in this cache only if a null was stored; GetImage stores only tasks
    /// it built.
    /// </summary>
    private readonly ConcurrentDictionary<DatasetPosition, ITask?> _cachedTasks = new();
    private readonly IImageProvider _sourceProvider;
    private readonly IPyramidProvider? _pyramidProvider;
    private readonly IImageProvider? _maxProjXProvider;
    private readonly IImageProvider? _maxProjYProvider;
    private readonly IImageProvider? _maxProjZProvider;
    #endregion Fields


    #region Properties
    public IDatasetSize DatasetSize { get; set; }
    #endregion Properties


    #region Method
    public ITask? GetImage(DatasetPosition datasetPosition)
    {
        if (_cachedTasks.TryGetValue(datasetPosition, out var task))
        {
            // A cached task is reused, so repeated calls for one position return the same object.
            return task;
        }

        var metadata = GetImageMetadata(datasetPosition);
        // Positions without metadata have no image.
        if (metadata == null) return null;

        if (_downsamplingFactors is (1, 1, 1))
        {
            // Pass-through tasks are not cached; each call asks the source again.
            return _sourceProvider.GetImage(datasetPosition);
        }

        task = new DownsampleImageTask(metadata, _sourceProvider, _downsamplingFactors, datasetPosition);
        _cachedTasks[datasetPosition] = task;
        return task;
    }

    public bool HasImage(DatasetPosition datasetPosition)
    {
        if (_downsamplingFactors is (1, 1, 1))
        {
            return _sourceProvider.HasImage(datasetPosition);
        }

        // False when there is no task, or when the result is not a downsampled task.
        if (GetImage(datasetPosition) is not DownsampleImageTask task)
        {
            return false;
        }

        // True only if every source position the task reads exists in the source.
        return task.PrerequisitePositions.All(_sourceProvider.HasImage);
    }

    /// <summary>
    /// These keys match the ones read from the source in the constructor, so each returns null when
    /// the source offered none.
    /// </summary>
    public object? GetOptionalData(string optionalKey)
    {
        if (optionalKey == "Pyramids")
        {
            return _pyramidProvider;
        }

        if (optionalKey == "MaxX")
        {
            return _maxProjXProvider;
        }

        if (optionalKey == "MaxY")
        {
            return _maxProjYProvider;
        }

        if (optionalKey == "MaxZ")
        {
            return _maxProjZProvider;
        }

        return null;
    }
    #endregion Method
}
