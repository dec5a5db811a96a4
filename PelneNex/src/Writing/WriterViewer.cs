/*
 * Holds a named viewer's channels and axes for writing. The volume properties all read the first
 * series of the first channel, or a fresh WriterSeries when there are no channels. DeepCopy copies
 * channels and axes through their own DeepCopy.
 */
using System;
using System.Linq;

namespace PelneNex.Writing
{
    public class WriterViewer
    {
        public string Name = "";
        public string[] Extras;
        public WriterChannel[] Channels = Array.Empty<WriterChannel>();
        public Axis[] ChannelAxes = Array.Empty<Axis>();
        /// <summary>
        /// A null Channels array counts as invalid rather than throwing.
        /// </summary>
        public bool IsValid => Channels?.Length > 0;

        public WriterViewer DeepCopy() => new WriterViewer
        {
            Name = Name,
            Channels = Channels.Select(i => i.DeepCopy()).ToArray(),
            ChannelAxes = ChannelAxes.Select(i => i.DeepCopy()).ToArray(),
            Extras = Extras?.Clone() as string[],
        };

        /// <summary>
        /// With no channels, each read builds a new default WriterSeries, so the properties below
        /// see separate instances.
        /// </summary>
        public WriterSeries FirstSeries => Channels.FirstOrDefault()?.FirstSeries ?? new WriterSeries();

        public Common.Xyz VolumeBounds => FirstSeries.VolumeBounds;

        public (double X, double Y, double Z) VolumeAxesStart => FirstSeries.VolumeAxesStart;

        public (double X, double Y, double Z) VolumeAxesStep => FirstSeries.VolumeAxesStep;

        /// <summary>
        /// Without series axes, a single Axis(AxisCategory.T, 1) is returned.
        /// </summary>
        public Axis[] SeriesAxesOrDefault => FirstSeries.SeriesAxes ?? new[] { new Axis(AxisCategory.T, 1) };

        public override string ToString() => $"WriterViewer: Bounds={VolumeBounds}, Type=\"{FirstSeries.SampleType}\", Channels={Channels?.Length ?? 0}";
    }
}
