using System;
using AlignmentStep.Models.Settings;
using System.Collections.Immutable;
using SoftwareCommon.UI.Core;
using System.Linq;
using SoftwareCommon.Utilities;

namespace AlignmentStep.UI
{
    /// <summary>
    ///     An class that handles the edition of the alignment settings using <see cref="AlignmentSettingsView" />.
    /// </summary>
    public class ViewAlignmentSettingsViewModel : BaseEditionViewModel<ViewAlignmentSettings>
    {
        // To add downsampling values, only update this list and code elsewhere should not need to be modified.
        private static readonly IImmutableList<int> DownsamplingValues = ImmutableList.Create(1, 2, 4, 8);


        /// <summary>The downsampling factors as a easy to read labels. Indexes should be the same as in <see cref="DownsamplingValues" />.</summary>
        public static readonly IImmutableList<string> DownsamplingLabels;

        /// <summary>
        /// Downsampling edits hold a label from DownsamplingLabels, not a number, and are mapped
        /// back to DownsamplingValues by index on save.
        /// </summary>
        private string _downsamplingFactorXYEdit;
        private string _downsamplingFactorZEdit;

        private bool _interpolateCorrelationEdit;

        private string _sharpnessMaxFeatureSizeEdit;


        /// <inheritdoc />
        static ViewAlignmentSettingsViewModel()
        {
            // Labels are built in the same order as DownsamplingValues so that an index into one
            // is valid in the other; 1 becomes "None" and 4 becomes "4x".
            var downsamplingLabelsBuilder = ImmutableArray.CreateBuilder<string>();
            foreach (int downsamplingValue in DownsamplingValues)
            {
                if (downsamplingValue == 1)
                    downsamplingLabelsBuilder.Add("None");
                else
                    downsamplingLabelsBuilder.Add($"{downsamplingValue}x");
            }

            DownsamplingLabels = downsamplingLabelsBuilder.ToImmutable();
        }


        /// <inheritdoc />
        public ViewAlignmentSettingsViewModel(ViewAlignmentSettings model) : base(model)
        {
            // Both edits start at the first label so they are never null before a model is loaded.
            _downsamplingFactorXYEdit = DownsamplingLabels[0];
            _downsamplingFactorZEdit = DownsamplingLabels[0];

            // Only these three edits get a validator; InterpolateCorrelationEdit is a bool and
            // cannot hold an invalid value.
            RegisterProperty(nameof(DownsamplingFactorXYEdit), ValidateDownsamplingFactorXYEdit);
            RegisterProperty(nameof(DownsamplingFactorZEdit), ValidateDownsamplingFactorZEdit);
            RegisterProperty(nameof(SharpnessMaxFeatureSizeEdit), ValidateSharpnessMaxFeatureSizeEdit);
        }


        /// <summary>The downsampling factor for the X and Y dimensions for editing as a <see cref="DownsamplingLabels" />.</summary>
        public string DownsamplingFactorXYEdit
        {
            get => _downsamplingFactorXYEdit;
            set 
            {
                if (_downsamplingFactorXYEdit == value) return;
                SetEditionProperty(nameof(DownsamplingFactorXYEdit), ref _downsamplingFactorXYEdit, value);
            }
        }


        /// <summary>The downsampling factor for the Z dimension for editing but as a <see cref="DownsamplingLabels" />.</summary>
        public string DownsamplingFactorZEdit
        {
            get => _downsamplingFactorZEdit;
            set 
            {
                if (_downsamplingFactorZEdit == value) return;
                SetEditionProperty(nameof(DownsamplingFactorZEdit), ref _downsamplingFactorZEdit, value);
            }
        }


        /// <summary>Whether to interpolate the correlation values for more precision.</summary>
        public bool InterpolateCorrelationEdit
        {
            get => _interpolateCorrelationEdit;
            set 
            {
                if (_interpolateCorrelationEdit == value) return;
                SetEditionProperty(nameof(InterpolateCorrelationEdit), ref _interpolateCorrelationEdit, value);
            }
        }


        /// <summary>The maximum size of a feature used by the sharpness computation, for edition.</summary>
        public string SharpnessMaxFeatureSizeEdit
        {
            get => _sharpnessMaxFeatureSizeEdit;
            set 
            {
                if (_sharpnessMaxFeatureSizeEdit == value) return;
                SetEditionProperty(nameof(SharpnessMaxFeatureSizeEdit), ref _sharpnessMaxFeatureSizeEdit, value);
            }
        }


        /// <inheritdoc />
        protected override void SaveToModel()
        {
            // Relies on the validators having passed: a label not in DownsamplingLabels gives
            // IndexOf -1 and the indexer throws. A disabled step is not validated, so a size that
            // does not parse keeps the stored value.
            Model.DownsamplingFactorXY = DownsamplingValues[DownsamplingLabels.IndexOf(DownsamplingFactorXYEdit)];
            Model.DownsamplingFactorZ = DownsamplingValues[DownsamplingLabels.IndexOf(DownsamplingFactorZEdit)];
            Model.InterpolateCorrelation = InterpolateCorrelationEdit;
            if (int.TryParse(SharpnessMaxFeatureSizeEdit, out var sharpnessMaxFeatureSize))
                Model.SharpnessMaxFeatureSize = sharpnessMaxFeatureSize;

            base.SaveToModel();
        }


        /// <inheritdoc />
        protected override void LoadModelToEdition()
        {
            int downsamplingIndexXY = DownsamplingValues.IndexOf(Model.DownsamplingFactorXY);
            // A model factor outside DownsamplingValues, such as 3, falls back to index 0, so
            // loading never fails and the edit shows "None".
            downsamplingIndexXY = downsamplingIndexXY == -1 ? 0 : downsamplingIndexXY;
            DownsamplingFactorXYEdit = DownsamplingLabels[downsamplingIndexXY];

            int downsamplingIndexZ = DownsamplingValues.IndexOf(Model.DownsamplingFactorZ);
            downsamplingIndexZ = downsamplingIndexZ == -1 ? 0 : downsamplingIndexZ;
            DownsamplingFactorZEdit = DownsamplingLabels[downsamplingIndexZ];

            InterpolateCorrelationEdit = Model.InterpolateCorrelation;
            SharpnessMaxFeatureSizeEdit = Model.SharpnessMaxFeatureSize.ToString();

            base.LoadModelToEdition();
        }


        private string? ValidateDownsamplingFactorXYEdit()
        {
            if (string.IsNullOrWhiteSpace(DownsamplingFactorXYEdit))
                return "Downsampling factor for XY dimensions must be defined.";

            // Only exact labels are accepted, so "2" or "2X" are rejected even though "2x" is
            // valid.
            if (!DownsamplingLabels.Contains(DownsamplingFactorXYEdit))
                return $"Invalid downsampling factor for XY dimensions: {DownsamplingFactorXYEdit}";
            
            return null;
        }


        private string? ValidateDownsamplingFactorZEdit()
        {
            if (string.IsNullOrWhiteSpace(DownsamplingFactorZEdit))
                return "Downsampling factor for Z dimension must be defined.";

            if (!DownsamplingLabels.Contains(DownsamplingFactorZEdit))
                return $"Invalid downsampling factor for Z dimension: {DownsamplingFactorZEdit}";

            return null;
        }


        private string? ValidateSharpnessMaxFeatureSizeEdit()
        {
            // The feature size must be a whole number of at least 1; it later divides the spectrum
            // width, so zero is excluded.
            return Number.Validate(SharpnessMaxFeatureSizeEdit, "px", 0, lowerBound: 1);
        }
    }
}
