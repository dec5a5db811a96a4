using System.Windows;
using System.Windows.Controls;

namespace ProcessingController.UI.InputStepSettings
{
    public partial class InputStepSettingsProfileControl : UserControl
    {
        /// <summary>
        /// Lets the hosting view bind one profile's view model into this control.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            "ViewModel", typeof(InputStepSettingsProfileViewModel), typeof(InputStepSettingsProfileControl));

        public InputStepSettingsProfileControl()
        {
            InitializeComponent();
        }

        public InputStepSettingsProfileViewModel ViewModel
        {
            get => (InputStepSettingsProfileViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }
    }
}
