/*
 * Packs a codec FourCC, 16-bit flags and a 16-bit type into one 8-byte struct, built from the
 * three fields or by splitting a 64-bit value.
 */
using System.Runtime.InteropServices;

namespace PelneNex.Common;

/// <summary>
/// C-level representation of how sample data is packed in memory.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = Constants.Octa)]
public struct Control64
{
    [FieldOffset(0x00)] public FourCC Codec;
    [FieldOffset(0x04)] public ushort Flags;
    [FieldOffset(0x06)] public ushort Type;

    public Control64(
        FourCC codec,
        ushort flags,
        ushort type) => (Codec, Flags, Type) = (codec, flags, type);

    /// <summary>
    /// The low 32 bits become the codec, bits 32–47 the flags and bits 48–63 the type, so
    /// 0x0002000100000000 gives Flags 1 and Type 2.
    /// </summary>
    public Control64(long bitField)
    {
        Codec = new FourCC(unchecked((uint)(bitField & 0xFFFFFFFF)));
        Flags = checked((ushort)((bitField >> 0x20) & 0xFFFF));
        Type = checked((ushort)((bitField >> 0x30) & 0xFFFF));
    }
}
