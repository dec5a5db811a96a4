/*
 * Edits which optional data the input step generates: pyramids, histograms and TIFF offsets. Three
 * edit flags are copied to and from the model. When the step is enabled, at least one flag must be
 * on. Because IsValid is registered as a dependent of EnabledEdit and of each flag, toggling any
 * of them re-runs that rule.
 */
using PostProcessingCommon.UI.ProcessingSteps;
using ProcessingController.Models.Settings;
using SoftwareCommon.UI.Core;

namespace ProcessingController.UI.InputOptionalDataStepSettings;

public class
    InputOptionalDataStepSettingsViewModel : ProcessingStepSettingsViewModel<Models.Settings.InputOptionalDataStepSettings>
{
    #region Private Fields

    private bool _pyramidsEdit;
    private bool _histogramsEdit;
    private bool _tiffOffsetsEdit;

    #endregion

    #region Constructors

    public InputOptionalDataStepSettingsViewModel(Models.Settings.InputOptionalDataStepSettings model) : base(model)
    {
        // IsValid has its own validator, and the four registrations below list it as dependent.
        // For example, enabling the step with all three flags false makes ValidateIsValid return
        // its error, and turning on any one flag clears it.
        RegisterProperty(nameof(IsValid), ValidateIsValid);
        RegisterProperty(nameof(EnabledEdit), null, [nameof(IsValid)]);
        RegisterProperty(nameof(PyramidsEdit), null, [nameof(IsValid)]);
        RegisterProperty(nameof(HistogramsEdit), null, [nameof(IsValid)]);
        RegisterProperty(nameof(TiffOffsetsEdit), null, [nameof(IsValid)]);
    }

    #endregion

    #region Settings Edition

    /// <summary>
    /// Exists because of dependent property validation.
    /// </summary>
    private bool IsValid => !EnabledEdit || PyramidsEdit || HistogramsEdit || TiffOffsetsEdit;

    public bool PyramidsEdit
    {
        get => _pyramidsEdit;
        set
        {
            // Equal values return early, so no change notification or revalidation is raised.
            if (_pyramidsEdit == value) return;
            SetEditionProperty(nameof(PyramidsEdit), ref _pyramidsEdit, value);
        }
    }

    public bool HistogramsEdit
    {
        get => _histogramsEdit;
        set
        {
            if (_histogramsEdit == value) return;
            SetEditionProperty(nameof(HistogramsEdit), ref _histogramsEdit, value);
        }
    }

    public bool TiffOffsetsEdit
    {
        get => _tiffOffsetsEdit;
        set
        {
            if (_tiffOffsetsEdit == value) return;
            SetEditionProperty(nameof(TiffOffsetsEdit), ref _tiffOffsetsEdit, value);
        }
    }

    #endregion

    #region Model Conversion

    protected override void SaveToModel()
    {
        // The flags are written to Model before base.SaveToModel runs.
        Model.Pyramids = PyramidsEdit;
        Model.Histograms = HistogramsEdit;
        Model.TiffOffsets = TiffOffsetsEdit;
        base.SaveToModel();
    }

    protected override void LoadModelToEdition()
    {
        // Base loading runs first, then the flags are copied through their setters; values that
        // did not change are skipped there.
        base.LoadModelToEdition();
        PyramidsEdit = Model.Pyramids;
        HistogramsEdit = Model.Histograms;
        TiffOffsetsEdit = Model.TiffOffsets;
    }

    #endregion

    #region Validation

    private string? ValidateIsValid()
    {
        if (IsValid) return null;
        return "At least one of the optional data generation options must be selected.";
    }

    #endregion
}
