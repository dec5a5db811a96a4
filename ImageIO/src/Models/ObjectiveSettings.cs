namespace ImageIO.Models;

/// <summary>
/// Value-equality record. Every property is required, so each object initializer must set all six
/// properties.
/// </summary>
public record ObjectiveSettings
{
    /// <summary>
    ///     The name of the objective
    /// </summary>
    public required string Objective { get; init; }

    /// <summary>
    ///     Whether the objective has multiple immersions
    /// </summary>
    public required bool IsMultiImmersion { get; init; }

    /// <summary>
    ///     The magnification of the objective
    /// </summary>
    public required double Magnification { get; init; }

    /// <summary>
    ///     The numerical aperture of the objective
    /// </summary>
    public required double NumericalAperture { get; init; }

    /// <summary>
    ///     The immersion medium of the objective
    /// </summary>
    public required string ImmersionMedium { get; init; }

    /// <summary>
    ///     The refractive index of the immersion medium
    /// </summary>
    public required double RefractiveIndex { get; init; }
}
