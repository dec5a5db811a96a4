/*
 * Wraps another image provider so each image comes back shading corrected, using per-view Quad2D
 * factors taken either from the source image metadata or from a private copy of the step settings.
 * GetImage chooses the factors for the position's view and caches one
 * ComputeShadingCorrectedImageTask per position; GetImageMetadata caches metadata with
 * ShadingCorrectionFactors cleared. When the source exposes pyramids, each pyramid level gets its
 * own nested provider whose manual factors are scaled by that level's XY factor. Optional data is
 * forwarded only for pyramids, max-projection keys and alignment results.
 */
using ImageIO.Models;
using ImageIO.Services.ImageProviders;
using ImageIO.Services.ImageProviders.PyramidProvider;
using ImageIO.Utilities;
using PostProcessingCommon.Utilities;
using ShadingCorrectionStep.Models.Settings;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using System.Collections.Concurrent;
using System.Collections.Immutable;

namespace ShadingCorrectionStep.Services.ShadingCorrectedImageProvider;

public class ShadingCorrectedImageProvider : IImageProvider
{
	private readonly IImageProvider _source;
	private readonly ConcurrentDictionary<DatasetPosition, ImageMetadata> _cachedMetadata = [];
	private readonly ConcurrentDictionary<DatasetPosition, ITask> _cachedTasks = [];
	private readonly ShadingCorrectionStepSettings _settings;
	private readonly IPyramidProvider _pyramidProvider;

	public ShadingCorrectedImageProvider(IImageProvider source, ShadingCorrectionStepSettings settings)
	{
		_source = source;
		_settings = (ShadingCorrectionStepSettings)settings.Clone();

		if (_source.GetOptionalData("Pyramids") is IPyramidProvider sourcePyramid)
		{
			// The mapping builds one nested provider per level from a fresh clone of the settings,
			// so scaling factors for one level leaves the others untouched.
			_pyramidProvider = new MappedPyramidProvider(sourcePyramid, this, (levelProvider, level) =>
			{
				var adjustedSettings = settings.Clone() as ShadingCorrectionStepSettings;
				if (adjustedSettings!.CorrectionFactors != null)
				{
					var factor = sourcePyramid.GetLevelFactor(level);

					adjustedSettings.CorrectionFactors = [.. adjustedSettings.CorrectionFactors.Select(f => f.Scale(factor.XY)).ToArray()];
				}

				return new ShadingCorrectedImageProvider(levelProvider, adjustedSettings);
			});
		}
	}

	public ImageIO.Models.DatasetSize.IDatasetSize DatasetSize => _source.DatasetSize;

	public ImageMetadata? GetImageMetadata(DatasetPosition datasetPosition)
	{
		if (_cachedMetadata.TryGetValue(datasetPosition, out var metadata))
		{
			return metadata;
		}

		var originalMetadata = _source.GetImageMetadata(datasetPosition);
		if (originalMetadata == null)
		{
			return null;
		}

		// The returned metadata has ShadingCorrectionFactors set to null and the software metadata
		// updated, and it is cached per position.
		metadata = originalMetadata with { ShadingCorrectionFactors = null };
		metadata = MetadataUtils.UpdateSoftwareMetadata(metadata);

		_cachedMetadata[datasetPosition] = metadata;

		return metadata;
	}

	public ITask GetImage(DatasetPosition datasetPosition)
	{
		if (_cachedTasks.TryGetValue(datasetPosition, out var task))
		{
			return task;
		}

		Quad2D? shadingCorrectionFactors = default;
		if (_settings.FactorsFromMetadata)
		{
			var metadata = _source.GetImageMetadata(datasetPosition);

			// View numbers are 1-based, so view 1 reads index 0; with two factors, view 3 finds
			// none and the factors stay null.
			if (metadata?.ShadingCorrectionFactors != null && datasetPosition.View <= metadata.ShadingCorrectionFactors.Count)
			{
				shadingCorrectionFactors = metadata.ShadingCorrectionFactors[datasetPosition.View - 1];
			}
		}
		else if (_settings.CorrectionFactors != null && datasetPosition.View <= _settings.CorrectionFactors.Count)
		{
			shadingCorrectionFactors = _settings.CorrectionFactors[datasetPosition.View - 1];
		}

		// When the chosen factors report IsFlat, the source task is returned directly and nothing
		// is cached.
		if (shadingCorrectionFactors != null && shadingCorrectionFactors.Value.IsFlat())
		{
			return _source.GetImage(datasetPosition);
		}

		task = new ComputeShadingCorrectedImageTask(_source, datasetPosition, shadingCorrectionFactors);

		_cachedTasks[datasetPosition] = task;

		return task;
	}

	public bool HasImage(DatasetPosition datasetPosition)
	{
		return _source.HasImage(datasetPosition);
	}

	/// <summary>
	/// Keys not listed here return null, and "Pyramids" returns null when the source had no pyramid
	/// provider.
	/// </summary>
	public object? GetOptionalData(string optionalKey)
	{
		if (optionalKey == "Pyramids")
		{
			return _pyramidProvider;
		}

		if (MaxProjectionUtils.MaxProjectionKeys.Contains(optionalKey))
		{
			return _source.GetOptionalData(optionalKey);
		}

		if (optionalKey == "AlignmentResults")
		{
			return _source.GetOptionalData(optionalKey);
		}

		return null;
	}
}
