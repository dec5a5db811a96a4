/*
 * Code-behind for the view of one settings profile. It loads its XAML and offers a bindable
 * ViewModel dependency property, typed as AlignmentStepSettingsProfileViewModel.
 */
using System.Windows;
using System.Windows.Controls;

namespace AlignmentStep.UI;

public partial class AlignmentStepSettingsProfileControl : UserControl
{
    public AlignmentStepSettingsProfileControl()
    {
        InitializeComponent();
    }

    public AlignmentStepSettingsProfileViewModel ViewModel
    {
        get => (AlignmentStepSettingsProfileViewModel)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    /// <summary>
    /// Registered without metadata, so the value is null until a binding or caller sets it, and no
    /// callback runs when it changes.
    /// </summary>
    public new static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
        nameof(ViewModel),
        typeof(AlignmentStepSettingsProfileViewModel),
        typeof(AlignmentStepSettingsProfileControl));
}
