/*
 * Each log line is built, then echoed and appended to the file under one lock, so lines from
 * different threads never interleave.
 */
namespace SoftwareCommon.Services.LogManager;

/// <summary>
/// Appends timestamped lines to a log file and echoes them to the console. Thread-safe.
/// </summary>
public class FileLogManager : ILogManager
{
    private readonly object _lock = new();
    private readonly string _filePath;

    public FileLogManager(string filePath)
    {
        _filePath = filePath;
        // GetFullPath turns a bare file name into a path with a real folder, so CreateDirectory
        // never receives an empty name.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
    }

    public void Debug(string message) => Write("DEBUG", message);
    public void Warn(string message) => Write("WARN", message);
    public void Error(string message) => Write("ERROR", message);
    public void Error(string message, Exception exception) => Write("ERROR", $"{message}{Environment.NewLine}{exception}");

    private void Write(string level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
        lock (_lock)
        {
            Console.WriteLine(line);
            // The file is opened and closed for every line, so each call leaves it complete on
            // disk.
            File.AppendAllText(_filePath, line + Environment.NewLine);
        }
    }
}
