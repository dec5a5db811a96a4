/*
 * Pairs a processing-settings object with the directory of the experiment it applies to.
 */
using ProcessingController.Models.Settings;

namespace ProcessingController.Services.ProcessingController;

internal record ExperimentInfo(ProcessingUserSettings ProcessingSettings, string ExperimentDirectory);
