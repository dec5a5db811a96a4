using System.Buffers.Binary;
using System.Collections;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;

namespace PelneNex.Common
{
	/// <summary>
	/// Generic utility methods.
	/// </summary>
	public static class Extensions
	{
		#region Casting

		/// <summary>
		/// Checks if numeric index is in range [0, count-1].
		/// </summary>
		public static bool CanIndex<T>(this T val, long count) where T : IConvertible =>
			Convert.ToInt64(val) is var index && index >= 0 && index < count;

		/// <summary>
		/// Allow null list, checks if numeric index is in range [0, count-1].
		/// </summary>
		public static bool CanIndex<T>(this T val, IList? list) where T: IConvertible => 
			list is not null && val.CanIndex(list.Count);

		/// <summary>
		/// Allow null stream. Checks if numeric index is in range [left-bound, file length - right-bound).
		/// </summary>
		public static bool CanIndex(this long pos, Stream? stream, long leftExcluded = 0, long rightExcluded = 0) =>
			stream is not null && pos >= leftExcluded && pos < checked(stream.Length - rightExcluded);

		/// <summary>
		/// Integer log, base 2.
		/// </summary>
		public static int Log2(this long val) => BitOperations.Log2((ulong)val);
		/// <summary>
		/// Integer log, base 2, rounded up.
		/// </summary>
		public static int Log2Ceiling(this long val) => BitOperations.TrailingZeroCount(BitOperations.RoundUpToPowerOf2((ulong)val));
		/// <summary>
		/// Round down to base 2, ex: 121==64, 271==256.
		/// </summary>
		public static long RoundDownToPowerOf2(this long val) => 1L << BitOperations.Log2((ulong)val);
		/// <summary>
		/// Round up to base 2, ex: 121==128, 271==512.
		/// </summary>
		public static long RoundUpToPowerOf2(this long val) => (long)BitOperations.RoundUpToPowerOf2((ulong)val);

		/// <summary>
		/// Tries to decode an optional leading character followed by 3 or 4 hexadecimal digit pairs, aka (A)RGB color code.
		/// Not case sensitive, ex: "7F0000" or "#00FF99FF"
		/// </summary>
		public static bool TryDecodeHexArgb(this string? s, out byte a, out byte r, out byte g, out byte b)
		{
			// Outputs default to 0xff so a six-digit RGB code yields fully opaque alpha.
			a = r = g = b = 0xff;
			// Lengths 6 and 8 have no leading character, 7 and 9 have one; other lengths are
			// rejected.
			if (s is null || s.Length is < 6 or > 9)
				return false;

			// The leading character is skipped whatever it is, not only '#'.
			int i = s.Length is 7 or 9 ? 1 : 0; // Skip optional leading character.
			if (!s.Skip(i).All(i => i is >= '0' and <= '9' || char.ToLowerInvariant(i) is >= 'a' and <= 'f'))
				return false;

			// Only eight hex digits carry alpha, which comes first: "#80FF0000" gives a=0x80,
			// r=0xFF, g=0, b=0.
			if (s.Length > 7)
			{
				a = Convert.ToByte(s.Substring(i, 2), 16);
				i += 2;
			}
			r = Convert.ToByte(s.Substring(i + 0, 2), 16);
			g = Convert.ToByte(s.Substring(i + 2, 2), 16);
			b = Convert.ToByte(s.Substring(i + 4, 2), 16);
			return true;
		}

		/// <summary>
		/// Decodes an optional leading character followed by 3 or 4 hexadecimal digit pairs, aka (A)RGB color code.
		/// Not case sensitive, ex: "7F0000" or "#00FF99FF"
		/// </summary>
		public static (byte a, byte r, byte g, byte b) DecodeHexArgb(this string s) => s.TryDecodeHexArgb(out byte a, out byte r, out byte g, out byte b)
			? (a, r, g, b)
			: throw new ArgumentException("Expected 6 or 8 character hexadecimal string plus optional leading character.");

		#endregion

		#region Arrays

		/// <summary>
		/// Fills array with initial items and returns it, which avoids one memory copy.
		/// </summary>
		public static T[] Fill<T>(this T[] array) where T : new()
		{
			// Every element gets the same single instance, so for a reference type all slots share
			// one object.
			Array.Fill(array, new T());
			return array;
		}

		#endregion

		#region Numeric

		/// <summary>
		/// Sets the stream length and moves the position to the given address, which is returned.
		/// </summary>
		public static long SetLengthAndPosition(this Stream stream, long address)
		{
			// Position is set before the length, so when the address is beyond the end the stream
			// is extended and positioned there.
			stream.Position = address;
			stream.SetLength(address);
			return address;
		}

		/// <summary>
		/// Writes 64-bit little-endian integer.
		/// </summary>
		public static void Write64(this Stream stream, long value)
		{
			Span<byte> bytes = stackalloc byte[8];
			BinaryPrimitives.WriteInt64LittleEndian(bytes, value);
			stream.Write(bytes);
		}

		/// <summary>
		/// Reads 64-bit little-endian integer.
		/// </summary>
		public static long Read64(this Stream stream)
		{
			Span<byte> bytes = stackalloc byte[8];
			stream.ReadExactly(bytes);
			return BinaryPrimitives.ReadInt64LittleEndian(bytes);
		}

		/// <summary>
		/// Writes 64-bit little-endian integer at specified position without changing stream position.
		/// </summary>
		public static void Write64To(this Stream stream, long position, long value)
		{
			// The previous position is restored after the write so sequential writing can continue
			// where it was.
			long position0 = stream.Position;
			stream.Position = position;
			stream.Write64(value);
			stream.Position = position0;
		}
		/// <summary>
		/// Reads 64-bit little-endian integer at specified position without changing stream position.
		/// </summary>
		public static long Read64From(this Stream stream, long position)
		{
			long position0 = stream.Position;
			stream.Position = position;
			long value = stream.Read64();
			stream.Position = position0;
			return value;
		}

		#endregion

		#region Structures

		/// <summary>
		/// Writes the array value. If stream is seekable, returns the start position.
		/// </summary>
		public static long WriteSpan<T>(this Stream stream, ReadOnlySpan<T> source) where T : unmanaged
		{
			// -1 marks a non-seekable stream, where no start position exists.
			var position = stream.CanSeek ? stream.Position : -1;
			stream.Write(MemoryMarshal.AsBytes(source));
			return position;
		}

		/// <summary>
		/// Destination array is mutated and returned for expressing.
		/// </summary>
		public static Span<T> ReadSpan<T>(this Stream stream, Span<T> destination) where T : unmanaged
		{
			stream.ReadExactly(MemoryMarshal.AsBytes(destination));
			return destination;
		}

		/// <summary>
		/// Writes the structure. If stream is seekable, returns the start position.
		/// </summary>
		public static long WriteStruct<T>(this Stream stream, T structure) where T : unmanaged
		{
			var position = stream.CanSeek ? stream.Position : -1;
			// The structure is written in its in-memory layout, so the struct layout defines the
			// file bytes.
			var span = MemoryMarshal.CreateReadOnlySpan(ref structure, 1);
			stream.Write(MemoryMarshal.AsBytes(span));
			return position;
		}

		/// <summary>
		/// Reads the structure from where the stream cursor is currently.
		/// </summary>
		public static T ReadStruct<T>(this Stream stream) where T : unmanaged
		{
			T structure = new();
			var span = MemoryMarshal.CreateSpan(ref structure, 1);
			stream.ReadExactly(MemoryMarshal.AsBytes(span));
			return structure;
		}

		/// <summary>
		/// Writes without copying the array value structurally into memory.
		/// </summary>
		public static long WriteArray<T>(this Stream stream, T[] source) where T : unmanaged
			=> stream.WriteSpan<T>(source);

		/// <summary>
		/// Destination array is mutated and returned for expressing.
		/// </summary>
		public static T[] ReadArray<T>(this Stream stream, T[] destination) where T : unmanaged
		{
			stream.ReadSpan<T>(destination);
			return destination;
		}

		#endregion
	}
}
