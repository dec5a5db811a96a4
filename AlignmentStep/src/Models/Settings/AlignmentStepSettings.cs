/*
 * Groups the settings of the alignment step: an alignment name, a list of profiles, and three
 * sub-setting objects for view alignment, tile alignment and global optimization. The sub-objects
 * can only be set at initialization, and each one gets this object as owner through SetOwner. The
 * name and the profiles are read and written through the base GetProperty and SetProperty. Clone
 * builds a new instance from cloned sub-objects, while CopyFrom overwrites this instance in place.
 */
using System.Text.Json.Serialization;
using PostProcessingCommon.Models.Settings;
using System.Collections.Immutable;
using SoftwareCommon.Models.Core;

namespace AlignmentStep.Models.Settings;

public class AlignmentStepSettings : ProcessingStepSettings
{
    private readonly ViewAlignmentSettings _viewAlignment;
    private readonly TileAlignmentSettings _tileAlignment;
    private readonly GlobalOptimizationSettings _globalOptimization;
    private string _alignmentName = null!;
    private IImmutableList<AlignmentSettingsProfile> _settingsProfiles = null!;

    public required string AlignmentName
    {
        // The null-forgiving operator relies on the required initializer having assigned a name.
        get => GetProperty(ref _alignmentName)!;

        set => SetProperty(ref _alignmentName, value);
    }

    public required IImmutableList<AlignmentSettingsProfile> SettingsProfiles
    {
        get => GetProperty(ref _settingsProfiles)!;

        set => SetProperty(ref _settingsProfiles, value);
    }

    public required ViewAlignmentSettings ViewAlignment
    {
        get => _viewAlignment;
       init
        {
            _viewAlignment = value;
            _viewAlignment.SetOwner(this);
        }
    }

    public required TileAlignmentSettings TileAlignment
    {
        get => _tileAlignment;
      init
        {
            _tileAlignment = value;
            _tileAlignment.SetOwner(this);
        }
    }

    public required GlobalOptimizationSettings GlobalOptimization
    {
        get => _globalOptimization;
       init
        {
            _globalOptimization = value;
            _globalOptimization.SetOwner(this);
        }
    }

    public override object Clone()
    {
        var viewAlignment = (ViewAlignmentSettings) ViewAlignment.Clone();
        var tileAlignment = (TileAlignmentSettings) TileAlignment.Clone();
        var globalOptimization = (GlobalOptimizationSettings) GlobalOptimization.Clone();

        // The profile list is passed by reference and is not copied, while the sub-objects are
        // fresh clones; Enabled and ModifiedVersion are carried over unchanged.
        return new AlignmentStepSettings
        {
            Enabled = Enabled,
            AlignmentName = AlignmentName,
            SettingsProfiles = SettingsProfiles,
            ViewAlignment = viewAlignment,
            TileAlignment = tileAlignment,
            GlobalOptimization = globalOptimization,
            ModifiedVersion = ModifiedVersion
        };
    }

    public void CopyFrom(AlignmentStepSettings other)
    {
        Enabled = other.Enabled;
        AlignmentName = other.AlignmentName;
        SettingsProfiles = other.SettingsProfiles;
        // The sub-objects are init-only, so their values are copied into them in place instead of
        // replacing them, and each keeps this object as owner; ModifiedVersion is not copied from
        // other.
        ViewAlignment.CopyFrom(other.ViewAlignment);
        TileAlignment.CopyFrom(other.TileAlignment);
        GlobalOptimization.CopyFrom(other.GlobalOptimization);
    }
}
