/*
 * Edits the two minimum-correlation thresholds of global optimization as text, each validated as a
 * number from 0 to 1. LoadModelToEdition formats each model value with at most two decimals, and
 * SaveToModel parses the text back, writing only values that parse. The parent alignment step view
 * model registers it as a child editor, so its errors count against the whole step.
 */
using AlignmentStep.Models.Settings;
using SoftwareCommon.Utilities;
using SoftwareCommon.UI.Core;

namespace AlignmentStep.UI;

public class GlobalOptimizationSettingsViewModel : BaseEditionViewModel<GlobalOptimizationSettings>
{
    private string _minViewCorrelationEdit;
    private string _minTileCorrelationEdit;
    
    
    public GlobalOptimizationSettingsViewModel(GlobalOptimizationSettings model)
        : base(model)
    {
        RegisterProperty(nameof(MinViewCorrelationEdit), ValidateMinViewCorrelationEdit);
        RegisterProperty(nameof(MinTileCorrelationEdit), ValidateMinTileCorrelationEdit);
    }
    

    public string MinViewCorrelationEdit
    {
        get => _minViewCorrelationEdit;
        set
        {
            if (value == _minViewCorrelationEdit) 
                return;
            SetEditionProperty(nameof(MinViewCorrelationEdit), ref _minViewCorrelationEdit, value);
        }
    }

    public string MinTileCorrelationEdit
    {
        get => _minTileCorrelationEdit;
        set
        {
            if (value == _minTileCorrelationEdit) 
                return;
            SetEditionProperty(nameof(MinTileCorrelationEdit), ref _minTileCorrelationEdit, value);
        }
    }
    
    
    /// <summary>
    /// Parsed values are written before the base save runs.
    /// </summary>
    protected override void SaveToModel()
    {
        // A disabled step is not validated, so a text may not parse; the stored value is then kept.
        if (Number.TryParseDouble(MinViewCorrelationEdit, out var minViewCorrelation))
            Model.MinViewCorrelation = minViewCorrelation;
        if (Number.TryParseDouble(MinTileCorrelationEdit, out var minTileCorrelation))
            Model.MinTileCorrelation = minTileCorrelation;
        
        base.SaveToModel();
    }

    protected override void LoadModelToEdition()
    {
        // The "0.##" format drops digits beyond two decimals, so loading 0.756 shows "0.76", and
        // saving then stores 0.76.
        MinViewCorrelationEdit = Model.MinViewCorrelation.ToString("0.##");
        MinTileCorrelationEdit = Model.MinTileCorrelation.ToString("0.##");
        
        // The base load runs after the text fields are filled.
        base.LoadModelToEdition();
    }
    
    
    /// <summary>
    /// Returns the message from Number.Validate for a text outside 0 to 1.
    /// </summary>
    private string ValidateMinViewCorrelationEdit() =>
        Number.Validate(MinViewCorrelationEdit, minValue: 0, maxValue: 1);
    
    private string ValidateMinTileCorrelationEdit() =>
        Number.Validate(MinTileCorrelationEdit, minValue: 0, maxValue: 1);
}
