using System.Windows;
using SoftwareCommon.Services;

namespace SoftwareCommon.UI.Services;

/// <summary>
/// Shows the prompts as WPF message boxes over the main window. Prompts from other threads (the
/// processing controller's worker) are shown on the UI thread, which the caller waits for.
/// </summary>
public class MessageBoxPromptService : IPromptService
{
    #region Fields

    private readonly string _caption;

    #endregion

    public MessageBoxPromptService(string caption)
    {
        _caption = caption;
    }

    #region IPromptService implementation

    public void ShowError(string message) => Show(message, MessageBoxButton.OK, MessageBoxImage.Error);

    public void ShowWarning(string message) => Show(message, MessageBoxButton.OK, MessageBoxImage.Warning);

    public void ShowInfo(string message) => Show(message, MessageBoxButton.OK, MessageBoxImage.Information);

    public bool AskYesNoQuestion(string question) =>
        Show(question, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    #endregion

    #region Methods

    private MessageBoxResult Show(string message, MessageBoxButton buttons, MessageBoxImage image)
    {
        Application? application = Application.Current;
        if (application == null)
        {
            return MessageBox.Show(message, _caption, buttons, image);
        }

        return application.Dispatcher.Invoke(() => application.MainWindow is { IsLoaded: true } owner
            ? MessageBox.Show(owner, message, _caption, buttons, image)
            : MessageBox.Show(message, _caption, buttons, image));
    }

    #endregion
}
