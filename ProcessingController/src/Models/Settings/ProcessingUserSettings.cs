/*
 * Gathers the settings of every processing step into one user-settings object, from input through
 * alignment, shading correction, fusion, deblurring, crop and downsample to output. Each step is
 * assigned once through an init accessor that also calls SetOwner(this), which links the step to
 * this container. Because the step objects cannot be replaced afterwards, CopyFrom updates them in
 * place one by one. Clone instead builds a fresh container around cloned steps, so those clones
 * become owned by the new container.
 */
using AlignmentStep.Models.Settings;
using CropStep.Models.Settings;
using DownsampleStep.Models.Settings;
using FusionStep.Models.Settings;
using ICCDeblurStep.Models.Settings;
using ShadingCorrectionStep.Models.Settings;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Settings.UserSettings;

namespace ProcessingController.Models.Settings;

public class ProcessingUserSettings : BaseUserSettings
{
    /// <summary>
    /// These fields are readonly and set only from the init accessors, so each one keeps the step
    /// object it received during initialization for the lifetime of this instance.
    /// </summary>
    private readonly InputStepSettings _input;
    private readonly InputMaxProjectionStepSettings _inputMaxProjection;
    private readonly AlignmentStepSettings _alignment;
    private readonly InputOptionalDataStepSettings _inputOptionalData;
    private readonly ShadingCorrectionStepSettings _shadingCorrection;
    private readonly FusionStepSettings _fusion;
    private readonly ICCDeblurStepSettings _iccDeblur;
    private readonly CropStepSettings _crop;
    private readonly DownsampleStepSettings _downsample;
    private readonly OutputStepSettings _output;

    public required InputStepSettings Input
    {
        get => _input;
        // Stores the step and then calls SetOwner with this container; every step property below
        // repeats the same two steps.
        init
        {
            _input = value;
            _input.SetOwner(this);
        }
    }

    public required InputMaxProjectionStepSettings InputMaxProjection
    {
        get => _inputMaxProjection;
        init
        {
            _inputMaxProjection = value;
            _inputMaxProjection.SetOwner(this);
        }
    }

    public required AlignmentStepSettings Alignment
    {
        get => _alignment;
        init
        {
            _alignment = value;
            _alignment.SetOwner(this);
        }
    }

    /// <summary>
    /// Unlike the other steps, this property is not marked required, so the compiler does not
    /// demand it in an object initializer.
    /// </summary>
    public InputOptionalDataStepSettings InputOptionalData
    {
        get => _inputOptionalData;
        init
        {
            _inputOptionalData = value;
            _inputOptionalData.SetOwner(this);
        }
    }

    public required ShadingCorrectionStepSettings ShadingCorrection
    {
        get => _shadingCorrection;
        init
        {
            _shadingCorrection = value;
            _shadingCorrection.SetOwner(this);
        }
    }

    public required FusionStepSettings Fusion
    {
        get => _fusion;
        init
        {
            _fusion = value;
            _fusion.SetOwner(this);
        }
    }

    public required ICCDeblurStepSettings ICCDeblur
    {
        get => _iccDeblur;
        init
        {
            _iccDeblur = value;
            _iccDeblur.SetOwner(this);
        }
    }

    public required CropStepSettings Crop
    {
        get => _crop;
        init
        {
            _crop = value;
            _crop.SetOwner(this);
        }
    }

    public required DownsampleStepSettings Downsample
    {
        get => _downsample;
        init
        {
            _downsample = value;
            _downsample.SetOwner(this);
        }
    }

    public required OutputStepSettings Output
    {
        get => _output;
        init
        {
            _output = value;
            _output.SetOwner(this);
        }
    }

    /// <summary>
    /// Each step's Clone returns object, hence the casts. Assigning the clones through the init
    /// accessors registers the new container as their owner. Version and ModifiedVersion are
    /// carried over as well.
    /// </summary>
    public override object Clone()
    {
        return new ProcessingUserSettings
        {
            Input = (InputStepSettings)Input.Clone(),
            InputMaxProjection = (InputMaxProjectionStepSettings)InputMaxProjection.Clone(),
            Alignment = (AlignmentStepSettings)Alignment.Clone(),
            InputOptionalData = (InputOptionalDataStepSettings)InputOptionalData.Clone(),
            ShadingCorrection = (ShadingCorrectionStepSettings)ShadingCorrection.Clone(),
            Fusion = (FusionStepSettings)Fusion.Clone(),
            ICCDeblur = (ICCDeblurStepSettings)ICCDeblur.Clone(),
            Crop = (CropStepSettings)Crop.Clone(),
            Downsample = (DownsampleStepSettings)Downsample.Clone(),
            Output = (OutputStepSettings)Output.Clone(),
            Version = Version,
            ModifiedVersion = ModifiedVersion
        };
    }

    /// <summary>
    /// Copies the settings of all ten steps into the existing step objects, then copies Version.
    /// ModifiedVersion is not assigned here.
    /// </summary>
    public void CopyFrom(ProcessingUserSettings other)
    {
        Input.CopyFrom(other.Input);
        InputMaxProjection.CopyFrom(other.InputMaxProjection);
        Alignment.CopyFrom(other.Alignment);
        InputOptionalData.CopyFrom(other.InputOptionalData);
        ShadingCorrection.CopyFrom(other.ShadingCorrection);
        Fusion.CopyFrom(other.Fusion);
        ICCDeblur.CopyFrom(other.ICCDeblur);
        Crop.CopyFrom(other.Crop);
        Downsample.CopyFrom(other.Downsample);
        Output.CopyFrom(other.Output);
        Version = other.Version;
    }
}
