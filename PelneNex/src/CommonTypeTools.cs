using System.Linq;
using PelneNex.Common;

namespace PelneNex;

/// <summary> Code parsing. </summary>
public static class CommonTypeTools
{
    /// <summary> Type characters for unsigned, bitset, signed, and floating point samples. </summary>
    public const char UnsignedCode = 'u', BitsetCode = 'b', SignedCode = 'i', FloatCode = 'f';

    /// <summary> Determines if the type is a packed bitcode. </summary>
    /// <param name="code"> Enumeration to interpret. </param>
    /// <returns> True for a bitcode. False for anything else. </returns>
    public static bool IsBitcode(this CommonType code) => (ushort)code >= 32 && (ushort)code <= 127;

    /// <summary> Gets the total amount of bits used by a given bitcode. </summary>
    /// <param name="code"> Enumeration to interpret. </param>
    /// <returns> Count bits if the type is a bitcode, otherwise -1. </returns>
    public static int TryGetBitCount(this CommonType code) => TryDecodeBits(code, out var bitCount, out _) ? bitCount : -1;

    /// <summary> Determines if the type represents floating point or integer. </summary>
    /// <remarks> Only call this method if <see cref="IsBitcode"/> returns true. </remarks>
    /// <param name="code"> Enumeration to interpret. </param>
    /// <returns> True for float point. False for integer. </returns>
    public static bool IsFloat(this CommonType code) => TryDecodeBits(code, out var _, out var isFloat) && isFloat;

    /// <summary> Gets the bit count and whether it is floating point or not. </summary>
    /// <param name="code"> Enumeration to interpret. </param>
    /// <param name="bitCount"> Maximum representable or precise bits of containing bytes. </param>
    /// <param name="isFloat"> True for floating point, otherwise integral. </param>
    /// <returns> True if detection succeeds. </returns>
    public static bool TryDecodeBits(this CommonType code, out int bitCount, out bool isFloat)
    {
        bitCount = 0;
        isFloat = false;
        var value = (ushort)code;
        // The upper bits pick one of three groups, 1 to 3, which covers codes 32 to 127. Every
        // other code is rejected.
        switch (value >> 5)
        {
            case 1: // variable
                // special BRALELOR sizes starting at 2^11 bits and increasing by 2^3 per value: bitset only
                if ((value & 0x7) == 0)
                {
                    var sizeSelect = (value >> 3) & 0x3;
                    bitCount = 1 << 11 + sizeSelect;
                }
                else
                {
                    // Otherwise the low four bits are the bit count itself.
                    bitCount = value & 0xF;
                }
                return true;
            case 2: // packed
                // The low three bits are a power-of-2 byte count. 3 gives 8 * 8 = 64 bits.
                bitCount = 8 * (1 << (value & 0x7));
                // The value is float only when both type bits (3 and 4) are set, which is index 3
                // of "ubif".
                isFloat = (value & 0x18) == 0x18;
                return true;
            case 3: // arity
                // Bit 0 chooses 32 or 64 bits, and bit 1 marks a float.
                bitCount = 32 * (1 + (value & 0x1));
                isFloat = (value & 0x2) == 0x2;
                return true;
            default:
                return false;
        }
    }

    /// <summary> Gets the bit count and whether it is floating point or not. </summary>
    /// <param name="code"> Enumeration to interpret. </param>
    /// <param name="bitCount"> Maximum representable or precise bits of containing bytes. </param>
    /// <param name="isFloat"> True for floating point, otherwise integral. </param>
    public static void Deconstruct(this CommonType code, out int bitCount, out bool isFloat)
    {
        if (!TryDecodeBits(code, out bitCount, out isFloat))
            throw new InvalidOperationException($"Common type {code} is not a packed bitcode.");
    }

    /// <summary> Gets the bit count, whether it is floating point or not, and how many tuple components. </summary>
    /// <param name="code"> Enumeration to interpret. </param>
    /// <param name="bitCount"> Maximum representable or precise bits of containing bytes. </param>
    /// <param name="type"> 'b' for bitset, 'i' for signed, 'u' for unsigned, and 'f' for floating point. </param>
    /// <param name="arity"> How many replicated times the encoded value is present in a tuple. </param>
    /// <returns> True if the parameter outputs are valid. </returns>
    public static bool TryDecodeBits(this CommonType code, out int bitCount, out char type, out int arity)
    {
        bitCount = 0;
        type = CommonTypeTools.UnsignedCode;
        arity = 1;
        var value = (ushort)code;
        switch (value >> 5)
        {
            case 1: // variable
                    // special BRALELOR sizes starting at 2^11 bits and increasing by 2^3 per value: bitset only
                if ((value & 0x7) == 0)
                {
                    value = (ushort)((value >> 3) & 0x3);
                    bitCount = 1 << 11 + value;
                    type = CommonTypeTools.BitsetCode;
                }
                else
                {
                    bitCount = value & 0xF;
                    // Bit 4 only reaches index 0 or 1 of "ubif", so short codes are unsigned or
                    // bitset.
                    type = "ubif"[((value >> 4) & 0x1)];
                }
                return true;
            case 2: // packed
                bitCount = 8 * (1 << (value & 0x7));
                type = "ubif"[((value >> 3) & 0x3)];
                return true;
            case 3: // arity
                bitCount = 32 * (1 + (value & 0x1));
                // OR-ing in 2 limits tuples to signed ('i') or float ('f').
                type = "ubif"[((value >> 1) & 0x1) | 0x2];
                // Bits 2 to 4 store the arity minus 2, so arity runs from 2 to 9.
                arity = 2 + ((value >> 2) & 0x7);
                return true;
            default:
                return false;
        }
    }

    /// <summary> Gets the bit count, whether it is floating point or not, and how many tuple components. </summary>
    /// <param name="code"> Enumeration to interpret. </param>
    /// <param name="bitCount"> Maximum representable or precise bits of containing bytes. </param>
    /// <param name="type"> 'b' for bitset, 'i' for signed, 'u' for unsigned, and 'f' for floating point. </param>
    /// <param name="arity"> How many replicated times the encoded value is present in a tuple. </param>
    public static void Deconstruct(this CommonType code, out int bitCount, out char type, out int arity)
    {
        if (!TryDecodeBits(code, out bitCount, out type, out arity))
            throw new InvalidOperationException($"Common type {code} is not a packed bitcode.");
    }

    /// <summary>
    /// Gets the encoded sample enumeration.
    /// </summary>
    /// <param name="bitCount"> Bits per sample. </param>
    /// <param name="isFloat"> True for floating point representations. </param>
    /// <returns> Identifier that represents that size and type, or <see cref="CommonType.Invalid"/> if no
    /// representation is available for the request. </returns>
    public static CommonType EncodeBits(long bitCount, bool isFloat) =>
        TryEncodeBits(bitCount, isFloat ? CommonTypeTools.FloatCode : bitCount > 1024 ? CommonTypeTools.BitsetCode : CommonTypeTools.UnsignedCode, 1, out var outputType) ? outputType : CommonType.Invalid;

    /// <summary>
    /// Gets the encoded sample enumeration.
    /// </summary>
    /// <param name="bitCount"> Bits per sample. </param>
    /// <param name="typeChar"> 'b' for bitset, 'i' for signed, 'u' for unsigned, and 'f' for floating point. </param>
    /// <param name="arity"> How many replicated times the encoded value is present in a tuple. </param>
    /// <param name="code"> Identifier that represents that size and type, or <see cref="CommonType.Invalid"/>. </param>
    /// <returns> Valid respresentation if and only if <paramref name="bitCount"/> could be stored. </returns>
    public static bool TryEncodeBits(long bitCount, char typeChar, int arity, out CommonType code)
    {
        code = CommonType.Invalid;
        // signed and floating point sizes must be a power of 2 from 8 up to 1024 bits
        var standardIdx = "ubif".IndexOf(char.ToLower(typeChar));
        // Signed and float types must be a power of 2 from 8 up to 1024 bits. Unsigned and bitset types
        // also accept any count from 1 to 15.
        if (standardIdx > 1)
        {
            if (!long.IsPow2(bitCount) || bitCount < 8 || bitCount > 1024) return false;
        }
        else if (bitCount < 1 || bitCount > 15)
        {
            // Bitset types may reach 16 * 1024 bits. Unsigned types stop at 1024.
            if (!long.IsPow2(bitCount) || bitCount > 1024 * (typeChar == CommonTypeTools.BitsetCode ? 16 : 1)) return false;
        }

        // By default the code falls in the packed group (64), with the type index in bits 3 and 4.
        // u8 encodes to 64, which decodes back as 8 unsigned bits.
        long groupBits = 64, middleBits = standardIdx << 3, valueSize = (bitCount.Log2Ceiling() - 3);
        if (bitCount > 1024) // use smallest size selector and 2^11 bits to produce larger bounds (1Kb * 2^value)
        {
            groupBits = 32;
            middleBits = 0;
            valueSize = (bitCount.Log2Ceiling() - 11) << 3;
        }
        else if (bitCount < 16 && bitCount != 8) // use 4 low position bits to represent fewer bit counts
        {
            groupBits = 32;
            middleBits = standardIdx << 4;
            valueSize = bitCount;
        }
        else if (arity > 1) // multi-sample tuple representation
        {
            // The tuple group stores arity - 2 in bits 2 to 4, the low type bit in bit 1, and
            // 64-bit in bit 0. "f32,f32" encodes to 96 | 2 | 0 = 98, which decodes back as f32
            // with arity 2.
            if (bitCount != 32 && bitCount != 64) return false;
            groupBits = 96;
            middleBits = ((arity - 2) << 2) | ((standardIdx & 0x1) << 1);
            valueSize = (bitCount == 64 ? 1 : 0);
        }
        code = (CommonType)(groupBits | middleBits | valueSize);
        return true;
    }

    /// <summary>
    /// Tuples are written as repeated comma-separated parts, such as "f32,f32". A code that cannot
    /// be decoded is shown as a bitset sized from the fallback byte count.
    /// </summary>
    public static string Format(this CommonType code, long fallbackByteCount = 1) => TryDecodeBits(code, out var bitness, out var charCode, out var arity)
        ? string.Join(",", Enumerable.Repeat($"{charCode}{bitness}", arity))
        : $"b{fallbackByteCount * 8}";

    /// <summary>
    /// Converts a human-readable name into the equivalent internal representation.
    /// </summary>
    /// <param name="text"> Clean and trimmed parameter with possible multiple samples, e.g. "u8" or "f32,f32". </param>
    /// <param name="code"> Identifier for the parsed values, or <see cref="CommonType.Invalid"/> if not possible. </param>
    /// <param name="byteCount"> Bytes needed for one sample of the parsed bit count. </param>
    /// <returns> True if and only if the <paramref name="text"/> was valid. </returns>
    public static bool TryParseSampleType(string text, out CommonType code, out long byteCount)
    {
        code = CommonType.Invalid;
        byteCount = 1;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var mode = "ubif".IndexOf(char.ToLower(text[0]));
        var i = text.IndexOf(','); // first comma, if any, ends the bit count
        // Arity is the number of comma-separated parts. Only the first part is parsed for the bit
        // count.
        var arity = i == -1 ? 1 : text.Count(c => c == ',') + 1;
        // An unknown type letter allows arity 0, so it always fails here.
        if (arity > (mode < 0 ? 0 : mode > 1 ? 9 : 1)) return false; // only signed and floating point types allow tuples, up to 9
        if (!long.TryParse(text.AsSpan(1, (i == -1 ? text.Length : i) - 1), out var bits)) return false;
        // For example, 12 bits gives 2 bytes.
        byteCount = (bits + 7) / 8; // round up to full byte count for user utility
        return TryEncodeBits(bits, text[0], arity, out code);
    }

    /// <summary>
    /// Converts a human-readable name into the equivalent internal representation.
    /// </summary>
    /// <param name="text"> Clean and trimmed parameter with possible multiple samples, e.g. "u8" or "f32,f32". </param>
    /// <returns>Valid identifier if the string was proper, or <see cref="CommonType.Invalid"/> if not. </returns>
    public static CommonType ParseSampleType(string text) => TryParseSampleType(text, out var outputType, out _)
        ? outputType : CommonType.Invalid;

    /// <summary> Converts raw number to the corresponding date and time text. </summary>
    /// <param name="value"> Number of ticks to interpret the time scale. </param>
    /// <param name="valueType"> Must be <see cref="CommonType.CommonTime"/>, <see cref="CommonType.NtTime"/>, or <see cref="CommonType.PosixTime"/>. </param>
    /// <param name="formatType"> Must be <see cref="CommonType.DateBasic"/>, <see cref="CommonType.DateTimeUtc"/>, <see cref="CommonType.DateTimeUtcPrecise"/>, or <see cref="CommonType.DateTimeOffset"/>. </param>
    public static string FormatTime(long value, CommonType valueType, CommonType formatType)
    {
        var date = valueType switch
        {
            CommonType.CommonTime => new DateTime(value),
            CommonType.NtTime => DateTime.FromFileTimeUtc(value),
            CommonType.PosixTime => new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc) + new TimeSpan(checked(value * TimeSpan.TicksPerSecond)),
            _ => throw new NotSupportedException(),
        };

        return formatType switch
        {
            CommonType.DateTimeOffset => date.ToString("yyyy-MM-ddTHH:mm:sszzz"),
            CommonType.DateTimeUtc => date.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            CommonType.DateTimeUtcPrecise => date.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ"),
            CommonType.DateBasic => date.ToString("yyyyMMdd"),
            _ => throw new NotSupportedException()
        };
    }
}
