/*
 * Checks ShadingCorrectedImageProvider against a stack made from a known quadratic shading: each
 * pixel is the dark offset 100 plus 1000 times the shading polynomial at (x, y), rounded. A
 * correct flattening leaves 1100, the offset plus the signal, in every pixel, and the tolerance of
 * one covers the rounding. The factors come from the metadata unless the settings turn that off
 * and give their own.
 */
using System.Collections.Immutable;
using ShadingCorrectionStep.Models.Settings;
using ShadingCorrectionStep.Services.ShadingCorrectedImageProvider;
using SoftwareCommon.Models.Math;
using Xunit;

namespace PostProcessing.Tests;

public class ShadingCorrectionStepTests
{
    private static readonly Quad2D Shading = new(0.8, 0.02, 0.03, 0.001, -0.002, 0.004);
    /// <summary>
    /// With these factors the provider hands out the source's own image task, as the pass-through
    /// test checks by id.
    /// </summary>
    private static readonly Quad2D Flat = new(1, 0, 0, 0, 0, 0);

    /// <summary>
    /// A flat signal of 1000 above the dark offset of 100, shaded by <paramref name="shading"/>.
    /// </summary>
    private static MemoryImageProvider Source(Quad2D shading, IImmutableList<Quad2D>? metadataFactors, long? darkOffset = 100) =>
        TestSupport.Stack(TestSupport.Metadata(8, 6, 2, 1) with { DarkOffset = darkOffset, ShadingCorrectionFactors = metadataFactors },
            (x, y, _) => (int)Math.Round(100 + 1000 * (shading.A0 + shading.Ax * x + shading.Ay * y +
                shading.Axx * x * x + shading.Ayy * y * y + shading.Axy * x * y)));

    [Fact]
    public void ShadingCorrection_WithFactorsFromMetadata_FlattensTheImage()
    {
        var source = Source(Shading, [Shading]);

        var provider = new ShadingCorrectedImageProvider(source, new ShadingCorrectionStepSettings { Enabled = true });

        Assert.All(TestSupport.Plane(provider.GetImage(TestSupport.Position(2))), v => Assert.InRange(v, 1099, 1101));
        // The corrected image's metadata carries no shading factors, since they are already
        // applied.
        Assert.Null(provider.GetImageMetadata(TestSupport.Position())!.ShadingCorrectionFactors);
    }

    [Fact]
    public void ShadingCorrection_WithFlatFactors_PassesTheImageThrough()
    {
        var source = Source(Shading, [Flat]);

        var provider = new ShadingCorrectedImageProvider(source, new ShadingCorrectionStepSettings { Enabled = true });

        // Equal ids mean the provider returns the source's image unchanged rather than a corrected
        // copy.
        Assert.Equal(source.GetImage(TestSupport.Position())!.Id, provider.GetImage(TestSupport.Position())!.Id);
    }

    [Fact]
    public void ShadingCorrection_WithoutDarkOffset_Fails()
    {
        var source = Source(Shading, [Shading], darkOffset: null);

        var provider = new ShadingCorrectedImageProvider(source, new ShadingCorrectionStepSettings { Enabled = true });

        // A missing dark offset shows up as the task result's error message, not as an exception
        // from GetImage.
        Assert.Equal("Cannot compute shading corrected image without dark offset information.",
            TestSupport.Result(provider.GetImage(TestSupport.Position())!).ErrorMessage);
    }

    [Fact]
    public void ShadingCorrection_WithFactorsSetByHand_UsesThemInsteadOfTheMetadata()
    {
        // The metadata's factors are flat, so only the hand-set ones can flatten the image.
        var source = Source(Shading, [Flat]);
        // With FactorsFromMetadata off, CorrectionFactors replaces the metadata's flat factors.
        var settings = new ShadingCorrectionStepSettings { Enabled = true, FactorsFromMetadata = false, CorrectionFactors = [Shading] };

        var provider = new ShadingCorrectedImageProvider(source, settings);

        Assert.All(TestSupport.Plane(provider.GetImage(TestSupport.Position())), v => Assert.InRange(v, 1099, 1101));
    }
}
