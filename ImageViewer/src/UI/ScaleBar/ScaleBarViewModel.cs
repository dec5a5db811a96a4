/*
 * Computes a scale bar's screen length and its micron label from the image's voxel size, the
 * view's pixel ratio, zoom and canvas width. The constructor subscribes to the display and its
 * view transform and computes once. Later recalculations run only when Metadata, Zoom, PixelRatioX
 * or CanvasSize change. The bar takes the largest 5, 2 or 1 times a power of ten that stays under
 * a quarter of the canvas width.
 */
using SoftwareCommon.UI.Core;
using System.ComponentModel;

namespace ImageViewer.UI.ScaleBar;

public class ScaleBarViewModel : BaseViewModel
{
    #region Fields

    /// <summary>
    /// Tried from largest to smallest, so the first one that fits is the longest bar allowed.
    /// </summary>
    private static readonly int[] AcceptableMultiples =
    [
        5, 2, 1
    ];

    private const double MaxRelativeWidth = 0.25;

    private readonly ImageDisplayViewModel _imageDisplay;

    private double _barSize;
    private string _text;

    #endregion

    #region Properties

    public double BarSize
    {
        get => _barSize;
        private set => SetProperty(nameof(BarSize), ref _barSize, value);
    }

    public string Text
    {
        get => _text;
        private set => SetProperty(nameof(Text), ref _text, value);
    }

    #endregion

    #region Constructors

    public ScaleBarViewModel(ImageDisplayViewModel imageDisplay)
    {
        _imageDisplay                                    =  imageDisplay;
        imageDisplay.PropertyChanged                     += ImageDisplay_PropertyChanged;
        imageDisplay.ViewTransform.PropertyChanged += ViewTransform_PropertyChanged;

        UpdateScaleBar();
    }

    #endregion

    #region Update

    private void UpdateScaleBar()
    {
        // The zoom check keeps the later divisions by Zoom from dividing by zero. Until metadata
        // and a canvas size exist, Text and BarSize keep their previous values.
        if (_imageDisplay.ViewTransform.Zoom == 0 || _imageDisplay.Metadata == null ||
            !_imageDisplay.ViewTransform.CanvasSize.HasValue)
        {
            return;
        }

        var micronsPerPixel = _imageDisplay.Metadata.VoxelXSize / _imageDisplay.ViewTransform.PixelRatioX;

        // Example: canvas width 1000, zoom 2, VoxelXSize 0.5, PixelRatioX 1 gives 0.5 µm per pixel
        // and maxWidth 1000 × 0.25 / 2 × 0.5 = 62.5 µm, so baseMultiple is 10.
        var maxWidth =
            _imageDisplay.ViewTransform.CanvasSize.Value.X * MaxRelativeWidth / _imageDisplay.ViewTransform.Zoom *
            micronsPerPixel;

        var baseMultiple =
            Math.Pow(10, Math.Floor(Math.Log10(maxWidth)));

        foreach (var multiple in AcceptableMultiples)
        {
            var testSize = multiple * baseMultiple;
            // The test is strict. If maxWidth is exactly 100, the candidates 500, 200 and 100 all
            // fail and the previous bar stays. In the example, 50 < 62.5 wins, and BarSize = 50 /
            // 0.5 × 2 = 200.
            if (testSize < maxWidth)
            {
                Text    = $"{testSize}μm";
                BarSize = testSize / micronsPerPixel * _imageDisplay.ViewTransform.Zoom;
                break;
            }
        }
    }

    #endregion

    #region Events

    private void ImageDisplay_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ImageDisplayViewModel.Metadata))
        {
            UpdateScaleBar();
        }
    }

    private void ViewTransform_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ViewTransformViewModel.Zoom) ||
            e.PropertyName == nameof(ViewTransformViewModel.PixelRatioX) ||
            e.PropertyName == nameof(ViewTransformViewModel.CanvasSize))
        {
            UpdateScaleBar();
        }
    }

    #endregion
}
