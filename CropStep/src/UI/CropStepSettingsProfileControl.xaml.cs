/*
 * WPF code-behind for a user control that exposes a ViewModel dependency property. XAML can bind
 * it to a CropStepSettingsProfileViewModel, or code can set it directly.
 */
using System.Windows;
using System.Windows.Controls;

namespace CropStep.UI;

public partial class
    CropStepSettingsProfileControl : UserControl
{
    /// <summary>
    /// Registered without metadata, so the property defaults to null and has no change callback.
    /// </summary>
    public static readonly DependencyProperty
        ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel),
                typeof(
                    CropStepSettingsProfileViewModel),
                typeof(
                    CropStepSettingsProfileControl));

    public
        CropStepSettingsProfileControl()
    {
        InitializeComponent();
    }

    public
        CropStepSettingsProfileViewModel
        ViewModel
    {
        get
        {
            return
                (CropStepSettingsProfileViewModel)
                GetValue(
                    ViewModelProperty);
        }
        set { SetValue(ViewModelProperty, value); }
    }
}
