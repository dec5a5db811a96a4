/*
 * Abstract base for viewer extensions, each holding a viewer view model, optional toolbar controls
 * and an optional per-display overlay factory. Setting IsOverlayConfigured to true raises
 * OverlayConfigured through the dependency-property callback, so listeners learn when an overlay
 * is ready; setting it back to false raises nothing. ExtensionCollection is a plain list type for
 * holding extensions.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace ImageViewer.UI.Extensions
{
    public abstract class BaseImageViewerExtension : FrameworkElement
    {
        public static readonly DependencyProperty ImageViewerProperty =
            DependencyProperty.Register(nameof(ImageViewer), typeof(ImageViewerViewModel), typeof(BaseImageViewerExtension));

        /// <summary>
        /// WPF runs the callback only when the stored value changes, so setting true twice raises
        /// the event once.
        /// </summary>
        public static readonly DependencyProperty IsOverlayConfiguredProperty =
            DependencyProperty.Register(nameof(IsOverlayConfigured), typeof(bool), typeof(BaseImageViewerExtension),
                new PropertyMetadata(IsOverlayConfiguredPropertyChangedCallback));

        public event EventHandler OverlayConfigured;

        public ImageViewerViewModel ImageViewer
        {
            get => (ImageViewerViewModel)GetValue(ImageViewerProperty);
            set => SetValue(ImageViewerProperty, value);
        }

        public bool IsOverlayConfigured
        {
            get => (bool)GetValue(IsOverlayConfiguredProperty);
            protected set => SetValue(IsOverlayConfiguredProperty, value);
        }

        /// <summary>
        /// Starts empty; subclasses replace it with their own controls.
        /// </summary>
        public IEnumerable<Control> ToolbarItems { get; protected set; } = new List<Control>();

        protected BaseImageViewerExtension()
        {
        }

        /// <summary>
        /// Returns null by default, meaning no overlay; subclasses override this to supply one.
        /// </summary>
        public virtual BaseImageOverlay GenerateOverlay(ImageDisplayViewModel imageDisplay)
        {
            return default;
        }

        private static void IsOverlayConfiguredPropertyChangedCallback(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            if (d is not BaseImageViewerExtension extension)
            {
                return;
            }

            if (extension.IsOverlayConfigured)
            {
                extension.OverlayConfigured?.Invoke(extension, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Adds nothing to List; it only gives the list a non-generic type name.
    /// </summary>
    public class ExtensionCollection : List<BaseImageViewerExtension>
    {
    }
}
