/*
 * Holds editable copies of the fusion settings, validates them while the step is enabled, and
 * writes them back in SaveToModel. It follows the alignment step and the dataset size:
 * UpdateDatasetSize reloads alignment results, decides whether fusion is possible, then rebuilds
 * the output dataset size. Changing the selected alignment or the enabled flag also rebuilds the
 * output size, and a change to the alignment step's name or enabled flag rebuilds the list of
 * selectable alignments. A selection equal to the step's alignment follows that step's name.
 */
using System;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using AlignmentStep.Models;
using AlignmentStep.Services.AlignedImageProvider;
using AlignmentStep.UI;
using FusionStep.Models.Settings;
using FusionStep.Services.FusedImageProvider.Models;
using ImageIO.Models.DatasetSize;
using ImageIO.Services.ImageProviders;
using PostProcessingCommon.UI.ProcessingSteps;
using SoftwareCommon.Utilities;

namespace FusionStep.UI;

public class FusionStepSettingsViewModel : ProcessingStepSettingsViewModel<FusionStepSettings>
{
    /// <summary>
    /// Display name for using no alignment; it is stored in the model as null, and a null model
    /// value loads back as this name.
    /// </summary>
    public const string InitialPositionAlignmentName = "Initial position";
    /// <summary>
    /// Tile edge length handed to FusedDatasetSize for the output.
    /// </summary>
    private const int DefaultFusionTileSize = 512;
    private readonly AlignmentStepSettingsViewModel _alignmentStep;
    private IDatasetSize? _datasetSize;
    /// <summary>
    /// Versions kept beside the objects, so a change made inside the same object is noticed too.
    /// </summary>
    private int? _datasetSizeVersion;
    private IImageProvider? _imageInput;

    /// <summary>
    /// True while the selection equals the alignment step's name, so a list refresh can follow a
    /// rename of that alignment.
    /// </summary>
    private bool _isSourceAlignmentFromStep;
    private AlignmentResults? _alignmentResults;
    private int? _alignmentResultsVersion;

    private string? _sourceAlignmentEdit;
    private IImmutableList<string> _availableSourceAlignments = null!;
    private string? _blendingDiameterXYEdit;
    private string? _blendingDiameterZEdit;
    private bool _interpolateXYEdit;
    private bool _interpolateZEdit;
    private bool _canFuse;

    public FusionStepSettingsViewModel(FusionStepSettings model,
                                       IImageProvider imageInput,
                                       AlignmentStepSettingsViewModel alignmentStep)
        : base(model)
    {
        // Fusion counts as possible until UpdateDatasetSize finds a dataset that rules it out.
        _canFuse = true;
        _imageInput = imageInput;
        _alignmentStep = alignmentStep;
        _alignmentStep.PropertyChanged += AlignmentStepOnPropertyChanged;
        PropertyChanged += OnPropertyChanged;

        // EnabledEdit is registered with the edits whose validators read it, and the alignment
        // list with the edit whose validator checks against it.
        RegisterProperty(nameof(EnabledEdit), null, [nameof(SourceAlignmentEdit), nameof(BlendingDiameterXYEdit),
                                                     nameof(BlendingDiameterZEdit)]);
        RegisterProperty(nameof(SourceAlignmentEdit), ValidateSourceAlignmentEdit);
        RegisterProperty(nameof(AvailableSourceAlignments), null, [nameof(SourceAlignmentEdit)]);
        RegisterProperty(nameof(BlendingDiameterXYEdit), ValidateBlendingDiameterXYEdit);
        RegisterProperty(nameof(BlendingDiameterZEdit), ValidateBlendingDiameterZEdit);
    }

    public string? SourceAlignmentEdit
    {
        get => _sourceAlignmentEdit;
        set
        {
            if (_sourceAlignmentEdit == value)
                return;
            // SetEditionProperty sets the field, so the output size below is built from the new
            // alignment.
            SetEditionProperty(nameof(SourceAlignmentEdit), ref _sourceAlignmentEdit, value);
            UpdateOutputDatasetSize();
            // Compared with the step's name at the time of the change; every later assignment
            // through this setter recomputes it.
            _isSourceAlignmentFromStep = value == _alignmentStep.AlignmentNameEdit;
        }
    }

    public IImmutableList<string> AvailableSourceAlignments
    {
        get => _availableSourceAlignments;
        private set => SetProperty(nameof(AvailableSourceAlignments), ref _availableSourceAlignments, value);
    }

    public string? BlendingDiameterXYEdit
    {
        get => _blendingDiameterXYEdit;
        set
        {
            if (_blendingDiameterXYEdit == value)
                return;
            SetEditionProperty(nameof(BlendingDiameterXYEdit), ref _blendingDiameterXYEdit, value);
        }
    }

    public string? BlendingDiameterZEdit
    {
        get => _blendingDiameterZEdit;
        set
        {
            if (_blendingDiameterZEdit == value)
                return;
            SetEditionProperty(nameof(BlendingDiameterZEdit), ref _blendingDiameterZEdit, value);
        }
    }

    public bool InterpolateXYEdit
    {
        get => _interpolateXYEdit;
        set
        {
            if (_interpolateXYEdit == value)
                return;
            SetEditionProperty(nameof(InterpolateXYEdit), ref _interpolateXYEdit, value);
        }
    }

    public bool InterpolateZEdit
    {
        get => _interpolateZEdit;
        set
        {
            if (_interpolateZEdit == value)
                return;
            SetEditionProperty(nameof(InterpolateZEdit), ref _interpolateZEdit, value);
        }
    }

    public bool CanFuse
    {
        get => _canFuse;
        set
        {
            if (_canFuse == value)
                return;
            SetProperty(nameof(CanFuse), ref _canFuse, value);
        }
    }

    /// <summary>
    /// Equals the input dataset size while the step is disabled or there is no dataset; otherwise
    /// it is the fused layout.
    /// </summary>
    public IDatasetSize? OutputDatasetSize { get; private set; }

    public override void Update()
    {
        // Refreshes the list when the results were modified since last seen; the versions are
        // compared null-safely, so results turning null also count.
        if (_alignmentResults?.ModifiedVersion != _alignmentResultsVersion)
        {
            _alignmentResultsVersion = _alignmentResults?.ModifiedVersion;
            UpdateAvailableSourceAlignments();
        }

        base.Update();
    }

    protected override void SaveToModel()
    {
        Model.SourceAlignment =
            SourceAlignmentEdit == InitialPositionAlignmentName ? null : SourceAlignmentEdit;
        // The validators below run only while the step is enabled, so a disabled step may hold a
        // text that does not parse; the stored value is then kept.
        if (Number.TryParseIntArithmetic(BlendingDiameterXYEdit, out var blendingDiameterXY))
            Model.BlendingDiameterXY = blendingDiameterXY;
        if (Number.TryParseIntArithmetic(BlendingDiameterZEdit, out var blendingDiameterZ))
            Model.BlendingDiameterZ = blendingDiameterZ;
        Model.InterpolateXY = InterpolateXYEdit;
        Model.InterpolateZ = InterpolateZEdit;
        base.SaveToModel();
    }

    protected override void LoadModelToEdition()
    {
        base.LoadModelToEdition();

        // A dataset that cannot be fused keeps the step switched off, whatever the model says.
        if (!CanFuse)
            EnabledEdit = false;

        SourceAlignmentEdit = Model.SourceAlignment ?? InitialPositionAlignmentName;
        BlendingDiameterXYEdit = Model.BlendingDiameterXY.ToString();
        BlendingDiameterZEdit = Model.BlendingDiameterZ.ToString();
        InterpolateXYEdit = Model.InterpolateXY;
        InterpolateZEdit = Model.InterpolateZ;
    }

    public override void UpdateDatasetSize(IDatasetSize? datasetSize)
    {
        // Returns early only for the same object at the same version; the same object with a
        // raised ModifiedVersion is processed again.
        if (_datasetSize == datasetSize)
            if (_datasetSizeVersion == datasetSize?.ModifiedVersion)
                return;
        _datasetSize = datasetSize;
        _datasetSizeVersion = datasetSize?.ModifiedVersion;
        // Results and the alignment list are refreshed first, so the output size built below uses
        // them.
        UpdateAlignmentResultsTargetImage();
        // Only a dataset with at least one profile and one position can change CanFuse; otherwise
        // the previous value stays.
        if (datasetSize is {SettingsProfiles.Count: > 0, Positions.Count: > 0})
        {
            var hasMultipleViews = datasetSize.SettingsProfiles.Any(s => datasetSize.GetViewCount(s) > 1);
            var hasMultipleTiles = datasetSize.SettingsProfiles.Any(
                s => datasetSize
                    .GetPositions(s)
                    .Any(p => datasetSize.GetTileCount(p, s) != (1, 1)));
            // Fusion needs several views in some profile, or several tiles at some position when
            // the dataset's tiles are not contiguous. Example: one view with a contiguous 2 by 2
            // grid gives false.
            CanFuse = hasMultipleViews || (hasMultipleTiles && !datasetSize.HasContiguousTiles);
            if (!CanFuse)
                PartialSaveAndReset(() =>
                {
                    // Both the edit and the model are switched off.
                    EnabledEdit = false;
                    Model.Enabled = false;
                });
        }

        UpdateOutputDatasetSize();
    }

    private void UpdateAlignmentResultsTargetImage()
    {
        if (_datasetSize == null)
        {
            _alignmentResults = null;
            return;
        }

        // Alignment results are read for the first profile and its first position, which are
        // default when the lists are empty.
        var settingsProfile = _datasetSize.SettingsProfiles.FirstOrDefault();
        var position = _datasetSize.GetPositions(settingsProfile).FirstOrDefault();
        if (_imageInput?.GetOptionalData("AlignmentResults") is not AlignmentResultsProvider
            alignmentResultsProvider)
        {
            _alignmentResults = null;
            return;
        }

        // A returned error discards any results.
        var error = alignmentResultsProvider.GetAlignmentResults(settingsProfile, position, out _alignmentResults);
        if (error != null)
            _alignmentResults = null;
        UpdateAvailableSourceAlignments();
    }

    private void UpdateAvailableSourceAlignments()
    {
        // The previous selection is read before the list is replaced.
        var oldAlignment = SourceAlignmentEdit;
        var wasFromStep = _isSourceAlignmentFromStep;
        var builder = ImmutableArray.CreateBuilder<string>();
        builder.Add(InitialPositionAlignmentName);
        // The step's own alignment is offered only while that step is enabled, ahead of stored
        // results.
        if (_alignmentStep.EnabledEdit)
            builder.Add(_alignmentStep.AlignmentNameEdit!);
        // Each stored result is added once, and only when GetResult and GetTilePositions(1, 1)
        // both give non-null.
        if (_alignmentResults != null)
            foreach (var r in _alignmentResults.ResultNames)
                if (!builder.Contains(r))
                    if (_alignmentResults.GetResult(r)?.GetTilePositions(1, 1) != null)
                        builder.Add(r);
        AvailableSourceAlignments = builder.ToImmutable();
        // A selection tracking the step follows its current name. Any other selection keeps its
        // value if still offered and otherwise becomes null.
        if (wasFromStep)
            SourceAlignmentEdit = _alignmentStep.AlignmentNameEdit;
        else
            SourceAlignmentEdit = AvailableSourceAlignments.Contains(oldAlignment) ? oldAlignment : null;
    }

    private void UpdateOutputDatasetSize()
    {
        // With the step off or no dataset, the size passes through unchanged.
        if (!EnabledEdit || _datasetSize == null)
        {
            OutputDatasetSize = _datasetSize;
            return;
        }

        var sourceAlignment =
            SourceAlignmentEdit == InitialPositionAlignmentName ? null : SourceAlignmentEdit;
        // The provider may be absent and is then passed on as null.
        var alignmentResultsProvider = _imageInput?.GetOptionalData("AlignmentResults") as
                                           AlignmentResultsProvider;
        OutputDatasetSize = new FusedDatasetSize(_imageInput!, _datasetSize, alignmentResultsProvider, sourceAlignment,
                                                 DefaultFusionTileSize);
    }

    private string? ValidateSourceAlignmentEdit()
    {
        if (!EnabledEdit)
            return null;
        // A null selection, left when the old one disappears from the list, fails here.
        if (!AvailableSourceAlignments.Contains(SourceAlignmentEdit))
            return "Source alignment must be defined.";
        return null;
    }

    private string? ValidateBlendingDiameterXYEdit()
    {
        if (!EnabledEdit)
            return null;
        return Number.ValidateArithmetic(BlendingDiameterXYEdit!, "px", 0, 0);
    }

    private string? ValidateBlendingDiameterZEdit()
    {
        if (!EnabledEdit)
            return null;
        return Number.ValidateArithmetic(BlendingDiameterZEdit!, "planes", 0, 0);
    }

    /// <summary>
    /// Turning the step on or off decides whether the output size is the fused one.
    /// </summary>
    private void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(EnabledEdit):
                UpdateOutputDatasetSize();
                break;
        }
    }

    /// <summary>
    /// The alignment step's enabled flag and name decide whether, and under which name, its
    /// alignment is offered.
    /// </summary>
    private void AlignmentStepOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(AlignmentStepSettingsViewModel.EnabledEdit):
            case nameof(AlignmentStepSettingsViewModel.AlignmentNameEdit):
                UpdateAvailableSourceAlignments();
                break;
        }
    }
}
