/*
 * Code-behind for a control whose only state is one bindable ImageColorLUT held in the ColorLUT
 * dependency property; InitializeComponent loads the XAML half of the partial class.
 */
using ImageViewer.Models;
using System.Windows;
using System.Windows.Controls;

namespace ImageViewer.UI.ColorLUTIcon
{
    public partial class ColorLUTIconControl : Control
    {
        /// <summary>
        /// Registered without metadata, so the default is the enum's zero value.
        /// </summary>
        public static readonly DependencyProperty ColorLUTProperty =
            DependencyProperty.Register(nameof(ColorLUT), typeof(ImageColorLUT), typeof(ColorLUTIconControl));

        public ColorLUTIconControl()
        {
            InitializeComponent();
        }

        public ImageColorLUT ColorLUT
            {
            get => (ImageColorLUT)GetValue(ColorLUTProperty);
            set => SetValue(ColorLUTProperty, value);
        }
    }
}
