/*
 * Holds the ordered providers of a 2D pyramid, with index 0 as the base level. It also keeps a
 * level count per settings profile and position, and a per-level factor. Adding a level or
 * changing a count raises the modified version through OnModified. Reads and writes of both
 * collections take ObjectLock.
 */
using System.Collections.Immutable;
using ImageIO.Models;
using ImageIO.Utilities;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;

namespace ImageIO.Services.ImageProviders.PyramidProvider.Pyramid2DProvider;

public class Pyramid2DProvider : ModifiableObject, IPyramidProvider
{
    private readonly Dictionary<(string settingsProfile, string position), int> _levelCounts = [];
    private readonly List<IImageProvider> _levelProviders;
    private readonly int _levelFactor;

    public Pyramid2DProvider(IImmutableList<IImageProvider>? levelProviders = null, int levelFactor = PyramidUtils.Pyramid2DDefaultLevelFactor)
    {
        _levelProviders = levelProviders?.ToList() ?? [];
        _levelFactor = levelFactor;
    }

    public int GetLevelCount(string settingsProfile, string position)
    {
        lock (ObjectLock)
        {
            // Pairs that were never set report a single level.
            return _levelCounts.GetValueOrDefault((settingsProfile, position), 1);
        }
    }

    public Vector3I GetLevelFactor(int level)
    {
        // The base factor is scaled using voxel sizes from the base level's first settings
        // profile, its first position and tile (1,1).
        IImageProvider baseLevelProvider = GetLevelProvider(0);
        string settingsProfile = baseLevelProvider.DatasetSize.SettingsProfiles[0];
        string position = baseLevelProvider.DatasetSize.GetPositions(settingsProfile)[0];

        DatasetPosition datasetPosition = new(1, settingsProfile, position, (1, 1), 1, 1, 0);
        ImageMetadata? baseImageMetadata = GetLevelProvider(0)?.GetImageMetadata(datasetPosition);
        if (baseImageMetadata == null)
            throw new InvalidOperationException($"Cannot get level factor for level {level} because the previous level does not have a valid image metadata.");

        return PyramidUtils.Get2DPyramidLevelFactor(level, baseImageMetadata.VoxelXSize, baseImageMetadata.VoxelYSize, _levelFactor);
    }

    public IImageProvider GetLevelProvider(int level)
    {
        lock (ObjectLock)
        {
            // A level outside 0 to count-1 returns null despite the non-nullable return type.
            return level < 0 || level >= _levelProviders.Count ? null! : _levelProviders[level];
        }
    }

    public void AddLevelProvider(IImageProvider levelProvider)
    {
        lock (ObjectLock)
        {
            _levelProviders.Add(levelProvider);
            OnModified();
        }
    }

    public void SetLevelCount(string settingsProfile, string position, int levelCount)
    {
        lock (ObjectLock)
        {
            // Setting an unchanged count returns early, so the version is not raised.
            if (_levelCounts.TryGetValue((settingsProfile, position), out var currentLevelCount) && currentLevelCount == levelCount)
                return;
            _levelCounts[(settingsProfile, position)] = levelCount;
            OnModified();
        }
    }
}
