/*
 * Exposes the alignment results stored with the image shown in the viewer's selected display: view
 * shifts, pairwise tile shifts and tile positions, filtered by that display's time point, view and
 * selected tile. It can also swap the display's image provider for a shift preview. It tracks
 * whichever display the viewer has selected and listens to that display's changes. Source, profile
 * or position changes re-fetch the results through UpdateTargetImage, while time point and view
 * changes only rebuild the lists. A preview counts as active when the display's
 * FirstAlternativeProviderIdentifier equals a PreviewMode member name, and resetting puts the
 * source provider back.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using AlignmentStep.Models;
using AlignmentStep.Services.AlignedImageProvider;
using AlignmentStep.Services.ShiftPreviewImageProvider;
using ImageViewer.Models;
using ImageViewer.UI;
using PostProcessingImageViewer.Models;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Services;
using SoftwareCommon.UI.Core;

namespace PostProcessingImageViewer.UI.AlignmentExtension;

public class AlignmentExtensionViewModel : BaseViewModel
{
    /// <summary>
    /// Marks the reference channel's name in Channels; UpdateReferenceChannel strips it from every
    /// name before re-adding it, so the suffix never stacks or lingers on a former reference.
    /// </summary>
    private const string ReferenceChannelSuffix = " (reference)";

    private readonly ImageViewerViewModel _imageViewer;

    private ImageDisplayViewModel? _selectedDisplay;
    private AlignmentResults? _alignmentResults;
    /// <summary>
    /// ModifiedVersion of _alignmentResults as last seen by Update; null when there are no results.
    /// </summary>
    private int? _alignmentResultsVersion;

    private IImmutableList<string> _alignmentNames = ImmutableList<string>.Empty;
    private string? _selectedAlignmentName;

    private IImmutableList<Vector2I> _tileIds = ImmutableList<Vector2I>.Empty;
    private Vector2I? _selectedTileId;

    private IImmutableList<ViewShiftResult> _viewShifts = ImmutableList<ViewShiftResult>.Empty;

    private IImmutableList<PairwiseTileShiftResult> _pairwiseTileShifts = ImmutableList<PairwiseTileShiftResult>.Empty;

    private IImmutableList<TilePositionResult> _tilePositions = ImmutableList<TilePositionResult>.Empty;
    private Vector2I? _inPreviewFirstTileId;
    private Vector2I? _inPreviewSecondTileId;

    private IImmutableList<string> _channels = ImmutableList<string>.Empty;
    private string? _selectedPreviewChannel;

    private bool _canPreviewViews;

    /// <summary>
    /// Subscribes to the viewer and to its current display before the first load, so later display
    /// switches and display changes are picked up.
    /// </summary>
    public AlignmentExtensionViewModel(ImageViewerViewModel imageViewer)
    {
        _imageViewer = imageViewer;
        _selectedDisplay = _imageViewer.SelectedDisplay;
        if (_selectedDisplay != null)
            _selectedDisplay.PropertyChanged += SelectedDisplayOnPropertyChanged;

        SelectViewsPreviewCommand = new ViewModelCommand(SelectViewsPreview);
        SelectPairwisePreviewCommand = new ViewModelCommand(SelectTileForPreview);

        _imageViewer.PropertyChanged += ImageViewerOnPropertyChanged;

        UpdateTargetImage();
    }
    #region View model properties
    public IImmutableList<string> AlignmentNames
    {
        get => _alignmentNames;
        private set
        {
            // A freshly built list with the same items skips the change notification, so reloading
            // unchanged data raises nothing.
            if (_alignmentNames.SequenceEqual(value))
                return;
            SetProperty(ref _alignmentNames, value);
        }
    }

    public string? SelectedAlignmentName
    {
        get => _selectedAlignmentName;
        set
        {
            // Every list, the reference-channel label and any running preview depend on the chosen
            // result, so all are refreshed; the preview is dropped because it was built from the
            // previous result.
            if (_selectedAlignmentName == value)
                return;
            SetProperty(ref _selectedAlignmentName, value);
            LoadViewShifts();
            LoadPairwiseTileShifts();
            LoadTilePositions();
            UpdateReferenceChannel();
            ResetPreviewIfNeeded();
        }
    }

    public IImmutableList<Vector2I> TileIds
    {
        get => _tileIds;
        private set
        {
            if (_tileIds.SequenceEqual(value))
                return;
            SetProperty(ref _tileIds, value);
        }
    }

    public Vector2I? SelectedTileId
    {
        get => _selectedTileId;
        set
        {
            // Equals compares the nullable tile values, including null against null.
            if (Equals(_selectedTileId, value))
                return;
            // Pairwise shifts are filtered by this tile, and the highlighted preview neighbour
            // only stays valid while this tile is the preview's first tile.
            SetProperty(ref _selectedTileId, value);
            LoadPairwiseTileShifts();
            UpdateInPreviewTile();
        }
    }

    public IImmutableList<ViewShiftResult> ViewShifts
    {
        get => _viewShifts;
        private set
        {
            if (_viewShifts.SequenceEqual(value))
                return;
            SetProperty(ref _viewShifts, value);
        }
    }

    public IImmutableList<PairwiseTileShiftResult> PairwiseTileShifts
    {
        get => _pairwiseTileShifts;
        private set
        {
            if (_pairwiseTileShifts.SequenceEqual(value))
                return;
            SetProperty(ref _pairwiseTileShifts, value);
        }
    }

    public IImmutableList<TilePositionResult> TilePositions
    {
        get => _tilePositions;
        private set
        {
            if (_tilePositions.SequenceEqual(value))
                return;
            SetProperty(ref _tilePositions, value);
        }
    }

    public Vector2I? InPreviewFirstTileId
    {
        get => _inPreviewFirstTileId;
        private set
        {
            if (Equals(_inPreviewFirstTileId, value))
                return;
            SetProperty(ref _inPreviewFirstTileId, value);
        }
    }

    public Vector2I? InPreviewSecondTileId
    {
        get => _inPreviewSecondTileId;
        private set
        {
            if (Equals(_inPreviewSecondTileId, value))
                return;
            SetProperty(ref _inPreviewSecondTileId, value);
        }
    }

    /// <summary>
    /// The active preview is recognised by comparing the display's alternative-provider identifier
    /// with the name passed to SetAlternativeProvider.
    /// </summary>
    public bool IsPreviewingViews => _selectedDisplay?.FirstAlternativeProviderIdentifier == nameof(PreviewMode.ViewsShift);

    public bool IsPreviewingTiles => _selectedDisplay?.FirstAlternativeProviderIdentifier == nameof(PreviewMode.PairwiseTileShift);

    public IImmutableList<string> Channels
    {
        get => _channels;
        private set
        {
            if (_channels.SequenceEqual(value))
                return;
            SetProperty(ref _channels, value);
        }
    }

    public string? SelectedPreviewChannel
    {
        get => _selectedPreviewChannel;
        set
        {
            if (_selectedPreviewChannel == value)
                return;
            SetProperty(ref _selectedPreviewChannel, value);
            // Rebuilds an active preview so it shows the new channel; a tile preview keeps the
            // selected tile and the currently highlighted neighbour.
            if (IsPreviewingViews)
                UpdateViewsPreview();
            else if (IsPreviewingTiles)
                UpdatePairwiseTilePreview(SelectedTileId, InPreviewSecondTileId);
        }
    }

    /// <summary>
    /// Set by LoadViewShifts to whether any view shifts were loaded for the current result and time
    /// point.
    /// </summary>
    public bool CanPreviewViews
    {
        get => _canPreviewViews;
        set
        {
            if (_canPreviewViews == value)
                return;
            SetProperty(ref _canPreviewViews, value);
        }
    }

    public ViewModelCommand SelectViewsPreviewCommand { get; }
    public ViewModelCommand SelectPairwisePreviewCommand { get; }
    #endregion

    /// <summary>
    /// Re-reads the same results object when its ModifiedVersion differs from the stored one. For
    /// example, stored 2 and current 3 store 3, then the names and lists are rebuilt. With no
    /// results, both sides are null and nothing happens.
    /// </summary>
    public void Update()
    {
        if (_alignmentResults?.ModifiedVersion != _alignmentResultsVersion)
        {
            _alignmentResultsVersion = _alignmentResults?.ModifiedVersion;
            UpdateAlignmentResults();
        }
    }

    /// <summary>
    /// Fetches the results through the "AlignmentResults" optional data of the display's source
    /// image. A missing image, missing provider or reported error leaves _alignmentResults null and
    /// returns before channels and tiles are rebuilt.
    /// </summary>
    private void UpdateTargetImage()
    {
        var targetImage = _selectedDisplay?.Model.SourceImageProvider;
        if (targetImage == null)
        {
            _alignmentResults = null;
            return;
        }

        if (targetImage.GetOptionalData("AlignmentResults") is not AlignmentResultsProvider alignmentResultsProvider)
        {
            _alignmentResults = null;
            return;
        }

        // The null-forgiving operator holds because targetImage came from _selectedDisplay, so the
        // display is non-null here.
        var error = alignmentResultsProvider.GetAlignmentResults(_selectedDisplay!.SettingsProfile,
            _selectedDisplay.Position, out _alignmentResults);
        if (error != null)
        {
            _alignmentResults = null;
            return;
        }

        Channels = targetImage.DatasetSize.GetChannels(_selectedDisplay.SettingsProfile);
        // The first channel is picked before the reference suffix is applied;
        // UpdateReferenceChannel later relabels it and moves the selection to the new label.
        SelectedPreviewChannel = Channels.FirstOrDefault();

        var tiles = targetImage.DatasetSize.GetTileIds(_selectedDisplay.Position, _selectedDisplay.SettingsProfile);
        var previousTile = SelectedTileId;
        // Tiles are ordered row by row. For example, (1,0), (0,1), (0,0) becomes (0,0), (1,0),
        // (0,1).
        TileIds = tiles.OrderBy(t => t.Y).ThenBy(t => t.X).ToImmutableList();
        // Keeps the previously selected tile when the new tile set still contains it; otherwise
        // the first tile is selected.
        if (previousTile != null && TileIds.Contains(previousTile.Value))
            SelectedTileId = previousTile;
        else
            SelectedTileId = TileIds.FirstOrDefault();

        UpdateAlignmentResults();
    }

    /// <summary>
    /// Assigning SelectedAlignmentName already reloads the lists when the name changes. The
    /// explicit loads below cover an unchanged name, where the setter returns early but the data
    /// behind it may have changed.
    /// </summary>
    private void UpdateAlignmentResults()
    {
        // With no results, each loader finds nothing and empties its list.
        if (_alignmentResults == null)
        {
            AlignmentNames = ImmutableList<string>.Empty;
            LoadViewShifts();
            LoadPairwiseTileShifts();
            LoadTilePositions();
            return;
        }

        var previousAlignmentName = SelectedAlignmentName;
        AlignmentNames = _alignmentResults.ResultNames;
        if (AlignmentNames.Contains(previousAlignmentName))
            SelectedAlignmentName = previousAlignmentName;
        else
            SelectedAlignmentName = AlignmentNames.FirstOrDefault();

        LoadViewShifts();
        LoadPairwiseTileShifts();
        LoadTilePositions();
        UpdateReferenceChannel();
    }

    private void LoadViewShifts()
    {
        // The pattern catches no results, an unknown alignment name, and a time point without view
        // shifts; each case empties the list and disables view previews.
        if (_alignmentResults?.GetResult(SelectedAlignmentName!)?.GetViewShifts(_selectedDisplay!.TimePoint) is not
            { } viewShiftsDictionary)
        {
            ViewShifts = ImmutableList<ViewShiftResult>.Empty;
            CanPreviewViews = false;
            return;
        }

        var viewShifts = new List<ViewShiftResult>();
        foreach (var (tileId, viewShift) in viewShiftsDictionary)
        {
            viewShifts.Add(new ViewShiftResult(tileId, viewShift));
        }
        
        ViewShifts = viewShifts.OrderBy(t => t.TileId.Y).ThenBy(t => t.TileId.X).ToImmutableList();
        CanPreviewViews = ViewShifts.Count > 0;
    }
    
    private void LoadPairwiseTileShifts()
    {
        // With no selected tile there is nothing to filter by, so the list is emptied.
        if (_alignmentResults?.GetResult(SelectedAlignmentName!)?.GetPairwiseTileShifts(_selectedDisplay!.TimePoint,
                _selectedDisplay.View) is not
            { } pairwiseShiftsDictionary || SelectedTileId == null)
        {
            PairwiseTileShifts = ImmutableList<PairwiseTileShiftResult>.Empty;
            return;
        }

        var pairwiseTileShifts = new List<PairwiseTileShiftResult>();
        // Each pair is stored once in one tile order, so only pairs touching the selected tile are
        // kept, rewritten so the selected tile comes first.
        foreach (var ((tileId1, tileId2), pairwiseShift) in pairwiseShiftsDictionary)
        {
            if (tileId1.Equals(SelectedTileId))
            {
                pairwiseTileShifts.Add(new PairwiseTileShiftResult(tileId1, tileId2, pairwiseShift));
            }
            else if (tileId2.Equals(SelectedTileId))
            {
                // Reversing the pair negates the shift and keeps the confidence. For example,
                // stored (0,0)->(1,0) with shift (5,-2,1) and selected tile (1,0) gives
                // (1,0)->(0,0) with (-5,2,-1).
                var invertedShift = new ImageShift(-pairwiseShift.X, -pairwiseShift.Y, -pairwiseShift.Z,
                    pairwiseShift.Confidence);
                pairwiseTileShifts.Add(new PairwiseTileShiftResult(tileId2, tileId1, invertedShift));
            }
        }

        // Rows are ordered by the neighbour tile, row by row.
        PairwiseTileShifts = pairwiseTileShifts.OrderBy(t => t.TileId2.Y).ThenBy(t => t.TileId2.X).ToImmutableList();
    }

    private void LoadTilePositions()
    {
        var tilePositionsDictionary = _alignmentResults?.GetResult(SelectedAlignmentName!)?.GetTilePositions(_selectedDisplay!.TimePoint,
                _selectedDisplay.View);
        // View-switch Z values are optional; without them each row shows "N/A".
        var viewSwitchZsDictionary = _alignmentResults?.GetResult(SelectedAlignmentName!)?.GetViewSwitchZ(_selectedDisplay!.TimePoint);
        if (tilePositionsDictionary == null)
        {
            TilePositions = ImmutableList<TilePositionResult>.Empty;
            return;
        }
        
        var tilePositions = new List<TilePositionResult>();
        foreach (var (tileId, position) in tilePositionsDictionary)
        {
            var viewSwitchZ = viewSwitchZsDictionary?[tileId];
            // Formats to at most three decimals without trailing zeros. For example, 12.34567
            // becomes "12.346" and 4.5 becomes "4.5".
            var viewSwitchZString = viewSwitchZ.HasValue ? $"{viewSwitchZ.Value:0.###}" : "N/A";
            tilePositions.Add(new TilePositionResult(tileId, position, viewSwitchZString));
        }

        TilePositions = tilePositions.OrderBy(t => t.TileId.Y).ThenBy(t => t.TileId.X).ToImmutableList();
    }

    private void UpdateReferenceChannel()
    {
        // The selection is remembered by position, because relabelling changes the channel names.
        var selectedIndex = Channels.IndexOf(SelectedPreviewChannel!);
        var channels = Channels
            .Select(c => c.EndsWith(ReferenceChannelSuffix) ? c[..^ReferenceChannelSuffix.Length] : c).ToList();
        var referenceChannel = _alignmentResults?.GetResult(SelectedAlignmentName!)?.ReferenceChannel;
        // ReferenceChannel is an index into Channels. For example, ["DAPI (reference)", "GFP"]
        // with reference 1 becomes ["DAPI", "GFP (reference)"].
        if (referenceChannel != null && referenceChannel < channels.Count)
            channels[referenceChannel.Value] += ReferenceChannelSuffix;

        Channels = channels.ToImmutableList();
        // Relabelling would otherwise leave the selection pointing at a name that no longer exists
        // in Channels. The selection follows its channel under the new label.
        if (selectedIndex >= 0)
            SelectedPreviewChannel = Channels[selectedIndex];
    }

    /// <summary>
    /// Reads the tiles of an active pairwise preview. The neighbour is reported only while the
    /// preview's first tile is the selected tile, so it always refers to an entry in
    /// PairwiseTileShifts.
    /// </summary>
    private void UpdateInPreviewTile()
    {
        if (_selectedDisplay?.FirstAlternativeProviderIdentifier == nameof(PreviewMode.PairwiseTileShift) &&
            _selectedDisplay.ImageProvider is PairwiseTileShiftPreviewImageProvider pairwisePreviewImageProvider)
        {
            InPreviewFirstTileId = pairwisePreviewImageProvider.TileId1;
            InPreviewSecondTileId = InPreviewFirstTileId.Equals(SelectedTileId)
                ? pairwisePreviewImageProvider.TileId2
                : null;
        }
        else
        {
            InPreviewFirstTileId = null;
            InPreviewSecondTileId = null;
        }
    }

    /// <summary>
    /// Toggles: while views are previewed the command restores the source image, otherwise it
    /// starts the views preview.
    /// </summary>
    private void SelectViewsPreview()
    {
        if (IsPreviewingViews)
            ResetPreviewIfNeeded();
        else
            UpdateViewsPreview();
    }

    private void UpdateViewsPreview()
    {
        // Without a current result or a channel found in Channels, the call does nothing and the
        // display is left unchanged.
        if (_alignmentResults?.GetResult(SelectedAlignmentName!) is not { } alignmentResult)
            return;

        var previewChannelIndex = Channels.IndexOf(SelectedPreviewChannel!);
        if (previewChannelIndex < 0)
            return;

        // The channel index passed on is the channel's position in Channels; the identifier is
        // what IsPreviewingViews later checks.
        _selectedDisplay!.Model.SetAlternativeProvider(new ViewsShiftPreviewImageProvider(_selectedDisplay.SourceImageProvider, alignmentResult,
            _selectedDisplay.SettingsProfile, _selectedDisplay.Position, previewChannelIndex), nameof(PreviewMode.ViewsShift));
    }

    /// <summary>
    /// The command parameter must be a tile ID; anything else throws.
    /// </summary>
    private void SelectTileForPreview(object? tileIdObject)
    {
        if (tileIdObject is not Vector2I tileId)
            throw new ArgumentException("Invalid tile ID object.", nameof(tileIdObject));

        // Choosing the neighbour already being previewed turns the preview off, so each row
        // toggles.
        if (Equals(tileId, InPreviewSecondTileId))
        {
            ResetPreviewIfNeeded();
        }
        else
        {
            UpdatePairwiseTilePreview(SelectedTileId, tileId);
        }
    }

    /// <summary>
    /// The first tile is the selected tile and the second its neighbour; a missing result, channel
    /// or tile skips the update.
    /// </summary>
    private void UpdatePairwiseTilePreview(Vector2I? tileId1, Vector2I? tileId2)
    {
        if (_alignmentResults?.GetResult(SelectedAlignmentName!) is not { } alignmentResult)
            return;

        var previewChannelIndex = Channels.IndexOf(SelectedPreviewChannel!);
        if (previewChannelIndex < 0)
            return;

        if (tileId1 is not { } tileId1Value || tileId2 is not { } tileId2Value)
            return;

        _selectedDisplay!.Model.SetAlternativeProvider(
            new PairwiseTileShiftPreviewImageProvider(_selectedDisplay.SourceImageProvider,
                alignmentResult, _selectedDisplay.SettingsProfile, _selectedDisplay.Position, tileId1Value,
                tileId2Value, previewChannelIndex), nameof(PreviewMode.PairwiseTileShift));
    }

    /// <summary>
    /// Putting the source provider back ends either preview; with no preview active, the display is
    /// left alone.
    /// </summary>
    public void ResetPreviewIfNeeded()
    {
        if ((IsPreviewingViews || IsPreviewingTiles) && _selectedDisplay != null)
            _selectedDisplay.Model.ImageProvider = _selectedDisplay.Model.SourceImageProvider;
    }

    public void SetDisplayedTile(Vector2I tile)
    {
        // The record copy changes only the tile and keeps every other part of the dataset
        // position.
        _selectedDisplay!.Model.DatasetPosition = _selectedDisplay.Model.DatasetPosition with { TileId = tile };
    }

    /// <summary>
    /// Moves the subscription from the old display to the new one, so the old display's events no
    /// longer reach this view model, then reloads everything for the new display.
    /// </summary>
    private void ImageViewerOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ImageViewerViewModel.SelectedDisplay))
        {
            if (_selectedDisplay != null)
                _selectedDisplay.PropertyChanged -= SelectedDisplayOnPropertyChanged;

            _selectedDisplay = _imageViewer.SelectedDisplay;

            if (_selectedDisplay != null)
                _selectedDisplay.PropertyChanged += SelectedDisplayOnPropertyChanged;

            UpdateTargetImage();
        }
    }

    /// <summary>
    /// Routes display changes to the narrowest reload that covers them.
    /// </summary>
    private void SelectedDisplayOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(ImageDisplayViewModel.SourceImageProvider):
            case nameof(ImageDisplayViewModel.SettingsProfile):
            case nameof(ImageDisplayViewModel.Position):
                UpdateTargetImage();
                break;
            case nameof(ImageDisplayViewModel.TimePoint):
            case nameof(ImageDisplayViewModel.View):
                // View shifts depend only on the time point, while pairwise shifts and tile
                // positions depend on both time point and view.
                if (e.PropertyName == nameof(ImageDisplayViewModel.TimePoint))
                    LoadViewShifts();
                LoadPairwiseTileShifts();
                LoadTilePositions();
                break;
            case nameof(ImageDisplayViewModel.ImageProvider):
            case nameof(ImageDisplayViewModel.FirstAlternativeProviderIdentifier):
                // The preview flags are computed from the display, so their change has to be
                // announced by hand when the display's provider changes.
                OnPropertyChanged(nameof(IsPreviewingViews));
                OnPropertyChanged(nameof(IsPreviewingTiles));
                UpdateInPreviewTile();
                break;
        }
    }
}
