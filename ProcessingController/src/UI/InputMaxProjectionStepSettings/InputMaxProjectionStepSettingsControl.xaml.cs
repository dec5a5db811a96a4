/*
 * WPF user control for the max-projection input step settings. Its view model is held in a
 * dependency property so XAML can bind it and read it back.
 */
using System.Windows;
using System.Windows.Controls;

namespace ProcessingController.UI.InputMaxProjectionStepSettings;

public partial class InputMaxProjectionStepSettingsControl : UserControl
{
    #region Dependency Properties

    /// <summary>
    /// Registered with no default metadata, so ViewModel reads back null until a value is set.
    /// </summary>
    public static readonly DependencyProperty ViewModelProperty =
        DependencyProperty.Register(nameof(ViewModel), typeof(InputMaxProjectionStepSettingsViewModel),
            typeof(InputMaxProjectionStepSettingsControl));

    #endregion

    #region Constructors

    public InputMaxProjectionStepSettingsControl()
    {
        InitializeComponent();
    }

    #endregion

    #region Properties

    public InputMaxProjectionStepSettingsViewModel? ViewModel
    {
        // Casts whatever the dependency property holds back to the view-model type; an unset
        // property yields null.
        get => (InputMaxProjectionStepSettingsViewModel?) GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    #endregion
}
