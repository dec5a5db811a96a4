/*
 * Renders a channel's pixel-value histogram into a fixed 128x64 Bgra32 bitmap. It is redrawn on
 * construction, when a relevant channel property changes and when LogScale is set. UpdateHistogram
 * folds the value range 0..MaxPixelValue into 128 bins and scales bar heights linearly or
 * logarithmically against the tallest bin. Bars are painted in the channel's LUT color, and bins
 * lying wholly outside Min..Max are drawn gray. The bitmap is created once and rewritten in place,
 * so anything bound to HistogramImage keeps the same object.
 */
using ImageIO.Models;
using ImageViewer.Models;
using ImageViewer.UI.ImageLayer;
using SoftwareCommon.UI.Core;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ImageViewer.UI.Histogram
{
    public class HistogramViewModel : BaseViewModel
    {
        #region Fields

        /// <summary>
        /// One bitmap column per bin, with bar heights scaled to this many rows.
        /// </summary>
        private const int HistogramWidth = 128;
        private const int HistogramHeight = 64;

        /// <summary>
        /// Added before taking the log, so an empty bin gives a large negative log instead of
        /// negative infinity; with a tallest bin above 1, its ratio is negative and no bar is
        /// drawn.
        /// </summary>
        private const double LogOffset = double.Epsilon;
        private const byte OutOfScaleGrayLevel = 192;
        private readonly ChannelInfoViewModel _channel;

        private bool _logScale;

        #endregion

        #region Constructors

        public HistogramViewModel(ChannelInfoViewModel channel)
        {
            _channel = channel;
            // The channel holds this handler, and with it this view model, for as long as the
            // subscription lasts.
            channel.PropertyChanged += Channel_PropertyChanged;
            // 96 DPI maps one bitmap pixel to one device-independent unit; Bgra32 needs no
            // palette.
            HistogramImage = new WriteableBitmap(HistogramWidth, HistogramHeight,
                96, 96, PixelFormats.Bgra32, null);
            UpdateHistogram();
        }

        #endregion

        #region Methods
        
        private void UpdateHistogram()
        {
            // Without histogram data the bitmap keeps its previous content, which is transparent
            // at first.
            if (_channel.Histogram is null)
            {
                return;
            }

            // Example: MaxPixelValue 1000 gives count 1001, scale 7 and rest 105, so the first 105
            // bins span 8 values and the other 23 span 7 (840 + 161 = 1001). Below 128 values,
            // scale is 0 and bins past count stay empty. Histogram must hold at least count
            // entries.
            var count = _channel.MaxPixelValue + 1;
            var scale = count / HistogramWidth;
            var rest = count % HistogramWidth;
            var binCounts = new long[HistogramWidth];
            var isOutOfScale = new bool[HistogramWidth];

            var offset = 0;
            for (var baseBinIndex = 0; baseBinIndex < HistogramWidth; baseBinIndex++)
            {
                var binWidth = scale + (baseBinIndex < rest ? 1 : 0);

                for (var columnIndex = offset; columnIndex < offset + binWidth; columnIndex++)
                {
                    binCounts[baseBinIndex] += _channel.Histogram[columnIndex];
                }
                // A bin is gray if it starts above Max or ends at or below Min, that is, if it
                // lies wholly outside the window; a bin straddling either edge stays colored.
                // Example: with Min 100, the bin at offset 92 with width 8 ends at 100, so it is
                // gray.
                if (offset > _channel.Max)
                {
                    isOutOfScale[baseBinIndex] = true;
                } 
                if (offset + binWidth <= _channel.Min)
                {
                    isOutOfScale[baseBinIndex] = true;
                }

                offset += binWidth;
            }

            var binHeights = new double[HistogramWidth];
            // The tallest bin maps to the full height, and other bins are scaled against it.
            var maxOfBin = binCounts.Max();
            for (var baseBinIndex = 0; baseBinIndex < HistogramWidth; baseBinIndex++)
            {
                var heigthRatio = (double)binCounts[baseBinIndex] / maxOfBin;
                if (LogScale)
                {
                    // Example: bins of 10 and 1000 give ln 10 / ln 1000 ≈ 0.33, about 21 pixels,
                    // against 0.64 pixels on the linear scale.
                    heigthRatio = Math.Log(binCounts[baseBinIndex] + LogOffset) / Math.Log(maxOfBin + LogOffset);
                }
                binHeights[baseBinIndex] = heigthRatio * HistogramHeight;
            }

            // The LUT color is reduced to whether it has red, green and blue, and each present
            // channel is drawn at full intensity.
            var color = _channel.ColorLUT.ToColor();
            var hasColorRed = color.IsRed();
            var hasColorGreen = color.IsGreen();
            var hasColorBlue = color.IsBlue();

            // Bgra32 stores four bytes per pixel in blue, green, red, alpha order, and rows here
            // are packed with no padding.
            var stride = HistogramWidth * 4;
            var pixels = new byte[stride * HistogramHeight];
            for (var h = 0; h < HistogramHeight; h++)
            {
                var lineOffset = h * stride;
                for (var w = 0; w < HistogramWidth; w++)
                {
                    var pixelOffset = lineOffset + w * 4;

                    // Row h counts from the top, so HistogramHeight - h - 1 is the height above
                    // the bottom edge. Example: bin height 10.5 fills rows 53 to 63, the bottom 11
                    // pixels.
                    if (HistogramHeight - h - 1 >= binHeights[w])
                    {
                        // Skipped pixels stay zero and so transparent, because the buffer is new
                        // on each call.
                        continue;
                    }

                    if (!isOutOfScale[w])
                    {
                        if (hasColorBlue)
                        {
                            pixels[pixelOffset] = byte.MaxValue;
                        }
                        if (hasColorGreen)
                        {
                            pixels[pixelOffset + 1] = byte.MaxValue;
                        }
                        if (hasColorRed)
                        {
                            pixels[pixelOffset + 2] = byte.MaxValue;
                        }
                    }
                    else
                    {
                        pixels[pixelOffset] = OutOfScaleGrayLevel;
                        pixels[pixelOffset + 1] = OutOfScaleGrayLevel;
                        pixels[pixelOffset + 2] = OutOfScaleGrayLevel;
                    }
                    // Alpha is set only for drawn pixels, making bars opaque over a transparent
                    // background.
                    pixels[pixelOffset + 3] = byte.MaxValue;
                }
            }

            // Writes the whole buffer into the existing bitmap; WriteableBitmap is a dispatcher
            // object, so this must run on the thread that owns it.
            HistogramImage.WritePixels(new Int32Rect(0, 0, HistogramWidth, HistogramHeight),
                pixels, stride, 0);
        }

        private void Channel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Redraws only for the listed channel properties; other property changes leave the
            // bitmap as it is.
            if (e.PropertyName is nameof(ChannelInfoViewModel.Histogram)
                or nameof(ChannelInfoViewModel.MinPixelValue)
                or nameof(ChannelInfoViewModel.MaxPixelValue)
                or nameof(ChannelInfoViewModel.ColorLUT)
                or nameof(ChannelInfoViewModel.Min)
                or nameof(ChannelInfoViewModel.Max))
            {
                UpdateHistogram();
            }
        }

        #endregion

        #region Properties

        public WriteableBitmap HistogramImage { get; }

        public bool LogScale
        {
            get => _logScale;
            set
            {
                // UpdateHistogram runs after every assignment, even one that repeats the current
                // value.
                SetProperty(nameof(LogScale), ref _logScale, value);
                UpdateHistogram();
            }
        }

        #endregion
    }
}
