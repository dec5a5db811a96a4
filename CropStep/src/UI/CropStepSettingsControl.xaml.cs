/*
 * WPF code-behind for the settings control, exposing a ViewModel dependency property that XAML can
 * bind to a CropStepSettingsViewModel.
 */
using System.Windows;
using System.Windows.Controls;

namespace CropStep.UI;

public partial class
    CropStepSettingsControl : UserControl
{
    /// <summary>
    /// Registered without metadata, so the property defaults to null and has no change callback.
    /// </summary>
    public static readonly DependencyProperty
        ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel),
                typeof(
                    CropStepSettingsViewModel),
                typeof(
                    CropStepSettingsControl));

    public
        CropStepSettingsControl()
    {
        InitializeComponent();
    }

    public
        CropStepSettingsViewModel
        ViewModel
    {
        get
        {
            return
                (CropStepSettingsViewModel)
                GetValue(
                    ViewModelProperty);
        }
        set { SetValue(ViewModelProperty, value); }
    }
}
