/*
 * Exposes a view of another provider restricted to a time window and to allowed settings profiles,
 * positions and channels. Outward time points are renumbered from 1 and shifted by _timePointShift
 * before reaching the source. Outward channel indices refer to the filtered channel list and are
 * mapped by name to source indices. The same filter is applied to the source's pyramid levels and
 * max-projection providers, so those derived views match the base view.
 */
using System;
using System.Linq;
using SoftwareCommon.Models.Tasks;
using System.Collections.Immutable;
using ImageIO.Models.DatasetSize;
using ImageIO.Models;
using ImageIO.Services.ImageProviders.PyramidProvider;
using ImageIO.Utilities;

namespace ImageIO.Services.ImageProviders;

public class FilteredImageProvider : IImageProvider
{
    private readonly IImageProvider _source;
    private readonly int _timePointShift;
    private readonly IPyramidProvider? _pyramidProvider;
    private readonly IImmutableDictionary<string, IImageProvider> _maxProjProviders;

    public FilteredImageProvider(
        IImageProvider source,
        (int StartTimePoint, int EndTimePoint)? timePointRange,
        IImmutableSet<string> allowedSettingsProfiles,
        IImmutableDictionary<string, IImmutableSet<string>> allowedPositionsPerSettingsProfile,
        IImmutableDictionary<string, IImmutableSet<string>> allowedChannelsPerSettingsProfile)
    {
        _source = source;
        // Outward time point t maps to source time point t + shift. Example: range (5, 8) gives
        // shift 4 and a count of 4, so outward 1..4 read source 5..8; without a range the shift is
        // 0 and the time count is left to the source size.
        _timePointShift = timePointRange?.StartTimePoint - 1 ?? 0;
        DatasetSize = new FilteredDatasetSize(
            source.DatasetSize,
            timePointRange == null ? null : timePointRange.Value.EndTimePoint - timePointRange.Value.StartTimePoint + 1,
            allowedSettingsProfiles,
            allowedPositionsPerSettingsProfile,
            allowedChannelsPerSettingsProfile);
        // MappedPyramidProvider returns the base provider for level 0, so level 0 is this filtered
        // instance itself; higher levels are wrapped lazily in a FilteredImageProvider with the
        // same filters.
        _pyramidProvider = source.GetOptionalData("Pyramids") is IPyramidProvider pyramidProvider
            ? new MappedPyramidProvider(pyramidProvider, this, (levelProvider, level) => 
                new FilteredImageProvider(
                    levelProvider, 
                    timePointRange, 
                    allowedSettingsProfiles, 
                    allowedPositionsPerSettingsProfile, 
                    allowedChannelsPerSettingsProfile))
            : null;
        // Only max-projection keys for which the source returns an IImageProvider get an entry,
        // and each entry is filtered the same way as this view.
        _maxProjProviders =
            MaxProjectionUtils.MaxProjectionKeys
                .Select(key => (key, value: source.GetOptionalData(key) as IImageProvider))
                .Where(a => a.value is not null)
                .Select(a => (a.key, value: new FilteredImageProvider(
                    a.value!,
                    timePointRange,
                    allowedSettingsProfiles,
                    allowedPositionsPerSettingsProfile,
                    allowedChannelsPerSettingsProfile)))
                .ToImmutableDictionary(
                    p => p.key,
                    p => (IImageProvider)p.value);
    }

    public IDatasetSize DatasetSize { get; }

    public ImageMetadata? GetImageMetadata(DatasetPosition datasetPosition)
    {
        // Positions outside the filtered dataset size give null before the source is consulted.
        if (!DatasetSize.IsDatasetPositionValidForMetadata(datasetPosition))
        {
            return null;
        }
        var channels = DatasetSize.GetChannels(datasetPosition.SettingsProfile);
        // The source is queried at the shifted time point, and the result is rewritten below into
        // the outward numbering.
        var metadata = _source.GetImageMetadata(
            datasetPosition with { TimePoint = datasetPosition.TimePoint + _timePointShift });
        if (metadata == null)
        {
            return null;
        }
        
        var channelColorsBuilder = ImmutableArray.CreateBuilder<ImageColor>();
        var isChannelAvailableBuilder = ImmutableArray.CreateBuilder<bool>();
        var channelNamesBuilder = ImmutableArray.CreateBuilder<string>();
        
        // Keeps the source channels whose names are allowed, in source order, and carries each
        // one's colour and availability from the same index. Dropped channels make outward indices
        // differ from source indices; GetSourceChannel undoes this by name.
        for (var channel = 0; channel < metadata.ChannelNames.Count; channel++)
        {
            var channelName = metadata.ChannelNames[channel];
            
            if (!channels.Contains(channelName)) continue;

            channelNamesBuilder.Add(channelName);
            channelColorsBuilder.Add(metadata.ChannelColors[channel]);
            isChannelAvailableBuilder.Add(metadata.IsChannelAvailable[channel]);
        }
        
        // TimePoint and TimePoints report the filtered numbering and count, and Channels equals
        // the number of channels kept.
        metadata = metadata with
        {
            TimePoint = datasetPosition.TimePoint,
            ChannelNames = channelNamesBuilder.ToImmutable(),
            ChannelColors = channelColorsBuilder.ToImmutable(),
            IsChannelAvailable = isChannelAvailableBuilder.ToImmutable(),
            ImageSize = metadata.ImageSize with
            {
                Channels = channelNamesBuilder.Count,
                TimePoints = DatasetSize.TimePointCount
            }
        };
        
        return metadata;
    }

    public ITask? GetImage(DatasetPosition datasetPosition)
    {
        if (!DatasetSize.IsDatasetPositionValidForMetadata(datasetPosition))
        {
            return null;
        }
        
        // The shift is applied before GetSourceChannel, which expects a source time point and
        // reverses the shift itself when it calls GetImageMetadata.
        datasetPosition = datasetPosition with { TimePoint = datasetPosition.TimePoint + _timePointShift };
        var sourceChannel = GetSourceChannel(datasetPosition);
        if (sourceChannel == null)
        {
            return null;
        }
        datasetPosition = datasetPosition with { Channel = sourceChannel.Value };
        
        return _source.GetImage(datasetPosition);
    }

    public bool HasImage(DatasetPosition datasetPosition)
    {
        if (!DatasetSize.IsDatasetPositionValidForMetadata(datasetPosition))
        {
            return false;
        }
        
        datasetPosition = datasetPosition with { TimePoint = datasetPosition.TimePoint + _timePointShift };
        var sourceChannel = GetSourceChannel(datasetPosition);
        if (sourceChannel == null)
        {
            return false;
        }
        datasetPosition = datasetPosition with { Channel = sourceChannel.Value };
        
        return _source.HasImage(datasetPosition);
    }

    /// <summary>
    /// Lookup order is the filtered pyramid, then the filtered max projections, then the source's
    /// own optional data unchanged.
    /// </summary>
    public object? GetOptionalData(string optionalKey)
    {
        if (optionalKey == "Pyramids" && _pyramidProvider != null)
        {
            return _pyramidProvider;
        }
        
        if (_maxProjProviders.TryGetValue(optionalKey, out var maxProjProvider))
        {
            return maxProjProvider;
        }
        
        return _source.GetOptionalData(optionalKey);
    }

    /// <summary>
    /// Maps an outward channel index to a source index. It takes the channel name at that index in
    /// the filtered metadata, which is computed at the unshifted time point, and looks up that name
    /// in the source metadata. Example: source channels [A, B, C] with B filtered out give [A, C],
    /// so outward channel 1 is C, which is source index 2. The position must carry a channel,
    /// because Channel.Value is read unconditionally.
    /// </summary>
    private int? GetSourceChannel(
        DatasetPosition datasetPosition)
    {
        var sourceMetadata = _source.GetImageMetadata(datasetPosition);
        if (sourceMetadata == null)
        {
            return null;
        }
        var metadata = GetImageMetadata(
            datasetPosition with { TimePoint = datasetPosition.TimePoint - _timePointShift });
        if (metadata == null)
        {
            return null;
        }
        var channelName = metadata.ChannelNames[datasetPosition.Channel!.Value];
        return sourceMetadata.ChannelNames.IndexOf(channelName);
    }
}
