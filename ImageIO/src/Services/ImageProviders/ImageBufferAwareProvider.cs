/*
 * Layers an image buffer over an optional backing provider. The buffer answers first, and the
 * backing provider is asked only for positions that the buffer reports as saved. Max-projection
 * and pyramid views are built at construction in the same way, pairing each buffer view with the
 * matching backing view so that every derived view keeps the same buffer-first order.
 */
using System.Linq;
using ImageIO.Services.ImageProviders.ImageBuffer;
using ImageIO.Services.ImageProviders.PyramidProvider;
using System.Collections.Generic;
using ImageIO.Models.DatasetSize;
using ImageIO.Models;
using ImageIO.Utilities;
using SoftwareCommon.Models.Tasks;

namespace ImageIO.Services.ImageProviders;

public class ImageBufferAwareProvider : IImageProvider
{
    private readonly IImageProvider? _imageProvider;
    private readonly IPyramidProvider? _pyramidProvider;
    private readonly Dictionary<string, IImageProvider> _maxProjProviders = [];
    
    public ImageBufferAwareProvider(
        IImageBuffer imageBuffer, 
        IImageProvider? imageProvider)
    {
        this.ImageBuffer = imageBuffer;
        _imageProvider = imageProvider;
        foreach (var maxProjKey in MaxProjectionUtils.MaxProjectionKeys)
        {
            // An entry is made only when the buffer offers that key. The backing view may be null,
            // and the nested provider then answers from its buffer alone.
            if (this.ImageBuffer.GetOptionalData(maxProjKey) is IImageBuffer maxProjImageBuffer)
            {
                var maxProjImageProvider = _imageProvider?.GetOptionalData(maxProjKey) as IImageProvider;
                _maxProjProviders[maxProjKey] = new ImageBufferAwareProvider(
                    maxProjImageBuffer,
                    maxProjImageProvider);
            }
        }
        
        // The buffer's pyramid is the primary in CombinedPyramidProvider, and the backing
        // provider's pyramid, possibly null, serves as the fallback.
        if (this.ImageBuffer.GetOptionalData("Pyramids") is IPyramidProvider pyramidProvider)
        {
            var fallbackPyramidProvider = _imageProvider?.GetOptionalData("Pyramids") as IPyramidProvider;
            _pyramidProvider = new CombinedPyramidProvider(pyramidProvider, fallbackPyramidProvider);
        }
    }
    public IImageBuffer ImageBuffer { get; }
    public IDatasetSize DatasetSize => this.ImageBuffer.DatasetSize;
    public ImageMetadata? GetImageMetadata(DatasetPosition datasetPosition)
    {
        var metadata = this.ImageBuffer.GetImageMetadata(datasetPosition);
        if (metadata != null)
        {
            return metadata;
        }
        
        // A position that is neither in the buffer nor marked saved gives null, so the backing
        // provider is not consulted for it.
        if (this.ImageBuffer.IsSaved(datasetPosition))
        {
            return _imageProvider?.GetImageMetadata(datasetPosition);
        }
        
        return null;
    }
    public ITask? GetImage(DatasetPosition datasetPosition)
    {
        // HasImage is checked before GetImage, so a buffer that has only metadata does not answer
        // the image request.
        if (this.ImageBuffer.HasImage(datasetPosition))
        {
            return this.ImageBuffer.GetImage(datasetPosition);
        }

        if (this.ImageBuffer.IsSaved(datasetPosition))
        {
            return _imageProvider?.GetImage(datasetPosition);
        }
        
        return null;
    }
    public bool HasImage(DatasetPosition datasetPosition)
    {
        if (this.ImageBuffer.HasImage(datasetPosition))
        {
            return true;
        }

        if (this.ImageBuffer.IsSaved(datasetPosition))
        {
            return _imageProvider?.HasImage(datasetPosition) is true;
        }
        
        return false;
    }

    /// <summary>
    /// A max-projection key without a buffer view gives null instead of falling through. Any key
    /// other than those keys and Pyramids also gives null.
    /// </summary>
    public object? GetOptionalData(string optionalKey)
    {
        if (MaxProjectionUtils.MaxProjectionKeys.Contains(optionalKey))
        {
            return _maxProjProviders.GetValueOrDefault(optionalKey);
        }
        if (optionalKey == "Pyramids")
        {
            return _pyramidProvider;
        }
        return null;
    }
}
