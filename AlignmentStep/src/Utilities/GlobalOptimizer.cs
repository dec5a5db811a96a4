using AlignmentStep.Models;
using AlignmentStep.Models.Settings;
using ImageIO.Models;
using ImageIO.Services.ImageProviders;
using ImageIO.Utilities;
using SoftwareCommon.Models.Math;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace AlignmentStep.Utilities;

/// <summary>
/// Performs global optimization of tile alignments and view alignments.
/// </summary>
public static class GlobalOptimizer
{
    /// <summary>
    /// For every time point, runs the following steps in order: filter the shifts, build a spanning
    /// tree, place the tiles, correct the offset between views, then store the results. Each step
    /// uses the positions produced by the previous one.
    /// </summary>
    public static void Optimize(
        GlobalOptimizationSettings settings,
        IImageProvider imageProvider,
        AlignmentResult alignmentResult,
        string settingsProfile,
        string position)
    {
        //Get tile Ids in the dataset.
        var tileIds = imageProvider.DatasetSize.GetTileIds(position, settingsProfile);
        int viewCount = imageProvider.DatasetSize.GetViewCount(settingsProfile);

        for (int t = 1; t <= imageProvider.DatasetSize.TimePointCount; t++)
        {
            //Create a pairwise tile shift dictionary from the alignment result 
            //Keys are (tx,ty,v) terms, where tx, ty are the first and second
            //tile IDs, and v is the view ID, which starts at 1.
            //Tiles are ordered by tx first, then ty second.
            var pairwiseShifts = BuildPairwiseShifts(alignmentResult, t, viewCount, settings.MinTileCorrelation);

            //Generate the MST from the tile shifts and tile Ids to determine which
            //overlapping tiles are connected to each other. Connected tiles will be the same
            //object on the stage. Connected tile will remain aligned.
            GenerateMST(pairwiseShifts, tileIds, viewCount, out var connectedTiles, out var tileToLinks);

            //Resolve the tile positions within connected tile from the MST.
            //This process chooses an arbitrary tile from a set of connected tiles, and then
            //recursively adds the shift between the chosen tile and its neighbor as the
            //original position plus the shift.
            var curTilePositions = ResolveTilePositions(imageProvider, t, settingsProfile, position, pairwiseShifts, connectedTiles, tileToLinks);

            //Correct for any global shift between the views.
            curTilePositions = ApplyViewShifts(curTilePositions, alignmentResult, t, settings.MinViewCorrelation);

            //Store the tile positions
            StoreTilePositions(alignmentResult, t, curTilePositions, viewCount);

            //Store the view switch z positions
            StoreViewSwitchZ(imageProvider, alignmentResult, t, settingsProfile, position, curTilePositions, viewCount);
        }
    }

    //builds the tests shifts dictionary for the time point and view count
    private static Dictionary<((int tx, int ty, int v) tile1, (int tx, int ty, int v) tile2), ImageShift> BuildPairwiseShifts(AlignmentResult alignmentResult, int timePoint, int viewCount, double minCorrelation)
    {
        //builds the tests shifts dictionary for the time point and view count
        Dictionary<((int tx, int ty, int v) tile1, (int tx, int ty, int v) tile2), ImageShift> pairwiseShifts = [];

        //For views v0, v1, ...
        for (int view = 1; view <= viewCount; view++)
        {
            // A view with no pairwise shifts contributes no links, so each of its tiles stays in
            // its own set.
            var tileShifts = alignmentResult.GetPairwiseTileShifts(timePoint, view);
            if (tileShifts != null)
            {
                foreach (var ((tileId1, tileId2), shift) in tileShifts)
                {
                    //Shifts below the minimum correlation are ignored.
                    if (shift.Confidence < minCorrelation)
                    {
                        continue;
                    }

                    var key = ((tileId1.X, tileId1.Y, view), (tileId2.X, tileId2.Y, view));
                    // If the same pair appears twice, the later shift replaces the earlier one.
                    pairwiseShifts[key] = shift;
                }
            }
        }

        return pairwiseShifts;
    }

    //Generate MST from tile shifts
    private static void GenerateMST(
        Dictionary<((int tx, int ty, int v) tile1, (int tx, int ty, int v) tile2), ImageShift> pairwiseShifts,
        IImmutableList<Vector2I> tileIds,
        int viewCount,
        out List<HashSet<(int tx, int ty, int v)>> connectedTiles,
        out Dictionary<(int tx, int ty, int v), List<(int tx, int ty, int v)>> tileToLinks)
    {
        //sort
        List<KeyValuePair<((int tx, int ty, int v) tile1, (int tx, int ty, int v) tile2), ImageShift>> sortedShifts =
            pairwiseShifts.OrderBy(kvp => -kvp.Value.Confidence).ToList();

        //Most highly correlated tile is first, etc.

        var setIdToTiles = new Dictionary<int, HashSet<(int tx, int ty, int v)>>();
        // Each tile maps to the id of the set that holds it. This is a union-find without path
        // compression, so merging means relabelling every member of one set.
        var tileToSetMap = new Dictionary<(int tx, int ty, int v), int>();
        tileToLinks = [];

        //build initial structures from tileIds
        for (int tileIndex = 0; tileIndex < tileIds.Count; tileIndex++)
        {
            for (int v = 1; v <= viewCount; v++)
            {
                // Every (tile, view) pair gets a unique starting id. Example: with 2 views, tile
                // index 3 and view 2 give 3*2+1 = 7.
                int initialSetId = (tileIndex * viewCount + (v - 1));
                var tile = (tileIds[tileIndex].X, tileIds[tileIndex].Y, v);

                //every tile starts out in its own link set. Keys are totally arbitrary, are just
                //smallish ints that best not overlap with X or Y
                setIdToTiles[initialSetId] = [tile];

                //Map the tile to its Id.
                tileToSetMap[tile] = initialSetId;

                //Ever tile has an empty set of links.
                tileToLinks[tile] = [];
            }
        }

        //process shifts in descending order of correlation
        foreach (var shift in sortedShifts)
        {
            var (tile1, tile2) = shift.Key;
            // An exception is thrown if a shift names a tile or view that is not in tileIds.
            int setId1 = tileToSetMap[tile1];
            int setId2 = tileToSetMap[tile2];

            //If the tiles are in different link sets.
            if (setId1 != setId2)
            {
                //'move' all the tiles in setId2 into setId1
                foreach (var otherTile in setIdToTiles[setId2])
                {
                    setIdToTiles[setId1].Add(otherTile);
                    tileToSetMap[otherTile] = setId1;
                }

                //setId2 no longer exists. setId1 is now the master set.
                setIdToTiles.Remove(setId2);

                //tile1 and tile2 are now connected to each other
                tileToLinks[tile1].Add(tile2);
                // The links are recorded in both directions so the tree can be walked from any
                // pivot.
                tileToLinks[tile2].Add(tile1);
            }
        }

        //The tiles that aren't connected to each other.
        //Equivalent to getting all the values of the dictionary
        connectedTiles = setIdToTiles.Select(x => x.Value).ToList();
    }

    //Resolved the tile positions with a connected set of tiles
    private static Dictionary<(int tx, int ty, int v), Vector3D> ResolveTilePositions(
        IImageProvider imageProvider,
        int timePoint, string settingsProfile, string position,
        Dictionary<((int tx, int ty, int v) tile1, (int tx, int ty, int v) tile2), ImageShift> pairwiseShifts,
        List<HashSet<(int tx, int ty, int v)>> connectedTiles,
        Dictionary<(int tx, int ty, int v), List<(int tx, int ty, int v)>> tileToLinks)
    {
        //Get the initial tile positions from the image provider
        Dictionary<(int tx, int ty, int v), Vector3D> origTilePositions = [];
        foreach (var tileSet in connectedTiles)
        {
            foreach (var tile in tileSet)
            {
                DatasetPosition datasetPosition = new(timePoint, settingsProfile, position, new Vector2I(tile.tx, tile.ty), 1, tile.v, null);
                // Every tile needs metadata coordinates. A missing entry stops the whole
                // optimization.
                ImageMetadata? metadata = imageProvider.GetImageMetadata(datasetPosition) ?? throw new Exception($"No metadata found for tile {tile}.");
                origTilePositions[tile] = metadata.Coordinates!;
            }
        }

        //Loops through them, chooses an arbitrary tile in the set as the origin point, then recursively
        //adds the shift.
        Dictionary<(int tx, int ty, int v), Vector3D> curTilePositions = [];
        foreach (var tileSet in connectedTiles)
        {
            //the representative tile.
            var pivotTile = tileSet.First();

            //it's position is the original position.
            curTilePositions[pivotTile] = origTilePositions[pivotTile];

            // A tile on its own has no links, so it keeps its stage position.
            if (tileSet.Count == 1)
            {
                continue;
            }

            //Add all the linked tiles.
            var queue = new Queue<((int tx, int ty, int v) tile1, (int tx, int ty, int v) tile2)>();
            foreach (var neighbor in tileToLinks[pivotTile])
            {
                queue.Enqueue((pivotTile, neighbor));
            }

            //for each shift, starting with the pivot tile, then moving on to the tiles that
            //overlap with the pivot tile.
            while (queue.Count > 0)
            {
                var (tile1, tile2) = queue.Dequeue();

                //the difference between the original positions of the tiles.
                var posShift = origTilePositions[tile2] - origTilePositions[tile1];

                //retrieves the shift between the tiles, whether specified in forward or backwards order.
                Vector3D imageShift;
                // A shift is stored only in the direction it was measured, so the reverse
                // direction uses the negated shift.
                if (pairwiseShifts.TryGetValue((tile1, tile2), out ImageShift ims))
                {
                    imageShift = ims.Shift;
                }
                else if (pairwiseShifts.TryGetValue((tile2, tile1), out ims))
                {
                    imageShift = new Vector3D(-ims.X, -ims.Y, -ims.Z);
                }
                else
                {
                    throw new Exception($"No shift between tiles {tile1} and {tile2}.");
                }

                //the original position of tile1
                Vector3D tile1Pos = curTilePositions[tile1];

                //the new position of tile2 is the original position of tile1 + the change in position + the tile shift.
                curTilePositions[tile2] = tile1Pos + posShift + imageShift;

                //remove the links between tile1 and tile2
                tileToLinks[tile1].Remove(tile2);
                // Each link is removed once it has been used, so the walk never returns to a tile
                // it has already placed. This consumes tileToLinks, so the dictionary cannot be
                // reused after this point.
                tileToLinks[tile2].Remove(tile1);

                //enqueue all the tiles that overlap with tile2 ("attaching" them to tile2)
                foreach (var neighbor in tileToLinks[tile2])
                {
                    queue.Enqueue((tile2, neighbor));
                }
            }
        }

        //restores the 'center of drift' in each tile set, since positions have drifted by
        //an arbitrary amount.
        var origTileSetCenters = ComputeConnectedTileCenters(connectedTiles, origTilePositions);
        // Centers are taken from each set's bounding box, not its mean. Example: x values of 0, 1
        // and 10 give a center of 5.
        var curTileSetCenters = ComputeConnectedTileCenters(connectedTiles, curTilePositions);
        for (int tileSetIndex = 0; tileSetIndex < connectedTiles.Count; tileSetIndex++)
        {
            //Works for each tile set.
            var origCenter = origTileSetCenters[tileSetIndex];
            var curCenter = curTileSetCenters[tileSetIndex];

            //the difference between orig and cur.
            var posDiff = origCenter - curCenter;

            //correct the cur position by the difference.
            foreach (var tile in connectedTiles[tileSetIndex])
            {
                var curPos = curTilePositions[tile];
                // Moving the whole set keeps the relative positions unchanged and puts the set's
                // bounding-box center back at the stage position.
                curTilePositions[tile] = curPos + posDiff;
            }
        }

        //The tile positions
        return curTilePositions;
    }

    //Computes the centers of a connected array of tiles. Used for resetting drift of aligned tiles.
    private static List<Vector3D> ComputeConnectedTileCenters(
        List<HashSet<(int tx, int ty, int v)>> connectedTiles,
        Dictionary<(int tx, int ty, int v), Vector3D> tileToPosition)
    {
        List<Vector3D> tileSetCenters = [];

        foreach (var tileSet in connectedTiles)
        {
            //Compute the minimum and maximum of the set

            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double minZ = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            double maxZ = double.MinValue;

            foreach (var tile in tileSet)
            {
                var position = tileToPosition[tile];
                minX = Math.Min(minX, position.X);
                minY = Math.Min(minY, position.Y);
                minZ = Math.Min(minZ, position.Z);
                maxX = Math.Max(maxX, position.X);
                maxY = Math.Max(maxY, position.Y);
                maxZ = Math.Max(maxZ, position.Z);
            }

            double centerX = (minX + maxX) / 2;
            double centerY = (minY + maxY) / 2;
            double centerZ = (minZ + maxZ) / 2;
            tileSetCenters.Add(new Vector3D(centerX, centerY, centerZ));
        }
        return tileSetCenters;
    }

    private static Dictionary<(int tx, int ty, int v), Vector3D> ApplyViewShifts(
     Dictionary<(int tx, int ty, int v), Vector3D> curTilePositions,
     AlignmentResult alignmentResult,
     int timePoint,
     double minCorrelation)
    {
        var viewShifts = alignmentResult.GetViewShifts(timePoint);
        // With no view shifts, positions are returned unchanged, which also covers data with a
        // single view.
        if (viewShifts == null || viewShifts.Count == 0)
        {
            //No shifts
            return curTilePositions;
        }

        //The key here is the coordinate of any view 1 tilem viewshift, and the confidence.
        SortedSet<(double coord, double confidence)> viewShiftXShifts = new(CoordConfidenceComparer);
        // The comparer looks only at the coordinate, so a second shift with an equal coordinate is
        // merged into the existing entry by adding its confidence.
        SortedSet<(double coord, double confidence)> viewShiftYShifts = new(CoordConfidenceComparer);
        SortedSet<(double coord, double confidence)> viewShiftZShifts = new(CoordConfidenceComparer);

        foreach (var (tileId, imageShift) in viewShifts)
        {
            if (imageShift.Confidence >= minCorrelation)
            {
                //The change in coordinates apparent from view1 to view0.
                var viewDiff = curTilePositions[(tileId.X, tileId.Y, 2)] - curTilePositions[(tileId.X, tileId.Y, 1)];

                //the portion of the view shift unexplained by change in view2 to view1 is the switch point.
                var shift = imageShift.Shift - viewDiff;

                //The tuple for the switchshift.
                AddWeightedCoord(viewShiftXShifts, shift.X, imageShift.Confidence);
                AddWeightedCoord(viewShiftYShifts, shift.Y, imageShift.Confidence);
                AddWeightedCoord(viewShiftZShifts, shift.Z, imageShift.Confidence);
            }
        }

        // All three sets receive the same entries, so checking X alone is enough to tell whether
        // any shift passed the threshold.
        if(viewShiftXShifts.Count == 0)
        {
            return curTilePositions;
        }

        //Compute the correction, a global shift between one view and the next.
        double correctionX = ComputeWeightedMedianCoord(viewShiftXShifts);
        double correctionY = ComputeWeightedMedianCoord(viewShiftYShifts);
        double correctionZ = ComputeWeightedMedianCoord(viewShiftZShifts);
        var correction = new Vector3D(correctionX, correctionY, correctionZ);

        Dictionary<(int tx, int ty, int v), Vector3D> adjustedCurTilePositions = [];

        //Apply the correction, but only for the 'first' (origin) view, and half the correction so the
        //range of correction is centered on the origin.
        foreach (var ((ux, uy, v), pos) in curTilePositions)
        {
            if(v == 1)
            {
                // Each view moves by half the correction in opposite directions, so the gap
                // between views changes by the full correction while their midpoint stays fixed.
                adjustedCurTilePositions[(ux, uy, v)] = pos - (correction / 2);    
            }
            else
            {
                adjustedCurTilePositions[(ux, uy, v)] = pos + (correction / 2);
            }
        }

        return adjustedCurTilePositions;
    }

    /// <summary>
    /// Compares two (coord, confidence) tuples based on their coord values.
    /// Used for sorting by coordinates.
    /// </summary>
    private static readonly IComparer<(double coord, double confidence)> CoordConfidenceComparer = Comparer<(double, double)>.Create((k1, k2) =>
        k1.Item1.CompareTo(k2.Item1));

    //Adds a coordinate, summing the confidence into any entry with the same coordinate.
    private static void AddWeightedCoord(SortedSet<(double coord, double confidence)> values, double coord, double confidence)
    {
        if (values.TryGetValue((coord, 0), out var existing))
        {
            values.Remove(existing);
            confidence += existing.confidence;
        }
        values.Add((coord, confidence));
    }

    /// <summary>
    /// Interpolates between the two coordinates that straddle half of the total weight. Example:
    /// (0, w1) and (10, w1) give half weight 1. The cumulative weight reaches 1 at the first value,
    /// which returns 0. The values (0, 1), (10, 3) give half weight 2, a fraction of (2-1)/3, and a
    /// result of 3.33. If all confidences are zero, the first coordinate is returned.
    /// </summary>
    private static double ComputeWeightedMedianCoord(SortedSet<(double coord, double confidence)> values)
    {
        //Sum the weights (confidences)
        double totalWeight = 0;
        foreach (var (_, confidence) in values)
        {
            totalWeight += confidence;
        }

        double halfWeight = totalWeight / 2.0;
        double cumulativeWeight = 0;
        double prevCoord = double.NaN;
        double prevCumulativeWeight = 0;

        foreach (var (coord, confidence) in values)
        {
            //cumulative weight always increases. When it's > half of the total weight, we're at the median.
            cumulativeWeight += confidence;

            // The input is sorted by coordinate, so the first point where the cumulative weight
            // reaches half the total is the median.
            if (cumulativeWeight >= halfWeight)
            {
                //there is no lower median, it must be this one.
                if (double.IsNaN(prevCoord))
                {
                    return coord;
                }

                //weighted mean
                double needed = halfWeight - prevCumulativeWeight;
                double total = cumulativeWeight - prevCumulativeWeight;
                double fraction = needed / total;
                return prevCoord * (1.0 - fraction) + coord * fraction;
            }

            prevCoord = coord;
            prevCumulativeWeight = cumulativeWeight;
        }

        // This line is reached only when the set is empty or the weights include NaN. Callers make
        // sure the set is not empty.
        throw new Exception("Should not happen.");
    }

    private static void StoreTilePositions(AlignmentResult alignmentResult, int timePoint, Dictionary<(int tx, int ty, int v), Vector3D> tileToPosition, int viewCount)
    {
        //Group by the view
        var viewTilePositions = new Dictionary<int, Dictionary<Vector2I, Vector3D>>();
        foreach (var (key, position) in tileToPosition)
        {
            var (tx, ty, v) = key;
            if (!viewTilePositions.ContainsKey(v))
            {
                viewTilePositions[v] = [];
            }

            viewTilePositions[v][new Vector2I(tx, ty)] = position;
        }

        //For each view, add the tile positions to the alignment result
        foreach (var (viewId, tilePositions) in viewTilePositions)
        {
            alignmentResult.AddTilePositions(timePoint, viewId, tilePositions.ToImmutableDictionary());
        }

        // With several views, this stores the midpoint in z between the views. StoreViewSwitchZ
        // runs afterwards for the same time point and stores its own switch z values.
        if (viewCount != 1)
        {
            //Store the view switch positions for different views.
            ImmutableDictionary<Vector2I, double>.Builder viewSwitchPositions = ImmutableDictionary.CreateBuilder<Vector2I, double>();
            foreach (var (tileId, position) in tileToPosition)
            {
                var (tx, ty, v) = tileId;
                if (v == 1)
                {
                    //For each view1 tile, we get the matching view 2 tile and average the z coords of both
                    //to get the artificial switching position of the two views, which is the midpoint where they are aligned.
                    var otherPosition = tileToPosition[(tx, ty, 2)];
                    double z = (position.Z + otherPosition.Z) / 2;
                    viewSwitchPositions[new Vector2I(tx, ty)] = z;
                }
            }

            alignmentResult.AddViewSwitchZ(timePoint, viewSwitchPositions.ToImmutable());
        }
    }

    /// <summary>
    /// Computes the actual z-switching position for the tile. This should remove issues with blocks not being able to join together,
    /// and will require less interpolation on the block overlaps.
    /// </summary>
    private static void StoreViewSwitchZ(
        IImageProvider imageProvider,
        AlignmentResult alignmentResult, 
        int timePoint, string settingsProfile, string position,
        Dictionary<(int tx, int ty, int v), Vector3D> tileToPosition,
        int viewCount)
    {
        if(viewCount == 1)
        {
            //nothing to do.
            return;
        }

        //Get the view1 position
        ImmutableDictionary<Vector2I, double>.Builder viewSwitchPositions = ImmutableDictionary.CreateBuilder<Vector2I, double>();

        foreach(var (tileId, tilePosition) in tileToPosition)
        {
            var (tx, ty, v) = tileId;
            if (v == 1)
            {
                //For each view1 tile, we get the matching view 2 tile and use the z offset between the views
                //to find the switching plane of the two views.
                var otherPosition = tileToPosition[(tx, ty, 2)];

                // The metadata is always read for view 1 of the tile, so the voxel size and stack
                // direction come from that view.
                ImageMetadata metadata = imageProvider.GetImageMetadata(new DatasetPosition(timePoint, settingsProfile, position, new Vector2I(tx, ty), 1, 1, null))!;

                // Converts the z offset between the views into planes. If the voxel size is
                // missing, 1.0 is used. The stack direction sets the sign. Example: an offset of 4
                // with a voxel size of 2 and a direction of 1 gives -2.
                double pixelZ = (otherPosition.Z - tilePosition.Z) / metadata.VoxelZSize.GetValueOrDefault(1.0) * -metadata.ZStackDirection;
                double switchingPlane = SwitchingPlaneUtils.GetSwitchingPlane(alignmentResult, timePoint, new Vector2I(tx, ty), pixelZ);

                double switchingZ = ImageGeometryUtils.GetPlaneZPosition(metadata, switchingPlane);

                viewSwitchPositions[new Vector2I(tx, ty)] = switchingZ;
            }
        }

        alignmentResult.AddViewSwitchZ(timePoint, viewSwitchPositions.ToImmutable());
    }

}
