using System.Text.Json.Serialization;

namespace SoftwareCommon.Models.Core;

/// <summary>
/// Thread-safe model base: properties are read and written under <see cref="ObjectLock"/>, and every
/// change bumps <see cref="ModifiedVersion"/> and that of the owner chain (see
/// <see cref="SetOwner"/>). Views and derived data poll the version; there is no change event.
/// </summary>
public abstract class ModifiableObject : IModifiable
{
    #region Fields

    private int _modifiedVersion;
    private ModifiableObject? _owner;

    #endregion

    #region Properties

    /// <summary>
    /// The lock that guards the object's state; subclasses and callers lock it to read or change
    /// several properties together.
    /// </summary>
    [JsonIgnore]
    public object ObjectLock { get; } = new();

    [JsonIgnore]
    public virtual int ModifiedVersion
    {
        get
        {
            lock (ObjectLock)
                return _modifiedVersion;
        }
        protected set
        {
            lock (ObjectLock)
                _modifiedVersion = value;
        }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Makes <paramref name="owner"/> report this object's changes as its own; null detaches it.
    /// </summary>
    public void SetOwner(ModifiableObject? owner)
    {
        lock (ObjectLock)
            _owner = owner;
    }

    protected T GetProperty<T>(ref T field)
    {
        lock (ObjectLock)
            return field;
    }

    /// <summary>
    /// Sets the field under the lock and calls <see cref="OnModified"/> when the value changed.
    /// </summary>
    protected void SetProperty<T>(ref T field, T value)
    {
        lock (ObjectLock)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;

            field = value;
        }

        OnModified();
    }

    /// <summary>
    /// Bumps <see cref="ModifiedVersion"/>, then that of the owner and so on up the chain.
    /// </summary>
    protected void OnModified()
    {
        ModifiableObject? owner;
        lock (ObjectLock)
        {
            _modifiedVersion++;
            owner = _owner;
        }

        owner?.OnModified();
    }

    #endregion
}
