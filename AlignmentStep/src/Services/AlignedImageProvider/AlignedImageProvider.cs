/*
 * Wraps another image provider and passes its size, metadata and images through unchanged, adding
 * alignment results and a pyramid view whose levels are wrapped the same way. The alignment
 * results come from the source's optional data when it has them, or are otherwise built from the
 * experiment directory. Every pyramid level wrapper gets that same results instance through the
 * private constructor. GetOptionalData answers the two alignment keys itself and forwards any
 * other key to the source.
 */
using ImageIO.Models.DatasetSize;
using ImageIO.Models;
using SoftwareCommon.Models.Tasks;
using ImageIO.Services.ImageProviders;
using SoftwareCommon.Services;
using ImageIO.Services.ImageProviders.PyramidProvider;

namespace AlignmentStep.Services.AlignedImageProvider;

public class AlignedImageProvider : IImageProvider
{
    private readonly IImageProvider _source;
    private readonly AlignmentResultsProvider _alignmentResultsProvider;

    private IPyramidProvider? _pyramidProvider;

    public AlignedImageProvider(IImageProvider source, string experimentDirectory, AppServices services)
    {
        _source = source;

        // Reusing the source's results keeps a single instance when providers are stacked, instead
        // of building a second one.
        if (_source.GetOptionalData("AlignmentResults") is AlignmentResultsProvider alignmentResultsProvider)
        {
            _alignmentResultsProvider = alignmentResultsProvider;
        }
        else
        {
            _alignmentResultsProvider = new AlignmentResultsProvider(experimentDirectory, services);
        }

        InitPyramidProvider();
    }

    /// <summary>
    /// Called from the pyramid mapping so each level shares the parent's results rather than
    /// looking them up again.
    /// </summary>
    private AlignedImageProvider(IImageProvider source, AlignmentResultsProvider alignmentResultsProvider)
    {
        _source = source;
        _alignmentResultsProvider = alignmentResultsProvider;

        InitPyramidProvider();
    }

    private void InitPyramidProvider()
    {
        // If the source offers no pyramids, _pyramidProvider stays null, so asking for "Pyramids"
        // returns null.
        if (_source.GetOptionalData("Pyramids") is IPyramidProvider sourcePyramidProvider)
        {
            _pyramidProvider = new MappedPyramidProvider(
                sourcePyramidProvider,
                this,
                (levelProvider, level) => new AlignedImageProvider(levelProvider, _alignmentResultsProvider));
        }
    }

    public IDatasetSize DatasetSize => _source.DatasetSize;

    public ImageMetadata GetImageMetadata(DatasetPosition datasetPosition) => _source.GetImageMetadata(datasetPosition);

    public ITask? GetImage(DatasetPosition datasetPosition) => _source.GetImage(datasetPosition);

    public bool HasImage(DatasetPosition datasetPosition) => _source.HasImage(datasetPosition);

    public object? GetOptionalData(string optionalKey)
    {
        if (optionalKey == "AlignmentResults")
        {
            return _alignmentResultsProvider;
        }
        else if (optionalKey == "Pyramids")
        {
            return _pyramidProvider;
        }
        return _source.GetOptionalData(optionalKey);
    }
}
