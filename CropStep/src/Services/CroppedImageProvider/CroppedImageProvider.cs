using CropStep.Models.Settings;
using CropStep.Services.CroppedImageProvider.Models;
using ImageIO.Models;
using ImageIO.Models.DatasetSize;
using ImageIO.Services.ImageProviders;
using ImageIO.Services.ImageProviders.PyramidProvider;
using PostProcessingCommon.Utilities;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq;

namespace CropStep.Services.CroppedImageProvider
{
    /// <summary>
    /// Image provider that provides the images of the source provider cropped to
    /// the crops defined in the settings.
    /// </summary>
    public class CroppedImageProvider : IImageProvider
    {
        private readonly IImageProvider _source;
        private readonly CropStepSettings _settings;

        private readonly IPyramidProvider _pyramidProvider;
        private readonly IImageProvider _maxProjXProvider;
        private readonly IImageProvider _maxProjYProvider;
        private readonly IImageProvider _maxProjZProvider;

        // Caching

        private readonly ConcurrentDictionary<DatasetPosition, ImageMetadata> _cachedMetadata = new();
        private readonly ConcurrentDictionary<DatasetPosition, ITask> _cachedTasks = new();

        public CroppedImageProvider(IImageProvider source, CropStepSettings settings)
        {
            _source = source;
            _settings = settings;
            DatasetSize = new CroppedDatasetSize(source, settings);

            if (_source.GetOptionalData("Pyramids") is IPyramidProvider sourcePyramid)
            {
                _pyramidProvider = new MappedPyramidProvider(
                        sourcePyramid,
                        this,
                        (levelProvider, level) =>
                        {
                            // Each pyramid level gets its own settings clone so that scaling the
                            // crop for one level leaves the full-resolution settings and the other
                            // levels unchanged.
                            var levelSettings = settings.Clone() as CropStepSettings;
                            var factors = sourcePyramid.GetLevelFactor(level);

                            var levelPositions = ImmutableDictionary.CreateBuilder<(string, string), PositionCropSettings>();
                            // Every crop value is divided by the level's factor, so with factor 2
                            // a crop of width 100 centred at X 400 becomes width 50 centred at X
                            // 200. The division truncates, so odd values lose their remainder.
                            foreach (var ((profile, position), pSettings) in settings.Positions)
                            {
                                levelPositions[(profile, position)] = new PositionCropSettings(
                                    pSettings.CenterX / factors.X,
                                    pSettings.CenterY / factors.Y,
                                    (pSettings.StartPlane - 1) / factors.Z + 1,
                                    pSettings.Width / factors.X,
                                    pSettings.Height / factors.Y,
                                    pSettings.PlaneCount / factors.Z);
                            }
                            // Positions are replaced as a whole rather than edited in place,
                            // because the clone shares the original immutable dictionary.
                            levelSettings.Positions = levelPositions.ToImmutable();

                            // The level provider is cropped with the scaled settings and builds
                            // its own projection and pyramid wrappers from whatever that level
                            // exposes.
                            return new CroppedImageProvider(levelProvider, levelSettings);
                        });
            }

            if (_source.GetOptionalData("MaxX") is IImageProvider originalMaxX)
            {
                var settingsClone = settings.Clone() as CropStepSettings;
                settingsClone.Positions = settings.Positions
                    .ToImmutableDictionary(kvp => kvp.Key, kvp =>
                    {
                        var positionSettings = kvp.Value;
                        // In the X projection the plane axis runs along X, so the plane range
                        // becomes the X crop. For StartPlane 5 and PlaneCount 10, CenterX is 5 + 5
                        // - 1 = 9 and Width is 10, and the single projected plane is kept.
                        return positionSettings with
                        {
                            CenterX = positionSettings.StartPlane + positionSettings.PlaneCount / 2 - 1,
                            Width = positionSettings.PlaneCount,
                            StartPlane = 1,
                            PlaneCount = 1
                        };
                    });

                _maxProjXProvider = new CroppedImageProvider(originalMaxX, settingsClone);
            }

            if (_source.GetOptionalData("MaxY") is IImageProvider originalMaxY)
            {
                var settingsClone = settings.Clone() as CropStepSettings;
                settingsClone.Positions = settings.Positions
                    .ToImmutableDictionary(kvp => kvp.Key, kvp =>
                    {
                        var positionSettings = kvp.Value;
                        // The Y projection maps the plane range onto Y the same way the X
                        // projection maps it onto X.
                        return positionSettings with
                        {
                            CenterY = positionSettings.StartPlane + positionSettings.PlaneCount / 2 - 1,
                            Height = positionSettings.PlaneCount,
                            StartPlane = 1,
                            PlaneCount = 1
                        };
                    });

                _maxProjYProvider = new CroppedImageProvider(originalMaxY, settingsClone);
            }

            if (_source.GetOptionalData("MaxZ") is IImageProvider originalMaxZ)
            {
                // Positions: Note: No changes to Plane parameters required
                // Provider: plane max that does not matter, because only set
                // position settings are requested from source provider.
                var settingsClone = settings.Clone() as CropStepSettings;
                // The Z projection keeps the XY crop and holds a single plane.
                settingsClone.Positions = settings.Positions
                    .ToImmutableDictionary(kvp => kvp.Key, kvp => kvp.Value with
                    {
                        StartPlane = 1,
                        PlaneCount = 1
                    });

                _maxProjZProvider = new CroppedImageProvider(originalMaxZ, settingsClone);
            }
        }

        public IDatasetSize DatasetSize { get; }

        public ImageMetadata GetImageMetadata(DatasetPosition datasetPosition)
        {
            // Check if requested metadata is cached
            if (_cachedMetadata.TryGetValue(datasetPosition, out ImageMetadata? cachedMetadata))
            {
                return cachedMetadata;
            }

            var positionSettingsKey = (datasetPosition.SettingsProfile, datasetPosition.Position);
            // Positions without crop settings pass through untouched.
            if (!_settings.Positions.TryGetValue(positionSettingsKey, out PositionCropSettings? cropSettings))
            {
                return _source.GetImageMetadata(datasetPosition);
            }

            // Check that the dataset position is valid and present
            // Continue if valid
            // Return null if not valid
            if (datasetPosition.TimePoint > DatasetSize.TimePointCount
                || !DatasetSize.GetPositions(datasetPosition.SettingsProfile).Contains(datasetPosition.Position)
                || !DatasetSize.GetTileIds(datasetPosition.Position, datasetPosition.SettingsProfile).Contains(datasetPosition.TileId))
            {
                return null;
            }

            // Update metadata to match cropped image
            // 1. Update coordinates to be in the center of the cropped area and preserve camera coordinates
            //    New pixel size stays the same but offset moves
            // 2. Update ImageSize to match cropped area


            // 1. Update coordinates to be in the center of the cropped area and preserve camera coordinates
            //    New pixel size stays the same but offset moves
            // Example:
            //    OLD: Pos 0, Pixel Size: 10, Dim 10 -> Center: 100, Bounds -> 95 to 105
            //    Cropped Size 8 -> Center: 102, Bounds 98 to 106

            // Get metadata for the source tile of the same id, whose coordinates are its own centre
            var metadata = _source.GetImageMetadata(datasetPosition);
            if (metadata is null)
            {
                return null;
            }

            // Odd crop sizes move the centre by half a pixel, so width 5 at CenterX 10 gives a
            // centre of 10.5.
            var cropXCenter = cropSettings.CenterX + cropSettings.Width % 2 / 2.0;
            var cropYCenter = cropSettings.CenterY + cropSettings.Height % 2 / 2.0;

            // The Z offset is measured in planes from the stack centre. StartPlane is 1-based,
            // hence the -1. A stack of 10 planes cropped to planes 3 to 6 (StartPlane 3,
            // PlaneCount 4) gives 3 + 2 - 1 - 5 = -1 plane.
            var cropZOffset = (cropSettings.StartPlane + cropSettings.PlaneCount / 2.0 - 1 - metadata.ImageSize.Planes / 2.0) * metadata.VoxelZSize.GetValueOrDefault();
            // The sign follows the stack direction, so the offset points along the physical Z
            // axis.
            cropZOffset *= -metadata.ZStackDirection;

            // 2. Update ImageSize to match cropped area
            ImageSize newImageSize;
            if (metadata.HasContiguousTiles)
            {
                if (!metadata.ImageSize.StandardTileSize.HasValue)
                {
                    throw new System.InvalidOperationException("Standard tile size is not defined for contiguous tiles.");
                }

                var standardTileSize = metadata.ImageSize.StandardTileSize.Value;
                // Subtracting the tile start leaves the width and height remaining from this tile
                // onward. The Min below caps it at one standard tile, so the last tile may be
                // smaller.
                var currentTileStart = (datasetPosition.TileId - 1) * standardTileSize;
                var neededImageSize = (Vector2I)(cropSettings.Width, cropSettings.Height) - currentTileStart;
                var croppedTileSize = neededImageSize
                    .Min((standardTileSize, standardTileSize));
                newImageSize = metadata.ImageSize with
                {
                    TotalWidth = cropSettings.Width,
                    TotalHeight = cropSettings.Height,
                    Width = croppedTileSize.X,
                    Height = croppedTileSize.Y,
                    Planes = cropSettings.PlaneCount,
                    Tiles = DatasetSize.GetTileCount(datasetPosition.Position, datasetPosition.SettingsProfile)
                };
                // ^^^ Beware: newImageSize.Tiles is just the tile count which will be ignore (target tile id is given by datasetPosition.TileId)
                //             newImageSize.Width and newImageSize.Height are used for calculating the total width and height of the cropped area
            }
            else
            {
                newImageSize = metadata.ImageSize with
                {
                    Planes = cropSettings.PlaneCount,
                    Width = cropSettings.Width,
                    Height = cropSettings.Height,
                    Tiles = DatasetSize.GetTileCount(datasetPosition.Position, datasetPosition.SettingsProfile)
                };
            }

            // Calculate the Offset of the cropped tile's centre from its source tile's centre: the
            // crop start plus half the difference of their sizes
            var cropXOffset = (cropXCenter + (newImageSize.Width - cropSettings.Width - metadata.ImageSize.Width) / 2.0) * metadata.VoxelXSize;
            var cropYOffset = (cropYCenter + (newImageSize.Height - cropSettings.Height - metadata.ImageSize.Height) / 2.0) * metadata.VoxelYSize;
            // Update the coordinates to be the center of the cropped tile
            var coordinates = metadata.Coordinates
                              + (Vector3D)(-cropXOffset, cropYOffset, cropZOffset);

            // Update the metadata with the new coordinates and image size
            // Update the software metadata with the new image size and coordinates
            // and cache the metadata for this position
            metadata = metadata with
            {
                TileId = datasetPosition.TileId,
                Coordinates = coordinates,
                ImageSize = newImageSize,
                ShadingCorrectionFactors = null // shading corrections must not be applied again
            };
            // Software metadata is refreshed only after all other fields are set, so it reflects
            // the final image size and coordinates.
            metadata = MetadataUtils.UpdateSoftwareMetadata(metadata);
            _cachedMetadata[datasetPosition] = metadata;

            return metadata;
        }

        public ITask GetImage(DatasetPosition datasetPosition)
        {
            // Check if task is cached
            if (_cachedTasks.TryGetValue(datasetPosition, out var cachedTask))
            {
                // The same task instance is returned for repeated requests, so an image is cropped
                // only once.
                return cachedTask;
            }
            var positionSettingsKey = (datasetPosition.SettingsProfile, datasetPosition.Position);
            if (!_settings.Positions.TryGetValue(positionSettingsKey, out PositionCropSettings? cropSettings))
            {
                return _source.GetImage(datasetPosition);
            }
            var task = new CropImageTask(_source, cropSettings, datasetPosition);
            _cachedTasks[datasetPosition] = task;
            return task;
        }

        public bool HasImage(DatasetPosition datasetPosition)
        {
            var settingsKey = (datasetPosition.SettingsProfile, datasetPosition.Position);
            if (!_settings.Positions.TryGetValue(settingsKey, out PositionCropSettings? _))
            {
                return _source.HasImage(datasetPosition);
            }
            // Building the task here also caches it. The null check covers a cached value that is
            // not a CropImageTask.
            var task = GetImage(datasetPosition) as CropImageTask;
            if (task is null)
            {
                return false;
            }

            // We need to handle the case when there is no source image for the given dataset position
            return task.SourceDatasetPositions.All(_source.HasImage);
        }

        public object GetOptionalData(string optionalKey)
        {
            // Keys that were absent from the source stay null here, and so do unknown keys.
            return optionalKey switch
            {
                "Pyramids" => _pyramidProvider,
                "MaxX" => _maxProjXProvider,
                "MaxY" => _maxProjYProvider,
                "MaxZ" => _maxProjZProvider,
                _ => null
            };
        }
    }
}
