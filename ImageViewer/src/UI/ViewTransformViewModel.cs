/*
 * Holds the pan and zoom for an image on a canvas as a Matrix with one scale on both axes plus an
 * offset, together with the canvas and image sizes it is clamped against. UpdateImageSize derives
 * the image's pixel size from its given size and per-axis pixel sizes, and UpdateCanvasSize
 * records the canvas. The first canvas size and each changed image size trigger a fit. Every zoom
 * path ends in SetTransform, which clamps zoom and offsets and refreshes the visible image-space
 * corners. Until both sizes are known, the zoom and transform calls do nothing.
 */
using System;
using System.ComponentModel;
using SoftwareCommon.Models.Math;
using SoftwareCommon.UI.Core;
using System.Windows.Media;

namespace ImageViewer.UI;

public class ViewTransformViewModel : BaseViewModel {
    /// <summary>
    /// These limits are applied in SetTransform, and the control's wheel handler also clamps to
    /// them.
    /// </summary>
    public const double MaxZoom = 10.0;
    public const double MinZoom = 0.02;

    private double _pixelRatioX = 1.0;
    private double _pixelRatioY = 1.0;
    private double _pixelXSize = 1.0;
    private double _pixelYSize = 1.0;
    private Matrix _transform;
    /// <summary>
    /// Null means not yet known; ZoomFit, ZoomTo and SetTransform return early while either size is
    /// null.
    /// </summary>
    private Vector2I? _canvasSize;
    private Vector2D? _imageSizeUm;
    private Vector2D? _imageSize;
    private Vector2D? _topLeftCorner;
    private Vector2D? _bottomRightCorner;

    /// <summary>
    /// Zoom, OffsetX and OffsetY have no fields of their own and read this matrix, so the setter
    /// raises their notifications only for the parts that changed.
    /// </summary>
    public Matrix Transform {
        get => _transform;
        private set {
            var oldTransform = _transform;
            SetProperty(ref _transform, value);

            if (oldTransform.M11 != _transform.M11) {
                OnPropertyChanged(nameof(Zoom));
            }

            if (oldTransform.OffsetX != _transform.OffsetX) {
                OnPropertyChanged(nameof(OffsetX));
            }

            if (oldTransform.OffsetY != _transform.OffsetY) {
                OnPropertyChanged(nameof(OffsetY));
            }
        }
    }

    public double Zoom {
        get => Transform.M11;
    }

    public double OffsetX {
        get => Transform.OffsetX;
    }

    public double OffsetY {
        get => Transform.OffsetY;
    }

    public Vector2I? CanvasSize {
        get => _canvasSize;
        private set => SetProperty(ref _canvasSize, value);
    }

    public Vector2D? ImageSizeUm {
        get => _imageSizeUm;
        private set => SetProperty(ref _imageSizeUm, value);
    }

    public Vector2D? ImageSize {
        get => _imageSize;
        private set => SetProperty(ref _imageSize, value);
    }

    public double PixelRatioX {
        get => _pixelRatioX;
        private set => SetProperty(ref _pixelRatioX, value);
    }

    public double PixelRatioY {
        get => _pixelRatioY;
        private set => SetProperty(ref _pixelRatioY, value);
    }

    public double PixelXSize {
        get => _pixelXSize;
        private set => SetProperty(ref _pixelXSize, value);
    }

    public double PixelYSize {
        get => _pixelYSize;
        private set => SetProperty(ref _pixelYSize, value);
    }

    public Vector2D? TopLeftCorner {
        get => _topLeftCorner;
        private set => SetProperty(ref _topLeftCorner, value);
    }

    public Vector2D? BottomRightCorner {
        get => _bottomRightCorner;
        private set => SetProperty(ref _bottomRightCorner, value);
    }

    public ViewModelCommand ZoomCommand { get; }

    public ViewTransformViewModel() : base() {
        // Starts at zoom 1 with zero offsets, which stays in place until both sizes are known.
        Transform = Matrix.Identity;
        ZoomCommand = new(SetZoom);
    }

    /// <summary>
    /// A parameter that is not a ZoomActions throws ArgumentException, and an unlisted value throws
    /// InvalidEnumArgumentException. The presets map to factors 0.5 to 8, and ZoomFit fits the
    /// whole image.
    /// </summary>
    public void SetZoom(object? parameter) {
        if (parameter is not ZoomActions action) {
            throw new ArgumentException("Parameter must be of type ZoomActions.", nameof(parameter));
        }

        switch (action) {
        case ZoomActions.Zoom50:
            ZoomTo(0.5);
            break;

        case ZoomActions.Zoom100:
            ZoomTo(1);
            break;

        case ZoomActions.Zoom200:
            ZoomTo(2);
            break;

        case ZoomActions.Zoom400:
            ZoomTo(4);
            break;

        case ZoomActions.Zoom800:
            ZoomTo(8);
            break;

        case ZoomActions.ZoomFit:
            ZoomFit();
            break;

        default:
            throw new InvalidEnumArgumentException($"Unexpected value for action: '{action}'");
        }
    }

    public void ZoomFit() {
        if (!CanvasSize.HasValue || !ImageSize.HasValue) {
            return;
        }

        // Takes the smaller per-axis ratio so the whole image fits. A canvas of 800x600 and an
        // image of 1600x900 give ratios 0.5 and 0.667, so the zoom is 0.5.
        var ratio = (Vector2D)CanvasSize.Value / ImageSize.Value;
        var zoom = Math.Min(ratio.X, ratio.Y);
        ZoomTo(zoom);
    }

    public void ZoomTo(double zoom) {
        if (!CanvasSize.HasValue || !ImageSize.HasValue) {
            return;
        }

        // Centers the scaled image. With a canvas width of 800, an image width of 1600 and zoom 1,
        // the offset is (800 - 1600) / 2 = -400.
        var offset = ((Vector2D)CanvasSize.Value - ImageSize.Value * zoom) / 2.0;

        SetTransform(zoom, offset.X, offset.Y);
    }

    public void SetTransform(double zoom, double offsetX, double offsetY) {
        if (CanvasSize == null || ImageSize == null) {
            return;
        }

        zoom = Math.Min(MaxZoom, Math.Max(MinZoom, zoom));
        var sizeInPixels = ImageSize.Value * zoom;

        // On each axis, an image smaller than the canvas is centered; otherwise the offset is kept
        // in [canvas - size, 0] so no gap shows at either edge. With a canvas of 800 and a scaled
        // size of 1200, a request of 50 becomes 0 and -500 becomes -400.
        if (sizeInPixels.X < CanvasSize?.X) {
            offsetX = (CanvasSize.Value.X - sizeInPixels.X) / 2;
        } else {
            offsetX = Math.Min(offsetX, 0);
            offsetX = Math.Max(offsetX, CanvasSize.Value.X - sizeInPixels.X);
        }

        if (sizeInPixels.Y < CanvasSize?.Y) {
            offsetY = (CanvasSize.Value.Y - sizeInPixels.Y) / 2;
        } else {
            offsetY = Math.Min(offsetY, 0);
            offsetY = Math.Max(offsetY, CanvasSize.Value.Y - sizeInPixels.Y);
        }

        Transform = new(zoom, 0, 0, zoom, offsetX, offsetY);

        // Maps the canvas edges back to image units. With OffsetX -400 and zoom 1.5, the left edge
        // is 266.67 and the right edge is 266.67 + 800 / 1.5 = 800. When the image is centered,
        // the corners fall outside it, for example -100.
        var topLeftCornerX = -offsetX / zoom;
        var topLeftCornerY = -offsetY / zoom;
        var bottomRightCornerX = topLeftCornerX + CanvasSize.Value.X / zoom;
        var bottomRightCornerY = topLeftCornerY + CanvasSize.Value.Y / zoom;

        TopLeftCorner = (Vector2D)(topLeftCornerX, topLeftCornerY);
        BottomRightCorner = (Vector2D)(bottomRightCornerX, bottomRightCornerY);
    }

    /// <summary>
    /// An unchanged size returns at once. On a resize the offset moves by half the change so the
    /// view stays centered: a width going from 800 to 1000 turns -400 into -300, and SetTransform
    /// then re-clamps it. The first size fits the image instead.
    /// </summary>
    public void UpdateCanvasSize(int canvasWidth, int canvasHeight) {
        if (CanvasSize?.X == canvasWidth && CanvasSize?.Y == canvasHeight) {
            return;
        }

        var oldCanvasSize = CanvasSize;
        CanvasSize = (Vector2I)(canvasWidth, canvasHeight);
        if (oldCanvasSize != null) {
            double offsetX = OffsetX + (CanvasSize.Value.X - oldCanvasSize.Value.X) / 2.0;
            double offsetY = OffsetY + (CanvasSize.Value.Y - oldCanvasSize.Value.Y) / 2.0;
            SetTransform(Zoom, offsetX, offsetY);
        } else {
            ZoomFit();
        }
    }

    /// <summary>
    /// Equal inputs return early. Both given dimensions are divided by the smaller pixel size, so
    /// that axis gets ratio 1 and the other gets a ratio above 1. Sizes 1000 x 500 with pixel sizes
    /// 2 and 5 give an image of 500 x 250, with PixelRatioX 1 and PixelRatioY 2.5. Equal pixel
    /// sizes take the else branch, with both ratios 1.
    /// </summary>
    public void UpdateImageSize(double imageWidth,
                                double imageHeight,
                                double pixelXSize,
                                double pixelYSize) {
        if (ImageSizeUm?.X == imageWidth &&
            ImageSizeUm?.Y == imageHeight &&
            pixelXSize == PixelXSize &&
            pixelYSize == PixelYSize) {
            return;
        }

        ImageSizeUm = (Vector2D)(imageWidth, imageHeight);
        PixelXSize = pixelXSize;
        PixelYSize = pixelYSize;

        if (pixelXSize < pixelYSize) {
            ImageSize = (Vector2D)(imageWidth / pixelXSize, imageHeight / pixelXSize);
            PixelRatioX = 1.0;
            PixelRatioY = pixelYSize / pixelXSize;
        } else {
            ImageSize = (Vector2D)(imageWidth / pixelYSize, imageHeight / pixelYSize);
            PixelRatioX = pixelXSize / pixelYSize;
            PixelRatioY = 1.0;
        }

        ZoomFit();
    }
}
