/*
 * Builds OME-XML metadata text in one StringBuilder. Start writes the XML declaration and opens
 * the root OME element, AddImage appends one Image with its Pixels, Channel and TiffData children,
 * and Finish closes the root, so calls run Start, then AddImage per image, then Finish. Channel
 * colors pass through EncodeOmeColor, which uses the hex ARGB decoder in Extensions.
 */
using System.Globalization;
using System.Security;
using System.Text;

namespace PelneNex.Common
{
	/// <summary>
	/// <see href="https://docs.openmicroscopy.org/ome-model/6.3.1/ome-xml/schema-documentation.html"/>
	/// <see href="https://www.openmicroscopy.org/Schemas/Documentation/Generated/OME-2016-06/ome_xsd.html"/>
	/// <see href="https://docs.openmicroscopy.org/ome-model/6.3.0/ome-tiff/specification.html#pyramidal-resolutions"/>
	/// </summary>
	public static class Ome2016
	{
		/// <summary>
		/// Starts XML StringBuilder with root OME element.
		/// </summary>
		public static StringBuilder Start(StringBuilder? sb = null) => (sb ?? new())
			.AppendLine(@"<?xml version=""1.0"" encoding=""UTF-8""?>")
			.AppendLine(@"<OME xmlns=""http://www.openmicroscopy.org/Schemas/OME/2016-06""")
			.AppendLine(@"     xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""")
			.AppendLine(@"     xsi:schemaLocation=""http://www.openmicroscopy.org/Schemas/OME/2016-06 http://www.openmicroscopy.org/Schemas/OME/2016-06/ome.xsd""")
			.AppendLine(@"     >");

		/// <summary>
		/// Finishes and returns XML StringBuilder with root OME element.
		/// </summary>
		public static StringBuilder Finish(StringBuilder sb) => sb.AppendLine(@"</OME>");

		/// <summary>
		/// Adds image pixels with channel definitions and plane mapping.
		/// </summary>
		/// <param name="startPage">The null coalesced TiffData plane index.</param>
		public static StringBuilder AddImage(StringBuilder sb, long? startPage, string name, long bitCount, bool isFloat, Xyz size, long sizeT, (double ux, double uy, double uz) step, double tsec, (string? name, string? hexRgb)[] channels)
		{
			void L(string s) => sb.Append("  ").AppendLine(s);
			// IDs take the builder's current length, which grows with every L call, so the Image,
			// Pixels and Channel IDs written into one builder differ from each other.
			L($@"<Image ID=""Image:{sb.Length}""");
			L(@"       Name=""" + System.Security.SecurityElement.Escape(name) + @"""");
			L(@"       >");
			L($@"  <Pixels ID=""Pixels:{sb.Length}""");
			// Integer types get at least 8 bits: bitCount 1 gives uint8 and 16 gives uint16. Float
			// data is double only at 64 bits, else float.
			L(@"          Type=""" + (isFloat ? (bitCount == 64 ? "double" : "float") : $"uint{Math.Max(bitCount, 8)}") + @"""");
			L($@"          SizeX=""{size.X}""");
			L($@"          SizeY=""{size.Y}""");
			L($@"          SizeZ=""{size.Z}""");
			L($@"          SizeT=""{sizeT}""");
			L($@"          SizeC=""{channels.Length}""");
			L(@"          DimensionOrder=""XYZTC""");
			L(@"          BigEndian=""false""");
			// X and Y sizes are written together or not at all, and only when both steps lie in
			// (0, 1000). Values are scaled by 1e6 and use invariant culture, so the decimal
			// separator is always a dot.
			if (step.ux > 0 && step.ux < 1000 && step.uy > 0 && step.uy < 1000)
			{
				L(@"          PhysicalSizeX=""" + (step.ux * 1e6).ToString(CultureInfo.InvariantCulture) + @"""");
				L(@"          PhysicalSizeY=""" + (step.uy * 1e6).ToString(CultureInfo.InvariantCulture) + @"""");
			}
			if (step.uz > 0 && step.uz < 1000)
			{
				L(@"          PhysicalSizeZ=""" + (step.uz * 1e6).ToString(CultureInfo.InvariantCulture) + @"""");
			}
			if (tsec > 0 && tsec < 1e9)
			{
				L(@"          TimeIncrement=""" + tsec.ToString(CultureInfo.InvariantCulture) + @"""");
			}
			L(@"          >");
			for (int i = 0; i < channels.Length; i++)
			{
				L($@"    <Channel ID=""Channel:{sb.Length}""");
				// A null name falls back to a 1-based label, so index 0 becomes "Channel 1".
				L(@"             Name=""" + SecurityElement.Escape(channels[i].name ?? "Channel " + (i + 1)) + @"""");
				L($@"             Color=""{EncodeOmeColor(channels[i].hexRgb)}""");
				L($@"             SamplesPerPixel=""1""");
				L($@"             />");
			}
			// PlaneCount is Z × T × C, so Z=5, T=2 and 3 channels give 30 planes from IFD
			// startPage.
			if (startPage.HasValue)
				L($@"    <TiffData IFD=""{startPage}"" PlaneCount=""{size.Z * sizeT * channels.Length}"" />");
			else
				L($@"    <TiffData />");
			L(@"  </Pixels>");
			L(@"</Image>");
			return sb;
		}

		/// <summary>
		/// Converts hexadecimal RGB or ARGB text to an OME signed 32-bit RGBA integer, or -1 if it cannot be decoded.
		/// </summary>
		public static int EncodeOmeColor(string? hexRgb)
		{
			if (!hexRgb.TryDecodeHexArgb(out byte a, out byte r, out byte g, out byte b))
				return -1;
			// Reorders ARGB to RGBA. "FF0000" keeps the default alpha 0xFF, giving 0xFF0000FF,
			// which as an int is -16776961.
			return r << 24 | g << 16 | b << 8 | a;
		}
	}
}
