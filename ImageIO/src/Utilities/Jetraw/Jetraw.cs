/*
 * Declares bindings to the native dpcore and jetraw libraries and uses them to test whether Jetraw
 * compression works here. Each class's static constructor registers its DLL with
 * SignatureChecker's resolver before any of its native calls resolve. IsLibraryInstalled forces
 * every binding of its class to resolve and reports failure instead of throwing. CheckLicense
 * chains the two: it reads camera identifiers from dpcore, prepares a blank 512×512 16-bit image
 * for the first one and encodes it with jetraw, returning true only if every step returns 0.
 */
using System;
using System.Collections.Immutable;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using SoftwareCommon.Utilities;

namespace ImageIO.Utilities.Jetraw;

public static class DPCore
{
    [DllImport("dpcore.dll")]
    public static extern int dpcore_init();

    [DllImport("dpcore.dll")]
    public static extern int dpcore_load_parameters([MarshalAs(UnmanagedType.LPWStr)] string file_path);

    [DllImport("dpcore.dll")]
    public static extern int dpcore_prepare_image(nint imgbuf, int imgsize,
        [MarshalAs(UnmanagedType.LPStr)] string identifier, float error_bound = 1.0f);

    [DllImport("dpcore.dll")]
    public static extern int dpcore_embed_meta(nint imgbuf, int imgsize,
        [MarshalAs(UnmanagedType.LPStr)] string identifier);

    /// <summary>
    /// Calculate and return camera identifier count (all availible).
    /// </summary>
    /// <returns>Camera identifier count.</returns>
    [DllImport("dpcore.dll")]
    public static extern int dpcore_identifier_count();

    /// <summary>
    /// Get camera identifiers - all availible.
    /// Identifiers are '0' separated.
    /// </summary>
    /// <returns>Error code.</returns>
    [DllImport("dpcore.dll")]
    public static extern int dpcore_get_identifiers(byte[]? buf, ref int bufSize);

    static DPCore()
    {
        var currentAssembly = typeof(DPCore).Assembly;
        const string dllName = "dpcore.dll";

        SignatureChecker.ConfigureTrustedDllResolver(currentAssembly, [dllName]);
    }

    public static bool IsLibraryInstalled()
    {
        try
        {
            // PrelinkAll binds every DllImport of the class now, so a missing DLL or entry point
            // shows up here as an exception rather than at a later call.
            Marshal.PrelinkAll(typeof(DPCore));
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static string? GetAvailableIdentifiers(out IImmutableList<string> identifiers)
    {
        identifiers = ImmutableArray<string>.Empty;

        var identifierSize = 0;

        // This first call passes no buffer and only reads back the needed size; its return code is
        // not checked.
        dpcore_get_identifiers(null, ref identifierSize);

        var identifierBytes = new byte[identifierSize];
        var result = dpcore_get_identifiers(identifierBytes, ref identifierSize);

        if (result != 0)
        {
            return "Unable to get camera identifiers from Jetraw library. Error code: " + result;
        }
        
        var builder = ImmutableArray.CreateBuilder<string>();

        var stringBuilder = new StringBuilder();
        // Each zero byte closes one identifier, and each other byte becomes one char. Bytes after
        // the last zero are dropped, and two zeros in a row give an empty entry. For example,
        // bytes 'A','B',0,'C',0 give "AB" and "C".
        foreach (var b in identifierBytes)
        {
            if (b == 0)
            {
                builder.Add(stringBuilder.ToString());
                stringBuilder.Clear();
            }
            else
            {
                stringBuilder.Append((char)b);
            }
        }
        
        identifiers = builder.ToImmutable();

        return null;
    }
}


public static class Jetraw
{
    [DllImport("jetraw.dll")]
    public static extern int jetraw_encode(nint pImgBuffer, uint imgWidth, uint imgHeight, nint pDstBuffer, ref int pDstLen);

    [DllImport("jetraw.dll")]
    public static extern int jetraw_decode(nint pSrcBuffer, int srcLen, nint pImgBuffer, int imgPixels);

    static Jetraw()
    {
        var currentAssembly = typeof(DPCore).Assembly;
        const string dllName = "jetraw.dll";

        SignatureChecker.ConfigureTrustedDllResolver(currentAssembly, [dllName]);
    }

    public static bool IsLibraryInstalled()
    {
        try
        {
            Marshal.PrelinkAll(typeof(Jetraw));
            return true;
        }
        catch
        {
            return false;
        }
    }


    private const int LicenseCheckImageWidth = 512;
    private const int LicenseCheckImageHeight = 512;
    private const int LicenseCheckImageBytesPerPixel = 2;

    public static unsafe bool CheckLicense()
    {
        if (!DPCore.IsLibraryInstalled())
        {
            return false;
        }

        // Any exception from the native calls, such as a failed lookup of jetraw.dll, which was
        // not prelinked, becomes a false result.
        try
        {
            if (DPCore.GetAvailableIdentifiers(out var identifiers) is not null)
            {
                return false;
            }

            if (identifiers.Count == 0)
            {
                return false;
            }

            var cameraIdentifier = identifiers[0];

            // Equals 512*512*2 = 524288, the byte size of a 16-bit 512×512 image; half of it,
            // 262144, is passed to dpcore as the image size.
            const int bufferPixelCount = LicenseCheckImageWidth*LicenseCheckImageHeight*2;

            var imageArray = new byte[bufferPixelCount];
            var compressedArray = new byte[bufferPixelCount];
            // Starts at the capacity of the destination buffer and is passed by reference to the
            // encoder.
            var compressedLength = bufferPixelCount;

            // Pinning keeps both arrays at fixed addresses while native code reads and writes them
            // through raw pointers.
            fixed (byte* imagePtr = imageArray)
            fixed (byte* compressedPtr = compressedArray)
            {
                if (DPCore.dpcore_prepare_image((nint)imagePtr, bufferPixelCount/2, cameraIdentifier) != 0)
                {
                    return false;
                }

                if (Jetraw.jetraw_encode((nint)imagePtr, LicenseCheckImageWidth, LicenseCheckImageHeight,
                    (nint)compressedPtr, ref compressedLength) != 0)
                {
                    return false;
                }
            }

            return true;
        }
        catch
        {
            return false;
        }
    }
}
