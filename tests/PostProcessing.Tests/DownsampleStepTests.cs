/*
 * Checks that a downsampled provider averages blocks of voxels, leaves out the remainder that
 * fills no block, scales voxel sizes and start coordinates, merges contiguous tiles into one, and
 * with both factors 1 hands back the source's own size and metadata. The source values are linear
 * in x, y and z, so each block mean equals the value at the block's mean coordinate.
 */
using DownsampleStep.Models.Settings;
using DownsampleStep.Services.DownsampledImageProvider;
using SoftwareCommon.Models.Math;
using Xunit;

namespace PostProcessing.Tests;

public class DownsampleStepTests
{
    private static DownsampleStepSettings Settings(int xy, int z) =>
        new() { Enabled = true, DownsamplingFactorXY = xy, DownsamplingFactorZ = z };

    [Fact]
    public void Downsample_GivesBlockMeansAndScaledMetadata()
    {
        // With factor 2 a pair of neighbours averages to a whole number: 2x over x 2 and 3 gives
        // 5, 20y over y 2 and 3 gives 50, 200z over planes 3 and 4 gives 700.
        var source = TestSupport.Stack(TestSupport.Metadata(7, 4, 5, 1) with { Coordinates = (10, 20, 30) },
            (x, y, z) => 2 * x + 20 * y + 200 * z);

        var provider = new DownsampledImageProvider(source, Settings(2, 2));

        // 7 x 4 x 5 shrinks to 3 x 2 x 2: the last column and plane are left out.
        var metadata = provider.GetImageMetadata(TestSupport.Position(2))!;
        Assert.Equal((3, 2, 2), (metadata.ImageSize.Width, metadata.ImageSize.Height, metadata.ImageSize.Planes));
        Assert.Equal(2, provider.DatasetSize.GetPlaneCount("Pos1", "SP"));
        Assert.Equal((1.0, 1.0, 4.0), (metadata.VoxelXSize, metadata.VoxelYSize, metadata.VoxelZSize!.Value));
        // It starts at the source's first edges: X from 10 + 1.75 over 3 voxels of 1, Z from 30 + 5.
        Assert.Equal(new Vector3D(10.25, 20, 31), metadata.Coordinates);

        // Output plane 2 averages source planes 3 and 4; pixel (1, 1) the block x 2..3, y 2..3.
        var plane = TestSupport.Plane(provider.GetImage(TestSupport.Position(2)));
        Assert.Equal(6, plane.Length);
        Assert.Equal(5 + 50 + 700, plane[1 * 3 + 1]);
        // Pixel 0 is the block x 0..1, y 0..1: 1 from x, 10 from y, and 700 from the same two
        // planes.
        Assert.Equal(1 + 10 + 700, plane[0]);
    }

    [Fact]
    public void Downsample_MergesContiguousTilesIntoOne()
    {
        // Two contiguous 4 x 4 tiles side by side become one 4 x 2 tile with XY factor 2.
        var source = TestSupport.TwoContiguousTiles((x, y, _) => 2 * x + 20 * y);

        var provider = new DownsampledImageProvider(source, Settings(2, 1));

        Assert.Equal(new Vector2I(1, 1), provider.DatasetSize.GetTileCount("Pos1", "SP"));
        var metadata = provider.GetImageMetadata(TestSupport.Position())!;
        Assert.Equal((4, 2, 4), (metadata.ImageSize.Width, metadata.ImageSize.Height, metadata.ImageSize.TotalWidth));
        var plane = TestSupport.Plane(provider.GetImage(TestSupport.Position()));
        // Each row runs over the x blocks 0..1 to 6..7 of both tiles: the third value, 19, is 9
        // from x 4..5 of tile 2 plus 10 from y 0..1, so the merge keeps x continuous across the
        // join.
        Assert.Equal([11, 15, 19, 23, 51, 55, 59, 63], plane.Select(v => (int)v));
    }

    [Fact]
    public void Downsample_WithFactorsOfOne_PassesThrough()
    {
        var source = TestSupport.Stack(TestSupport.Metadata(4, 4, 2, 1), (x, y, z) => x + y + z);

        var provider = new DownsampledImageProvider(source, Settings(1, 1));

        Assert.Same(source.DatasetSize, provider.DatasetSize);
        Assert.Same(source.GetImageMetadata(TestSupport.Position()), provider.GetImageMetadata(TestSupport.Position()));
        Assert.Equal(source.GetImage(TestSupport.Position(2))!.Id, provider.GetImage(TestSupport.Position(2))!.Id);
    }
}
