/*
 * Edits tile alignment settings: the XY and Z downsampling factors, picked from a fixed set and
 * shown as labels, plus an interpolation flag. The label list is built once from
 * DownsamplingValues in the same order, so load and save convert between model integers and labels
 * by position. A model value outside the set loads as "None", and validation accepts only listed
 * labels.
 */
using System.Collections.Immutable;
using AlignmentStep.Models.Settings;
using SoftwareCommon.Models.Math;
using SoftwareCommon.UI.Core;

namespace AlignmentStep.UI;

public class TileAlignmentSettingsViewModel : BaseEditionViewModel<TileAlignmentSettings>
{
    /// <summary>
    /// The allowed factors; entry i pairs with DownsamplingLabels[i].
    /// </summary>
    private static readonly IImmutableList<int> DownsamplingValues = [1, 2, 4, 8];
    /// <summary>
    /// Public so the view can offer the choices. It is filled by the static constructor with
    /// "None", "2x", "4x" and "8x".
    /// </summary>
    public static readonly IImmutableList<string> DownsamplingLabels;
    
    private string _downsamplingFactorXYEdit;
    private string _downsamplingFactorZEdit;
    private bool _interpolateCorrelationEdit;
    
    
    static TileAlignmentSettingsViewModel()
    {
        var labelsBuilder = ImmutableArray.CreateBuilder<string>();
        foreach (var value in DownsamplingValues)
        {
            // A factor of 1 means no downsampling, so it is labeled "None".
            if (value == 1)
                labelsBuilder.Add("None");
            else
                labelsBuilder.Add($"{value}x");
        }
        DownsamplingLabels = labelsBuilder.ToImmutable();
    }
    
    public TileAlignmentSettingsViewModel(TileAlignmentSettings model)
        : base(model)
    {
        // Starts at "None" and is assigned to the fields directly, not through the setters.
        _downsamplingFactorXYEdit = DownsamplingLabels[0];
        _downsamplingFactorZEdit = DownsamplingLabels[0];
        
        RegisterProperty(nameof(DownsamplingFactorXYEdit), ValidateDownsamplingFactorXYEdit);
        RegisterProperty(nameof(DownsamplingFactorZEdit), ValidateDownsamplingFactorZEdit);
    }


    public string DownsamplingFactorXYEdit
    {
        get => _downsamplingFactorXYEdit;
        set
        {
            if (_downsamplingFactorXYEdit == value)
                return;
            SetEditionProperty(nameof(DownsamplingFactorXYEdit), ref _downsamplingFactorXYEdit, value);
        }
    }
    
    public string DownsamplingFactorZEdit
    {
        get => _downsamplingFactorZEdit;
        set
        {
            if (_downsamplingFactorZEdit == value)
                return;
            SetEditionProperty(nameof(DownsamplingFactorZEdit), ref _downsamplingFactorZEdit, value);
        }
    }
    
    public bool InterpolateCorrelationEdit
    {
        get => _interpolateCorrelationEdit;
        set
        {
            if (_interpolateCorrelationEdit == value)
                return;
            SetEditionProperty(nameof(InterpolateCorrelationEdit), ref _interpolateCorrelationEdit, value);
        }
    }
    
    
    protected override void SaveToModel()
    {
        // Maps a label to its value by position; for example, "4x" is at index 2 and stores 4. An
        // unlisted label gives -1 and the indexer throws, so this relies on the labels having
        // passed validation.
        Model.DownsamplingFactorXY = DownsamplingValues[
            DownsamplingLabels.IndexOf(DownsamplingFactorXYEdit)];
        Model.DownsamplingFactorZ = DownsamplingValues[
            DownsamplingLabels.IndexOf(DownsamplingFactorZEdit)];
        Model.InterpolateCorrelation = InterpolateCorrelationEdit;
        
        // The base save runs after all three fields are written.
        base.SaveToModel();
    }

    protected override void LoadModelToEdition()
    {
        // A model value not in the set, such as 3, gives -1 and falls back to index 0, "None".
        var downsamplingIndexXY = DownsamplingValues.IndexOf(Model.DownsamplingFactorXY);
        downsamplingIndexXY = downsamplingIndexXY == -1 ? 0 : downsamplingIndexXY;
        DownsamplingFactorXYEdit = DownsamplingLabels[downsamplingIndexXY];
        
        var downsamplingIndexZ = DownsamplingValues.IndexOf(Model.DownsamplingFactorZ);
        downsamplingIndexZ = downsamplingIndexZ == -1 ? 0 : downsamplingIndexZ;
        DownsamplingFactorZEdit = DownsamplingLabels[downsamplingIndexZ];
        
        InterpolateCorrelationEdit = Model.InterpolateCorrelation;
        
        base.LoadModelToEdition();
    }
    
    
    private string ValidateDownsamplingFactorXYEdit()
    {
        // A blank value gets the "must be defined" message rather than the "invalid" one.
        if (string.IsNullOrWhiteSpace(DownsamplingFactorXYEdit))
            return $"Downsampling factor for XY dimensions must be defined.";
        if (!DownsamplingLabels.Contains(DownsamplingFactorXYEdit))
            return $"Invalid downsampling factor for XY dimensions: {DownsamplingFactorXYEdit}";
        return null;
    }
    
    private string ValidateDownsamplingFactorZEdit()
    {
        // Same two checks as the XY factor, with messages for the Z dimension.
        if (string.IsNullOrWhiteSpace(DownsamplingFactorZEdit))
            return $"Downsampling factor for Z dimension must be defined.";
        if (!DownsamplingLabels.Contains(DownsamplingFactorZEdit))
            return $"Invalid downsampling factor for Z dimension: {DownsamplingFactorZEdit}";
        return null;
    }
}
