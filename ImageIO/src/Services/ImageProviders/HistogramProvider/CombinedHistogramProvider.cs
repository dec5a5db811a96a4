/*
 * Chains several histogram providers and returns the histogram task from the first one, in list
 * order, that supplies a non-null task. It returns null if none of them does.
 */
using ImageIO.Models;
using SoftwareCommon.Models.Tasks;
using System.Collections.Immutable;

namespace ImageIO.Services.ImageProviders.HistogramProvider;

public class CombinedHistogramProvider : IHistogramProvider
{
    private readonly IImmutableList<IHistogramProvider> _histogramProviders;

    public CombinedHistogramProvider(
        IImmutableList<IHistogramProvider> histogramProviders)
    {
        _histogramProviders = histogramProviders;
    }

    public ITask GetHistogram(DatasetPosition datasetPosition)
    {
        foreach (var histogramProvider in _histogramProviders)
        {
            // Null entries in the list are skipped, and earlier providers take priority over later
            // ones.
            if (histogramProvider?.GetHistogram(datasetPosition) is { } histogramTask)
                return histogramTask;
        }

        // The return type is non-nullable, but callers must still handle a null task.
        return null!;
    }
}
