/*
 * Pairs a primary pyramid with an optional secondary one. Level count and factors come from the
 * primary alone, and each level's provider combines the two pyramids' providers at the same index.
 * Level providers are created on demand, in order, and kept in a list guarded by a lock, so
 * concurrent callers share one provider per level.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Reflection.Metadata;
using ImageIO.Models.DatasetSize;
using ImageIO.Services.ImageProviders.ImageBuffer;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using System.Collections.Generic;
using ImageIO.Models;

namespace ImageIO.Services.ImageProviders.PyramidProvider;

public class CombinedPyramidProvider(
    IPyramidProvider masterPyramidProvider,
    IPyramidProvider? slavePyramidProvider) : IPyramidProvider
{
    private readonly IPyramidProvider _masterPyramidProvider = masterPyramidProvider;
    private readonly IPyramidProvider? _slavePyramidProvider = slavePyramidProvider;
    private readonly List<IImageProvider> _levelProviders = [];
    private readonly object _lockObject = new();
    
    public int GetLevelCount(string settingsProfile, string position)
    {
        return _masterPyramidProvider.GetLevelCount(settingsProfile, position);
    }

    public Vector3I GetLevelFactor(int level)
    {
        return _masterPyramidProvider.GetLevelFactor(level);
    }

    public IImageProvider? GetLevelProvider(int level)
    {
        if (level < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(level), "Level index is out of range.");
        }

        lock (_lockObject)
        {
            // Builds every missing level from the current count up to the requested one, so list
            // index always equals level. Example: with two cached levels, a request for level 4
            // builds levels 2, 3 and 4. If the primary has no provider at some level, null is
            // returned and nothing from that level onward is cached.
            while (level >= _levelProviders.Count)
            {
                var masterProvider = _masterPyramidProvider.GetLevelProvider(_levelProviders.Count);
                if (masterProvider == null)
                {
                    return null;
                }
                var slaveProvider = _slavePyramidProvider?.GetLevelProvider(_levelProviders.Count);
                IImageProvider combinedProvider;
                // A buffer-backed primary level gets buffer-first behaviour with the secondary as
                // fallback. Otherwise both are queried in order with the primary first, and a null
                // secondary is skipped by CombinedImageProvider.
                if (masterProvider is IImageBuffer masterImageBuffer)
                {
                    combinedProvider = new ImageBufferAwareProvider(masterImageBuffer, slaveProvider);
                }
                else
                {
                    var provider = new IImageProvider?[] { masterProvider, slaveProvider };
                    combinedProvider = new CombinedImageProvider(provider.ToImmutableList());
                }
                _levelProviders.Add(combinedProvider);
            }
            
            return _levelProviders[level];
        }
    }
}
