/*
 * A settings profile that pairs a name with a reference channel.
 */
namespace AlignmentStep.Models.Settings;

public record AlignmentSettingsProfile(string Name, int ReferenceChannel)
{
}
