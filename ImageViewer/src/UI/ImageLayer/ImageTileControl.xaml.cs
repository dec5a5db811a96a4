/*
 * Exposes an ImageTileViewModel as a dependency property so the tile's layout can bind to it; the
 * control holds no other state or logic.
 */
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using ImageViewer.UI.ImageLayer;
using SoftwareCommon.Models;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Services;
using SoftwareCommon.UI.Core;

namespace ImageViewer.UI.ImageLayer;

/// <summary>
/// Interaction logic for ImageTileControl.xaml
/// </summary>
public partial class ImageTileControl : UserControl
{
    /// <summary>
    /// Registered without metadata, so its default is null and a change runs no callback.
    /// </summary>
    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(ImageTileViewModel), typeof(ImageTileControl));
    
    public ImageTileControl()
    {
        InitializeComponent();
    }
    
    public ImageTileViewModel ViewModel
    {
        get => (ImageTileViewModel)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }
}
