using System;
using System.Collections.Immutable;
using ImageViewer.Models;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Services.MemoryManager.Models;
using ImageIO.Models;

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

    /// <summary>
    /// Blends the channel planes (the prerequisites' results) into the tile's image, hands it to
    /// the tile's bitmap and returns it as the task's result.
    /// </summary>
    public TaskResult Execute(IImmutableList<DetailedTaskResult> prerequisitesResults, int threadCount,
        MemoryManager memoryManager, CancellationToken cancellationToken)
    {
        var pixelCount = _imageSize.X * _imageSize.Y;
        memoryManager.AllocateData(Id, pixelCount * 3, CacheBehavior.UnloadFinalResult);
        if (cancellationToken.IsCancellationRequested)
            return TaskResult.Failure("Task was cancelled.");

        var channelImages = prerequisitesResults.Select(result => (byte[]) result.Data!).ToImmutableList();
        var rgbImage = Blend(channelImages, pixelCount, _bytesPerPixel, _channelDisplaySettings, _channelStats);
        _imageTileViewModel.SetBitmapImage(rgbImage);
        return TaskResult.Success(rgbImage);
    }

    /// <summary>
    /// Blends channel planes, in the order of their display settings, into one Rgb24 image: each
    /// channel's value is scaled from its min/max (its statistics under autoscale) to 0..255 and
    /// added to the components of its LUT, saturating at 255. Under WhiteWithSaturation a pixel at
    /// or above the max shows red.
    /// </summary>
    public static byte[] Blend(IImmutableList<byte[]> channelImages, int pixelCount, int bytesPerPixel,
        IImmutableList<ChannelDisplaySettings> channelDisplaySettings, IImmutableList<(int min, int max)> channelStats)
    {
        var rgbImage = new byte[pixelCount * 3];
        for (var channel = 0; channel < channelImages.Count; channel++)
        {
            var data = channelImages[channel];
            var settings = channelDisplaySettings[channel];
            var (min, max) = settings.Autoscale ? channelStats[channel] : (settings.Min, settings.Max);
            var colorLUT = settings.ColorLUT!.Value;
            var color = colorLUT.ToColor();
            var components = (r: color.IsRed(), g: color.IsGreen(), b: color.IsBlue());
            var range = Math.Max(max - min, 1);
            for (var i = 0; i < pixelCount; i++)
            {
                var value = bytesPerPixel == 2 ? BitConverter.ToUInt16(data, i * 2) : data[i];
                var intensity = Math.Clamp((value - min) * 255 / range, 0, 255);
                var (r, g, b) = colorLUT == ImageColorLUT.WhiteWithSaturation && value >= max ? (true, false, false) : components;
                if (r) rgbImage[i * 3] = (byte) Math.Min(rgbImage[i * 3] + intensity, 255);
                if (g) rgbImage[i * 3 + 1] = (byte) Math.Min(rgbImage[i * 3 + 1] + intensity, 255);
                if (b) rgbImage[i * 3 + 2] = (byte) Math.Min(rgbImage[i * 3 + 2] + intensity, 255);
            }
        }

        return rgbImage;
    }
}
