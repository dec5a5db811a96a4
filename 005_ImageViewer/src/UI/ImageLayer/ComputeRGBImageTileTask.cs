using System;
using System.Collections.Immutable;
using ImageViewer.Models;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;

namespace ImageViewer.UI.ImageLayer;

/// <summary>
/// A task to compute an RGB image tile task from prerequisite channel image tile tasks
/// </summary>
public class ComputeRGBImageTileTask : ITask
{
    private readonly ImageTileViewModel _imageTileViewModel;
    private readonly Vector2I _imageSize;
    private readonly int _bytesPerPixel;
    private readonly IImmutableList<ChannelDisplaySettings> _channelDisplaySettings;
    private readonly IImmutableList<(int min, int max)> _channelStats;

    /// <summary>
    /// The task id is built from the tile instance, the channel task ids, the settings and the
    /// stats, so a change to any of these gives a new task.
    /// </summary>
    public ComputeRGBImageTileTask(ImageTileViewModel imageTileViewModel, Vector2I imageSize, IImmutableList<ITask> channels, int bytesPerPixel, IImmutableList<ChannelDisplaySettings> channelDisplaySettings, IImmutableList<(int min, int max)> channelStats)
    {
        _imageTileViewModel = imageTileViewModel;
        _imageSize = imageSize;
        _bytesPerPixel = bytesPerPixel;
        _channelDisplaySettings = channelDisplaySettings;
        _channelStats = channelStats;

        // Create an immutable list from the channels
        var builder = ImmutableArray.CreateBuilder<BaseUniqueId>(channels.Count);
        foreach (var task in channels)
        {
            builder.Add(task.Id);
        }

        Id = new ComputeRGBImageTileTaskId(imageTileViewModel.InstanceId, builder.ToImmutable(), channelDisplaySettings, channelStats);
        // The channel tasks must finish before this task runs.
        Prerequisites = channels;
    }

    public BaseUniqueId Id { get; }
    public IImmutableList<ITask> Prerequisites { get; }
}
