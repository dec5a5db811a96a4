namespace SoftwareCommon.Services.LogManager;

/// <summary>
/// Writes the application's log.
/// </summary>
public interface ILogManager
{
    void Debug(string message);
    void Warn(string message);
    void Error(string message);
    void Error(string message, Exception exception);
}
