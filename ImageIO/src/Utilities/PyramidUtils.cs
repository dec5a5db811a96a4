/*
 * Builds 2D resolution pyramids over a base image and works out how many levels to make and how
 * much each level shrinks X and Y.
 */
using SoftwareCommon.Models.Math;
using ImageIO.Services.ImageProviders.PyramidProvider.Pyramid2DProvider;
using ImageIO.Services.ImageProviders;
using System;
using System.Collections.Immutable;

namespace ImageIO.Utilities;

public static class PyramidUtils
{
    public const string PyramidKey = "Pyramids";
    public const int Pyramid2DDefaultLevelFactor = 2;

    public static Pyramid2DProvider Generate2DPyramidProvider(IImageProvider baseLevelProvider, int levelCount, int levelFactor = Pyramid2DDefaultLevelFactor)
    {
        var pyramidProvider =
            new Pyramid2DProvider(
                ImmutableList.Create([baseLevelProvider]), levelFactor);

        Pyramid2DLevelProvider? prevLevel = null;

        // Levels are added in order, each built from the base provider and the level before it, so
        // level 1 gets a null previous level. A levelCount of 1 or less leaves only the base.
        for (var level = 1; level < levelCount; level++)
        {
            var levelFactor2D = pyramidProvider.GetLevelFactor(level).XY;

            var levelProvider = new Pyramid2DLevelProvider(baseLevelProvider, prevLevel, levelFactor2D);
            pyramidProvider.AddLevelProvider(levelProvider);

            prevLevel = levelProvider;
        }

        return pyramidProvider;
    }

    public static int Get2DPyramidLevelCount(Vector2I imageSize, int levelFactor = Pyramid2DDefaultLevelFactor)
    {
        var levelCount = 1;

        // Divides until neither side exceeds 512, counting the base as a level: 2048×1000 goes to
        // 1024×500 and then 512×250, giving 3 levels.
        while (imageSize.X > 512 || imageSize.Y > 512)
        {
            imageSize /= levelFactor;
            levelCount++;
        }

        return levelCount;
    }

    public static Vector3I Get2DPyramidLevelFactor(int level, double pixelXSize, double pixelYSize, int levelFactor = Pyramid2DDefaultLevelFactor)
    {
        var xFactor = 1;
        var yFactor = 1;

        // Each level multiplies X, Y or both by the factor, whichever leaves the two pixel sizes
        // closest together; ties prefer both, then X. With pixel sizes 1×2 and factor 2, level 1
        // scales only X (sizes become 2×2) and level 2 scales both, giving (4, 2, 1).
        for (var i = 0; i < level; i++)
        {
            var xSize = pixelXSize * levelFactor;
            var ySize = pixelYSize * levelFactor;

            var sizeDiff = Math.Abs(xSize - ySize);
            var xSizeDiffY = Math.Abs(xSize - pixelYSize);
            var ySizeDiffX = Math.Abs(pixelXSize - ySize);

            if (sizeDiff <= xSizeDiffY && sizeDiff <= ySizeDiffX)
            {
                xFactor *= levelFactor;
                yFactor *= levelFactor;

                pixelXSize = xSize;
                pixelYSize = ySize;
            }
            else if (xSizeDiffY <= ySizeDiffX)
            {
                xFactor *= levelFactor;

                pixelXSize = xSize;
            }
            else
            {
                yFactor *= levelFactor;

                pixelYSize = ySize;
            }
        }

        return (xFactor, yFactor, 1);
    }
}
