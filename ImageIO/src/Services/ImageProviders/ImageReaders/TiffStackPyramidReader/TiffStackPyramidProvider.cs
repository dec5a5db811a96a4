/*
 * Builds pyramid levels over a base image provider. Level 0 is the base provider. Higher levels
 * are TiffStackPyramidLevelReader instances, created on demand and in order, each wrapping level 0
 * with that level's XY factor. Level factors come from an optional master pyramid when one is
 * given, otherwise from the base metadata's voxel sizes and the configured per-level factor.
 */
using System.Collections.Immutable;
using ImageIO.Models;
using ImageIO.Services.ImageProviders.PyramidProvider;
using ImageIO.Utilities;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Services.LogManager;

namespace ImageIO.Services.ImageProviders.ImageReaders.TiffStackPyramidReader;

public class TiffStackPyramidProvider : IPyramidProvider
{
    private readonly IPyramidProvider _masterPyramidProvider;
    private readonly List<IImageProvider> _levelProviders;
    private readonly int _levelFactor;
    /// <summary>
    /// Number of levels per settings profile and position pair.
    /// </summary>
    private readonly IImmutableDictionary<(string settingsProfile, string position), int> _levelCounts;
    private readonly string _experimentDirectory;
    private readonly ILogManager _logManager;
    private readonly string _optionalModifier;

    public TiffStackPyramidProvider(IImageProvider baseImageProvider, IImmutableDictionary<(string settingsProfile, string position), int> levelCounts, int levelFactor, string experimentDirectory, ILogManager logManager, string optionalModifier, IPyramidProvider masterPyramidProvider = null)
    {
        _levelProviders = [baseImageProvider];
        _levelCounts = levelCounts;
        _levelFactor = levelFactor;
        _experimentDirectory = experimentDirectory;
        _logManager = logManager;
        _optionalModifier = optionalModifier;
        _masterPyramidProvider = masterPyramidProvider;
    }

    private readonly object _lockObject = new();

    public int GetLevelCount(string settingsProfile, string position)
    {
        // A pair missing from the table counts as a single level, the base.
        return _levelCounts.GetValueOrDefault((settingsProfile, position), 1);
    }

    public Vector3I GetLevelFactor(int level)
    {
        // With a master pyramid present, its factors are used so both pyramids keep the same level
        // geometry.
        if (_masterPyramidProvider != null)
        {
            return _masterPyramidProvider.GetLevelFactor(level);
        }

        var baseImageProvider = GetLevelProvider(0);
        var settingsProfile = baseImageProvider.DatasetSize.SettingsProfiles[0];
        var firstPosition = baseImageProvider.DatasetSize.GetPositions(settingsProfile)[0];
        // Factors are taken from the first settings profile, its first position and tile (1,1),
        // assuming they hold for the whole dataset.
        var position = new DatasetPosition(1, settingsProfile, firstPosition, (1, 1), 1, 1, 0);
        var baseMetadata = GetLevelProvider(0)?.GetImageMetadata(position);

        if (baseMetadata == null)
        {
            throw new InvalidOperationException($"Cannot get level factor for level {level} because the previous level does not have a valid image metadata.");
        }

        return PyramidUtils.Get2DPyramidLevelFactor(level, baseMetadata.VoxelXSize, baseMetadata.VoxelYSize, _levelFactor);
    }

    public IImageProvider GetLevelProvider(int level)
    {
        if (level < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(level), "Level is out of range.");
        }

        // GetLevelFactor calls back into this method for level 0 while the lock is held; C# locks
        // are reentrant and level 0 always exists, so this does not block or loop.
        lock (_lockObject)
        {
            while (level >= _levelProviders.Count)
            {
                // Missing levels are added one at a time up to the requested one, so the list
                // index always equals the level.
                var factor = GetLevelFactor(_levelProviders.Count).XY;
                var levelProvider = new TiffStackPyramidLevelReader(_levelProviders[0], factor, _experimentDirectory, _logManager, _optionalModifier);
                _levelProviders.Add(levelProvider);
            }
            return _levelProviders[level];
        }
    }
}
