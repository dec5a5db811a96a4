namespace PelneNex;

/// <summary>
/// Common sample and content types, stored in the Content FourCC.Type field and in JSON "type" values.
/// Codes 32 to 127 are sample bitcodes that <see cref="CommonTypeTools"/> encodes and decodes (for example
/// 65 is "u16"); the named time scales and time formats follow them. Must not overlap <see cref="PackageType"/> values.
/// </summary>
public enum CommonType : ushort
{
    /// <summary> No representation is available. </summary>
    Invalid = 0,

    /// <summary> Packed 16-bit unsigned integer samples, "u16". </summary>
    UInt16 = 65,

    /// <summary> Ticks of 100 ns since 0001-01-01. </summary>
    CommonTime = 128,
    /// <summary> Ticks of 100 ns since 1601-01-01 UTC. </summary>
    NtTime,
    /// <summary> Seconds since 1970-01-01. </summary>
    PosixTime,

    /// <summary> Date as "yyyyMMdd". </summary>
    DateBasic = 144,
    /// <summary> Date and time in UTC to the second. </summary>
    DateTimeUtc,
    /// <summary> Date and time in UTC to the tick. </summary>
    DateTimeUtcPrecise,
    /// <summary> Date and time with the local offset from UTC. </summary>
    DateTimeOffset,
}
