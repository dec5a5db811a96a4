/*
 * Ties the max-projection input step settings model to the shared step-settings editing base. It
 * adds no editable fields, validation, or custom save and load logic.
 */
using PostProcessingCommon.UI.ProcessingSteps;

namespace ProcessingController.UI.InputMaxProjectionStepSettings;

public class InputMaxProjectionStepSettingsViewModel : ProcessingStepSettingsViewModel<ProcessingController.Models.Settings.InputMaxProjectionStepSettings>
{
    #region Constructors

    public InputMaxProjectionStepSettingsViewModel(ProcessingController.Models.Settings.InputMaxProjectionStepSettings model) : base(model)
    {
    }

    #endregion
}
