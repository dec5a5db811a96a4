/*
 * Wraps native Intel MKL routines for float vector arithmetic and for real-to-complex FFTs of 2D
 * and 3D images. Complex data is stored as interleaved real and imaginary float pairs, so the
 * complex wrappers pass half the float length to MKL as their element count. Images are converted
 * into a padded layout whose rows are GetFFTWidth(width) floats long, which lets the forward and
 * backward transforms run in place in one buffer. A round trip calls Image2DToFFTFormat or
 * Image3DToFFTFormat, then FFT2 or FFT3, works on the spectrum, then calls IFFT2 or IFFT3 and
 * FFTFormatToImage2D or 3D. The FFT methods return native failures as a message string and throw
 * on bad arguments.
 */
using System.Runtime.InteropServices;

namespace PostProcessingCommon.Utilities;
/// <summary>
/// Utilities for Intel Math Kernel Library.
/// </summary>
public static class MKLUtils
{
    /// <summary>
    /// Subtracts one array from the other element-wise
    /// using Intel Math Kernel Library.
    /// </summary>
    /// <param name="a">Left-hand vector.</param>
    /// <param name="b">Right-hand vector.</param>
    /// <param name="y">The preallocated destination array for the result.</param>
    public static void Subtract(ReadOnlySpan<float> a, ReadOnlySpan<float> b, Span<float> y)
    {
        if (a == null)
        {
            throw new ArgumentNullException(nameof(a), "Input array cannot be null.");
        }
        if (b == null)
        {
            throw new ArgumentNullException(nameof(b), "Input array cannot be null.");
        }
        if (y == null)
        {
            throw new ArgumentNullException(nameof(y), "Output array cannot be null.");
        }
        // MKL writes a.Length results through a raw pointer with no bounds of its own, so all
        // three lengths must agree before the call.
        if (a.Length != b.Length || a.Length != y.Length)
        {
            throw new ArgumentException("Input and output arrays must have the same length.");
        }

        unsafe
        {
            // fixed pins each span's memory so the garbage collector cannot move it while MKL
            // reads and writes through the pointers.
            fixed (float* pa = &a.GetPinnableReference())
            fixed (float* pb = &b.GetPinnableReference())
            fixed (float* py = &y.GetPinnableReference())
            {
                MKL.vsSub(a.Length, pa, pb, py);
            }
        }
    }

    /// <summary>
    /// Multiplies one complex array by another element-wise
    /// using Intel Math Kernel Library.
    /// </summary>
    /// <param name="a">Left-hand vector.</param>
    /// <param name="b">Right-hand vector.</param>
    /// <param name="y">The preallocated destination array for the result.</param>
    public static void MultiplyComplex(ReadOnlySpan<float> a, ReadOnlySpan<float> b, Span<float> y)
    {
        if (a == null)
        {
            throw new ArgumentNullException(nameof(a), "Input array cannot be null.");
        }
        if (b == null)
        {
            throw new ArgumentNullException(nameof(b), "Input array cannot be null.");
        }
        if (y == null)
        {
            throw new ArgumentNullException(nameof(y), "Output array cannot be null.");
        }
        if (a.Length != b.Length || a.Length != y.Length)
        {
            throw new ArgumentException("Input and output arrays must have the same length.");
        }

        // Interleaved data holds Length / 2 complex values: a Length of 8 gives 4 complex
        // products. With an odd Length, the trailing float of y is left unwritten.
        var n = a.Length / 2;
        unsafe
        {
            fixed (float* pa = &a.GetPinnableReference())
            fixed (float* pb = &b.GetPinnableReference())
            fixed (float* py = &y.GetPinnableReference())
            {
                MKL.vcMul(n, pa, pb, py);
            }
        }
    }

    /// <summary>
    /// Multiplies one array by a scalar satisfying:
    /// <code language="C#">for (int i = 0; i &lt; vector.Length; i++)
    ///     vector[i] = vector[i] * scalar;</code>
    /// </summary>
    /// <param name="vector">The vector to multiply by a scalar in place.</param>
    /// <param name="scalar">The scalar to multiply the vector coordinates by.</param>
    public static void MultiplyByScalar(Span<float> vector, float scalar)
    {
        // Scaling happens in place, so there is no separate output span and no length check.
        if (vector == null)
        {
            throw new ArgumentNullException(nameof(vector), "Vector cannot be null.");
        }

        unsafe
        {
            fixed (float* px = &vector.GetPinnableReference())
            {
                // An increment of 1 scales every consecutive float. IFFT2 and IFFT3 use this call
                // to rescale their whole buffer.
                MKL.cblas_sscal(vector.Length, scalar, px, 1);
            }
        }
    }

    /// <summary>
    /// Multiplies one complex array by another complex conjugate element-wise
    /// using Intel Math Kernel Library.
    /// </summary>
    /// <param name="a">Left-hand vector.</param>
    /// <param name="b">Right-hand vector.</param>
    /// <param name="y">The preallocated destination array for the result.</param>
    public static void MultiplyByConjugate(ReadOnlySpan<float> a, ReadOnlySpan<float> b, Span<float> y)
    {
        if (a == null)
        {
            throw new ArgumentNullException(nameof(a), "Input array cannot be null.");
        }
        if (b == null)
        {
            throw new ArgumentNullException(nameof(b), "Input array cannot be null.");
        }
        if (y == null)
        {
            throw new ArgumentNullException(nameof(y), "Output array cannot be null.");
        }
        if (a.Length != b.Length || a.Length != y.Length)
        {
            throw new ArgumentException("Input and output arrays must have the same length.");
        }

        // Each of the n outputs is a[k] times the complex conjugate of b[k]. For example, (1+2i)
        // times the conjugate of (3+4i) is (1+2i)(3-4i) = 11+2i.
        var n = a.Length / 2;
        unsafe
        {
            fixed (float* pa = &a.GetPinnableReference())
            fixed (float* pb = &b.GetPinnableReference())
            fixed (float* py = &y.GetPinnableReference())
            {
                MKL.vcMulByConj(n, pa, pb, py);
            }
        }
    }

    /// <summary>
    /// Computes the element-wise complex conjugate of input vector
    /// using Intel Math Kernel Library.
    /// </summary>
    /// <param name="vector">Input vector.</param>
    /// <param name="y">The preallocated destination vector for the conjugate.</param>
    public static void Conjugate(ReadOnlySpan<float> vector, Span<float> y)
    {
        if (vector == null)
        {
            throw new ArgumentNullException(nameof(vector), "Input array cannot be null.");
        }
        if (y == null)
        {
            throw new ArgumentNullException(nameof(y), "Output array cannot be null.");
        }
        if (vector.Length != y.Length)
        {
            throw new ArgumentException("Input and output arrays must have the same length.");
        }

        // Only the imaginary float of each of the n pairs changes sign, so [1,2,3,-4] becomes
        // [1,-2,3,4].
        var n = vector.Length / 2;
        unsafe
        {
            fixed (float* px = &vector.GetPinnableReference())
            fixed (float* py = &y.GetPinnableReference())
            {
                MKL.vcConj(n, px, py);
            }
        }
    }

    /// <summary>
    /// Computes the magnitude of the complex vector
    /// using Intel Math Kernel Library.
    /// </summary>
    /// <param name="vector">Input vector.</param>
    /// <param name="magnitude">Preallocated magnitude buffer.</param>
    public static void ComputeMagnitude(ReadOnlySpan<float> vector, Span<float> magnitude)
    {
        if (vector == null)
        {
            throw new ArgumentNullException(nameof(vector), "Input array cannot be null.");
        }
        if (magnitude == null)
        {
            throw new ArgumentNullException(nameof(magnitude), "Magnitude array cannot be null.");
        }
        // Magnitudes are packed one per complex value, so n floats suffice. The vector [3,4,0,1]
        // writes [5,1] into the first two slots and leaves any further slots untouched.
        var n = vector.Length / 2;
        if (magnitude.Length < n)
        {
            throw new ArgumentException("Magnitude array must have at least half the length of the input vector.");
        }

        unsafe
        {
            fixed (float* px = &vector.GetPinnableReference())
            fixed (float* pm = &magnitude.GetPinnableReference())
            {
                MKL.vcAbs(n, px, pm);
            }
        }
    }

    /// <summary>
    /// Normalizes the complex vector
    /// using Intel Math Kernel Library.
    /// </summary>
    /// <param name="vector">Input vector to be normalized in place.</param>
    /// <param name="buffer">Preallocated magnitude buffer.</param>
    /// <param name="tol">Minimum value to try and normalize.</param>
    public static void Normalize(Span<float> vector, Span<float> buffer, float tol)
    {
        if (vector == null)
        {
            throw new ArgumentNullException(nameof(vector), "Input array cannot be null.");
        }
        if (buffer == null)
        {
            throw new ArgumentNullException(nameof(buffer), "Buffer cannot be null.");
        }
        // The final multiply reads one factor per float, so the buffer must be as long as the
        // vector, even though the magnitudes fill only its first half.
        if (vector.Length != buffer.Length)
        {
            throw new ArgumentException("Input and buffer arrays must have the same length.");
        }

        // The buffer passes through three stages. ComputeMagnitude fills its first half,
        // InvertMagnitude turns those values into reciprocals and spreads each one over both
        // floats of its pair, and vsMul then scales the real and imaginary parts by the same
        // factor. For [3,4], the magnitude 5 becomes 0.2 in both slots and the vector becomes
        // [0.6,0.8]. A magnitude at or below tol gives 0, so that element is zeroed rather than
        // divided.
        ComputeMagnitude(vector, buffer);
        InvertMagnitude(buffer, tol);

        unsafe
        {
            fixed (float* px = &vector.GetPinnableReference())
            fixed (float* pm = &buffer.GetPinnableReference())
            {
                // The output pointer is the vector's own pointer, so the normalised values
                // overwrite the input.
                MKL.vsMul(vector.Length, pm, px, px);
            }
        }
    }

    /// <summary>
    /// Works on the n = Length / 2 magnitudes at the front of the buffer, first in whole SIMD
    /// blocks, then in a scalar tail, then by expanding them to one value per float of each complex
    /// pair.
    /// </summary>
    private static void InvertMagnitude(Span<float> magnitude, float tol)
    {
        int n = magnitude.Length / 2;
        int vectorSize = System.Numerics.Vector<float>.Count;
        // j counts the full SIMD blocks and m the floats they cover. With n = 10 and 8 lanes, j =
        // 1 and m = 8, and the tail loop handles indices 8 and 9.
        int j = n / vectorSize;
        int m = j * vectorSize;
        // Cast reinterprets the first m floats as Vector<float> blocks over the same memory, so
        // the assignments below write straight into magnitude.
        var magnitudeVectors = MemoryMarshal.Cast<float, System.Numerics.Vector<float>>(magnitude.Slice(0, m));
        var tolVector = new System.Numerics.Vector<float>(tol);
        for (int i = 0; i < j; i++)
        {
            // Compute element-wise using Vector
            var inverseVector = System.Numerics.Vector.Divide(System.Numerics.Vector<float>.One, magnitudeVectors[i]);
            // A zero magnitude gives infinity in the division above, but the mask keeps only lanes
            // strictly greater than tol, so those lanes end up as 0.
            var condition = System.Numerics.Vector.GreaterThan(magnitudeVectors[i], tolVector);
            magnitudeVectors[i] = System.Numerics.Vector.ConditionalSelect(condition, inverseVector, System.Numerics.Vector<float>.Zero);
        }
        for (int i = m; i < n; i++)
        {
            // Applies the same rule as the SIMD loop to the n - m values that do not fill a whole
            // block.
            magnitude[i] = magnitude[i] > tol ? (1.0f / magnitude[i]) : 0.0f;
        }
        // Runs downward so each magnitude[c] is read before any write can reach it. The writes
        // land at 2c and 2c+1, which are at or above c and have already been read. [a,b] at the
        // front becomes [a,a,b,b].
        for (int c = n - 1; c >= 0; c--)
        {
            magnitude[c * 2] = magnitude[c];
            magnitude[c * 2 + 1] = magnitude[c];
        }
    }

    /// <summary>
    /// Gives the floats per row in the FFT layout: width / 2 + 1 complex values of two floats each.
    /// A width of 4 or 5 gives 6, leaving 2 or 1 pad floats after the pixels. This is the room the
    /// in-place complex output needs.
    /// </summary>
    public static int GetFFTWidth(int width) => 2 * (width / 2 + 1);
    /// <summary>
    /// Gives the total floats of a padded 2D buffer; the 3D form also multiplies by depth.
    /// </summary>
    public static int GetFFTImage2DSize(int width, int height) => GetFFTWidth(width) * height;
    public static int GetFFTImage3DSize(int width, int height, int depth) => GetFFTWidth(width) * height * depth;

    public static void SetFFTFormatPadValues2D(float[] fftImage, int width, int height, float value)
    {
        var stride = GetFFTWidth(width);
        // The buffer must be exactly height padded rows; an image-sized buffer is rejected.
        if (fftImage.Length != height * stride)
        {
            throw new ArgumentException($"FFT image length must be {height * stride} for FFT processing.", nameof(fftImage));
        }
        unsafe
        {
            fixed (float* pfft = fftImage)
            {
                for (var y = 0; y < height; ++y)
                {
                    var rowOffset = y * stride;
                    // Only the pad columns from width up to stride - 1 are written, so the pixel
                    // values stay as they are. The image conversions never touch these columns.
                    for (var x = width; x < stride; ++x)
                    {
                        pfft[rowOffset + x] = value;
                    }
                }
            }
        }
    }

    public static void SetFFTFormatPadValues3D(Span<float> fftImage, int width, int height, int depth, float value)
    {
        var stride = GetFFTWidth(width);
        if (fftImage.Length != height * stride * depth)
        {
            throw new ArgumentException($"FFT image length must be {height * stride * depth} for FFT processing.", nameof(fftImage));
        }
        unsafe
        {
            fixed (float* pfft = &fftImage.GetPinnableReference())
            {
                for (var z = 0; z < depth; ++z)
                {
                    // Slices are laid back to back, each holding height padded rows.
                    var sliceOffset = z * stride * height;
                    for (var y = 0; y < height; ++y)
                    {
                        var rowOffset = sliceOffset + y * stride;
                        for (var x = width; x < stride; ++x)
                        {
                            pfft[rowOffset + x] = value;
                        }
                    }
                }
            }
        }
    }

    public static void Image2DToFFTFormat(ReadOnlySpan<byte> image, Span<float> fftImage, int width, int height, int bytesPerPixel)
    {
        var stride = GetFFTWidth(width);
        // Both lengths are checked before bytesPerPixel is looked at. An unsupported depth whose
        // sizes happen to match therefore throws at the first pixel, before anything is written.
        // With a zero width or height, no pixel is visited and nothing throws.
        if (image.Length != width * height * bytesPerPixel)
        {
            throw new ArgumentException("Image buffer size does not match expected dimensions.", nameof(image));
        }
        if (fftImage.Length != stride * height)
        {
            throw new ArgumentException($"FFT image length must be {stride * height} for FFT processing.", nameof(fftImage));
        }
        unsafe
        {
            fixed (byte* pimg = &image.GetPinnableReference())
            fixed (float* pfft = &fftImage.GetPinnableReference())
            {
                for (var y = 0; y < height; ++y)
                {
                    var rowOffset = y * width;
                    var rowOffsetFFT = y * stride;
                    for (var x = 0; x < width; ++x)
                    {
                        var pixelOffset = rowOffset + x;
                        var pixelOffsetFFT = rowOffsetFFT + x;
                        // Only 16-bit pixels are converted; any other bytesPerPixel throws.
                        if (bytesPerPixel == 2)
                        {
                            // The byte pointer is read as ushort, so pixelOffset counts pixels
                            // rather than bytes, in the machine's byte order. The pad floats of
                            // each row keep whatever the buffer already held.
                            pfft[pixelOffsetFFT] = *(((ushort*)pimg) + pixelOffset);
                        }
                        else
                        {
                            throw new ArgumentException($"Unsupported bytes per pixel: {bytesPerPixel}");
                        }
                    }
                }
            }
        }
    }

    public static void Image3DToFFTFormat(ReadOnlySpan<byte> image, Span<float> fftImage, int width, int height, int depth, int bytesPerPixel)
    {
        var stride = GetFFTWidth(width);
        if (image.Length != width * height * depth * bytesPerPixel)
        {
            throw new ArgumentException("Image buffer size does not match expected dimensions.", nameof(image));
        }
        if (fftImage.Length != stride * height * depth)
        {
            throw new ArgumentException($"FFT image length must be {stride * height * depth} for FFT processing.", nameof(fftImage));
        }
        unsafe
        {
            fixed (byte* pimg = &image.GetPinnableReference())
            fixed (float* pfft = &fftImage.GetPinnableReference())
            {
                for (var z = 0; z < depth; ++z)
                {
                    // Source slices are width * height pixels apart, while destination slices are
                    // stride * height floats apart, so the two offsets are tracked separately.
                    var sliceOffset = z * width * height;
                    var sliceOffsetFFT = z * stride * height;
                    for (var y = 0; y < height; ++y)
                    {
                        var rowOffset = sliceOffset + y * width;
                        var rowOffsetFFT = sliceOffsetFFT + y * stride;
                        for (var x = 0; x < width; ++x)
                        {
                            var pixelOffset = rowOffset + x;
                            var pixelOffsetFFT = rowOffsetFFT + x;
                            if (bytesPerPixel == 2)
                            {
                                pfft[pixelOffsetFFT] = *(((ushort*)pimg) + pixelOffset);
                            }
                            else
                            {
                                throw new ArgumentException($"Unsupported bytes per pixel: {bytesPerPixel}");
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Drops the pad columns and turns each remaining float back into a 16-bit pixel.
    /// </summary>
    public static void FFTFormatToImage2D(ReadOnlySpan<float> fftImage, Span<byte> image, int width, int height, int bytesPerPixel)
    {
        var stride = GetFFTWidth(width);
        if (fftImage.Length != height * stride)
        {
            throw new ArgumentException($"FFT image length must be {height * stride} for IFFT processing.", nameof(fftImage));
        }
        if (image.Length != width * height * bytesPerPixel)
        {
            throw new ArgumentException("Image buffer size does not match expected dimensions.", nameof(image));
        }
        unsafe
        {
            fixed (float* pfft = &fftImage.GetPinnableReference())
            fixed (byte* pimg = &image.GetPinnableReference())
            {
                for (var y = 0; y < height; ++y)
                {
                    var rowOffsetFFT = y * stride;
                    var rowOffset = y * width;
                    for (var x = 0; x < width; ++x)
                    {
                        var pixelOffsetFFT = rowOffsetFFT + x;
                        var pixelOffset = rowOffset + x;
                        // Values are rounded half to even and then clamped to the ushort range:
                        // 2.5 gives 2, -3.2 gives 0 and 70000.4 gives 65535.
                        if (bytesPerPixel == 2)
                        {
                            *(((ushort*)pimg) + pixelOffset) = (ushort)Math.Clamp(MathF.Round(pfft[pixelOffsetFFT]), 0, ushort.MaxValue);
                        }
                        else
                        {
                            throw new ArgumentException($"Unsupported bytes per pixel: {bytesPerPixel}");
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// This overload copies the first width floats of each padded row with no rounding or clamping,
    /// so the output keeps the full float values.
    /// </summary>
    public static void FFTFormatToImage2D(ReadOnlySpan<float> fftImage, Span<float> image, int width, int height)
    {
        var stride = GetFFTWidth(width);
        if (fftImage.Length != height * stride)
        {
            throw new ArgumentException($"FFT image length must be {height * stride} for IFFT processing.", nameof(fftImage));
        }
        if (image.Length != width * height)
        {
            throw new ArgumentException("Image buffer size does not match expected dimensions.", nameof(image));
        }
        // Copy with force 32-bit
        for (var y = 0; y < height; ++y)
        {
            var rowOffsetFFT = y * stride;
            var rowOffset = y * width;
            // Each row is copied as one span slice, and the pad floats after width are skipped.
            fftImage.Slice(rowOffsetFFT, width).CopyTo(image.Slice(rowOffset, width));
        }
    }

    /// <summary>
    /// Applies the same rounding and clamping as the 2D byte overload, slice by slice, with
    /// separate slice offsets for the padded source and the packed destination.
    /// </summary>
    public static void FFTFormatToImage3D(ReadOnlySpan<float> fftImage, Span<byte> image, int width, int height, int depth, int bytesPerPixel)
    {
        var stride = GetFFTWidth(width);
        if (fftImage.Length != stride * height * depth)
        {
            throw new ArgumentException($"FFT image length must be {stride * height * depth} for IFFT processing.", nameof(fftImage));
        }
        if (image.Length != width * height * depth * bytesPerPixel)
        {
            throw new ArgumentException("Image buffer size does not match expected dimensions.", nameof(image));
        }
        unsafe
        {
            fixed (float* pfft = &fftImage.GetPinnableReference())
            fixed (byte* pimg = &image.GetPinnableReference())
            {
                for (var z = 0; z < depth; ++z)
                {
                    var sliceOffsetFFT = z * stride * height;
                    var sliceOffset = z * width * height;
                    for (var y = 0; y < height; ++y)
                    {
                        var rowOffsetFFT = sliceOffsetFFT + y * stride;
                        var rowOffset = sliceOffset + y * width;
                        for (var x = 0; x < width; ++x)
                        {
                            var pixelOffsetFFT = rowOffsetFFT + x;
                            var pixelOffset = rowOffset + x;
                            if (bytesPerPixel == 2)
                            {
                                *(((ushort*)pimg) + pixelOffset) = (ushort)Math.Clamp(MathF.Round(pfft[pixelOffsetFFT]), 0, ushort.MaxValue);
                            }
                            else
                            {
                                throw new ArgumentException($"Unsupported bytes per pixel: {bytesPerPixel}");
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Runs a forward real 2D transform in place. On success the buffer holds height rows of width
    /// / 2 + 1 interleaved complex values and the result is null. A failing MKL step returns its
    /// message instead, while bad arguments throw.
    /// </summary>
    public static string FFT2(Span<float> image, int width, int height, int nThreads = 1)
    {
        if (image == null)
        {
            throw new ArgumentNullException(nameof(image), "Image data cannot be null.");
        }
        var stride = GetFFTWidth(width);
        if (image.Length != height * stride)
        {
            throw new ArgumentException($"Image data length must be {height * stride} for FFT processing.", nameof(image));
        }

        var descriptor = IntPtr.Zero;
        int status = -1;
        string errMsg = null!;
        // errMsg is null after each successful step. The first non-null message returns at once,
        // and the finally block still frees the descriptor.
        try
        {
            // Dimensions are listed from slowest to fastest, so width is the contiguous axis.
            var dimensions = new[] { height, width };

            status = MKL.DftiCreateDescriptor(out descriptor, MKL.DftiSingle, MKL.DftiReal, 2, dimensions);
            errMsg = GetFFTStatusError(status); if (errMsg != null) return errMsg;

            // Complex-complex storage in CCE format makes each output row width / 2 + 1 complex
            // values, which is the room GetFFTWidth reserves.
            status = MKL.DftiSetValue(descriptor, MKL.DftiConjugateEvenStorage, MKL.DftiComplexComplex);
            errMsg = GetFFTStatusError(status); if (errMsg != null) return errMsg;

            status = MKL.DftiSetValue(descriptor, MKL.DftiPackedFormat, MKL.DftiCceFormat);
            errMsg = GetFFTStatusError(status); if (errMsg != null) return errMsg;

            // Input strides are counted in floats: the first entry is the offset, then the row
            // step of stride floats, then the pixel step of 1.
            var strideIn = new[] { 0, stride, 1 };
            status = MKL.DftiSetValue(descriptor, MKL.DftiInputStrides, strideIn);
            errMsg = GetFFTStatusError(status); if (errMsg != null) return errMsg;

            // Output strides count complex values, so the row step is halved. A width of 5 gives a
            // stride of 6 floats and 3 complex values per row.
            var strideOut = new[] { 0, stride / 2, 1 };
            status = MKL.DftiSetValue(descriptor, MKL.DftiOutputStrides, strideOut);
            errMsg = GetFFTStatusError(status); if (errMsg != null) return errMsg;

            // A negative thread count is passed as 0.
            status = MKL.DftiSetValue(descriptor, MKL.DftiThreadLimit, nThreads < 0 ? 0 : nThreads);
            errMsg = GetFFTStatusError(status); if (errMsg != null) return errMsg;

            // Commit must come after every setting and before the compute call.
            status = MKL.DftiCommitDescriptor(descriptor);
            errMsg = GetFFTStatusError(status); if (errMsg != null) return errMsg;

            unsafe
            {
                fixed (float* pData = &image.GetPinnableReference())
                {
                    // One pointer serves as both input and output, so the spectrum overwrites the
                    // image.
                    status = MKL.DftiComputeForward(descriptor, pData);
                }
            }
            errMsg = GetFFTStatusError(status); if (errMsg != null) return errMsg;
        }
        finally
        {
            // The descriptor is freed on every exit once it exists. On an early return the value
            // has already been chosen, so a failure here cannot replace that message. On the
            // normal path, errMsg ends as the result of freeing.
            if (descriptor != IntPtr.Zero)
            {
                status = MKL.DftiFreeDescriptor(ref descriptor);
                errMsg = GetFFTStatusError(status);
            }
        }
        return errMsg;
    }

    /// <summary>
    /// Follows the same steps as FFT2, with depth as the slowest axis.
    /// </summary>
    public static string FFT3(Span<float> image, int width, int height, int depth, int nThreads = 1)
    {
        if (image == null)
        {
            throw new ArgumentNullException(nameof(image), "Image data cannot be null.");
        }
        var stride = GetFFTWidth(width);
        if (image.Length != height * stride * depth)
        {
            throw new ArgumentException($"Image data length must be {height * stride * depth} for FFT processing.", nameof(image));
        }

        var descriptor = IntPtr.Zero;
        int status = -1;
        string errMsg = null!;
        try
        {
            var dimensions = new[] { depth, height, width };

            status = MKL.DftiCreateDescriptor(out descriptor, MKL.DftiSingle, MKL.DftiReal, 3, dimensions);
            errMsg = GetFFTStatusError(status); if (errMsg != null) return errMsg;

            status = MKL.DftiSetValue(descriptor, MKL.DftiConjugateEvenStorage, MKL.DftiComplexComplex);
            errMsg = GetFFTStatusError(status); if (errMsg != null) return errMsg;

            status = MKL.DftiSetValue(descriptor, MKL.DftiPackedFormat, MKL.DftiCceFormat);
            errMsg = GetFFTStatusError(status); if (errMsg != null) return errMsg;

            // Slices are height * stride floats apart. Width 5 and height 4 give 24 floats per
            // slice on input and 12 complex values on output.
            var strideIn = new[] { 0, height * stride, stride, 1 };
            status = MKL.DftiSetValue(descriptor, MKL.DftiInputStrides, strideIn);
            errMsg = GetFFTStatusError(status); if (errMsg != null) return errMsg;

            var strideOut = new[] { 0, height * stride / 2, stride / 2, 1 };
            status = MKL.DftiSetValue(descriptor, MKL.DftiOutputStrides, strideOut);
            errMsg = GetFFTStatusError(status); if (errMsg != null) return errMsg;

            status = MKL.DftiSetValue(descriptor, MKL.DftiThreadLimit, nThreads < 0 ? 0 : nThreads);
            errMsg = GetFFTStatusError(status); if (errMsg != null) return errMsg;

            status = MKL.DftiCommitDescriptor(descriptor);
            errMsg = GetFFTStatusError(status); if (errMsg != null) return errMsg;

            unsafe
            {
                fixed (float* pData = &image.GetPinnableReference())
                {
                    status = MKL.DftiComputeForward(descriptor, pData);
                }
            }
            errMsg = GetFFTStatusError(status); if (errMsg != null) return errMsg;
        }
        finally
        {
            if (descriptor != IntPtr.Zero)
            {
                status = MKL.DftiFreeDescriptor(ref descriptor);
                errMsg = GetFFTStatusError(status);
            }
        }
        return errMsg;
    }

    /// <summary>
    /// Inverts FFT2 on the same buffer. Here the input strides count complex values and the output
    /// strides count floats, the reverse of the forward setup.
    /// </summary>
    public static string IFFT2(Span<float> image, int width, int height, int nThreads = 1)
    {
        if (image == null)
        {
            throw new ArgumentNullException(nameof(image), "Image data cannot be null.");
        }
        var stride = GetFFTWidth(width);
        if (image.Length != height * stride)
        {
            throw new ArgumentException($"Image data length must be {height * stride} for IFFT processing.", nameof(image));
        }

        var descriptor = IntPtr.Zero;
        int status = -1;
        string errMsg = null!;
        try
        {
            var dimensions = new[] { height, width };

            status = MKL.DftiCreateDescriptor(out descriptor, MKL.DftiSingle, MKL.DftiReal, 2, dimensions);
            errMsg = GetFFTStatusError(status); if (errMsg != null) return errMsg;

            status = MKL.DftiSetValue(descriptor, MKL.DftiConjugateEvenStorage, MKL.DftiComplexComplex);
            errMsg = GetFFTStatusError(status); if (errMsg != null) return errMsg;

            status = MKL.DftiSetValue(descriptor, MKL.DftiPackedFormat, MKL.DftiCceFormat);
            errMsg = GetFFTStatusError(status); if (errMsg != null) return errMsg;

            var strideIn = new[] { 0, stride / 2, 1 };
            status = MKL.DftiSetValue(descriptor, MKL.DftiInputStrides, strideIn);
            errMsg = GetFFTStatusError(status); if (errMsg != null) return errMsg;

            var strideOut = new[] { 0, stride, 1 };
            status = MKL.DftiSetValue(descriptor, MKL.DftiOutputStrides, strideOut);
            errMsg = GetFFTStatusError(status); if (errMsg != null) return errMsg;

            status = MKL.DftiSetValue(descriptor, MKL.DftiThreadLimit, nThreads < 0 ? 0 : nThreads);
            errMsg = GetFFTStatusError(status); if (errMsg != null) return errMsg;

            status = MKL.DftiCommitDescriptor(descriptor);
            errMsg = GetFFTStatusError(status); if (errMsg != null) return errMsg;

            unsafe
            {
                fixed (float* pData = &image.GetPinnableReference())
                {
                    // The spectrum is read and the real image is written into the same buffer,
                    // with its pixels at the start of each padded row.
                    status = MKL.DftiComputeBackward(descriptor, pData);
                }
            }
            errMsg = GetFFTStatusError(status); if (errMsg != null) return errMsg;
        }
        finally
        {
            if (descriptor != IntPtr.Zero)
            {
                status = MKL.DftiFreeDescriptor(ref descriptor);
                errMsg = GetFFTStatusError(status);
            }
        }

        // Division by number of elements as IFFT is not performed onto normalized FFT
        var factor = 1.0f / (width * height);
        // The scaling is reached only when no step returned early, and it still runs if freeing
        // the descriptor failed. It covers the whole buffer, pad floats included. For 4 x 2 the
        // factor is 0.125.
        MultiplyByScalar(image, factor);
        return errMsg;
    }

    /// <summary>
    /// Inverts FFT3 on the same buffer, with the stride roles swapped as in IFFT2.
    /// </summary>
    public static string IFFT3(Span<float> image, int width, int height, int depth, int nThreads = 1)
    {
        if (image == null)
        {
            throw new ArgumentNullException(nameof(image), "Image data cannot be null.");
        }
        int stride = GetFFTWidth(width);
        if (image.Length != height * stride * depth)
        {
            throw new ArgumentException($"Image data length must be {height * stride * depth} for IFFT processing.", nameof(image));
        }

        var descriptor = IntPtr.Zero;
        int status = -1;
        string errMsg = null!;
        try
        {
            var dimensions = new[] { depth, height, width };

            status = MKL.DftiCreateDescriptor(out descriptor, MKL.DftiSingle, MKL.DftiReal, 3, dimensions);
            errMsg = GetFFTStatusError(status); if (errMsg != null) return errMsg;

            status = MKL.DftiSetValue(descriptor, MKL.DftiConjugateEvenStorage, MKL.DftiComplexComplex);
            errMsg = GetFFTStatusError(status); if (errMsg != null) return errMsg;

            status = MKL.DftiSetValue(descriptor, MKL.DftiPackedFormat, MKL.DftiCceFormat);
            errMsg = GetFFTStatusError(status); if (errMsg != null) return errMsg;

            // Complex input strides are half the float strides: width 5 and height 4 give 12
            // complex values per slice and 3 per row.
            var strideIn = new[] { 0, height * stride / 2, stride / 2, 1 };
            status = MKL.DftiSetValue(descriptor, MKL.DftiInputStrides, strideIn);
            errMsg = GetFFTStatusError(status); if (errMsg != null) return errMsg;

            var strideOut = new[] { 0, height * stride, stride, 1 };
            status = MKL.DftiSetValue(descriptor, MKL.DftiOutputStrides, strideOut);
            errMsg = GetFFTStatusError(status); if (errMsg != null) return errMsg;

            status = MKL.DftiSetValue(descriptor, MKL.DftiThreadLimit, nThreads < 0 ? 0 : nThreads);
            errMsg = GetFFTStatusError(status); if (errMsg != null) return errMsg;

            status = MKL.DftiCommitDescriptor(descriptor);
            errMsg = GetFFTStatusError(status); if (errMsg != null) return errMsg;

            unsafe
            {
                fixed (float* pData = &image.GetPinnableReference())
                {
                    status = MKL.DftiComputeBackward(descriptor, pData);
                }
            }
            errMsg = GetFFTStatusError(status); if (errMsg != null) return errMsg;
        }
        finally
        {
            if (descriptor != IntPtr.Zero)
            {
                status = MKL.DftiFreeDescriptor(ref descriptor);
                errMsg = GetFFTStatusError(status);
            }
        }

        // Division by number of elements as IFFT is not performed onto normalized FFT
        var factor = 1.0f / (width * height * depth);
        // For 4 x 4 x 2 the factor is 1/32.
        MultiplyByScalar(image, factor);
        return errMsg;
    }

    /// <summary>
    /// Turns a Dfti status into null or text. A zero status gives null. A status for which
    /// DftiErrorClass against DftiNoError returns nonzero also gives null. Any other status gives
    /// MKL's message.
    /// </summary>
    private static string GetFFTStatusError(int status)
    {
        if (status == MKL.DftiNoError)
        {
            return null!;
        }
        if (MKL.DftiErrorClass(status, MKL.DftiNoError) != MKL.DftiNoError)
        {
            return null!;
        }
        return MKL.DftiErrorMessage(status);
    }
}

/// <summary>
/// P/Invoke methods wrappers for MKL.
/// </summary>
internal static class MKL
{
    /// <summary>
    /// These parameter and value identifiers are passed as plain ints to the Dfti functions below,
    /// so each must equal the native library's value.
    /// </summary>
    internal const int DftiNoError = 0;
    internal const int DftiBackwardScale = 5;
    internal const int DftiConjugateEvenStorage = 10;
    internal const int DftiInputStrides = 12;
    internal const int DftiOutputStrides = 13;
    internal const int DftiPackedFormat = 21;
    internal const int DftiThreadLimit = 27;
    internal const int DftiComplex = 32;
    internal const int DftiReal = 33;
    internal const int DftiSingle = 35;
    internal const int DftiDouble = 36;
    internal const int DftiComplexComplex = 39;
    internal const int DftiCceFormat = 57;

    // Subtract vectors
    [DllImport("mkl_rt.2.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void vsSub(int n, float* a, float* b, float* y);

    // Multiply vectors
    [DllImport("mkl_rt.2.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void vsMul(int n, float* a, float* b, float* y);
    // Multiply complex vectors
    [DllImport("mkl_rt.2.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void vcMul(int n, float* a, float* b, float* y);

    /// <summary>
    /// Computes y[k] = a[k] * conj(b[k]) over n interleaved complex values.
    /// </summary>
    [DllImport("mkl_rt.2.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void vcMulByConj(int n, float* a, float* b, float* y);

    /// <summary>
    /// Writes the conjugates of n complex values from a into y.
    /// </summary>
    [DllImport("mkl_rt.2.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void vcConj(int n, float* a, float* y);

    /// <summary>
    /// Writes n real magnitudes into y from n complex inputs.
    /// </summary>
    [DllImport("mkl_rt.2.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void vcAbs(int n, float* a, float* y);

    /// <summary>
    /// Scales n entries of x, incX floats apart, by a in place.
    /// </summary>
    [DllImport("mkl_rt.2.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void cblas_sscal(int n, float a, float* x, int incX);

    // 32-bit real FFT
    [DllImport("mkl_rt.2.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int DftiCreateDescriptor(out IntPtr handle, int precision, int domain, int dimension, [In] int[] lengths);

    [DllImport("mkl_rt.2.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int DftiCommitDescriptor(IntPtr handle);

    [DllImport("mkl_rt.2.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe int DftiComputeForward(IntPtr handle, [In][Out] float* data);

    [DllImport("mkl_rt.2.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe int DftiComputeBackward(IntPtr handle, [In][Out] float* data);

    [DllImport("mkl_rt.2.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int DftiFreeDescriptor(ref IntPtr handle);

    /// <summary>
    /// Three overloads bind the same native entry for int, int array and float values.
    /// </summary>
    [DllImport("mkl_rt.2.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int DftiSetValue(IntPtr handle, int configParam, int configValue);

    [DllImport("mkl_rt.2.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int DftiSetValue(IntPtr handle, int configParam, [In] int[] configValues);

    [DllImport("mkl_rt.2.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int DftiSetValue(IntPtr handle, int configParam, float configValue);

    [DllImport("mkl_rt.2.dll", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int DftiErrorClass(int status, int errorClass);

    [DllImport("mkl_rt.2.dll", EntryPoint = "DftiErrorMessage", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr DftiErrorMessageInternal(int status);

    /// <summary>
    /// The native call returns a pointer to a C string, which is copied into a managed string.
    /// </summary>
    internal static string DftiErrorMessage(int status) => Marshal.PtrToStringAnsi(DftiErrorMessageInternal(status))!;
}
