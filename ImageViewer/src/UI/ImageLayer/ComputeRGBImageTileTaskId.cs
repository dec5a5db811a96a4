/*
 * Identifies one RGB tile computation by instance, channels, display settings and channel min/max
 * stats, plus a sequence number drawn from a static counter.
 */
using System.Collections.Immutable;
using ImageViewer.Models;
using SoftwareCommon.Models.Core;

namespace ImageViewer.UI.ImageLayer;

internal record ComputeRGBImageTileTaskId(
    int InstanceId,
    IImmutableList<BaseUniqueId> Channels,
    IImmutableList<ChannelDisplaySettings> ChannelDisplaySettings,
    IImmutableList<(int Min, int Max)> ChannelStats) : BaseUniqueId
{
    private static int _counter;
    private readonly int _id = _counter++;
}
