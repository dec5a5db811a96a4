namespace SoftwareCommon.Services;

/// <summary>
/// Shows messages and yes/no questions to the user. The processing controller prompts from its
/// worker thread, so an implementation must be callable from any thread.
/// </summary>
public interface IPromptService
{
    void ShowError(string message);

    void ShowWarning(string message);

    void ShowInfo(string message);

    /// <summary>
    /// Returns true when the user answers yes.
    /// </summary>
    bool AskYesNoQuestion(string question);
}
