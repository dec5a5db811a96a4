/*
 * Checks a permission manager built from the product codes in LicenseUtils. The Deblur permission
 * is denied and cannot be forced on, while a permission outside the map follows manual setting.
 * The Deblur step editor reads the denial from the same manager.
 */
using ICCDeblurStep.Models.Settings;
using ICCDeblurStep.UI;
using PostProcessingCommon.Utilities;
using SoftwareCommon.Services;
using WibuLicensingCommon.Services.PermissionManager;
using Xunit;

namespace PostProcessing.Tests;

/// <summary>
/// The Deblur licence through WibuPermissionManager over the CodeMeter stand-in, which finds no
/// licence container.
/// </summary>
public class WibuLicensingCommonTests
{
    [Fact]
    public void Deblur_WithoutLicenceContainer_IsDeniedAndCannotBeSetByHand()
    {
        var manager = new WibuPermissionManager(false, LicenseUtils.WibuProductCodes);

        Assert.False(manager.HasPermission(LicenseUtils.DeblurPermission));
        // A mapped permission refuses manual setting with an exception and stays denied.
        Assert.Throws<InvalidOperationException>(() => manager.SetPermission(LicenseUtils.DeblurPermission, true));
        Assert.False(manager.HasPermission(LicenseUtils.DeblurPermission));
    }

    [Fact]
    public void PermissionNotInMap_FollowsManualSetting_AndModifiesTheManager()
    {
        var manager = new WibuPermissionManager(false, LicenseUtils.WibuProductCodes);
        Assert.False(manager.HasPermission("Export"));

        manager.SetPermission("Export", true);

        Assert.True(manager.HasPermission("Export"));
        // A single change gives a ModifiedVersion of 1.
        Assert.Equal(1, manager.ModifiedVersion);
        manager.SetPermission("Export", false);
        Assert.False(manager.HasPermission("Export"));
    }

    [Fact]
    public void DeblurStepEditor_WithoutLicence_CannotDeblurAndLoadsTheStepSwitchedOff()
    {
        var settings = new ICCDeblurStepSettings { Enabled = true, SettingsProfiles = [] };
        var services = new AppServices
        {
            LogManager = null!, PathManager = null!, SettingsManager = null!, PromptService = null!, MemoryManager = null!,
            TaskOrchestrator = null!, PermissionManager = new WibuPermissionManager(false, LicenseUtils.WibuProductCodes),
        };
        var viewModel = new ICCDeblurStepSettingsViewModel(settings, services);

        // Settings start enabled, but Update turns off both deblurring and the enabled edit when
        // the permission is missing.
        viewModel.Update();

        Assert.False(viewModel.CanDeblur);
        Assert.False(viewModel.EnabledEdit);
    }
}
