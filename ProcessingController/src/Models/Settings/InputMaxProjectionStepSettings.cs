/*
 * Settings for the input max-projection step, holding only the inherited Enabled flag; Clone also
 * copies ModifiedVersion, while CopyFrom assigns just Enabled.
 */
using PostProcessingCommon.Models.Settings;

namespace ProcessingController.Models.Settings;

public class InputMaxProjectionStepSettings : ProcessingStepSettings
{
    public override object Clone()
    {
        return new InputMaxProjectionStepSettings
        {
            Enabled = Enabled,
            ModifiedVersion = ModifiedVersion
        };
    }

    public void CopyFrom(InputMaxProjectionStepSettings other)
    {
        Enabled = other.Enabled;
    }
}
