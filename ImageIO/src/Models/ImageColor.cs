namespace ImageIO.Models;

/// <summary>
/// Display colour of a channel; ImageColorExtensions holds the packed RGBA value of each.
/// </summary>
public enum ImageColor
{
    Red,
    Green,
    Blue,
    Cyan,
    Magenta,
    Yellow,
    White,
}
