using System.Runtime.InteropServices;

namespace PelneNex.Common
{
	/// <summary>
	/// <see href="TIFF-6.0+specification.3SEP19.1105.pdf"/>
	/// <see href="ometiff-specification.pdf"/>
	/// <see href="tiff-v4.7.1 source code"/>
	/// </summary>
	public static class Tiff
	{
		/// <summary>
		/// Little-endian byte order 0x4949, followed by UINT16LE version 43, UINT16LE offset size 8, UINT16LE zero; the UINT64LE start of first directory follows, else zero.
		/// </summary>
		public const long Preamble = 0x8002b4949;

		/// <summary>
		/// Alignment in bytes of data written out of line, such as long text and sub-directory lists.
		/// </summary>
		public const long AddressAlignment = 2;

		/// <summary>
		/// TIFF data types used by this writer.
		/// </summary>
		private enum DataType : ushort
		{
			U8 = 1, // 8-bit unsigned integer
			Ascii = 2, // 8-bit bytes with last byte null
			U16 = 3, // 16-bit unsigned integer
			U32 = 4, // 32-bit unsigned integer
			U64 = 16, // BigTIFF 64-bit unsigned integer
			Ifd64 = 18, // BigTIFF 64-bit unsigned integer (offset)
		}

		/// <summary>
		/// Writes Preamble and start-of-first-IFD offset, initializing the file system.
		/// </summary>
		public static void StartFile(Stream stream)
		{
			BinaryWriter bw = new(stream);
			bw.Write(Preamble);
			// The first directory offset is zero until directories are written and linked.
			bw.Write((long)0);
		}

		/// <summary>
		/// Linking takes a flat array of pages with duplicate per-level offsets, and turns it into a tree of multiple page lists.
		/// The first page at each level must exist to know the address to store IFD structures linearly into memory.
		/// Pages of each level are chained, and full-resolution pages reference the reduced pages as sub-directories. Returns the highest level.
		/// </summary>
		public static int LinkPages(Directory[] pages, List<int> levels, Stream stream, long pagesStart)
		{
			// Levels gives the resolution level of each page by index; level 0 is full resolution.
			int height = levels.Max();
			int[]
				firsts = Enumerable.Repeat(-1, height + 1).ToArray(), // Remembers first page at each level.
				nexts = Enumerable.Range(0, firsts.Length).Select((val, index) => levels.IndexOf(index)).ToArray(); // Remembers next page at each level.

			for (int index = 0; index < pages.Length; index++)
			{
				int level = levels[index];
				// The previous page at this level is chained to this one, so pages of a level form
				// a list in array order.
				if (firsts[level] != -1)
				{
					// Page addresses assume directories are stored back to back from pagesStart,
					// each SizeOf bytes.
					pages[firsts[level]].NextDirectory = pagesStart + index * Directory.SizeOf;
				}
				firsts[level] = index;
				if (level > 0)
				{
					pages[index].SetReduced(true);
				}
				else
				{
					// Each full-resolution page takes the next unclaimed page from every reduced
					// level as its sub-directories, in level order.
					List<long> list = [];
					for (int i = 1; i < nexts.Length; i++)
					{
						if (nexts[i] != -1)
						{
							list.Add(pagesStart + nexts[i] * Directory.SizeOf);
							// The level cursor moves past the claimed page; -1 after the last one,
							// so later full pages get fewer sub-directories.
							nexts[i] = levels.IndexOf(i, nexts[i] + 1);
						}
					}
					// Sub-directory lists longer than one are written to the stream at its current
					// position, so it must point past the directory block.
					pages[index].WriteSubIfds(stream, list.ToArray());
				}
			}

			return height;
		}

		/// <summary>
		/// <see href="https://download.osgeo.org/libtiff/doc/TIFF6.pdf"/> pp.15-16
		/// </summary>
		[StructLayout(LayoutKind.Explicit, Size = SizeOf)]
		public struct Directory
		{
			/// <summary>
			/// The explicit offsets make the struct the on-disk BigTIFF directory: an 8-byte count,
			/// 17 entries of 20 bytes, then the 8-byte next offset, 356 bytes in all.
			/// </summary>
			[FieldOffset(        0)] private long EntryCount;
			/// <summary>
			/// Tags are in ascending order, which TIFF requires within a directory.
			/// </summary>
			[FieldOffset(8 + 0 * Entry.SizeOf)] private Entry SubFileType;
			[FieldOffset(8 + 1 * Entry.SizeOf)] private Entry ImageWidth;
			[FieldOffset(8 + 2 * Entry.SizeOf)] private Entry ImageLength;
			[FieldOffset(8 + 3 * Entry.SizeOf)] private Entry BitsPerSample;
			[FieldOffset(8 + 4 * Entry.SizeOf)] private Entry Compression;
			[FieldOffset(8 + 5 * Entry.SizeOf)] private Entry PhotometricInterpretation;
			[FieldOffset(8 + 6 * Entry.SizeOf)] private Entry ImageDescription;
			[FieldOffset(8 + 7 * Entry.SizeOf)] private Entry SamplesPerPixel;
			[FieldOffset(8 + 8 * Entry.SizeOf)] private Entry Software;
			[FieldOffset(8 + 9 * Entry.SizeOf)] private Entry TileWidth;
			[FieldOffset(8 + 10 * Entry.SizeOf)] private Entry TileLength;
			[FieldOffset(8 + 11 * Entry.SizeOf)] private Entry TileOffsets;
			[FieldOffset(8 + 12 * Entry.SizeOf)] private Entry TileByteCounts;
			[FieldOffset(8 + 13 * Entry.SizeOf)] private Entry SubIfd;
			[FieldOffset(8 + 14 * Entry.SizeOf)] private Entry SampleFormat;
			[FieldOffset(8 + 15 * Entry.SizeOf)] private Entry ImageDepth;
			[FieldOffset(8 + 16 * Entry.SizeOf)] private Entry TileDepth;
			[FieldOffset(8 + 17 * Entry.SizeOf)] public long NextDirectory;
			public const int SizeOf = 8 + 17 * Entry.SizeOf + 8;

			public Directory(Xyz size, Xyz block, long sampleBytes, bool isFloat, bool isCompressed)
			{
				// The tile count rounds each axis up: a 1000 by 1000 by 1 image with 256 by 256 by
				// 1 tiles has 4 by 4 by 1 = 16 tiles.
				long tileCount = size.DivUp(block).XYZ;
				EntryCount = 17;
				SubFileType = new(254, DataType.U32, 1, FILETYPE_PAGE);
				ImageWidth = new(256, DataType.U32, 1, size.X);
				ImageLength = new(257, DataType.U32, 1, size.Y);
				BitsPerSample = new(258, DataType.U16, 1, sampleBytes * 8);
				Compression = new(259, DataType.U16, 1, isCompressed ? COMPRESSION_ZSTD : COMPRESSION_NONE);
				PhotometricInterpretation = new(262, DataType.U16, 1, PHOTOMETRIC_MINISBLACK);
				ImageDescription = new(270, DataType.Ascii, 1, 0);
				SamplesPerPixel = new(277, DataType.U16, 1, 1);
				Software = new(305, DataType.Ascii, 1, 0);
				TileWidth = new(322, DataType.U32, 1, block.X);
				TileLength = new(323, DataType.U32, 1, block.Y);
				// Offset and count table addresses start at zero and are set later through
				// SetTables.
				TileOffsets = new(324, DataType.U64, tileCount, 0);
				TileByteCounts = new(325, DataType.U64, tileCount, 0);
				SubIfd = new(330, DataType.Ifd64, 0, 0);
				SampleFormat = new(339, DataType.U16, 1, isFloat ? SAMPLEFORMAT_IEEEFP : SAMPLEFORMAT_UINT);
				ImageDepth = new(32997, DataType.U32, 1, size.Z);
				TileDepth = new(32998, DataType.U32, 1, block.Z);
				NextDirectory = 0;
			}

			/// <summary>
			/// Writes UTF-8 string to stream and updates image structure with offset and counts.
			/// </summary>
			public void WriteSoftware(Stream stream, string text) => Software = WriteText(stream, text, Software);

			/// <summary>
			/// Writes UTF-8 string to stream and updates image structure with offset and counts.
			/// </summary>
			public void WriteDescription(Stream stream, string text) => ImageDescription = WriteText(stream, text, ImageDescription);

			private static Entry WriteText(Stream stream, string text, Entry entry)
			{
				// Empty text keeps the tag with count 1 and value 0, which reads as a single null
				// byte.
				if (string.IsNullOrWhiteSpace(text)) // No text? Swallow tag.
					return new(entry.Id, entry.Type, 1, 0);
				byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
				// The count includes the null terminator.
				entry.Count = bytes.Length + 1;
				// BigTIFF stores values of up to 8 bytes inside the entry itself; anything longer
				// must be written elsewhere and referenced by address.
				if (entry.Count > sizeof(long)) // Long text? Write and store address.
				{
					Align(stream);
					entry.Value = stream.Position;
					stream.Write(bytes, 0, bytes.Length);
					stream.WriteByte(0); // Append null terminator.
				}
				else // Short text? Store inline, zero-padded.
				{
					// Resizing zero-pads, so the padding also supplies the terminator: "abc"
					// occupies 3 bytes plus 5 zeros.
					Array.Resize(ref bytes, sizeof(long));
					entry.Value = MemoryMarshal.Cast<byte, long>(bytes)[0];
				}
				return entry;
			}

			/// <summary>
			/// Writes array to stream and updates image structure with offset and counts.
			/// </summary>
			public void WriteSubIfds(Stream stream, long[] list)
			{
				SubIfd.Count = list.Length;
				// One offset fits inline in the 8-byte value, so only lists of two or more are
				// written to the stream.
				if (list.Length > 1)
				{
					Align(stream);
					SubIfd.Value = stream.Position;
					stream.WriteArray(list);
				}
				else
				{
					SubIfd.Value = list.Length == 1 ? list[0] : 0;
				}
			}

			/// <summary>
			/// Directly sets the memory-mapped offset and count tables starting addresses.
			/// </summary>
			public void SetTables(long offsetsValue, long byteCountsValue) => (TileOffsets.Value, TileByteCounts.Value) = (offsetsValue, byteCountsValue);

			/// <summary>
			/// Increments the memory-mapped offset and count tables starting addresses.
			/// </summary>
			public void IncrementTables(long increment) => (TileOffsets.Value, TileByteCounts.Value) = (TileOffsets.Value + increment, TileByteCounts.Value + increment);

			/// <summary>
			/// Changes the image subfile structure from full resolution to reduced image.
			/// Typical and safe usage is calling exactly once after class construction,
			/// if and only if the image resolution is reduced.
			/// </summary>
			public void SetReduced(bool isReduced) => SubFileType.Value = isReduced ? FILETYPE_PAGE | FILETYPE_REDUCEDIMAGE : FILETYPE_PAGE;

			/// <summary>
			/// Advances the stream pointer by one if it is not aligned to the next 16-bit boundary.
			/// </summary>
			private static long Align(Stream stream)
			{
				long p0 = stream.Position;
				// Rounds up to the alignment: 1001 becomes 1002, 1002 stays.
				long p1 = ((p0 + AddressAlignment - 1) / AddressAlignment) * AddressAlignment;
				if (p0 != p1)
					stream.Position = p1;
				return p1;
			}
		}

		[StructLayout(LayoutKind.Explicit, Size = Entry.SizeOf)]
		private struct Entry(ushort id, DataType type, long count, long val)
		{
			[FieldOffset(     0)] public ushort Id = id;
			[FieldOffset(     2)] public DataType Type = type;
			[FieldOffset(     4)] public long Count = count;
			[FieldOffset(8 + 4)] public long Value = val;
			public const int SizeOf = 20;

			/// <summary>
			/// String memory representation using hexadecimal base.
			/// </summary>
			public override string ToString() => $"Entry {Id}:{(Enum.IsDefined(typeof(DataType), Type) ? "" : " Type")} {Type}{(Count == 1 ? "" : $" [x{Count}]")} = {Value} (0x{Value:x8})";
		}

		// Tag values used by this writer.

		private const ushort COMPRESSION_NONE = 1;
		private const ushort COMPRESSION_ZSTD = 50000;
		private const ushort FILETYPE_PAGE = 0x2;
		private const ushort FILETYPE_REDUCEDIMAGE = 0x1;
		private const ushort PHOTOMETRIC_MINISBLACK = 1;
		private const ushort SAMPLEFORMAT_UINT = 1;
		private const ushort SAMPLEFORMAT_IEEEFP = 3;
	}
}
