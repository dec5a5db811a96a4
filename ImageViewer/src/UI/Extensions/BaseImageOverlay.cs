/*
 * Base control for image overlays: it keeps the last mouse position over the image and holds menu
 * controls that subclasses fill.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace ImageViewer.UI.Extensions
{
    public class BaseImageOverlay : Control
    {
        /// <summary>
        /// Null while the mouse is off the image; overrides should call base to keep it current.
        /// </summary>
        public Point? MousePosition { get; protected set; }

        public IEnumerable<Control> MenuItems { get; protected set; } = new List<Control>();

        public virtual void OnMouseMove(Point mousePosition)
        {
            MousePosition = mousePosition;
        }

        public virtual void OnMouseLeaveImage()
        {
            MousePosition = null;
        }

        public virtual void OnContextMenuOpening()
        {
        }
    }
}
