/*
 * Tests the shared post-processing helpers on small in-memory data: the FFT helpers and a phase
 * correlation built from them, regridding, extending and trimming of tiles, and the enable, save,
 * cancel and error rules of the step settings editor. The tiling tests share one 10x9, 16-bit
 * dataset of four tiles. Each pixel's value encodes its own global coordinates, so a misplaced
 * pixel shows up in the failure message. Tile images come back as tasks. The Run helper at the end
 * executes a task's prerequisites recursively before the task itself and passes their data in as
 * successful results.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using ImageIO.Models;
using PostProcessingCommon.Models.Settings;
using PostProcessingCommon.Services.ExtendedTileImageProvider;
using PostProcessingCommon.Services.ExtendedTileImageProvider.Utilities;
using PostProcessingCommon.Services.RetiledImageProvider;
using PostProcessingCommon.Services.TrimmedTileImageProvider;
using PostProcessingCommon.UI.ProcessingSteps;
using PostProcessingCommon.Utilities;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.UI.Core;
using Xunit;

namespace PostProcessing.Tests;

public class PostProcessingCommonTests
{
    #region MKLUtils

    [Fact]
    public void MKLUtils_FFTsGiveTheImageBack_AndPhaseCorrelationPeaksAtTheShift()
    {
        // The row stride of the FFT layout can be wider than the width; the loops below skip
        // columns from w to stride as padding, so an odd width like 11 exercises them. bpp 2 makes
        // the pixels 16-bit.
        const int w = 11, h = 10, d = 6, bpp = 2;
        var stride = MKLUtils.GetFFTWidth(w);
        var a = new byte[w * h * d * bpp];
        new Random(7).NextBytes(a);
        // b is a moved circularly by -(3, 2, 1): b(x, y, z) = a(x + 3, y + 2, z + 1).
        var b = new byte[a.Length];
        for (var z = 0; z < d; z++)
            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                    Array.Copy(a, ((((z + 1) % d * h) + (y + 2) % h) * w + (x + 3) % w) * bpp, b, ((z * h + y) * w + x) * bpp, bpp);
        // Both buffers use the padded float layout, which holds h rows of stride floats per plane;
        // the 2D slice and the peak decoding below rely on that.
        var fa = new float[MKLUtils.GetFFTImage3DSize(w, h, d)];
        var fb = new float[fa.Length];
        MKLUtils.Image3DToFFTFormat(a, fa, w, h, d, bpp);
        MKLUtils.Image3DToFFTFormat(b, fb, w, h, d, bpp);

        // Round trips: the whole volume in 3D, its first plane in 2D; the pad columns are free.
        var volume = (float[])fa.Clone();
        // A null return means success, as with every transform call in this test.
        Assert.Null(MKLUtils.FFT3(volume, w, h, d, 0));
        Assert.Null(MKLUtils.IFFT3(volume, w, h, d, 2));
        // A range on an array makes a new array, so the 2D round trip works on a copy of plane 0
        // and leaves fa untouched for the phase correlation.
        var plane = fa[..(stride * h)];
        Assert.Null(MKLUtils.FFT2(plane, w, h));
        // Makes sure the forward transform changed the data, so the round-trip comparison below
        // cannot pass trivially.
        Assert.NotEqual(fa[0], plane[0]);
        Assert.Null(MKLUtils.IFFT2(plane, w, h));
        for (var i = 0; i < fa.Length; i++)
        {
            // Pad columns may hold anything after a transform, so only real pixel columns are
            // compared.
            if (i % stride >= w) continue;
            Assert.Equal(fa[i], volume[i], 0.05f);
            if (i < plane.Length) Assert.Equal(fa[i], plane[i], 0.05f);
        }
        // Back to pixels, which the transforms only miss by a little either way.
        var pixels = new byte[a.Length];
        MKLUtils.FFTFormatToImage3D(volume, pixels, w, h, d, bpp);
        // The exact original bytes must come back, so the float error of the round trip stays too
        // small to change a pixel.
        Assert.Equal(a, pixels);
        // Only plane 0's bytes are rewritten from the 2D result, so the whole array matches again
        // only if that plane converts back exactly.
        MKLUtils.FFTFormatToImage2D(plane, pixels.AsSpan(0, w * h * bpp), w, h, bpp);
        Assert.Equal(a, pixels);

        // Phase correlation as the view and tile alignment compute it.
        var norms = new float[fa.Length];
        Assert.Null(MKLUtils.FFT3(fa, w, h, d));
        Assert.Null(MKLUtils.FFT3(fb, w, h, d));
        // norms is reused as scratch for both calls; both spectra are normalised before the
        // cross-power product.
        MKLUtils.Normalize(fa, norms, 1e-6f);
        MKLUtils.Normalize(fb, norms, 1e-6f);
        // The product goes into fb, which the inverse transform turns into the correlation volume.
        MKLUtils.MultiplyByConjugate(fa, fb, fb);
        Assert.Null(MKLUtils.IFFT3(fb, w, h, d));
        // The search for the peak excludes pad columns, which could otherwise hold the largest
        // value.
        var peak = Enumerable.Range(0, fb.Length).Where(i => i % stride < w).MaxBy(i => fb[i]);
        // Decodes the flat index with the padded stride: x = i % stride, y = i / stride % h, z = i
        // / (stride * h). The peak must land on the (3, 2, 1) that b was shifted by.
        Assert.Equal((3, 2, 1), (peak % stride, peak / stride % h, peak / (stride * h)));
        // A peak near 1 shows that the correlation went almost wholly into one voxel.
        Assert.True(fb[peak] > 0.9f);
    }

    #endregion

    #region Retiling, extend and trim

    /// <summary>
    /// Tiles of 6 over 10x9 pixels leave a second column 10 - 6 = 4 wide and a second row 9 - 6 = 3
    /// high. Margin is the border that the extend step adds.
    /// </summary>
    private const int TileSize = 6, TotalWidth = 10, TotalHeight = 9, Margin = 2;

    /// <summary>
    /// Pixel value of the test dataset at (x, y): different everywhere and readable when it fails.
    /// </summary>
    private static byte[] Pixels(int x0, int y0, int width, int height)
    {
        var data = new byte[width * height * 2];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                BitConverter.TryWriteBytes(data.AsSpan((y * width + x) * 2), (ushort)(1 + x0 + x + 100 * (y0 + y)));
        return data;
    }

    /// <summary>
    /// Every test tile has the same time point, profile "SP" and position "Pos1"; only the tile id
    /// varies.
    /// </summary>
    private static DatasetPosition Tile(int x, int y) => new(1, "SP", "Pos1", (x, y), 1, 1, 0);

    [Fact]
    public void RetiledImageProvider_RegridsContiguousTilesAndKeepsEveryPixel()
    {
        var source = ContiguousTiles();
        // Regridding to tiles of 4 gives ceil(10 / 4) = 3 by ceil(9 / 4) = 3 tiles; the total size
        // stays 10x9.
        var retiled = new RetiledImageProvider(source, 4);

        Assert.True(retiled.DatasetSize.HasContiguousTiles);
        Assert.Equal(new Vector2I(3, 3), retiled.DatasetSize.GetTileCount("Pos1", "SP"));
        foreach (var tileId in retiled.DatasetSize.GetTileIds("Pos1", "SP"))
        {
            var size = retiled.GetImageMetadata(Tile(tileId.X, tileId.Y))!.ImageSize;
            Assert.Equal((4, 10, 9), (size.StandardTileSize, size.TotalWidth, size.TotalHeight));
            // Tile ids start at 1, so tile (3, 3) starts at pixel (8, 8).
            var x0 = (tileId.X - 1) * 4;
            var y0 = (tileId.Y - 1) * 4;
            // Edge tiles are cut at the border: tile (3, 3) is 10 - 8 = 2 wide and 9 - 8 = 1 high.
            Assert.Equal((Math.Min(4, 10 - x0), Math.Min(4, 9 - y0)), (size.Width, size.Height));
            // The pixels must match the dataset at the new origin, so no source pixel is lost or
            // shifted across the old tile seams.
            Assert.Equal(Pixels(x0, y0, size.Width, size.Height), Run(retiled.GetImage(Tile(tileId.X, tileId.Y))!));
        }

        // The source's own tile size passes its tiles through.
        Assert.Equal(source.GetImage(Tile(2, 2))!.Id, new RetiledImageProvider(source, TileSize).GetImage(Tile(2, 2))!.Id);
    }

    [Fact]
    public void ExtendedThenTrimmedTile_HasTheNeighboursInTheMarginAndGivesTheTileBack()
    {
        var source = ContiguousTiles();
        foreach (var tileId in source.DatasetSize.GetTileIds("Pos1", "SP"))
        {
            var position = Tile(tileId.X, tileId.Y);
            var metadata = source.GetImageMetadata(position)!;
            // The extended size comes from the tile's size, stage coordinates and voxel size; the
            // coordinates returned with it are not needed here.
            var (extendedSize, _) = ExtendedTileUtils.GetExtendedImageSizeAndCoordinates(metadata.ImageSize,
                metadata.Coordinates, metadata.VoxelXSize, tileId, Margin);
            var extended = new GetExtendedTileTask(source, position, Margin, extendedSize);
            // The trim task takes the extend task as its prerequisite, so Run executes the
            // extension first.
            var trimmed = new GetTrimmedTileTask(extended, extendedSize, position, Margin, metadata.ImageSize);

            // The extended tile is the dataset's region from the margin before the tile to the
            // margin after it, clipped at the dataset's edges.
            var x0 = (tileId.X - 1) * TileSize - (tileId.X > 1 ? Margin : 0);
            var y0 = (tileId.Y - 1) * TileSize - (tileId.Y > 1 ? Margin : 0);
            Assert.Equal((Math.Min(TotalWidth, tileId.X * TileSize + Margin) - x0, Math.Min(TotalHeight, tileId.Y * TileSize + Margin) - y0),
                (extendedSize.Width, extendedSize.Height));
            Assert.Equal(Pixels(x0, y0, extendedSize.Width, extendedSize.Height), Run(extended));
            // Trimming the margin off again must give exactly the source tile.
            Assert.Equal(Run(source.GetImage(position)!), Run(trimmed));
        }
    }

    /// <summary>
    /// A contiguous 2x2-tile, 16-bit dataset of 10x9 pixels in tiles of 6, held in memory.
    /// </summary>
    private static MemoryImageProvider ContiguousTiles() => new(
        from y in new[] { 1, 2 }
        from x in new[] { 1, 2 }
        let metadata = TestSupport.Metadata(x == 1 ? TileSize : TotalWidth - TileSize, y == 1 ? TileSize : TotalHeight - TileSize, 1, 1, (x, y), (2, 2), contiguous: true)
        select metadata with { ImageSize = metadata.ImageSize with { StandardTileSize = TileSize, TotalWidth = TotalWidth, TotalHeight = TotalHeight } },
        (p, m) => MemoryMarshal.Cast<byte, ushort>(Pixels((p.TileId.X - 1) * TileSize, (p.TileId.Y - 1) * TileSize, m.ImageSize.Width, m.ImageSize.Height)).ToArray());

    #endregion

    #region Step settings editor

    [Fact]
    public void ProcessingStepSettingsViewModel_EditsEnabledSavesAndCancels()
    {
        var model = new StepSettings { Enabled = true };
        var viewModel = new StepViewModel(model, new BaseEditionViewModel());
        // Update is called first so that EnabledEdit reflects the model.
        viewModel.Update();
        Assert.True(viewModel.EnabledEdit);

        // Editing only marks the editor dirty; the model changes only on Save.
        viewModel.EnabledEdit = false;
        Assert.True(viewModel.IsDirty);
        Assert.True(model.Enabled);
        viewModel.Save();
        Assert.False(model.Enabled);
        Assert.False(viewModel.IsDirty);

        // Cancel reverts the edit to the last saved value, false, and leaves the model as it is.
        viewModel.EnabledEdit = true;
        viewModel.Cancel();
        Assert.False(viewModel.EnabledEdit);
        Assert.False(viewModel.IsDirty);
        Assert.False(model.Enabled);
    }

    [Fact]
    public void ProcessingStepSettingsViewModel_DisabledStepIgnoresItsChildEditorsErrors()
    {
        // The child always reports an error, so the step has errors while it is enabled.
        var viewModel = new StepViewModel(new StepSettings { Enabled = true }, new FailingEditor());
        viewModel.Update();
        Assert.True(viewModel.HasErrors);

        // Switching the step off must make the child's errors stop counting.
        viewModel.EnabledEdit = false;
        Assert.False(viewModel.HasErrors);
    }

    private sealed class StepSettings : ProcessingStepSettings
    {
        /// <summary>
        /// Clone keeps the one setting this test type has.
        /// </summary>
        public override object Clone() => new StepSettings { Enabled = Enabled };
    }

    /// <summary>
    /// A step editor with one child editor shown under "Child", registered as the steps do.
    /// </summary>
    private sealed class StepViewModel : ProcessingStepSettingsViewModel<StepSettings>
    {
        public StepViewModel(StepSettings model, BaseEditionViewModel child)
            : base(model)
        {
            // EnabledEdit is registered with the child's name as an input, as the steps register
            // it.
            RegisterProperty(nameof(EnabledEdit), inputs: ["Child"]);
            RegisterChildEditor(child, "Child", "The child has errors.");
        }
    }

    private sealed class FailingEditor : BaseEditionViewModel
    {
        public FailingEditor()
        {
            // The validator returns a message whatever the value, and validating at once puts the
            // error in place before any edit.
            RegisterProperty("Value", () => "Always wrong.");
            ValidateProperty("Value");
        }
    }

    #endregion

    /// <summary>
    /// Runs a task after its prerequisites, as the orchestrator does, and gives its data.
    /// </summary>
    private static byte[] Run(ITask task) => (byte[])task.Execute(
        task.Prerequisites.Select(p => new DetailedTaskResult(TaskResult.Success(Run(p)))).ToImmutableList(),
        1, new MemoryManager(1 << 20), CancellationToken.None).Data!;
}
