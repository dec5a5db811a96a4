/*
 * Edits an output step's settings: target directory, experiment suffix, image format, compression
 * and pyramid saving. The format drives the rest: each change of FormatEdit rebuilds the
 * compression choices, drops a choice that is no longer offered, and locks or unlocks the pyramid
 * option. LoadModelToEdition copies the model into the edit fields, SaveToModel copies them back,
 * and the path, suffix and compression validators only apply while the step is enabled.
 */
using ImageIO.Models;
using ImageIO.Utilities.Jetraw;
using PostProcessingCommon.UI.ProcessingSteps;
using ProcessingController.Models.Settings;
using SoftwareCommon.Utilities;
using System.Collections.Immutable;
using System.IO;
using System.Linq;

namespace ProcessingController.UI.OutputStepSettings
{
    public class OutputStepSettingsViewModel : ProcessingStepSettingsViewModel<Models.Settings.OutputStepSettings>
    {
        /// <summary>
        /// Follows the Jetraw licence, checked once when the editor is created; without it Jetraw
        /// is filtered out and rejected.
        /// </summary>
        private readonly bool _canUseJetrawCompression;

        private string _pathEdit;
        private string _experimentSuffixEdit;
        private ImageFormat _formatEdit;
        private IImmutableList<CompressionMethod> _compressionMethods;
        private CompressionMethod? _compressionEdit;
        private bool _savePyramidEdit;
        private bool _canEditPyramid;

        public OutputStepSettingsViewModel(Models.Settings.OutputStepSettings model) : base(model)
        {
            // Read before UpdateCompressionMethods runs below, since that method filters on this
            // flag.
            _canUseJetrawCompression = Jetraw.CheckLicense();
            // Path, suffix and compression are listed as affected by EnabledEdit because each of
            // their validators passes while the step is disabled.
            RegisterProperty(
                nameof(EnabledEdit),
                affectedProperties: [nameof(PathEdit), nameof(ExperimentSuffixEdit), nameof(CompressionEdit)]
            );
            RegisterProperty(
                nameof(PathEdit),
                ValidatePathEdit,
                [SaveCommand]
            );
            RegisterProperty(
                nameof(ExperimentSuffixEdit),
                ValidateExperimentSuffixEdit,
                [SaveCommand]
            );
            RegisterProperty(
                nameof(CompressionEdit),
                ValidateCompressionEdit,
                [SaveCommand]
            );

            // CompressionMethods must be set before LoadModelToEdition calls Contains on it.
            UpdateCompressionMethods();
            UpdateCanEditPyramid();
        }

        public string PathEdit
        {
            get => _pathEdit;
            set => SetEditionProperty(nameof(PathEdit), ref _pathEdit, value);
        }

        public string ExperimentSuffixEdit
        {
            get => _experimentSuffixEdit;
            set => SetEditionProperty(nameof(ExperimentSuffixEdit), ref _experimentSuffixEdit, value);
        }

        public ImageFormat FormatEdit
        {
            get => _formatEdit;
            set
            {
                if (_formatEdit == value)
                    return;
                // The early return keeps the compression list and pyramid lock from being rebuilt
                // when the format is unchanged.
                SetEditionProperty(nameof(FormatEdit), ref _formatEdit, value);
                UpdateCompressionMethods();
                UpdateCanEditPyramid();
            }
        }

        public IImmutableList<CompressionMethod> CompressionMethods
        {
            get => _compressionMethods;
            private set => SetProperty(nameof(CompressionMethods), ref _compressionMethods, value);
        }

        public CompressionMethod? CompressionEdit
        {
            get => _compressionEdit;
            set => SetEditionProperty(nameof(CompressionEdit), ref _compressionEdit, value);
        }

        public bool SavePyramidEdit
        {
            get => _savePyramidEdit;
            set
            {
                if (_savePyramidEdit == value)
                    return;
                SetEditionProperty(nameof(SavePyramidEdit), ref _savePyramidEdit, value);
            }
        }

        /// <summary>
        /// Set through SetProperty, like CompressionMethods, because its value comes from
        /// FormatEdit rather than from the user.
        /// </summary>
        public bool CanEditPyramid
        {
            get => _canEditPyramid;
            set => SetProperty(nameof(CanEditPyramid), ref _canEditPyramid, value);
        }

        protected override void SaveToModel()
        {
            Model.Path = PathEdit;
            Model.ExperimentSuffix = ExperimentSuffixEdit;
            Model.Format = FormatEdit;
            // A disabled step may have no compression selected; the stored one is then kept.
            if (CompressionEdit.HasValue)
                Model.Compression = CompressionEdit.Value;
            Model.SavePyramid = SavePyramidEdit;
            base.SaveToModel();
        }

        protected override void LoadModelToEdition()
        {
            PathEdit = Model.Path;
            ExperimentSuffixEdit = Model.ExperimentSuffix;
            // FormatEdit is loaded first so the compression list matches the model's format before
            // the stored compression is checked against it.
            FormatEdit = Model.Format;
            // A stored compression that the format does not offer loads as null, which then fails
            // validation while the step is enabled.
            CompressionEdit = CompressionMethods.Contains(Model.Compression) ? Model.Compression : null;
            SavePyramidEdit = Model.SavePyramid;
            base.LoadModelToEdition();
        }

        private void UpdateCompressionMethods()
        {
            // Supported compression for format
            var supportedCompressionMethods = FormatEdit.GetSupportedCompressionMethods();
            // Is JETRAW exception
            if (!_canUseJetrawCompression)
            {
                // For example, a format offering Jetraw and one other method leaves only the other
                // method when there is no licence.
                supportedCompressionMethods = [.. supportedCompressionMethods.Where(c => c != CompressionMethod.Jetraw)];
            }
            CompressionMethods = supportedCompressionMethods;
            // Update current compression
            if (CompressionEdit != null && !CompressionMethods.Contains(CompressionEdit.Value))
            {
                CompressionEdit = CompressionMethods.Contains(Model.Compression) ? Model.Compression : null;
            }
        }

        private void UpdateCanEditPyramid()
        {
            // The Bralelor TIFF archive always holds a pyramid, so the option is forced on and
            // locked; other formats unlock it but keep the current value.
            if (FormatEdit == ImageFormat.BralelorTiff)
            {
                CanEditPyramid = false;
                SavePyramidEdit = true;
            }
            else
            {
                CanEditPyramid = true;
            }
        }

        private string ValidatePathEdit()
        {
            if (!EnabledEdit)
                return null;
            // Looks up the file system on each validation, so a directory removed after being
            // chosen fails the next check.
            if (!Directory.Exists(PathEdit))
                return "Specified directory does not exist.";
            return null;
        }

        private string ValidateExperimentSuffixEdit()
        {
            if (!EnabledEdit)
                return null;
            // The suffix must be non-blank and contain only characters that
            // Validation.IsValidFileName accepts.
            if (string.IsNullOrWhiteSpace(ExperimentSuffixEdit))
                return "Experiment suffix cannot be empty.";
            if (!Validation.IsValidFileName(ExperimentSuffixEdit))
                return "Experiment suffix cannot contain characters not allowed in file names.";

            return null;
        }

        private string ValidateCompressionEdit()
        {
            if (!EnabledEdit)
                return null;
            if (CompressionEdit == null)
                return "Compression method is not selected.";
            // CompressionEdit's setter does not check the offered list, so Jetraw set directly
            // without a licence is rejected here.
            if (CompressionEdit == CompressionMethod.Jetraw && !_canUseJetrawCompression)
                return "Jetraw compression is not available.";
            return null;
        }
    }
}
