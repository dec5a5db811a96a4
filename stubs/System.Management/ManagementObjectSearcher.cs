// Stand-in for WMI (the System.Management package) off Windows, where WMI does not exist: answers the one
// query that PostProcessing's SettingsConverter_V3_0_0 makes, Win32_ComputerSystem.TotalPhysicalMemory, from the OS
// (/proc/meminfo, else the runtime's view of the machine's memory). On Windows the build takes the real package.
namespace System.Management;

public class ManagementObjectSearcher : IDisposable
{
    #region Fields

    private readonly string _queryString;

    #endregion

    public ManagementObjectSearcher(string queryString)
    {
        _queryString = queryString;
    }

    #region Methods

    /// <summary>
    /// One row for Win32_ComputerSystem; any other WMI class is refused, as WMI refuses a class it
    /// does not know.
    /// </summary>
    public ManagementObjectCollection Get()
    {
        if (!_queryString.Contains("FROM Win32_ComputerSystem", StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException($"The WMI stand-in does not answer \"{_queryString}\".");
        }

        var row = new ManagementBaseObject(new Dictionary<string, object>
        {
            ["TotalPhysicalMemory"] = GetTotalPhysicalMemory()
        });
        return new ManagementObjectCollection([row]);
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// MemTotal of /proc/meminfo (in kB), or the memory the runtime sees when there is no such file.
    /// </summary>
    private static ulong GetTotalPhysicalMemory()
    {
        const string memInfoFile = "/proc/meminfo";
        if (File.Exists(memInfoFile))
        {
            foreach (string line in File.ReadLines(memInfoFile))
            {
                string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2 && parts[0] == "MemTotal:")
                {
                    return ulong.Parse(parts[1]) * 1024;
                }
            }
        }

        return (ulong)GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
    }

    #endregion
}

public class ManagementObjectCollection : IDisposable
{
    private readonly IReadOnlyList<ManagementBaseObject> _rows;

    internal ManagementObjectCollection(IReadOnlyList<ManagementBaseObject> rows)
    {
        _rows = rows;
    }

    public IEnumerator<ManagementBaseObject> GetEnumerator() => _rows.GetEnumerator();

    public void Dispose()
    {
    }
}

public class ManagementBaseObject
{
    private readonly IReadOnlyDictionary<string, object> _properties;

    internal ManagementBaseObject(IReadOnlyDictionary<string, object> properties)
    {
        _properties = properties;
    }

    public object this[string propertyName] => _properties[propertyName];
}
