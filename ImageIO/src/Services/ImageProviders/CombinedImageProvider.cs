/*
 * Presents several image providers as one: each query walks the list in order and the first
 * provider that has metadata or the image answers, so earlier entries take precedence over later
 * ones. Null entries in the list are skipped, and the dataset size is taken from the first entry.
 */
using System;
using SoftwareCommon.Models.Tasks;
using System.Collections.Immutable;
using ImageIO.Services.ImageProviders.PyramidProvider;
using ImageIO.Models.DatasetSize;
using ImageIO.Models;
using ImageIO.Utilities;

namespace ImageIO.Services.ImageProviders;

public class CombinedImageProvider(IImmutableList<IImageProvider> imageProviders) : IImageProvider
{
    /// <summary>
    /// An empty list is rejected at construction, since DatasetSize reads entry zero.
    /// </summary>
    private readonly IImmutableList<IImageProvider> _imageProviders =
        imageProviders.Count is 0
            ? throw new ArgumentException("At least one image provider must be provided.", nameof(imageProviders))
            : imageProviders;

    public IDatasetSize DatasetSize => _imageProviders[0].DatasetSize;
    
    public ImageMetadata? GetImageMetadata(DatasetPosition datasetPosition)
    {
        foreach (var imageProvider in _imageProviders)
        {
            var metadata = imageProvider?.GetImageMetadata(datasetPosition);
            if (metadata != null)
            {
                return metadata;
            }
        }
        
        return null;
    }

    public ITask? GetImage(DatasetPosition datasetPosition)
    {
        foreach (var imageProvider in _imageProviders)
        {
            if (imageProvider != null)
            {
                // HasImage is checked first so that a provider lacking the position does not stop
                // the search; GetImage is called only on the first provider that reports the
                // image.
                if (imageProvider.HasImage(datasetPosition))
                {
                    return imageProvider.GetImage(datasetPosition);
                }
            }
        }
        
        return null;
    }

    public bool HasImage(DatasetPosition datasetPosition)
    {
        foreach (var imageProvider in _imageProviders)
        {
            if (imageProvider?.HasImage(datasetPosition) is true)
            {
                return true;
            }
        }
        
        return false;
    }

    /// <summary>
    /// Returns null for every key, so pyramids and max projections of the inner providers are not
    /// exposed through the combination.
    /// </summary>
    public object? GetOptionalData(string optionalKey)
    {
        return null;
    }
}
