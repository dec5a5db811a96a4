/*
 * View model for one registered experiment. It remembers how the experiment was last shown in the
 * image viewer so that it can be shown again later. Update finds the viewer display whose source
 * is this experiment's reader and takes a snapshot of its provider chain, position, channel
 * settings, display mode and view transform. Show replays that snapshot onto the currently
 * selected display, but only while the experiment is not displayed. Changes to the processing
 * selection go straight to the processing controller, and the copy command pushes this
 * experiment's saved processing settings onto other experiments.
 */
using System.Collections;
using System.Collections.Immutable;
using System.IO;
using ImageIO.Models;
using ImageIO.Services.ImageProviders;
using ImageIO.Services.ImageProviders.ImageReaders;
using ImageViewer.Models;
using ImageViewer.UI;
using ProcessingController.Models.Settings;
using ProcessingController.Services.ProcessingController;
using ProcessingController.UI;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Services;
using SoftwareCommon.UI.Core;
using ProcessingControllerService = ProcessingController.Services.ProcessingController.ProcessingController;

namespace PostProcessing.UI.Experiments;

public class ExperimentViewModel : BaseViewModel
{
    private readonly ProcessingControllerService _processingController;
    private readonly ImageViewerViewModel _imageViewer;
    private readonly AppServices _services;

    /// <summary>
    /// Position that Show uses when the experiment has never been seen in a display and no position
    /// is passed in.
    /// </summary>
    private DatasetPosition _lastKnownPosition = ImageDisplay.DefaultDatasetPosition;
    private DisplayModes? _lastKnownDisplayMode;
    /// <summary>
    /// Provider chain as it was shown. Index 0 is the root, and each entry i from 1 on is an
    /// alternative paired with identifier i-1 in _lastKnownAlternativeProviderIdentifiers.
    /// </summary>
    private IImmutableList<IImageProvider> _lastKnownDisplayedProviderHierarchy = ImmutableList<IImageProvider>.Empty;
    private IImmutableList<string> _lastKnownAlternativeProviderIdentifiers = ImmutableList<string>.Empty;

    /// <summary>
    /// Factories keyed by identifier. When Show rebuilds the chain, it uses a factory if one is
    /// stored for an identifier, in place of the stored provider instance.
    /// </summary>
    private IImmutableDictionary<string, Func<IImageProvider, IImageProvider>> _lastKnownAlternativeProviderFunctions =
        ImmutableDictionary<string, Func<IImageProvider, IImageProvider>>.Empty;

    /// <summary>
    /// Channel display settings keyed by channel name and voxel source. Show restores them before
    /// it sets any provider.
    /// </summary>
    private IImmutableDictionary<(string ChannelName, string VoxelSource), ChannelDisplaySettings> _lastKnownChannelDisplaySettings =
        ImmutableDictionary<(string ChannelName, string VoxelSource), ChannelDisplaySettings>.Empty;

    private Vector2D? _lastKnownImageSize;
    private Vector2D? _lastKnownPixelSize;
    private (double Zoom, double OffsetX, double OffsetY)? _lastKnownViewTransform;

    /// <summary>
    /// Works with _currentImageDisplay to detect a change in the model. The starting pair of null
    /// and -1 makes the first display seen count as changed.
    /// </summary>
    private int _currentImageDisplayVersion = -1;
    private ImageDisplay? _currentImageDisplay;
    private bool _isSelectedForProcessing;
    private bool _isDisplayed;

    public ExperimentViewModel(IImageReader imageReader, ProcessingSettingsViewModel processingSettings, ImageViewerViewModel imageViewer,
        ProcessingControllerService processingController, AppServices services)
    {
        ImageReader = imageReader;
        ExperimentDirectory = imageReader.ExperimentDirectory;
        ExperimentName = Path.GetFileName(ExperimentDirectory);
        ProcessingSettings = processingSettings;
        _imageViewer = imageViewer;
        _processingController = processingController;
        _services = services;

        CopySettingsToCommand = new ViewModelCommand(CopySettingsTo);
    }

    #region Properties

    public string ExperimentDirectory { get; }
    public string ExperimentName { get; }
    public IImageReader ImageReader { get; }
    public ProcessingSettingsViewModel ProcessingSettings { get; }

    /// <summary>
    /// The controller is called on every set, and the call does not depend on the result of
    /// SetProperty.
    /// </summary>
    public bool IsSelectedForProcessing
    {
        get => _isSelectedForProcessing;
        set
        {
            SetProperty(ref _isSelectedForProcessing, value);
            _processingController.SetExperimentProcessingStatus(ImageReader, value);
        }
    }

    public bool IsDisplayed
    {
        get => _isDisplayed;
        private set
        {
            if (_isDisplayed == value)
            {
                return;
            }

            SetProperty(ref _isDisplayed, value);
        }
    }

    public ViewModelCommand CopySettingsToCommand { get; }

    #endregion

    #region Methods

    public void Update()
    {
        ProcessingSettings.Update();
        // The match is by reference on the reader, and only the first matching display is tracked.
        ImageDisplayViewModel? display = _imageViewer.Displays.FirstOrDefault(display => display.SourceImageProvider == ImageReader);
        IsDisplayed = display != null;

        if (display is not null)
        {
            // The model snapshot is taken again only when the display model is a different
            // instance or its ModifiedVersion has changed. The display mode and view transform
            // below are copied on every call.
            if (!ReferenceEquals(display.Model, _currentImageDisplay) || display.Model.ModifiedVersion != _currentImageDisplayVersion)
            {
                _currentImageDisplay = display.Model;
                _currentImageDisplayVersion = display.Model.ModifiedVersion;

                _lastKnownPosition = display.Model.DatasetPosition;
                _lastKnownDisplayedProviderHierarchy = display.Model.ImageProvidersHierarchy;
                _lastKnownAlternativeProviderIdentifiers = display.Model.AlternativeProviderIdentifiers;
                _lastKnownAlternativeProviderFunctions = display.Model.AlternativeProviderFunctions;
                _lastKnownChannelDisplaySettings = display.Model.GetChannelDisplaySettingsCache();
            }

            _lastKnownDisplayMode = display.DisplayMode;
            _lastKnownImageSize = display.ViewTransform.ImageSizeUm;
            // Pixel sizes are kept as the X and Y of a Vector2D built from the tuple.
            _lastKnownPixelSize = (display.ViewTransform.PixelXSize, display.ViewTransform.PixelYSize);
            _lastKnownViewTransform = (display.ViewTransform.Zoom, display.ViewTransform.OffsetX, display.ViewTransform.OffsetY);
        }
    }

    /// <summary>
    /// Requires a non-null SelectedDisplay. The order is channel settings, then the root provider,
    /// then the alternatives in chain order, then the position. A datasetPosition that is passed in
    /// takes the place of the remembered one.
    /// </summary>
    public void Show(DatasetPosition? datasetPosition = null)
    {
        if (IsDisplayed)
        {
            return;
        }

        _imageViewer.SelectedDisplay!.Model.RestoreChannelDisplaySettingsCache(_lastKnownChannelDisplaySettings);

        // For an experiment never shown, the chain is empty, so the reader itself becomes the root
        // and the loop below does not run.
        IImageProvider root = _lastKnownDisplayedProviderHierarchy.Count != 0 ? _lastKnownDisplayedProviderHierarchy[0] : ImageReader;
        _imageViewer.SelectedDisplay!.Model.ImageProvider = root;
        // Example: the chain [reader, A, B] with identifiers [idA, idB] appends idA at i=1 and idB
        // at i=2. Each uses its stored factory if one exists, and otherwise the stored provider
        // instance.
        for (int i = 1; i < _lastKnownDisplayedProviderHierarchy.Count; i++)
        {
            string identifier = _lastKnownAlternativeProviderIdentifiers[i - 1];
            if (_lastKnownAlternativeProviderFunctions.TryGetValue(identifier, out Func<IImageProvider, IImageProvider>? function))
            {
                _imageViewer.SelectedDisplay!.Model.AppendAlternativeProvider(identifier, function);
            }
            else
            {
                _imageViewer.SelectedDisplay!.Model.AppendAlternativeProvider(_lastKnownDisplayedProviderHierarchy[i], identifier);
            }
        }

        _imageViewer.SelectedDisplay!.Model.DatasetPosition = datasetPosition ?? _lastKnownPosition;

        // The view is restored only when all four parts were captured, that is, after Update has
        // seen this experiment displayed at least once.
        if (_lastKnownDisplayMode != null && _lastKnownImageSize != null && _lastKnownPixelSize != null && _lastKnownViewTransform != null)
        {
            _imageViewer.SelectedDisplay.DisplayMode = _lastKnownDisplayMode.Value;
            // The image geometry is set before the zoom and offsets are applied.
            _imageViewer.SelectedDisplay.ViewTransform.UpdateImageSize(_lastKnownImageSize.Value.X, _lastKnownImageSize.Value.Y,
                _lastKnownPixelSize.Value.X, _lastKnownPixelSize.Value.Y);

            (double zoom, double offsetX, double offsetY) = _lastKnownViewTransform.Value;
            _imageViewer.SelectedDisplay.ViewTransform.SetTransform(zoom, offsetX, offsetY);
        }
    }

    /// <summary>
    /// The parameter must be a list of ExperimentViewModel, such as a multi-selection. A null or
    /// non-list parameter is ignored, and a list holding other item types makes Cast throw. Copying
    /// is cancelled if the source has validation errors or if the user declines to save its unsaved
    /// changes.
    /// </summary>
    private void CopySettingsTo(object experimentsObject)
    {
        var experiments = (experimentsObject as IList)?.Cast<ExperimentViewModel>().ToList();
        if (experiments is null)
        {
            return;
        }

        if (ProcessingSettings.HasErrors)
        {
            _services.PromptService.ShowError("The source experiment has errors in its processing settings. Please fix the errors before copying the settings.");
            return;
        }

        if (ProcessingSettings.IsDirty)
        {
            if (_services.PromptService.AskYesNoQuestion(
                    "The source experiment has unsaved changes in its processing settings. Save the changes and continue copying the settings?"))
            {
                ProcessingSettings.Save();
            }
            else
            {
                return;
            }
        }

        foreach (ExperimentViewModel experiment in experiments)
        {
            // Every target gets the source model's values and then Cancel on its own view model.
            // This includes the source itself if it is in the list.
            experiment.ProcessingSettings.Model.CopyFrom(ProcessingSettings.Model);
            experiment.ProcessingSettings.Cancel();
        }
    }

    #endregion
}
