using System.Globalization;

namespace SoftwareCommon.Utilities;

/// <summary>
/// Formats durations for the log and the views.
/// </summary>
public static class Time
{
    /// <summary>
    /// "4.2 s" under a minute, "3 min 05 s" under an hour, else "2 h 03 min 05 s".
    /// </summary>
    public static string FormatDuration(double seconds)
    {
        if (seconds < 60)
            return $"{seconds.ToString("0.0", CultureInfo.InvariantCulture)} s";

        var time = TimeSpan.FromSeconds(Math.Round(seconds));
        return time.TotalHours < 1
            ? $"{time.Minutes} min {time.Seconds:00} s"
            : $"{(int)time.TotalHours} h {time.Minutes:00} min {time.Seconds:00} s";
    }
}
