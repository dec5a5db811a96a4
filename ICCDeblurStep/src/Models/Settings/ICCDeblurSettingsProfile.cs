/*
 * A named profile that maps each channel index to the object size used to deblur that channel.
 */
using System.Collections.Immutable;

namespace ICCDeblurStep.Models.Settings;

public record ICCDeblurSettingsProfile(string Name, IImmutableDictionary<int, double> ChannelToObjectSize);
