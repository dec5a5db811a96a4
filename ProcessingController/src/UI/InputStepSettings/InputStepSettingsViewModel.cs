/*
 * Edits the input step's choice of settings profiles, positions, channels and time-point range
 * against a dataset size supplied by UpdateDatasetSize. That call keeps one child profile editor
 * per dataset profile, in the dataset's order. Edits to time points or to child selections rebuild
 * OutputDatasetSize. SaveToModel stores time points that equal the full-range defaults as null,
 * and LoadTimePointEditsFromModel turns null back into those defaults. Both loading and saving of
 * time points dereference _datasetSize, so UpdateDatasetSize must have run first.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using ImageIO.Models.DatasetSize;
using PostProcessingCommon.UI.ProcessingSteps;
using ProcessingController.Models.Settings;
using SoftwareCommon.Models.Core;
using SoftwareCommon.UI.Core;
using SoftwareCommon.Utilities;

namespace ProcessingController.UI.InputStepSettings;

public class InputStepSettingsViewModel : ProcessingStepSettingsViewModel<Models.Settings.InputStepSettings>
{
    #region Private Fields

    /// <summary>
    /// The last dataset and its ModifiedVersion are kept so UpdateDatasetSize can skip input that
    /// has not changed. The version is null when the dataset is not IModifiable.
    /// </summary>
    private IDatasetSize? _datasetSize;
    private int? _datasetSizeVersion;
    private InputStepSettingsProfileViewModel? _selectedSettingsProfile;
    private string? _startTimePointEdit;
    private string? _endTimePointEdit;

    #endregion

    #region Constructors

    [SuppressMessage("ReSharper", "NullCoalescingConditionIsAlwaysNotNullAccordingToAPIContract",
        Justification = "Null safety is not ensured.")]
    public InputStepSettingsViewModel(Models.Settings.InputStepSettings model) : base(model)
    {
        SettingsProfiles = [];
        // Start and end list each other as dependents, so the ordering error re-evaluates on both
        // fields when either one changes.
        RegisterProperty(nameof(StartTimePointEdit), ValidateStartTimePointEdit,
            dependentProperties: [nameof(EndTimePointEdit)]);
        RegisterProperty(nameof(EndTimePointEdit), ValidateEndTimePointEdit,
            dependentProperties: [nameof(StartTimePointEdit)]);
    }

    #endregion

    #region Edit Properties

    public ObservableCollection<InputStepSettingsProfileViewModel> SettingsProfiles { get; }

    public InputStepSettingsProfileViewModel? SelectedSettingsProfile
    {
        get => _selectedSettingsProfile;
        set => SetProperty(nameof(SelectedSettingsProfile), ref _selectedSettingsProfile, value);
    }

    public string? StartTimePointEdit
    {
        get => _startTimePointEdit;
        set
        {
            if (_startTimePointEdit == value) return;
            SetEditionProperty(nameof(StartTimePointEdit), ref _startTimePointEdit, value);
            // The output size is recomputed even when the text is invalid; an unparsable value
            // only leaves the time-point count null.
            UpdateOutputDatasetSize();
        }
    }

    public string? EndTimePointEdit
    {
        get => _endTimePointEdit;
        set
        {
            if (_endTimePointEdit == value) return;
            SetEditionProperty(nameof(EndTimePointEdit), ref _endTimePointEdit, value);
            UpdateOutputDatasetSize();
        }
    }

    #endregion

    #region Other Properties

    /// <summary>
    /// Replaced by UpdateOutputDatasetSize on each relevant edit.
    /// </summary>
    public FilteredDatasetSize? OutputDatasetSize { get; set; }

    #endregion

    #region Methods

    public override void UpdateDatasetSize(IDatasetSize? datasetSize)
    {
        // Rebuilds when a different instance arrives, or when the same instance reports a new
        // ModifiedVersion.
        if (!ReferenceEquals(_datasetSize, datasetSize) ||
            _datasetSizeVersion != (datasetSize as IModifiable)?.ModifiedVersion)
        {
            _datasetSize = datasetSize;
            _datasetSizeVersion = (datasetSize as IModifiable)?.ModifiedVersion;
            // Editors whose profile name is gone are first unregistered from child validation and
            // removed. ToList snapshots the query so removal does not disturb the enumeration.
            foreach (var settingsProfileEditor in SettingsProfiles
                         .Where(sp => !datasetSize!.SettingsProfiles.Contains(sp.Name)).ToList())
            {
                UnregisterChildEditor(settingsProfileEditor);
                SettingsProfiles.Remove(settingsProfileEditor);
            }

            // Dataset profiles are walked in order. Existing editors get fresh positions and
            // channels and are moved to index i; new names get a registered editor inserted at i.
            // For example, editors [B, A] with dataset [A, B, C]: A moves from 1 to 0, B stays at
            // 1, and C is inserted at 2.
            for (var i = 0; i < datasetSize!.SettingsProfiles.Count; i++)
            {
                string settingsProfile = datasetSize.SettingsProfiles[i];
                var positions = datasetSize.GetPositions(settingsProfile);
                var channels = datasetSize.GetChannels(settingsProfile);
                var settingsProfilesViewModel = SettingsProfiles.FirstOrDefault(sp => sp.Name == settingsProfile);
                if (settingsProfilesViewModel != null)
                {
                    settingsProfilesViewModel.UpdatePositionsAndChannels(positions, channels);
                    int index = SettingsProfiles.IndexOf(settingsProfilesViewModel);
                    if (index != i) SettingsProfiles.Move(index, i);
                }
                else
                {
                    var settingsProfileEditor = new InputStepSettingsProfileViewModel(settingsProfile, positions, channels);
                    RegisterChildEditor(settingsProfileEditor, nameof(SettingsProfiles),
                        $"Errors in settings profile '{settingsProfile}'.");
                    // Subscribing lets child edits refresh the output size and the
                    // profile-selection validation.
                    settingsProfileEditor.PropertyChanged += SettingsProfileEditorOnPropertyChanged;
                    SettingsProfiles.Insert(i, settingsProfileEditor);
                }
            }

            // The selection is kept if its editor survived; otherwise the first editor is chosen,
            // or null when there is none.
            if (!SettingsProfiles.Contains(SelectedSettingsProfile))
                SelectedSettingsProfile = SettingsProfiles.FirstOrDefault();
            // The time-point bounds depend on TimePointCount, so both fields are revalidated
            // against the new dataset.
            ValidateProperty(nameof(StartTimePointEdit));
            ValidateProperty(nameof(EndTimePointEdit));
            UpdateOutputDatasetSize();
        }
    }

    protected override void SaveToModel()
    {
        var settingsProfiles = ImmutableArray.CreateBuilder<InputStepSettingsProfile>();
        // Only selected profiles are stored. A select-all flag stores null in place of the chosen
        // names.
        foreach (var settingsProfile in SettingsProfiles)
            if (settingsProfile.IsSelectedEdit)
            {
                var positions = settingsProfile.SelectAllPositionsEdit
                    ? null
                    : ImmutableList.Create(settingsProfile.PositionsEdit.Cast<string>().ToArray());
                var channels = settingsProfile.SelectAllChannelsEdit
                    ? null
                    : ImmutableList.Create(settingsProfile.ChannelsEdit.Cast<string>().ToArray());

                settingsProfiles.Add(new InputStepSettingsProfile(settingsProfile.Name, positions, channels));
            }

        Model.SettingsProfiles = settingsProfiles.ToImmutable();

        // The ! assumes both time-point fields already passed validation.
        int startTimePoint = Number.ParseIntArithmetic(StartTimePointEdit!);
        int endTimePoint = Number.ParseIntArithmetic(EndTimePointEdit!);
        // Defaults collapse to null: start 1, and end equal to TimePointCount. With 10 time
        // points, the range 1–10 stores (null, null) and 3–10 stores (3, null).
        Model.StartTimePoint = startTimePoint == 1 ? null : startTimePoint;
        Model.EndTimePoint = endTimePoint == _datasetSize!.TimePointCount ? null : endTimePoint;
        base.SaveToModel();
    }

    protected override void LoadModelToEdition()
    {
        base.LoadModelToEdition();
        LoadSettingsProfilesEditFromModel();
        LoadTimePointEditsFromModel();
    }

    private void LoadSettingsProfilesEditFromModel()
    {
        // Only editors already created by UpdateDatasetSize are filled; model profiles without a
        // matching editor are ignored. Unselected editors reset to empty lists with select-all on.
        foreach (var settingsProfileViewModel in SettingsProfiles)
        {
            var settingsProfile = Model.SettingsProfiles.FirstOrDefault(sp => sp.Name == settingsProfileViewModel.Name);
            settingsProfileViewModel.IsSelectedEdit = settingsProfile != null;
            if (settingsProfile != null)
            {
                settingsProfileViewModel.PositionsEdit = settingsProfile.Positions?.ToList() ?? new List<string>();
                settingsProfileViewModel.SelectAllPositionsEdit = settingsProfile.PositionsAll;
                settingsProfileViewModel.ChannelsEdit = settingsProfile.Channels?.ToList() ?? new List<string>();
                settingsProfileViewModel.SelectAllChannelsEdit = settingsProfile.ChannelsAll;
            }
            else
            {
                settingsProfileViewModel.PositionsEdit = new List<string>();
                settingsProfileViewModel.SelectAllPositionsEdit = true;
                settingsProfileViewModel.ChannelsEdit = new List<string>();
                settingsProfileViewModel.SelectAllChannelsEdit = true;
            }
        }
    }

    private void LoadTimePointEditsFromModel()
    {
        // Null model values mean the full range and come back as "1" and TimePointCount.
        StartTimePointEdit = Model.StartTimePoint?.ToString() ?? "1";
        EndTimePointEdit = Model.EndTimePoint?.ToString() ?? _datasetSize!.TimePointCount.ToString();
    }

    private void UpdateOutputDatasetSize()
    {
        // The count is inclusive: start 3 and end 7 give 5. If either text fails to parse, null is
        // passed.
        int? timePointCount = null;
        if (Number.TryParseIntArithmetic(StartTimePointEdit, out int startTimePoint) &&
            Number.TryParseIntArithmetic(EndTimePointEdit, out int endTimePoint))
            timePointCount = endTimePoint - startTimePoint + 1;
        var profiles = SettingsProfiles.Where(sp => sp.IsSelectedEdit).Select(sp => sp.Name).ToImmutableHashSet();
        // Only selected profiles with select-all off get an entry in the position and channel
        // maps. Profiles on select-all appear only in the name set.
        var selectedProfilesPositions =
            SettingsProfiles.Where(sp => sp.IsSelectedEdit && !sp.SelectAllPositionsEdit)
                .ToImmutableDictionary(sp => sp.Name,
                    sp => sp.PositionsEdit.Cast<string>().ToImmutableHashSet() as IImmutableSet<string>);
        var selectedProfilesChannels =
            SettingsProfiles.Where(sp => sp.IsSelectedEdit && !sp.SelectAllChannelsEdit)
                .ToImmutableDictionary(sp => sp.Name,
                    sp => sp.ChannelsEdit.Cast<string>().ToImmutableHashSet() as IImmutableSet<string>);
        OutputDatasetSize = new FilteredDatasetSize(_datasetSize!, timePointCount, profiles, selectedProfilesPositions,
            selectedProfilesChannels);
    }

    protected override string? ValidateChildEditorsProperty(string? propertyName)
    {
        if (propertyName!.Equals(nameof(SettingsProfiles)))
        {
            // All returns true for an empty collection, so having no profiles at all also fails
            // this rule.
            if (SettingsProfiles.All(sp => !sp.IsSelectedEdit))
                return "At least one settings profile must be selected.";
        }

        return base.ValidateChildEditorsProperty(propertyName);
    }

    private string? ValidateStartTimePointEdit()
    {
        // Without a dataset there is no upper bound, so validation fails outright. The allowed
        // range is 1..TimePointCount. The order check runs only when the other field parses, so an
        // unparsable end does not block start.
        if (_datasetSize == null) return "Dataset size is not loaded.";
        string? error =
            Number.ValidateArithmetic(StartTimePointEdit, minValue: 1, maxValue: _datasetSize.TimePointCount);
        if (error != null) return error;
        int startTimePoint = Number.ParseIntArithmetic(StartTimePointEdit!);
        if (Number.TryParseIntArithmetic(EndTimePointEdit, out int endTimePoint) && startTimePoint > endTimePoint)
            return "Start time point must be smaller than end time point.";
        return null;
    }

    private string? ValidateEndTimePointEdit()
    {
        if (_datasetSize == null) return "Dataset size is not loaded.";
        string? error = Number.ValidateArithmetic(EndTimePointEdit, minValue: 1, maxValue: _datasetSize.TimePointCount);
        if (error != null) return error;
        int endTimePoint = Number.ParseIntArithmetic(EndTimePointEdit!);
        if (Number.TryParseIntArithmetic(StartTimePointEdit, out int startTimePoint) && endTimePoint < startTimePoint)
            return "End time point must be greater than start time point.";
        return null;
    }

    private void SettingsProfileEditorOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Any change that alters the selection filter rebuilds the output size. Only
        // IsSelectedEdit affects the at-least-one-profile rule, so only it revalidates
        // SettingsProfiles.
        if (e.PropertyName is nameof(InputStepSettingsProfileViewModel.IsSelectedEdit) or
            nameof(InputStepSettingsProfileViewModel.PositionsEdit) or
            nameof(InputStepSettingsProfileViewModel.SelectAllPositionsEdit) or
            nameof(InputStepSettingsProfileViewModel.ChannelsEdit) or
            nameof(InputStepSettingsProfileViewModel.SelectAllChannelsEdit))
            UpdateOutputDatasetSize();
        if (e.PropertyName is nameof(InputStepSettingsProfileViewModel.IsSelectedEdit))
            ValidateProperty(nameof(SettingsProfiles));
    }

    #endregion
}
