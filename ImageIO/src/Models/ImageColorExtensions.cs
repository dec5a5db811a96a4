/*
 * Maps channel colours to and from packed 32-bit RGBA integers and #RRGGBB strings.
 * Integer-to-colour goes through the hex string and drops the alpha byte, so only exact red,
 * green, blue, cyan, magenta, yellow or white components are recognised and anything else throws.
 */
using System.Collections.Immutable;

namespace ImageIO.Models;

public static class ImageColorExtensions
{
    public static readonly IImmutableList<ImageColor> AllColors = ImmutableArray.ToImmutableArray(Enum.GetValues<ImageColor>());

    public static ImageColor ColorFromValue(this int colorValue) => ColorFromHexValue(IntToRgbHex(colorValue));

    public static ImageColor ColorFromHexValue(string hexColor) => hexColor switch
    {
        "#FF0000" => ImageColor.Red,
        "#00FF00" => ImageColor.Green,
        "#0000FF" => ImageColor.Blue,
        "#00FFFF" => ImageColor.Cyan,
        "#FF00FF" => ImageColor.Magenta,
        "#FFFF00" => ImageColor.Yellow,
        "#FFFFFF" => ImageColor.White,
        _ => throw new ArgumentException("Unknown color", nameof(hexColor)),
    };

    public static string ColorToHexValue(this ImageColor color) => IntToRgbHex(ColorToValue(color));

    /// <summary>
    /// Red sits in the high byte of each signed int. For example, Red's -16776961 is 0xFF0000FF,
    /// with alpha FF in the low byte.
    /// </summary>
    public static int ColorToValue(this ImageColor color) => color switch
    {
        ImageColor.Red => -16776961,
        ImageColor.Green => 16711935,
        ImageColor.Blue => 65535,
        ImageColor.Cyan => 16777215,
        ImageColor.Magenta => -16711681,
        ImageColor.Yellow => -65281,
        ImageColor.White => -1,
        _ => throw new ArgumentException("Unknown color", nameof(color)),
    };

    private static string IntToRgbHex(int rgba)
    {
        // Shift binds tighter than the mask. A right shift of a negative int fills with sign bits,
        // so the 0xFF mask keeps only the wanted byte.
        var r = rgba >> 24 & 0xFF;
        var g = rgba >> 16 & 0xFF;
        var b = rgba >> 8 & 0xFF;
        return $"#{r:X2}{g:X2}{b:X2}";
    }

    /// <summary>
    /// True for every colour whose hex value has a red component, so the mixed colours and white
    /// pass two or three of these checks.
    /// </summary>
    public static bool IsRed(this ImageColor color) => color is ImageColor.Red or ImageColor.Magenta or ImageColor.Yellow or ImageColor.White;

    public static bool IsGreen(this ImageColor color) => color is ImageColor.Green or ImageColor.Cyan or ImageColor.Yellow or ImageColor.White;

    public static bool IsBlue(this ImageColor color) => color is ImageColor.Blue or ImageColor.Cyan or ImageColor.Magenta or ImageColor.White;
}
