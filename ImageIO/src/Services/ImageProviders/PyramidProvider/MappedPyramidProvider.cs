/*
 * Wraps a pyramid so that each level's provider is transformed by a mapping function, while level
 * counts and factors pass straight through from the source. Level 0 is the supplied base provider
 * rather than a mapped one, and mapped levels are built once per index and then cached.
 */
using System;
using System.Collections.Generic;
using SoftwareCommon.Models.Math;

namespace ImageIO.Services.ImageProviders.PyramidProvider;

public class MappedPyramidProvider(
    IPyramidProvider source,
    IImageProvider baseLevelProvider,
    Func<IImageProvider, int, IImageProvider> mappingFunc) : IPyramidProvider
{
    private readonly IPyramidProvider _source = source;
    private readonly Func<IImageProvider, int, IImageProvider> _mappingFunc = mappingFunc;
    private readonly IImageProvider _baseLevelProvider = baseLevelProvider;
    private readonly Dictionary<int, IImageProvider> _levelProvidersCache = new();
    
    public int GetLevelCount(string settingsProfile, string position)
    {
        return _source.GetLevelCount(settingsProfile, position);
    }

    public Vector3I GetLevelFactor(int level)
    {
        return _source.GetLevelFactor(level);
    }

    public IImageProvider GetLevelProvider(int level)
    {
        // Level 0 bypasses the source and the cache, which lets the wrapping provider pass itself
        // as its own pyramid's base level, as FilteredImageProvider does.
        if (level == 0)
        {
            return _baseLevelProvider;
        }
        
        if (_levelProvidersCache.TryGetValue(level, out var cachedProvider))
        {
            return cachedProvider;
        }
        var baseProvider = _source.GetLevelProvider(level);
        var mappedProvider = _mappingFunc(baseProvider, level);
        _levelProvidersCache[level] = mappedProvider;
        return mappedProvider;
    }
}
