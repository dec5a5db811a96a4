using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ImageViewer.UI.Extensions;

namespace ImageViewer.UI;

/// <summary>
/// Interaction logic for ImageViewerControl.xaml
/// </summary>
public partial class ImageViewerControl {
    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            nameof(ViewModel),
            typeof(ImageViewerViewModel),
            typeof(ImageViewerControl),
            new PropertyMetadata(ViewModelPropertyChangedCallback));

    /// <summary>
    /// Extensions are loaded once, from the change callback, when the collection is first assigned;
    /// assigning a second collection throws.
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

    private void LoadExtensions() {
        // Extensions must already hold its items when assigned: items added to the collection
        // later are never loaded and their toolbar items never shown.
        foreach (var extension in Extensions) {
            // Bindings keep each extension's DataContext and viewer in step with this control's,
            // so an extension attached before the view model is set still receives it.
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

    /// <summary>
    /// Only the first assignment is allowed; any change away from a non-null value throws,
    /// including clearing it to null.
    /// </summary>
    private static void ViewModelPropertyChangedCallback(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
        if (e.OldValue != null) {
            throw new InvalidOperationException("ViewModel property cannot be changed after the control is created.");
        }
    }

    private static void ExtensionsPropertyChangedCallback(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
        if (sender is not ImageViewerControl imgControl) {
            return;
        }

        if (e.OldValue != null) {
            throw new InvalidOperationException("Extensions property cannot be changed after the control is created.");
        }

        // A null assignment from the unset state is ignored and loads nothing.
        if (e.NewValue is not IEnumerable<BaseImageViewerExtension> extensions) {
            return;
        }

        imgControl.LoadExtensions();
    }
}
