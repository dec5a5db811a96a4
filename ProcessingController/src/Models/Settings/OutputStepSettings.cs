/*
 * Settings for the output step: target path, experiment suffix, image format, compression, and
 * whether to save a pyramid. Clone produces a new instance that includes ModifiedVersion. CopyFrom
 * overwrites this instance's values in place and does not assign ModifiedVersion.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using ImageIO.Models;
using PostProcessingCommon.Models.Settings;

namespace ProcessingController.Models.Settings;

public class OutputStepSettings : ProcessingStepSettings
{
    private string _path;
    private string _experimentSuffix;
    private ImageFormat _format;
    private CompressionMethod _compression;
    /// <summary>
    /// Initialized to true so the runtime default agrees with the DefaultValue(true) attribute,
    /// which does not set the field by itself.
    /// </summary>
    private bool _savePyramid = true;

    /// <summary>
    /// The required modifier makes the compiler demand Path, ExperimentSuffix, Format and
    /// Compression in every object initializer, while SavePyramid may be left out.
    /// </summary>
    public required string Path
    {
        get => GetProperty(ref _path);
        set => SetProperty(ref _path, value);
    }

    public required string ExperimentSuffix
    {
        get => GetProperty(ref _experimentSuffix);
        set => SetProperty(ref _experimentSuffix, value);
    }

    /// <summary>
    /// JsonStringEnumConverter writes and reads the enum by member name rather than by number, so
    /// reordering the enum members does not change stored JSON.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public required ImageFormat Format
    {
        get => GetProperty(ref _format);
        set => SetProperty(ref _format, value);
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public required CompressionMethod Compression
    {
        get => GetProperty(ref _compression);
        set => SetProperty(ref _compression, value);
    }

    [DefaultValue(true)]
    public bool SavePyramid
    {
        get => GetProperty(ref _savePyramid);
        set => SetProperty(ref _savePyramid, value);
    }

    public override object Clone()
    {
        return new OutputStepSettings
        {
            Enabled = Enabled,
            Path = Path,
            ExperimentSuffix = ExperimentSuffix,
            Format = Format,
            Compression = Compression,
            SavePyramid = SavePyramid,
            ModifiedVersion = ModifiedVersion
        };
    }

    public void CopyFrom(OutputStepSettings other)
    {
        Enabled = other.Enabled;
        Path = other.Path;
        ExperimentSuffix = other.ExperimentSuffix;
        Format = other.Format;
        Compression = other.Compression;
        SavePyramid = other.SavePyramid;
    }
}
