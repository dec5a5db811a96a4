/*
 * Edits the enabled flag of processing step settings through a separate edition value.
 * LoadModelToEdition copies Model.Enabled into EnabledEdit and SaveToModel writes it back, each
 * before calling the base, and child editor validation is skipped while that value is false. The
 * generic subclass adds a Model typed as the concrete settings.
 */
using ImageIO.Models.DatasetSize;
using PostProcessingCommon.Models.Settings;
using SoftwareCommon.UI.Core;

namespace PostProcessingCommon.UI.ProcessingSteps;

public abstract class ProcessingStepSettingsViewModel : BaseEditionViewModel<ProcessingStepSettings>
{
    private bool _enabledEdit;

    protected ProcessingStepSettingsViewModel(ProcessingStepSettings model)
        : base(model) { }

    public bool EnabledEdit
    {
        get => _enabledEdit;
        set
        {
            // Equal values return early, so SetEditionProperty is only called when the value
            // actually changes.
            if (_enabledEdit == value)
            {
                return;
            }
            SetEditionProperty(nameof(EnabledEdit), ref _enabledEdit, value);
        }
    }

    public virtual void UpdateDatasetSize(IDatasetSize datasetSize) { }

    protected override void SaveToModel()
    {
        Model.Enabled = EnabledEdit;
        base.SaveToModel();
    }

    protected override void LoadModelToEdition()
    {
        EnabledEdit = Model.Enabled;
        base.LoadModelToEdition();
    }

    protected override string? ValidateChildEditorsProperty(string propertyName)
    {
        // A disabled step reports no error for any property, whatever its child editors hold.
        if (!EnabledEdit)
        {
            return null;
        }
        return base.ValidateChildEditorsProperty(propertyName);
    }
}

public abstract class ProcessingStepSettingsViewModel<T> : ProcessingStepSettingsViewModel
    where T : ProcessingStepSettings
{
    /// <summary>
    /// Holds the constructor argument typed as T, so derived view models read their concrete
    /// settings without casting.
    /// </summary>
    public T Model { get; }

    protected ProcessingStepSettingsViewModel(T model)
        : base(model) { Model = model; }
}
