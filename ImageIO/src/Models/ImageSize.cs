using System.Text.Json.Serialization;
using SoftwareCommon.Models.Math;

namespace ImageIO.Models;

/// <summary>
/// Value-equality record. Equality also compares the private total fields, so a size with
/// TotalWidth left unset differs from one where TotalWidth is set explicitly to the same number as
/// Width.
/// </summary>
public record ImageSize
{
    /// <summary>
    ///     The width of the image plus the scan regions data <br />
    ///     Use it for loading the entire image with the scan regions considered
    /// </summary>
    private readonly int? _totalWidth;

    /// <summary>
    ///     The height of the image plus the scan regions data <br />
    ///     Use it for loading the entire image with the scan regions considered
    /// </summary>
    private readonly int? _totalHeight;

    /// <summary>
    ///     The width of the image
    /// </summary>
    public required int Width { get; init; }

    /// <summary>
    ///     The height of the image
    /// </summary>
    public required int Height { get; init; }

    /// <summary>
    ///     The width and height of a standard tile size in pixels (without scan regions). <br />
    ///     The standard tile size if the size of a tile that is not on the edges. Tiles on
    ///     the edges may be incomplete and smaller than the standard tile size. <br />
    ///     <term>null</term> means the image is not compatible with a tiled based view.
    ///     <example>
    ///         null if the image is not divisible by a power of 2 on the edges OR the image
    ///         does not contain specialized Bralelor metadata
    ///     </example>
    /// </summary>
    public int? StandardTileSize { get; init; }

    /// <summary>
    ///     The width of the entire image. If scan regions metadata is provided,
    ///     this will include the stitched regions <br />
    ///     <see cref="Width" />
    /// </summary>
    public int TotalWidth
    {
        // Falls back to Width while no total was set. For example, Width 2048 with no TotalWidth
        // reads 2048, and a stitched TotalWidth of 4096 reads 4096.
        get => _totalWidth ?? Width;
        init => _totalWidth = value;
    }

    /// <summary>
    ///     The height of the entire image. If scan regions metadata is provided,
    ///     this will include the stitched regions. <br />
    ///     <see cref="Height" />
    /// </summary>
    public int TotalHeight
    {
        // Same fallback as TotalWidth: it reads Height until a total is set.
        get => _totalHeight ?? Height;
        init => _totalHeight = value;
    }

    /// <summary>
    ///     The number of time points in the dataset. Each time point may contain different information vs.
    ///     the ones on either side. <br />
    ///     <example>
    ///         1 = not a time series, 2 = a time series with two time points, etc.
    ///     </example>
    /// </summary>
    public required int TimePoints { get; init; }

    /// <summary>
    ///     The number of planes in the images. Each plane differs from the ones on either side <br />
    ///     <example>1 = a single 2D image, 50 = a Z-stack of 50 2D images, etc.</example>
    /// </summary>
    public required int Planes { get; init; }

    /// <summary>
    ///     The number of channels in the images. Each channel may contain different information vs. the ones on either side
    /// </summary>
    public required int Channels { get; init; }

    /// <summary>
    ///     The number of views in the images. Each view may contain different information vs. the ones on either side
    /// </summary>
    public required int Views { get; init; }

    /// <summary>
    ///     The number of tiles in the X and Y directions <br />
    ///     <example>
    ///         (1,1) if there is a single position and the image dimensions are 2048 x 1024, (2,1) for
    ///         two positions that form a side-by-side image, etc.
    ///     </example>
    /// </summary>
    public required Vector2I Tiles { get; init; }

    /// <summary>
    ///     The number of bytes per pixel in the images
    ///     <example>1 for 8-bit datasets, 2 for 16-bit datasets, etc.</example>
    /// </summary>
    public required int BytesPerPixel { get; init; }

    /// <summary>
    ///     The 3D Width, Height, Planes of the image
    /// </summary>
    [JsonIgnore]
    public Vector3I Volume => (Width, Height, Planes);

    /// <summary>
    ///     The 3D TotalWidth, TotalHeight, Planes of the complete image
    /// </summary>
    [JsonIgnore]
    public Vector3I TotalVolume => (TotalWidth, TotalHeight, Planes);
}
