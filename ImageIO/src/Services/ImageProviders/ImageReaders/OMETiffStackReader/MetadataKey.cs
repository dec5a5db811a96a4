/*
 * Keys image metadata by time point, settings profile, position and tile, leaving out the plane,
 * so all planes of one stack map to one key.
 */
using SoftwareCommon.Models.Math;

namespace ImageIO.Services.ImageProviders.ImageReaders.OMETiffStackReader;

internal record MetadataKey(int TimePoint, string SettingsProfile, string Position, Vector2I TileId)
{
    public MetadataKey(ImageIO.Models.DatasetPosition datasetPosition) : this(datasetPosition.TimePoint,
        datasetPosition.SettingsProfile, datasetPosition.Position, datasetPosition.TileId)
    {
    }
}
