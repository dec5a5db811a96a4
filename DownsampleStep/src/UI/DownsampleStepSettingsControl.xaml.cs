/*
 * Lets the user choose the XY and Z downsampling factors from the fixed set 1, 2, 4 and 8, shown
 * as the labels "None", "2x", "4x" and "8x". The view model edits labels, turns a model value into
 * its label on load, and turns the label back into a value on save. Validation checks the labels
 * only while the step is enabled. The user control exposes the view model as a dependency
 * property.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PostProcessingCommon.UI.ProcessingSteps;

namespace DownsampleStep.UI
{
    public class DownsampleStepSettingsViewModel : ProcessingStepSettingsViewModel<Models.Settings.DownsampleStepSettings>
    {
        #region Static
        /// <summary>
        /// Factors offered to the user; index i matches index i of DownsamplingLabels.
        /// </summary>
        private static readonly IImmutableList<int> DownsamplingValues;
        public static readonly IImmutableList<string> DownsamplingLabels;

        /// <summary>
        /// Builds the labels in the same order as the values, so 4 at index 2 gets "4x" at index 2.
        /// </summary>
        static DownsampleStepSettingsViewModel()
        {
            DownsamplingValues = ImmutableList.Create(1, 2, 4, 8);

            var labels = ImmutableArray.CreateBuilder<string>();
            foreach (var value in DownsamplingValues)
            {
                if (value == 1)
                {
                    labels.Add("None");
                }
                else
                {
                    labels.Add($"{value}x");
                }
            }
            DownsamplingLabels = labels.ToImmutable();
        }
        #endregion Static


        #region Constructors
        public DownsampleStepSettingsViewModel(Models.Settings.DownsampleStepSettings model) : base(model)
        {
            // Both edits start at "None", which is factor 1, until the model is loaded.
            _downsamplingFactorXYEdit = DownsamplingLabels[0];
            _downsamplingFactorZEdit = DownsamplingLabels[0];

            // The two factor edits are listed with EnabledEdit, because their validators return
            // null while the step is disabled.
            RegisterProperty(nameof(EnabledEdit), null, [nameof(DownsamplingFactorXYEdit), nameof(DownsamplingFactorZEdit)]);
            RegisterProperty(nameof(DownsamplingFactorXYEdit), ValidateDownsamplingFactorXYEdit);
            RegisterProperty(nameof(DownsamplingFactorZEdit), ValidateDownsamplingFactorZEdit);
        }
        #endregion Constructors


        #region Properties
        private string _downsamplingFactorXYEdit;
        public string DownsamplingFactorXYEdit
        {
            get => _downsamplingFactorXYEdit;
            set
            {
                // An unchanged value returns early, so SetEditionProperty runs only on a real
                // change.
                if (value == _downsamplingFactorXYEdit) return;
                SetEditionProperty(nameof(DownsamplingFactorXYEdit), ref _downsamplingFactorXYEdit, value);
            }
        }

        private string _downsamplingFactorZEdit;
        public string DownsamplingFactorZEdit
        {
            get => _downsamplingFactorZEdit;
            set
            {
                if (_downsamplingFactorZEdit == value) return;
                SetEditionProperty(nameof(DownsamplingFactorZEdit), ref _downsamplingFactorZEdit, value);
            }
        }
        #endregion Properties


        #region Methods
        protected override void SaveToModel()
        {
            // Maps a label back to its factor; "4x" is at index 2, which gives 4. This expects a
            // label from the list, because IndexOf returns -1 for any other string.
            Model.DownsamplingFactorXY = DownsamplingValues[DownsamplingLabels.IndexOf(DownsamplingFactorXYEdit)];
            Model.DownsamplingFactorZ = DownsamplingValues[DownsamplingLabels.IndexOf(DownsamplingFactorZEdit)];
            base.SaveToModel();
        }

        protected override void LoadModelToEdition()
        {
            // A model value outside the list falls back to index 0; for example, 3 gives -1, then
            // 0, then "None".
            var xyIndex = DownsamplingValues.IndexOf(Model.DownsamplingFactorXY);
            xyIndex = xyIndex == -1 ? 0 : xyIndex;
            DownsamplingFactorXYEdit = DownsamplingLabels[xyIndex];

            var zIndex = DownsamplingValues.IndexOf(Model.DownsamplingFactorZ);
            zIndex = zIndex == -1 ? 0 : zIndex;
            DownsamplingFactorZEdit = DownsamplingLabels[zIndex];

            base.LoadModelToEdition();
        }

        /// <summary>
        /// Returns null when valid or when the step is disabled, and otherwise returns a message; a
        /// blank value and an unknown label get different messages.
        /// </summary>
        private string? ValidateDownsamplingFactorXYEdit()
        {
            if (!EnabledEdit)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(DownsamplingFactorXYEdit))
            {
                return $"Downsampling factor for XY dimensions must be defined.";
            }

            if (!DownsamplingLabels.Contains(DownsamplingFactorXYEdit))
            {
                return $"Invalid downsampling factor for XY dimensions: {DownsamplingFactorXYEdit}";
            }

            return null;
        }

        /// <summary>
        /// Applies the same rules as the XY check to the Z edit.
        /// </summary>
        private string? ValidateDownsamplingFactorZEdit()
        {
            if (!EnabledEdit)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(DownsamplingFactorZEdit))
            {
                return $"Downsampling factor for Z dimension must be defined.";
            }

            if (!DownsamplingLabels.Contains(DownsamplingFactorZEdit))
            {
                return $"Invalid downsampling factor for Z dimension: {DownsamplingFactorZEdit}";
            }

            return null;
        }
        #endregion Methods
    }


    /// <summary>
    /// Interaction logic for DownsampleStepSettingsControl.xaml
    /// </summary>
    public partial class DownsampleStepSettingsControl : UserControl
    {
        public DownsampleStepSettingsControl()
        {
            InitializeComponent();
        }

        #region Properties

        /// <summary>
        /// Registered without metadata, so ViewModel is null until it is set or bound.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register("ViewModel", typeof(DownsampleStepSettingsViewModel), typeof(DownsampleStepSettingsControl));

        public DownsampleStepSettingsViewModel ViewModel
        {
            get { return (DownsampleStepSettingsViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }
        #endregion Properties
    }
}
