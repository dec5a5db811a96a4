/*
 * Edits one settings profile. The profile name and channel list are fixed at construction, and the
 * only editable value is the reference channel. That channel must be set and must be one of the
 * profile's channels. The parent alignment settings view model creates one of these per dataset
 * profile and turns the chosen channel into an index when saving.
 */
using System.Collections.Immutable;
using System.Linq;
using SoftwareCommon.Models.Core;
using SoftwareCommon.UI.Core;

namespace AlignmentStep.UI;

public class AlignmentStepSettingsProfileViewModel : BaseEditionViewModel
{
    private string _referenceChannelEdit;
    
    
    public AlignmentStepSettingsProfileViewModel(
        string name,
        IImmutableList<string> channels)
        : base(null)
    {
        Name = name;
        Channels = channels;
        
        RegisterProperty(nameof(ReferenceChannelEdit), ValidateReferenceChannelEdit);
    }
    
    
    public string Name { get; }
    
    public IImmutableList<string> Channels { get; }
    
    public string ReferenceChannelEdit
    {
        get => _referenceChannelEdit;
        set
        {
            if (_referenceChannelEdit == value)
                return;
                
            SetEditionProperty(nameof(ReferenceChannelEdit), ref _referenceChannelEdit, value);
        }
    }
    
    
    /// <summary>
    /// Returns an error message, or null when the reference channel is acceptable.
    /// </summary>
    private string ValidateReferenceChannelEdit()
    {
        if (ReferenceChannelEdit == null)
            return "Reference channel must be defined.";
        
        // Uses exact string equality, so a name that differs only in letter case is rejected.
        if (!Channels.Contains(ReferenceChannelEdit))
            return $"Reference channel '{ReferenceChannelEdit}' is not part of the profile channels.";
            
        return null;
    }
}
