/*
 * Writes BigStitcher tile-position text files, one per view, from the tile positions an
 * AlignmentResult holds for one time point. A call for time point 1 replaces any existing file and
 * writes a dim=3 header, and calls for later time points append to that file, so calls must run in
 * ascending time-point order starting at 1. The first exception stops the loop and returns a
 * message, while null means every view was written.
 */
using AlignmentStep.Models;
using SoftwareCommon.Models.Math;
using System.IO;

namespace AlignmentStep.Utilities;

/// <summary>
/// Utilties for writing BigStitcher input files.
/// </summary>
public static class BigStitcherUtils
{

    public static string? WriteBigStitcherTilePositions(
        AlignmentResult alignmentResult, 
        string alignmentName, 
        int timePoint, 
        int viewCount,
        Vector2I tileCount,
        int channelCount,
        string imageDirectory)
    {
        for (int viewId = 1; viewId <= viewCount; viewId++)
        {
            var tilePositions = alignmentResult.GetTilePositions(timePoint, viewId);
            string outputFileName = "bigStitcher_tilePos_" + alignmentName;
            if (viewCount > 1) { outputFileName += $"_view{viewId}"; }
            string outputFile = Path.Combine(imageDirectory, outputFileName + ".txt");

            try
            {
                bool firstTimePoint = timePoint == 1;
                if (firstTimePoint && File.Exists(outputFile))
                {
                    File.Delete(outputFile);
                }

                using StreamWriter outputStream = new(outputFile, true);
                if (firstTimePoint)
                {
                    outputStream.WriteLine("dim=3");
                }

                int channelOffset = tileCount.X * tileCount.Y;
                for (int channelId = 0; channelId < channelCount; channelId++)
                {
                    foreach (var (tile, position) in tilePositions)
                    {
                        // Tile IDs are zero-based and row-major, and each channel repeats all
                        // tiles offset by X*Y; with a 3x2 grid, tile (2,1) in channel 1 gives 1 +
                        // 0 + 6 = 7.
                        int tileId = (tile.X - 1) + (tile.Y - 1) * tileCount.X + channelId * channelOffset;
                        // The time point is written zero-based.
                        outputStream.WriteLine(FormattableString.Invariant($"{tileId};{timePoint - 1};({position.X}, {position.Y}, {position.Z})"));
                    }
                }
            }
            catch (Exception ex)
            {
                return $"Error writing for {alignmentName} at time point {timePoint} and view {viewId}: {ex.Message}";
            }
        }

        return null;
    }   
}
