using System;

namespace PelneNex
{
    public static class Keys
    {
        /// <summary>
        /// Values are lowercase labels with embedded spaces, and they are persisted in the archive.
        /// Renaming one breaks reading of archives already written.
        /// </summary>
        public const string Binary = "binary";  // name of the buffer (numeric value array) attachment associated with an item

        public const string Id = "id";  // numeric value
        public const string Name = "name";  // any string value used as the display label
        public const string Parent = "parent";  // numeric value
        public const string Type = "type";  // string value
        public const string TypeCode = "type code";  // numeric value (may be part of Type value)

        /// <summary>
        /// AxisCount below shares the value "count" with Count, so the two keys cannot be told
        /// apart within the same object.
        /// </summary>
        public const string AxisCategory = "category";  // string value with values "position", "angle", "wavelength", "time", "other"
        public const string AxisCount = "count";  // numeric value
        public const string AxisLabel = "label";  // string value
        public const string AxisPositions = "positions";  // buffer of numeric values
        public const string AxisPositionNames = "position names";  // buffer of array of strings
        public const string AxisReference = "reference";  // object property containing an id of an axis or metadata group
        public const string AxisStart = "start";  // numeric value
        public const string AxisStep = "step";  // numeric value
        public const string AxisUnits = "units";  // string value

        public const string Block = "block";  // array of volume dimensions values

        public const string ChannelAxes = "channel axes";  // array of objects (an axis definition)

        public const string Channels = "channels";  // array of objects (a channel definition)

        public const string Color = "color";  // array of floating point values or 0xAARRGGBB value
        public const string ColorTable = "color table";  // object with color table type key and payload keys
        public const string ColorTableStops = "stops";  // array of strings

        public const string ContentLocation = "content location";  // content package value
        public const string ContentSize = "content size";  // content package value

        public const string Grid = "grid";  // array of strings

        /// <summary>
        /// The level number is stored per series. WriterViewMetadata-style writers pass 0 for full
        /// resolution and the level index for the others.
        /// </summary>
        public const string Level = "level";  // numeric value
        public const string LevelList = "level ids";  // buffer containing array of ids
        public const string Order = "order";  // numeric value

        public const string OverlayAxes = "overlay axes";  // array of objects (an axis definition)

        public const string SampleType = "sample type";  // codec four character code
        public const string SeriesAxes = "series axes";  // array of objects (an axis definition)
        public const string SeriesLength = "series length";  // series content parameter value (length of each series position)

        public const string Target = "target";  // compute target package value (viewer id)

        public const string VolumeAxes = "axes";  // array of objects (an axis definition)
        public const string VolumeBounds = "bounds";  // axis-aligned bounds array with min values followed by max values

        public const string Window = "window";  // buffer containing array of two values (startValue and endValue)
        public const string WindowCurveX = "window curve x";  // buffer containing array of intensity keypoint sample values
        public const string WindowCurveY = "window curve y";  // buffer containing array matching length of WindowCurveX values

        public const string BlockOriginX = "origin x";  // sample volume x dimension origin
        public const string BlockOriginY = "origin y";  // sample volume y dimension origin
        public const string BlockOriginZ = "origin z";  // sample volume z dimension origin
        public const string BlockSizeX = "size x";  // sample volume x dimension size
        public const string BlockSizeY = "size y";  // sample volume y dimension size
        public const string BlockSizeZ = "size z";  // sample volume z dimension size

        public const string ByteCountsTable = "byte counts table";  // buffer containing array of numeric values
        public const string Codec = "codec";  // codec four character code
        /// <summary>
        /// Shares the value "format" with TimestampFormat, so the two are distinguished only by the
        /// object they appear in.
        /// </summary>
        public const string Format = "format";  // string value
        public const string Histogram = "histogram";  // buffer containing array of numeric values
        public const string HistogramBin = "histogram bin";  // series content parameter value (number of histogram bins)
        /// <summary>
        /// The stored origin is the negated stream position where the store binary content starts.
        /// Offsets in the tables are relative to that content start.
        /// </summary>
        public const string OffsetOrigin = "offset origin";  // file offset which should be added to all file offset buffers
        public const string OffsetsTable = "offsets table";  // buffer containing array of numeric values
        public const string Series = "series";  // icon name for UI
        public const string SeriesSet = "series set";  // compute series set value
        public const string Stats = "stats";  // contains subobjects "min", "max", and "mean"
        public const string StatsByteCountsTable = "stats byte counts table";  // similar to ByteCountsTable
        public const string StatsCodec = "stats codec";  // similar to Codec
        public const string StatsMax = "max";  // array of numeric values with same length as series length
        public const string StatsMean = "mean";  // array of numeric values with same length as series length
        public const string StatsMin = "min";  // array of numeric values with same length as series length
        public const string StatsOffsetsTable = "stats offsets table";  // similar to OffsetsTable
        public const string StatsVariance = "variance";  // reserved for future use
        public const string StoreId = "store id";  // store package value
        public const string StoreMap = "store map";  // buffer containing store a JSON object mapping from item id numbers to child id numbers.

        public const string Agent = "agent";  // string value
        public const string Archived = "archived";  // boolean value
        public const string AttachedItemContent = "content";  // buffer content package value
        public const string AttachedItemKey = "key";  // string value
        public const string Comment = "comment";  // string value
        public const string Count = "count";  // numeric value
        public const string Created = "created";  // date and time string value
        public const string Description = "description";  // string value
        public const string Event = "event";  // string value
        public const string History = "history";  // boolean value
        public const string ImportedObject = "imported object";  // boolean value
        public const string Index = "index";  // numeric value
        public const string Items = "items";  // array of item objects
        public const string Lineage = "lineage";  // buffer containing list of ids referencing lineage records
        public const string Pyramid = "pyramid";  // can have value of "volume", "time", or "channel"
        public const string ReferenceList = "reference ids";  // buffer containing array of ids in little endian 64-bit values
        public const string TiffPageCount = "page count";  // series content parameter value
        public const string TiffPageInfo = "page info";  // content package value of compute viewer series set item
        public const string TiffMetadata = "metadata";  // content package value
        public const string TiffVolumetric = "volumetric";  // content package value
        public const string Time = "time";  // time zone and instant pair containing data and time range information
        public const string TimeInstant = "instant";  // date and time string value
        /// <summary>
        /// Same string as Format. The meaning depends on whether it sits inside a time object or a
        /// series object.
        /// </summary>
        public const string TimestampFormat = "format";  // string value
        public const string TimeZone = "time zone";  // string value
        public const string TimeZoneOffset = "time zone offset";  // numeric value, seconds from UTC

        /// <summary>
        /// Both modifiers begin with a space, so a modified key reads as the base key followed by a
        /// phrase. For example, "stats" becomes "stats package id".
        /// </summary>
        public const string PackageModifier = " package id";
        public const string RangeModifier = " range expression";

        /// <summary>
        /// Determines if the key is a cache accelerator for an existing attribute definition.
        /// </summary>
        public static bool IsPackaged(string key)
        {
            return key.EndsWith(PackageModifier, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Determines if the key is a cache accelerator for an existing attribute definition.
        /// </summary>
        public static bool IsRanged(string key)
        {
            return key.EndsWith(RangeModifier, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Convenience method to apply the package file reference key name modifier.
        /// </summary>
        public static string Packaged(string key)
        {
            // This is idempotent, so the modifier is never appended twice. Calling
            // Packaged(Packaged(k)) returns the same string as Packaged(k).
            if (!IsPackaged(key))
            {
                return key + PackageModifier;
            }
            return key;
        }

        /// <summary>
        /// Convenience method to apply the range file reference key name modifier.
        /// </summary>
        public static string Ranged(string key)
        {
            // This is idempotent in the same way as Packaged, and the check also ignores case.
            if (!IsRanged(key))
            {
                return key + RangeModifier;
            }
            return key;
        }
    }
}
