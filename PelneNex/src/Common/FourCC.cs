using System.Buffers.Binary;

namespace PelneNex.Common
{
	/// <summary>
	/// 32-bit ASCII-printable character tag.
	/// </summary>
	public struct FourCC
	{
		/// <summary>
		/// Empty text tag: 0x00000000.
		/// </summary>
		public static readonly FourCC Empty = new(0);

		/// <summary>
		/// 32-bit character tag.
		/// </summary>
		public uint Value;

		/// <summary>
		/// First character in FourCC.
		/// </summary>
		public char C1 => (char)(Value & 0xff);
		/// <summary>
		/// Second character in FourCC, else space.
		/// </summary>
		public char C2 => (char)(Value >> 8 & 0xff);
		/// <summary>
		/// Third character in FourCC, else space.
		/// </summary>
		public char C3 => (char)(Value >> 16 & 0xff);
		/// <summary>
		/// Fourth character in FourCC, else space.
		/// </summary>
		public char C4 => (char)(Value >> 24 & 0xff);

		/// <summary>
		/// Get or set character by index.
		/// </summary>
		public char this[long index]
		{
			// Index 0 is the lowest byte, which holds the first character.
			get => (char)(Value >> (int)index * 8 & 0xff);
			// The target byte is cleared and the new character ORed in; only the low 8 bits of the
			// character are meant to land in the byte.
			set => Value = (uint)(value << (int)index * 8 | (long)Value & ~(0xff << (int)index * 8));
		}

		/// <summary>
		/// Tests that all four characters are ASCII-printable, and that Spaces , if present, are right-padded.
		/// </summary>
		public bool IsValid => Value == 0 || IsAsciiPrintable(C1) && IsAsciiPrintable(C2) && IsAsciiPrintable(C3) && IsAsciiPrintable(C4) &&
			(C1 is not ' ' || C2 is ' ') && (C2 is not ' ' || C3 is ' ') && (C3 is not ' ' || C4 is ' ');
		private static bool IsAsciiPrintable(char c) => c is >= (char)32 and <= (char)126;

		/// <summary>
		/// Initializes by unsigned integer.
		/// </summary>
		public FourCC(uint val)
		{
			Value = val;
		}
		/// <summary>
		/// Initializes by truncated integer.
		/// </summary>
		public FourCC(long val)
		{
			// Only the low 32 bits are kept; higher bits are discarded without error.
			Value = (uint)(val & 0xffffffff);
		}
		/// <summary>
		/// Initializes by characters.
		/// </summary>
		public FourCC(char c1, char c2 = ' ', char c3 = ' ', char c4 = ' ')
		{
			// Characters are packed low byte first, so the first character is the lowest byte.
			Value = (uint)(c1 | c2 << 8 | c3 << 16 | c4 << 24);
		}
		/// <summary>
		/// Initializes from ASCII string, right-padded with spaces, case-sensitive.
		/// </summary>
		public FourCC(string text, int start = 0, int stop = 4)
		{
			// Null or whitespace-only text gives the empty tag instead of a tag of spaces.
			if (string.IsNullOrWhiteSpace(text))
			{
				Value = 0;
				return;
			}
			if (start < 0 || start >= text.Length)
				throw new ArgumentException($"The start index of {start} is outside of the {text.Length}-character string.");
			// Stop is clamped to the text length, so a short string is padded with spaces: "ab"
			// becomes "ab  ".
			stop = Math.Min(stop, text.Length);
			int length = stop - start;
			if (length < 0 || length > 4)
				throw new ArgumentException($"The range {start}..{stop-1} does not define a sequence of 0 to 4 characters.");

			char c1 = start < stop ? text[start++] : ' ';
			char c2 = start < stop ? text[start++] : ' ';
			char c3 = start < stop ? text[start++] : ' ';
			char c4 = start < stop ? text[start++] : ' ';
			Value = (uint)(c1 | c2 << 8 | c3 << 16 | c4 << 24);
		}

		/// <summary>
		/// Validated four-character extraction or empty string.
		/// </summary>
		public override string ToString()
		{
			// Invalid bit patterns and zero both give an empty string, and padding spaces are
			// trimmed.
			if (Value != 0 && IsValid)
			{
				Span<char> span = [C1, C2, C3, C4];
				return new string(span).Trim();
			}
			return "";
		}

		/// <summary>
		/// Raises an exception if IsValid is false, else return self.
		/// </summary>
		public FourCC Validate() => IsValid ? this : throw new FormatException("The FourCC bit pattern contains a character outside of the ASCII printable range, or invalid space.");

		/// <summary>
		/// Same as =.
		/// </summary>
		public bool Equals(FourCC other) => Value == other.Value;

		/// <summary>
		/// Same as =.
		/// </summary>
		public override bool Equals(object? obj)
		{
			return obj is FourCC fcc && Value == fcc.Value;
		}

		/// <summary>
		/// Same as with Value.
		/// </summary>
		public override int GetHashCode() => Value.GetHashCode();

		/// <summary>
		/// Casts to unsigned integer.
		/// </summary>
		public static implicit operator uint(FourCC fcc) => fcc.Value;
		/// <summary>
		/// Casts from unsigned integer.
		/// </summary>
		public static implicit operator FourCC(uint val) => new(val);
	}
}
