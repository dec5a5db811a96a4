/*
 * WPF code-behind for a user control that exposes a ViewModel dependency property. XAML can bind
 * it to a CropStepPositionSettingsViewModel, or code can set it directly.
 */
using System.Windows;
using System.Windows.Controls;

namespace CropStep.UI;

public partial class
    CropStepPositionSettingsControl : UserControl
{
    /// <summary>
    /// Registered without metadata, so the property defaults to null and has no change callback.
    /// </summary>
    public static readonly DependencyProperty
        ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel),
                typeof(
                    CropStepPositionSettingsViewModel),
                typeof(
                    CropStepPositionSettingsControl));

    public
        CropStepPositionSettingsControl()
    {
        InitializeComponent();
    }

    public
        CropStepPositionSettingsViewModel
        ViewModel
    {
        get
        {
            return
                (CropStepPositionSettingsViewModel)
                GetValue(
                    ViewModelProperty);
        }
        set { SetValue(ViewModelProperty, value); }
    }
}
