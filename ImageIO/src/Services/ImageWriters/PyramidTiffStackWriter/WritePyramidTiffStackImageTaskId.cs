using ImageIO.Models;
using ImageIO.Services.ImageProviders;
using ImageIO.Services.ImageProviders.PyramidProvider;
using ImageIO.Utilities;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.MemoryManager;

namespace ImageIO.Services.ImageWriters.PyramidTiffStackWriter;

/// <summary>
/// Identifier of the task that writes an image data into a TIFF file.
/// </summary>
internal record WritePyramidTiffStackImageTaskId(
    int Level,
    Vector2I LevelFactor,
    string ExperimentDirectory,
    string OptionalModifier,
    DatasetPosition DatasetPosition
) : BaseUniqueId
{ }
