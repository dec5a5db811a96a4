/*
 * Top-level editor for the alignment processing step. It holds the alignment name, one profile
 * editor per dataset settings profile, and three child editors for view alignment, tile alignment
 * and global optimization, whose errors count against this editor. UpdateDatasetSize keeps the
 * profile list in the dataset's order and decides whether alignment is possible, disabling the
 * step when it is not. SaveToModel and LoadModelToEdition move values between the edit properties
 * and the model. On the way they turn each profile's reference channel name into an index into its
 * channel list, and back again.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using ImageIO.Models.DatasetSize;
using PostProcessingCommon.UI.ProcessingSteps;
using SoftwareCommon.Utilities;
using AlignmentStep.Models.Settings;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;
using SoftwareCommon.UI.Core;

namespace AlignmentStep.UI;

public class AlignmentStepSettingsViewModel : ProcessingStepSettingsViewModel<AlignmentStepSettings>
{
    private string _alignmentNameEdit;
    private AlignmentStepSettingsProfileViewModel _selectedSettingsProfile;
    private BaseViewModel _selectedAlignmentSettingsSection;
    private bool _canAlign;
    
    /// <summary>
    /// The last dataset size instance and its ModifiedVersion, used to skip repeated updates.
    /// </summary>
    private IDatasetSize _datasetSize;
    private int? _datasetSizeVersion;
    
    
    public AlignmentStepSettingsViewModel(AlignmentStepSettings model)
        : base(model)
    {
        // Alignment counts as possible until a dataset size shows otherwise.
        _canAlign = true;
        
        SettingsProfiles = [];
        ViewAlignment = new ViewAlignmentSettingsViewModel(model.ViewAlignment);
        TileAlignment = new TileAlignmentSettingsViewModel(model.TileAlignment);
        GlobalOptimization = new GlobalOptimizationSettingsViewModel(model.GlobalOptimization);
        
        // Each child editor is registered under a property name together with the message reported
        // when that child has errors.
        RegisterChildEditor(ViewAlignment, nameof(ViewAlignment), "View alignment settings are invalid.");
        RegisterChildEditor(TileAlignment, nameof(TileAlignment), "Tile alignment settings are invalid.");
        RegisterChildEditor(GlobalOptimization, nameof(GlobalOptimization), "Global optimization settings are invalid.");

        // Opens on view alignment, the first entry of AlignmentSettingsSections.
        SelectedAlignmentSettingsSection = AlignmentSettingsSections.First();

        // Adding, removing or moving profiles revalidates SettingsProfiles.
        SettingsProfiles.CollectionChanged += SettingsProfilesOnCollectionChanged;

        // EnabledEdit has no validator of its own and is registered with the listed properties
        // tied to it; ValidateAlignmentNameEdit, for one, returns no error while the step is
        // disabled.
        RegisterProperty(
            nameof(EnabledEdit),
            null, 
            [
                nameof(AlignmentNameEdit),
                nameof(SettingsProfiles),
                nameof(ViewAlignment),
                nameof(TileAlignment),
                nameof(GlobalOptimization)
            ]);
        RegisterProperty(nameof(AlignmentNameEdit), ValidateAlignmentNameEdit);
    }


    public string AlignmentNameEdit
    {
        get => _alignmentNameEdit;
        set
        {
            if (_alignmentNameEdit == value)
                return;
                
            SetEditionProperty(nameof(AlignmentNameEdit), ref _alignmentNameEdit, value);
        }
    }
    
    public ObservableCollection<AlignmentStepSettingsProfileViewModel> SettingsProfiles { get; }
    
    public AlignmentStepSettingsProfileViewModel SelectedSettingsProfile
    {
        get => _selectedSettingsProfile;
        set => SetProperty(nameof(SelectedSettingsProfile), ref _selectedSettingsProfile, value);
    }
    
    public ViewAlignmentSettingsViewModel ViewAlignment { get; }
    
    public TileAlignmentSettingsViewModel TileAlignment { get; }
    
    public GlobalOptimizationSettingsViewModel GlobalOptimization { get; }
    
    /// <summary>
    /// Builds a new list on every read. The constructor's First() depends on view alignment being
    /// listed first.
    /// </summary>
    public IImmutableList<BaseViewModel> AlignmentSettingsSections =>
    [
        ViewAlignment,
        TileAlignment,
        GlobalOptimization 
    ];
    
    public BaseViewModel SelectedAlignmentSettingsSection
    {
        get => _selectedAlignmentSettingsSection;
        set => SetProperty(nameof(SelectedAlignmentSettingsSection), ref
            _selectedAlignmentSettingsSection, value);
    }
    
    public bool CanAlign
    {
        get => _canAlign;
        set
        {
            if (_canAlign == value)
                return;
            SetProperty(nameof(CanAlign), ref _canAlign, value);
        }
    }
    
    
    public override void UpdateDatasetSize(IDatasetSize datasetSize)
    {
        // Returns early when given the same instance with the same ModifiedVersion, so an in-place
        // change that bumps the version still resyncs. A first call with null also returns here,
        // since both stored values start as null.
        if (ReferenceEquals(_datasetSize, datasetSize) && _datasetSizeVersion == datasetSize?.ModifiedVersion)
            return;
       
        // This view model class assumes that the dataset size will always be the same for as long as the processing
        //  step view model belongs the the plugin-in dataset, i.e. that Stitching Studio will never change the current
        //  folder for a plugin-in dataset (and if it does, it will also create a new processing step view model).
        _datasetSize = datasetSize;
        _datasetSizeVersion = datasetSize?.ModifiedVersion;
        
        // Remove invalid settings profiles:
        var invalidSettingsProfiles =
            SettingsProfiles.Where(sp => !datasetSize.SettingsProfiles.Contains(sp.Name)).ToList();
        foreach (var settingsProfile in invalidSettingsProfiles)
        {
            UnregisterChildEditor(settingsProfile);
            SettingsProfiles.Remove(settingsProfile);
        }
        
        // After step i, the first i+1 editors match the dataset's order. For example, editors [B,
        // A] with dataset [A, B, C]: i=0 moves A from 1 to 0, i=1 finds B already at 1, and i=2
        // inserts a new C at 2.
        for (var i = 0; i < datasetSize.SettingsProfiles.Count; i++)
        {
            var settingsProfile = datasetSize.SettingsProfiles[i];
            
            // Add settings profiles that do not exist in settings:
            var settingsProfileViewModel = SettingsProfiles.FirstOrDefault(sp => sp.Name == settingsProfile);
            
            if (settingsProfileViewModel != null)
            {
                // Reorder if necessary:
                var currentIndex = SettingsProfiles.IndexOf(settingsProfileViewModel);
                if (currentIndex != i)
                    SettingsProfiles.Move(currentIndex, i);
            }
            else
            {
                var channels = datasetSize.GetChannels(settingsProfile);
                var newSettingsProfileViewModel = new AlignmentStepSettingsProfileViewModel(settingsProfile, channels);
                // Every profile editor is registered under SettingsProfiles, so an error in any
                // profile marks that single property as invalid.
                RegisterChildEditor(newSettingsProfileViewModel, nameof(SettingsProfiles), 
                    $"Errors in settings profile '{settingsProfile}'.");
                SettingsProfiles.Insert(i, newSettingsProfileViewModel);
            }
        }
        
        // Keeps the selection if its editor survived; otherwise it selects the first profile, or
        // null when there are none.
        if (!SettingsProfiles.Contains(SelectedSettingsProfile))
            SelectedSettingsProfile = SettingsProfiles.FirstOrDefault();
        
        // With no profiles or no positions, CanAlign keeps its previous value.
        if (datasetSize.SettingsProfiles.Count != 0 && datasetSize.Positions.Count != 0)
        {
            var isMultiView = datasetSize.SettingsProfiles.Any(s => datasetSize.GetViewCount(s) > 1);
            var hasTiles = datasetSize.SettingsProfiles.Any(s => datasetSize
                .GetPositions(s).Any(p => datasetSize.GetTileCount(p, s) != (Vector2I)(1, 1)));

            // True for multi-view data, or for tiled data whose tiles are not contiguous. For
            // example, a single view with 1x1 tiles at every position gives false.
            CanAlign = isMultiView || (hasTiles && !datasetSize.HasContiguousTiles);
            if (!CanAlign)
            {
                // Both the edit property and the model are switched off, and LoadModelToEdition
                // also reapplies this while CanAlign is false.
                PartialSaveAndReset(() =>
                {
                    EnabledEdit = false;
                    Model.Enabled = false;
                });
            }
        }
    }
    
    protected override void SaveToModel()
    {
        Model.AlignmentName = AlignmentNameEdit;
        
        var settingsProfilesBuilder = ImmutableArray.CreateBuilder<AlignmentSettingsProfile>(SettingsProfiles.Count);
        foreach (var settingsProfileViewModel in SettingsProfiles)
        {
            // IndexOf returns -1 when the reference channel is null or not in the list; validation
            // of the profile reports that case.
            var referenceChannel = settingsProfileViewModel.Channels.IndexOf(
                settingsProfileViewModel.ReferenceChannelEdit);
            settingsProfilesBuilder.Add(new AlignmentSettingsProfile(
                settingsProfileViewModel.Name, referenceChannel));
        }
        Model.SettingsProfiles = settingsProfilesBuilder.ToImmutable();
        
        // Runs after the fields above are written to the model.
        base.SaveToModel();
    }
    
    protected override void LoadModelToEdition()
    {
        // The base load runs first; the check below then overrides EnabledEdit when alignment is
        // impossible.
        base.LoadModelToEdition();

        if (!CanAlign)
            EnabledEdit = false;
        
        AlignmentNameEdit = Model.AlignmentName;
        // Runs after the name is loaded; the profile editors must already exist from
        // UpdateDatasetSize.
        LoadSettingsProfilesEditFromModel();
    }

    private void LoadSettingsProfilesEditFromModel()
    {
        foreach (var settingsProfilesViewModel in SettingsProfiles)
        {
            // Profiles missing from the model keep their current edit value.
            var settingsProfile = Model.SettingsProfiles.FirstOrDefault(sp => sp.Name == settingsProfilesViewModel.Name);
            if (settingsProfile != null)
            {
                // A stored index outside the channel list gives null through ElementAtOrDefault,
                // and profile validation then reports that no channel is set.
                settingsProfilesViewModel.ReferenceChannelEdit =
                    settingsProfilesViewModel.Channels.ElementAtOrDefault(settingsProfile.ReferenceChannel);
            }
        }
    }

    /// <summary>
    /// Returns no error while the step is disabled; otherwise it rejects blank names and names that
    /// fail the file-name check.
    /// </summary>
    private string ValidateAlignmentNameEdit()
    {
        if (!EnabledEdit)
            return null;
        if (string.IsNullOrWhiteSpace(AlignmentNameEdit))
            return "Alignment name cannot be empty.";
        if (!Validation.IsValidFileName(AlignmentNameEdit))
            return "Alignment name cannot contain characters not allowed in file names.";
        return null;
    }

    private void SettingsProfilesOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) =>
        ValidateProperty(nameof(SettingsProfiles));
}
