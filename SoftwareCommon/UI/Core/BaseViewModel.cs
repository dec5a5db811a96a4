using System.Collections;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SoftwareCommon.UI.Core;

/// <summary>
/// Base of the view models: change notification, and validation of the properties registered
/// with a validator. Setting a registered property validates it and the properties it affects;
/// the errors are reported through <see cref="INotifyDataErrorInfo"/>.
/// </summary>
public class BaseViewModel : INotifyPropertyChanged, INotifyDataErrorInfo
{
    #region Types

    private sealed class RegisteredProperty
    {
        public Func<string?>? Validator;
        public readonly List<string> AffectedProperties = [];
        public readonly List<ViewModelCommand> Commands = [];
    }

    #endregion

    #region Fields

    private readonly Dictionary<string, RegisteredProperty> _registeredProperties = [];
    private readonly Dictionary<string, string> _errors = [];

    /// <summary>
    /// While true, validation waits: <see cref="ValidateAll"/> runs it once the values are loaded.
    /// </summary>
    private protected bool IsValidationDeferred;

    #endregion

    #region Events

    public event PropertyChangedEventHandler? PropertyChanged;

    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    #endregion

    #region Properties

    public bool HasErrors => _errors.Count > 0;

    #endregion

    #region Methods

    public IEnumerable GetErrors(string? propertyName)
    {
        return propertyName != null && _errors.TryGetValue(propertyName, out string? error) ? new[] { error } : Array.Empty<string>();
    }

    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected void SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        SetProperty(propertyName!, ref field, value);
    }

    protected void SetProperty<T>(string propertyName, ref T field, T value)
    {
        field = value;
        OnPropertyChanged(propertyName);
        ValidateChangedProperty(propertyName);
    }

    /// <summary>
    /// Registers the validator of a property and the properties whose validation depends on it
    /// (given under any of the three names).
    /// </summary>
    protected void RegisterProperty(string propertyName, Func<string?>? validator = null,
        IEnumerable<string>? affectedProperties = null, IEnumerable<string>? dependentProperties = null,
        IEnumerable<string>? inputs = null)
    {
        RegisteredProperty property = GetRegisteredProperty(propertyName);
        property.Validator = validator ?? property.Validator;
        property.AffectedProperties.AddRange((affectedProperties ?? []).Concat(dependentProperties ?? []).Concat(inputs ?? []));
    }

    /// <summary>
    /// Registers a property whose validation enables or disables <paramref name="commands"/>: they
    /// are enabled while the view model has no errors.
    /// </summary>
    protected void RegisterProperty(string propertyName, Func<string?>? validator, IEnumerable<ViewModelCommand> commands)
    {
        RegisterProperty(propertyName, validator);
        GetRegisteredProperty(propertyName).Commands.AddRange(commands);
    }

    protected void RegisterProperty(string propertyName, params string[] affectedProperties)
    {
        RegisterProperty(propertyName, null, affectedProperties);
    }

    /// <summary>
    /// Runs the validator of the property, or else asks the child editors shown under its name, and
    /// updates its error.
    /// </summary>
    protected void ValidateProperty(string propertyName)
    {
        if (IsValidationDeferred)
        {
            return;
        }

        _registeredProperties.TryGetValue(propertyName, out RegisteredProperty? property);
        string? error = property?.Validator?.Invoke() ?? ValidateChildEditorsProperty(propertyName);
        bool hadErrors = HasErrors;
        bool isChanged = error == null
            ? _errors.Remove(propertyName)
            : !(_errors.TryGetValue(propertyName, out string? oldError) && oldError == error);
        if (error != null)
        {
            _errors[propertyName] = error;
        }

        if (isChanged)
        {
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            if (hadErrors != HasErrors)
            {
                OnPropertyChanged(nameof(HasErrors));
            }
        }

        foreach (ViewModelCommand command in property?.Commands ?? [])
        {
            command.SetEnable(!HasErrors);
        }
    }

    /// <summary>
    /// The error of the child editors shown under <paramref name="propertyName"/>; see
    /// <see cref="BaseEditionViewModel"/>.
    /// </summary>
    protected virtual string? ValidateChildEditorsProperty(string propertyName)
    {
        return null;
    }

    /// <summary>
    /// Validates every registered property and <paramref name="otherProperties"/>.
    /// </summary>
    private protected void ValidateAll(IEnumerable<string> otherProperties)
    {
        foreach (string propertyName in _registeredProperties.Keys.Union(otherProperties).ToList())
        {
            ValidateProperty(propertyName);
        }
    }

    private protected void ValidateChangedProperty(string propertyName)
    {
        ValidateProperty(propertyName);
        if (_registeredProperties.TryGetValue(propertyName, out RegisteredProperty? property))
        {
            foreach (string affectedProperty in property.AffectedProperties)
            {
                ValidateProperty(affectedProperty);
            }
        }
    }

    private RegisteredProperty GetRegisteredProperty(string propertyName)
    {
        if (!_registeredProperties.TryGetValue(propertyName, out RegisteredProperty? property))
        {
            _registeredProperties[propertyName] = property = new RegisteredProperty();
        }

        return property;
    }

    #endregion
}
