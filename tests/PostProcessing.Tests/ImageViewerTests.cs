using System.Runtime.InteropServices;
using ImageIO.Models;
using ImageIO.Services.ImageProviders.MaxProjection;
using ImageViewer.Models;
using ImageViewer.UI;
using ImageViewer.UI.Extensions.MaxProjExtension;
using ImageViewer.UI.ImageLayer;
using Xunit;

namespace PostProcessing.Tests;

public sealed class ImageViewerTests : ServicesTest
{
    #region Helpers

    private static readonly DatasetPosition Plane1 = new(1, "SP", "Pos1", (1, 1), 1, 1, null);

    /// <summary>
    /// One 4x2 tile of 16 bits with 2 planes and channels C1 (green) and C2 (magenta); pixel i of
    /// plane p in channel c is 100 * (c + 1) + 10 * i + p.
    /// </summary>
    private static MemoryImageProvider Source() => new([TestSupport.Metadata(4, 2, 2)],
        (p, _) => [.. Enumerable.Range(0, 8).Select(i => (ushort)(100 * (p.Channel!.Value + 1) + 10 * i + p.Plane))]);

    private static byte[] Pixels(IEnumerable<int> values) =>
        MemoryMarshal.AsBytes(values.Select(v => (ushort)v).ToArray().AsSpan()).ToArray();

    #endregion

    [Fact]
    public void ImageDisplay_ShowsAProviderAndStacksReplacesAndRemovesAlternatives()
    {
        var display = new ImageViewer.Models.ImageViewer().SelectedDisplay;
        var source = Source();
        display.ImageProvider = source;
        display.DatasetPosition = Plane1 with { Plane = 2 };
        Assert.Same(source, display.SourceImageProvider);
        Assert.Equal(2, display.DatasetPosition.Plane);

        // A preview on the source, then a function-built layer on top of it.
        var preview = Source();
        display.SetAlternativeProvider(preview, "Fusion");
        display.AppendAlternativeProvider("MaxZ", below => new MaxProjZProvider(below));
        Assert.Equal(["Fusion", "MaxZ"], display.AlternativeProviderIdentifiers);
        Assert.Same(preview, display.ImageProvidersHierarchy[1]);
        Assert.IsType<MaxProjZProvider>(display.ImageProvider);

        // Replacing the preview rebuilds the layer above it on the new one.
        var newPreview = Source();
        var oldTop = display.ImageProvider;
        display.ReplaceAlternativeProvider(newPreview, "Fusion");
        Assert.Equal([source, newPreview], display.ImageProvidersHierarchy.Take(2));
        Assert.Equal(["Fusion", "MaxZ"], display.AlternativeProviderIdentifiers);
        Assert.NotSame(oldTop, display.ImageProvider);
        Assert.IsType<MaxProjZProvider>(display.ImageProvider);

        // Removing the top falls back to the layer below; the source layer stays.
        display.RemoveLastAlternativeProvider();
        Assert.Same(newPreview, display.ImageProvider);
        display.RemoveLastAlternativeProvider();
        display.RemoveLastAlternativeProvider();
        Assert.Same(source, display.ImageProvider);
        Assert.Empty(display.AlternativeProviderIdentifiers);

        // A layer without a function above the replaced one can't be rebuilt and is dropped.
        display.AppendAlternativeProvider(preview, "Fusion");
        display.AppendAlternativeProvider(Source(), "Crop");
        display.ReplaceAlternativeProvider(newPreview, "Fusion");
        Assert.Equal([source, newPreview], display.ImageProvidersHierarchy);

        // Another provider collapses the stack.
        display.ImageProvider = preview;
        Assert.Equal([preview], display.ImageProvidersHierarchy);
    }

    [Fact]
    public void ComputeRGBImageTileTask_BlendsChannelsThroughTheirLUTsAndRanges()
    {
        // Green over 0..1000 and magenta under autoscale with the channel statistics 100..200.
        var green = new ChannelDisplaySettings("C1", ImageColorLUT.Green, 2) { Autoscale = false, Min = 0, Max = 1000 };
        var magenta = new ChannelDisplaySettings("C2", ImageColorLUT.Magenta, 2) { Min = 0, Max = 10 };
        Assert.Equal(new byte[] { 127, 0, 127, 255, 127, 255 },
            ComputeRGBImageTileTask.Blend([Pixels([0, 500]), Pixels([150, 300])], 2, 2, [green, magenta], [(0, 0), (100, 200)]));

        // The saturation LUT is grey below the max and red at or above it; 8-bit planes too.
        var saturation = new ChannelDisplaySettings("C1", ImageColorLUT.WhiteWithSaturation, 1) { Autoscale = false, Min = 0, Max = 200 };
        Assert.Equal(new byte[] { 127, 127, 127, 255, 0, 0 },
            ComputeRGBImageTileTask.Blend([[100, 250]], 2, 1, [saturation], [(0, 0)]));
    }

    [Fact]
    public void MaxProjExtension_PutsTheProjectionOnTheDisplayAndTakesItOff()
    {
        var viewer = new ImageViewer.Models.ImageViewer();
        var source = Source();
        source.OptionalData["MaxZ"] = new MaxProjZProvider(source);
        viewer.SelectedDisplay.ImageProvider = source;
        viewer.SelectedDisplay.DatasetPosition = Plane1;
        var extension = new MaxProjExtensionViewModel(viewer);

        extension.Update();
        Assert.True(extension.HasMaxProjZ);
        Assert.False(extension.HasMaxProjX);
        Assert.False(extension.IsMaxProjectionActive);

        extension.TriggerMaxProjZCommand.Execute(null);
        extension.Update();
        Assert.Same(source.OptionalData["MaxZ"], viewer.SelectedDisplay.ImageProvider);
        Assert.True(extension.IsMaxProjZActive);

        extension.TriggerMaxProjZCommand.Execute(null);
        extension.Update();
        Assert.Same(source, viewer.SelectedDisplay.ImageProvider);
        Assert.False(extension.IsMaxProjectionActive);
    }

    [Fact]
    public void ChannelInfo_HistogramAutoscaleMinMaxAndLUTAreKeptPerChannel()
    {
        var display = new ImageViewer.Models.ImageViewer().SelectedDisplay;
        var source = Source();
        display.ImageProvider = source;
        var position = Plane1 with { Plane = 2 };
        var metadata = source.GetImageMetadata(position)!;
        var channel = new ChannelInfoViewModel(1, display, metadata, _services);
        Assert.Equal(ImageColorLUT.Magenta, channel.ColorLUT);
        Assert.True(channel.Autoscale);
        Assert.Equal(65535, channel.Max);

        // The histogram of the plane comes through the orchestrator; autoscale takes its range.
        var end = Environment.TickCount64 + 30000;
        do
        {
            channel.Update(position, metadata, DisplayModes.SingleTile);
            Thread.Sleep(5);
        } while (channel.Histogram == null && Environment.TickCount64 < end);
        Assert.Equal(1, channel.Histogram![272]);
        Assert.Equal((202, 272), (channel.Min, channel.Max));
        Assert.Equal("272", channel.MaxEdit);

        // Manual min/max: a valid edit is taken, an invalid one is refused and reported.
        channel.Autoscale = false;
        channel.MaxEdit = "1000";
        Assert.Equal(1000, channel.Max);
        channel.MinEdit = "2000";
        Assert.Equal("Minimum cannot be larger than maximum.", channel.ValidateMinEdit());
        Assert.Equal(0, channel.Min);
        channel.MaxEdit = "70000";
        Assert.Equal("Maximum out of range.", channel.ValidateMaxEdit());
        channel.ColorLUT = ImageColorLUT.Cyan;

        // The settings live in the display's cache, so a new view of the channel gets them back.
        var again = new ChannelInfoViewModel(1, display, metadata, _services);
        Assert.Equal((ImageColorLUT.Cyan, false, 1000), (again.ColorLUT, again.Autoscale, again.Max));
        channel.Dispose();
        again.Dispose();
    }
}
