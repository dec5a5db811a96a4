using System.ComponentModel;
using SoftwareCommon.Models.Core;

namespace SoftwareCommon.UI.Core;

/// <summary>
/// An editor of a model object. The edit properties hold values not yet saved: setting one through
/// <see cref="SetEditionProperty"/> makes the editor dirty and validates it. <see cref="Save"/>
/// writes the edits to the model (<see cref="SaveToModel"/>), <see cref="Cancel"/> reloads them
/// from it (<see cref="LoadModelToEdition"/>).
/// <para>
/// <see cref="Update"/> is called periodically: it polls the model's
/// <see cref="IModifiable.ModifiedVersion"/> and calls <see cref="OnModelChanged"/> when it moved
/// (and on the first call, which loads the editor), then updates the child editors.
/// </para>
/// <para>
/// Child editors are shown under a property of their parent: their errors are that property's
/// error, their dirty state is the parent's, and saving or cancelling the parent saves or cancels
/// them. A child without a model of its own is loaded and saved by its parent's overrides.
/// </para>
/// <para>
/// <see cref="SaveCommand"/> is enabled while the editor has no errors, its own or its children's.
/// </para>
/// </summary>
public class BaseEditionViewModel : BaseViewModel
{
    #region Types

    private sealed record ChildEditor(BaseEditionViewModel Editor, string PropertyName, string ErrorMessage);

    #endregion

    #region Fields

    private readonly object? _model;
    private readonly List<ChildEditor> _childEditors = [];
    private int? _modelVersion;
    private bool _isDirty;
    private bool _isLoading;

    #endregion

    public BaseEditionViewModel()
        : this(null)
    {
    }

    public BaseEditionViewModel(object? model)
    {
        _model = model;
        SaveCommand = new ViewModelCommand(Save);
        PropertyChanged += OnOwnPropertyChanged;
    }

    #region Properties

    public ViewModelCommand SaveCommand { get; }

    /// <summary>
    /// Whether this editor or one of its children holds edits not saved.
    /// </summary>
    public bool IsDirty => _isDirty || _childEditors.Any(child => child.Editor.IsDirty);

    #endregion

    #region Methods

    public void Save()
    {
        SaveToModel();
        SetClean(true);
    }

    /// <summary>
    /// Drops the edits of this editor and its children and reloads them from the models.
    /// </summary>
    public void Cancel()
    {
        foreach (BaseEditionViewModel child in GetChildEditors())
        {
            child.Cancel();
        }

        Reload();
    }

    public virtual void Update()
    {
        int version = (_model as IModifiable)?.ModifiedVersion ?? 0;
        if (version != _modelVersion)
        {
            _modelVersion = version;
            OnModelChanged();
        }

        foreach (BaseEditionViewModel child in GetChildEditors())
        {
            child.Update();
        }
    }

    /// <summary>
    /// Reloads the edits from the model, unless the user has edits not saved.
    /// </summary>
    protected virtual void OnModelChanged()
    {
        if (!IsDirty)
        {
            Reload();
        }
    }

    /// <summary>
    /// Writes the edits to the model; the base saves the child editors.
    /// </summary>
    protected virtual void SaveToModel()
    {
        foreach (BaseEditionViewModel child in GetChildEditors())
        {
            child.SaveToModel();
        }
    }

    /// <summary>
    /// Sets the edits from the model.
    /// </summary>
    protected virtual void LoadModelToEdition()
    {
    }

    /// <summary>
    /// Sets an edit property to a new value: the editor becomes dirty, and the property and those
    /// it affects are validated. The same value again is no edit.
    /// </summary>
    protected void SetEditionProperty<T>(string propertyName, ref T field, T value)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        if (!_isLoading)
        {
            SetDirty(true);
        }

        OnPropertyChanged(propertyName);
        ValidateChangedProperty(propertyName);
    }

    /// <summary>
    /// Runs <paramref name="action"/>, which changes the model and the matching edits together, so
    /// that these edits don't make the editor dirty.
    /// </summary>
    protected void PartialSaveAndReset(Action action)
    {
        bool wasLoading = _isLoading;
        _isLoading = true;
        try
        {
            action();
        }
        finally
        {
            _isLoading = wasLoading;
        }
    }

    /// <summary>
    /// Shows <paramref name="child"/> under <paramref name="propertyName"/>: while it has errors,
    /// that property has the error <paramref name="errorMessage"/>.
    /// </summary>
    protected void RegisterChildEditor(BaseEditionViewModel child, string propertyName, string errorMessage)
    {
        _childEditors.Add(new ChildEditor(child, propertyName, errorMessage));
        child.ErrorsChanged += OnChildErrorsChanged;
        child.PropertyChanged += OnChildPropertyChanged;
        ValidateProperty(propertyName);
        OnPropertyChanged(nameof(IsDirty));
    }

    protected void UnregisterChildEditor(BaseEditionViewModel child)
    {
        List<ChildEditor> removed = _childEditors.FindAll(childEditor => childEditor.Editor == child);
        _childEditors.RemoveAll(removed.Contains);
        child.ErrorsChanged -= OnChildErrorsChanged;
        child.PropertyChanged -= OnChildPropertyChanged;
        foreach (ChildEditor childEditor in removed)
        {
            ValidateProperty(childEditor.PropertyName);
        }

        OnPropertyChanged(nameof(IsDirty));
    }

    /// <summary>
    /// The error messages of the child editors with errors shown under <paramref name="propertyName"/>.
    /// </summary>
    protected override string? ValidateChildEditorsProperty(string propertyName)
    {
        List<string> errorMessages = _childEditors
            .Where(child => child.PropertyName == propertyName && child.Editor.HasErrors)
            .Select(child => child.ErrorMessage)
            .ToList();
        return errorMessages.Count == 0 ? null : string.Join(Environment.NewLine, errorMessages);
    }

    /// <summary>
    /// Loads the edits, which then are not dirty (nor those of the children without a model, which
    /// the load sets), and validates them all at once.
    /// </summary>
    private void Reload()
    {
        _isLoading = true;
        IsValidationDeferred = true;
        try
        {
            LoadModelToEdition();
        }
        finally
        {
            _isLoading = false;
            IsValidationDeferred = false;
        }

        SetClean(false);
        ValidateAll(_childEditors.Select(child => child.PropertyName));
    }

    /// <summary>
    /// Clears the dirty state of this editor and of its children: all of them after a save, only
    /// those without a model after a load.
    /// </summary>
    private void SetClean(bool includeChildrenWithModel)
    {
        foreach (BaseEditionViewModel child in GetChildEditors())
        {
            if (includeChildrenWithModel || child._model == null)
            {
                child.SetClean(includeChildrenWithModel);
            }
        }

        SetDirty(false);
    }

    private void SetDirty(bool isDirty)
    {
        if (_isDirty == isDirty)
        {
            return;
        }

        _isDirty = isDirty;
        OnPropertyChanged(nameof(IsDirty));
    }

    private List<BaseEditionViewModel> GetChildEditors()
    {
        return _childEditors.Select(child => child.Editor).Distinct().ToList();
    }

    private void OnChildErrorsChanged(object? sender, DataErrorsChangedEventArgs e)
    {
        foreach (ChildEditor childEditor in _childEditors.Where(child => child.Editor == sender).ToList())
        {
            ValidateProperty(childEditor.PropertyName);
        }
    }

    /// <summary>
    /// The save command is enabled while the editor has no errors, its own or its children's.
    /// </summary>
    private void OnOwnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(HasErrors))
        {
            SaveCommand.SetEnable(!HasErrors);
        }
    }

    private void OnChildPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(IsDirty))
        {
            OnPropertyChanged(nameof(IsDirty));
        }
    }

    #endregion
}

/// <summary>
/// An editor of a model of type <typeparamref name="TModel"/>.
/// </summary>
public class BaseEditionViewModel<TModel> : BaseEditionViewModel
{
    public BaseEditionViewModel(TModel model)
        : base(model)
    {
        Model = model;
    }

    #region Properties

    public TModel Model { get; }

    #endregion
}
