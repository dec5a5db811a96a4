using ImageIO.Models;
using SoftwareCommon.Models.Core;
using BaseUniqueId = SoftwareCommon.Models.Core.BaseUniqueId;

namespace AlignmentStep.Services.ShiftProviders;

/// <summary>
/// Represents a unique identifier for a task related to the computation of image shifts between two datasets.
/// This class ensures that each computation operates on a unique set of data by incorporating:
/// - Two dataset positions for comparison.
/// - A range of planes being considered in the computation.
/// </summary>
internal record ComputeImageShiftTaskId(
    DatasetPosition DatasetPosition1,
    DatasetPosition DatasetPosition2,
    (int StartSlice, int EndSlice) PlaneRange) : BaseUniqueId
{
    /// <summary>
    /// Each instance takes the next value of a shared counter, so two ids built from equal
    /// positions and plane range still differ and record equality never merges them.
    /// </summary>
    private static int _counter;
    private readonly int _id = ++_counter;
}
