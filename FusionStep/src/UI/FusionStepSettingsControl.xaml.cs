/*
 * WPF user control that loads its markup and exposes the fusion settings view model through a
 * ViewModel dependency property, so the view model can be set through data binding.
 */
using System.Collections.Immutable;
using System.Windows;
using System.Windows.Controls;

namespace FusionStep.UI;

public partial class FusionStepSettingsControl : UserControl
{
    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
        nameof(ViewModel), typeof(FusionStepSettingsViewModel), typeof(FusionStepSettingsControl));

    public FusionStepSettingsControl()
    {
        InitializeComponent();
    }

    public FusionStepSettingsViewModel ViewModel
    {
        get => (FusionStepSettingsViewModel) GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }
}
