/*
 * Defines result records for view shifts, pairwise tile shifts and tile positions, and a window
 * whose three list-box selection handlers turn the selected record into a tile id for the view
 * model's SetDisplayedTile. The view model is held in a dependency property, so it can be set
 * through binding. Each handler does nothing when the selected item is missing or of another type,
 * or when no view model is set.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using AlignmentStep.Models;
using SoftwareCommon.Models.Math;

namespace PostProcessingImageViewer.UI.AlignmentExtension;

[SuppressMessage("ReSharper", "NotAccessedPositionalProperty.Global")]
public record ViewShiftResult(Vector2I TileId, ImageShift ShiftResult);
[SuppressMessage("ReSharper", "NotAccessedPositionalProperty.Global")]
public record PairwiseTileShiftResult(Vector2I TileId1, Vector2I TileId2, ImageShift ShiftResult);
[SuppressMessage("ReSharper", "NotAccessedPositionalProperty.Global")]
public record TilePositionResult(Vector2I TileId, Vector3D Position, string ViewSwitchZ);

public partial class AlignmentResultsWindow : Window
{
   /// <summary>
   /// Registered without metadata, so the default value is null and no change callback runs when
   /// the view model is replaced.
   /// </summary>
   public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
      nameof(ViewModel),
      typeof(AlignmentExtensionViewModel),
      typeof(AlignmentResultsWindow));

   public AlignmentResultsWindow()
   {
      InitializeComponent();
   }
   
   public AlignmentExtensionViewModel? ViewModel
   {
      get => (AlignmentExtensionViewModel?)GetValue(ViewModelProperty);
      set => SetValue(ViewModelProperty, value);
   }

   private void ViewsListBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
   {
      // Clearing the selection yields a null item, which the pattern check below filters out, so
      // no tile change is requested.
      var selectedViewShiftResult = (sender as ListBox)?.SelectedItem as ViewShiftResult;
      if (selectedViewShiftResult?.TileId is { } selectedTileId)
      {
         ViewModel?.SetDisplayedTile(selectedTileId);
      }
   }
   
   private void TilePairsListBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
   {
      // The items are the selected tile's pairs; the displayed tile moves to the pair's other tile.
      var selectedTileShiftResult = (sender as ListBox)?.SelectedItem as PairwiseTileShiftResult;
      if (selectedTileShiftResult?.TileId2 is { } selectedTileId)
      {
         ViewModel?.SetDisplayedTile(selectedTileId);
      }
   }
   
   private void TilePositions_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
   {
      var selectedTilePositionResult = (sender as ListBox)?.SelectedItem as TilePositionResult;
      if (selectedTilePositionResult?.TileId is { } selectedTileId)
      {
         ViewModel?.SetDisplayedTile(selectedTileId);
      }
   }
}
