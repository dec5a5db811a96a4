/*
 * Holds the shading correction step's settings: whether factors come from metadata, and an
 * immutable list of Quad2D factors, both stored through base-class accessors.
 */
using SoftwareCommon.Models.Math;
using PostProcessingCommon.Models.Settings;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace ShadingCorrectionStep.Models.Settings;

public class ShadingCorrectionStepSettings : ProcessingStepSettings
{
	private bool _factorsFromMetadata;

	private IImmutableList<Quad2D>? _correctionFactors;

	/// <summary>
	/// SetsRequiredMembers lets callers skip initializing the required FactorsFromMetadata here;
	/// defaults are metadata factors and an empty list.
	/// </summary>
	[SetsRequiredMembers]
	public ShadingCorrectionStepSettings() : base()
	{
		FactorsFromMetadata = true;
		CorrectionFactors = ImmutableList.Create<Quad2D>();
	}

	public required bool FactorsFromMetadata
	{
		get => GetProperty(ref _factorsFromMetadata);
		set => SetProperty(ref _factorsFromMetadata, value);
	}

	[DefaultValue(null)]
	public IImmutableList<Quad2D>? CorrectionFactors
	{
		get => GetProperty(ref _correctionFactors);
		set => SetProperty(ref _correctionFactors, value);
	}

	public override object Clone()
	{
		// The clone shares the same immutable factor list rather than copying it.
		return new ShadingCorrectionStepSettings
		{
			Enabled = Enabled,
			FactorsFromMetadata = FactorsFromMetadata,
			CorrectionFactors = CorrectionFactors,
			ModifiedVersion = ModifiedVersion
		};
	}

	/// <summary>
	/// Unlike Clone, leaves ModifiedVersion unchanged.
	/// </summary>
	public void CopyFrom(ShadingCorrectionStepSettings other)
	{
		Enabled = other.Enabled;

		FactorsFromMetadata = other.FactorsFromMetadata;
		CorrectionFactors = other.CorrectionFactors;
	}
}
