namespace SoftwareCommon.Utilities;

/// <summary>
/// A system-wide lock that one thread of one process holds at a time. It is not bound to a thread:
/// <see cref="Release"/> may run on another thread than <see cref="Acquire"/>. Across processes it
/// is an exclusively opened lock file in the temporary folder, which the system frees if the
/// process ends.
/// </summary>
public class SingleInstanceMutex
{
    private readonly object _lock = new();
    private readonly string _lockFilePath;
    private FileStream? _lockFile;

    public SingleInstanceMutex(string name)
    {
        _lockFilePath = Path.Combine(Path.GetTempPath(), name + ".lock");
    }

    /// <summary>
    /// Takes the lock without waiting; false when this or another process already holds it.
    /// </summary>
    public bool Acquire()
    {
        lock (_lock)
        {
            if (_lockFile != null)
                return false;

            try
            {
                _lockFile = new FileStream(_lockFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }
    }

    public void Release()
    {
        lock (_lock)
        {
            _lockFile?.Dispose();
            _lockFile = null;
        }
    }
}
