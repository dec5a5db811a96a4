/*
 * Code-behind for the view alignment settings view. It loads its XAML and offers a bindable
 * ViewModel dependency property, typed as ViewAlignmentSettingsViewModel.
 */
using System.Windows;
using System.Windows.Controls;

namespace AlignmentStep.UI;

public partial class ViewAlignmentSettingsControl : UserControl
{
    public ViewAlignmentSettingsControl()
    {
        InitializeComponent();
    }

    public ViewAlignmentSettingsViewModel ViewModel
    {
        get => (ViewAlignmentSettingsViewModel)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    /// <summary>
    /// Registered without metadata, so the property defaults to null.
    /// </summary>
    public new static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
        nameof(ViewModel),
        typeof(ViewAlignmentSettingsViewModel),
        typeof(ViewAlignmentSettingsControl));
}
