/*
 * Tracks and switches max projections for the viewer's selected display. A projection is shown by
 * pushing its key (MaxX, MaxY or MaxZ) as the last alternative provider on the display. Update
 * reads that last key to set the active flags, and when none is active it probes the display's
 * image provider per axis at the current dataset position to set the availability flags. The
 * commands call TriggerMaxProjection to toggle or swap axes. Nothing in this class calls Update,
 * not even after a trigger, so the owner must call it to refresh the flags.
 */
using ImageIO.Utilities;
using SoftwareCommon.UI.Core;
using System.Collections.Immutable;
using System.Linq;

namespace ImageViewer.UI.Extensions.MaxProjExtension
{
    public class MaxProjExtensionViewModel : BaseViewModel
    {
        /// <summary>
        /// Every read goes through SelectedDisplay, so the flags describe whichever display was
        /// selected when Update last ran.
        /// </summary>
        private readonly Models.ImageViewer _imageViewer;

        /// <summary>
        /// Backing fields for the flags; only Update writes them, through the private setters.
        /// </summary>
        private bool _hasMaxProjection;
        private bool _hasMaxProjX;
        private bool _hasMaxProjY;
        private bool _hasMaxProjZ;
        private bool _isMaxProjectionActive;
        private bool _isMaxProjXActive;
        private bool _isMaxProjYActive;
        private bool _isMaxProjZActive;

        public MaxProjExtensionViewModel(Models.ImageViewer imageViewer)
        {
            _imageViewer = imageViewer;
            // Each command captures its axis key; these strings must match the keys Update
            // compares and the optional-data keys on the provider.
            TriggerMaxProjXCommand = new ViewModelCommand(() => TriggerMaxProjection("MaxX"));
            TriggerMaxProjYCommand = new ViewModelCommand(() => TriggerMaxProjection("MaxY"));
            TriggerMaxProjZCommand = new ViewModelCommand(() => TriggerMaxProjection("MaxZ"));
        }

        public bool HasMaxProjection
        {
            get => _hasMaxProjection;
            private set
            {
                // Skips SetProperty entirely when the value is unchanged.
                if (_hasMaxProjection == value)
                {
                    return;
                }

                SetProperty(nameof(HasMaxProjection), ref _hasMaxProjection, value);
            }
        }

        public bool HasMaxProjX
        {
            get => _hasMaxProjX;
            private set
            {
                if (_hasMaxProjX == value)
                {
                    return;
                }

                SetProperty(nameof(HasMaxProjX), ref _hasMaxProjX, value);
            }
        }

        public bool HasMaxProjY
        {
            get => _hasMaxProjY;
            private set
            {
                if (_hasMaxProjY == value)
                {
                    return;
                }

                SetProperty(nameof(HasMaxProjY), ref _hasMaxProjY, value);
            }
        }

        public bool HasMaxProjZ
        {
            get => _hasMaxProjZ;
            private set
            {
                if (_hasMaxProjZ == value)
                {
                    return;
                }

                SetProperty(nameof(HasMaxProjZ), ref _hasMaxProjZ, value);
            }
        }

        public bool IsMaxProjectionActive
        {
            get => _isMaxProjectionActive;
            private set
            {
                if (_isMaxProjectionActive == value)
                {
                    return;
                }

                SetProperty(nameof(IsMaxProjectionActive), ref _isMaxProjectionActive, value);
            }
        }

        public bool IsMaxProjXActive
        {
            get => _isMaxProjXActive;
            private set
            {
                if (_isMaxProjXActive == value)
                {
                    return;
                }

                SetProperty(nameof(IsMaxProjXActive), ref _isMaxProjXActive, value);
            }
        }

        public bool IsMaxProjYActive
        {
            get => _isMaxProjYActive;
            private set
            {
                if (_isMaxProjYActive == value)
                {
                    return;
                }

                SetProperty(nameof(IsMaxProjYActive), ref _isMaxProjYActive, value);
            }
        }

        public bool IsMaxProjZActive
        {
            get => _isMaxProjZActive;
            private set
            {
                if (_isMaxProjZActive == value)
                {
                    return;
                }

                SetProperty(nameof(IsMaxProjZActive), ref _isMaxProjZActive, value);
            }
        }

        public ViewModelCommand TriggerMaxProjXCommand { get; }
        public ViewModelCommand TriggerMaxProjYCommand { get; }
        public ViewModelCommand TriggerMaxProjZCommand { get; }

        public void Update()
        {
            // Only the last alternative provider counts; an empty list gives null, which matches
            // no axis key, so all three active flags turn false.
            var currentSelectedProvider = _imageViewer.SelectedDisplay.AlternativeProviderIdentifiers.Count != 0
                ? _imageViewer.SelectedDisplay.AlternativeProviderIdentifiers.Last()
                : null;
            IsMaxProjXActive = currentSelectedProvider == "MaxX";
            IsMaxProjYActive = currentSelectedProvider == "MaxY";
            IsMaxProjZActive = currentSelectedProvider == "MaxZ";
            // At most one axis flag can be true, because each compares the same single key.
            IsMaxProjectionActive = IsMaxProjXActive || IsMaxProjYActive || IsMaxProjZActive;

            // Availability is probed only while no projection is shown; otherwise the Has flags
            // keep their values from the last probe.
            if (!IsMaxProjectionActive)
            {
                var datasetPosition = _imageViewer.SelectedDisplay.DatasetPosition;

                // An axis counts as available only if the provider has optional data under that
                // key, that data is an IImageProvider, and it returns metadata for the current
                // dataset position; any null along the chain gives false. Example: a MaxZ provider
                // with no metadata at this position leaves HasMaxProjZ false.
                HasMaxProjX = (_imageViewer.SelectedDisplay.ImageProvider?.GetOptionalData("MaxX")
                                   as ImageIO.Services.ImageProviders.IImageProvider)?.GetImageMetadata(datasetPosition)
                              is not null;
                HasMaxProjY = (_imageViewer.SelectedDisplay.ImageProvider?.GetOptionalData("MaxY")
                                   as ImageIO.Services.ImageProviders.IImageProvider)?.GetImageMetadata(datasetPosition)
                              is not null;
                HasMaxProjZ = (_imageViewer.SelectedDisplay.ImageProvider?.GetOptionalData("MaxZ")
                                   as ImageIO.Services.ImageProviders.IImageProvider)?.GetImageMetadata(datasetPosition)
                              is not null;
                HasMaxProjection = HasMaxProjX || HasMaxProjY || HasMaxProjZ;
            }
        }

        /// <summary>
        /// Pressing the shown axis again removes it, and pressing a different axis replaces the
        /// shown projection. Otherwise the new key goes on top of whatever provider key is last.
        /// </summary>
        private void TriggerMaxProjection(string maxProjKey)
        {
            var currentSelectedProvider = _imageViewer.SelectedDisplay.AlternativeProviderIdentifiers.Count != 0
                ? _imageViewer.SelectedDisplay.AlternativeProviderIdentifiers.Last()
                : null;
                
            // Example: the list ends in MaxX and X is pressed, so MaxX is popped and nothing is
            // appended, which turns the projection off.
            if (currentSelectedProvider == maxProjKey)
            {
                _imageViewer.SelectedDisplay.RemoveLastAlternativeProvider();
                return;
            }

            // Example: the list ends in MaxY and Z is pressed, so MaxY is popped before MaxZ is
            // appended. A last key outside MaxProjectionKeys, or null, is left in place beneath
            // the new one.
            if (MaxProjectionUtils.MaxProjectionKeys.Contains(currentSelectedProvider))
            {
                _imageViewer.SelectedDisplay.RemoveLastAlternativeProvider();
            }
            // The factory looks up the projection on the given source under the same key; a result
            // that is not an IImageProvider becomes null.
            _imageViewer.SelectedDisplay.AppendAlternativeProvider(maxProjKey, 
                source => source.GetOptionalData(maxProjKey) as ImageIO.Services.ImageProviders.IImageProvider);
        }
    }
}
