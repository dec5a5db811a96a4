/*
 * Code-behind for the alignment step settings view. It loads its XAML and offers a ViewModel
 * dependency property, typed as AlignmentStepSettingsViewModel, for the markup to bind to.
 */
using System.Windows;
using System.Windows.Controls;

namespace AlignmentStep.UI;

public partial class AlignmentStepSettingsControl : UserControl
{
    public AlignmentStepSettingsControl()
    {
        InitializeComponent();
    }

    public AlignmentStepSettingsViewModel ViewModel
    {
        get => (AlignmentStepSettingsViewModel)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    /// <summary>
    /// Registered without metadata, so the property starts as null and has no change callback.
    /// </summary>
    public new static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
        nameof(ViewModel),
        typeof(AlignmentStepSettingsViewModel),
        typeof(AlignmentStepSettingsControl));
}
