/*
 * Code-behind for a WPF user control that holds a ProcessingControllerViewModel in a dependency
 * property, so XAML can bind a view model to it and the control's bindings can read it.
 */
using System.Windows;
using System.Windows.Controls;

namespace ProcessingController.UI
{
    public partial class ProcessingControllerExecutionControl : UserControl
    {
        public ProcessingControllerExecutionControl()
        {
            InitializeComponent();
        }

        public ProcessingControllerViewModel ViewModel
        {
            get => (ProcessingControllerViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        /// <summary>
        /// Registered without metadata, so the default value is null and nothing runs when the
        /// value changes.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel),
            typeof(ProcessingControllerViewModel), typeof(ProcessingControllerExecutionControl));
    }
}
