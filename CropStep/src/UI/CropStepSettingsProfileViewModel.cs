/*
 * Keeps one profile's list of position editors in step with a list of position names and their
 * image volumes. UpdatePositions removes editors whose names are gone, then moves or inserts the
 * rest to match the given order and hands each its volume. Every new editor is registered as a
 * child editor under Positions, with a message naming its position. The method also keeps
 * SelectedPosition pointing at an editor that is still in the list.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;
using SoftwareCommon.Models.Math;
using SoftwareCommon.UI.Core;

namespace CropStep.UI;

public class CropStepSettingsProfileViewModel
    : BaseEditionViewModel
{
    private
        CropStepPositionSettingsViewModel?
        _selectedPosition;

    public
        CropStepSettingsProfileViewModel(
            string name,
            IImmutableList<string>
                positions,
            IImmutableList<Vector3I>
                imageVolumes) : base(null)
    {
        Name = name;
        // The Positions initializer runs before the constructor body, so this first call finds the
        // list empty and creates every editor.
        UpdatePositions(positions,
            imageVolumes);
    }

    public ObservableCollection
        <CropStepPositionSettingsViewModel>
        Positions { get; } =
        [];

    public string Name { get; }

    public
        CropStepPositionSettingsViewModel?
        SelectedPosition
    {
        get => _selectedPosition;
        set
        {
            if (ReferenceEquals(
                    _selectedPosition,
                    value))
                return;
            SetProperty(
                nameof(SelectedPosition),
                ref _selectedPosition,
                value);
        }
    }

    /// <summary>
    /// imageVolumes is read at the same index as positions, so it needs an entry for each name.
    /// </summary>
    internal void UpdatePositions(
        IImmutableList<string> positions,
        IImmutableList<Vector3I>
            imageVolumes)
    {
        // Remove positions that are not available anymore.
        foreach (
            var position in Positions
                .Where(positionViewModel =>
                    !positions.Contains(positionViewModel
                        .Name))
                .ToList())
        {
            // Each removed editor is unregistered before it leaves the list. The matches were
            // copied with ToList because removing from Positions during the LINQ enumeration would
            // throw.
            UnregisterChildEditor(
                position);
            Positions.Remove(position);
        }

        // Add/move positions that have been inserted/moved.
        for (var i = 0; i < positions.Count; i++)
        {
            var position = positions[i];
            // An existing editor keeps its edits and is checked against the new volume.
            var imageVolume =
                imageVolumes[i];
            var positionViewModel = Positions
                .FirstOrDefault(p =>
                    p.Name == position);
            if (positionViewModel != null)
            {
                // Editors are matched by Name, and moving the match to index i makes Positions
                // follow the order of positions one index at a time.
                var index =
                    Positions.IndexOf(positionViewModel);
                if (index != i)
                    Positions.Move(index, i);
                positionViewModel.UpdateImageVolume(imageVolume);
            }
            else
            {
                positionViewModel = new CropStepPositionSettingsViewModel(
                    position, imageVolume);
                RegisterChildEditor(positionViewModel,
                    nameof(Positions),
                    $"Errors in position '{position}'");
                Positions.Insert(i, positionViewModel);
            }
        }

        // Contains(null) is false, so a missing or removed selection falls back to the first
        // editor, or to null when the list is empty.
        if (!Positions.Contains(
                SelectedPosition))
            SelectedPosition =
                Positions.FirstOrDefault();
    }
}
