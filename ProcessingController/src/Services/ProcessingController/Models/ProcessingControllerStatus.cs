/*
 * Statuses used by ProcessingControllerState; Ready and Error carry no experiment context.
 */
namespace ProcessingController.Services.ProcessingController.Models;

public enum ProcessingControllerStatus
{
    Ready,
    Aligning,
    RunningGlobalOptimization,
    WritingOptionalData,
    Writing,
    Error
}
