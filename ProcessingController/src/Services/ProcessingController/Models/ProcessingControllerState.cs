/*
 * Immutable snapshot of what the processing controller is doing: a status plus optional context
 * strings for experiment, time point, settings profile and position, or an error message. The
 * constructor is private, so instances come only from the static factories. Each factory fills
 * only the fields that belong to its status and leaves the rest null.
 */
namespace ProcessingController.Services.ProcessingController.Models;

public class ProcessingControllerState
{
    /// <summary>
    /// Parameter order matters: the factories pass values by position, so reordering these string
    /// parameters would swap the context values without a compile error.
    /// </summary>
    private ProcessingControllerState(ProcessingControllerStatus status, string? errorMessage, string? experimentState, string? timePointState, string? settingsProfileState, string? positionState)
    {
        Status = status;
        ErrorMessage = errorMessage;
        ExperimentState = experimentState;
        TimePointState = timePointState;
        SettingsProfileState = settingsProfileState;
        PositionState = positionState;
    }

    public ProcessingControllerStatus Status { get; }

    public string? ErrorMessage { get; }

    public string? ExperimentState { get; }

    public string? TimePointState { get; }

    public string? SettingsProfileState { get; }

    public string? PositionState { get; }

    public static ProcessingControllerState Ready()
    {
        return new ProcessingControllerState(ProcessingControllerStatus.Ready, null, null, null, null, null);
    }

    public static ProcessingControllerState Aligning(string experiment, string timePoint, string settingsProfile, string position)
    {
        return new ProcessingControllerState(ProcessingControllerStatus.Aligning, null, experiment, timePoint, settingsProfile, position);
    }

    /// <summary>
    /// No time point is passed, so TimePointState is null, while experiment, settings profile and
    /// position are set.
    /// </summary>
    public static ProcessingControllerState RunningGlobalOptimization(string experiment, string settingsProfile, string position)
    {
        return new ProcessingControllerState(ProcessingControllerStatus.RunningGlobalOptimization, null, experiment, null, settingsProfile, position);
    }

    public static ProcessingControllerState WritingOptionalData(string experiment, string timePoint, string settingsProfile, string position)
    {
        return new ProcessingControllerState(ProcessingControllerStatus.WritingOptionalData, null, experiment, timePoint, settingsProfile, position);
    }

    public static ProcessingControllerState Writing(string experiment, string timePoint, string settingsProfile, string position)
    {
        return new ProcessingControllerState(ProcessingControllerStatus.Writing, null, experiment, timePoint, settingsProfile, position);
    }

    /// <summary>
    /// Only ErrorMessage is set. For example, Error("disk full") yields Status Error with all
    /// context fields null.
    /// </summary>
    public static ProcessingControllerState Error(string errorMessage)
    {
        return new ProcessingControllerState(ProcessingControllerStatus.Error, errorMessage, null, null, null, null);
    }
}
