using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PostProcessingCommon.UI.ProcessingSteps;

namespace ProcessingController.UI.StepSettingsHeader;

/// <summary>
/// Interaction logic for StepSettingsHeaderControl.xaml.
/// </summary>
public partial class StepSettingsHeaderControl : Control
{
	#region Constructors

	/// <summary>
	/// Constructor.
	/// </summary>
	public StepSettingsHeaderControl()
	{
		InitializeComponent();
	}

	#endregion

	#region Dependency properties

	/// <summary>
	/// The step.
	/// </summary>
	public static readonly DependencyProperty StepProperty = DependencyProperty.Register("Step",
		typeof(ProcessingStepSettingsViewModel), typeof(StepSettingsHeaderControl));

	/// <summary>
	/// Gets or sets the step.
	/// </summary>
	public ProcessingStepSettingsViewModel Step
	{
		// These wrappers only forward to the dependency property, because WPF bindings read and
		// write the registered property rather than these accessors.
		get => (ProcessingStepSettingsViewModel)GetValue(StepProperty);
		set => SetValue(StepProperty, value);
	}

	/// <summary>
	/// The name of the step
	/// </summary>
	public static readonly DependencyProperty StepNameProperty = DependencyProperty.Register("StepName",
		typeof(string), typeof(StepSettingsHeaderControl));

	/// <summary>
	/// Gets or sets the name of the step.
	/// </summary>
	public string StepName
	{
		// StepName has no default value, so it stays null until it is bound or set.
		get => (string)GetValue(StepNameProperty);
		set => SetValue(StepNameProperty, value);
	}
		
	/// <summary>
	/// The sub step type
	/// </summary>
	public static readonly DependencyProperty SubStepTypeProperty = DependencyProperty.Register("SubStepType",
		typeof(SubStepTypes), typeof(StepSettingsHeaderControl), new PropertyMetadata(SubStepTypes.None));

	/// <summary>
	/// Gets or sets the sub step type.
	/// </summary>
	public SubStepTypes SubStepType
	{
		// Defaults to SubStepTypes.None through the registered metadata.
		get => (SubStepTypes)GetValue(SubStepTypeProperty);
		set => SetValue(SubStepTypeProperty, value);
	}

	/// <summary>
	/// The name of the current preview mode.
	/// So that we can highlight the current preview mode with a specific color.
	/// </summary>
	public static readonly DependencyProperty CurrentVisualizationModeProperty =
		DependencyProperty.Register("CurrentVisualizationMode", typeof(string), typeof(StepSettingsHeaderControl));

	/// <summary>
	/// Gets or sets the name of the current visualization mode.
	/// </summary>
	public string CurrentVisualizationMode
	{
		// Compared with StepVisualizationMode in the template to highlight the step that is being
		// previewed.
		get => (string)GetValue(CurrentVisualizationModeProperty);
		set => SetValue(CurrentVisualizationModeProperty, value);
	}

	/// <summary>
	/// The name of the visualization mode associated to this step.
	/// </summary>
	public static readonly DependencyProperty StepVisualizationModeProperty =
		DependencyProperty.Register("StepVisualizationMode", typeof(string), typeof(StepSettingsHeaderControl));

	/// <summary>
	/// Gets or sets the name of visualization mode associated to this step.
	/// </summary>
	public string StepVisualizationMode
	{
		// This string is the command parameter passed to the preview command, so it has to name a
		// PreviewMode value.
		get => (string)GetValue(StepVisualizationModeProperty);
		set => SetValue(StepVisualizationModeProperty, value);
	}

	/// <summary>
	/// The command to execute when the preview button is clicked.
	/// </summary>
	public static readonly DependencyProperty PreviewButtonCommandProperty =
		DependencyProperty.Register("PreviewButtonCommand", typeof(ICommand), typeof(StepSettingsHeaderControl));

	/// <summary>
	/// Gets or sets the command to execute when the preview button is clicked.
	/// </summary>
	public ICommand PreviewButtonCommand
	{
		// May be null; the click handler then does nothing.
		get => (ICommand)GetValue(PreviewButtonCommandProperty);
		set => SetValue(PreviewButtonCommandProperty, value);
	}

	/// <summary>
	/// Whether the user can edit the step.
	/// </summary>
	public static readonly DependencyProperty CanEditProperty =
		DependencyProperty.Register("CanEdit", typeof(bool), typeof(StepSettingsHeaderControl), new PropertyMetadata(true));

	/// <summary>
	/// Gets or sets whether the user can edit the step.
	/// </summary>
	public bool CanEdit
	{
		// Defaults to true through the registered metadata.
		get => (bool)GetValue(CanEditProperty);
		set => SetValue(CanEditProperty, value);
	}
		
	/// <summary>
	/// Whether the edition toggle button is enabled.
	/// </summary>
	public static readonly DependencyProperty CanEditEnabledProperty =
		DependencyProperty.Register("CanEditEnabled", typeof(bool), typeof(StepSettingsHeaderControl), new PropertyMetadata(true));

	/// <summary>
	/// Gets or sets whether the edition toggle button is enabled.
	/// </summary>
	public bool CanEditEnabled
	{
		// Defaults to true; when false, double-clicking the header does not toggle edition.
		get => (bool)GetValue(CanEditEnabledProperty);
		set => SetValue(CanEditEnabledProperty, value);
	}

	/// <summary>
	/// The editor to show.
	/// </summary>
	public static readonly DependencyProperty EditorProperty =
		DependencyProperty.Register("Editor", typeof(UIElement), typeof(StepSettingsHeaderControl));

	/// <summary>
	/// Gets or sets the editor.
	/// </summary>
	public UIElement Editor
	{
		// The element hosted by the header's template.
		get => (UIElement)GetValue(EditorProperty);
		set => SetValue(EditorProperty, value);
	}

	#endregion

	#region Event methods

	/// <summary>
	/// Happens when the preview button is pressed down.
	/// </summary>
	/// <param name="sender">
	/// The sender.
	/// </param>
	/// <param name="e">
	/// The arguments.
	/// </param>
	private void PreviewButton_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
	{
		// The preview handler marks the event handled so the click does not also reach the
		// header's own mouse handling.
		e.Handled = true;
		// Sends the mode name: the same name toggles the preview off, and a null command is
		// ignored.
		PreviewButtonCommand?.Execute(StepVisualizationMode);
	}

	/// <summary>
	/// When the header is double clicked, toggles the step edition. 
	/// </summary>
	/// <param name="sender">
	/// The sender.
	/// </param>
	/// <param name="e">
	/// The arguments.
	/// </param>
	private void Header_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		// Only a double click toggles edition; single clicks pass through to the header.
		if (e.ClickCount == 2)
		{
			// The event is marked handled even when edition is disabled, so the double click is
			// always consumed.
			e.Handled = true;
			if (CanEditEnabled)
				Step.EnabledEdit = !Step.EnabledEdit;
		}
	}

	#endregion
}
