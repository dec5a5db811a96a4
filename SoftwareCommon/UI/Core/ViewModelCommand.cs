using System.Windows.Input;

namespace SoftwareCommon.UI.Core;

/// <summary>
/// A command that runs an action of its view model; the view model enables or disables it.
/// </summary>
public class ViewModelCommand : ICommand
{
    #region Fields

    private readonly Action<object?> _execute;
    private bool _isEnabled = true;

    #endregion

    public ViewModelCommand(Action execute)
        : this(_ => execute())
    {
    }

    public ViewModelCommand(Action<object?> execute)
    {
        _execute = execute;
    }

    #region Events

    public event EventHandler? CanExecuteChanged;

    #endregion

    #region Methods

    public bool CanExecute(object? parameter)
    {
        return _isEnabled;
    }

    public void Execute(object? parameter)
    {
        _execute(parameter);
    }

    public void SetEnable(bool enabled)
    {
        if (_isEnabled == enabled)
        {
            return;
        }

        _isEnabled = enabled;
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    #endregion
}
