/*
 * Keeps Displays as one ImageDisplayViewModel per display of the model, in the model's order, and
 * exposes the view model that matches the model's selected display. On each model change it first
 * removes view models whose display has left the model. It then fills each position by moving an
 * existing view model for that display into place, or by creating one through the overridable
 * factory, so view models survive reordering. Update passes on to every display view model.
 */
using System.Collections.ObjectModel;
using System.Linq;
using ImageViewer.Models;
using SoftwareCommon.Services;
using SoftwareCommon.UI.Core;

namespace ImageViewer.UI;

public class ImageViewerViewModel : BaseEditionViewModel<Models.ImageViewer> {
    public ObservableCollection<ImageDisplayViewModel> Displays { get; } = [];

    private ImageDisplayViewModel? _selectedDisplay;

    public ImageViewerViewModel(Models.ImageViewer imageViewer,
                                AppServices services) : base(imageViewer) {
        Services = services;
    }

    protected AppServices Services { get; }

    public ImageDisplayViewModel? SelectedDisplay {
        get => _selectedDisplay;
        private set {
            if (_selectedDisplay == value) {
                return;
            }

            SetProperty(ref _selectedDisplay, value);
        }
    }

    public override void Update() {
        base.Update();

        foreach (var imageDisplayViewModel in Displays) {
            imageDisplayViewModel.Update();
        }
    }

    /// <summary>
    /// Subclasses can override this to supply derived display view models; each one receives the
    /// same Services.
    /// </summary>
    protected virtual ImageDisplayViewModel CreateImageDisplayViewModel(ImageDisplay display) {
        return new ImageDisplayViewModel(display, Services);
    }

    protected override void OnModelChanged() {
        base.OnModelChanged();

        // Goes backwards so that RemoveAt does not shift entries that are still to be visited.
        for (int i = Displays.Count - 1; i >= 0; i--) {
            var display = Displays[i].Model;
            if (!Model.Displays.Contains(display)) {
                Displays.RemoveAt(i);
            }
        }

        for (int i = 0; i < Model.Displays.Count; i++) {
            var display = Model.Displays[i];
            var viewModel = i < Displays.Count ? Displays[i] : null;
            if (viewModel?.Model != display) {
                // With model [A, B] and Displays [B, A]: at i = 0, A is found at index 1, removed
                // and inserted at 0, giving [A, B], and i = 1 already matches. A display with no
                // view model gets a new one.
                int index = Displays.ToList().FindIndex(vm => vm.Model == display);
                if (index == -1) {
                    viewModel = CreateImageDisplayViewModel(display);
                } else {
                    viewModel = Displays[index];
                    Displays.RemoveAt(index);
                }

                Displays.Insert(i, viewModel);
            }
        }

        // Null when the model has no selected display or when no view model matches it.
        SelectedDisplay = Displays.FirstOrDefault(d => d.Model == Model.SelectedDisplay);
    }
}
