/*
 * Code-behind for a WPF user control that exposes its InputStepSettingsViewModel as a dependency
 * property, so a host can bind it and the control's XAML can reach it.
 */
using System.Windows;
using System.Windows.Controls;

namespace ProcessingController.UI.InputStepSettings
{
    public partial class InputStepSettingsControl : UserControl
    {
        /// <summary>
        /// Registered with no default value or change callback, so the property stays null until a
        /// host sets or binds it.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
                "ViewModel", typeof(InputStepSettingsViewModel), typeof(InputStepSettingsControl));

        public InputStepSettingsControl()
        {
            InitializeComponent();
        }

        public InputStepSettingsViewModel ViewModel
        {
            get => (InputStepSettingsViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }
    }
}
