/*
 * Immutable 3D shift with a confidence; Shift, excluded from JSON, groups X, Y and Z.
 */
using SoftwareCommon.Models.Math;
using System.Text.Json.Serialization;

namespace AlignmentStep.Models;

public readonly record struct ImageShift(double X, double Y, double Z, double Confidence)
{
    [JsonIgnore]
    public Vector3D Shift => (X, Y, Z);
}
