/*
 * Writes a raw byte buffer as an uncompressed, multi-page grayscale TIFF with LibTiff.Classic, one
 * page per plane, creating the target folder if needed.
 */
using System;
using System.IO;
using BitMiracle.LibTiff.Classic;

namespace ImageIO.Utilities;

public static class TiffUtils
{
    public static void WriteTiff(string filePath, ReadOnlySpan<byte> image, int width, int height, int planes, int bytesPerPixels)
    {
        var existingFolder = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(existingFolder) && !Directory.Exists(existingFolder))
        {
            Directory.CreateDirectory(existingFolder);
        }

        using Tiff? output = Tiff.Open(filePath, "w");
        if (output is null)
        {
            throw new Exception("Could not open output TIFF file.");
        }

        const double dpi = 96;

        // The image must hold planes * width * height * bytesPerPixels bytes laid back to back; a
        // shorter buffer makes the slice below throw.
        var planeSize = width * height * bytesPerPixels;
        var index = 0;

        for (var i = 0; i < planes; i++)
        {
            // Tags are set again for every plane because WriteDirectory closes the current page
            // and the next one starts empty.
            output.SetField(TiffTag.IMAGEWIDTH, width);
            output.SetField(TiffTag.IMAGELENGTH, height);
            output.SetField(TiffTag.SAMPLESPERPIXEL, 1);
            output.SetField(TiffTag.BITSPERSAMPLE, 8 * bytesPerPixels);
            output.SetField(TiffTag.ORIENTATION, Orientation.TOPLEFT);
            // The whole plane goes into one strip, so strip 0 is the only strip written per page.
            output.SetField(TiffTag.ROWSPERSTRIP, height);
            output.SetField(TiffTag.XRESOLUTION, dpi);
            output.SetField(TiffTag.YRESOLUTION, dpi);
            output.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
            output.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
            output.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
            output.SetField(TiffTag.COMPRESSION, Compression.NONE);
            output.SetField(TiffTag.FILLORDER, FillOrder.MSB2LSB);
            output.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
            // Convert.ToUInt16 throws when there are more than 65535 planes.
            output.SetField(TiffTag.PAGENUMBER, Convert.ToUInt16(i), Convert.ToUInt16(planes));

            var planeBytes = image[index..(index + planeSize)];
            output.WriteEncodedStrip(0, planeBytes.ToArray(), planeSize);
            output.WriteDirectory();

            index += planeSize;
        }
    }
}
