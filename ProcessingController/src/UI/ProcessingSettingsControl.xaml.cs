/*
 * Code-behind for a WPF user control that exposes a ProcessingSettingsViewModel through a
 * dependency property, so the view model can be bound to it from XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace ProcessingController.UI
{
    public partial class ProcessingSettingsControl : UserControl
    {
        public ProcessingSettingsControl()
        {
            InitializeComponent();
        }

        public ProcessingSettingsViewModel ViewModel
        {
            get => (ProcessingSettingsViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel),
            typeof(ProcessingSettingsViewModel), typeof(ProcessingSettingsControl));
    }
}
