namespace ImageIO.Models;

/// <summary>
/// Output format of an experiment. Settings files store it by name.
/// </summary>
public enum ImageFormat
{
    OMETiffStack,
    BralelorTiff,
}
