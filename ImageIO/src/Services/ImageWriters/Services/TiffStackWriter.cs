/*
 * Writes single-channel grayscale image stacks to TIFF files through BitMiracle LibTiff. A file
 * holds either one strip page per plane or a single tiled page built from contiguous tiles.
 * Callers size an output buffer with GetPreparedImageLength and fill it with PrepareTiff, which
 * pads partial tiles to the standard tile size and, for Jetraw and Zstandard, compresses the
 * pixels itself. The prepared bytes and their length then go to WriteTiff. Open Tiff handles are
 * cached per path and reused across calls, each path guarded by its own lock object, while one
 * shared lock protects both dictionaries and the disposed flag.
 */
using PelneNex.Common;
using Tiff = BitMiracle.LibTiff.Classic.Tiff;
using BitMiracle.LibTiff.Classic;
using ImageIO.Models;
using ImageIO.Utilities.Jetraw;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Services.Caching;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Threading;

namespace ImageIO.Services.ImageWriters.Services
{
    /// <summary>
    /// Class that handles writing a stack of images to a Tiff file
    /// </summary>
    public class TiffStackWriter : IDisposable
    {
        /// <summary>
        /// the tiff tag for the Zstandard compession mode
        /// </summary>
        public const int ZstdCompressionTag = 50_000;

        /// <summary>
        /// the tiff tag for the jetraw compession mode
        /// </summary>
        public const int JetrawCompressionTag = 48124;

        /// <summary>
        /// Preferred tile size for precompressed images
        /// </summary>
        public const int PreferredTileSize = 512;

        /// <summary>
        /// the tiff tag for storing tiff offsets
        /// </summary>
        public const string TiffOffsetKey = "TiffOffsets";

        /// <summary>
        /// Stores the currently opened tiff files
        /// </summary>
        readonly Dictionary<string, Tiff> _bitMiracleTiffFiles = new();

        /// <summary>
        /// Stores the currently used locks for each file
        /// </summary>
        readonly Dictionary<string, object> _fileObjectLocks = new();

        /// <summary>
        /// Lock object for all operations
        /// </summary>
        readonly object _objectLock = new();

        /// <summary>
        /// Whether the object has been disposed
        /// </summary>
        bool _isDisposed;

        /// <summary>
        /// Returns the required stream length in bytes for the prepared image data
        /// </summary>
        /// <param name="compression"></param>
        /// <param name="hasContiguousTiles"></param>
        /// <param name="imageSize"></param>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException"></exception>
        public static int GetPreparedImageLength(CompressionMethod compression, bool hasContiguousTiles, ImageSize imageSize)
        {
            var width = imageSize.Width;
            var height = imageSize.Height;

            // Padding is needed only for contiguous tiles whose size differs from
            // StandardTileSize; if StandardTileSize is null the comparisons are true, so padTiles
            // becomes true and the null check below throws.
            var padTiles = hasContiguousTiles &&
                (width != imageSize.StandardTileSize ||
                height != imageSize.StandardTileSize);

            var isPrecompressed = IsPrecompressed(compression);

            // Zero signals that no separate prepared buffer is needed, because the image is
            // neither padded nor compressed by this class.
            if (!padTiles && !isPrecompressed)
            {
                return 0;
            }

            if (padTiles)
            {
                if (imageSize.StandardTileSize == null)
                {
                    throw new InvalidOperationException("Standard tile size is not defined for contiguous tiles.");
                }

                // Padded images are always sized as one full square tile, e.g. a 300x200 edge tile
                // with StandardTileSize 512 becomes 512x512.
                width = (int)imageSize.StandardTileSize;
                height = (int)imageSize.StandardTileSize;
            }

            // Continuing the example with 2 bytes per pixel: 512 * 512 * 2 = 524288 bytes.
            var uncompressedLength = width * height * imageSize.BytesPerPixel;

            if (!isPrecompressed)
            {
                return uncompressedLength;
            }

            switch (compression)
            {
                case CompressionMethod.Jetraw:
                    // Jetraw output is budgeted at the uncompressed size, so the buffer is never
                    // smaller than the raw pixels handed to the encoder.
                    return uncompressedLength;
                case CompressionMethod.ZSTD_LOW:
                case CompressionMethod.ZSTD_MEDIUM:
                case CompressionMethod.ZSTD_HIGH:
                    // Zstandard can expand data that does not compress, so its worst-case bound is
                    // used instead of the raw length.
                    return Zstd.GetCompressBound(uncompressedLength);
                default:
                    throw new InvalidOperationException("Unsupported compression method.");
            }
        }

        /// <summary>
        /// Prepares the image for writing to the Tiff file
        /// </summary>
        public static unsafe string? PrepareTiff(
            byte[] image,
            byte[] preparedImage,
            out int preparedImageLength,
            CompressionMethod compression,
            bool hasContiguousTiles,
            ImageSize imageSize,
            string? jetrawIdentifier = default,
            MemoryManager? memoryManager = null,
            CancellationToken cancellationToken = default)
        {
            // Set first so that every early error return leaves the out value at zero.
            preparedImageLength = 0;

            var width = imageSize.Width;
            var height = imageSize.Height;
            var isPrecompressed = IsPrecompressed(compression);

            // Same padding rule as GetPreparedImageLength, so a buffer sized there matches what
            // this method writes.
            var padTiles = hasContiguousTiles &&
                (width != imageSize.StandardTileSize ||
                height != imageSize.StandardTileSize);

            BaseUniqueId? baseUniqueId = default;
            byte[] imageToProcess = image;

            // When padding without compression, the padded pixels are written straight into
            // preparedImage and become the final output. When compressing, a temporary buffer
            // holds the padded pixels and preparedImage receives the compressed bytes.
            if (padTiles)
            {
                imageToProcess = preparedImage;
                if (isPrecompressed)
                {
                    if (memoryManager == null)
                    {
                        throw new InvalidOperationException("Memory manager is required for padding tiles.");
                    }

                    if (imageSize.StandardTileSize == null)
                    {
                        throw new InvalidOperationException("Standard tile size is not defined for contiguous tiles.");
                    }

                    var bufferLength = (int)imageSize.StandardTileSize * (int)imageSize.StandardTileSize * imageSize.BytesPerPixel;
                    // AllocateBuffer replaces imageToProcess with a buffer from the memory manager
                    // and records its id in baseUniqueId for release below; a false result is
                    // reported as cancellation.
                    if (!memoryManager.AllocateBuffer(bufferLength, ref imageToProcess, ref baseUniqueId, cancellationToken, true))
                    {
                        return "Writing was cancelled";
                    }
                }

                // Each source row is width * BytesPerPixel bytes, and each destination row is a
                // full tile row. The loop copies every source row to the start of its padded row;
                // bytes to the right of the image and rows below it are not written by this loop.
                var sourceRowLength = width * imageSize.BytesPerPixel;

                if (imageSize.StandardTileSize == null)
                {
                    throw new InvalidOperationException("Standard tile size is not defined for contiguous tiles.");
                }

                var destRowLength = (int)imageSize.StandardTileSize * imageSize.BytesPerPixel;

                for (var y = 0; y < height; y++)
                {
                    Buffer.BlockCopy(image, y * sourceRowLength, imageToProcess, y * destRowLength, sourceRowLength);
                }

                if (imageSize.StandardTileSize == null)
                {
                    throw new InvalidOperationException("Standard tile size is not defined for contiguous tiles.");
                }

                // From here on, width and height describe the padded tile, so the lengths and the
                // encoder dimensions below use the full tile size.
                width = (int)imageSize.StandardTileSize;
                height = (int)imageSize.StandardTileSize;
            }

            // The byte count of the pixels to compress, or the final prepared length when no
            // compression follows.
            var imageLength = width * height * imageSize.BytesPerPixel;

            // Uncompressed output is either the padded copy already in preparedImage or, without
            // padding, the caller's own image, so only the length is reported.
            if (!isPrecompressed)
            {
                preparedImageLength = imageLength;
                return null;
            }

            switch (compression)
            {
                case CompressionMethod.Jetraw:
                    {
                        if (jetrawIdentifier == null)
                        {
                            return "No Jetraw identifier provided for Jetraw compression.";
                        }

                        var pixelCount = width * height;

                        // Process the image
                        fixed (byte* imagePtr = imageToProcess.AsSpan()[..imageLength])
                        fixed (byte* outPtr = preparedImage)
                        {
                            // The Jetraw preparation step runs on the pinned pixel buffer using
                            // the caller's identifier; any non-zero result is returned as an error
                            // message.
                            var result = DPCore.dpcore_prepare_image((IntPtr)imagePtr, pixelCount, jetrawIdentifier);

                            if (result != 0)
                            {
                                return $"Error while preparing image for Jetraw compression, error code: {result}";
                            }

                            // imageLength is passed by reference, and the value read back
                            // afterwards is stored as the compressed length in
                            // preparedImageLength.
                            result = ImageIO.Utilities.Jetraw.Jetraw.jetraw_encode((IntPtr)imagePtr, (uint)width, (uint)height, (IntPtr)outPtr, ref imageLength);

                            if (result != 0)
                            {
                                return $"Error during compression to Jetraw, error code: {result}";
                            }

                            preparedImageLength = imageLength;
                        }

                        break;
                    }
                case CompressionMethod.ZSTD_LOW:
                case CompressionMethod.ZSTD_MEDIUM:
                case CompressionMethod.ZSTD_HIGH:
                    {
                        // ZSTD_LOW, ZSTD_MEDIUM and ZSTD_HIGH map to levels -7, 1 and 6.
                        var compressionLevel = GetZstdCompressionLevel(compression);

                        // Process the image
                        var compressedLength = Zstd.Compress(imageToProcess.AsSpan()[..imageLength], preparedImage, compressionLevel);
                        // Zstd.Compress returns either the compressed byte count or an error code,
                        // so IsError must be checked before the value is used as a length.
                        if (Zstd.IsError(compressedLength))
                        {
                            return $"Error during compression to Zstandard, error code: {compressedLength}";
                        }

                        preparedImageLength = compressedLength;
                        break;
                    }
                default:
                    throw new InvalidOperationException("Unsupported compression method.");
            }

            // baseUniqueId is set only when a temporary padding buffer was allocated, which also
            // required a non-null memoryManager.
            if (baseUniqueId != null)
            {
                memoryManager!.ReleaseBuffer(baseUniqueId);
            }

            return null;
        }

        /// <summary>
        /// Writes the given image to the Tiff file. Returns error message, or null if successful
        /// </summary>
        public string? WriteTiff(
            string filePath,
            byte[] image,
            int imageLength,
            Vector2I tileId,
            int plane,
            bool hasContiguousTiles,
            ImageSize imageSize,
            CompressionMethod compression,
            string? tiffDescription = default,
            string? jetrawIdentifier = default,
            MemoryManager? memoryManager = null,
            CancellationToken cancellationToken = default)
        {
            var isPrecompressed = IsPrecompressed(compression);

            // Write to the Tiff file
            lock (GetTiffFileLock(filePath))
            {
                // The caller holds the per-file lock, so no other call through this writer can
                // open or close the same path while the handle is fetched and used.
                var error = GetTiffFile(filePath, out var tiff, out var newFile);
                if (error != null)
                {
                    return error;
                }

                // Strip files get a full set of page tags for every plane, because each plane is
                // its own directory. Tiled files set them only once, when the file is first
                // opened, since all tiles share one directory.
                if (newFile || !hasContiguousTiles)
                {
                    tiff.SetField(TiffTag.IMAGEWIDTH, imageSize.TotalWidth);
                    tiff.SetField(TiffTag.IMAGELENGTH, imageSize.TotalHeight);
                    tiff.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                    // For example, 2 bytes per pixel gives 16 bits per sample.
                    tiff.SetField(TiffTag.BITSPERSAMPLE, imageSize.BytesPerPixel * CacheDataProvider.BitsPerByte);
                    tiff.SetField(TiffTag.ORIENTATION, Orientation.TOPLEFT);

                    tiff.SetField(TiffTag.XRESOLUTION, 96d);
                    tiff.SetField(TiffTag.YRESOLUTION, 96d);
                    tiff.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
                    tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                    tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);

                    // The Jetraw and Zstandard cases store only the custom compression tag value
                    // in the file; the pixel data was already compressed by PrepareTiff.
                    switch (compression)
                    {
                        case CompressionMethod.LZW:
                            tiff.SetField(TiffTag.COMPRESSION, Compression.LZW);
                            break;
                        case CompressionMethod.Jetraw:
                            tiff.SetField(TiffTag.COMPRESSION, JetrawCompressionTag);
                            break;
                        case CompressionMethod.ZSTD_LOW:
                        case CompressionMethod.ZSTD_MEDIUM:
                        case CompressionMethod.ZSTD_HIGH:
                            tiff.SetField(TiffTag.COMPRESSION, ZstdCompressionTag);
                            break;
                        default:
                            tiff.SetField(TiffTag.COMPRESSION, Compression.NONE);
                            break;
                    }

                    tiff.SetField(TiffTag.FILLORDER, FillOrder.MSB2LSB);
                    tiff.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);

                    // The description is written only into the first directory of a newly opened
                    // file.
                    if (newFile && !string.IsNullOrEmpty(tiffDescription))
                    {
                        tiff.SetField(TiffTag.IMAGEDESCRIPTION, System.Text.Encoding.UTF8.GetBytes(tiffDescription));
                    }
                }

                // The tile size is read in the tiled branch below, so a missing StandardTileSize
                // is rejected before any tile is written.
                if (hasContiguousTiles)
                {
                    if (imageSize.StandardTileSize == null)
                    {
                        throw new InvalidOperationException("Standard tile size is not defined for contiguous tiles.");
                    }
                }

                if (!hasContiguousTiles)
                {
                    // The whole plane is written as a single strip of full image height, so the
                    // strip index is always 0.
                    tiff.SetField(TiffTag.ROWSPERSTRIP, imageSize.Height);
                    // plane is 1-based, while the page number tag is stored 0-based alongside the
                    // total number of planes; Convert.ToUInt16 throws if either value falls
                    // outside the ushort range.
                    tiff.SetField(TiffTag.PAGENUMBER, Convert.ToUInt16(plane - 1), Convert.ToUInt16(imageSize.Planes));

                    // Raw writes store the bytes as given, so already compressed data is not
                    // compressed again. Encoded writes let LibTiff apply the compression chosen
                    // above, such as LZW or none.
                    if (isPrecompressed)
                    {
                        if (tiff.WriteRawStrip(0, image, imageLength) == -1)
                        {
                            return $"Could not write image strip to '{filePath}'.";
                        }
                    }
                    else
                    {
                        if (tiff.WriteEncodedStrip(0, image, imageLength) == -1)
                        {
                            return $"Could not write image strip to '{filePath}'.";
                        }
                    }

                    // Closing the directory finishes this plane's page, and the next WriteTiff
                    // call on the same handle fills a fresh directory.
                    if (!tiff.WriteDirectory())
                    {
                        return $"Could not write TIFF directory to '{filePath}'.";
                    }
                }
                else
                {
                    // Tile dimensions and the single page number are set only when the file is
                    // opened; later tiles reuse the open directory, and no WriteDirectory call is
                    // made here.
                    if (newFile)
                    {
                        tiff.SetField(TiffTag.TILEWIDTH, imageSize.StandardTileSize);
                        tiff.SetField(TiffTag.TILELENGTH, imageSize.StandardTileSize);
                        tiff.SetField(TiffTag.PAGENUMBER, 0, 1);
                    }

                    // Tile ids are 1-based and counted row by row. With Tiles.X = 4, tile (2, 3)
                    // gives (3 - 1) * 4 + (2 - 1) = 9.
                    var tileIndex = (tileId.Y - 1) * imageSize.Tiles.X + (tileId.X - 1);

                    // The same raw-or-encoded choice as for strips, applied to the computed tile
                    // slot.
                    if (isPrecompressed)
                    {
                        if (tiff.WriteRawTile(tileIndex, image, imageLength) == -1)
                        {
                            return $"Could not write image tile to '{filePath}'.";
                        }
                    }
                    else
                    {
                        if (tiff.WriteEncodedTile(tileIndex, image, imageLength) == -1)
                        {
                            return $"Could not write image tile to '{filePath}'.";
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Write the collected TIFF directory offsets to JSON
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="directoryCount"></param>
        /// <param name="offsetPath"></param>
        public string? WriteTiffOffsets(string filePath, int directoryCount, string offsetPath)
        {
            // openWrite is false, so a path not already open is opened for reading. A handle still
            // cached from writing is reused as it is.
            lock (GetTiffFileLock(filePath))
            {
                var error = GetTiffFile(filePath, out var tiff, out _, false);
                if (error != null)
                {
                    return error;
                }

                var offsetSizes = new List<long>();

                // Reading always starts from the first directory, so the offsets come out in page
                // order.
                if (!tiff.SetDirectory(0))
                {
                    return $"Could not write TIFF offsets. Could not access directory 0 in '{filePath}'.";
                }

                // The first directory is already loaded by SetDirectory(0). Each later step
                // advances to the next directory and fails if fewer than directoryCount
                // directories exist.
                for (var i = 0; i < directoryCount; i++)
                {
                    if (i != 0)
                    {
                        if (!tiff.ReadDirectory())
                        {
                            return $"Could not read directory for TIFF file.";
                        }
                    }

                    offsetSizes.Add(tiff.CurrentDirOffset());
                }

                // Creates the target folder before saving, and returns whatever TrySaveToJsonFile
                // reports.
                Directory.CreateDirectory(Path.GetDirectoryName(offsetPath)!);
                return Json.TrySaveToJsonFile(offsetPath, offsetSizes);
            }
        }

        /// <summary>
        /// Gets or creates a lock object for the TIFF file
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private object GetTiffFileLock(string filePath)
        {
            // Exactly one lock object exists per path for the writer's lifetime. CloseTiff does
            // not remove entries here, so a reopened file is guarded by the same object.
            lock (_objectLock)
            {
                if (!_fileObjectLocks.TryGetValue(filePath, out var lockObj))
                {
                    lockObj = new object();
                    _fileObjectLocks[filePath] = lockObj;
                }

                return lockObj;
            }
        }

        /// <summary>
        /// Gets the TIFF file with the specified path
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="tiffFile"></param>
        /// <param name="openWrite">If true, TIFF file should be open for writing. Otherwise, it should be open for reading</param>
        /// <returns></returns>
        private string? GetTiffFile(string filePath, out Tiff? tiffFile, out bool isNewFile, bool openWrite = true)
        {
            isNewFile = false;
            tiffFile = null;
            // The disposed check and cache lookup share _objectLock with Dispose, so no new file
            // is cached after disposal has begun.
            lock (_objectLock)
            {
                if (_isDisposed)
                {
                    return "Image writer is disposed.";
                }

                if (_bitMiracleTiffFiles.TryGetValue(filePath, out tiffFile))
                {
                    return null;
                }
            }

            // Reached only when the path is not cached. Opening happens outside _objectLock,
            // relying on the caller's per-file lock to keep two threads from opening the same
            // path.
            isNewFile = true;

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            }
            catch
            {
                return $"Could not write image. Could not create directory for '{filePath}'.";
            }

            // "w8" opens the file for writing in BigTIFF format, and "r" opens it read-only.
            var mode = openWrite ? "w8" : "r";

            tiffFile = Tiff.Open(filePath, mode);
            if (tiffFile == null)
            {
                return $"Could not open file '{filePath}' for writing.";
            }

            // The new handle is cached so that later calls for the same path write into the same
            // file.
            lock (_objectLock)
            {
                _bitMiracleTiffFiles[filePath] = tiffFile;
            }

            return null;
        }

        /// <summary>
        /// Closes the Tiff file with the specified path
        /// </summary>
        /// <param name="filePath"></param>
        /// <exception cref="InvalidOperationException"></exception>
        public void CloseTiff(string filePath)
        {
            object lockObj;

            lock (_objectLock)
            {
                // With no lock object for the path, nothing has been opened for it through this
                // writer, so there is nothing to close.
                if (!_fileObjectLocks.TryGetValue(filePath, out var optLockObj))
                {
                    return;
                }

                lockObj = optLockObj;
            }

            // Locks are taken in the same order as in WriteTiff and WriteTiffOffsets, per-file
            // lock first and then _objectLock. Removing the handle means a later write to this
            // path opens it again as a new file.
            lock (lockObj)
            {
                lock (_objectLock)
                {
                    if (_bitMiracleTiffFiles.TryGetValue(filePath, out var tiff))
                    {
                        tiff.Close();
                        tiff.Dispose();
                        _bitMiracleTiffFiles.Remove(filePath);
                    }
                }
            }
        }

        /// <summary>
        /// Dispose method
        /// </summary>
        public void Dispose()
        {
            // Keys are copied under the lock, then each file is closed outside it. CloseTiff takes
            // the per-file lock before _objectLock, and calling it while already holding
            // _objectLock would reverse that order.
            List<string> tiffPaths = new();

            lock (_objectLock)
            {
                // Setting the flag first makes GetTiffFile refuse to open further files while the
                // existing ones are being closed.
                _isDisposed = true;

                tiffPaths.AddRange(_bitMiracleTiffFiles.Keys);
            }

            foreach (var path in tiffPaths)
            {
                CloseTiff(path);
            }
        }

        /// <summary>
        /// These methods are compressed in PrepareTiff and written as raw data; every other method
        /// is passed to LibTiff uncompressed.
        /// </summary>
        static bool IsPrecompressed(CompressionMethod compression)
        {
            return compression is
                CompressionMethod.Jetraw or
                CompressionMethod.ZSTD_LOW or
                CompressionMethod.ZSTD_MEDIUM or
                CompressionMethod.ZSTD_HIGH;
        }

        /// <summary>
        /// Higher Zstandard levels trade speed for a smaller output; any non-Zstandard method
        /// throws.
        /// </summary>
        static int GetZstdCompressionLevel(CompressionMethod compression)
        {
            return compression switch
            {
                CompressionMethod.ZSTD_LOW => -7,
                CompressionMethod.ZSTD_MEDIUM => 1,
                CompressionMethod.ZSTD_HIGH => 6,
                _ => throw new ArgumentOutOfRangeException(nameof(compression), "Invalid compression method for Zstandard."),
            };
        }

        /// <summary>
        /// Returns the preferred file name for the image stack
        /// </summary>
        /// <param name="timePoint"></param>
        /// <param name="tileId"></param>
        /// <param name="tileCount"></param>
        /// <param name="viewIndex"></param>
        /// <param name="viewCount"></param>
        /// <param name="channelName"></param>
        /// <param name="planeIndex"></param>
        /// <param name="hasContiguousTiles"></param>
        /// <param name="customSuffix"></param>
        public static string GetPreferredFileName(int timePoint, Vector2I tileId, Vector2I tileCount, int viewIndex, int viewCount, string channelName, int planeIndex, bool hasContiguousTiles, string customSuffix = "")
        {
            // A view suffix is appended to the channel name only when there is more than one view.
            if (viewCount != 1)
            {
                channelName += $"{StringConstants.Underscore}View{viewIndex}";
            }

            // For example, timePoint 3 and channel name GFP give t0003 followed by
            // StringConstants.Underscore and GFP.
            var filename = $"t{timePoint:0000}{StringConstants.Underscore}{channelName}";

            // Tile
            if (!hasContiguousTiles &&
                tileCount != (1, 1))
            {
                // This tile number is 1-based, unlike the 0-based tile slot in WriteTiff. With
                // tileCount.X = 2, tile (1, 2) gives (2 - 1) * 2 + 1 = 3, formatted as tile003.
                var tileIndex = (tileId.Y - 1) * tileCount.X + tileId.X;
                filename = $"tile{tileIndex:000}{StringConstants.Underscore}{filename}";
            }

            // Plane
            if (hasContiguousTiles)
            {
                // Contiguous tiles put one plane per file, so the plane index goes into the name.
                // Strip files keep all planes as pages of one file and get no plane suffix.
                filename = $"{filename}{StringConstants.Underscore}plane{planeIndex:0000}";
            }

            if (!string.IsNullOrEmpty(customSuffix))
            {
                filename += customSuffix;
            }

            filename += ".tif";

            return filename;
        }
    }
}
