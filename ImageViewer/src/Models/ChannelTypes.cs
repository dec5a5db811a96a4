/*
 * Holds per-channel display settings and converts between this viewer's color lookup tables and
 * the ImageIO color enum. ChannelDisplaySettings is an immutable record, so callers change it
 * through `with` copies; the extension class maps colors in both directions and exposes every
 * lookup table value.
 */
using System.Collections.Immutable;
using ImageIO.Models;

namespace ImageViewer.Models;

public record ChannelDisplaySettings {
	public ChannelDisplaySettings(string name, ImageColorLUT colorLUT, int pixelBytes) {
		Name = name;
		ColorLUT = colorLUT;
		// Max defaults to the largest unsigned value the pixel width can hold: 1 byte gives 2^8 −
		// 1 = 255, and 2 bytes give 65535.
		Max = (int) Math.Pow(2, pixelBytes * 8) - 1;
	}

	public bool Show {get; init;} = true;
	public string Name {get; init;}
	public ImageColorLUT? ColorLUT {get; init;}
	public bool Autoscale {get; init;} = true;
	public int Min {get; init;} = 0;
	public int Max {get; init;}
}

public static class ImageColorLUTExtensions{
	public static ImageColorLUT FromColor(ImageColor color) {
		return color switch {
			ImageColor.Red => ImageColorLUT.Red,
			ImageColor.Green => ImageColorLUT.Green,
			ImageColor.Blue => ImageColorLUT.Blue,
			ImageColor.Cyan => ImageColorLUT.Cyan,
			ImageColor.Magenta => ImageColorLUT.Magenta,
			ImageColor.Yellow => ImageColorLUT.Yellow,
			ImageColor.White => ImageColorLUT.White,
			_ => throw new ArgumentOutOfRangeException(nameof(color), color, "Unknown color."),
		};
	}

	public static ImageColor ToColor(this ImageColorLUT colorLUT) {
		// Both White and WhiteWithSaturation map to White, so a round trip through FromColor turns
		// WhiteWithSaturation into White.
		return colorLUT switch {
			ImageColorLUT.Red => ImageColor.Red,
			ImageColorLUT.Green => ImageColor.Green,
			ImageColorLUT.Blue => ImageColor.Blue,
			ImageColorLUT.Cyan => ImageColor.Cyan,
			ImageColorLUT.Magenta => ImageColor.Magenta,
			ImageColorLUT.Yellow => ImageColor.Yellow,
			ImageColorLUT.White => ImageColor.White,
			ImageColorLUT.WhiteWithSaturation => ImageColor.White,
			_ => throw new ArgumentOutOfRangeException(nameof(colorLUT), colorLUT, "Unknown color LUT."),
		};
	}

	/// <summary>
	/// Values follow enum declaration order, so WhiteWithSaturation comes last.
	/// </summary>
	public static readonly IImmutableList<ImageColorLUT> AllColorsLUT = Enum.GetValues<ImageColorLUT>().ToImmutableArray();
}
