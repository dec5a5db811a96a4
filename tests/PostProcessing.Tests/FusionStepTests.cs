using System.Collections.Immutable;
using AlignmentStep.Models;
using AlignmentStep.Services.AlignedImageProvider;
using AlignmentStep.Utilities;
using FusionStep.Models.Settings;
using FusionStep.Services.FusedImageProvider;
using SoftwareCommon.Models.Math;
using Xunit;

namespace PostProcessing.Tests;

public class FusionStepTests : ServicesTest
{
    private static FusionStepSettings Settings(string? sourceAlignment, int blendingDiameterZ = 0) => new()
    {
        Enabled = true,
        SourceAlignment = sourceAlignment,
        BlendingDiameterXY = 10,
        BlendingDiameterZ = blendingDiameterZ,
        InterpolateXY = false,
        InterpolateZ = false,
    };

    /// <summary>
    /// One scene in the pixels of tile 1 (20 x 8 x 5, voxel 0.5 x 0.5 x 2); tile 2 sees it shifted
    /// by (dx, dy) pixels and 10000 brighter, so each pixel tells which tile it came from.
    /// </summary>
    private static int Scene(int x, int y, int plane) => 10 * x + 100 * y + 1000 * plane;

    private static MemoryImageProvider TwoTiles(int dx, int dy, Vector3D tile2Stage, object? alignmentResults = null)
    {
        var source = new MemoryImageProvider(
            [TestSupport.Metadata(20, 8, 5, 1, (1, 1), (2, 1)), TestSupport.Metadata(20, 8, 5, 1, (2, 1), (2, 1)) with { Coordinates = tile2Stage }],
            (p, m) => TestSupport.Plane(m.ImageSize, (x, y) => p.TileId.X == 1 ? Scene(x, y, p.Plane) : Scene(x + dx, y + dy, p.Plane) + 10000));
        if (alignmentResults != null)
            source.OptionalData["AlignmentResults"] = alignmentResults;
        return source;
    }

    private AlignmentResultsProvider StoredAlignment(IImmutableDictionary<Vector2I, Vector3D> tilePositions)
    {
        var results = new AlignmentResults();
        results.CreateNewResult("Alignment");
        results.GetResult("Alignment")!.AddTilePositions(1, 1, tilePositions);
        Assert.Null(AlignmentResultsUtils.SaveAlignmentResults(_services, _dir, "SP", "Pos1", results));
        return new AlignmentResultsProvider(_dir, _services);
    }

    [Fact]
    public void Fusion_WithStoredAlignment_PlacesTilesThereAndBlendsTheOverlap()
    {
        // The alignment puts tile 2 16 pixels right of and 1 pixel below tile 1 (stage: 15 and 0).
        var alignment = StoredAlignment(ImmutableDictionary<Vector2I, Vector3D>.Empty
            .Add((1, 1), (0, 0, 0)).Add((2, 1), (-8, 0.5, 0)));
        var source = TwoTiles(16, 1, (-7.5, 0, 0), alignment);

        var provider = new FusedImageProvider(Settings("Alignment"), source, 512);

        // Tiles cover x 0..35 and the rows both share, y 1..7, less a margin of 1: fused pixel
        // (i, j, plane) is scene pixel (i + 1, j + 2, plane + 1).
        var metadata = provider.GetImageMetadata(TestSupport.Position())!;
        var size = (metadata.ImageSize.Width, metadata.ImageSize.Height, metadata.ImageSize.Planes);
        Assert.Equal((34, 5, 3), size);
        Assert.Equal(FusedImageProvider.GetImageSize(source, "Alignment", "SP", "Pos1"), new Vector3I(size.Item1, size.Item2, size.Item3));

        var plane = TestSupport.Plane(provider.GetImage(TestSupport.Position(2)));
        for (var j = 0; j < 5; j++)
        {
            for (var i = 0; i < 34; i++)
            {
                var (x, scene) = (i + 1, Scene(i + 1, j + 2, 3));
                var value = plane[j * 34 + i];
                if (x < 16)
                    Assert.Equal(scene, value);
                else if (x > 19)
                    Assert.Equal(scene + 10000, value);
                else
                    Assert.InRange(value, scene + 1, scene + 9999);
            }
        }
    }

    [Fact]
    public void Fusion_FromInitialPosition_PlacesTilesByStageCoordinates()
    {
        var source = TwoTiles(15, 0, (-7.5, 0, 0));

        var provider = new FusedImageProvider(Settings(null), source, 512);

        var metadata = provider.GetImageMetadata(TestSupport.Position())!;
        Assert.Equal((33, 6), (metadata.ImageSize.Width, metadata.ImageSize.Height));
        var plane = TestSupport.Plane(provider.GetImage(TestSupport.Position(1)));
        Assert.Equal(Scene(1, 1, 2), plane[0]);
        Assert.Equal(Scene(33, 6, 2) + 10000, plane[^1]);
    }

    [Fact]
    public void Fusion_OfZShiftedStack_InterpolatesThePlanesInZ()
    {
        // Tile 2 lies half a plane higher (stage Z 1, voxel Z 2), so the fused planes fall between source planes.
        var settings = Settings(null);
        settings.InterpolateZ = true;
        var provider = new FusedImageProvider(settings, TwoTiles(15, 0, (-7.5, 0, 1)), 512);

        var plane1 = TestSupport.Plane(provider.GetImage(TestSupport.Position(1)));
        var plane2 = TestSupport.Plane(provider.GetImage(TestSupport.Position(2)));
        // Plane 1 is interpolated like plane 2, so it lies one scene plane (1000) below it everywhere.
        Assert.Equal(plane2.Select(v => v - 1000), plane1.Select(v => (int)v));
    }

    [Fact]
    public void Fusion_OfTwoViews_SwitchesViewAtTheViewSwitchPlane()
    {
        var source = new MemoryImageProvider([TestSupport.Metadata(6, 6, 5, 1, views: 2)],
            (p, m) => TestSupport.Plane(m.ImageSize, (_, _) => (p.View == 1 ? 1000 : 3000) + p.Plane));

        var provider = new FusedImageProvider(Settings(null), source, 512);

        // Fused planes 1 to 3 are source planes 2 to 4; the views switch at the middle one, plane
        // 3, which view 1 still takes; view 1 lies above it, view 2 below.
        Assert.All(TestSupport.Plane(provider.GetImage(TestSupport.Position(1))), v => Assert.Equal(1002, v));
        Assert.All(TestSupport.Plane(provider.GetImage(TestSupport.Position(2))), v => Assert.Equal(1003, v));
        Assert.All(TestSupport.Plane(provider.GetImage(TestSupport.Position(3))), v => Assert.Equal(3004, v));
    }

    [Fact]
    public void Fusion_FromAlignmentThatDoesNotExist_IsRefused()
    {
        var alignment = StoredAlignment(ImmutableDictionary<Vector2I, Vector3D>.Empty.Add((1, 1), (0, 0, 0)));

        var missing = new FusedImageProvider(Settings("Missing"), TwoTiles(15, 0, (-7.5, 0, 0), alignment), 512);
        var withoutResults = new FusedImageProvider(Settings("Alignment"), TwoTiles(15, 0, (-7.5, 0, 0)), 512);

        Assert.Contains("'Missing' not found",
            Assert.Throws<InvalidOperationException>(() => missing.GetImageMetadata(TestSupport.Position())).Message);
        Assert.Throws<InvalidOperationException>(() => withoutResults.GetImageMetadata(TestSupport.Position()));
    }
}
