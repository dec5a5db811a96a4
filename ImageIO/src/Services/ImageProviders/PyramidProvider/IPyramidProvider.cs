/*
 * Contract for pyramid levels. The default BaseLevelProvider is level 0, so implementations need
 * only supply GetLevelProvider.
 */
using SoftwareCommon.Models.Math;

namespace ImageIO.Services.ImageProviders.PyramidProvider;

public interface IPyramidProvider
{
    int GetLevelCount(string settingsProfile, string position);
    Vector3I GetLevelFactor(int level);
    IImageProvider? GetLevelProvider(int level);
    IImageProvider? BaseLevelProvider => GetLevelProvider(0);
}
