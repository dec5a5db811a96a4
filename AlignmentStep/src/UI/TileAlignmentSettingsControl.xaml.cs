/*
 * Code-behind for the tile alignment settings view. It loads its XAML and offers a bindable
 * ViewModel dependency property, typed as TileAlignmentSettingsViewModel.
 */
using System.Windows;
using System.Windows.Controls;

namespace AlignmentStep.UI;

public partial class TileAlignmentSettingsControl : UserControl
{
    public TileAlignmentSettingsControl()
    {
        InitializeComponent();
    }

    public TileAlignmentSettingsViewModel ViewModel
    {
        get => (TileAlignmentSettingsViewModel)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    /// <summary>
    /// Registered without metadata, so the property defaults to null.
    /// </summary>
    public new static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
        nameof(ViewModel),
        typeof(TileAlignmentSettingsViewModel),
        typeof(TileAlignmentSettingsControl));
}
