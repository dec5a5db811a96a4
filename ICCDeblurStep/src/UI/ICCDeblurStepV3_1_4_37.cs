/*
 * Edits and runs a per-channel deblur. View models hold, for each settings profile of a dataset,
 * which channels are enabled and their object size in µm, and a task turns one source image into a
 * deblurred one. ICCDeblurStepSettingsViewModel keeps its profile list in step with the dataset
 * through UpdateDatasetSize. It copies the model into the editors in LoadModelToEdition and writes
 * them back in SaveToModel as a map from channel index to object size per profile. Its
 * AutoDownsampleEdit is pushed down to every channel, where it picks the upper limit used to
 * validate the object size. GetICCDeblurImageTask reflect-pads the image and may downsample it,
 * then runs a fixed number of iterations that alternate a per-pixel update with a frequency-domain
 * product by the array from a GetICCGreenFFTTask prerequisite, and finally upsamples, crops and
 * subtracts the estimate from the source.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using ICCDeblurStep.Services.ICCDeblurImageProvider;
using ImageIO.Models;
using ImageIO.Models.DatasetSize;
using ImageIO.Utilities;
using PostProcessingCommon.UI.ProcessingSteps;
using PostProcessingCommon.Utilities;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Services.MemoryManager.Models;
using SoftwareCommon.UI.Core;
using SoftwareCommon.Utilities;

namespace ICCDeblurStep.UI
{
    /// <summary>
    /// Edits one channel of one settings profile: whether it is deblurred, and its object size as
    /// text, validated against limits taken from GetICCDeblurImageTask.
    /// </summary>
    public class ICCDeblurStepChannelViewModel : BaseEditionViewModel
    {
        /// <summary>
        /// channelIndex is the channel's position in the dataset's channel list, and SaveToModel
        /// stores the object size under this key.
        /// </summary>
        public ICCDeblurStepChannelViewModel(string name, int channelIndex)
        {
            // Set on the field rather than through the setter, so the default "10" is in place
            // before any property is registered; LoadSettingsProfilesEditFromModel resets to the
            // same "10".
            _objectSizeEdit = "10";

            Name = name;
            ChannelIndex = channelIndex;

            // ValidateObjectSizeEdit reads EnabledEdit and AutoDownsampleEdit, so each of them is
            // registered with ObjectSizeEdit named as the property tied to it.
            RegisterProperty(nameof(EnabledEdit), nameof(ObjectSizeEdit));
            RegisterProperty(nameof(ObjectSizeEdit), ValidateObjectSizeEdit);
            RegisterProperty(nameof(AutoDownsampleEdit), nameof(ObjectSizeEdit));
        }

        public string Name { get; }

        public int ChannelIndex { get; }

        private bool _enabledEdit;

        public bool EnabledEdit
        {
            get {return _enabledEdit;}
            set
            {
                if (_enabledEdit == value)
                    return;

                SetEditionProperty(nameof(EnabledEdit), ref _enabledEdit, value);
            }
        }

        private string? _objectSizeEdit;

        public string? ObjectSizeEdit
        {
            get {return _objectSizeEdit;}
            set
            {
                if (Equals(_objectSizeEdit, value))
                    return;

                SetEditionProperty(nameof(ObjectSizeEdit), ref _objectSizeEdit, value);
            }
        }

        private bool _autoDownsampleEdit;

        public bool AutoDownsampleEdit
        {
            get {return _autoDownsampleEdit;}
            set
            {
                if (_autoDownsampleEdit == value)
                    return;

                // Set through SetProperty, unlike the two other edits, which use
                // SetEditionProperty; the value is pushed in from the step's own
                // AutoDownsampleEdit.
                SetProperty(nameof(AutoDownsampleEdit), ref _autoDownsampleEdit, value);
            }
        }

        /// <summary>
        /// Returns null for a disabled channel, so an invalid size text only counts for a channel
        /// that will be deblurred. For an enabled channel the limits passed are MinObjectSize and
        /// 100 µm with auto downsampling, or 20 µm without, so "50" lies in range only when
        /// AutoDownsampleEdit is true.
        /// </summary>
        private string? ValidateObjectSizeEdit()
        {
            if (!EnabledEdit)
                return null;

            int max = AutoDownsampleEdit ? GetICCDeblurImageTask.MaxObjectSizeWithAutoDownsample: GetICCDeblurImageTask.MaxObjectSize;
            return Number.ValidateArithmetic(_objectSizeEdit, "µm", 3, GetICCDeblurImageTask.MinObjectSize, max);
        }
    }

    public partial class ICCDeblurStepSettingsControl
    {
        public ICCDeblurStepSettingsControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// WPF dependency property backing ViewModel; the getter casts the stored value back to
        /// ICCDeblurStepSettingsViewModel.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(ICCDeblurStepSettingsViewModel), typeof(ICCDeblurStepSettingsControl));

        public ICCDeblurStepSettingsViewModel ViewModel
        {
            get { return (ICCDeblurStepSettingsViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }
    }

    public partial class ICCDeblurStepSettingsProfileControl
    {
        public ICCDeblurStepSettingsProfileControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// WPF dependency property backing ViewModel for one settings profile's editor.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(ICCDeblurStepSettingsProfileViewModel), typeof(ICCDeblurStepSettingsProfileControl));

        public ICCDeblurStepSettingsProfileViewModel ViewModel
        {
            get { return (ICCDeblurStepSettingsProfileViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }
    }

    /// <summary>
    /// Groups the channel editors of one settings profile and tracks which channel is selected;
    /// each channel is registered as a child editor under Channels.
    /// </summary>
    public class ICCDeblurStepSettingsProfileViewModel : BaseEditionViewModel
    {
        public ICCDeblurStepSettingsProfileViewModel(string name, IImmutableList<string> channels)
        {
            Name = name;

            var channelViewModelsBuilder = ImmutableArray.CreateBuilder<ICCDeblurStepChannelViewModel>(channels.Count);
            // Null names are skipped but i still advances, so ChannelIndex stays the position in
            // the source list: channels ["a", null, "b"] give two editors, with indices 0 and 2.
            for (int i = 0; i < channels.Count; i++)
            {
                string? channel = channels[i];
                if (channel is null)
                    continue;

                var channelViewModel = new ICCDeblurStepChannelViewModel(channel, i);
                channelViewModelsBuilder.Add(channelViewModel);

                // Ties the channel's validation to this profile's Channels property, with a
                // message naming the channel.
                RegisterChildEditor(channelViewModel, nameof(Channels), $"Error in channel '{channel}'.");
            }

            Channels = channelViewModelsBuilder.ToImmutable();
            // Null when the profile has no named channel.
            SelectedChannel = Channels.FirstOrDefault();
        }

        public string Name { get; }

        public IImmutableList<ICCDeblurStepChannelViewModel> Channels { get; }

        private ICCDeblurStepChannelViewModel? _selectedChannel;

        public ICCDeblurStepChannelViewModel? SelectedChannel
        {
            get {return _selectedChannel;}
            set {SetProperty(nameof(SelectedChannel), ref _selectedChannel, value);}
        }
    }

    /// <summary>
    /// Settings editor of the deblur step: one profile editor per dataset settings profile, a
    /// selected profile, and a step-wide auto-downsampling flag.
    /// </summary>
    public class ICCDeblurStepSettingsViewModel : ProcessingStepSettingsViewModel<Models.Settings.ICCDeblurStepSettings>
    {
        private readonly AppServices _services;
        /// <summary>
        /// Last dataset size seen and its ModifiedVersion; UpdateDatasetSize skips all work when
        /// neither has changed.
        /// </summary>
        private IDatasetSize? _datasetSize;
        private int? _datasetSizeVersion;
        
        public ICCDeblurStepSettingsViewModel(Models.Settings.ICCDeblurStepSettings model, AppServices services) : base(model)
        {
            _services = services;

            // Any add, remove or move in SettingsProfiles revalidates the SettingsProfiles
            // property.
            SettingsProfiles.CollectionChanged += SettingsProfilesOnCollectionChanged;

            RegisterProperty(nameof(EnabledEdit), nameof(SettingsProfiles));
        }

        public ObservableCollection<ICCDeblurStepSettingsProfileViewModel> SettingsProfiles { get; } = [];

        private ICCDeblurStepSettingsProfileViewModel? _selectedSettingsProfile;

        public ICCDeblurStepSettingsProfileViewModel? SelectedSettingsProfile
        {
            get {return _selectedSettingsProfile;}
            set {SetProperty(nameof(SelectedSettingsProfile), ref _selectedSettingsProfile, value);}
        }

        private bool _autoDownsampleEdit;
        
        /// <summary>
        /// No equality check: every set, even to the same value, goes through SetEditionProperty
        /// and is pushed to every channel of every current profile. This changes the maximum that
        /// each channel's object size is validated against.
        /// </summary>
        public bool AutoDownsampleEdit
        {
            get {return _autoDownsampleEdit;}
            set
            {
                SetEditionProperty(nameof(AutoDownsampleEdit), ref _autoDownsampleEdit, value);
                foreach (ICCDeblurStepSettingsProfileViewModel settingsProfileViewModel in SettingsProfiles)
                {
                    foreach (ICCDeblurStepChannelViewModel channelViewModel in settingsProfileViewModel.Channels)
                    {
                        channelViewModel.AutoDownsampleEdit = value;
                    }
                }
            }
        }

        /// <summary>
        /// Read in LoadModelToEdition; without the "Deblur" permission the loaded step is forced to
        /// disabled.
        /// </summary>
        public bool CanDeblur => _services.PermissionManager.HasPermission("Deblur");

        /// <summary>
        /// Brings SettingsProfiles in line with the dataset's profile list. It drops profiles that
        /// are gone, moves kept ones into the dataset's order and inserts new ones at their
        /// position. For example, editors [A, B, C] and dataset [C, A] lead to removing B, giving
        /// [A, C], then moving C from index 1 to 0, giving [C, A].
        /// </summary>
        public override void UpdateDatasetSize(IDatasetSize datasetSize)
        {
            // The same instance with the same ModifiedVersion means there is nothing to do; a
            // changed instance that reports a new version still triggers a resync.
            if (ReferenceEquals(_datasetSize, datasetSize) && _datasetSizeVersion == datasetSize?.ModifiedVersion)
                return;

            _datasetSize = datasetSize;
            _datasetSizeVersion = datasetSize?.ModifiedVersion;

            // Remove profiles that are not in dataset anymore
            foreach (ICCDeblurStepSettingsProfileViewModel settingsProfileViewModel in SettingsProfiles.Where(sp => !datasetSize.SettingsProfiles.Contains(sp.Name)).ToList())
            {
                // Unregistered before it leaves the collection, pairing the RegisterChildEditor
                // call made when it was inserted.
                UnregisterChildEditor(settingsProfileViewModel);
                SettingsProfiles.Remove(settingsProfileViewModel);
            }

            // At step i, positions 0 to i-1 already hold the dataset's profiles for those indices,
            // so moving to or inserting at i extends the matching prefix by one.
            for (int i = 0; i < datasetSize.SettingsProfiles.Count; i++)
            {
                // Add or move profile
                string settingsProfileName = datasetSize.SettingsProfiles[i];

                // A profile whose name is still present keeps its existing editor, with its
                // channel list and edits unchanged; only its position can change.
                ICCDeblurStepSettingsProfileViewModel? profileViewModel = SettingsProfiles.FirstOrDefault(sp => sp.Name == settingsProfileName);
                if (profileViewModel is not null)
                {
                    int index = SettingsProfiles.IndexOf(profileViewModel);
                    if (index != i)
                    {
                        SettingsProfiles.Move(index, i);
                    }

                    continue;
                }

                IImmutableList<string> channels = datasetSize.GetChannels(settingsProfileName);
                var settingsProfilesViewModel = new ICCDeblurStepSettingsProfileViewModel(settingsProfileName, channels);
                // A new profile takes the step's current AutoDownsampleEdit, so its channels
                // validate against the same maximum as the rest.
                foreach (ICCDeblurStepChannelViewModel channelViewModel in settingsProfilesViewModel.Channels)
                {
                    channelViewModel.AutoDownsampleEdit = AutoDownsampleEdit;
                }

                RegisterChildEditor(settingsProfilesViewModel, nameof(SettingsProfiles), $"Errors in settings profile '{settingsProfileName}'.");

                SettingsProfiles.Insert(i, settingsProfilesViewModel);
            }

            // Select another profile if the current selected one is not in dataset anymore
            if (!SettingsProfiles.Contains(SelectedSettingsProfile))
                SelectedSettingsProfile = SettingsProfiles.FirstOrDefault();
        }

        /// <summary>
        /// Writes one model profile per editor, in editor order. Each one maps ChannelIndex to
        /// object size for enabled channels only, so a disabled channel has no entry.
        /// LoadSettingsProfilesEditFromModel later reads that missing entry as disabled.
        /// </summary>
        protected override void SaveToModel()
        {
            var settingsProfilesBuilder = ImmutableArray.CreateBuilder<Models.Settings.ICCDeblurSettingsProfile>(SettingsProfiles.Count);
            foreach (ICCDeblurStepSettingsProfileViewModel settingsProfilesViewModel in SettingsProfiles)
            {
                var channelsBuilder = ImmutableDictionary.CreateBuilder<int, double>();
                foreach (ICCDeblurStepChannelViewModel channelViewModel in settingsProfilesViewModel.Channels)
                {
                    // Disabled channels are left out of the map entirely, whatever their text.
                    if (channelViewModel.EnabledEdit == false)
                        continue;

                    // Validation is enforced only for enabled channels of an enabled step, so the
                    // text may not parse; the channel's stored entry, if any, is then kept.
                    if (Number.TryParseDoubleArithmetic(channelViewModel.ObjectSizeEdit, out double objectSize))
                        channelsBuilder.Add(channelViewModel.ChannelIndex, objectSize);
                    else if (Model.SettingsProfiles.FirstOrDefault(sp => sp.Name == settingsProfilesViewModel.Name)?.ChannelToObjectSize
                                 .TryGetValue(channelViewModel.ChannelIndex, out double stored) == true)
                        channelsBuilder.Add(channelViewModel.ChannelIndex, stored);
                }

                // ChannelIndex values within a profile are distinct loop indices, so Add never
                // meets a duplicate key.
                settingsProfilesBuilder.Add(new Models.Settings.ICCDeblurSettingsProfile(settingsProfilesViewModel.Name, channelsBuilder.ToImmutable()));
            }

            // Replaces the whole list, so model profiles with no editor in SettingsProfiles are
            // dropped.
            Model.SettingsProfiles = settingsProfilesBuilder.ToImmutable();
            Model.AutoDownsample = AutoDownsampleEdit;
            base.SaveToModel();
        }

        /// <summary>
        /// Order matters. The base load runs first, then the permission check may override
        /// EnabledEdit, then the channel editors are filled. AutoDownsampleEdit comes last, so its
        /// setter pushes the loaded flag onto channels that are already loaded.
        /// </summary>
        protected override void LoadModelToEdition()
        {
            base.LoadModelToEdition();

            if (!CanDeblur)
                EnabledEdit = false;

            LoadSettingsProfilesEditFromModel();

            AutoDownsampleEdit = Model.AutoDownsample;
        }

        /// <summary>
        /// Resets every channel to disabled with "10", then re-enables those listed in the model
        /// profile of the same name; a profile with no model entry stays fully reset.
        /// </summary>
        private void LoadSettingsProfilesEditFromModel()
        {
            foreach (ICCDeblurStepSettingsProfileViewModel settingsProfilesViewModel in SettingsProfiles)
            {
                foreach (ICCDeblurStepChannelViewModel resetChannelViewModel in settingsProfilesViewModel.Channels)
                {
                    resetChannelViewModel.EnabledEdit = false;
                    resetChannelViewModel.ObjectSizeEdit = "10";
                }

                Models.Settings.ICCDeblurSettingsProfile? settingsProfileModel = Model.SettingsProfiles.FirstOrDefault(sp => sp.Name == settingsProfilesViewModel.Name);
                if (settingsProfileModel is null)
                    continue;

                foreach ((int channelIndex, double objectSize) in settingsProfileModel.ChannelToObjectSize)
                {
                    // Model entries whose index has no channel editor, for example a channel no
                    // longer in the dataset, are ignored.
                    ICCDeblurStepChannelViewModel? channelViewModel = settingsProfilesViewModel.Channels.FirstOrDefault(c => c.ChannelIndex == channelIndex);
                    if (channelViewModel is null)
                        continue;

                    channelViewModel.EnabledEdit = true;
                    // At most three decimals, with trailing zeros dropped: 2.5 gives "2.5" and
                    // 3.14159 gives "3.142".
                    channelViewModel.ObjectSizeEdit = $"{objectSize:0.###}";
                }
            }
        }

        /// <summary>
        /// Runs on every collection change, including the moves made by UpdateDatasetSize.
        /// </summary>
        private void SettingsProfilesOnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            ValidateProperty(nameof(SettingsProfiles));
        }
    }
}

namespace ICCDeblurStep.Services.ICCDeblurImageProvider
{
    /// <summary>
    /// Deblurs one 2D image for one object size. Its prerequisites are the source image bytes and a
    /// float array from GetICCGreenFFTTask, sized for the padded, downsampled image.
    /// </summary>
    public class GetICCDeblurImageTask : ITask
    {
        // Legend algorithm settings
        private const int Iterations = 10;

        /// <summary>
        /// GetFeatureScale divides object size in pixels by this; 10 µm at 1 µm per pixel gives 10
        /// / 1 / 8 = 1.25.
        /// </summary>
        private const double ScalingFactor = 8d;

        // Legend algorithm options
        private const int PadFactor = 5;

        /// <summary>
        /// In ApplyLegendAlgoFirstEq, a residual above this value leaves the estimate unchanged.
        /// </summary>
        private const float HalfQuadThreshold = 6;

        /// <summary>
        /// Twice Alpha, 0.99, is the fraction of a residual at or below the threshold that
        /// ApplyLegendAlgoFirstEq adds to the estimate.
        /// </summary>
        private const float Alpha = 0.495f;

        /// <summary>
        /// Object size limits in µm, also used by ICCDeblurStepChannelViewModel for validation; the
        /// larger maximum applies only with auto downsampling.
        /// </summary>
        public const int MinObjectSize = 1;

        public const int MaxObjectSize = 20;

        public const int MaxObjectSizeWithAutoDownsample = 100;
        
        /// <summary>
        /// Object size in pixels per step of downsampling: sizes under 10 pixels are never
        /// downsampled, and each further multiple of 10 raises the factor by one.
        /// </summary>
        private const int MinDownsampledImageSize = 10;

        private readonly int _width;
        private readonly int _height;
        private readonly int _bytesPerPixel;
        private readonly int _downsamplingFactor;
        private readonly int _padLength;
        private readonly int _paddedWidth;
        private readonly int _paddedHeight;
        
        /// <summary>
        /// All sizes derived here are fixed for the task. Execute divides the padded sizes by the
        /// factor the same way as the GetICCGreenFFTTask built here, so both arrays describe the
        /// same grid.
        /// </summary>
        public GetICCDeblurImageTask(ITask getSourceImageTask, ImageSize sourceImageSize, double voxelXYSize, double objectSize, bool autoDownsample, int threadCount)
        {
            if (!autoDownsample && objectSize is < MinObjectSize or > MaxObjectSize)
                throw new ArgumentOutOfRangeException(nameof(objectSize), $"Object size must be between {MinObjectSize} and {MaxObjectSize} micrometers.");

            if (autoDownsample && objectSize is < MinObjectSize or > MaxObjectSizeWithAutoDownsample)
                throw new ArgumentOutOfRangeException(nameof(objectSize), $"Object size must be between {MinObjectSize} and {MaxObjectSizeWithAutoDownsample} micrometers.");
            
            _width = sourceImageSize.Width;
            _height = sourceImageSize.Height;
            _bytesPerPixel = sourceImageSize.BytesPerPixel;
            _downsamplingFactor = GetDownsamplingFactor(objectSize: objectSize, voxelXYSize: voxelXYSize, downsample: autoDownsample);
            _padLength = GetPadLength(objectSize: objectSize, voxelXYSize: voxelXYSize, downsample: autoDownsample);
            // Padding is added on both sides: a 100 x 80 image with a pad of 40 becomes 180 x 160.
            _paddedWidth = _width + 2 * _padLength;
            _paddedHeight = _height + 2 * _padLength;

            // Similar to 'CreateFeatureKernel2DParams' func
            double featureScale = GetFeatureScale(objectSize: objectSize, voxelXYSize: voxelXYSize) / _downsamplingFactor;

            // The kernel gets the feature scale in downsampled pixels. For 25 µm at 1 µm per pixel
            // with auto downsampling, that is 25 / 1 / 8 = 3.125, divided by the factor 2, giving
            // 1.5625.
            var getGreenFFTTask = new GetICCGreenFFTTask(width: _paddedWidth / _downsamplingFactor, height: _paddedHeight / _downsamplingFactor, featureScale, threadCount);
            // Execute reads result 0 as the source bytes and result 1 as the kernel floats, so
            // this order must be kept.
            Prerequisites = [getSourceImageTask, getGreenFFTTask];
            // The id is built from the source task's id, the object size and the downsampling
            // factor.
            Id = new GetICCDeblurImageTaskId(getSourceImageTask.Id, ObjectSize: objectSize, DownsamplingFactor: _downsamplingFactor);

            ThreadCount = threadCount;
        }

        public BaseUniqueId Id { get; }

        public IImmutableList<ITask> Prerequisites { get; }
        
        public int ThreadCount { get; }

        /// <summary>
        /// Pads by reflection and downsamples when the factor is above 1. It then converts to the
        /// FFT layout, iterates, converts back, upsamples, crops to the source size, subtracts from
        /// the source and clamps. A failed buffer allocation is reported as cancellation, and an
        /// FFT error ends the task with that message.
        /// </summary>
        public TaskResult Execute(IImmutableList<DetailedTaskResult> prerequisitesResults, int threadCount, MemoryManager memoryManager, CancellationToken cancellationToken)
        {
            // Apply reflection padding
            var imageToDeblur = (byte[])prerequisitesResults[0].Data;
            var greenFFT = (float[])prerequisitesResults[1].Data;

            // Padded byte image, with _bytesPerPixel bytes per pixel like the source.
            if (!memoryManager.AllocateBuffer<byte>(_paddedHeight * _paddedWidth * _bytesPerPixel, out var reflectPaddedImage, out var reflectPaddedImageBuffer, cancellationToken))
                return TaskResult.Failure("Task was cancelled.");
            
            ImageUtils.ReflectPadding(imageToDeblur, reflectPaddedImage,
                _width, _height, _bytesPerPixel,
                _padLength, _padLength, _padLength, _padLength);

            // Downsample
            int downsampledImageWidth = _paddedWidth;
            int downsampledImageHeight = _paddedHeight;
            Span<byte> downsampledImage = reflectPaddedImage;
            // Sizes use integer division, so remainder rows and columns are dropped: a padded
            // width of 262 or 263 with factor 2 both give 131.
            if (_downsamplingFactor > 1)
            {
                int paddedWidth = downsampledImageWidth;
                int paddedHeight = downsampledImageHeight;
                
                downsampledImageWidth /= _downsamplingFactor;
                downsampledImageHeight /= _downsamplingFactor;
                
                if (!memoryManager.AllocateBuffer<byte>(downsampledImageWidth * downsampledImageHeight * _bytesPerPixel, out downsampledImage, out var downsampledImageBuffer, cancellationToken))
                    return TaskResult.Failure("Task was cancelled.");

                ImageUtils.DownsampleLinear(reflectPaddedImage, downsampledImage, (paddedWidth, paddedHeight), _bytesPerPixel, _downsamplingFactor, downsampledImageWidth);
            }

            // FFT
            int fftPaddedLength = MKLUtils.GetFFTImage2DSize(downsampledImageWidth, downsampledImageHeight);
            // Both buffers get the length returned by GetFFTImage2DSize for the downsampled size;
            // the estimate is refined in place while referenceImage keeps the starting data.
            if (!memoryManager.AllocateBuffer<float>(fftPaddedLength, out var referenceImage, out var referenceImageBuffer, cancellationToken) ||
                !memoryManager.AllocateBuffer<float>(fftPaddedLength, out var currentEstimate, out var currentEstimateBuffer, cancellationToken))
                return TaskResult.Failure("Task was cancelled.");
            MKLUtils.Image2DToFFTFormat(downsampledImage, referenceImage, downsampledImageWidth, downsampledImageHeight, _bytesPerPixel);
            // The estimate starts equal to the reference. referenceImage then stays unchanged as the
            // reference for every iteration.
            referenceImage.CopyTo(currentEstimate);
            
            // Iterate
            for (int iteration = 0; iteration < Iterations; iteration++)
            {
                // Each iteration first updates the estimate per pixel against the reference, then
                // replaces it with its frequency-domain product with greenFFT.
                ApplyLegendAlgoFirstEq(currentEstimate, referenceImage, halfQuadThreshold: HalfQuadThreshold);
                string? errorMsg = ApplyLegendAlgoSecondEq(currentEstimate, greenFFT, downsampledImageWidth, downsampledImageHeight, threadCount);
                if (errorMsg is not null)
                {
                    return TaskResult.Failure(errorMsg);
                }
            }

            // Output FFT image format
            int finalImageWidth = downsampledImageWidth;
            int finalImageHeight = downsampledImageHeight;
            if (!memoryManager.AllocateBuffer<float>(finalImageWidth * finalImageHeight, out var deblurredDownsampledImage, out var deblurredDownsampledImageBuffer, cancellationToken))
                return TaskResult.Failure("Task was cancelled.");
            
            // Back to a plain width x height float image, one value per pixel.
            MKLUtils.FFTFormatToImage2D(currentEstimate, deblurredDownsampledImage, finalImageWidth, finalImageHeight);

            // Upsample
            int upsampledImageStart = _padLength;
            // When downsampled, the image is upsampled and the crop start moves back by the
            // factor. For a pad of 81, factor 2 and downsampled width 131, the upsampled width is
            // (131 - 2) x 2 = 258 and the crop starts at 79.
            if (_downsamplingFactor > 1)
            {
                int downsampledWidth = finalImageWidth;
                int downsampledHeight = finalImageHeight;
                
                // MKL FFT return result needs cropping.
                finalImageWidth = (finalImageWidth - 2) * _downsamplingFactor;
                finalImageHeight = (finalImageHeight - 2) * _downsamplingFactor;
                
                if (!memoryManager.AllocateBuffer<float>(finalImageWidth * finalImageHeight, out var upsampledImage, out var upsampledImageBuffer, cancellationToken))
                    return TaskResult.Failure("Task was cancelled.");

                ImageUtils.UpsampleLinear(deblurredDownsampledImage, upsampledImage, (downsampledWidth, downsampledHeight), _downsamplingFactor);
                deblurredDownsampledImage = upsampledImage;
                upsampledImageStart -= _downsamplingFactor;
            }

            // Crop image
            if (!memoryManager.AllocateBuffer<float>(_width * _height, out var deblurredCroppedImage, out var deblurredCroppedImageBuffer, cancellationToken))
                return TaskResult.Failure("Task was cancelled.");

            // Keeps a _width x _height window starting at (upsampledImageStart,
            // upsampledImageStart); without downsampling that start is the pad length, which
            // removes the reflected border.
            ImageUtils.Crop(deblurredDownsampledImage, deblurredCroppedImage,
                width: finalImageWidth, x1: upsampledImageStart, x2: _width + upsampledImageStart,
                y1: upsampledImageStart, y2: _height + upsampledImageStart);

            // Subtract image to deblur to obtain result image
            if (!memoryManager.AllocateBuffer<float>(_height * _width, out var resultImage, out var resultImageBuffer, cancellationToken))
                return TaskResult.Failure("Task was cancelled.");
            // Source bytes converted to floats, to serve as the minuend of the subtraction.
            ImageUtils.ByteToFloat(imageToDeblur, resultImage, _bytesPerPixel);
            // After the subtraction, resultImage holds the source minus the
            // estimate. Clamping then removes negatives before the byte conversion.
            MKLUtils.Subtract(resultImage, deblurredCroppedImage, resultImage);

            // Largest value the output pixel depth holds: 255 for one byte per pixel, 65535 for
            // two.
            float range = (float)(Math.Pow(2, _bytesPerPixel * 8) - 1);
            ImageUtils.Clamp(resultImage, 0, range);

            int deblurredImageSize = _height * _width * _bytesPerPixel;
            // Records the output size with the memory manager under this task's Id before the
            // result array is created.
            memoryManager.AllocateData(Id, deblurredImageSize, CacheBehavior.Data);

            var deblurredImage = new byte[deblurredImageSize];
            ImageUtils.FloatToByte(resultImage, deblurredImage, _bytesPerPixel);

            return TaskResult.Success(deblurredImage);
        }

        /// <summary>
        /// Returns 1 unless auto downsampling is on and the object spans at least 10 pixels;
        /// otherwise returns floor(pixels / 10). So 5 µm at 1 µm per pixel gives 1, 25 µm gives 2,
        /// and 50 µm at 0.5 µm gives 10.
        /// </summary>
        private static int GetDownsamplingFactor(double objectSize, double voxelXYSize, bool downsample)
        {
            if(!downsample)
                return 1;
            
            double featureScale = objectSize / voxelXYSize;
            
            if (featureScale < MinDownsampledImageSize)
                return 1;

            return (int)Math.Floor(featureScale / MinDownsampledImageSize);
        }
        
        /// <summary>
        /// Object size in pixels divided by ScalingFactor.
        /// </summary>
        private static double GetFeatureScale(double objectSize, double voxelXYSize)
        {
            // auto scaling strategy here
            return objectSize / voxelXYSize / ScalingFactor;
        }

        /// <summary>
        /// Pad is 2 x PadFactor times half the scaled extent rounded up, plus factor - 1, using the
        /// undivided feature scale. 10 µm at 1 µm per pixel without downsampling: 5 x 1.25 / 2 =
        /// 3.125, ceiling 4, times 10 gives 40. With auto downsampling at 25 µm: 5 x 3.125 / 2 =
        /// 7.8125, ceiling 8, so 80 + 2 - 1 = 81.
        /// </summary>
        public static int GetPadLength(double objectSize, double voxelXYSize, bool downsample)
        {
            // Similar to 'CreateFeatureKernel2DParams' func
            int downsamplingFactor = GetDownsamplingFactor(objectSize: objectSize, voxelXYSize: voxelXYSize, downsample: downsample);
            double featureScale = GetFeatureScale(objectSize: objectSize, voxelXYSize: voxelXYSize);
            
            return 2 * PadFactor * (int)Math.Ceiling(PadFactor * featureScale / 2) + downsamplingFactor - 1;
        }

        /// <summary>
        /// Per pixel, with residual = reference - estimate: above halfQuadThreshold the estimate is
        /// unchanged, otherwise it becomes estimate + 2 x Alpha x residual. Reference 100 and
        /// estimate 98 give residual 2 and loss -2 + 0.495 x 4 = -0.02, so the new estimate is
        /// 99.98. Estimate 90 gives residual 10 &gt; 6 and stays 90. Negative residuals are always
        /// under the threshold, so an estimate of 110 becomes 100.1.
        /// </summary>
        private static void ApplyLegendAlgoFirstEq(Span<float> currentEstimate, ReadOnlySpan<float> referenceImage, float halfQuadThreshold)
        {
            // With Vector
            int vectorSize = Vector<float>.Count;
            // The vector part covers whole multiples of Vector<float>.Count; with 8 lanes and 1003
            // values, 125 vectors cover 1000 and the scalar loop handles the last 3.
            int iterations = currentEstimate.Length / vectorSize;
            int start = iterations * vectorSize;

            var alphaVector = new Vector<float>(Alpha);
            var halfQuadThresholdVector = new Vector<float>(halfQuadThreshold);
            var twoVector = new Vector<float>(2);
            Span<Vector<float>> currentEstimateV = MemoryMarshal.Cast<float, Vector<float>>(currentEstimate[..start]);
            ReadOnlySpan<Vector<float>> referenceImageV = MemoryMarshal.Cast<float, Vector<float>>(referenceImage[..start]);
            
            for (int i = 0; i < iterations; i++)
            {
                Vector<float> update = referenceImageV[i] - currentEstimateV[i];
                // Lane-wise form of the scalar choice below: zero where the residual exceeds the
                // threshold, twice the residual elsewhere.
                Vector<float> selector = System.Numerics.Vector.ConditionalSelect(System.Numerics.Vector.GreaterThan(update, halfQuadThresholdVector), Vector<float>.Zero, twoVector * update);
                Vector<float> loss = -update + alphaVector * selector;
                currentEstimateV[i] = referenceImageV[i] + loss;
            }

            // Remaining pixels
            for (int i = start; i < currentEstimate.Length; i++)
            {
                float update = referenceImage[i] - currentEstimate[i];
                float selector = update > halfQuadThreshold ? 0 : 2 * update;
                float loss = -update + Alpha * selector;
                currentEstimate[i] = referenceImage[i] + loss;
            }
        }

        /// <summary>
        /// Forward FFT in place, complex product with greenFFT, then inverse FFT in place. Returns
        /// the first error text from the FFT calls, or null on success. greenFFT is built for the
        /// same padded, downsampled size.
        /// </summary>
        private static string? ApplyLegendAlgoSecondEq(Span<float> currentEstimate, ReadOnlySpan<float> greenFFT, int width, int height, int threadCount)
        {
            var fftError = MKLUtils.FFT2(currentEstimate, width, height, threadCount);
            if (fftError is not null)
                return fftError;

            // The output is the first input, so the product overwrites the spectrum in place.
            MKLUtils.MultiplyComplex(currentEstimate, greenFFT, currentEstimate);

            var ifftError = MKLUtils.IFFT2(currentEstimate, width, height, threadCount);
            if (ifftError is not null)
                return ifftError;
            
            return null;
        }
    }
}
