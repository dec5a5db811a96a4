/*
 * Draws a clickable map of an image's tile layout: one toggle button per tile, separated by 1-unit
 * black lines, inside the TileGridContainer grid from the control template. Each button is checked
 * when its id equals CurrentTileId and enabled only when its id is in TileIds; both states come
 * from bindings. Clicking an unchecked tile sets CurrentTileId. The grid is sized to the image's
 * physical aspect ratio, capped by MaxSize and by 40 units per tile. The grid exists only after
 * the template is applied, so OnApplyTemplate performs the first build, and earlier TileCount
 * changes do nothing.
 */
using ImageIO.Models;
using ImageMetadata = ImageIO.Models.ImageMetadata;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Resources.Converters;
using System.Collections.Immutable;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace ImageViewer.UI.TileMiniMap;

/// <summary>
///     Interaction logic for TileMiniMapControl.xaml
/// </summary>
public partial class TileMiniMapControl
{
    #region Dependency Properties

    /// <summary>
    /// A metadata change only resizes the grid; the tile buttons are not rebuilt.
    /// </summary>
    public static readonly DependencyProperty ImageMetadataProperty =
        DependencyProperty.Register(nameof(ImageMetadata), typeof(ImageMetadata), typeof(TileMiniMapControl),
                                    new PropertyMetadata(OnImageMetadataChanged));

    /// <summary>
    /// Changing TileCount rebuilds every button and border, then resizes.
    /// </summary>
    public static readonly DependencyProperty TileCountProperty =
        DependencyProperty.Register(nameof(TileCount), typeof(Vector2I?), typeof(TileMiniMapControl),
                                    new PropertyMetadata(OnTileCountChanged));

    /// <summary>
    /// No callback is registered here. Each button's enabled binding reacts when a new list is
    /// assigned.
    /// </summary>
    public static readonly DependencyProperty TileIdsProperty =
        DependencyProperty.Register(nameof(TileIds), typeof(IImmutableList<Vector2I>), typeof(TileMiniMapControl));

    /// <summary>
    /// Read by each button's IsChecked binding and written by a tile click.
    /// </summary>
    public static readonly DependencyProperty CurrentTileIdProperty =
        DependencyProperty.Register(nameof(CurrentTileId), typeof(Vector2I), typeof(TileMiniMapControl));

    /// <summary>
    /// Changing MaxSize only resizes the existing grid.
    /// </summary>
    public static readonly DependencyProperty MaxSizeProperty =
        DependencyProperty.Register(nameof(MaxSize), typeof(int), typeof(TileMiniMapControl),
                                    new PropertyMetadata(OnMaxSizeChanged));

    #endregion

    #region Properties

    public ImageMetadata? ImageMetadata
    {
        get => (ImageMetadata?)GetValue(ImageMetadataProperty);
        set => SetValue(ImageMetadataProperty, value);
    }

    public Vector2I? TileCount
    {
        get => (Vector2I?)GetValue(TileCountProperty);
        set => SetValue(TileCountProperty, value);
    }

    public IImmutableList<Vector2I>? TileIds
    {
        get => (IImmutableList<Vector2I>?)GetValue(TileIdsProperty);
        set => SetValue(TileIdsProperty, value);
    }

    public Vector2I CurrentTileId
    {
        get => (Vector2I)GetValue(CurrentTileIdProperty);
        set => SetValue(CurrentTileIdProperty, value);
    }

    /// <summary>
    ///     Gets the maximum size of the control.
    /// </summary>
    public int MaxSize
    {
        get => (int)GetValue(MaxSizeProperty);
        set => SetValue(MaxSizeProperty, value);
    }

    #endregion

    #region Constants

    private static readonly Brush BorderColor = Brushes.Black;

    /// <summary>
    /// Must match the name of the Grid in the control template, or no tiles are built and no size
    /// is applied.
    /// </summary>
    private const string TileGridContainerName = "TileGridContainer";

    /// <summary>
    ///     Maximum tile size for control width/height
    /// </summary>
    private const int MaxTileSize = 40;

    /// <summary>
    /// Width of the fixed separator columns and rows between tiles.
    /// </summary>
    private const int BorderSize = 1;

    /// <summary>
    /// Ratios below 0.2, or above 5 (the limit's reciprocal, written out in the check), are
    /// replaced by 1, so extreme images get a square map.
    /// </summary>
    private const double AspectRatioLimit = 0.2;

    #endregion

    public TileMiniMapControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The grid lives in the template, so it is built once the template is applied.
    /// </summary>
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // The handler ignores its event args, so default is enough to force a build once the
        // template grid can be found.
        OnTileCountChanged(this, default);
    }

    private void UpdateSize()
    {
        if (ImageMetadata == null || TileCount == null)
        {
            return;
        }

        double imageWidth, imageHeight;
        // Extents are multiplied by the voxel sizes so the aspect ratio follows the physical
        // shape, not the pixel counts. Without contiguous tiles, the extent is the per-tile size
        // times the tile count.
        if (ImageMetadata.HasContiguousTiles)
        {
            imageWidth = ImageMetadata.ImageSize.TotalWidth * ImageMetadata.VoxelXSize;
            imageHeight = ImageMetadata.ImageSize.TotalHeight * ImageMetadata.VoxelYSize;
        }
        else
        {
            imageWidth = TileCount.Value.X * ImageMetadata.ImageSize.Width * ImageMetadata.VoxelXSize;
            imageHeight = TileCount.Value.Y * ImageMetadata.ImageSize.Height * ImageMetadata.VoxelYSize;
        }

        var aspectRatio = imageWidth / imageHeight;

        if (aspectRatio < AspectRatioLimit || aspectRatio > 5)
        {
            aspectRatio = 1;
        }

        // Example: TileCount (3, 2) with MaxSize 100 gives maxWidth min(100, 120) = 100 and
        // maxHeight min(100, 80) = 80. Aspect 2 fits as 100 × 50, while aspect 1 would need 100
        // tall and is cut to 80 × 80.
        var maxWidth  = Math.Min(MaxSize, TileCount.Value.X * MaxTileSize);
        var maxHeight = Math.Min(MaxSize, TileCount.Value.Y * MaxTileSize);

        var width  = (double)maxWidth;
        var height = maxWidth / aspectRatio;

        if (height > maxHeight)
        {
            height = maxHeight;
            width  = maxHeight * aspectRatio;
        }

        // Before the template is applied, the computed size is discarded. OnApplyTemplate reaches
        // this again through the tile rebuild.
        if (Template.FindName(TileGridContainerName, this) is not Grid grid)
        {
            return;
        }

        grid.Width  = width;
        grid.Height = height;
    }

    private static void OnImageMetadataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TileMiniMapControl control)
        {
            return;
        }

        control.UpdateSize();
    }

    private static void OnTileCountChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TileMiniMapControl control)
        {
            return;
        }

        if (control.Template.FindName(TileGridContainerName, control) is not Grid grid)
        {
            return;
        }

        // Old buttons, borders and definitions are removed first. A null TileCount therefore
        // leaves an empty grid.
        grid.Children.Clear();

        grid.ColumnDefinitions.Clear();
        grid.RowDefinitions.Clear();

        if (control.TileCount == null)
        {
            return;
        }

        // X tiles give 2X − 1 columns: star-sized tile columns at even indices and fixed separator
        // columns at odd indices. For 3 tiles that is columns 0, 2 and 4 for tiles and 1 and 3 for
        // separators.
        for (var i = 0; i < control.TileCount.Value.X; i++)
        {
            // cell for a tile
            grid.ColumnDefinitions.Add(new()
                                       {
                                           Width = new(1, GridUnitType.Star)
                                       });

            if (i != control.TileCount.Value.X - 1)
            {
                // between each tile there's also a border that we have to account for
                grid.ColumnDefinitions.Add(new()
                                           {
                                               Width = new(BorderSize)
                                           });
            }
        }

        for (var i = 0; i < control.TileCount.Value.Y; i++)
        {
            // cell for a tile
            grid.RowDefinitions.Add(new()
                                    {
                                        Height = new(1, GridUnitType.Star)
                                    });

            if (i != control.TileCount.Value.Y - 1)
            {
                // between each tile there's also a border that we have to account for
                grid.RowDefinitions.Add(new()
                                        {
                                            Height = new(BorderSize)
                                        });
            }
        }

        // Tile ids are 1-based, so tile (x, y) sits in column (x − 1) × 2 and row (y − 1) × 2. For
        // example, (2, 1) lands in column 2, row 0.
        for (var y = 1; y <= control.TileCount.Value.Y; y++)
        {
            for (var x = 1; x <= control.TileCount.Value.X; x++)
            {
                Vector2I id = (x, y);

                var tileButton = new ToggleButton
                                 {
                                     Tag          = id,
                                     Focusable    = false
                                 };

                Grid.SetColumn(tileButton, (x - 1) * 2);
                Grid.SetRow(tileButton, (y - 1) * 2);

                // currently selected
                tileButton.SetBinding(ToggleButton.IsCheckedProperty,
                                      new Binding(nameof(CurrentTileId))
                                      {
                                          Source    = control,
                                          Converter = new IsEqualConverter(),
                                          ConverterParameter = id,
                                          Mode      = BindingMode.OneWay
                                      });

                // only enabled if in the list
                var multiBinding = new MultiBinding
                                   {
                                       Converter = new IsInListConverter()
                                   };

                // With no path, this binding yields the id itself. The second binding updates when
                // a new TileIds list is assigned.
                multiBinding.Bindings.Add(new Binding
                                          {
                                              Source = id
                                          });

                multiBinding.Bindings.Add(new Binding(nameof(TileIds))
                                          {
                                              Source = control
                                          });

                tileButton.SetBinding(IsEnabledProperty, multiBinding);

                // Disabled buttons get no mouse input, so only tiles listed in TileIds can be
                // picked.
                tileButton.PreviewMouseDown += control.TileOnPreviewMouseDown;

                grid.Children.Add(tileButton);
            }
        }

        // Vertical separators fill the odd columns and span all 2Y − 1 rows. The next loop fills
        // the odd rows across all 2X − 1 columns.
        for (var x = 0; x < control.TileCount.Value.X - 1; x++)
        {
            var border = new Border
                         {
                             Background = BorderColor
                         };

            Grid.SetColumn(border, x * 2 + 1);
            Grid.SetRowSpan(border, control.TileCount.Value.Y * 2 - 1);

            grid.Children.Add(border);
        }

        for (var y = 0; y < control.TileCount.Value.Y - 1; y++)
        {
            var border = new Border
                         {
                             Background = BorderColor
                         };

            Grid.SetRow(border, y * 2 + 1);
            Grid.SetColumnSpan(border, control.TileCount.Value.X * 2 - 1);

            grid.Children.Add(border);
        }

        // Resizing is needed here because the tile count feeds both size caps.
        control.UpdateSize();
    }

    /// <summary>
    /// Handling the preview event keeps the ToggleButton from toggling itself, so checked state
    /// comes only from the CurrentTileId binding.
    /// </summary>
    private void TileOnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // prevent shit like style switching on mouse down
        e.Handled = true;

        if (sender is not ToggleButton toggleButton)
        {
            return;
        }

        // Clicking the current tile leaves CurrentTileId unchanged.
        if (toggleButton.IsChecked == true)
        {
            return; // don't allow click on checked tiles
        }

        if (toggleButton.Tag is not Vector2I id)
        {
            return;
        }

        // The new value re-evaluates every button's IsChecked binding, so the old tile unchecks
        // and this one checks.
        CurrentTileId = id;
    }

    private static void OnMaxSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TileMiniMapControl control)
        {
            return;
        }

        control.UpdateSize();
    }
}
