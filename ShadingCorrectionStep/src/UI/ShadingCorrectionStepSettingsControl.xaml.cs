/*
 * Hosts the settings editor for the shading correction step: a WPF control exposing its view model
 * through a dependency property, and the view model that edits the settings. The user picks
 * "Metadata" or "Manual" as the factor source and, for manual entry, one Quad2D per view, which
 * can be pasted as JSON from the clipboard. LoadModelToEdition copies the settings into the edit
 * properties, and SaveToModel writes them back, packing the per-view edits into a list.
 * UpdateDatasetSize reacts to dataset changes: it disables the step when tiles are contiguous and
 * switches the labels and view-2 validation between one and two views.
 */
using ShadingCorrectionStep.Models.Settings;
using PostProcessingCommon.UI.ProcessingSteps;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Immutable;
using SoftwareCommon.Models.Math;
using ImageIO.Services.ImageProviders;
using SoftwareCommon.Services;
using SoftwareCommon.UI.Core;
using ImageIO.Models.DatasetSize;
using System.Text.Json;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Utilities.Tasks;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Services.MemoryManager.Models;

namespace ShadingCorrectionStep.UI;

public partial class ShadingCorrectionStepSettingsControl : UserControl
{
    public ShadingCorrectionStepSettingsControl()
    {
        InitializeComponent();
    }

    public ShadingCorrectionStepSettingsViewModel ViewModel
    {
        get => (ShadingCorrectionStepSettingsViewModel)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
        nameof(ViewModel),
        typeof(ShadingCorrectionStepSettingsViewModel),
        typeof(ShadingCorrectionStepSettingsControl)
    );
}

public class ShadingCorrectionStepSettingsViewModel : ProcessingStepSettingsViewModel<ShadingCorrectionStepSettings>
{
    public static IImmutableList<string> FactorsSourceOptions { get; } = ["Metadata", "Manual"];

    /// <summary>
    /// Validators are registered for the source and per-view edits, and the name lists pair
    /// EnabledEdit and FactorsSourceEdit with the edits whose validators read them.
    /// </summary>
    public ShadingCorrectionStepSettingsViewModel(ShadingCorrectionStepSettings model, IImageProvider imageInput, AppServices services) : base(model)
    {
        _services = services;
        _imageInput = imageInput;

        PasteCorrectionFactorsCommand = new ViewModelCommand(_ => PasteCorrectionFactors());
 

        RegisterProperty(nameof(EnabledEdit), null, [
            nameof(FactorsSourceEdit),
            nameof(FactorsFromMetadataEdit),
            nameof(CorrectionFactorsView1Edit),
            nameof(CorrectionFactorsView2Edit)
        ]);

        RegisterProperty(nameof(FactorsSourceEdit), ValidateFactorsSourceEdit);

        RegisterProperty(nameof(FactorsSourceEdit), null, [
            nameof(CorrectionFactorsView1Edit),
            nameof(CorrectionFactorsView2Edit)
        ]);

        RegisterProperty(nameof(CorrectionFactorsView1Edit), ValidateCorrectionFactorsView1Edit);
        RegisterProperty(nameof(CorrectionFactorsView2Edit), ValidateCorrectionFactorsView2Edit);
    }

    public string FactorsSourceEdit
    {
        get => _factorsSourceEdit;
        set
        {
            SetEditionProperty(nameof(FactorsSourceEdit), ref _factorsSourceEdit, value);
            // FactorsFromMetadataEdit is derived from this value, so its change is raised here.
            OnPropertyChanged(nameof(FactorsFromMetadataEdit));
        }
    }

    public bool FactorsFromMetadataEdit => FactorsSourceEdit == FactorsSourceOptions[0];


    public Quad2D? CorrectionFactorsView1Edit
    {
        get => _correctionFactorsView1Edit;
        private set => SetEditionProperty(nameof(CorrectionFactorsView1Edit), ref _correctionFactorsView1Edit, value);
    }

    public Quad2D? CorrectionFactorsView2Edit
    {
        get => _correctionFactorsView2Edit;
        private set => SetEditionProperty(nameof(CorrectionFactorsView2Edit), ref _correctionFactorsView2Edit, value);
    }

    /// <summary>
    /// With a single view, the first row reads "Model:" and the second label is empty.
    /// </summary>
    public string FirstViewLabel => Has2Views ? "View 1:" : "Model:";
    public string SecondViewLabel => Has2Views ? "View 2:" : "";
    public bool Has2Views => _viewCount == 2;

    public bool CanApplyShadingCorrection
    {
        get => _canApplyShadingCorrection;
        set
        {
            if (value == _canApplyShadingCorrection) return;
            SetProperty(ref _canApplyShadingCorrection, value);
        }
    }

    public ViewModelCommand PasteCorrectionFactorsCommand { get; }


    protected override void SaveToModel()
    {
        Model.FactorsFromMetadata = FactorsFromMetadataEdit;
        // Only set edits are stored, in view order: view 1 alone gives [v1], both give [v1, v2],
        // and neither gives null.
        Model.CorrectionFactors = (CorrectionFactorsView1Edit, CorrectionFactorsView2Edit) switch
        {
            (null, null) => null,
            ({ } v1, null) => [v1],
            (null, { } v2) => [v2],
            ({ } v1, { } v2) => [v1, v2]
        };
        base.SaveToModel();
    }

    protected override void LoadModelToEdition()
    {
        base.LoadModelToEdition();
        // A dataset that rules out correction forces the step off each time the model is loaded.
        if (!CanApplyShadingCorrection) EnabledEdit = false;
        FactorsSourceEdit = Model.FactorsFromMetadata ? FactorsSourceOptions[0] : FactorsSourceOptions[1];
        CorrectionFactorsView1Edit = Model.CorrectionFactors?.Count > 0 ? Model.CorrectionFactors[0] : null;
        CorrectionFactorsView2Edit = Model.CorrectionFactors?.Count > 1 ? Model.CorrectionFactors[1] : null;
    }

    public override void UpdateDatasetSize(IDatasetSize datasetSize)
    {
        // The same instance with the same ModifiedVersion is skipped; checking the version catches
        // changes made to that instance in place.
        if (_datasetSize == datasetSize && _datasetSizeVersion == datasetSize?.ModifiedVersion)
            return;

        _datasetSize = datasetSize;
        _datasetSizeVersion = datasetSize?.ModifiedVersion;
        // With no profiles or positions, the size is still recorded, but the applicability check
        // and view count are left as they were.
        if (datasetSize.SettingsProfiles.Count == 0 || datasetSize.Positions.Count == 0)
            return;

        // Contiguous tiles make correction unavailable, and both the edit and the model are
        // switched off.
        CanApplyShadingCorrection = !datasetSize.HasContiguousTiles;
        if (!CanApplyShadingCorrection)
        {
            PartialSaveAndReset(() =>
            {
                EnabledEdit = false;
                Model.Enabled = false;
            });
        }

        // The largest view count over all profiles is used; for example, profiles with 1 and 2
        // views give 2, which turns on Has2Views.
        var globalViewCount = datasetSize.SettingsProfiles.Select(datasetSize.GetViewCount).Max();
        if (globalViewCount == _viewCount)
            return;

        _viewCount = globalViewCount;

        OnPropertyChanged(nameof(FirstViewLabel));
        OnPropertyChanged(nameof(SecondViewLabel));
        OnPropertyChanged(nameof(Has2Views));
        // The view-2 validator depends on Has2Views, so it is rerun when the count changes.
        ValidateProperty(nameof(CorrectionFactorsView2Edit));
    }

    /// <summary>
    /// The clipboard must hold a JSON array of Quad2D with exactly one entry per view. For example,
    /// pasting one entry into a two-view dataset fails with counts 1 and 2. Every failure,
    /// including a JSON parse error, is shown as an error prompt with the exception message
    /// appended.
    /// </summary>
    private void PasteCorrectionFactors()
    {
        try
        {
            var clipboardText = Clipboard.GetText();

            if (string.IsNullOrWhiteSpace(clipboardText))
                throw new Exception("No correction factors found in the clipboard text.");

            var factors = JsonSerializer.Deserialize<IImmutableList<Quad2D>>(clipboardText);
            if (factors == null|| !factors.Any())
                throw new Exception("No correction factors found in the clipboard text.");

            if (factors.Count != _viewCount)
                throw new Exception($"The number of pasted correction factors ({factors.Count}) does not match the number of views in the dataset ({_viewCount}).");

            // A successful paste switches the source to manual, fills both view edits and saves
            // right away.
            FactorsSourceEdit = FactorsSourceOptions[1];// Manual
            CorrectionFactorsView1Edit = factors.Count > 0 ? factors[0] : null;
            CorrectionFactorsView2Edit = factors.Count > 1 ? factors[1] : null;

            Save();
        }
        catch (Exception ex)
        {
            _services.PromptService.ShowError("Failed to paste correction factors from clipboard. Ensure the clipboard contains correction factors in a valid format. " +  ex.Message);
        }
    }


    /// <summary>
    /// Only the metadata of the first tile of the first position in the first settings profile is
    /// checked, using the fixed remaining coordinates shown.
    /// </summary>
    private string? ValidateFactorsSourceEdit()
    {
        if (!EnabledEdit) return null;
        if (FactorsFromMetadataEdit)
        {
            var profile = _imageInput.DatasetSize.SettingsProfiles.First();
            var position = _imageInput.DatasetSize.GetPositions(profile).First();
            var firstTileId = _imageInput.DatasetSize.GetTileIds(position, profile)[0];

            var datasetPosition = new ImageIO.Models.DatasetPosition(1, profile, position, firstTileId, 1, 1, null);
            var metadata = _imageInput.GetImageMetadata(datasetPosition);
            if (metadata?.ShadingCorrectionFactors == null)
            {
                return "No shading correction factors found in the image metadata.";
            }
        }
        return null;
    }

    private string? ValidateCorrectionFactorsView1Edit()
    {
        // View 1 factors are required only when the step is enabled and the source is manual.
        if (!EnabledEdit || FactorsFromMetadataEdit) return null;
        if (CorrectionFactorsView1Edit == null)
        {
            return "Correction factors must be defined.";
        }
        return null;
    }

    private string? ValidateCorrectionFactorsView2Edit()
    {
        // View 2 factors are also required only when the dataset has two views.
        if (!EnabledEdit || FactorsFromMetadataEdit || !Has2Views) return null;
        if (CorrectionFactorsView2Edit == null)
        {
            return "Correction factors for view 2 must be defined.";
        }
        return null;
    }

    Quad2D? _correctionFactorsView1Edit;
    Quad2D? _correctionFactorsView2Edit;
    /// <summary>
    /// The source defaults to "Metadata".
    /// </summary>
    string _factorsSourceEdit = FactorsSourceOptions[0];
    bool _canApplyShadingCorrection = true;
    IImageProvider _imageInput;
    private readonly AppServices _services;

    private IDatasetSize? _datasetSize;
    private int? _datasetSizeVersion;
    /// <summary>
    /// The view count starts at 1, so the single-view labels show until UpdateDatasetSize finds two
    /// views.
    /// </summary>
    private int _viewCount = 1;
}
