using ImageIO.Models;

namespace ImageIO.Services.ImageProviders.ImageBuffer;

/// <summary>
/// An image provider filled during acquisition. Versions let viewers notice new experiments,
/// acquired images and saved images; saved positions may be dropped from the buffer.
/// </summary>
public interface IImageBuffer : IImageProvider
{
    string UniqueName { get; }
    /// <summary>
    /// Metadata of the image being acquired.
    /// </summary>
    ImageMetadata? Metadata { get; }
    int ExperimentVersion { get; }
    int ImageAcquisitionVersion { get; }
    int ImageSavedVersion { get; }

    /// <summary>
    /// -1 when the position holds no versioned image.
    /// </summary>
    int GetImageVersion(DatasetPosition datasetPosition);
    /// <summary>
    /// Copies the image into <paramref name="imageData"/>; false when the buffer lacks it.
    /// </summary>
    bool GetImage(DatasetPosition datasetPosition, byte[] imageData);
    int GetAcquiredImageCount(int channel);
    bool HasAcquiredAllImages();
    DatasetPosition? GetLastAcquired(int view);
    bool IsSaved(DatasetPosition datasetPosition);
    void SetSave(DatasetPosition datasetPosition);
    int GetSavedImageCount(int channel);
}
