/*
 * Checks that a cropped provider cuts a position's stack to a box and plane range around a centre,
 * joins contiguous tiles when the box spans them, and hands back the source unchanged for a
 * position without crop settings. Each pixel value encodes the source voxel it came from, so every
 * expected plane is computed from the coordinates it should hold.
 */
using System.Collections.Immutable;
using CropStep.Models.Settings;
using CropStep.Services.CroppedImageProvider;
using Xunit;

namespace PostProcessing.Tests;

public class CropStepTests
{
    /// <summary>
    /// Keys every crop to the one position SP/Pos1, so a call takes at most one crop, as
    /// ToImmutableDictionary throws on a repeated key; no crop gives an empty map.
    /// </summary>
    private static CropStepSettings Settings(params PositionCropSettings[] crop) => new()
    {
        Enabled = true,
        Positions = crop.ToImmutableDictionary(_ => ("SP", "Pos1"), c => c),
    };

    /// <summary>
    /// Encodes the voxel in its value while x stays under 100 and y under 10: Pixel(3, 4, 3) is
    /// 3403, so a wrong row, column or plane gives a different number.
    /// </summary>
    private static int Pixel(int x, int y, int plane) => x + 100 * y + 1000 * plane;

    [Fact]
    public void Crop_GivesTheBoxAndPlaneRangeOfTheSource()
    {
        var source = TestSupport.Stack(TestSupport.Metadata(10, 8, 6, 1), Pixel);

        // Centre (5, 4), 4 x 3 pixels, planes 2 to 4: x 3..6, y 3..5.
        var provider = new CroppedImageProvider(source, Settings(new PositionCropSettings(5, 4, 2, 4, 3, 3)));

        var metadata = provider.GetImageMetadata(TestSupport.Position())!;
        Assert.Equal((4, 3, 3), (metadata.ImageSize.Width, metadata.ImageSize.Height, metadata.ImageSize.Planes));
        Assert.Equal(3, provider.DatasetSize.GetPlaneCount("Pos1", "SP"));
        // Output plane 2 is the second of source planes 2 to 4, so its pixels are Pixel(x, y, 3),
        // read row by row four wide: i = 5 is (4, 4).
        var plane = TestSupport.Plane(provider.GetImage(TestSupport.Position(2)));
        Assert.Equal(Enumerable.Range(0, 12).Select(i => Pixel(3 + i % 4, 3 + i / 4, 3)), plane.Select(v => (int)v));
    }

    [Fact]
    public void Crop_AcrossContiguousTiles_JoinsTheirRegions()
    {
        var source = TestSupport.TwoContiguousTiles(Pixel);

        // x 2..5 takes two columns of each tile.
        var provider = new CroppedImageProvider(source, Settings(new PositionCropSettings(4, 2, 1, 4, 2, 1)));

        var plane = TestSupport.Plane(provider.GetImage(TestSupport.Position()));
        Assert.Equal(Enumerable.Range(0, 8).Select(i => Pixel(2 + i % 4, 1 + i / 4, 1)), plane.Select(v => (int)v));
    }

    [Fact]
    public void Crop_OfContiguousTiles_GivesEachTileItsOwnCentre()
    {
        var source = TestSupport.TwoContiguousTiles(Pixel);

        // x 2..5 is centred on the image; the whole width leaves each tile where the source has it.
        var middle = new CroppedImageProvider(source, Settings(new PositionCropSettings(4, 2, 1, 4, 4, 1)));
        var whole = new CroppedImageProvider(source, Settings(new PositionCropSettings(4, 2, 1, 8, 4, 1)));

        Assert.Equal(0, middle.GetImageMetadata(TestSupport.Position())!.Coordinates.X);
        Assert.Equal([1.0, -1.0], new[] { 1, 2 }.Select(x => whole.GetImageMetadata(TestSupport.Position(tileId: (x, 1)))!.Coordinates.X));
    }

    [Fact]
    public void Crop_PositionWithoutCropSettings_PassesThrough()
    {
        var source = TestSupport.Stack(TestSupport.Metadata(10, 8, 6, 1), Pixel);

        var provider = new CroppedImageProvider(source, Settings());

        Assert.Same(source.GetImageMetadata(TestSupport.Position()), provider.GetImageMetadata(TestSupport.Position()));
        Assert.Equal(source.GetImage(TestSupport.Position(3))!.Id, provider.GetImage(TestSupport.Position(3))!.Id);
    }
}
