/*
 * Reads microscopy datasets stored as an experiment directory of per-image folders, each holding
 * an OME-XML companion file that describes uint16 TIFF stacks. InitializeReading must run first.
 * It scans the folders and parses each companion file through LoadMetadata into shared caches:
 * per-time-point, per-tile metadata, and reference dataset positions mapped to TIFF paths. It also
 * builds child readers for max-projection variants and a pyramid provider. GetImageMetadata,
 * HasImage and the internal GetImage read those caches, reparsing a companion file whose write
 * time has changed, and pixel reading is delegated to a TiffStackReader. Lookups and updates of
 * the metadata and file maps all go through one lock object.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using ImageIO.Models;
using ImageIO.Models.DatasetSize;
using ImageIO.Services.ImageProviders.ImageReaders.Services;
using ImageIO.Services.ImageProviders.ImageReaders.TiffStackPyramidReader;
using ImageIO.Services.ImageProviders.PyramidProvider;
using ImageIO.Services.ImageWriters;
using ImageIO.Services.ImageWriters.OMETiffStackWriter;
using ImageIO.Services.ImageWriters.PyramidTiffStackWriter;
using ImageIO.Utilities;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Utilities;

namespace ImageIO.Services.ImageProviders.ImageReaders.OMETiffStackReader;

/// <summary>
/// An instance with a null OptionalModifier serves the primary data. An instance with a modifier
/// reads the same experiment from the subfolder of that name inside each "_Optional" image folder.
/// </summary>
public class OMETiffStackReader : IImageReader
{
	public string Name => "Cyvonex OME-TIFF Stack reader";

	/// <summary>
	/// Root from which companion-file paths are rebuilt in GetImageMetadata, and which is passed on
	/// when resolving TIFF offsets files.
	/// </summary>
	public string ExperimentDirectory { get; private set; }

	public ImageFormat Format => ImageFormat.OMETiffStack;

	/// <summary>
	/// Only detected when InitializeReading discovers the size; otherwise it stays None.
	/// </summary>
	public CompressionMethod AssociatedCompression { get; private set; }

	public IDatasetSize DatasetSize { get; private set; }

	/// <summary>
	/// Besides choosing the subfolder, "MaxX" and "MaxY" switch the reported plane type to ZY and
	/// XZ in LoadMetadata.
	/// </summary>
	public string OptionalModifier { get; private set; }

	private const string OmeCompanionFileName = "ome-tiff.companion.ome";
	/// <summary>
	/// Splits the OME Creator attribute into maker, software, software version and format version;
	/// for example "Maker, Suite, V2.3.1, V1.0.0" gives groups "Maker", "Suite", "2.3.1" and
	/// "1.0.0".
	/// </summary>
	private const string CreatorNamingPattern = @"(.+?),\s(.+?),\sV([\d\.]+),\sV([\d\.]+)";
	/// <summary>
	/// Parses a stage label name such as "(3,2) of 4x5" into tile X 3, tile Y 2, and a grid of 4 by
	/// 5 tiles.
	/// </summary>
	private const string StageLabelNamingPattern = @"\((\d+),(\d+)\) of (\d+)x(\d+)";

	/// <summary>
	/// LoadMetadata rejects any companion file whose format version, from the fourth Creator group,
	/// is below this.
	/// </summary>
	private static readonly Version FirstCompatibleFormatVersion = new(1, 0, 0);

	private ILogManager _logManager;
	private readonly TiffStackReader _tiffStackReader = new();
	/// <summary>
	/// Write time of each companion file as of its last parse; GetImageMetadata compares against it
	/// to avoid reparsing an unchanged file.
	/// </summary>
	private readonly Dictionary<string, DateTime> _metadataLastWriteTime = [];
	/// <summary>
	/// Largest SizeT found among the images of each stored companion file.
	/// </summary>
	private readonly Dictionary<string, int> _metadataTimePointCount = [];
	private readonly Dictionary<MetadataKey, ImageMetadata> _imageMetadata = [];
	/// <summary>
	/// Keys are reference positions from GetReferenceDatasetPosition, so one entry covers all
	/// planes of a tile or all tiles of a contiguous image; values are absolute TIFF paths.
	/// </summary>
	private readonly Dictionary<DatasetPosition, string> _imageFile = [];
	/// <summary>
	/// Grows with every metadata entry LoadMetadata stores; it becomes DatasetSize only when the
	/// size is discovered.
	/// </summary>
	private readonly DatasetSize _discoveredDatasetSize = new();
	/// <summary>
	/// Filled only on a reader without an OptionalModifier, with one child reader per
	/// max-projection key.
	/// </summary>
	private readonly Dictionary<string, OMETiffStackReader> _maxProjReaders = [];
	private TiffStackPyramidProvider _pyramidProvider;
	private readonly object _objectLock = new();

	/// <summary>
	/// Returns null when the first non-Photomanipulation folder holding a companion file parses
	/// cleanly, otherwise an error message. Parsing uses skipStoring, so no cache is touched, and
	/// any exception is turned into a message.
	/// </summary>
	public string CheckCompatibility(string experimentDirectory)
	{
		try
		{
			var result = FindFirstImageDirectory(experimentDirectory, out var imageDirectory);
			if (result != null) return result;

			var omeCompanionFile = Path.Combine(imageDirectory!, OmeCompanionFileName);
			result = LoadMetadata(omeCompanionFile, skipStoring: true);
			if (result != null) return $"Could not load metadata '{omeCompanionFile}'. {result}";

			return null;
		}
		catch (Exception e)
		{
			return $"Could not check compatibility: {e.Message}";
		}
	}

	/// <summary>
	/// With discoverSize the reader builds its own DatasetSize from the companion files. Without
	/// it, masterProvider supplies the size and, for a primary reader, the max-projection providers
	/// whose sizes the child readers reuse. A child call gets a null master when that optional data
	/// is missing, and then throws.
	/// </summary>
	public void InitializeReading(string experimentDirectory, bool discoverSize, ILogManager logManager,
		string optionalModifier = null, IImageProvider masterProvider = null)
	{
		if (!discoverSize && masterProvider == null)
			throw new ArgumentException("Master provider must be provided if not discovering size.");

		ExperimentDirectory = experimentDirectory;
		OptionalModifier = optionalModifier;

		_logManager = logManager;

		var pyramidLevelsBuilder = ImmutableDictionary.CreateBuilder<ValueTuple<string, string>, int>();
		int? tiffStackPyramidFactor = null;
		AssociatedCompression = CompressionMethod.None;
		if (discoverSize)
		{
			DatasetSize = _discoveredDatasetSize;

			foreach (var imageDirectory in Directory.GetDirectories(experimentDirectory))
			{
				var dir = imageDirectory;
				// For an optional reader, only folders ending in "_Optional" are scanned, and the
				// companion file is looked up in their modifier subfolder.
				if (optionalModifier != null)
				{
					if (!imageDirectory.EndsWith("_Optional")) continue;

					dir = Path.Combine(imageDirectory, optionalModifier);
				}

				var omeCompanionFile = Path.Combine(dir, OmeCompanionFileName);
				if (File.Exists(omeCompanionFile))
				{
					var result = LoadMetadata(omeCompanionFile);
					// A failed parse is only logged; the scan goes on with the next folder, and
					// that folder's partial results are not stored.
					if (result != null) _logManager.Warn($"Could not load metadata '{omeCompanionFile}'. {result}");

					// The write time is recorded after the load so that GetImageMetadata treats
					// this file as current and does not parse it again.
					var fileLastWriteTime = File.GetLastWriteTime(omeCompanionFile);
					lock (_objectLock)
					{
						_metadataLastWriteTime[omeCompanionFile] = fileLastWriteTime;
					}

					var pyramidInfo = GetPyramidInfo(imageDirectory, optionalModifier);
					if (pyramidInfo != null)
					{
						// The image name is taken from the folder name, with the optional-folder
						// suffix cut off for optional readers, so pyramid level counts are keyed
						// by (settings profile, position).
						var (settingsProfile, position) = ImageWriterUtils.ParseImageName(Path.GetFileName(
							optionalModifier == null ? imageDirectory : imageDirectory[..^ImageWriterUtils.OptionalDataFolderSuffix.Length]));

						pyramidLevelsBuilder[(settingsProfile, position)] = pyramidInfo.Value.levelCount;

						// Every image must report the same smallest pyramid level number; the
						// first one found sets the factor, and a differing one aborts
						// initialization.
						if (tiffStackPyramidFactor == null)
							tiffStackPyramidFactor = pyramidInfo.Value.factor;
						else if (tiffStackPyramidFactor != pyramidInfo.Value.factor)
							throw new InvalidOperationException(
								$"Inconsistent pyramid level factors detected across images.");
					}
				}
			}

			AssociatedCompression = FindAssociatedCompression(experimentDirectory);
		}
		else
		{
			DatasetSize = masterProvider.DatasetSize;
		}

		if (optionalModifier == null)
		{
			// Each child reader receives the max-projection key as its modifier. Because of that,
			// the child does not enter this loop and create readers of its own.
			foreach (var maxProjectionKey in MaxProjectionUtils.MaxProjectionKeys)
			{
				var maxProjDataset = masterProvider?.GetOptionalData(maxProjectionKey) as IImageProvider;

				_maxProjReaders.TryAdd(maxProjectionKey, new OMETiffStackReader());
				_maxProjReaders[maxProjectionKey]
					.InitializeReading(experimentDirectory, discoverSize, _logManager, maxProjectionKey, maxProjDataset);
			}
		}

		var masterPyramidProvider = masterProvider?.GetOptionalData("Pyramids") as IPyramidProvider;

		// When no folder has pyramid files, the default 2D pyramid level factor from PyramidUtils
		// is used.
		_pyramidProvider = new TiffStackPyramidProvider(this, pyramidLevelsBuilder.ToImmutable(),
			tiffStackPyramidFactor ?? PyramidUtils.Pyramid2DDefaultLevelFactor, experimentDirectory, _logManager, optionalModifier, masterPyramidProvider);
	}

	/// <summary>
	/// Serves from the cache first. On a miss it rebuilds the companion path from the position and
	/// returns null if the file is absent or unchanged since its last parse. Otherwise it reparses
	/// the file and returns whatever entry that produced for the key, which may still be null.
	/// </summary>
	public ImageMetadata GetImageMetadata(DatasetPosition datasetPosition)
	{
		var key = new MetadataKey(datasetPosition);

		lock (_objectLock)
		{
			if (_imageMetadata.TryGetValue(key, out var imageMetadata))
				return imageMetadata;
		}

		var imageName = ImageWriterUtils.GetImageName(datasetPosition.SettingsProfile, datasetPosition.Position,
			datasetPosition.SettingsProfile == "Photomanipulation");

		if (OptionalModifier != null) imageName = Path.Combine($"{imageName}_Optional", OptionalModifier);

		var omeCompanionFile = Path.Combine(ExperimentDirectory, imageName, OmeCompanionFileName);

		// When the stored time-point count of this file exceeds the requested time point, the
		// method returns null without reparsing.
		if (_metadataTimePointCount.GetValueOrDefault(omeCompanionFile, 0) > datasetPosition.TimePoint)
			return null;

		if (!File.Exists(omeCompanionFile)) return null;

		var fileLastWriteTime = File.GetLastWriteTime(omeCompanionFile);
		lock (_objectLock)
		{
			// An unchanged file has already been parsed, so a key still missing from the cache has
			// no image, and null is returned.
			if (_metadataLastWriteTime.TryGetValue(omeCompanionFile, out var lastWriteTime))
				if (fileLastWriteTime.Equals(lastWriteTime))
					return null;
		}

		// The reparse merges new entries into the caches; the write time is updated even when the
		// parse fails, so a failing file is retried only after it changes again.
		var result = LoadMetadata(omeCompanionFile);
		if (result != null) _logManager.Warn($"Could not load metadata '{omeCompanionFile}'. {result}");

		lock (_objectLock)
		{
			_metadataLastWriteTime[omeCompanionFile] = fileLastWriteTime;
			return _imageMetadata.GetValueOrDefault(key);
		}
	}

	public ITask GetImage(DatasetPosition datasetPosition)
	{
		return new ReadOMETiffStackImageTask(this, datasetPosition);
	}

	/// <summary>
	/// Returns null on success or an error message. The image data buffer is filled by
	/// TiffStackReader from the file registered for the reference position, and the offsets file
	/// path is derived by OMETiffStackWriter.
	/// </summary>
	internal string GetImage(DatasetPosition datasetPosition, byte[] imageData, MemoryManager memoryManager,
		CancellationToken cancellationToken)
	{
		var imageMetadata = GetImageMetadata(datasetPosition);
		if (imageMetadata == null) return "Image metadata is not available.";

		// The metadata decides the lookup key: contiguous-tile images share one file across tiles,
		// other images share one file across planes.
		var referenceDatasetPosition = GetReferenceDatasetPosition(datasetPosition, imageMetadata.HasContiguousTiles);

		string tiffFile;
		lock (_objectLock)
		{
			tiffFile = _imageFile[referenceDatasetPosition];
		}

		var tiffOffsetsFile =
			OMETiffStackWriter.GetTiffOffsetsPath(tiffFile, imageMetadata, ExperimentDirectory, OptionalModifier);

		var readResult = _tiffStackReader.ReadTiff(tiffFile, imageData, datasetPosition.TileId,
			datasetPosition.Plane, imageMetadata.HasContiguousTiles, imageMetadata.ImageSize, tiffOffsetsFile,
			memoryManager, cancellationToken);

		if (readResult != null)
			_logManager.Error($"Could not load data at position: {datasetPosition}. {readResult}");

		return readResult;
	}

	/// <summary>
	/// True only when metadata exists and a TIFF file was registered for the reference position.
	/// This is why timepoints or channels listed as "empty.tif" report no image.
	/// </summary>
	public bool HasImage(DatasetPosition datasetPosition)
	{
		var imageMetadata = GetImageMetadata(datasetPosition);

		if (imageMetadata == null) return false;

		var referenceDatasetPosition = GetReferenceDatasetPosition(datasetPosition, imageMetadata.HasContiguousTiles);

		lock (_objectLock)
		{
			return _imageFile.ContainsKey(referenceDatasetPosition);
		}
	}

	/// <summary>
	/// Max-projection keys map to the child readers, and a reader without a modifier has none, so
	/// it returns null. "Pyramids" maps to the pyramid provider, and any other key gives null.
	/// </summary>
	public object GetOptionalData(string optionalKey)
	{
		return MaxProjectionUtils.MaxProjectionKeys.Contains(optionalKey)
			? _maxProjReaders.GetValueOrDefault(optionalKey)
			: optionalKey == "Pyramids"
				? _pyramidProvider
				: null;
	}

	/// <summary>
	/// Parses one companion file into local dictionaries and returns an error message at the first
	/// problem, or null on success. Only a fully successful parse is merged into the shared caches.
	/// With skipStoring, nothing is merged and the caller only learns whether the file is readable.
	/// </summary>
	private string LoadMetadata(string omeCompanionFile, bool skipStoring = false)
	{
		XDocument metadataDoc;
		try
		{
			string omeXml;
			// FileShare.ReadWrite lets the file be read while another process still has it open
			// for writing.
			using (var fs = new FileStream(omeCompanionFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			using (var sr = new StreamReader(fs))
			{
				omeXml = sr.ReadToEnd();
			}

			metadataDoc = XDocument.Parse(omeXml);
		}
		catch (Exception e)
		{
			return e.Message;
		}

		var directory = Path.GetDirectoryName(omeCompanionFile);
		if (directory == null) return "Could not get directory path";

		if (metadataDoc.Root == null) return "No root element found.";

		var omeNamespace = metadataDoc.Root.Name.Namespace;

		var omeElement = metadataDoc.Element(omeNamespace + "OME");
		if (omeElement == null) return "No OME element.";

		var imagePlaneType = ImagePlaneType.XY;
		if (OptionalModifier == "MaxX") imagePlaneType = ImagePlaneType.ZY;
		else if (OptionalModifier == "MaxY") imagePlaneType = ImagePlaneType.XZ;

		var creator = omeElement.Attribute("Creator")?.Value;
		if (creator == null) return "No creator attribute.";

		var match = Regex.Match(creator, CreatorNamingPattern);
		if (!match.Success) return "Could not parse creator name and version.";

		var companyName = match.Groups[1].Value;
		var softwareName = match.Groups[2].Value;

		if (!Version.TryParse(match.Groups[3].Value, out var softwareVersion))
			return "Could not parse software version.";

		if (!Version.TryParse(match.Groups[4].Value, out var formatVersion))
			return "Could not parse format version.";

		if (formatVersion < FirstCompatibleFormatVersion)
			return $"Incompatible format version.";

		// Structured annotations are optional. An entry without an ID or a Value element aborts
		// the parse, and unknown IDs are ignored.
		var anyUsesFastTileAssembly = false;
		var tileSize = 0;
		long? darkOffset = null;
		string immersionMedium = null;
		string jetrawIdentifier = null;
		IImmutableList<Quad2D> shadingCorrectionFactors = null;
		var structuredAnnotationsElement = omeElement.Element(omeNamespace + "StructuredAnnotations");
		if (structuredAnnotationsElement != null)
			foreach (var annotation in structuredAnnotationsElement.Elements().ToList())
			{
				var annotationId = annotation.Attribute("ID")?.Value;
				if (annotationId == null) return "Annotation ID is missing.";

				var valueElement = annotation.Element(omeNamespace + "Value");
				if (valueElement == null) return "Annotation value is missing.";

				switch (annotationId)
				{
					// The guarded case returns when the tile size is not an integer; a parsable
					// one falls through to the next case and turns on fast tile assembly for every
					// image in the file.
					case "Annotation:TileSize" when !int.TryParse(valueElement.Value, out tileSize):
						return "Could not parse tile size.";
					case "Annotation:TileSize":
						anyUsesFastTileAssembly = true;
						break;
					case "Annotation:ShadingCorrectionFactors":
					{
						var result = Json.TryLoadFromJsonString(valueElement.Value, ref shadingCorrectionFactors);
						if (result != null)
							return $"Could not parse shading correction factors. {result}";

						break;
					}
					// A dark offset annotation must parse as a long or the whole file is rejected.
					case "Annotation:DarkOffset" when long.TryParse(valueElement.Value, out var tmpDarkOffset):
						darkOffset = tmpDarkOffset;
						break;
					case "Annotation:DarkOffset":
						return "Could not parse dark offset.";
					case "Annotation:ImmersionMedium":
						immersionMedium = valueElement.Value;
						break;
					case "Annotation:JetrawIdentifier":
						jetrawIdentifier = valueElement.Value;
						break;
				}
			}

		string objective = null;
		var isMultiImmersion = false;
		var magnification = 0.0;
		var numericalAperture = 0.0;
		// Objective details are required only when an immersion medium annotation exists. The
		// objective's Immersion attribute must be "Water" or "Multi".
		if (immersionMedium != null)
		{
			var instrumentElement = omeElement.Element(omeNamespace + "Instrument");
			if (instrumentElement == null) return "No instrument element.";

			var objectiveElement = instrumentElement.Element(omeNamespace + "Objective");
			if (objectiveElement == null) return "No objective element.";

			objective = objectiveElement.Attribute("Model")?.Value;
			if (objective == null) return "Objective model is missing.";

			var immersionType = objectiveElement.Attribute("Immersion")?.Value;
			if (immersionType == null) return "Could not parse objective immersion medium type.";

			switch (immersionType)
			{
				case "Water":
					isMultiImmersion = false;
					break;
				case "Multi":
					isMultiImmersion = true;
					break;
				default:
					return "Unsupported objective immersion medium type.";
			}

			if (!double.TryParse(
				    objectiveElement.Attribute("NominalMagnification")?.Value, NumberStyles.Float,
				    CultureInfo.InvariantCulture, out magnification))
				return "Could not parse objective magnification.";

			if (!double.TryParse(
				    objectiveElement.Attribute("LensNA")?.Value, NumberStyles.Float,
				    CultureInfo.InvariantCulture, out numericalAperture))
				return "Could not parse objective numerical aperture.";
		}

		var imagesElements = omeElement.Elements(omeNamespace + "Image").ToList();
		if (imagesElements.Count == 0) return "No image element found.";

		// Results go into local maps first, so an error at any later image leaves the shared
		// caches untouched.
		var imageMetadata = new Dictionary<MetadataKey, ImageMetadata>();
		var imageFile = new Dictionary<DatasetPosition, string>();
		var maxTCounter = 0;
		foreach (var imageElement in imagesElements)
		{
			if (imageElement.Attribute("Name")?.Value == null) return "Image name is missing.";

			// Image names are "position_profile" or "position_profile_tileN"; for example
			// "P1_Main_tile2" gives position "P1" and profile "Main", and four or more tokens are
			// rejected.
			var nameTokens = imageElement.Attribute("Name")?.Value.Split('_');
			if (nameTokens == null || nameTokens.Length < 2) return "Could not parse image name.";

			var position = nameTokens[0];
			var settingsProfile = nameTokens[1];
			if (nameTokens.Length > 3 || (nameTokens.Length == 3 && !nameTokens[2].StartsWith("tile")))
				return "Image name does not follow expected naming convention.";

			if (settingsProfile == "Photomanipulation")
				return "Photomanipulation images are not supported.";

			var refractiveIndex = 0.0;
			if (immersionMedium != null)
			{
				var objectiveSettingsElement = imageElement.Element(omeNamespace + "ObjectiveSettings");
				if (objectiveSettingsElement == null) return "No objective settings element.";

				if (!double.TryParse(
					    objectiveSettingsElement.Attribute("RefractiveIndex")?.Value, NumberStyles.Float,
					    CultureInfo.InvariantCulture, out refractiveIndex))
					return "Could not parse refractive index.";
			}

			DateTime? acquisitionDateTime = null;
			var acquisitionDateElement = imageElement.Element(omeNamespace + "AcquisitionDate");
			if (acquisitionDateElement != null)
			{
				if (!DateTime.TryParse(acquisitionDateElement.Value, out var acquisitionDate))
					return "Could not parse acquisition date.";

				acquisitionDateTime = acquisitionDate;
			}

			var tileX = 1;
			var tileY = 1;
			var tileCountX = 1;
			var tileCountY = 1;
			var stageLabelElement = imageElement.Element(omeNamespace + "StageLabel");
			// Without a stage label the image is a single tile (1,1) in a 1 by 1 grid. With one,
			// the numeric X and Y attributes must equal the integers in the label name, and those
			// must lie within the grid.
			if (stageLabelElement != null)
			{
				if (!double.TryParse(stageLabelElement.Attribute("X")?.Value, NumberStyles.Float,
					    CultureInfo.InvariantCulture, out var tileXPosition))
					return "Could not parse tile X.";

				if (!double.TryParse(stageLabelElement.Attribute("Y")?.Value, NumberStyles.Float,
					    CultureInfo.InvariantCulture, out var tileYPosition))
					return "Could not parse tile Y.";

				var stageLabelName = stageLabelElement.Attribute("Name")?.Value;
				if (stageLabelName == null) return "Stage label name is missing.";

				var stageLabelMatch = Regex.Match(stageLabelName, StageLabelNamingPattern);
				if (!stageLabelMatch.Success) return "Could not parse stage label name.";

				if (!int.TryParse(stageLabelMatch.Groups[1].Value, out tileX))
					return "Could not parse tile X.";

				if (!int.TryParse(stageLabelMatch.Groups[2].Value, out tileY))
					return "Could not parse tile Y.";

				if (!int.TryParse(stageLabelMatch.Groups[3].Value, out tileCountX))
					return "Could not parse tile count X.";

				if (!int.TryParse(stageLabelMatch.Groups[4].Value, out tileCountY))
					return "Could not parse tile count Y.";

				if (tileCountX < 1) return "Tile count X is invalid.";

				if (tileCountY < 1) return "Tile count Y is invalid.";

				if (Math.Abs(tileXPosition - tileX) > double.Epsilon)
					return "Tile X is inconsistent with stage label name.";

				if (Math.Abs(tileYPosition - tileY) > double.Epsilon)
					return "Tile Y is inconsistent with stage label name.";

				if (tileX < 1 || tileX > tileCountX)
					return "Tile X is out of range.";

				if (tileY < 1 || tileY > tileCountY)
					return "Tile Y is out of range.";
			}

			var tileId = new Vector2I(tileX, tileY);

			var pixelsElement = imageElement.Element(omeNamespace + "Pixels");
			if (pixelsElement == null) return "No pixels element.";

			if (!int.TryParse(pixelsElement.Attribute("SizeT")?.Value, out var sizeT))
				return "Could not parse size T.";

			if (!int.TryParse(pixelsElement.Attribute("SizeX")?.Value, out var sizeX))
				return "Could not parse size X.";

			if (!int.TryParse(pixelsElement.Attribute("SizeY")?.Value, out var sizeY))
				return "Could not parse size Y.";

			if (!int.TryParse(pixelsElement.Attribute("SizeZ")?.Value, out var sizeZ))
				return "Could not parse size Z.";

			if (!int.TryParse(pixelsElement.Attribute("SizeC")?.Value, out var sizeC))
				return "Could not parse size C.";

			if (!double.TryParse(pixelsElement.Attribute("PhysicalSizeX")?.Value, NumberStyles.Float,
				    CultureInfo.InvariantCulture, out var voxelXSize))
				return "Could not parse physical size X.";

			if (!double.TryParse(pixelsElement.Attribute("PhysicalSizeY")?.Value, NumberStyles.Float,
				    CultureInfo.InvariantCulture, out var voxelYSize))
				return "Could not parse physical size Y.";

			double? voxelZSize = null;
			double? timeInterval = null;
			if (double.TryParse(pixelsElement.Attribute("PhysicalSizeZ")?.Value, NumberStyles.Float,
				    CultureInfo.InvariantCulture, out var tmpVoxelZSize))
				voxelZSize = tmpVoxelZSize;

			if (double.TryParse(pixelsElement.Attribute("TimeIncrement")?.Value, NumberStyles.Float,
				    CultureInfo.InvariantCulture, out var tmpTimeInterval))
				timeInterval = tmpTimeInterval;

			if (pixelsElement.Attribute("PhysicalSizeXUnit")?.Value != "µm")
				return "Invalid physical size X unit.";

			if (pixelsElement.Attribute("PhysicalSizeYUnit")?.Value != "µm")
				return "Invalid physical size Y unit.";

			if (voxelZSize.HasValue && pixelsElement.Attribute("PhysicalSizeZUnit")?.Value != "µm")
				return "Invalid physical size Z unit.";

			if (timeInterval.HasValue && pixelsElement.Attribute("TimeIncrementUnit")?.Value != "s")
				return "Invalid time increment unit.";

			if (pixelsElement.Attribute("Type")?.Value != "uint16")
				return "Invalid pixel type.";

			if (pixelsElement.Attribute("DimensionOrder")?.Value != "XYZCT")
				return "Invalid dimension order.";

			// Keeps the largest SizeT over all images; it is stored per companion file once the
			// parse succeeds.
			maxTCounter = Math.Max(maxTCounter, sizeT);
			var viewCount = 1;

			var channelElements = pixelsElement.Elements(omeNamespace + "Channel").ToList();
			if (channelElements.Count != sizeC) return "Detected channels do not match size C.";

			// Check if either of the channels elements has a "View" in its name attribute
			if (channelElements.Any(xCh => xCh.Attribute("Name")?.Value.Contains("View") ?? false))
			{
				// Two views are stored as interleaved channel entries, so SizeC is halved to the
				// true channel count; for example 4 entries give 2 channels with 2 views each.
				sizeC /= 2;
				viewCount = 2;
			}

			if (shadingCorrectionFactors != null && shadingCorrectionFactors.Count < viewCount)
				return "Shading correction factors are missing for some views.";

			var channelNames = ImmutableArray<string>.Empty;
			var channelColors = ImmutableArray<ImageColor>.Empty;
			// Stepping by viewCount reads only the first view's entry of each channel. The name
			// part before the first underscore becomes the channel name, and the integer Color
			// attribute is converted to an ImageColor.
			for (var pos = 0; pos < channelElements.Count; pos += viewCount)
			{
				var xCh = channelElements.ElementAtOrDefault(pos);
				if (xCh == null) return $"Missing channel element at index {pos}.";

				var channelName = xCh.Attribute("Name")?.Value.Split('_')[0];
				if (channelName == null) return $"Missing channel name at index {pos}.";

				if (!int.TryParse(xCh.Attribute("Color")?.Value, out var value))
					return $"Could not parse channel color at index {pos}.";

				if (xCh.Attribute("SamplesPerPixel")?.Value != "1")
					return $"Invalid samples per pixel at index {pos}.";

				channelNames = channelNames.Add(channelName);
				channelColors = channelColors.Add(value.ColorFromValue());
			}

			var hasImagesAtTimePoint = new bool[sizeT];
			var channelAvailabilityByTimePoint = new Dictionary<int, ImmutableArray<bool>>();
			var xTiffChunks = pixelsElement.Elements(omeNamespace + "TiffData").ToList();
			for (var i = 0; i < xTiffChunks.Count; i++)
			{
				var xTiffChunk = xTiffChunks.ElementAtOrDefault(i);
				if (xTiffChunk == null) return $"Missing tiff element at index {i}.";

				if (!int.TryParse(xTiffChunk.Attribute("FirstT")?.Value, out var firstT))
					return $"Could not parse tiff first T at index {i}.";

				if (!int.TryParse(xTiffChunk.Attribute("FirstC")?.Value, out var firstC))
					return $"Could not parse tiff first C at index {i}.";

				if (!int.TryParse(xTiffChunk.Attribute("FirstZ")?.Value, out var firstZ))
					return $"Could not parse tiff first Z at index {i}.";

				// Decodes the interleaved index: with 2 views, FirstC 3 gives view 1 (stored as 2)
				// and channel 1.
				var firstView = firstC % viewCount;
				firstC /= viewCount;

				// TiffData entries with FirstT at or beyond SizeT are skipped.
				if (firstT < sizeT)
				{
					var uuidElement = xTiffChunk.Element(omeNamespace + "UUID");
					var fileName = uuidElement?.Attribute("FileName")?.Value;

					if (fileName == null) return $"Missing file name at index {i}.";

					// "empty.tif" marks a missing acquisition. It registers no file and leaves
					// that channel unavailable, and every other file name must resolve inside the
					// companion file's folder.
					if (fileName != "empty.tif" && !IsWithinDirectory(directory, fileName))
						return $"Invalid file name at index {i}.";

					if (fileName != "empty.tif")
					{
						// Time point, plane and view are stored one-based, while the channel index
						// stays zero-based because it indexes the availability array.
						var datasetPosition =
							new DatasetPosition(firstT + 1, settingsProfile, position, tileId, firstZ + 1,
								firstView + 1, firstC);
						imageFile[datasetPosition] = fileName;

						if (!channelAvailabilityByTimePoint.TryGetValue(firstT, out var channels))
							channels = Enumerable.Repeat(false, sizeC).ToArray().ToImmutableArray();

						channelAvailabilityByTimePoint[firstT] = channels.SetItem(firstC, true);
						hasImagesAtTimePoint[firstT] = true;
					}
				}
			}

			var planeElements = pixelsElement.Elements(omeNamespace + "Plane").ToList();
			var coordinates = new Dictionary<int, Vector3D>();
			var stackDirections = new Dictionary<int, int>();
			var timeDeltas = new double[sizeT];
			// Only time points with at least one real file need plane data, and only those get
			// metadata. DeltaT comes from the first plane listed for the time point.
			for (var timePoint = 0; timePoint < sizeT; timePoint++)
			{
				if (!hasImagesAtTimePoint[timePoint]) continue;

				var xPs = planeElements.Where(xP =>
					int.TryParse(xP.Attribute("TheT")?.Value, out var t) && t == timePoint).ToList();
				if (!xPs.Any()) return $"No plane info detected at time point {timePoint}.";

				var firstPlaneElement = xPs.First();
				var lastPlaneElement = xPs.Last();

				if (!double.TryParse(firstPlaneElement.Attribute("DeltaT")?.Value, NumberStyles.Float,
					    CultureInfo.InvariantCulture, out var timeDelta))
					return $"Could not parse plane time delta T at time point {timePoint}.";

				if (firstPlaneElement.Attribute("DeltaTUnit")?.Value != "s")
					return $"Invalid delta T unit at time point {timePoint}.";

				timeDeltas[timePoint] = timeDelta;

				if (!double.TryParse(firstPlaneElement.Attribute("PositionX")?.Value, NumberStyles.Float,
					    CultureInfo.InvariantCulture, out var positionX1))
					return $"Could not parse first plane position X at time point {timePoint}.";

				if (!double.TryParse(firstPlaneElement.Attribute("PositionY")?.Value, NumberStyles.Float,
					    CultureInfo.InvariantCulture, out var positionY1))
					return $"Could not parse first plane position Y at time point {timePoint}.";

				if (!double.TryParse(firstPlaneElement.Attribute("PositionZ")?.Value, NumberStyles.Float,
					    CultureInfo.InvariantCulture, out var positionZ1))
					return $"Could not parse first plane position Z at time point {timePoint}.";

				if (!double.TryParse(lastPlaneElement.Attribute("PositionZ")?.Value, NumberStyles.Float,
					    CultureInfo.InvariantCulture, out var positionZ2))
					return $"Could not parse last plane position Z at time point {timePoint}.";

				// X and Y come from the first plane, and Z is the midpoint of the first and last
				// plane. For example, Z 10 then 30 gives 20, with direction -1 because Z rises
				// through the stack.
				var coordinate = (positionX1, positionY1, (positionZ1 + positionZ2) / 2);
				var stackDirection = positionZ1 < positionZ2 ? -1 : 1;

				coordinates.Add(timePoint, coordinate);
				stackDirections.Add(timePoint, stackDirection);
			}

			if (anyUsesFastTileAssembly)
			{
				// Ceiling division splits the full image into fixed tiles; width 2500 with tile
				// size 1024 gives 3 columns.
				tileCountX = (sizeX + tileSize - 1) / tileSize;
				tileCountY = (sizeY + tileSize - 1) / tileSize;
			}

			ObjectiveSettings objectiveSettings = null;
			if (immersionMedium != null)
			{
				objectiveSettings = new ObjectiveSettings
				{
					Objective = objective,
					IsMultiImmersion = isMultiImmersion,
					Magnification = magnification,
					NumericalAperture = numericalAperture,
					ImmersionMedium = immersionMedium,
					RefractiveIndex = refractiveIndex
				};
			}

			// Without fast tile assembly, each time point gets one entry keyed by the stage-label
			// tile, with files looked up per plane.
			for (var timePoint = 0; timePoint < sizeT; timePoint++)
			{
				if (!hasImagesAtTimePoint[timePoint]) continue;

				if (!anyUsesFastTileAssembly)
				{
					var imageSize = new ImageSize
					{
						Width = sizeX,
						Height = sizeY,
						TimePoints = sizeT,
						Planes = sizeZ,
						Channels = sizeC,
						Views = viewCount,
						Tiles = new Vector2I(tileCountX, tileCountY),
						BytesPerPixel = 2
					};

					var metadata = new ImageMetadata
					{
						TimePoint = timePoint + 1,
						SettingsProfile = settingsProfile,
						Position = position,
						TileId = tileId,
						AcquisitionDateTime = acquisitionDateTime,
						TimeDelta = timeDeltas[timePoint],
						TimeInterval = timeInterval,
						VoxelXSize = voxelXSize,
						VoxelYSize = voxelYSize,
						VoxelZSize = voxelZSize,
						Coordinates = coordinates[timePoint],
						ZStackDirection = stackDirections[timePoint],
						ImageSize = imageSize,
						PlaneType = imagePlaneType,
						HasContiguousTiles = false,
						ChannelNames = channelNames,
						ChannelColors = channelColors,
						IsChannelAvailable = channelAvailabilityByTimePoint[timePoint],
						DarkOffset = darkOffset,
						ShadingCorrectionFactors = shadingCorrectionFactors,
						ObjectiveSettings = objectiveSettings,
						JetrawIdentifier = jetrawIdentifier,
						CompanyName = companyName,
						SoftwareName = softwareName,
						SoftwareVersion = softwareVersion
					};

					var key = new MetadataKey(timePoint + 1, settingsProfile, position, tileId);
					imageMetadata[key] = metadata;
				}
				else
				{
					// The plane position is taken as the image's X edge and Y center; left and top
					// are shifted by half the image extent. Tile centers step down in X and up in
					// Y with the tile's pixel offset.
					var (outerLeft, outerCenterY, z) = coordinates[timePoint];
					var left = outerLeft + sizeX * voxelXSize / 2;
					var top = outerCenterY - sizeY * voxelYSize / 2;

					for (var tileIndexY = 1; tileIndexY <= tileCountY; tileIndexY++)
					for (var tileIndexX = 1; tileIndexX <= tileCountX; tileIndexX++)
					{
						tileId = new Vector2I(tileIndexX, tileIndexY);
						var currentX = (tileIndexX - 1) * tileSize;
						var currentY = (tileIndexY - 1) * tileSize;
						// Edge tiles are clipped. With width 2500 and tile size 1024, column 3
						// starts at 2048 and is 452 pixels wide.
						var currentTileSizeX = Math.Min(tileSize, sizeX - currentX);
						var currentTileSizeY = Math.Min(tileSize, sizeY - currentY);

						var centerX1 = left - currentX * voxelXSize;
						var centerY1 = top + currentY * voxelYSize;
						var centerX2 = centerX1 - currentTileSizeX * voxelXSize / 2;
						var centerY2 = centerY1 + currentTileSizeY * voxelYSize / 2;

						var imageSize = new ImageSize
						{
							TotalWidth = sizeX,
							TotalHeight = sizeY,
							Width = currentTileSizeX,
							Height = currentTileSizeY,
							StandardTileSize = tileSize,
							TimePoints = sizeT,
							Planes = sizeZ,
							Channels = sizeC,
							Views = viewCount,
							Tiles = new Vector2I(tileCountX, tileCountY),
							BytesPerPixel = 2
						};

						var metadata = new ImageMetadata
						{
							TimePoint = timePoint + 1,
							SettingsProfile = settingsProfile,
							Position = position,
							TileId = tileId,
							AcquisitionDateTime = acquisitionDateTime,
							TimeDelta = timeDeltas[timePoint],
							TimeInterval = timeInterval,
							VoxelXSize = voxelXSize,
							VoxelYSize = voxelYSize,
							VoxelZSize = voxelZSize,
							Coordinates = (centerX2, centerY2, z),
							ZStackDirection = stackDirections[timePoint],
							ImageSize = imageSize,
							PlaneType = imagePlaneType,
							HasContiguousTiles = true,
							ChannelNames = channelNames,
							ChannelColors = channelColors,
							IsChannelAvailable = channelAvailabilityByTimePoint[timePoint],
							DarkOffset = darkOffset,
							ShadingCorrectionFactors = shadingCorrectionFactors,
							ObjectiveSettings = objectiveSettings,
							JetrawIdentifier = jetrawIdentifier,
							CompanyName = companyName,
							SoftwareName = softwareName,
							SoftwareVersion = softwareVersion
						};

						var key = new MetadataKey(timePoint + 1, settingsProfile, position, tileId);
						imageMetadata[key] = metadata;
					}
				}
			}
		}

		// Compatibility checks stop here, after full validation, without storing anything.
		if (skipStoring) return null;

		lock (_objectLock)
		{
			foreach (var keyValue in imageMetadata)
			{
				_imageMetadata[keyValue.Key] = keyValue.Value;
				// Each stored entry also extends the discovered dataset size.
				_discoveredDatasetSize.AddImageMetadata(keyValue.Value);
			}

			foreach (var keyValue in imageFile)
			{
				// The reference position follows whether this file uses fast tile assembly. The
				// first path registered for a reference position is kept, and later files are
				// ignored.
				var referenceDatasetPosition = GetReferenceDatasetPosition(keyValue.Key, anyUsesFastTileAssembly);

				if (_imageFile.ContainsKey(referenceDatasetPosition)) continue;

				var imagePath = Path.Combine(directory, keyValue.Value);
				_imageFile[referenceDatasetPosition] = imagePath;
			}

			_metadataTimePointCount[omeCompanionFile] = maxTCounter;
		}

		return null;
	}

	/// <summary>
	/// Resolves the file name against the folder and accepts it only when the relative path stays
	/// below the folder. "sub/a.tif" passes, while "../a.tif", the folder itself and paths that
	/// resolve to another root fail.
	/// </summary>
	private static bool IsWithinDirectory(string directory, string fileName)
	{
		var basePath = Path.GetFullPath(string.IsNullOrEmpty(directory) ? "." : directory);
		var fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));
		var relativePath = Path.GetRelativePath(basePath, fullPath);

		return relativePath != "." && relativePath != ".." &&
		       !relativePath.StartsWith(".." + Path.DirectorySeparatorChar) &&
		       !Path.IsPathRooted(relativePath);
	}

	/// <summary>
	/// Contiguous-tile images map every tile to tile (1,1); otherwise every plane maps to plane 1.
	/// The other fields are kept, so lookups still differ by time point, channel and view.
	/// </summary>
	private static DatasetPosition GetReferenceDatasetPosition(DatasetPosition datasetPosition, bool hasContiguousTiles)
		=> hasContiguousTiles ? datasetPosition with { TileId = new Vector2I(1, 1) } : datasetPosition with { Plane = 1 };

	/// <summary>
	/// Looks for .tif files whose names end in the pyramid suffix plus a two-digit level. Returns
	/// the count of distinct levels plus one for full resolution, and the smallest level number as
	/// the factor. For example, levels 02, 04 and 08 give (4, 2), and null is returned when the
	/// folder or matching files are missing.
	/// </summary>
	private static (int levelCount, int factor)? GetPyramidInfo(string imageDirectory, string optionalModifier)
	{
		var pyramidDirectory = imageDirectory;
		// Primary data keeps pyramids under the image folder's "_Optional" sibling; optional
		// readers look in their modifier subfolder.
		if (optionalModifier == null)
			pyramidDirectory += "_Optional";
		else
			pyramidDirectory = Path.Combine(pyramidDirectory, optionalModifier);

		pyramidDirectory = Path.Combine(pyramidDirectory, "Pyramids");

		if (!Directory.Exists(pyramidDirectory)) return null;

		var pyramidLevels = new HashSet<int>();
		foreach (var imageFile in Directory.GetFiles(pyramidDirectory))
		{
			if (!imageFile.EndsWith(".tif")) continue;

			var fileName = Path.GetFileNameWithoutExtension(imageFile);

			// The two extra characters are the level digits, and names no longer than suffix plus
			// digits are skipped.
			var pyramidSuffixLength = PyramidTiffStackWriter.PyramidSuffix.Length + 2;

			if (fileName.Length <= pyramidSuffixLength) continue;

			var pyramidSuffix = fileName.Substring(fileName.Length - pyramidSuffixLength);

			if (!pyramidSuffix.StartsWith(PyramidTiffStackWriter.PyramidSuffix)) continue;

			var pyramidLevel = int.Parse(pyramidSuffix.Substring(pyramidSuffix.Length - 2));

			pyramidLevels.Add(pyramidLevel);
		}

		if (pyramidLevels.Count == 0) return null;

		var factor = pyramidLevels.Min();

		return (pyramidLevels.Count + 1, factor);
	}

	/// <summary>
	/// Picks the first subfolder whose name does not contain "Photomanipulation" and that holds a
	/// companion file. On success it returns null with the path in the out parameter; otherwise it
	/// returns a message.
	/// </summary>
	private static string FindFirstImageDirectory(string experimentDirectory, out string imageDirectory)
	{
		imageDirectory = null;

		if (!Directory.Exists(experimentDirectory)) return "Experiment directory does not exist.";

		var subDirs = Directory.GetDirectories(experimentDirectory);

		if (subDirs.Length == 0) return "Experiment directory is empty.";

		imageDirectory = subDirs.FirstOrDefault(d =>
			!Path.GetFileName(d).Contains("Photomanipulation") &&
			File.Exists(Path.Combine(d, OmeCompanionFileName)));

		if (imageDirectory == null)
			return
				$"No directory containing an ome-tiff companion file found.";

		return null;
	}

	/// <summary>
	/// Takes the compression of the first .tif file in that folder. A missing folder, a missing
	/// file or any exception yields CompressionMethod.None.
	/// </summary>
	private static CompressionMethod FindAssociatedCompression(string experimentDirectory)
	{
		try
		{
			var result = FindFirstImageDirectory(experimentDirectory, out var directory);
			if (result != null) return CompressionMethod.None;

			var firstTiffFile = Directory.GetFiles(directory!, "*.tif").FirstOrDefault();
			if (firstTiffFile == null) return CompressionMethod.None;

			TiffStackReader.GetAssociatedCompressionMethod(firstTiffFile, out var compressionMethod);
			return compressionMethod;
		}
		catch (Exception)
		{
			return CompressionMethod.None;
		}
	}
}
