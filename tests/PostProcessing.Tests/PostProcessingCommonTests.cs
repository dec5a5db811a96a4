using PostProcessingCommon.Utilities;
using Xunit;

namespace PostProcessing.Tests;

public class PostProcessingCommonTests
{
    #region MKLUtils

    [Fact]
    public void MKLUtils_FFTsGiveTheImageBack_AndPhaseCorrelationPeaksAtTheShift()
    {
        const int w = 11, h = 10, d = 6, bpp = 2;
        var stride = MKLUtils.GetFFTWidth(w);
        var a = new byte[w * h * d * bpp];
        new Random(7).NextBytes(a);
        // b is a moved circularly by -(3, 2, 1): b(x, y, z) = a(x + 3, y + 2, z + 1).
        var b = new byte[a.Length];
        for (var z = 0; z < d; z++)
            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                    Array.Copy(a, ((((z + 1) % d * h) + (y + 2) % h) * w + (x + 3) % w) * bpp, b, ((z * h + y) * w + x) * bpp, bpp);
        var fa = new float[MKLUtils.GetFFTImage3DSize(w, h, d)];
        var fb = new float[fa.Length];
        MKLUtils.Image3DToFFTFormat(a, fa, w, h, d, bpp);
        MKLUtils.Image3DToFFTFormat(b, fb, w, h, d, bpp);

        // Round trips: the whole volume in 3D, its first plane in 2D; the pad columns are free.
        var volume = (float[])fa.Clone();
        Assert.Null(MKLUtils.FFT3(volume, w, h, d, 0));
        Assert.Null(MKLUtils.IFFT3(volume, w, h, d, 2));
        var plane = fa[..(stride * h)];
        Assert.Null(MKLUtils.FFT2(plane, w, h));
        Assert.NotEqual(fa[0], plane[0]);
        Assert.Null(MKLUtils.IFFT2(plane, w, h));
        for (var i = 0; i < fa.Length; i++)
        {
            if (i % stride >= w) continue;
            Assert.Equal(fa[i], volume[i], 0.05f);
            if (i < plane.Length) Assert.Equal(fa[i], plane[i], 0.05f);
        }

        // Phase correlation as the view and tile alignment compute it.
        var norms = new float[fa.Length];
        Assert.Null(MKLUtils.FFT3(fa, w, h, d));
        Assert.Null(MKLUtils.FFT3(fb, w, h, d));
        MKLUtils.Normalize(fa, norms, 1e-6f);
        MKLUtils.Normalize(fb, norms, 1e-6f);
        MKLUtils.MultiplyByConjugate(fa, fb, fb);
        Assert.Null(MKLUtils.IFFT3(fb, w, h, d));
        var peak = Enumerable.Range(0, fb.Length).Where(i => i % stride < w).MaxBy(i => fb[i]);
        Assert.Equal((3, 2, 1), (peak % stride, peak / stride % h, peak / (stride * h)));
        Assert.True(fb[peak] > 0.9f);
    }

    #endregion
}
