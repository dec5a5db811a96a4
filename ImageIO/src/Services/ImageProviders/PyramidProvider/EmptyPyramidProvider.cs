/*
 * Describes a pyramid with one full-resolution level. It always reports one level and unit scale
 * factors, and returns the base provider for any level index.
 */
using ImageIO.Services.ImageProviders;
using SoftwareCommon.Models.Math;

namespace ImageIO.Services.ImageProviders.PyramidProvider;

public class EmptyPyramidProvider(IImageProvider baseProvider) : IPyramidProvider
{
    private readonly IImageProvider _baseProvider = baseProvider;

    public int GetLevelCount(string settingsProfile, string position)
    {
        return 1;
    }

    public Vector3I GetLevelFactor(int level)
    {
        return (1, 1, 1);
    }

    public IImageProvider GetLevelProvider(int level)
    {
        return _baseProvider;
    }
}
