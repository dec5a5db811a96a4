/*
 * Identifies one block-write task by source task, level, block and directory; as a record it
 * compares by value.
 */
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;

namespace ImageIO.Services.ImageWriters.BralelorTiffWriter;

internal record WriteBralelorTiffBlockTaskId(BaseUniqueId SourceImageTaskId, int Level, Vector3I BlockId, string ExperimentDirectory) : BaseUniqueId;
