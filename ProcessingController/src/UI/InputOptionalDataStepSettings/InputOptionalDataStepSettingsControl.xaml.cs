/*
 * WPF user control for the optional-data input step settings. Its view model is held in a
 * dependency property so XAML can bind it and read it back.
 */
using System.Windows;
using System.Windows.Controls;

namespace ProcessingController.UI.InputOptionalDataStepSettings;

public partial class InputOptionalDataStepSettingsControl : UserControl
{
    #region Dependency Properties

    /// <summary>
    /// Registered with no default metadata, so ViewModel reads back null until a value is set.
    /// </summary>
    public static readonly DependencyProperty ViewModelProperty =
        DependencyProperty.Register(nameof(ViewModel), typeof(InputOptionalDataStepSettingsViewModel),
            typeof(InputOptionalDataStepSettingsControl));

    #endregion

    #region Constructors

    public InputOptionalDataStepSettingsControl()
    {
        InitializeComponent();
    }

    #endregion

    #region Properties

    public InputOptionalDataStepSettingsViewModel? ViewModel
    {
        // Casts whatever the dependency property holds back to the view-model type; an unset
        // property yields null.
        get => (InputOptionalDataStepSettingsViewModel?) GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    #endregion
}
