/*
 * Loads and saves an AlignmentResults object as a JSON file through the settings manager of the
 * supplied AppServices. Both calls build the file path through GetAlignmentDirectory from the same
 * experiment directory, settings profile and position, so a save and a later load with equal
 * arguments address the same file. Each method reports failure as a returned error message, with
 * null meaning success.
 */
using AlignmentStep.Models;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Services;
using SoftwareCommon.Services.SettingsConverter;
using System.Collections.Immutable;
using System.IO;

namespace AlignmentStep.Utilities;

/// <summary>
/// Utilities for AlignmentResults
/// </summary>
public static class AlignmentResultsUtils
{

    /// <summary>
    /// Keep track of conversions between versions of AlignmentResults files
    /// </summary>
    private static readonly UserSettingsConversionManager AlignmentResultsConversionManager = new(ImmutableList.Create<IUserSettingsConverter>());

    public const string AlignmentResultsKey = "AlignmentResults";

    public const string AlignmentResultsFileName = AlignmentResultsKey + ".json";

    public static string? GetAlignmentResults(AppServices services, string experimentDirectory, string settingsProfile, string position, out AlignmentResults alignmentResults)
    {
        string alignmentResultsFile = Path.Combine(GetAlignmentDirectory(experimentDirectory, settingsProfile, position), AlignmentResultsFileName);
        string? errorMessage = services.SettingsManager.LoadUserSettings(
            alignmentResultsFile, 
            out alignmentResults, 
            AlignmentResultsConversionManager,
            services.LogManager);
        if (errorMessage != null) 
        {           
            return errorMessage;
        }
        else
        {
            // Loading can succeed without producing an object, so an empty AlignmentResults is
            // substituted and a null return always comes with a non-null result.
            if (alignmentResults == null)
            {
                alignmentResults = new AlignmentResults();
            }
        }

        return null;
    }

    public static string? SaveAlignmentResults(AppServices services, string experimentDirectory, string settingsProfile, string position, AlignmentResults alignmentResults)
    {
        string alignmentResultsFile = Path.Combine(GetAlignmentDirectory(experimentDirectory, settingsProfile, position), AlignmentResultsFileName);
        return services.SettingsManager.SaveSettings(alignmentResultsFile, alignmentResults);
    }

    //the alignment directory is one level under the position directory.
    public static string GetAlignmentDirectory(string experimentDirectory, string settingsProfile, string position)
    {
        // For example, position P1 and profile Default give
        // experimentDirectory/P1_Default_Optional/AlignmentResults.
        return Path.Combine(experimentDirectory, $"{position}_{settingsProfile}_Optional", AlignmentResultsKey);
    }
}
