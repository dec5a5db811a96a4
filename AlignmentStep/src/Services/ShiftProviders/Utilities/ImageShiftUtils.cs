/*
 * Finds matching pixel rectangles in two overlapping tiles, and splits a plane range into chunks
 * sized for a 3D FFT. ComputeOverlapInfo intersects the tiles' physical boundaries and converts
 * the overlap to whole pixels with the first tile's voxel size. It can trim the thinner side to a
 * centred band, and it returns equal-sized crop rectangles for both tiles plus the leftover
 * sub-pixel shift in physical units. GetPlaneRanges uses the first crop's size and the
 * downsampling factors to cut a plane range into overlapping chunks whose FFT size stays within
 * MaxPixelCount. Both methods are static and share no state.
 */
using ImageIO.Models;
using ImageIO.Services.ImageProviders;
using ImageIO.Utilities;
using SoftwareCommon.Models.Math;
using System.Collections.Immutable;
using PostProcessingCommon.Utilities;

namespace AlignmentStep.Services.ShiftProviders.Utilities
{
    public static class ImageShiftUtils
    {
        /// <summary>
        /// Number of planes by which each inner chunk border reaches into its neighbour.
        /// </summary>
        private const int PlaneRangeOverlap = 10;

        private const int MaxPixelCount = 536870911; // -> 0.5 GB with 2 byte/pixel (image resolution)

        private const int MaxOverlapThickness = 500; // max extension of overlap towards x or y

        /// <summary>
        /// Returns null when the boundaries do not overlap. Both tiles use the voxel size of the
        /// first. downsamplingFactorXY is used with %, so zero throws DivideByZeroException.
        /// </summary>
        public static OverlapInfo? ComputeOverlapInfo(IImageProvider imageProvider, DatasetPosition datasetPosition1, DatasetPosition datasetPosition2, int downsamplingFactorXY, bool limitSmallestDimension = true)
        {
            var imageMetadata1 = imageProvider.GetImageMetadata(datasetPosition1);
            var imageMetadata2 = imageProvider.GetImageMetadata(datasetPosition2);
            var voxelXSize = imageMetadata1.VoxelXSize;
            var voxelYSize = imageMetadata1.VoxelYSize;

            var boundary1 = ImageGeometryUtils.ComputeImageBoundary(imageMetadata1);
            var boundary2 = ImageGeometryUtils.ComputeImageBoundary(imageMetadata2);

            var overlapBoundaryOrNull = ImageGeometryUtils.GetOverlapBoundary(boundary1, boundary2);

            if (!overlapBoundaryOrNull.HasValue)
            {
                return null;
            }

            // Calculate the number of pixels in the overlap region, aligned to the voxel size
            var overlapWidth = (int)Math.Floor(overlapBoundaryOrNull.Value.Width / voxelXSize);
            var overlapHeight = (int)Math.Floor(overlapBoundaryOrNull.Value.Height / voxelYSize);

            // Calculate the remaining space between the overlap image dimensions and the overlap boundary.
            // These are positioned at the center.
            var remainderOverlapShiftX = overlapBoundaryOrNull.Value.Width - (overlapWidth * voxelXSize);
            var remainderOverlapShiftY = overlapBoundaryOrNull.Value.Height - (overlapHeight * voxelYSize);

            var overlapMarginX = 0;
            var overlapMarginY = 0;
            var overlapFarMarginX = 0;
            var overlapFarMarginY = 0;

            if (limitSmallestDimension)
            {
                // Only the smaller side is trimmed; when both sides are equal, the height is the
                // one checked.
                if (overlapHeight > overlapWidth)
                {
                    if (overlapWidth > MaxOverlapThickness)
                    {
                        // The crop is centred inside the overlap. Example: 1200 pixels wide gives
                        // a margin of 350 on each side, which leaves 500; 1201 gives 351 on the far side.
                        overlapMarginX = (overlapWidth - MaxOverlapThickness) / 2;
                        overlapFarMarginX = overlapWidth - MaxOverlapThickness - overlapMarginX;
                        overlapWidth = MaxOverlapThickness;
                    }
                }
                else
                {
                    if (overlapHeight > MaxOverlapThickness)
                    {
                        overlapMarginY = (overlapHeight - MaxOverlapThickness) / 2;
                        overlapFarMarginY = overlapHeight - MaxOverlapThickness - overlapMarginY;
                        overlapHeight = MaxOverlapThickness;
                    }
                }

                // The final overlap size here can be width = 500 and height = 20000 which
                // is the maximum possible overlap size in the cropped images
            }

            var image1XFrom = boundary1.XFrom;
            var image1YFrom = boundary1.YFrom;
            var image2XFrom = boundary2.XFrom;
            var image2YFrom = boundary2.YFrom;

            int cropRegion1XFrom;
            int cropRegion2XFrom;
            // In this branch the crop sits at the end of tile 1's columns and the start of tile
            // 2's, and the remainder shift is negated. The else branch is the mirror image.
            if (image1XFrom > image2XFrom)
            {
                remainderOverlapShiftX *= -1;
                // Example: tile width 2048, with the overlap trimmed from 1200 to 500 and margins
                // of 350: From = 2048 - 500 - 350 = 1198 and To = 1698.
                cropRegion1XFrom = imageMetadata1.ImageSize.Width - overlapWidth - overlapFarMarginX;
                cropRegion2XFrom = overlapMarginX;
            }
            else
            {
                cropRegion1XFrom = overlapMarginX;
                cropRegion2XFrom = imageMetadata2.ImageSize.Width - overlapWidth - overlapFarMarginX;
            }
            var cropRegion1XTo = cropRegion1XFrom + overlapWidth;
            var cropRegion2XTo = cropRegion2XFrom + overlapWidth;

            int cropRegion1YFrom;
            int cropRegion2YFrom;
            // The Y test is the opposite comparison from X: the crop takes tile 1's last rows when
            // tile 1's YFrom is the smaller one.
            if (image1YFrom < image2YFrom)
            {
                cropRegion1YFrom = (imageMetadata1.ImageSize.Height - overlapHeight - overlapFarMarginY);
                cropRegion2YFrom = overlapMarginY;
            }
            else
            {
                remainderOverlapShiftY *= -1;
                cropRegion1YFrom = overlapMarginY;
                cropRegion2YFrom = (imageMetadata2.ImageSize.Height - overlapHeight - overlapFarMarginY);
            }
            var cropRegion1YTo = cropRegion1YFrom + overlapHeight;
            var cropRegion2YTo = cropRegion2YFrom + overlapHeight;

            // Cuts each crop so its size is a multiple of the factor, for example 500 with factor
            // 3 becomes 498. Both crops lose the same amount, so they stay the same size.
            cropRegion1XTo -= (overlapWidth % downsamplingFactorXY);
            cropRegion1YTo -= (overlapHeight % downsamplingFactorXY);
            cropRegion2XTo -= (overlapWidth % downsamplingFactorXY);
            cropRegion2YTo -= (overlapHeight % downsamplingFactorXY);

            var cropRegion1 = new CropRegion(cropRegion1XFrom, cropRegion1XTo, cropRegion1YFrom, cropRegion1YTo);
            var cropRegion2 = new CropRegion(cropRegion2XFrom, cropRegion2XTo, cropRegion2YFrom, cropRegion2YTo);

            var overlapShift = new Vector2D(remainderOverlapShiftX, remainderOverlapShiftY);

            return new OverlapInfo(cropRegion1, cropRegion2, overlapShift);
        }

        /// <summary>
        /// The first chunk starts at initialPlaneRange.From and the last ends at
        /// initialPlaneRange.To.
        /// </summary>
        public static IImmutableList<(int From, int To)> GetPlaneRanges(
            OverlapInfo overlapInfo,
            (int From, int To) initialPlaneRange,
            int downsamplingFactorXY,
            int downsamplingFactorZ)
        {
            var planeRangeLength = initialPlaneRange.To - initialPlaneRange.From;

            // Example: a range of length 3 with a Z factor of 4 is returned as it is.
            if (planeRangeLength < downsamplingFactorZ)
            {
                // Single plane: no downsampling in Z
                return [initialPlaneRange];
            }

            var widthDown = overlapInfo.CropRegion1.Width / downsamplingFactorXY;
            var heightDown = overlapInfo.CropRegion1.Height / downsamplingFactorXY;
            var chunks = 1;
            // Starting estimate: one chunk, with no overlap planes added.
            var heightZDown = planeRangeLength / downsamplingFactorZ;

            // Each pass adds a chunk and recomputes its depth with overlap on both sides. Example:
            // length 1000, Z factor 2 and 2 chunks give (500 + 20) / 2 = 260.
            while (MKLUtils.GetFFTImage3DSize(widthDown, heightDown, heightZDown) > MaxPixelCount)
            {
                chunks++;
                heightZDown = (((int)Math.Ceiling((double)planeRangeLength / chunks)) + 2 * PlaneRangeOverlap) / downsamplingFactorZ;
            }

            // Calculate boundaries
            var builder = ImmutableArray.CreateBuilder<(int, int)>();

            for (var i = 0; i < chunks; i++)
            {
                // Example: length 1000 and 3 chunks give the borders 0, 333, 667 and 1000.
                var chunkFrom = (int)Math.Round(planeRangeLength * i / (double)chunks);
                var chunkTo = (int)Math.Round(planeRangeLength * (i + 1) / (double)chunks);

                if (i != 0)
                {
                    // Only inner borders are widened. The example gives 0..343, 323..677 and
                    // 657..1000, so neighbouring chunks share 20 planes.
                    chunkFrom -= PlaneRangeOverlap;
                }
                if (i != chunks - 1)
                {
                    chunkTo += PlaneRangeOverlap;
                }

                // Chunk bounds are computed from 0 and then shifted into the caller's plane
                // numbering.
                chunkFrom += initialPlaneRange.From;
                chunkTo += initialPlaneRange.From;

                builder.Add((chunkFrom, chunkTo));
            }

            return builder.ToImmutable();
        }
    }

    /// <summary>
    /// Two crop rectangles of equal size, plus the sub-pixel remainder shift in physical units.
    /// </summary>
    public readonly record struct OverlapInfo(CropRegion CropRegion1, CropRegion CropRegion2, Vector2D OverlapShift);

    /// <summary>
    /// Width and Height are To minus From, so a region with XFrom 0 and XTo 500 is 500 wide.
    /// </summary>
    public readonly record struct CropRegion(int XFrom, int XTo, int YFrom, int YTo)
    {
        public int Width => XTo - XFrom;
        public int Height => YTo - YFrom;
    }
}
