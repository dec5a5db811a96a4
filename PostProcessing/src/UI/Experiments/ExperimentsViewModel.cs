/*
 * View model for the ordered list of registered experiments. It handles registration, removal,
 * processing marks, showing and reordering. RegisterExperiment gives each new reader a clone of
 * the controller's default processing settings and registers it with the processing controller
 * before adding it to Experiments. Every change to Experiments, moves included, sends the
 * controller a fresh map from reader to list index, so the controller's order follows the list.
 * The commands take the selected items as an IList parameter and ignore a null or non-list
 * parameter.
 */
using System.Collections;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using ImageIO.Models;
using ImageIO.Services.ImageProviders;
using ImageIO.Services.ImageProviders.ImageReaders;
using ImageViewer.Models;
using ImageViewer.UI;
using ProcessingController.Models.Settings;
using ProcessingController.UI;
using SoftwareCommon.Services;
using SoftwareCommon.UI.Core;

namespace PostProcessing.UI.Experiments;

public class ExperimentsViewModel : BaseViewModel
{
    private readonly ImageViewerViewModel _imageViewer;
    private readonly AppServices _services;

    public ExperimentsViewModel(ProcessingControllerViewModel processingController, ImageViewerViewModel imageViewer, AppServices services)
    {
        ProcessingController = processingController;
        _imageViewer = imageViewer;
        _services = services;

        ShowExperimentCommand = new ViewModelCommand(ShowExperiment);
        UnregisterExperimentsCommand = new ViewModelCommand(UnregisterExperiments);
        MarkForProcessingCommand = new ViewModelCommand(MarkForProcessing);
        UnmarkForProcessingCommand = new ViewModelCommand(UnmarkForProcessing);
        MoveExperimentsDownCommand = new ViewModelCommand(MoveExperimentsDown);
        MoveExperimentsUpCommand = new ViewModelCommand(MoveExperimentsUp);

        // Subscribed in the constructor, so even the first Add sends the order to the controller.
        Experiments.CollectionChanged += Experiments_OnCollectionChanged;
    }

    #region Properties

    public ObservableCollection<ExperimentViewModel> Experiments { get; } = [];
    public ProcessingControllerViewModel ProcessingController { get; }
    public ViewModelCommand BrowseRegisterExperimentCommand { get; init; }
    public ViewModelCommand ShowExperimentCommand { get; }
    public ViewModelCommand UnregisterExperimentsCommand { get; }
    public ViewModelCommand MarkForProcessingCommand { get; }
    public ViewModelCommand UnmarkForProcessingCommand { get; }
    public ViewModelCommand MoveExperimentsDownCommand { get; }
    public ViewModelCommand MoveExperimentsUpCommand { get; }

    #endregion

    #region Methods

    public void Update()
    {
        foreach (ExperimentViewModel experiment in Experiments)
        {
            experiment.Update();
        }
    }

    public ExperimentViewModel RegisterExperiment(IImageReader imageReader)
    {
        // Cloning gives each experiment its own settings object, so edits do not touch the shared
        // defaults.
        var settings = (ProcessingUserSettings)ProcessingController.Model.DefaultProcessingSettings.Clone();
        var processingSettings = new ProcessingSettingsViewModel(imageReader, settings, ProcessingController.Model, _imageViewer, _services);

        // The reader is registered with the controller before Add raises the order update that
        // includes it.
        ProcessingController.RegisterExperiment(imageReader, processingSettings);

        var experiment = new ExperimentViewModel(imageReader, processingSettings, _imageViewer, ProcessingController.Model, _services);
        Experiments.Add(experiment);

        return experiment;
    }

    private void ShowExperiment(object experimentObject)
    {
        var experiment = experimentObject as ExperimentViewModel;
        if (experiment is null)
        {
            return;
        }

        experiment.Show();
    }

    private void UnregisterExperiments(object experimentsObject)
    {
        var experiments = (experimentsObject as IList)?.Cast<ExperimentViewModel>().ToList();
        if (experiments is null)
        {
            return;
        }

        // The whole removal is refused, and nothing is removed, when processing is running and any
        // selected experiment is marked for processing.
        if (ProcessingController.IsRunning && experiments.Any(e => e.IsSelectedForProcessing))
        {
            _services.PromptService.ShowError("Some of the selected experiments are currently being processed. Please wait for the processing to finish before closing them.");
            return;
        }

        foreach (ExperimentViewModel experiment in experiments)
        {
            ProcessingController.UnregisterExperiment(experiment.ImageReader);
            Experiments.Remove(experiment);

            // Every display that shows the removed reader is cleared, not only the first one.
            foreach (ImageDisplayViewModel display in _imageViewer.Displays)
            {
                if (display.SourceImageProvider == experiment.ImageReader)
                {
                    display.Model.ImageProvider = null;
                }
            }
        }
    }

    private void MarkForProcessing(object experimentsObject)
    {
        // Marks cannot change while processing runs. The same guard is in UnmarkForProcessing.
        if (ProcessingController.IsRunning)
        {
            return;
        }

        var experiments = (experimentsObject as IList)?.Cast<ExperimentViewModel>().ToList();
        if (experiments is null)
        {
            return;
        }

        foreach (ExperimentViewModel experiment in experiments)
        {
            experiment.IsSelectedForProcessing = true;
        }
    }

    private void UnmarkForProcessing(object experimentsObject)
    {
        if (ProcessingController.IsRunning)
        {
            return;
        }

        var experiments = (experimentsObject as IList)?.Cast<ExperimentViewModel>().ToList();
        if (experiments is null)
        {
            return;
        }

        foreach (ExperimentViewModel experiment in experiments)
        {
            experiment.IsSelectedForProcessing = false;
        }
    }

    private void MoveExperimentsDown(object experimentsObject)
    {
        var experiments = (experimentsObject as IList)?.Cast<ExperimentViewModel>().ToList();
        if (experiments is null)
        {
            return;
        }

        // The selection is sorted by current index in descending order, so the lowest item moves
        // first and makes room for the items above it.
        experiments.Sort((e1, e2) => -Experiments.IndexOf(e1).CompareTo(Experiments.IndexOf(e2)));
        for (int i = 0; i < experiments.Count; i++)
        {
            int index = Experiments.IndexOf(experiments[i]);
            // Each item may move no further than just above the item moved before it, and the
            // first item is limited by the end of the list. Example: in [a,b,c,d] with b and d
            // selected, d is at 3 and stays; b at 1 has a limit of 2 and moves, giving [a,c,b,d].
            // A block already at the bottom therefore keeps its order.
            int maximumIndex = i > 0 ? Experiments.IndexOf(experiments[i - 1]) - 1 : Experiments.Count - 1;
            if (index >= maximumIndex)
            {
                continue;
            }

            Experiments.Move(index, index + 1);
        }
    }

    private void MoveExperimentsUp(object experimentsObject)
    {
        var experiments = (experimentsObject as IList)?.Cast<ExperimentViewModel>().ToList();
        if (experiments is null)
        {
            return;
        }

        // Sorted in ascending index order, so the topmost item moves first, mirroring
        // MoveExperimentsDown.
        experiments.Sort((e1, e2) => Experiments.IndexOf(e1).CompareTo(Experiments.IndexOf(e2)));
        for (int i = 0; i < experiments.Count; i++)
        {
            int index = Experiments.IndexOf(experiments[i]);
            // Example: in [a,b,c,d] with a and c selected, a at 0 stays. c at 2 has a minimum of
            // 0+1=1, so it moves to 1, giving [a,c,b,d].
            int minimumIndex = i > 0 ? Experiments.IndexOf(experiments[i - 1]) + 1 : 0;
            if (index <= minimumIndex)
            {
                continue;
            }

            Experiments.Move(index, index - 1);
        }
    }

    private void Experiments_OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // The map is rebuilt in full on every change. If the same reader appeared twice in the
        // list, the builder's Add would throw.
        ImmutableDictionary<IImageReader, int>.Builder builder = ImmutableDictionary.CreateBuilder<IImageReader, int>();
        for (int i = 0; i < Experiments.Count; i++)
        {
            builder.Add(Experiments[i].ImageReader, i);
        }

        ProcessingController.Model.UpdateExperimentOrder(builder.ToImmutable());
    }

    #endregion
}
