/*
 * Reads a single image from a TIFF file into a caller-supplied byte array. It handles two layouts:
 * a grid of equally sized tiles in one directory, or one directory per plane. Per-plane directory
 * offsets are found lazily, by walking the file or loading an offsets file, and are cached per
 * file path under a lock so later calls can seek straight to a plane. Jetraw and Zstandard data
 * are read raw and decoded here, using scratch buffers from the memory manager. An edge tile
 * smaller than the standard tile is cropped row by row into the destination.
 */
using System.Runtime.InteropServices;
using BitMiracle.LibTiff.Classic;
using ImageIO.Models;
using ImageIO.Utilities.Jetraw;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Services.MemoryManager;
using System.Collections.Immutable;
using PelneNex.Common;
using Tiff = BitMiracle.LibTiff.Classic.Tiff;
using SoftwareCommon.Utilities;

namespace ImageIO.Services.ImageProviders.ImageReaders.Services;

public class TiffStackReader
{
    /// <summary>
    /// Tag values outside the standard libtiff set, so libtiff cannot decode them; data with these
    /// values is read raw and decoded by Jetraw or Zstd below.
    /// </summary>
    private const int JetrawCompressionType = 48124;
    private const int ZstdCompressionType = 50000;

    /// <summary>
    /// Reads a tiff file and extracts the image data. If the tiff is compressed, it will be automatically decompressed.
    /// </summary>
    /// <param name="filePath">Path of the Tiff file.</param>
    /// <param name="image">Image where the data will be extracted to.</param>
    /// <param name="tileId">Tile ID of the desired image (1 based).</param>
    /// <param name="plane">View or plane of the desired image (1 based).</param>
    /// <param name="hasContiguousTiles">True if the dataset has contiguous tiles with a standard size.</param>
    /// <param name="imageSize">Size of each image within the dataset.</param>
    /// <param name="offsetsPath">Optional. Path of the offsets file corresponding to the tiff file. This will speed up reading the Tiff file, especially if it is a BigTiff file.</param>
    /// <returns>Null if reading was successful, otherwise an error message.</returns>
    public unsafe string ReadTiff(string filePath, byte[] image, Vector2I tileId, int plane, bool hasContiguousTiles, ImageSize imageSize, string? offsetsPath = null, MemoryManager memoryManager = null, CancellationToken cancellationToken = default)
    {
        // These checks sit outside the try block, so they throw to the caller instead of coming
        // back as an error message.
        if (image.Length < imageSize.Width * imageSize.Height * imageSize.BytesPerPixel)
        {
            throw new ArgumentException("Image data array is not big enough.", nameof(image));
        }

        IImmutableList<long> imageFileOffsets;
        // With contiguous tiles, one directory holds a grid of tiles of StandardTileSize, which
        // later sizes the scratch buffers and the cropping stride.
        if (hasContiguousTiles)
        {
            if (!imageSize.StandardTileSize.HasValue)
            {
                throw new InvalidOperationException("Standard tile size is not defined for contiguous tiles.");
            }
        }


        lock (_objectLock)
        {
            // The cached list is immutable, so it can be used after the lock is released even if
            // another call replaces the dictionary entry.
            imageFileOffsets = _imageFileOffsets.GetValueOrDefault(filePath, ImmutableList<long>.Empty);
        }

        BaseUniqueId imageId = null;
        BaseUniqueId decodedBufferId = null;
        try
        {
            using var tiff = Tiff.Open(filePath, "r");
            if (tiff == null)
            {
                return $"Could not open OME-TIFF file '{filePath}'.";
            }

            // Without contiguous tiles each plane is its own directory: plane N (1-based) is
            // reached through the directory offset at index N-1.
            if (!hasContiguousTiles)
            {

                if (plane > imageFileOffsets.Count)
                {
                    // The offsets file is consulted only when nothing is cached; a non-null result
                    // from the load resets the list to empty, so the directories are then walked
                    // from the start.
                    if (imageFileOffsets.Count == 0 && offsetsPath != null && File.Exists(offsetsPath) && Json.TryLoadFromJsonFile<IImmutableList<long>>(offsetsPath, out imageFileOffsets) != null)
                    {
                        imageFileOffsets = ImmutableList<long>.Empty;
                    }

                    if (plane > imageFileOffsets.Count)
                    {
                        // The walk resumes from the last known directory: with 3 cached offsets
                        // and plane 5, it seeks to offset[2], then reads directories for indices 3
                        // and 4, giving 5 entries.
                        if (imageFileOffsets.Count != 0 && !tiff.SetSubDirectory(imageFileOffsets.Last()))
                        {
                            return "Could not set OME-TIFF directory.";
                        }

                        var builder = ImmutableArray.CreateBuilder<long>(plane);
                        builder.AddRange(imageFileOffsets);

                        for (var offset = imageFileOffsets.Count; offset < plane; offset++)
                        {
                            // Index 0 needs no read because the first directory is current right
                            // after Open; each later index advances by one directory.
                            if (offset != 0 && !tiff.ReadDirectory())
                            {
                                return "Could not read OME-TIFF directory.";
                            }

                            builder.Add(tiff.CurrentDirOffset());
                        }

                        imageFileOffsets = builder.ToImmutable();
                    }

                    lock (_objectLock)
                    {
                        // The cache is replaced only by a longer list, so a concurrent call that
                        // already walked further is not overwritten by a shorter result.
                        if (!_imageFileOffsets.TryGetValue(filePath, out var existingImageFileOffsets) || existingImageFileOffsets.Count < imageFileOffsets.Count)
                        {
                            _imageFileOffsets[filePath] = imageFileOffsets;
                        }
                    }
                }

                var planeDirectoryOffset = imageFileOffsets[plane - 1];

                if (!tiff.SetSubDirectory(planeDirectoryOffset))
                {
                    return "Could not set OME-TIFF directory.";
                }

            }

            var compressionTag = tiff.GetField(TiffTag.COMPRESSION);
            var compressionType = compressionTag[0].ToInt();
            var isJetrawCompressed = compressionType == JetrawCompressionType;
            var isZstdCompressed = compressionType == ZstdCompressionType;
            var isCompressed = isJetrawCompressed || isZstdCompressed;
            // Cropping is needed for tiles smaller than the standard square, for example a 300x200
            // edge tile when StandardTileSize is 512.
            var needsCropping = hasContiguousTiles && !(imageSize.Width == imageSize.StandardTileSize && imageSize.Height == imageSize.StandardTileSize);

            var holder = image;
            // holder is where libtiff writes; it stays the caller's array only for an uncompressed
            // read with no crop.
            if (needsCropping || isCompressed)
            {
                if (memoryManager == null)
                {
                    // This throw is inside the try, so the caller gets it back as a "Could not
                    // load data" message.
                    throw new InvalidOperationException("Memory manager is required for cropping or decompression.");
                }
                var size = imageSize.Width * imageSize.Height * imageSize.BytesPerPixel;
                if (needsCropping)
                {
                    // The full standard tile is read even though only Width x Height pixels are
                    // kept later.
                    size = imageSize.StandardTileSize.Value * imageSize.StandardTileSize.Value * imageSize.BytesPerPixel;
                }
                if (isZstdCompressed)
                {
                    // Raw Zstandard data can exceed its decoded size, so the buffer is widened to
                    // the compress bound.
                    size = Zstd.GetCompressBound(size);
                }

                // A false result is reported as cancellation; a non-null imageId makes the finally
                // block release this buffer.
                var success = memoryManager.AllocateBuffer(size, out holder, out imageId, cancellationToken);
                if (!success)
                {
                    return "Reading was cancelled.";
                }
                
            }

            int readByteCount;
            if (hasContiguousTiles)
            {
                // Tiles are numbered row by row from 1-based ids: tileId (2,3) with Tiles.X = 4
                // gives (3-1)*4 + (2-1) = 9.
                var tileIndex = (tileId.Y - 1) * imageSize.Tiles.X + (tileId.X - 1);
                if (isCompressed)
                {
                    // Raw reads return the stored bytes untouched, which the Jetraw or Zstd step
                    // below decodes.
                    readByteCount = tiff.ReadRawTile(tileIndex, holder, 0, holder.Length);
                }
                else
                {
                    readByteCount = tiff.ReadEncodedTile(tileIndex, holder, 0, holder.Length);
                }

                if (readByteCount == -1)
                {
                    return "Could not read OME-TIFF tile.";
                }
            }
            else
            {
                // Strips are written back to back, and each call gets only the space left; the
                // summed count becomes the input length for the decoders.
                var numberOfStrips = tiff.NumberOfStrips();
                var totalBytesRead = 0;
                
                for (var strip = 0; strip < numberOfStrips; strip++)
                {
                    int bytesRead;
                    if (isCompressed)
                    {
                        bytesRead = tiff.ReadRawStrip(strip, holder, totalBytesRead, holder.Length - totalBytesRead);
                    }
                    else
                    {
                        bytesRead = tiff.ReadEncodedStrip(strip, holder, totalBytesRead, holder.Length - totalBytesRead);
                    }

                    if (bytesRead == -1)
                    {
                        return "Could not read OME-TIFF strip.";
                    }

                    totalBytesRead += bytesRead;
                }

                readByteCount = totalBytesRead;
            }

            if (isJetrawCompressed)
            {
                if (memoryManager == null)
                {
                    throw new InvalidOperationException("Memory manager is required for Jetraw decompression.");
                }

                var decodedBuffer = image;
                // outputSize counts pixels, not bytes: a 300x200 image gives 60000 whatever
                // BytesPerPixel is.
                var outputSize = imageSize.Width * imageSize.Height;
                // When cropping, the decoded tile is larger than the image array, so it is decoded
                // into its own tile-sized buffer and copied out by the cropping step.
                if (needsCropping)
                {
                    var size = imageSize.StandardTileSize.Value * imageSize.StandardTileSize.Value * imageSize.BytesPerPixel;
                    outputSize = imageSize.StandardTileSize.Value * imageSize.StandardTileSize.Value;
                    if (!memoryManager.AllocateBuffer(size, out decodedBuffer, out decodedBufferId, cancellationToken))
                    {
                        return "Reading was cancelled.";
                    }
                }

                // Both arrays are pinned so the native decoder receives pointers that stay fixed
                // during the call.
                fixed (byte* encodedPtr = holder)
                {
                    fixed (byte* decodedPtr = decodedBuffer)
                    {
                        var result = Jetraw.jetraw_decode((IntPtr)encodedPtr, readByteCount, (IntPtr)decodedPtr, outputSize);
                        if (result != 0)
                        {
                            return $"Error during Jetraw decompression, error code: {result}.";
                        }
                    }
                }

                holder = decodedBuffer;
                
            }

            if (isZstdCompressed)
            {
                if (memoryManager == null)
                {
                    throw new InvalidOperationException("Memory manager is required for Zstandard decompression.");
                }

                var decodedBuffer = image;
                if (needsCropping)
                {
                    var size = imageSize.StandardTileSize.Value * imageSize.StandardTileSize.Value * imageSize.BytesPerPixel;
                    
                    if (!memoryManager.AllocateBuffer(size, out decodedBuffer, out decodedBufferId, cancellationToken))
                    {
                        return "Reading was cancelled.";
                    }
                }

                // Only the bytes actually read are passed, because holder may be sized to the
                // compress bound and its tail is unused.
                var resultno = Zstd.Decompress(holder.AsSpan(0, readByteCount), decodedBuffer);
                if (Zstd.IsError(resultno))
                {
                    return $"Error during Zstandard decompression, error code: {resultno}.";
                }

                holder = decodedBuffer;


            }

            // Rows are copied from the tile stride to the image stride: with tile 512, width 300
            // and 2 bytes per pixel, each of Height rows copies 600 bytes from offset line*1024 to
            // offset line*600.
            if (needsCropping)
            {
                var bytesPerReadLine = imageSize.StandardTileSize.Value * imageSize.BytesPerPixel;
                var bytesPerWriteLine = imageSize.Width * imageSize.BytesPerPixel;

                for (var line = 0; line < imageSize.Height; line++)
                {
                    Buffer.BlockCopy(holder, line * bytesPerReadLine, image, line * bytesPerWriteLine, bytesPerWriteLine);
                }
            }

            return null;
        }
        catch (Exception exception)
        {
            return $"Could not load data: {exception.Message}";
        }
        finally
        {
            // Buffers are released on every path, error returns and exceptions included.
            if (imageId != null)
            {
                memoryManager.ReleaseBuffer(imageId);
            }

            if (decodedBufferId != null)
            {
                memoryManager.ReleaseBuffer(decodedBufferId);
            }
        }
    }
    
    /// <summary>
    /// Reports the compression of the file's first directory; on failure it returns a message and
    /// leaves compression as None.
    /// </summary>
    public static string? GetAssociatedCompressionMethod(string filePath, out CompressionMethod compression)
    {
        compression = CompressionMethod.None;
        try
        {
            using var tiff = Tiff.Open(filePath, "r");
            if (tiff == null)
            {
                return $"Could not open OME-TIFF file '{filePath}'.";
            }

            var compressionTag = tiff.GetField(TiffTag.COMPRESSION);
            var compressionType = compressionTag[0].ToInt();

            // Any other tag value, standard libtiff methods other than LZW included, maps to None.
            compression = compressionType switch
            {
                JetrawCompressionType => CompressionMethod.Jetraw,
                ZstdCompressionType => CompressionMethod.ZSTD_MEDIUM,
                (int)Compression.LZW => CompressionMethod.LZW,
                _ => CompressionMethod.None
            };

            return null;
        }
        catch (Exception exception)
        {
            return $"Could not load data: {exception.Message}";
        }
    }

    /// <summary>
    /// Per-file directory offsets indexed by plane minus one; shared by all ReadTiff calls on this
    /// instance and guarded by _objectLock.
    /// </summary>
    private readonly Dictionary<string, IImmutableList<long>> _imageFileOffsets = new();
    private readonly object _objectLock = new();
}
