/*
 * Settings for the input step: a list of named profiles that select positions and channels, plus
 * an optional time-point window. Clone and CopyFrom pass along the same SettingsProfiles list
 * reference instead of copying it. This works because the list is an IImmutableList and the
 * profile records have no setters beyond init.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace ProcessingController.Models.Settings;

public class InputStepSettings : PostProcessingCommon.Models.Settings.ProcessingStepSettings
{
    private IImmutableList<InputStepSettingsProfile> _settingsProfiles;
    private int? _startTimePoint;
    private int? _endTimePoint;

    /// <summary>
    /// New instances start enabled. In Clone, the initializer's Enabled value is applied after this
    /// constructor runs and overrides it.
    /// </summary>
    public InputStepSettings()
    {
        Enabled = true;
    }

    public required IImmutableList<InputStepSettingsProfile> SettingsProfiles
    {
        get => GetProperty(ref _settingsProfiles);
        set => SetProperty(ref _settingsProfiles, value);
    }

    /// <summary>
    /// Index to startTimePoint, <c>null</c> if all from 0 should be started
    /// </summary>
    [DefaultValue(null)]
    public int? StartTimePoint
    {
        get => GetProperty(ref _startTimePoint);
        set => SetProperty(ref _startTimePoint, value);
    }

    /// <summary>
    /// Index to endTimePoint, <c>null</c> if all from startTimePoint should be processed
    /// </summary>
    [DefaultValue(null)]
    public int? EndTimePoint
    {
        get => GetProperty(ref _endTimePoint);
        set => SetProperty(ref _endTimePoint, value);
    }

    public override object Clone()
    {
        return new InputStepSettings
        {
            Enabled = Enabled,
            SettingsProfiles = SettingsProfiles,
            StartTimePoint = StartTimePoint,
            EndTimePoint = EndTimePoint,
            ModifiedVersion = ModifiedVersion
        };
    }

    public void CopyFrom(InputStepSettings other)
    {
        Enabled = other.Enabled;
        SettingsProfiles = other.SettingsProfiles;
        StartTimePoint = other.StartTimePoint;
        EndTimePoint = other.EndTimePoint;
    }
}

/// <summary>
/// A null Positions or Channels list means every position or channel. An empty list is not treated
/// the same way, since only null makes PositionsAll or ChannelsAll true.
/// </summary>
public record InputStepSettingsProfile(string Name, IImmutableList<string>? Positions, [DefaultValue(null)] IImmutableList<string>? Channels = null)
{
    /// <summary>
    /// This value is derived from Positions, so JsonIgnore keeps it out of the serialized form.
    /// </summary>
    [JsonIgnore]
    public bool PositionsAll => Positions == null;

    [JsonIgnore]
    public bool ChannelsAll => Channels == null;
}
