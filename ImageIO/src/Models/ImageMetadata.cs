using System.Buffers.Binary;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Text.Json.Serialization;
using SoftwareCommon.Models.Math;

namespace ImageIO.Models;

public record ImageMetadata
{
    public const string PhotomanipulationChannel = "Photomanipulation";
    
    public required int TimePoint { get; init; }
    public required string SettingsProfile { get; init; }
    public required string Position { get; init; }
    public required Vector2I TileId { get; init; }
    [DefaultValue(null)]
    public DateTime? AcquisitionDateTime { get; init; }
    public required double TimeDelta { get; init; }
    /// <summary>
    /// Required yet nullable, so callers must set it explicitly, even to null.
    /// </summary>
    public required double? TimeInterval { get; init; }
    public required double VoxelXSize { get; init; }
    public required double VoxelYSize { get; init; }
    public required double? VoxelZSize { get; init; }
    public required Vector3D Coordinates { get; init; }
    /// <summary>
    /// The direction of the stack in the z direction.
    /// 1: first plane is at the top and last plane is at the bottom,
    /// -1: first plane is at the bottom and last plane is at the top.
    /// </summary>
    public required int ZStackDirection { get; init; }
    /// <summary>
    /// The dimensions of a whole image (i.e. a single timepoint, position or tile).
    /// </summary>
    public required ImageSize ImageSize { get; init; }
    /// <summary>
    /// Not required, so it keeps the enum's default value when unset.
    /// </summary>
    public ImagePlaneType PlaneType { get; init; }
    public required bool HasContiguousTiles { get; init; }
    public required IImmutableList<string> ChannelNames { get; init; }
    public required IImmutableList<ImageColor> ChannelColors { get; init; }
    public required IImmutableList<bool> IsChannelAvailable { get; init; }
    [DefaultValue(null)]
    public long? DarkOffset { get; init; }
    [DefaultValue(null)]
    public IImmutableList<Quad2D>? ShadingCorrectionFactors { get; init; }
    [DefaultValue(null)]
    public ObjectiveSettings? ObjectiveSettings { get; init; }
    [DefaultValue(null)]
    public string? JetrawIdentifier { get; init; }
    public required string CompanyName { get; init; }
    public required string SoftwareName { get; init; }
    public required Version SoftwareVersion { get; init; }
    /// <summary>
    /// Derived, so it is left out of JSON; First() throws if ChannelNames is empty.
    /// </summary>
    [JsonIgnore]
    public bool IsPhotomanipulation => ChannelNames.First() == PhotomanipulationChannel;

    /// <summary>
    /// All four keys must match; string keys compare ordinally and case-sensitively, so names
    /// differing only in case do not match.
    /// </summary>
    public bool IsMetadataForPosition(DatasetPosition datasetPosition) =>
        TimePoint == datasetPosition.TimePoint &&
        SettingsProfile == datasetPosition.SettingsProfile &&
        Position == datasetPosition.Position &&
        TileId == datasetPosition.TileId;
}
