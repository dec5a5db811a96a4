/*
 * Identifies a Green filter by image width, height and feature scale.
 */
using SoftwareCommon.Models.Core;

namespace ICCDeblurStep.Services.ICCDeblurImageProvider;

internal record GetICCGreenFFTTaskId(int Width, int Height, double FeatureScale) : BaseUniqueId;
