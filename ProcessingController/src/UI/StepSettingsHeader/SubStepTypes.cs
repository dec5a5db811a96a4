/*
 * Three header sub-step kinds: None, SubType and SubTypeLast.
 */
namespace ProcessingController.UI.StepSettingsHeader;

public enum SubStepTypes
{
    None,
    SubType,
    SubTypeLast
}
