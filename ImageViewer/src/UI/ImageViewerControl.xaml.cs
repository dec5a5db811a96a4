/*
 * A WPF control that hosts an image viewer and turns mouse input on its canvas into changes to the
 * selected display's view transform. ViewModel and Extensions can each go from null to a value
 * only once. When Extensions is first set, each extension is bound to this control's DataContext
 * and ViewModel, and its toolbar items are added to Toolbar. Canvas events pass on the canvas
 * size, zoom around the cursor on the wheel, pan while the left button is dragged under mouse
 * capture, and report the image coordinate under the cursor. The handlers that touch the transform
 * skip when no display is selected.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using ImageViewer.UI.Extensions;

namespace ImageViewer.UI;

/// <summary>
/// Interaction logic for ImageViewerControl.xaml
/// </summary>
public partial class ImageViewerControl {
    /// <summary>
    /// The change callback throws whenever the old value is non-null, so only the first assignment
    /// from null succeeds.
    /// </summary>
    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            nameof(ViewModel),
            typeof(ImageViewerViewModel),
            typeof(ImageViewerControl),
            new PropertyMetadata(ViewModelPropertyChangedCallback));

    /// <summary>
    /// Assigning a non-null sequence here is what triggers LoadExtensions; the callback rejects any
    /// later replacement.
    /// </summary>
    public static readonly DependencyProperty ExtensionsProperty = DependencyProperty.Register(
            nameof(Extensions),
            typeof(IEnumerable<BaseImageViewerExtension>),
            typeof(ImageViewerControl),
            new PropertyMetadata(ExtensionsPropertyChangedCallback));

    public ImageViewerControl() : base() {
        InitializeComponent();
    }

    public ImageViewerViewModel ViewModel {
        get {
            return (ImageViewerViewModel)GetValue(ViewModelProperty);
        }
        set {
            SetValue(ViewModelProperty, value);
        }
    }

    public IEnumerable<BaseImageViewerExtension> Extensions {
        get {
            return (IEnumerable<BaseImageViewerExtension>)GetValue(ExtensionsProperty);
        }
        set {
            SetValue(ExtensionsProperty, value);
        }
    }

    /// <summary>
    /// Needs Extensions to be non-null, which the change callback checks before calling this. Both
    /// bindings use this control as their source, so extensions follow later changes to the
    /// control's DataContext and ViewModel. Toolbar items are appended in extension order and then
    /// in item order.
    /// </summary>
    private void LoadExtensions() {
        foreach (var extension in Extensions) {
            extension.SetBinding(DataContextProperty, new Binding {
                Path = new PropertyPath(DataContextProperty),
                Source = this,
            });
            extension.SetBinding(BaseImageViewerExtension.ImageViewerProperty, new Binding {
                Path = new PropertyPath(ViewModelProperty),
                Source = this,
            });

            foreach (var toolbarItem in extension.ToolbarItems) {
                Toolbar.Children.Add(toolbarItem);
            }
        }
    }

    #region Canvas handlers

    /// <summary>
    /// The last mouse position of a pan, null while the left button is up.
    /// </summary>
    private Point? _panPosition;

    /// <summary>
    /// Null when there is no ViewModel or when it has no selected display; every canvas handler
    /// reads it again on each event.
    /// </summary>
    private ImageDisplayViewModel? Display => ViewModel?.SelectedDisplay;

    /// <summary>
    /// ActualWidth and ActualHeight are truncated to int, so 640.7 becomes 640. The transform
    /// ignores a call whose size has not changed.
    /// </summary>
    private void UpdateCanvasSize() {
        Display?.ViewTransform.UpdateCanvasSize((int)ImageCanvas.ActualWidth, (int)ImageCanvas.ActualHeight);
    }

    private void ImageCanvas_OnSizeChanged(object sender, SizeChangedEventArgs e) {
        UpdateCanvasSize();
    }

    /// <summary>
    /// Pushes the size on a data-context change as well as on a resize; a repeated size costs
    /// nothing because the transform returns early.
    /// </summary>
    private void ImageCanvas_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
        UpdateCanvasSize();
    }

    /// <summary>
    /// Zooms in or out by a quarter, keeping the image point under the mouse in place.
    /// </summary>
    private void ImageCanvas_OnMouseWheel(object sender, MouseWheelEventArgs e) {
        if (Display?.ViewTransform is not { } transform) {
            return;
        }

        var position = e.GetPosition(ImageCanvas);
        // Each notch multiplies by 1.25 or by 0.8, so 1.0 goes to 1.25 or to 0.8, clamped to
        // MinZoom..MaxZoom. At a limit the ratio becomes 1 and the view does not move.
        var zoom = Math.Clamp(transform.Zoom * (e.Delta > 0 ? 1.25 : 0.8), ViewTransformViewModel.MinZoom, ViewTransformViewModel.MaxZoom);
        var ratio = zoom / transform.Zoom;
        // The image point under the cursor is (pos - offset) / zoom, and the new offset keeps it
        // fixed. With pos.X 200, offset 0 and zoom 1 to 1.25, the new offset is 200 - 200 * 1.25 =
        // -50, and (200 + 50) / 1.25 = 200. SetTransform may still clamp the offset near the
        // edges.
        transform.SetTransform(zoom, position.X - (position.X - transform.OffsetX) * ratio, position.Y - (position.Y - transform.OffsetY) * ratio);
    }

    private void ImageCanvas_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
        _panPosition = e.GetPosition(ImageCanvas);
        // Capture keeps move and button-up events coming to the canvas after the cursor leaves it,
        // so a drag does not stay stuck in pan mode.
        ImageCanvas.CaptureMouse();
    }

    private void ImageCanvas_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
        _panPosition = null;
        ImageCanvas.ReleaseMouseCapture();
    }

    /// <summary>
    /// Pans while the left button is down, and shows the pixel under the mouse in image units.
    /// </summary>
    private void ImageCanvas_OnMouseMove(object sender, MouseEventArgs e) {
        if (Display is not { } display) {
            return;
        }

        var transform = display.ViewTransform;
        var position = e.GetPosition(ImageCanvas);
        // The offset moves by the delta since the last event, and the stored position is then
        // advanced so that each move applies only its own step. Going from 100 to 110 adds 10 to
        // OffsetX.
        if (_panPosition is { } panPosition) {
            transform.SetTransform(transform.Zoom, transform.OffsetX + position.X - panPosition.X, transform.OffsetY + position.Y - panPosition.Y);
            _panPosition = position;
        }

        // Runs after any pan, so it uses the updated transform. With pos.X 250, OffsetX -50 and
        // zoom 1.25, it reports (250 + 50) / 1.25 = 240.
        display.ShowPixelInfo((position.X - transform.OffsetX) / transform.Zoom, (position.Y - transform.OffsetY) / transform.Zoom);
    }

    private void ImageCanvas_OnMouseLeave(object sender, MouseEventArgs e) {
        Display?.HidePixelInfo();
    }

    #endregion

    /// <summary>
    /// Throws on any change from a non-null value, including setting it back to null.
    /// </summary>
    private static void ViewModelPropertyChangedCallback(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
        if (e.OldValue != null) {
            throw new InvalidOperationException("ViewModel property cannot be changed after the control is created.");
        }
    }

    /// <summary>
    /// Checks in order: the sender type, then that this is the first assignment, then that the new
    /// value is a non-null sequence. A first assignment of null loads nothing.
    /// </summary>
    private static void ExtensionsPropertyChangedCallback(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
        if (sender is not ImageViewerControl imgControl) {
            return;
        }

        if (e.OldValue != null) {
            throw new InvalidOperationException("Extensions property cannot be changed after the control is created.");
        }

        if (e.NewValue is not IEnumerable<BaseImageViewerExtension> extensions) {
            return;
        }

        imgControl.LoadExtensions();
    }
}
