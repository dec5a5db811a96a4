using System.Windows;
using System.Windows.Controls;
using ProcessingController.UI.OutputStepSettings;

namespace ProcessingController.UI.OutputStepSettings;

/// <summary>
/// Interaction logic for OutputStepSettingsControl.xaml.
/// </summary>
public partial class OutputStepSettingsControl : UserControl
{
	/// <summary>
	/// Constructor.
	/// </summary>
	public OutputStepSettingsControl()
	{
		// Builds the controls declared in the XAML.
		InitializeComponent();
	}

	/// <summary>
	/// The ViewModel.
	/// </summary>
	public static readonly DependencyProperty ViewModelProperty =
		DependencyProperty.Register("ViewModel", typeof(OutputStepSettingsViewModel), typeof(OutputStepSettingsControl));

	/// <summary>
	/// Gets or sets the ViewModel.
	/// </summary>
	public OutputStepSettingsViewModel ViewModel
	{
		// Exposed as a dependency property so the parent view can bind the step's view-model to
		// it.
		get => (OutputStepSettingsViewModel)GetValue(ViewModelProperty);
		set => SetValue(ViewModelProperty, value);
	}
}
