/*
 * Edits the crop step's per-position crop windows, grouped by settings profile, and decides
 * whether the current dataset can be cropped at all. A dataset-size update drives the work. When
 * fusion is enabled it checks that alignment is available, then recomputes CanCrop and disables
 * the step if cropping is impossible. Otherwise it reconciles the profile view models with the
 * dataset's profiles and image volumes. SaveToModel and LoadPositionsFromModel move crop windows
 * between the position editors and Model.Positions, keyed by profile and position name.
 */
using CropStep.Models.Settings;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;
using AlignmentStep.Models;
using AlignmentStep.Services.AlignedImageProvider;
using FusionStep.Services.FusedImageProvider;
using FusionStep.UI;
using ImageIO.Models.DatasetSize;
using ImageIO.Services.ImageProviders;
using PostProcessingCommon.UI.ProcessingSteps;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Utilities;

namespace CropStep.UI;

/// <summary>
/// View model for crop step settings.
/// </summary>
public class CropStepSettingsViewModel : ProcessingStepSettingsViewModel<CropStepSettings>
{
    /// <summary>
    /// Read for its enabled flag and source alignment choice, which decide both the alignment
    /// checks and the image volume given to each position.
    /// </summary>
    private readonly FusionStepSettingsViewModel _fusionStep;

    /// <summary>
    /// Last dataset size seen, with its ModifiedVersion, so that updates changing neither are
    /// skipped.
    /// </summary>
    private IDatasetSize? _datasetSize;
    private int? _datasetSizeVersion;

    private readonly IImageProvider _imageInput;

    private CropStepSettingsProfileViewModel? _selectedSettingsProfile;

    /// <summary>
    /// Starts true, so the first change to false goes through the setter's disable path.
    /// </summary>
    private bool _canCrop = true;
    private bool _missingAlignment;


    /// <summary>
    /// Creates a new instance.
    /// </summary>
    public CropStepSettingsViewModel(CropStepSettings model, IImageProvider imageInput,
        FusionStepSettingsViewModel fusionStep)
        : base(model)
    {
        SettingsProfiles = new ObservableCollection<CropStepSettingsProfileViewModel>();

        _imageInput = imageInput;
        _fusionStep = fusionStep;

        RegisterProperty(nameof(EnabledEdit), inputs: ImmutableList.Create(nameof(SettingsProfiles)));
    }


    /// <summary>
    /// Gets the settings profiles affected by this crop step.
    /// </summary>
    public ObservableCollection<CropStepSettingsProfileViewModel> SettingsProfiles { get; }

    /// <summary>
    /// Gets or sets the selected settings profile.
    /// </summary>
    public CropStepSettingsProfileViewModel? SelectedSettingsProfile
    {
        get => _selectedSettingsProfile;
        set
        {
            SetProperty(ref _selectedSettingsProfile, value);
            OnPropertyChanged(nameof(SelectedSettingsProfile));
        }
    }

    /// <summary>
    /// Gets whether the datasets allow cropping.
    /// </summary>
    public bool CanCrop
    {
        get => _canCrop;
        private set
        {
            // Returning on an unchanged value keeps PartialSaveAndReset from running again for a
            // repeated false.
            if (_canCrop == value)
                return;

            SetProperty(ref _canCrop, value);

            if (!value)
                PartialSaveAndReset(DisableStep);
        }
    }

    /// <summary>
    /// Gets whether some positions are missing alignment information.
    /// </summary>
    public bool IsMissingAlignment
    {
        get => _missingAlignment;
        private set
        {
            if (_missingAlignment == value)
                return;

            SetProperty(ref _missingAlignment, value);
        }
    }


    public override void UpdateDatasetSize(IDatasetSize? datasetSize)
    {
        // The version check catches changes made in place to the same instance; a null size is
        // recorded but leaves the profiles as they are.
        if (_datasetSize == datasetSize && _datasetSizeVersion == datasetSize?.ModifiedVersion)
            return;

        _datasetSize = datasetSize;
        _datasetSizeVersion = datasetSize?.ModifiedVersion;

        if (datasetSize != null)
            ResetPositionSettings();
    }

    private void ResetPositionSettings()
    {
        var isMissingAlignment = false;
        // Alignment only matters while fusion is enabled; a single position lacking it marks the
        // whole step.
        foreach (var settingsProfile in _datasetSize!.SettingsProfiles)
        {
            foreach (var position in _datasetSize.GetPositions(settingsProfile))
            {
                if (_fusionStep.EnabledEdit && !CheckForAlignment(settingsProfile, position))
                    isMissingAlignment = true;
            }
        }
        IsMissingAlignment = isMissingAlignment;

        // Must run after IsMissingAlignment is set, because it reads that value.
        UpdateCanCrop();
        // The step is disabled here as well, since the CanCrop setter only does so when the value
        // changes; the profile list is then left untouched.
        if (!CanCrop)
        {
            PartialSaveAndReset(() =>
            {
                EnabledEdit = false;
                Model.Enabled = false;
            });
            return;
        }

        // Profiles no longer in the dataset are unregistered and dropped; ToList copies them first
        // so the collection can be changed inside the loop.
        foreach (var profileToRemove in SettingsProfiles.Where(sp => !_datasetSize!.SettingsProfiles.Contains(sp.Name)).ToList())
        {
            UnregisterChildEditor(profileToRemove);
            SettingsProfiles.Remove(profileToRemove);
        }

        // Puts each profile at the dataset's index, either reusing an existing view model with
        // refreshed positions and volumes or creating and registering a new one, so the list order
        // follows the dataset.
        for (var i = 0; i < _datasetSize!.SettingsProfiles.Count; i++)
        {
            var settingsProfile = _datasetSize.SettingsProfiles[i];
            var positions = _datasetSize.GetPositions(settingsProfile);
            var imageSizes = ComputeImageVolumes(settingsProfile, positions);

            var profileViewModel = SettingsProfiles.FirstOrDefault(sp => sp.Name == settingsProfile);
            if (profileViewModel != null)
            {
                profileViewModel.UpdatePositions(positions, imageSizes);

                var index = SettingsProfiles.IndexOf(profileViewModel);
                if (index != i)
                    SettingsProfiles.Move(index, i);
            }
            else
            {
                profileViewModel = new CropStepSettingsProfileViewModel(settingsProfile, positions, imageSizes);
                RegisterChildEditor(profileViewModel, nameof(SettingsProfiles),
                    "Errors in settings profile '" + settingsProfile + "'.");

                SettingsProfiles.Insert(i, profileViewModel);
            }
        }

        // Keeps the selection if it survived, otherwise picks the first profile, or null when none
        // remain.
        if (!SettingsProfiles.Contains(SelectedSettingsProfile))
            SelectedSettingsProfile = SettingsProfiles.FirstOrDefault();
    }

    protected override void SaveToModel()
    {
        // The dictionary is rebuilt from scratch, so disabled positions lose their stored crop
        // window.
        var positions = ImmutableDictionary.CreateBuilder<(string SettingsProfile, string Position), PositionCropSettings>();
        foreach (var settingsProfile in SettingsProfiles)
        {
            foreach (var p in settingsProfile.Positions)
            {
                if (p.EnabledEdit)
                {
                    var key = (SettingsProfile: settingsProfile.Name, Position: p.Name);
                    // A disabled step is not validated, so a text may not parse; the position's
                    // stored entry, if any, is then kept.
                    if (Number.TryParseIntArithmetic(p.CenterXEdit, out var centerX)
                        && Number.TryParseIntArithmetic(p.CenterYEdit, out var centerY)
                        && Number.TryParseIntArithmetic(p.StartPlaneEdit, out var startPlane)
                        && Number.TryParseIntArithmetic(p.WidthEdit, out var width)
                        && Number.TryParseIntArithmetic(p.HeightEdit, out var height)
                        && Number.TryParseIntArithmetic(p.PlaneCountEdit, out var planeCount))
                        positions[key] = new PositionCropSettings(CenterX: centerX, CenterY: centerY, StartPlane: startPlane,
                            Width: width, Height: height, PlaneCount: planeCount);
                    else if (Model.Positions.TryGetValue(key, out var stored))
                        positions[key] = stored;
                }
            }
        }

        Model.Positions = positions.ToImmutable();

        base.SaveToModel();
    }

    protected override void LoadModelToEdition()
    {
        // The base load runs first and may set EnabledEdit, which is then forced off when cropping
        // is impossible.
        base.LoadModelToEdition();

        if (!CanCrop)
            EnabledEdit = false;

        LoadPositionsFromModel();
    }

    private void LoadPositionsFromModel()
    {
        foreach (var settingsProfile in SettingsProfiles)
        {
            foreach (var position in settingsProfile.Positions)
            {
                // A position is enabled exactly when the model has an entry for it, and its edit
                // fields are then filled from that entry.
                if (!Model.Positions.TryGetValue((SettingsProfile: settingsProfile.Name, Position: position.Name),
                        out var positionSettings))
                {
                    position.EnabledEdit = false;
                }
                else
                {
                    position.EnabledEdit = true;
                    position.CenterXEdit = positionSettings.CenterX.ToString();
                    position.CenterYEdit = positionSettings.CenterY.ToString();
                    position.StartPlaneEdit = positionSettings.StartPlane.ToString();
                    position.WidthEdit = positionSettings.Width.ToString();
                    position.HeightEdit = positionSettings.Height.ToString();
                    position.PlaneCountEdit = positionSettings.PlaneCount.ToString();
                }
            }
        }
    }


    /// <summary>
    /// Returns true unless fusion is enabled with a source alignment other than "Initial position"
    /// and that alignment can't be used. That is the case when the provider is missing,
    /// GetAlignmentResults returns non-null, no result exists under that name, or tile positions
    /// are absent.
    /// </summary>
    private bool CheckForAlignment(string settingsProfile, string position)
    {
        var fusionStep = _fusionStep;
        if (fusionStep is not null && _fusionStep.EnabledEdit && fusionStep.SourceAlignmentEdit != "Initial position")
        {
            if (_imageInput.GetOptionalData("AlignmentResults") is not AlignmentResultsProvider
                alignmentResultsProvider)
                return false;

            if (alignmentResultsProvider.GetAlignmentResults(settingsProfile, position,
                    out var positionAlignmentResults)
                != null)
                return false;

            var sourceResult = positionAlignmentResults.GetResult(_fusionStep.SourceAlignmentEdit);
            if (sourceResult == null)
            {
                return false;
            }

            // Tile positions must exist at time point 1 and view 1 for the position to count as
            // aligned.
            if (sourceResult.GetTilePositions(timePoint: 1, view: 1) == null)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// One volume per position, in the same order. With fusion enabled it is the fused image size,
    /// with "Initial position" passed as no alignment. Otherwise it is the total volume of the
    /// position's first tile, read at channel, plane, view and time point 1.
    /// </summary>
    private IImmutableList<Vector3I> ComputeImageVolumes(string settingsProfile, IImmutableList<string> positions)
    {
        var imageSizes = ImmutableArray.CreateBuilder<Vector3I>();
        foreach (var position in positions)
        {
            Vector3I imageSize;
            if (_fusionStep.EnabledEdit)
            {
                var sourceAlignment = _fusionStep.SourceAlignmentEdit == "Initial position"
                    ? null
                    : _fusionStep.SourceAlignmentEdit;
                imageSize = FusedImageProvider.GetImageSize(_imageInput, sourceAlignment, settingsProfile, position);
            }
            else
            {
                var firstTile = _datasetSize!.GetTileIds(position, settingsProfile).First();
                var datasetPosition = new ImageIO.Models.DatasetPosition(Channel: 1, SettingsProfile: settingsProfile,
                    Position: position, TileId: firstTile, Plane: 1, View: 1, TimePoint: 1);
                imageSize = _imageInput.GetImageMetadata(datasetPosition).ImageSize.TotalVolume;
            }

            imageSizes.Add(imageSize);
        }

        return imageSizes.ToImmutable();
    }

    private void UpdateCanCrop()
    {
        // With no dataset, profiles or positions, CanCrop keeps its current value.
        if (_datasetSize == null || _datasetSize.SettingsProfiles.Count == 0 || _datasetSize.Positions.Count == 0)
            return;

        if (IsMissingAlignment)
        {
            CanCrop = false;
        }
        else
        {
            // True when any position has more than one tile; a 2×1 tile grid without contiguous
            // tiles therefore makes cropping impossible.
            var hasTiles = _datasetSize.SettingsProfiles.Any(s =>
                _datasetSize.GetPositions(s).Any(p => _datasetSize.GetTileCount(p, s) != (1, 1)));

            CanCrop = _datasetSize.HasContiguousTiles || !hasTiles;
        }
    }

    /// <summary>
    /// Turns the step off in both the editor and the model at once.
    /// </summary>
    private void DisableStep()
    {
        EnabledEdit = false;
        Model.Enabled = false;
    }
}
