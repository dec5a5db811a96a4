using System;
using System.Collections.Immutable;
using ImageIO.Services.ImageProviders;
using Microsoft.Win32;
using ProcessingController.Models.Settings;
using ProcessingController.Services.SettingsConverter;
using ProcessingController.Services.ProcessingController;
using ProcessingController.UI.InputMaxProjectionStepSettings;
using ProcessingController.UI.InputOptionalDataStepSettings;
using ProcessingController.UI.InputStepSettings;
using ProcessingController.UI.OutputStepSettings;
using ImageViewer.UI;
using PostProcessingImageViewer.Models;
using SoftwareCommon.Services;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.UI.Core;
using SoftwareCommon.Utilities;

namespace ProcessingController.UI;

/// <summary>
/// ViewModel of the <see cref="ProcessingSettings" /> interface.
/// </summary>
public class ProcessingSettingsViewModel : BaseEditionViewModel<ProcessingUserSettings>
{
	/// <summary>
	/// The manager that converts settings files written by older versions.
	/// </summary>
	private static readonly UserSettingsConversionManager ProcessingSettingsConversionManager =
		new UserSettingsConversionManager(ImmutableList.Create<IUserSettingsConverter>(
			new ProcessingSettingsConverterV3_0_0(),
			new ProcessingSettingsConverterV3_1_0()));

	/// <summary>
	/// The services.
	/// </summary>
	private readonly AppServices _services;

	/// <summary>
	/// The provider of the input dataset.
	/// </summary>
	private readonly IImageProvider _imageInput;

	/// <summary>
	/// The processing controller.
	/// </summary>
	private readonly ProcessingController.Services.ProcessingController.ProcessingController _processingController;

	/// <summary>
	/// Constructor.
	/// </summary>
	/// <param name="imageInput">
	/// The provider of the input dataset.
	/// </param>
	/// <param name="processingSettings">
	/// The object that contains the processing settings of the application.
	/// </param>
	/// <param name="processingController">
	/// The processing controller.
	/// </param>
	/// <param name="imageViewer">
	/// The image viewer.
	/// </param>
	/// <param name="services">
	/// The services.
	/// </param>
	public ProcessingSettingsViewModel(
		IImageProvider imageInput,
		ProcessingUserSettings processingSettings,
		Services.ProcessingController.ProcessingController processingController,
		ImageViewerViewModel imageViewer,
		AppServices services)
		: base(processingSettings)
	{
		// Save the services for later.
		_services = services;

		// Save the provider of the input dataset for later.
		_imageInput = imageInput;

		// Save the processing controller for later.
		_processingController = processingController;

		// Save the image viewer for later.
		ImageViewer = imageViewer;

		// Create child view-models.
		// Remark : the order of creation is important, some view-models needs other view-models,
		//          so they have to be created later.
		InputStep = new InputStepSettingsViewModel(Model.Input);
		// Takes only its model section; its output size is what the later steps are sized from in
		// Update.
		InputMaxProjectionStep = new InputMaxProjectionStepSettingsViewModel(Model.InputMaxProjection);
		// Created before FusionStep, which receives this view-model in its constructor.
		AlignmentStep = new AlignmentStep.UI.AlignmentStepSettingsViewModel(Model.Alignment);
		InputOptionalDataStep = new InputOptionalDataStepSettingsViewModel(Model.InputOptionalData);
		// Needs the input provider and the services in addition to its model section.
		ShadingCorrectionStep = new ShadingCorrectionStep.UI.ShadingCorrectionStepSettingsViewModel(Model.ShadingCorrection, imageInput, services);
		// Depends on AlignmentStep, so it must come after it; CropStep in turn depends on this
		// one.
		FusionStep = new FusionStep.UI.FusionStepSettingsViewModel(Model.Fusion, imageInput, AlignmentStep);
		// Receives the services; it is sized from the fusion output in Update, not from the input.
		ICCDeblurStep = new ICCDeblurStep.UI.ICCDeblurStepSettingsViewModel(Model.ICCDeblur, services);
		// Created after FusionStep because it receives it and reads from the fused dataset.
		CropStep = new CropStep.UI.CropStepSettingsViewModel(Model.Crop, imageInput, FusionStep);
		DownsampleStep = new DownsampleStep.UI.DownsampleStepSettingsViewModel(Model.Downsample);
		OutputStep = new OutputStepSettingsViewModel(Model.Output);

		// Register children.
		// Warning : the child name must match the name of the property in the model.
		RegisterChildEditor(InputStep, nameof(InputStep), "The input step is invalid");
		// Each name is taken with nameof from the property, so renaming a property here also
		// renames the child unless the model is renamed to match.
		RegisterChildEditor(InputMaxProjectionStep, nameof(InputMaxProjectionStep), "The input max projection step is invalid");
		RegisterChildEditor(AlignmentStep, nameof(AlignmentStep), "The alignment step is invalid");
		RegisterChildEditor(InputOptionalDataStep, nameof(InputOptionalDataStep), "The input optional data step is invalid");
		RegisterChildEditor(ShadingCorrectionStep, nameof(ShadingCorrectionStep), "The shading correction step is invalid");
		RegisterChildEditor(FusionStep, nameof(FusionStep), "The fusion step is invalid");
		RegisterChildEditor(ICCDeblurStep, nameof(ICCDeblurStep), "The ICC deblur step is invalid");
		RegisterChildEditor(CropStep, nameof(CropStep), "The crop step is invalid");
		RegisterChildEditor(DownsampleStep, nameof(DownsampleStep), "The downsample step is invalid");
		RegisterChildEditor(OutputStep, nameof(OutputStep), "The output step is invalid");

		// Create the commands.
		SelectPreviewCommand = new ViewModelCommand(SelectPreviewMode);
		LoadSettingsCommand = new ViewModelCommand(LoadSettings);
		SaveSettingsCommand = new ViewModelCommand(SaveSettings);
	}

	#region Bindable properties

	/// <summary>
	/// Gets the image viewer.
	/// </summary>
	public ImageViewerViewModel ImageViewer { get; }

	/// <summary>
	/// Gets the input step settings.
	/// </summary>
	public InputStepSettingsViewModel InputStep { get; }

	/// <summary>
	/// Gets the input max projection step settings.
	/// </summary>
	public InputMaxProjectionStepSettingsViewModel InputMaxProjectionStep { get; }

	/// <summary>
	/// Gets the alignment step settings.
	/// </summary>
	public AlignmentStep.UI.AlignmentStepSettingsViewModel AlignmentStep { get; }

	/// <summary>
	/// Gets the input optional data step settings.
	/// </summary>
	public InputOptionalDataStepSettingsViewModel InputOptionalDataStep { get; }

	/// <summary>
	/// Gets the shading correction step settings.
	/// </summary>
	public ShadingCorrectionStep.UI.ShadingCorrectionStepSettingsViewModel ShadingCorrectionStep { get; }

	/// <summary>
	/// Gets the fusion step settings.
	/// </summary>
	public FusionStep.UI.FusionStepSettingsViewModel FusionStep { get; }

	/// <summary>
	/// Gets the ICC deblur step settings.
	/// </summary>
	public ICCDeblurStep.UI.ICCDeblurStepSettingsViewModel ICCDeblurStep { get; }

	/// <summary>
	/// Gets the crop step settings.
	/// </summary>
	public CropStep.UI.CropStepSettingsViewModel CropStep { get; }

	/// <summary>
	/// Gets the downsample step settings.
	/// </summary>
	public DownsampleStep.UI.DownsampleStepSettingsViewModel DownsampleStep { get; }

	/// <summary>
	/// Gets the output step settings.
	/// </summary>
	public OutputStepSettingsViewModel OutputStep { get; }

	/// <summary>
	/// Gets the command that is used to select a preview mode.
	/// </summary>
	public ViewModelCommand SelectPreviewCommand { get; }

	/// <summary>
	/// Gets the command to load the settings.
	/// </summary>
	public ViewModelCommand LoadSettingsCommand { get; }

	/// <summary>
	/// Gets the command to save the settings.
	/// </summary>
	public ViewModelCommand SaveSettingsCommand { get; }

	#endregion

	#region BaseEditionViewModel implementation

	/// <inheritdoc />
	public override void Update()
	{
		// Update the different child editors with the size of the output dataset.
		InputStep.UpdateDatasetSize(_imageInput.DatasetSize);
		// The input and max-projection steps both see the raw input size; every later step sees a
		// derived size.
		InputMaxProjectionStep.UpdateDatasetSize(_imageInput.DatasetSize);
		// InputStep must be updated first: its OutputDatasetSize feeds the steps that follow.
		AlignmentStep.UpdateDatasetSize(InputStep.OutputDatasetSize);
		InputOptionalDataStep.UpdateDatasetSize(InputStep.OutputDatasetSize);
		ShadingCorrectionStep.UpdateDatasetSize(InputStep.OutputDatasetSize);
		FusionStep.UpdateDatasetSize(InputStep.OutputDatasetSize);
		// FusionStep must be updated before these three, which all read its OutputDatasetSize.
		ICCDeblurStep.UpdateDatasetSize(FusionStep.OutputDatasetSize);
		CropStep.UpdateDatasetSize(FusionStep.OutputDatasetSize);
		DownsampleStep.UpdateDatasetSize(FusionStep.OutputDatasetSize);

		// Update the editor itself.
		base.Update();
	}

	#endregion

	#region Command methods

	/// <summary>
	/// Selects the mode of preview to use.
	/// If <paramref name="previewModeObject" /> is <c>null</c>, unselect the current preview mode if any.
	/// </summary>
	/// <param name="previewModeObject">
	/// The mode of preview to use (the name of the value in the enumeration <see cref="PreviewMode" />).
	/// </param>
	/// <exception cref="Exception">
	/// <paramref name="previewModeObject" /> does not correspond to a value in <see cref="PreviewMode" />.
	/// </exception>
	private void SelectPreviewMode(object previewModeObject)
	{
		// Check to see if the parameter object is null.
		if (previewModeObject == null)
		{
			// Deselect the current preview mode by re-showing the source provider.
			ImageViewer.SelectedDisplay.Model.ImageProvider = ImageViewer.SelectedDisplay.Model.SourceImageProvider;

			// Exit.
			return;
		}

		// Check to see if the parameter object is not a string.
		if (previewModeObject is not string previewModeString)
			throw new Exception("The argument is not a valid preview mode.");

		// Check to see if the parameter string is not the name presenting a value in the enumeration.
		if (!Enum.TryParse(previewModeString, out PreviewMode previewMode))
			throw new Exception("The argument '" + previewModeString + "' is not a valid preview mode.");

		// Check to see if the requested preview mode is already shown.
		if (ImageViewer.SelectedDisplay.FirstAlternativeProviderIdentifier == previewModeString)
		{
			// Deselect the current preview mode by re-showing the source provider.
			ImageViewer.SelectedDisplay.Model.ImageProvider = ImageViewer.SelectedDisplay.Model.SourceImageProvider;
			// Selecting the preview already shown toggles it off rather than recomputing it.
			return;
		}

		// Check to see if the editor has errors.
		if (HasErrors)
		{
			// No preview is computed from settings that fail validation.
			_services.PromptService.ShowWarning("Cannot update the preview because the processing settings contain errors. Please fix them first.");
			return;
		}

		// Check to see if the editor has changes.
		if (IsDirty)
		{
			// The preview is computed from the saved model, so pending edits must be committed
			// first; answering no leaves the display unchanged.
			if (!_services.PromptService.AskYesNoQuestion("Processing settings have been changed. Save them and update the preview?"))
			{
				// Exit.
				return;
			}

			// Make the controls deliver their settings.
			Save();
		}

		// Compute the preview using the settings in the editor.
		var errorMessage = _processingController.ComputePreviewImageProvider(previewMode, out IImageProvider imageProvider);
		// A non-null message means failure; imageProvider is not used in that case.
		if (errorMessage != null)
		{
			_services.PromptService.ShowError("Cannot update the preview because of the following error: " + errorMessage);
			// The display keeps whatever provider it had before.
			return;
		}

		// Show the result in the image display.
		ImageViewer.SelectedDisplay.Model.SetAlternativeProvider(imageProvider, previewModeString);
	}

	/// <summary>
	/// Loads the settings from a file.
	/// </summary>
	private void LoadSettings()
	{
		// Create the dialog. 
		OpenFileDialog dlg = new OpenFileDialog
		{
			FileName = "ProcessingSettings.json",
			DefaultExt = ".json",
			Filter = "Json files (.json)|*.json",
		};

		// Show the filter file dialog.
		if (dlg.ShowDialog() == true)
		{
			// Check to see if the file is from an old version.
			if (ProcessingSettingsConversionManager.NeedConversion(dlg.FileName))
			{
				// Inform the user conversion will be attempted.
				_services.PromptService.ShowInfo("Settings appear to be from an older version. Attempting conversion.");
			}
			// Convert the settings and load them from the json string.
			var errorMessage = ProcessingSettingsConversionManager.Convert(dlg.FileName, out var jsonString, _services.LogManager);
			// Conversion runs for every file, old or not; the prompt above is only informative.
			if (errorMessage != null)
			{
				// Show the error message to the user and exit.
				_services.PromptService.ShowError("Could not load the settings. The following error occurred: " + errorMessage);
				// Nothing was copied yet, so the current model is left as it was.
				return;
			}

			// Deserialization happens only after conversion, so it always sees the current format.
			errorMessage = Json.TryLoadFromJsonString(jsonString, out ProcessingUserSettings processingSettings);
			if (errorMessage != null)
			{
				// Show the error message to the user and exit.
				_services.PromptService.ShowError("Could not load the settings. The following error occurred: " +
					errorMessage);
				// Parsing failed, so the model is left untouched.
				return;
			}

			// Copy the settings to the edited model.
			Model.CopyFrom(processingSettings);

			// Cancel the edition to load the new settings in the editors.
			Cancel();
		}
	}

	/// <summary>
	/// Saves the settings to the file given by the user.
	/// </summary>
	private void SaveSettings()
	{
		// Create the dialog. 
		var dlg = new SaveFileDialog
		{
			FileName = "ProcessingSettings.json",
			DefaultExt = ".json",
			Filter = "Json files (.json)|*.json"
		};

		// Show the dialog to the user.
		// Check to if operation was cancelled.
		if (dlg.ShowDialog() != true)
			// Exit.
			return;

		// Try to serialize and save the settings.
		string errorMessage;
		// The model is locked while serializing so it cannot change mid-write and produce a mixed
		// file.
		lock (Model.ObjectLock)
		{
			// Returns null on success; any other value is the text shown to the user.
			errorMessage = Json.TrySaveToJsonFile(dlg.FileName, Model);
		}

		// Check to see if an error occurred.
		// If an error occurred.
		if (errorMessage != null)
		{
			// Show the error message to the user and exit.
			_services.PromptService.ShowError("Could not save the settings. The following error occurred: " + errorMessage);
		}
	}

	#endregion

	#region BaseEditionViewModel

	/// <inheritdoc />
	protected override void OnModelChanged()
	{
		// The base handling runs first so the model is up to date before previews are recomputed
		// from it.
		base.OnModelChanged();

		// Update the preview of the displays that use the provider of the source dataset and that are currently in preview mode.
		foreach (var imageDisplay in ImageViewer.Displays)
		{
			// Only displays that show this editor's input and are in a processing preview mode are
			// refreshed; other displays and modes stay as they are.
			if (imageDisplay.SourceImageProvider == _imageInput &&
				Enum.TryParse(imageDisplay.FirstAlternativeProviderIdentifier, out PreviewMode previewMode) &&
				Services.ProcessingController.ProcessingController.IsProcessingPreviewMode(previewMode))
			{
				// This call can run once per matching display, so one change may recompute several
				// previews.
				var errorMessage = _processingController.ComputePreviewImageProvider(previewMode, out var imageProvider);
				if (errorMessage != null)
				{
					// An error is shown for each display that fails, and that display goes back to
					// the source image.
					_services.PromptService.ShowError("Cannot stay in preview mode because of the following error: " +
						errorMessage);

					// Leaving the preview mode also keeps the loop from retrying this display on
					// the next change.
					imageDisplay.Model.ImageProvider = imageDisplay.Model.SourceImageProvider;
				}
				else
				{
					// The identifier is kept, so the display stays in the same preview mode with
					// the new result.
					imageDisplay.Model.ReplaceAlternativeProvider(imageProvider, imageDisplay.FirstAlternativeProviderIdentifier);
				}
			}
		}
	}

	#endregion
}
