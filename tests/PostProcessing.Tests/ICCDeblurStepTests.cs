using System.Collections.Immutable;
using ICCDeblurStep.Models.Settings;
using ICCDeblurStep.Services.ICCDeblurImageProvider;
using ImageIO.Models;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using Xunit;

namespace PostProcessing.Tests;

/// <summary>
/// Deblur through ICCDeblurImageProvider over a synthetic 16-bit plane, behind the licence check
/// (which WibuLicensingCommonTests covers): small bright objects on a smooth bright background.
/// </summary>
public sealed class ICCDeblurStepTests
{
    private const int Size = 96;
    private const string Profile = "SP";
    private const ushort ObjectValue = 3000;
    private static readonly Vector2I[] Objects = [(20, 20), (70, 30), (40, 70)];

    #region Helpers

    /// <summary> A smooth ramp from 2000 to about 3000 with 3x3 objects of ObjectValue above it. </summary>
    private static ushort GetPixel(int x, int y, int tileX) =>
        (ushort)(2000 + 5 * (x + (tileX - 1) * Size) + 3 * y + (Objects.Any(o => Math.Abs(o.X - x) <= 1 && Math.Abs(o.Y - y) <= 1) ? ObjectValue : 0));

    /// <summary> One position of one or more contiguous side-by-side tiles and two channels, held in memory. </summary>
    private static MemoryImageProvider PlaneSource(int tileCount) => new(Enumerable.Range(1, tileCount).Select(x =>
            TestSupport.Metadata(Size, Size, 1, 2, (x, 1), (tileCount, 1), contiguous: tileCount > 1) with
            {
                VoxelXSize = 1, VoxelYSize = 1, VoxelZSize = 1, Coordinates = (Size * (x - 1.0), 0.0, 0.0),
            }),
        (p, m) => TestSupport.Plane(m.ImageSize, (x, y) => GetPixel(x, y, p.TileId.X)));

    private static DatasetPosition At(int channel, int tileX = 1) => new(1, Profile, "Pos1", (tileX, 1), 1, 1, channel);

    private static ICCDeblurImageProvider GetProvider(int tileCount, double objectSize, bool autoDownsample) =>
        new(PlaneSource(tileCount), new ICCDeblurStepSettings
        {
            Enabled = true,
            AutoDownsample = autoDownsample,
            SettingsProfiles = [new ICCDeblurSettingsProfile(Profile, ImmutableDictionary<int, double>.Empty.Add(0, objectSize))],
        }, 1);

    private static ushort[] Run(ITask? task) => TestSupport.Plane(task);

    /// <summary> The background is removed away from the objects, and each object keeps most of its height. </summary>
    private static void AssertBackgroundRemovedObjectsKept(ushort[] pixels)
    {
        Assert.Equal(Size * Size, pixels.Length);
        var background = Enumerable.Range(0, Size * Size)
            .Where(i => Objects.All(o => Math.Abs(o.X - i % Size) > 8 || Math.Abs(o.Y - i / Size) > 8)).Select(i => pixels[i]);
        Assert.True(background.Average(p => p) < 100, $"Background mean {background.Average(p => p)}");
        foreach (var o in Objects)
            Assert.True(pixels[o.Y * Size + o.X] > ObjectValue / 2, $"Object at {o}: {pixels[o.Y * Size + o.X]}");
    }

    #endregion

    [Fact]
    public void Deblur_RemovesBackgroundKeepsObjects_ChannelWithoutObjectSizePassesThrough()
    {
        var provider = GetProvider(1, 8, false);

        AssertBackgroundRemovedObjectsKept(Run(provider.GetImage(At(0))));
        Assert.Equal(Enumerable.Range(0, Size * Size).Select(i => GetPixel(i % Size, i / Size, 1)), Run(provider.GetImage(At(1))));
    }

    [Fact]
    public void Deblur_WithAutoDownsample_KeepsTheSourceSize()
    {
        AssertBackgroundRemovedObjectsKept(Run(GetProvider(1, 40, true).GetImage(At(0))));
    }

    [Fact]
    public void Deblur_OfContiguousTiles_FiltersEachTileWithItsNeighboursAndKeepsItsSize()
    {
        var provider = GetProvider(2, 8, false);

        AssertBackgroundRemovedObjectsKept(Run(provider.GetImage(At(0, 2))));
    }
}
